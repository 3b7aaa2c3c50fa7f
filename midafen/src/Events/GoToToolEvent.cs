using Prism.Events;

namespace midafen.Events
{
    /// <summary>
    /// Carries the tool to open.
    /// </summary>
    public class GoToToolEvent : PubSubEvent<ToolItem>
    {
        public GoToToolEvent() { }
    }
}
