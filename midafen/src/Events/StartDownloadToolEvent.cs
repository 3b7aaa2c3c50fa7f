using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries a tool id; -1 is the settings package.
    /// </summary>
    public class StartDownloadToolEvent : PubSubEvent<int>
    {
        public StartDownloadToolEvent() { }
    }
}
