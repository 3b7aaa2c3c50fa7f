using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries the id of the tool to install once the modal is closed.
    /// </summary>
    public class CloseModalAndInstallToolEvent : PubSubEvent<int>
    {
        public CloseModalAndInstallToolEvent() { }
    }
}
