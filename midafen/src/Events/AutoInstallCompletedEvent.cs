using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries the id of the toolkit whose automatic install finished.
    /// </summary>
    public class AutoInstallCompletedEvent : PubSubEvent<int>
    {
        public AutoInstallCompletedEvent() { }
    }
}
