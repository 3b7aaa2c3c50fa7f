using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries a ProgressMessage: 0 to 1 while running, exactly 1 when finished, -1 when nothing was installed.
    /// </summary>
    public class DownloadProgressEvent : PubSubEvent<ProgressMessage>
    {
        public DownloadProgressEvent() { }
    }
}
