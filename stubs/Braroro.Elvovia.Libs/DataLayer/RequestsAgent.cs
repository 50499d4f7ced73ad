// Stands in for the maker's library Braroro.Elvovia.TC.Libs.DataLayer.Requests: tables in the folder of the connection string "Database".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataModels.Requests;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Requests
{
    public interface IRequestsAgent
    {
        List<RequestDto> GetPendingRequests(string type);

        void ChangeRequestStatus(int requestId, int status);

        void SetPanelOffline(string asset, DateTime since);

        void SetPanelOnline(string asset);

        /// <summary>
        /// The ids of the accepted FORCE_OFFLINE requests that expire within 15 minutes, each id once.
        /// </summary>
        List<int> GetRequestsToNotifyOfflineExpiration();

        List<RequestDto> GetRequestsByIds(List<int> ids);
    }

    /// <summary>
    /// The tables Request and Panel.
    /// </summary>
    public class RequestsAgent : IRequestsAgent
    {
        private readonly JsonTable<RequestDto> requests;
        private readonly JsonTable<Panel> panels;
        private readonly ConcurrentDictionary<int, bool> notified = new ConcurrentDictionary<int, bool>();

        public RequestsAgent(IConfiguration configuration)
        {
            var folder = configuration.GetConnectionString("Database");
            requests = new JsonTable<RequestDto>(folder, "Request", e => e.RequestID.ToString());
            panels = new JsonTable<Panel>(folder, "Panel", e => e.AssetGuid);
        }

        public List<RequestDto> GetPendingRequests(string type) => requests.GetAll().Where(e => e.Type == type && e.Status == RequestStatus.Pending).ToList();

        public void ChangeRequestStatus(int requestId, int status)
        {
            var request = requests.Get(requestId.ToString());
            request.Status = (RequestStatus)status;
            requests.Set(request);
        }

        public void SetPanelOffline(string asset, DateTime since) => panels.Set(new Panel { AssetGuid = asset, Offline = true, OfflineSince = since });

        public void SetPanelOnline(string asset) => panels.Set(new Panel { AssetGuid = asset });

        public List<int> GetRequestsToNotifyOfflineExpiration()
        {
            var now = Clock.Now;
            return requests.GetAll()
                .Where(e => e.Type == "FORCE_OFFLINE" && e.Status == RequestStatus.Accepted)
                .Where(e => DateTime.TryParse(e.Command?.Parameters.Find(p => p.ParameterName == "EXPIRATIONUTC")?.ParameterValue, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiration) && expiration > now && expiration <= now.AddMinutes(15))
                .Select(e => e.RequestID.Value)
                .Where(id => notified.TryAdd(id, true))
                .ToList();
        }

        public List<RequestDto> GetRequestsByIds(List<int> ids) => requests.GetAll().Where(e => ids.Contains(e.RequestID.Value)).ToList();
    }
}
