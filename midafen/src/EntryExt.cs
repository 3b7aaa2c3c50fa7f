/*
 * Empty class that declares no members, fields or methods at all.
 */
using Xamarin.Forms;
using Prism.Events;
using Xamarin.Essentials;

namespace midafen
{
    public class EntryExt
    {
    }
}
