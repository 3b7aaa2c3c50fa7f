using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries the id of the toolkit to download.
    /// </summary>
    public class StartDownloadToolkitEvent : PubSubEvent<int>
    {
        public StartDownloadToolkitEvent() { }
    }
}
