using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.LockManager.Config
{
    /// <summary>
    /// Bound from the LockManager section. Timer drives CoreService, and TimerExpiringLocksReminder
    /// drives the reminder task.
    /// </summary>
    [ConfigSection("LockManager")]
    public class LockManagerConfig : ILockManagerConfig
    {
        public IEnumerable<NotificationConfig> NotificationConfigs { get; set; }

        public NotificationSenderConfig NotificationSenderConfig { get; set; }

        /// <summary>
        /// One queue for all notifications from the controller and reminder task.
        /// </summary>
        public string NotificationOutputQueue { get; set; }

        // gets or sets a interval in seconds of check locks task
        public TimerOptions Timer { get; set; }

        // gets or sets a interval in seconds of expiring locks reminder task
        public TimerOptions TimerExpiringLocksReminder { get; set; }

        // gets or sets the periodicity of checking,  in seconds;
        public int CheckPeriod { get; set; }
    }
}
