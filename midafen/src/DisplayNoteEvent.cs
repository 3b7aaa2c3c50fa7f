/*
 * Prism event whose subscribers receive a NodePageViewModel when it is published.
 */
using Prism.Events;
using midafen.ViewModels;

namespace midafen
{
    public class DisplayNoteEvent : PubSubEvent<NodePageViewModel>
    {
        public DisplayNoteEvent() { }
    }
}
