// Stands in for the maker's libraries Braroro.Elvovia.TC.Libs.DataLayer.Archive, .Topology and .AssetAssociation: tables in the folder of the connection string "Database".
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Topology;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Archive
{
    public interface IAssetAgent
    {
        Asset Select(string uid);

        /// <summary>
        /// The assets of the given types; null for all.
        /// </summary>
        List<Asset> Select(List<AssetType> types);

        Asset Insert(Asset asset);

        Asset Update(Asset asset);

        Asset Remove(Asset asset);

        Asset Disable(Asset asset);
    }

    /// <summary>
    /// The table Asset. Insert gives an asset without Uid a new one and refuses a Uid that exists;
    /// Update, Remove and Disable answer null for an unknown Uid.
    /// </summary>
    public class AssetAgent : IAssetAgent
    {
        private readonly JsonTable<Asset> assets;

        public AssetAgent(IConfiguration configuration)
        {
            assets = new JsonTable<Asset>(configuration.GetConnectionString("Database"), "Asset", e => e.Uid, e => e.ExternalKey);
        }

        public Asset Select(string uid) => assets.Get(uid);

        public List<Asset> Select(List<AssetType> types) => assets.GetAll().Where(e => types == null || types.Contains(e.Type)).ToList();

        public Asset Insert(Asset asset)
        {
            if (string.IsNullOrEmpty(asset.Uid))
            {
                asset.Uid = Guid.NewGuid().ToString().ToLower();
            }
            else if (assets.Exists(asset.Uid))
            {
                return null;
            }

            assets.Set(asset);
            return asset;
        }

        public Asset Update(Asset asset)
        {
            if (!assets.Exists(asset.Uid))
            {
                return null;
            }

            assets.Set(asset);
            return asset;
        }

        public Asset Remove(Asset asset)
        {
            var stored = Select(asset.Uid);
            if (stored != null)
            {
                assets.Delete(stored);
            }

            return stored;
        }

        /// <summary>
        /// Stores the Disabled flag of the given asset and returns the stored asset.
        /// </summary>
        public Asset Disable(Asset asset)
        {
            var stored = Select(asset.Uid);
            if (stored != null)
            {
                stored.Disabled = asset.Disabled;
                assets.Set(stored);
            }

            return stored;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Topology
{
    public interface ITopologyAgent
    {
        (List<Arc> Arcs, List<ArcGeometry> Geometries) SelectArcs();

        List<Node> SelectNodes();

        List<LogicalNode> SelectLogicalNodes();

        List<Path> SelectPaths();

        List<PathWithArcs> SelectPathWithArcs();
    }

    /// <summary>
    /// Reads each table named as its row type.
    /// </summary>
    public class TopologyAgent : ITopologyAgent
    {
        private readonly string folder;

        public TopologyAgent(IConfiguration configuration)
        {
            folder = configuration.GetConnectionString("Database");
        }

        public (List<Arc> Arcs, List<ArcGeometry> Geometries) SelectArcs() => (Read<Arc>(), Read<ArcGeometry>());

        public List<Node> SelectNodes() => Read<Node>();

        public List<LogicalNode> SelectLogicalNodes() => Read<LogicalNode>();

        public List<Path> SelectPaths() => Read<Path>();

        public List<PathWithArcs> SelectPathWithArcs() => Read<PathWithArcs>();

        internal static List<T> Read<T>(string folder) where T : class => new JsonTable<T>(folder, typeof(T).Name, null).GetAll().ToList();

        private List<T> Read<T>() where T : class => Read<T>(folder);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.AssetAssociation
{
    public interface IAssetAssociationAgent
    {
        List<DetectionUnitLogicalNode> SelectDetectionUnitLogicalNodes();
    }

    public class AssetAssociationAgent : IAssetAssociationAgent
    {
        private readonly string folder;

        public AssetAssociationAgent(IConfiguration configuration)
        {
            folder = configuration.GetConnectionString("Database");
        }

        public List<DetectionUnitLogicalNode> SelectDetectionUnitLogicalNodes() => Topology.TopologyAgent.Read<DetectionUnitLogicalNode>(folder);
    }
}
