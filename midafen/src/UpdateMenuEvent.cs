/*
 * Prism event with no payload, published and subscribed through Prism's event aggregator.
 */
using Prism.Events;

namespace midafen
{
    public class UpdateMenuEvent : PubSubEvent
    {
        public UpdateMenuEvent() { }
    }
}
