using Prism.Events;

namespace midafen
{
    /// <summary>
    /// No payload; published after a new feed is stored.
    /// </summary>
    public class FeedUpdatedEvent : PubSubEvent
    {
        public FeedUpdatedEvent() { }
    }
}
