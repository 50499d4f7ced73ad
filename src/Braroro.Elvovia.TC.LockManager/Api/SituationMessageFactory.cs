/*
 * Builds the notification for a lock event: it picks the message type configured for the use case,
 * looks up the asset, composes its description, and gathers named parameters and a configured
 * sender into one situation message. Configuration and the status map are required at
 * construction; the two agents supply the requester's full name and the controller description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataLayer.Lock;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.LockManager.Config;

namespace Braroro.Elvovia.TC.LockManager.Api
{
    public class SituationMessageFactory : ISituationMessageFactory
    {
        private readonly ILockManagerConfig config;
        private readonly IStatusMap statusMap;
        private readonly INotificationAgent notificationAgent;
        private readonly ILockAgent lockAgent;

        public SituationMessageFactory(ILockManagerConfig config, IStatusMap statusMap, INotificationAgent notificationAgent, ILockAgent lockAgent)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.notificationAgent = notificationAgent;
            this.lockAgent = lockAgent;
        }

        public SituationCollection Create(long? userRecipientId, string objectId, DateTime lockExpirationTime, NotificationUseCase useCase, long? requestingUserId, long objectTypeId, string note = null)
        {
            // The first configuration whose use case matches wins; later entries for the same use
            // case are ignored.
            var notificationConfig = config.NotificationConfigs
                .FirstOrDefault(x => x.UseCase == useCase);

            // No configuration for the use case returns null, whereas an unknown asset below
            // returns an empty collection.
            if (notificationConfig == null)
            {
                return null;
            }

            // Asset lookup uses the lower-cased object id, so objectId must not be null.
            var asset = statusMap.Asset.Get(objectId.ToLower());

            if (asset == null)
            {
                return new SituationCollection(Enumerable.Empty<SituationMessage>());
            }

            string description = "";

            // The controller is looked up by asset code for every asset, though its description is
            // only used for devices.
            var controllerObject = lockAgent.GetDescriptionControllerById(asset.Code);
            
            if (asset.Type == AssetType.Device)
            {
                // A device reads as code, device type in parentheses, controller description, then
                // asset description, space-separated.
                description = asset.Code + " (" + asset.DeviceType + ") " + controllerObject.Description + " " + asset.Description;
            }
            else
            {
                description = asset.Description;
            }

            // Parameter names are the keys the message carries; OBJECTID holds the asset's Uid,
            // not the objectId passed in.
            var parameters = new List<Parameter>
            {
                new Parameter("OBJECTID", asset.Uid),
                new Parameter("OBJECTYPEID", objectTypeId),
                new Parameter("OBJECTDESCRIPTION", description),
                new Parameter("EXPIRATIONTIME", lockExpirationTime.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")),
                new Parameter("EXPIRATIONTIMEUTC", lockExpirationTime.ToUniversalTime().ToString("o")),
            };

            if (requestingUserId.HasValue)
            {
                parameters.Add(new Parameter("REQUESTINGUSERID", requestingUserId));

                parameters.Add(new Parameter("REQUESTINGUSERFULLNAME", notificationAgent.GetFullname((int)requestingUserId.Value)));
            }

            // An empty note is still added; only null is left out.
            if (note != null)
            {
                parameters.Add(new Parameter("NOTE", note));
            }

            var situation = new SituationMessage
            {
                Sender = new Sender
                {
                    Id = config.NotificationSenderConfig.Id,
                    Description = config.NotificationSenderConfig.Description,
                    Type = new SenderType
                    {
                        Name = config.NotificationSenderConfig.Name,
                        Description = config.NotificationSenderConfig.Description,
                    },
                },
                SituationTime = Clock.Now,
                TypeCode = notificationConfig.SituationMessageType,
                SubTypeCode = notificationConfig.SituationMessageSubType,
                Parameters = parameters,
            };

            // Without a recipient, UsersId is left unset and the message names no user.
            if (userRecipientId.HasValue)
            {
                situation.UsersId = new List<int> { (int)userRecipientId.Value };
            }

            return new SituationCollection(new[] { situation });
        }
    }
}
