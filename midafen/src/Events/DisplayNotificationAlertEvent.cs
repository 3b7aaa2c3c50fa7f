using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries a notification to show as an in-app alert.
    /// </summary>
    public class DisplayNotificationAlertEvent : PubSubEvent<midafen.Models.NotificationItem>
    {
        public DisplayNotificationAlertEvent() { }
    }
}
