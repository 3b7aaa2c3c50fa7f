using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Asks for the push registration to be renewed with the installed toolkits' tags.
    /// </summary>
    public class RegisterNotificationEvent : PubSubEvent<System.Collections.Generic.List<string>>
    {
        public RegisterNotificationEvent() { }
    }
}
