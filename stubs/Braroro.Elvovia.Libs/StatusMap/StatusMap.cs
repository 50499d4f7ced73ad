// Stands in for the maker's library Braroro.Elvovia.TC.Libs.StatusMap: the status map as JSON tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Topology;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.StatusMap.Command;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        IMemoryStorageTypedProvider<Asset> Asset { get; }

        IMemoryStorageTypedProvider<Arc> Arc { get; }

        IMemoryStorageTypedProvider<ArcGeometry> ArcGeometry { get; }

        IMemoryStorageTypedProvider<Node> Node { get; }

        IMemoryStorageTypedProvider<LogicalNode> LogicalNode { get; }

        IMemoryStorageTypedProvider<DetectionUnitLogicalNode> DetectionUnitLogicalNode { get; }

        IMemoryStorageTypedProvider<Path> Path { get; }

        /// <summary>
        /// Waits until no other load or sync of the map runs.
        /// </summary>
        void Lock();

        void Unlock();
    }

    public interface IStatusMapLoader
    {
        void Process(StatusMapLoadCommand command);
    }

    /// <summary>
    /// The tables in the folder of the connection string "StatusMap".
    /// </summary>
    public class JsonStatusMap : IStatusMap
    {
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        public JsonStatusMap(IConfiguration configuration)
        {
            var folder = configuration.GetConnectionString("StatusMap");
            Asset = new JsonTable<Asset>(folder, nameof(Asset), e => e.Uid, e => e.ExternalKey);
            Arc = new JsonTable<Arc>(folder, nameof(Arc), e => e.Uid);
            ArcGeometry = new JsonTable<ArcGeometry>(folder, nameof(ArcGeometry), e => e.Code.ToString());
            Node = new JsonTable<Node>(folder, nameof(Node), e => e.Code.ToString());
            LogicalNode = new JsonTable<LogicalNode>(folder, nameof(LogicalNode), e => e.Uid.ToString());
            DetectionUnitLogicalNode = new JsonTable<DetectionUnitLogicalNode>(folder, nameof(DetectionUnitLogicalNode), e => e.DetectionUnitUid.ToString());
            Path = new JsonTable<Path>(folder, nameof(Path), e => e.Uid.ToString());
        }

        public IMemoryStorageTypedProvider<Asset> Asset { get; }

        public IMemoryStorageTypedProvider<Arc> Arc { get; }

        public IMemoryStorageTypedProvider<ArcGeometry> ArcGeometry { get; }

        public IMemoryStorageTypedProvider<Node> Node { get; }

        public IMemoryStorageTypedProvider<LogicalNode> LogicalNode { get; }

        public IMemoryStorageTypedProvider<DetectionUnitLogicalNode> DetectionUnitLogicalNode { get; }

        public IMemoryStorageTypedProvider<Path> Path { get; }

        public void Lock() => gate.Wait();

        public void Unlock() => gate.Release();
    }

    public static class StatusMapExtensions
    {
        /// <summary>
        /// The assets of the given types that share the parent's Code, the parent left out.
        /// </summary>
        public static IEnumerable<Asset> GetAssociatedAssets(this IMemoryStorageTypedProvider<Asset> assets, Asset parent, IEnumerable<AssetType> types)
        {
            return assets.GetAll().Where(e => types.Contains(e.Type) && e.Code == parent.Code && !string.Equals(e.Uid, parent.Uid, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
