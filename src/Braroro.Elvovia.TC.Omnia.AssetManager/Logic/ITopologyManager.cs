using Braroro.Elvovia.TC.Libs.DataModels.Topology;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Logic
{
    /// <summary>
    /// interface for topology manager
    /// </summary>
    public interface ITopologyManager
    {
        /// <summary>
        /// clears the complete backup
        /// </summary>
        void Clear();

        /// <summary>
        /// select network graph from backup
        /// </summary>
        /// <returns></returns>
        List<Arc> SelectArcs();

        /// <summary>
        /// select node geometries from backup
        /// </summary>
        /// <returns></returns>
        List<ArcGeometry> SelectArcGeometries();

        /// <summary>
        /// select nodes from backup
        /// </summary>
        /// <returns></returns>
        List<Node> SelectNodes();

        /// <summary>
        /// select logical nodes from backup
        /// </summary>
        /// <returns></returns>
        List<LogicalNode> SelectLogicalNodes();
        
        /// <summary>
        /// select paths from backup
        /// </summary>
        /// <returns></returns>
        List<Path> SelectPaths();

        /// <summary>
        /// select path with arcs from backup based on arcUid
        /// </summary>
        /// <returns></returns>
        List<PathWithArcs> SelectPathWithArcs();
    }
}
