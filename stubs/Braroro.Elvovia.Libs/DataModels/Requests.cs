// Stands in for the maker's library Braroro.Elvovia.TC.Libs.DataModels.Requests.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.Requests
{
    public enum RequestStatus
    {
        Pending = 0,
        Accepted = 1
    }

    /// <summary>
    /// A user's request on an asset, such as FORCE_OFFLINE or FORCE_ONLINE.
    /// </summary>
    public class RequestDto
    {
        public int? RequestID { get; set; }

        public string Type { get; set; }

        public RequestStatus Status { get; set; }

        public Guid AssetGUID { get; set; }

        public DateTime StartTime { get; set; }

        public RequestCommand Command { get; set; }
    }

    public class RequestCommand
    {
        public List<RequestParameter> Parameters { get; set; } = new List<RequestParameter>();
    }

    public class RequestParameter
    {
        public string ParameterName { get; set; }

        public string ParameterValue { get; set; }
    }

    /// <summary>
    /// The panel of a pedestrian crossing, set offline while its asset is down.
    /// </summary>
    public class Panel
    {
        public string AssetGuid { get; set; }

        public bool Offline { get; set; }

        public DateTime? OfflineSince { get; set; }
    }
}
