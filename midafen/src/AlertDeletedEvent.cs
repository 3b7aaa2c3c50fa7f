/*
 * Prism event whose subscribers receive an int payload when it is published.
 */
using Prism.Events;

namespace midafen
{
    public class AlertDeletedEvent : PubSubEvent<int>
    {
        public AlertDeletedEvent() { }
    }
}
