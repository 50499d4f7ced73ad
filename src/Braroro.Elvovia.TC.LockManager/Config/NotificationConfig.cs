namespace Braroro.Elvovia.TC.LockManager.Config
{
    /// <summary>
    /// Configuration of a notification.
    /// </summary>
    public class NotificationConfig
    {
        /// <summary>
        /// UseCase for notification
        /// </summary>
        public NotificationUseCase UseCase { get; set; }

        /// <summary>
        /// SituationMessageType identifier of notification
        /// </summary>
        public int SituationMessageType { get; set; }

        /// <summary>
        /// SituationMessageSubType identifier of notification
        /// </summary>
        public int SituationMessageSubType { get; set; }


        
    }
}
