/*
 * Sends reminders about expiring locks on a timer. Each tick gathers the locks ILockAgent reports
 * as expiring and builds a message for every one not yet reminded. The messages go out together as
 * a single SituationCollection to NotificationOutputQueue. An in-memory list of deduplication
 * keys, kept across ticks by this instance, stops the same lock and expiry from being reminded
 * twice. Keys are added only after a successful send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Lock;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.LockManager.Api;
using Braroro.Elvovia.TC.LockManager.Config;

namespace Braroro.Elvovia.TC.LockManager
{
    /// <summary>
    /// Sends reminders about expiring locks.
    /// </summary>
    public class ExpiringLocksReminderTask : HostedServiceBase
    {
        private readonly ILockManagerConfig lockManagerConfig;
        private readonly ISituationMessageFactory situationMessageFactory;
        private readonly IMessageBroker messageBroker;
        private readonly ILockAgent lockAgent;
        /// <summary>
        /// Holds the keys of reminders already sent, oldest first. It is trimmed to the newest 5000
        /// after each successful send and starts empty whenever a new instance is created.
        /// </summary>
        private List<string> sendedCache = new List<string>();

        public ExpiringLocksReminderTask(
            ILockManagerConfig lockManagerConfig,
            ISituationMessageFactory situationMessageFactory,
            IMessageBroker messageBroker,
            ILockAgent lockAgent
            )
        {
            this.lockAgent = lockAgent ?? throw new ArgumentNullException(nameof(lockAgent));
            this.lockManagerConfig = lockManagerConfig ?? throw new ArgumentNullException(nameof(lockManagerConfig));
            this.situationMessageFactory = situationMessageFactory;
            this.messageBroker = messageBroker;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // start timer for process execution
            base.StartTimer(lockManagerConfig.TimerExpiringLocksReminder);

            // No really long-running code here so return Task.
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(Object state)
        {
            try
            {
                var situationCollection = new SituationCollection()
                {
                    Items = new List<SituationMessage>()
                };

                foreach (var lockDto in lockAgent.GetExpiringLocks())
                {
                    // The key combines use case, object id and the expiry in round-trip "O"
                    // format, so a lock given a new expiry gets a new key and a fresh reminder.
                    // For object "A1" the key is LockExpiringReminder_A1_ followed by the
                    // formatted expiry.
                    var deduplicationKey = $"{NotificationUseCase.LockExpiringReminder}_{lockDto.ObjectId}_{lockDto.LockExpirationTime:O}";
                    if (!sendedCache.Contains(deduplicationKey))
                    {
                    // UserId.Value throws when a lock has no user. The catch then abandons the
                    // whole tick, so no reminder from that tick is sent.
                    var newSituationCollection =
                        situationMessageFactory.Create(lockDto.UserId.Value, lockDto.ObjectId, lockDto.LockExpirationTime, NotificationUseCase.LockExpiringReminder, null, lockDto.ObjectTypeId);

                        if ((newSituationCollection != null) && (newSituationCollection.Any()))
                        {
                            // Only the first message of the factory's collection is used. A null
                            // or empty result skips the lock without caching its key, so the lock
                            // is tried again next tick.
                            var situation = newSituationCollection.First();
                            situation.DeduplicationKey = deduplicationKey;
                            situationCollection.Items.Add(situation);
                        }
                    }
                }

                // If Send fails, no keys are cached and every reminder of this tick is rebuilt on
                // the next one.
                if (situationCollection.Any() && messageBroker.Send(lockManagerConfig.NotificationOutputQueue, situationCollection))
                {
                    sendedCache.AddRange(situationCollection.Select(s => s.DeduplicationKey));
                    if (sendedCache.Count > 5000)
                    {
                        // Keeps the newest entries: with 5003 keys, Skip(3) drops the three oldest
                        // and leaves 5000.
                        sendedCache = sendedCache.Skip(sendedCache.Count - 5000).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while accomplishing the task", ex);
            }
        }
    }
}
