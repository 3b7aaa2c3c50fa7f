/*
 * Prism event carrying a string, which subscribers receive on each publish.
 */
using Prism.Events;
using Xamarin.Forms;

namespace midafen
{
    public class OpenExternalUrlEvent : PubSubEvent<string>
    {
        public OpenExternalUrlEvent() { }
    }
}
