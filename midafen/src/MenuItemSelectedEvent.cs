/*
 * Prism event whose subscribers receive a MenuListItem when it is published.
 */
using Prism.Events;
using midafen.Models;

namespace midafen
{
    public class MenuItemSelectedEvent : PubSubEvent<MenuListItem>
    {
        public MenuItemSelectedEvent() { }
    }
}
