// Stands in for the maker's library Braroro.Elvovia.TC.Libs.DataModels.Topology.
using System;

namespace Braroro.Elvovia.TC.Libs.DataModels.Topology
{
    public class Arc
    {
        public string Uid { get; set; }
    }

    public class ArcGeometry
    {
        public long Code { get; set; }
    }

    public class Node
    {
        public long Code { get; set; }
    }

    public class LogicalNode
    {
        public Guid Uid { get; set; }
    }

    public class DetectionUnitLogicalNode
    {
        public Guid DetectionUnitUid { get; set; }
    }

    public class Path
    {
        public Guid Uid { get; set; }
    }

    public class PathWithArcs
    {
        public Guid PathUid { get; set; }

        public string ArcUid { get; set; }
    }
}
