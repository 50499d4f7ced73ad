using Braroro.Elvovia.TC.Libs.DataLayer.Topology;
using Braroro.Elvovia.TC.Libs.DataModels.Topology;
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.AssetManager.Logic
{
    /// <summary>
    /// network graph data manager
    /// </summary>
    public class TopologyManager : ITopologyManager
    {
        /// <summary>
        /// instance for network graph agent
        /// </summary>
        private readonly ITopologyAgent topologyAgent;
        /// <summary>
        /// Guards the cached network for both the lazy load and Clear.
        /// </summary>
        private readonly Object lockObj = new Object();
        /// <summary>
        /// Default (both lists null) means not loaded yet.
        /// </summary>
        private (List<Arc> Arcs, List<ArcGeometry> Geometies) network;
        private (List<Arc> Arcs, List<ArcGeometry> Geometies) Network 
        { 
            get
            {
                // The lock is held during the database query, so concurrent first callers trigger
                // one query and the rest wait for it.
                lock (lockObj)
                {
                    // wenn das lokale objekt befüllt ist, dann wird das geliefert
                    if (network.Arcs != null || network.Geometies != null) return network;
                    // sonst wird davon ausgegangen, dass es sich um das erste Load handelt und eine DB-Abfrage gestartet
                    network = topologyAgent.SelectArcs();
                    // If the agent returns both lists as null, the next access queries again.
                    return network;
                }
            }
        }
        /// <summary>
        /// Initializes an instance of the classs
        /// </summary>
        /// <param name="topologyAgent"></param>
        public TopologyManager(ITopologyAgent topologyAgent)
        {
            this.topologyAgent = topologyAgent ?? throw new ArgumentNullException("topologyAgent");  
        }

        /// <summary>
        /// refresh the buffer
        /// </summary>
        public void Clear()
        {
            lock (lockObj)
            {
                // Resetting to default makes the next Network access reload from the agent.
                this.network = default;
            }
        }

        /// <summary>
        /// select network graph from backup
        /// </summary>
        /// <returns></returns>
        public List<Arc> SelectArcs()
        {
            // Arcs and geometries are read through separate Network accesses. A Clear in between
            // can return them from two different loads.
            return Network.Arcs;
        }

        /// <summary>
        /// select node geometries from backup
        /// </summary>
        /// <returns></returns>
        public List<ArcGeometry> SelectArcGeometries()
        {
            return Network.Geometies;
        }


        /// <summary>
        /// select nodes from backup
        /// </summary>
        /// <returns></returns>
        public List<Node> SelectNodes()
        {
            // Nodes, logical nodes and paths are not cached. Every call goes to the agent.
            return topologyAgent.SelectNodes();
        }
        
        /// <summary>
        /// select logical node from backup
        /// </summary>
        /// <returns></returns>
        public List<LogicalNode> SelectLogicalNodes()
        {
            return topologyAgent.SelectLogicalNodes();
        }

        /// <summary>
        /// select paths from backup
        /// </summary>
        /// <returns></returns>
        public List<Path> SelectPaths()
        {
            return topologyAgent.SelectPaths();
        }

        /// <summary>
        /// select path with arcs based on arcUid
        /// </summary>
        /// <returns></returns>
        public List<PathWithArcs> SelectPathWithArcs()
        {
            return topologyAgent.SelectPathWithArcs();
        }

    }

}
