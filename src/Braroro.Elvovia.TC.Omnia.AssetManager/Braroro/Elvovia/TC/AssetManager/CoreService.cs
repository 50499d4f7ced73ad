/*
 * Runs the asset manager as a hosted service whose config flags switch on a start-up status map
 * load, a subscription to request topics and a timed status map reload. Each incoming Request
 * holding an Asset or a non-empty AssetCollection is handed to Process one asset at a time.
 * Process first applies the request to child assets listed in childrenAssociation, then to the
 * asset itself through ManageAsset. ManageAsset validates against the status map, calls the asset
 * agent and writes the result back into the status map. Responses that are not OKAY are also
 * published to the response topics.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.Messaging.Extensions;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.StatusMap.Command;
using Braroro.Elvovia.TC.Omnia.AssetManager.Config;
using Braroro.Elvovia.TC.Omnia.AssetManager.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.AssetManager
{
    internal class CoreService : HostedServiceBase
    {
        private readonly IAssetAgent assetAgent;
        private readonly IStatusMap statusMap;
        private readonly IMessageBroker messageBroker;
        private readonly IStatusMapLoader statusMapLoader;
        private readonly IAssetManagerConfig config;

        // Association between Request Asset and Children
        private readonly Dictionary<(RequestType, AssetType), AssetType[]> childrenAssociation = new Dictionary<(RequestType, AssetType), AssetType[]>()
        {
            { (RequestType.Disable, AssetType.Controller), new AssetType[] { AssetType.TrafficLight } },
            { (RequestType.Remove, AssetType.Controller), new AssetType[] { AssetType.TrafficLight } },
            { (RequestType.Disable, AssetType.Infra), new AssetType[] { AssetType.TrafficLight } },
            { (RequestType.Remove, AssetType.Infra), new AssetType[] { AssetType.TrafficLight } }
        };

        /// <summary>
        /// Every dependency is mandatory; a null fails construction with ArgumentNullException, so
        /// the other methods use the fields without checking them.
        /// </summary>
        public CoreService(IAssetAgent assetAgent,
                           IStatusMap statusMap,
                           IMessageBroker messageBroker,
                           IStatusMapLoader statusMapLoader,
                           IAssetManagerConfig config)
        {
            this.assetAgent = assetAgent ?? throw new ArgumentNullException(nameof(assetAgent));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.statusMapLoader = statusMapLoader ?? throw new ArgumentNullException(nameof(statusMapLoader));
        }

        /// <summary>
        /// None of the three features blocks: work continues through the message handler and the
        /// timer, so the returned task is already complete.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (config.LoadAtStart)
            {
                statusMapLoader.Process(new StatusMapLoadCommand());
            }
            else
            {
                Logger.Info("StatusMap load disabled");
            }

            if (config.EnableManager)
            {
                // The handler is attached before subscribing, so messages delivered as soon as the
                // subscription exists already have a handler.
                messageBroker.MessageReceived += MessageReceived;
                messageBroker.Subscribe(config.RequestAssetTopics);
            }
            else
            {
                Logger.Info("Asset Manager subscrition disabled");
            }

            if (config.EnableSyncronization)
            {
                StartTimer(config.Timer);
            }
            else
            {
                Logger.Info("StatusMap syncronization disabled");
            }

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            // Timed reloads pass true to StatusMapLoadCommand, while the start-up load uses the
            // parameterless command.
            statusMapLoader.Process(new StatusMapLoadCommand(true));
        }

        private void MessageReceived(object sender, MessageEventArgs e)
        {
            // Messages that are not a Request are logged and dropped without any response.
            if (!(e.Message is Request request))
            {
                Logger.Warn($"Invalid message. {typeof(Request).FullName} is required");
                return;
            }

            IEnumerable<Asset> requestsAssets;
            // A single Asset is wrapped in a one-element array so both shapes share the loop
            // below; an empty collection, null or any other content is rejected.
            if (request.Content is Asset asset)
            {
                requestsAssets = new[] { asset };
            }
            else if (request.Content is AssetCollection assetCollection && assetCollection.Any())
            {
                requestsAssets = assetCollection;
            }
            else
            {
                Logger.Warn($"Invalid message. {typeof(AssetCollection).FullName} or {typeof(Asset).FullName} is required");
                return;
            }

            Logger.Debug($"Received Request: {request}");

            // Every asset is processed with the same request, and the Response objects Process
            // returns are discarded here; errors while managing one asset are caught inside
            // Process, so the loop goes on.
            foreach (var requestAsset in requestsAssets)
            {
                Process(request, requestAsset);
            }
        }

        /// <summary>
        /// Looks up the asset by the Guid's string form, sets its Disabled flag through Do and runs
        /// it as a Disable request; if the lookup yields null, the null-conditional passes null and
        /// Process throws ArgumentNullException.
        /// </summary>
        public Response Disable(Guid guid, bool value)
        {
            var asset = statusMap.Asset.Get(guid.ToString());
            var request = new Request(RequestType.Disable, asset);

            return Process(request, asset?.Do(e => e.Disabled = value));
        }

        /// <summary>
        /// The response carries the request's Uid and starts as OKAY, becoming a client error on
        /// any exception. Children are handled first, each in its own try block, so a failing child
        /// is only logged and leaves the response alone. Example: Disable on a Controller matches
        /// (Disable, Controller), so its TrafficLight assets take the controller's Disabled value
        /// and are disabled before it, and the same copy happens on Remove; Add or Update has no
        /// entry and touches only the asset itself.
        /// </summary>
        public Response Process(Request request, Asset asset)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (asset == null)
            {
                throw new ArgumentNullException(nameof(asset));
            }

            var response = new Response()
            {
                Uid = request.Uid,
                Status = ResponseStatusType.OKAY
            };

            try
            {
                Logger.Trace($"Request: {request} | Asset: {asset.ToStringLog()}");

                // Asociated Assets
                if (childrenAssociation.TryGetValue((request.Type, asset.Type), out var childsAssetType))
                {
                    var associatedAssets = statusMap.Asset.GetAssociatedAssets(asset, childsAssetType);
                    foreach (var associatedAsset in associatedAssets)
                    {
                        try
                        {
                            associatedAsset.Disabled = asset.Disabled;
                            ManageAsset(request.Type, associatedAsset);
                            Logger.Info($"{request.Type} associated {associatedAsset.ToLog()}");
                        }
                        catch (Exception exception)
                        {
                            Logger.Warn($"{request.Type} Error associated {associatedAsset.ToLog()}. {exception.Message}");
                        }
                    }
                }

                response.AsSuccess(ManageAsset(request.Type, asset));

                Logger.Info($"Processed {request.Type} request: {asset.ToLog()}");
            }
            catch (ValidationException e)
            {
                // Validation failures are logged as warnings and other exceptions as errors, yet
                // both yield the same client-error status.
                Logger.Warn($"Invalid {request.Type} request: {e.Message}. {asset.ToLog()}");
                response.AsClientError(e.Message);
            }
            catch (Exception exception)
            {
                Logger.Error($"Error processing request: {request.ToStringLog()} | Asset: {asset.ToStringLog()}", exception);
                response.AsClientError(exception.Message);
            }

            // Only unsuccessful responses are published; a successful one is just returned to the
            // caller. A failed send is logged and leaves the response unchanged.
            if (response.Status != ResponseStatusType.OKAY)
            {
                if (messageBroker.TrySend(config.ResponseAssetTopics, response, out var exception))
                {
                    Logger.Debug($"Response was sent {response} to output queues");
                }
                else
                {
                    Logger.Warn($"Error on send response {response} to output queue. {exception.Message}", exception);
                }
            }
            return response;
        }

        /// <summary>
        /// Validates in two steps so a malformed request is rejected before the status map is read.
        /// The first step checks the request alone. The second checks it against the stored asset
        /// with the same Uid, fetched only when Uid is non-empty, and against the one with the same
        /// ExternalKey. Failures throw ValidationException, which Process turns into a client
        /// error.
        /// </summary>
        private Asset ManageAsset(RequestType type, Asset requestAsset)
        {
            // Check if is valid without modify statusMap
            if (!type.IsValid(requestAsset, out var message))
            {
                throw new ValidationException(message);
            }

            var currentAssetById = !string.IsNullOrEmpty(requestAsset.Uid)
                                    ? statusMap.Asset.Get(requestAsset.Uid) : null;
#pragma warning disable RCS1205 // Order named arguments according to the order of parameters.
            if (!type.IsValid(requestAsset, currentAssetById, statusMap.Asset.Get(requestAsset.ExternalKey), out message))
#pragma warning restore RCS1205 // Order named arguments according to the order of parameters.
            {
                throw new ValidationException(message);
            }

            // An Unknown type, which the Update check allows, takes the stored asset's type so the
            // agent and status map get a concrete one.
            if (requestAsset.Type == AssetType.Unknown && currentAssetById != null)
            {
                requestAsset.Type = currentAssetById.Type;
            }

            // The first validation already rejects other request types, so a null result here
            // comes from the agent; it becomes an ArgumentException that Process reports as a
            // client error.
            Asset result = type switch
            {
                RequestType.Add => assetAgent.Insert(requestAsset),
                RequestType.Update => assetAgent.Update(requestAsset),
                RequestType.Remove => assetAgent.Remove(requestAsset),
                RequestType.Disable => assetAgent.Disable(requestAsset),

                _ => null,
            };

            if (result is null)
            {
                throw new ArgumentException($"Asset agent can't process request.");
            }

            // Remove deletes the asset as sent in the request, while other requests store the
            // agent's returned asset in the status map.
            if (type == RequestType.Remove)
            {
                statusMap.Asset.Delete(requestAsset);
            }
            else
            {
                statusMap.Asset.Set(result);
            }

            return result;
        }

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (messageBroker != null)
                {
                    // The handler is detached before the broker is disposed, so the broker's event
                    // no longer references this service.
                    messageBroker.MessageReceived -= MessageReceived;
                    messageBroker.Dispose();
                }
            }
        }
        #endregion Dispose
    }
}
