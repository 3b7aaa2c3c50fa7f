/*
 * Prism event whose subscribers receive a Dimension value when it is published.
 */
using Prism.Events;

namespace midafen
{
    public class RotatedEvent : PubSubEvent<Dimension>
    {
        public RotatedEvent() { }
    }
}
