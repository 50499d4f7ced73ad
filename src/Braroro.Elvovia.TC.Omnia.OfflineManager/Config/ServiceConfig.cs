/*
 * Binds the settings found under the ServiceConfig section: the timer that drives CoreService's
 * polling, the asset and diagnostic manager base URIs, the alarm queues, and the queue that
 * receives situation collections.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager.Config
{
    [ConfigSection("ServiceConfig")]
    public class ServiceConfig : IServiceConfig
    {
        public TimerOptions Timer { get; set; }

        public string AssetManagerBaseUri { get; set; }

        public string DiagnosticManagerBaseUri { get; set; }

        /// <summary>
        /// CoreService passes this whole list with each alarm merge it makes.
        /// </summary>
        public IEnumerable<string> AlarmQueues { get; set; }

        public NotificationSenderConfig NotificationSenderConfig { get; set; }

        public string NotificationManagerQueue { get; set; }

        public IEnumerable<NotificationConfig> NotificationConfigs { get; set; }
    }
}
