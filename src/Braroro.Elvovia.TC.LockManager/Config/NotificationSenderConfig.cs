namespace Braroro.Elvovia.TC.LockManager.Config
{
    /// <summary>
    /// Bound from the NotificationSenderConfig entry within the LockManager configuration section.
    /// </summary>
    public class NotificationSenderConfig
    {
        /// <summary>
        /// name of a notification sender
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///  description of a notification sender
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        ///  id of a notification sender
        /// </summary>
        public int Id { get; set; }

        
    }
}
