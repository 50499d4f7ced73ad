/*
 * Settings the lock manager reads: notification configs per use case, sender identity, output
 * queue name, two timer schedules and a check period.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.LockManager.Config
{
    public interface ILockManagerConfig
    {
        IEnumerable<NotificationConfig> NotificationConfigs { get; }
        NotificationSenderConfig NotificationSenderConfig { get; }
        string NotificationOutputQueue { get; }
        TimerOptions Timer { get; }
        TimerOptions TimerExpiringLocksReminder { get; }
        int CheckPeriod { get; }
    }
}
