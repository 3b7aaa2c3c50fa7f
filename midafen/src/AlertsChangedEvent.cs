/*
 * Prism event with no payload, published to signal that the alert set changed.
 */
using Prism.Events;

namespace midafen
{
    public class AlertsChangedEvent : PubSubEvent
    {
        public AlertsChangedEvent() { }
    }
}
