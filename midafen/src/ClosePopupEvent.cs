/*
 * Two Prism events with no payload: one for popups, one for modals.
 */
using Prism.Events;

namespace midafen
{
    public class ClosePopupEvent : PubSubEvent
    {
        public ClosePopupEvent() { }
    }

    public class CloseModalEvent : PubSubEvent
    {
        public CloseModalEvent() { }
    }
}
