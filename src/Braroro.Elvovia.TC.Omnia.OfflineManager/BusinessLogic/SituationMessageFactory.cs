/*
 * Builds one notification message for each of three offline use cases: taking an asset down,
 * warning that the down period is about to expire, and bringing the asset back online. Each method
 * takes the type and subtype codes from the first config entry whose use case matches, copies the
 * sender fields from the sender config, stamps the message with Clock.Now and adds the asset
 * description plus the values passed in. Each returns null when its use case has no entry. No
 * state is kept between calls besides the injected config, so the methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.OfflineManager.Config;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager.BusinessLogic
{
    /// <summary>
    /// Builds notification messages from config. NotificationConfigs and NotificationSenderConfig
    /// must not be null, or building a message throws.
    /// </summary>
    public class SituationMessageFactory : ISituationMessageFactory
    {
        /// <summary>
        /// Read on every call rather than cached, so each message reflects what the config holds
        /// when it is built.
        /// </summary>
        private readonly IServiceConfig config;

        public SituationMessageFactory(IServiceConfig config)
        {
            // A null config fails here, but null lists inside it fail only later, when a message
            // is built.
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public SituationMessage CreateDownByUser(Asset asset, DateTime? expiration, string reason, string note)
        {
            // Returns null rather than throwing when the use case is not configured; callers add
            // the result to the batch unchecked.
            var notificationConfig = config.NotificationConfigs.FirstOrDefault(x => x.UseCase == NotificationUseCase.AssetIsDownByUser);
            // If several entries share this use case, only the first one is used.
            if (notificationConfig is null)
                return null;

            // The sender's Description fills both Sender.Description and SenderType.Description.
            // Reason and note are added even when null, so this message always carries four
            // parameters. The DeduplicationKey interpolates expiration using the current culture,
            // and a null expiration leaves its last segment empty, as in
            // "AssetIsDownByUser_<uid>_".
            return new SituationMessage
            {
                SituationTime = Clock.Now,
                TypeCode = notificationConfig.SituationMessageType,
                SubTypeCode = notificationConfig.SituationMessageSubType,
                Sender = new Sender { Id = this.config.NotificationSenderConfig.Id, Description = this.config.NotificationSenderConfig.Description, Type = new SenderType { Name = this.config.NotificationSenderConfig.Name, Description = this.config.NotificationSenderConfig.Description } },
                Parameters = new List<Parameter>{
                    new Parameter("OBJECTDESCRIPTION", asset.Description),
                    new Parameter("EXPIRATIONTIME", expiration?.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")),
                    new Parameter("REASON", reason),
                    new Parameter("NOTE", note)
                },
                DeduplicationKey = $"{nameof(NotificationUseCase.AssetIsDownByUser)}_{asset.Uid}_{expiration}"
            };
        }

        /// <summary>
        /// Unlike the down notice, expiration is required here, and UsersId addresses the message
        /// to that one user.
        /// </summary>
        public SituationMessage CreateDownByUserExpiring(Asset asset, DateTime expiration, int userId)
        {
            var notificationConfig = config.NotificationConfigs.FirstOrDefault(x => x.UseCase == NotificationUseCase.DownByUserExpiring);
            if (notificationConfig is null)
                return null;

            // The key is built the same way, so repeated warnings for the same asset and
            // expiration carry the same key.
            return new SituationMessage
            {
                SituationTime = Clock.Now,
                TypeCode = notificationConfig.SituationMessageType,
                SubTypeCode = notificationConfig.SituationMessageSubType,
                Sender = new Sender { Id = this.config.NotificationSenderConfig.Id, Description = this.config.NotificationSenderConfig.Description, Type = new SenderType { Name = this.config.NotificationSenderConfig.Name, Description = this.config.NotificationSenderConfig.Description } },
                Parameters = new List<Parameter>{
                    new Parameter("OBJECTDESCRIPTION", asset.Description),
                    new Parameter("EXPIRATIONTIME", expiration.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"))
                },
                UsersId = new List<int> { userId },
                DeduplicationKey = $"{nameof(NotificationUseCase.DownByUserExpiring)}_{asset.Uid}_{expiration}"
            };
        }

        /// <summary>
        /// The message carries only the description parameter, and a null asset throws when it is
        /// read.
        /// </summary>
        public SituationMessage CreateBringBackOnline(Asset asset)
        {
            var notificationConfig = config.NotificationConfigs.FirstOrDefault(x => x.UseCase == NotificationUseCase.AssetBringBackOnline);
            if (notificationConfig is null)
                return null;

            // No DeduplicationKey is set, so repeated back-online messages are not deduplicated by
            // key.
            return new SituationMessage
            {
                SituationTime = Clock.Now,
                TypeCode = notificationConfig.SituationMessageType,
                SubTypeCode = notificationConfig.SituationMessageSubType,
                Sender = new Sender { Id = this.config.NotificationSenderConfig.Id, Description = this.config.NotificationSenderConfig.Description, Type = new SenderType { Name = this.config.NotificationSenderConfig.Name, Description = this.config.NotificationSenderConfig.Description } },
                Parameters = new List<Parameter>{
                    new Parameter("OBJECTDESCRIPTION", asset.Description)
                },
            };
        }
    }
}
