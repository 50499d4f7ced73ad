/*
 * Pairs a NotificationUseCase with the situation message type and subtype numbers configured for
 * it.
 */
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;

namespace Braroro.Elvovia.TC.Omnia.OfflineManager.Config
{
    public class NotificationConfig
    {
        public NotificationUseCase UseCase { get; set; }

        public int SituationMessageType { get; set; }

        public int SituationMessageSubType { get; set; }
    }
}
