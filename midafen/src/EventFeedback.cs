/*
 * Two Prism events: one carries a NodePageViewModel to show feedback; the other has no payload.
 */
using Prism.Events;
using midafen.ViewModels;

namespace midafen
{
    public class DisplayFeedbackEvent : PubSubEvent<NodePageViewModel>
    {
        public DisplayFeedbackEvent() { }
    }

    public class CloseFeedbackFormEvent : PubSubEvent
    {
        public CloseFeedbackFormEvent() { }
    }
}
