/*
 * Prism event carrying a bool, which subscribers receive on each publish.
 */
using Prism.Events;

namespace midafen
{
    public class ConnectivityChangedEvent : PubSubEvent<bool>
    {
        public ConnectivityChangedEvent() { }
    }
}
