/*
 * Read-only settings: timer options, base URIs for the asset and diagnostic managers, alarm queue
 * names, the notification manager queue, and notification sender and notification configurations.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager.Config
{
    public interface IServiceConfig
    {
        TimerOptions Timer { get; }

        string AssetManagerBaseUri { get; }

        string DiagnosticManagerBaseUri { get; }

        IEnumerable<string> AlarmQueues { get; }

        NotificationSenderConfig NotificationSenderConfig { get; }

        string NotificationManagerQueue { get; }

        IEnumerable<NotificationConfig> NotificationConfigs { get; }
    }
}
