/*
 * Two Prism events: one with no payload, one carrying a ToolItem.
 */
using Prism.Events;

namespace midafen
{
    public class UpdateToolbarEvent : PubSubEvent
    {
        public UpdateToolbarEvent() { }
    }
    public class UpdateToolIconEvent : PubSubEvent<ToolItem>
    {
        public UpdateToolIconEvent() { }
    }
}
