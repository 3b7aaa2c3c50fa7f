/*
 * Two Prism events, each passing a MenuListItem to subscribers: one concerns pins, the other
 * notes.
 */
using Prism.Events;
using midafen.Models;

namespace midafen
{
    public class DeletePinFromMenuEvent : PubSubEvent<MenuListItem>
    {
        public DeletePinFromMenuEvent() { }
    }

    public class DeleteNoteFromMenuEvent : PubSubEvent<MenuListItem>
    {
        public DeleteNoteFromMenuEvent() { }
    }
}
