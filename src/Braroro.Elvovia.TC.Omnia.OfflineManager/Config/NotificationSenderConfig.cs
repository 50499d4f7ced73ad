/*
 * Holds the name, description and numeric id of a notification sender in configuration.
 */
namespace Braroro.Elvovia.TC.Omnia.OfflineManager.Config
{
    public class NotificationSenderConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int Id { get; set; }
    }
}
