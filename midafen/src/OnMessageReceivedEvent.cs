/*
 * Prism event whose subscribers receive a NotificationItem when it is published.
 */
using Prism.Events;
using midafen.Models;

namespace midafen
{
    public class OnMessageReceivedEvent : PubSubEvent<NotificationItem>
    {
        public OnMessageReceivedEvent() { }
    }
}
