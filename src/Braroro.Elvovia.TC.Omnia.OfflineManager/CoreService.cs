/*
 * Turns requests to force devices offline or online into calls to other services, and polls for
 * them on a timer. Each tick builds new asset and diagnostic manager clients. It then handles
 * pending FORCE_OFFLINE requests, then FORCE_ONLINE requests, then requests whose offline period
 * needs an expiry warning, and adds one situation message for each request it handles. A request
 * is acted on only if the asset manager accepts the disable or enable call and the diagnostic
 * manager then accepts the status; otherwise its alarms, panel state and request status stay as
 * they were. All gathered situations go out together in one message at the end of the tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Requests;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Rest.HttpClientExtensions;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Requests;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.AssetManagerClient;
using Braroro.Elvovia.TC.Omnia.DiagnosticManagerClient;
using Braroro.Elvovia.TC.Omnia.OfflineManager.BusinessLogic;
using Braroro.Elvovia.TC.Omnia.OfflineManager.Config;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Parameter = Braroro.Elvovia.TC.Libs.DataModels.Parameter;
using DiagnosticParameter = Braroro.Elvovia.TC.Omnia.DiagnosticManagerClient.Parameter;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager
{
    public class CoreService : HostedServiceBase
    {
        private readonly IRequestsAgent requestsAgent;
        private readonly IMessageBroker messageBroker;
        private readonly IServiceConfig config;
        private readonly IStatusMap statusMap;
        private readonly IAlarmManagerClient alarmManagerClient;
        private readonly ISituationMessageFactory situationMessageFactory;


        public CoreService(
            IRequestsAgent requestsAgent,
            IMessageBroker messageBroker,
            IServiceConfig config,
            IStatusMap statusMap,
            IAlarmManagerClient alarmManagerClient,
            ISituationMessageFactory situationMessageFactory
            )
        {
            this.requestsAgent = requestsAgent;
            this.messageBroker = messageBroker;
            this.config = config;
            this.statusMap = statusMap;
            this.situationMessageFactory = situationMessageFactory;
            this.alarmManagerClient = alarmManagerClient;
        }

        /// <summary>
        /// Only starts the timer on config.Timer and returns at once; all the work happens in
        /// OnTimerElapsed on each tick.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            StartTimer(config.Timer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Every remote call here blocks on .Result, so one tick lasts as long as all its HTTP
        /// calls. An exception from any step leaves the tick before the final Send, and the
        /// situations gathered so far are not sent.
        /// </summary>
        protected override void OnTimerElapsed(object state)
        {
            var situations = new List<SituationMessage>();
            // Both clients are built again on each tick from the configured base URIs, each with a
            // 200-second timeout.
            var assetManagerClient = new AssetManagerAssetRequestClient(HttpClientProvider.Instance.Create(new Uri(config.AssetManagerBaseUri), null, TimeSpan.FromSeconds(200)));
            var diagnosticManagerClient = new DiagnosticManagerDiagnosticRequestClient(HttpClientProvider.Instance.Create(new Uri(config.DiagnosticManagerBaseUri), null, TimeSpan.FromSeconds(200)));
            var pendingForceOfflineRequests = requestsAgent.GetPendingRequests("FORCE_OFFLINE");

            foreach (var req in pendingForceOfflineRequests)
            {
                // The asset from the status map supplies the alarm's ExternalId, the Type checks
                // below and the situation message.
                var asset = statusMap.Asset.Get(req.AssetGUID.ToString());
                // Value = true disables the asset; a false result skips this request and leaves
                // its status unchanged.
                if (assetManagerClient.DisableAsync(new DisableAssetCmd { AssetGuid = req.AssetGUID, Value = true }).Result)
                {
                    // The offline status is fixed at 100 and its times are converted to UTC; the
                    // online branch below uses 0 or 1 and passes its times unconverted.
                    var status = new DiagnosticStatus
                    {
                        AssociatedAsset = req.AssetGUID.ToString(),
                        StatusTime = req.StartTime.ToUniversalTime(),
                        Status = 100,
                        LastUpdateTime = req.StartTime.ToUniversalTime()
                    };
                    if (diagnosticManagerClient.ProcessAsync(status).Result)
                    {
                        // Alarm parameters are collected in a fixed order: USERFULLNAME renamed to
                        // DOWN BY, then REASON, NOTE, FROMUTC as FROM and EXPIRATIONUTC as
                        // EXPIRATION. A missing command parameter adds nothing, and a repeated one
                        // adds one entry for each occurrence.
                        var parameters = new List<Parameter>();
                        parameters.AddRange(req.Command.Parameters.Where(p => p.ParameterName.Equals("USERFULLNAME")).Select(p => new Parameter { Key = "DOWN BY", Value = p.ParameterValue }));
                        parameters.AddRange(req.Command.Parameters.Where(p => p.ParameterName.Equals("REASON")).Select(p => new Parameter { Key = p.ParameterName, Value = p.ParameterValue }));
                        parameters.AddRange(req.Command.Parameters.Where(p => p.ParameterName.Equals("NOTE")).Select(p => new Parameter { Key = p.ParameterName, Value = p.ParameterValue }));
                        // Both time values must match yyyy-MM-ddTHH:mm:ssK exactly; they are
                        // turned into the server's local time and written as MM/dd/yyyy HH:mm:ss.
                        // A value in any other form throws FormatException, which ends the whole
                        // tick.
                        parameters.AddRange(req.Command.Parameters.Where(p => p.ParameterName.Equals("FROMUTC")).Select(p => new Parameter { Key = "FROM", Value = DateTime.ParseExact(p.ParameterValue, "yyyy-MM-ddTHH:mm:ssK", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss") }));
                        parameters.AddRange(req.Command.Parameters.Where(p => p.ParameterName.Equals("EXPIRATIONUTC")).Select(p => new Parameter { Key = "EXPIRATION", Value = DateTime.ParseExact(p.ParameterValue, "yyyy-MM-ddTHH:mm:ssK", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss") }));

                        // Each offline request opens a new alarm with a fresh Guid as its Uid; its
                        // code SYS_DOWNBYUSER is the code the online branch filters on when it
                        // closes alarms.
                        alarmManagerClient.Merge(new Alarm
                        {
                            Uid = Guid.NewGuid().ToString(),
                            AssociatedAsset = req.AssetGUID.ToString(),
                            Code = "SYS_DOWNBYUSER",
                            Description = "SYS_DOWNBYUSER",
                            StartTime = req.StartTime.ToUniversalTime(),
                            Parameters = parameters,
                            ExternalId = asset.ExternalId
                        }, config.AlarmQueues);

                        // Find returns null when a parameter is missing; a missing EXPIRATIONUTC,
                        // REASON or NOTE is passed on as null.
                        situations.Add(situationMessageFactory.CreateDownByUser(asset,
                            req.Command.Parameters.Find(p => p.ParameterName.Equals("EXPIRATIONUTC")) is { } expiration ? DateTime.Parse(expiration.ParameterValue) : null,
                            req.Command.Parameters.Find(p => p.ParameterName.Equals("REASON"))?.ParameterValue,
                            req.Command.Parameters.Find(p => p.ParameterName.Equals("NOTE"))?.ParameterValue));

                        // Only PedestrianDelayIntersection assets also have their panel set
                        // offline, from the request's start time.
                        if (asset.Type == AssetType.PedestrianDelayIntersection)
                        {
                            requestsAgent.SetPanelOffline(req.AssetGUID.ToString(), req.StartTime);
                        }

                        // The request is marked Accepted last, only after every earlier step has
                        // succeeded.
                        requestsAgent.ChangeRequestStatus(req.RequestID.Value, (int)RequestStatus.Accepted);
                        Logger.Info($"Set device offline {req.AssetGUID} {asset.Type}");
                    }
                }
            }

            var pendingForceOnlineRequests = requestsAgent.GetPendingRequests("FORCE_ONLINE");
            foreach (var req in pendingForceOnlineRequests)
            {
                var asset = statusMap.Asset.Get(req.AssetGUID.ToString());
                // Bom and MultipleBom assets report diagnostic status 1 when they come back
                // online; every other type reports 0.
                var diagnosticStatus = 0;
                switch (asset.Type)
                {
                    case AssetType.Bom:
                        diagnosticStatus = 1;
                        break;
                    case AssetType.MultipleBom:
                        diagnosticStatus = 1;
                        break;
                    default:
                        break;
                }

                // Value = false enables the asset again; on failure the request is skipped, as in
                // the offline branch.
                if (assetManagerClient.DisableAsync(new DisableAssetCmd { AssetGuid = req.AssetGUID, Value = false }).Result)
                {
                    // The online status carries a BACKONLINE parameter.
                    var status = new DiagnosticStatus
                    {
                        AssociatedAsset = req.AssetGUID.ToString(),
                        StatusTime = req.StartTime,
                        Status = diagnosticStatus,
                        LastUpdateTime = req.StartTime,
                        Parameters = new List<DiagnosticParameter>() { new DiagnosticParameter { Key = "BACKONLINE", Value = "BACKONLINE" } },
                    };

                    if (diagnosticManagerClient.ProcessAsync(status).Result)
                    {
                        // Only the SYS_DOWNBYUSER alarms among those returned for this asset and
                        // start time are merged back. If the client returns null, null is passed
                        // to Merge.
                        var openedAlarms = alarmManagerClient.GetAlarmsToCloseCurrentOpenedAlarms(req.AssetGUID.ToString(), req.StartTime)?.Where(a => a.Code.Equals("SYS_DOWNBYUSER")).ToList();
                        alarmManagerClient.Merge(openedAlarms, config.AlarmQueues);

                        situations.Add(situationMessageFactory.CreateBringBackOnline(asset));

                        // As in the offline branch, PedestrianDelayIntersection panels are set
                        // online again.
                        if (asset.Type == AssetType.PedestrianDelayIntersection)
                        {
                            requestsAgent.SetPanelOnline(req.AssetGUID.ToString());
                        }
                        requestsAgent.ChangeRequestStatus(req.RequestID.Value, (int)RequestStatus.Accepted);
                        Logger.Info($"Set device online {req.AssetGUID} {asset.Type}");
                    }
                }
            }

            // Requests to warn about come back as ids first and are then loaded as full requests.
            var requestsExpiring = requestsAgent.GetRequestsToNotifyOfflineExpiration();
            var requests = requestsAgent.GetRequestsByIds(requestsExpiring);

            foreach (var req in requests)
            {
                var asset = statusMap.Asset.Get(req.AssetGUID.ToString());
                // A request without a readable EXPIRATIONUTC or USERID has no one to warn; it is
                // skipped so the warnings of the other requests and this tick's situations are sent.
                if (!DateTime.TryParse(req.Command.Parameters.Find(p => p.ParameterName.Equals("EXPIRATIONUTC"))?.ParameterValue, out var expiration)
                    || !int.TryParse(req.Command.Parameters.Find(p => p.ParameterName.Equals("USERID"))?.ParameterValue, out var userId))
                {
                    Logger.Warn($"Request {req.RequestID} lacks EXPIRATIONUTC or USERID: no expiry warning");
                    continue;
                }
                // Adds one expiry warning for each request, carrying the parsed expiration and the
                // user id to warn.
                situations.Add(
                    situationMessageFactory.CreateDownByUserExpiring(asset,
                        expiration,
                        userId));
            }

            // Sent once on every tick, even when no request produced a situation, so the
            // collection may be empty.
            messageBroker.Send(config.NotificationManagerQueue, new SituationCollection(situations));
        }
    }
}
