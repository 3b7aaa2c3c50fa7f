/*
 * Prism event whose subscribers receive the chosen ToolkitDownloadCellModel on each publish.
 */
using Prism.Events;
using Xamarin.Forms;

namespace midafen
{
    public class DownloadToolkitItemSelectedEvent : PubSubEvent<ToolkitDownloadCellModel>
    {
        public DownloadToolkitItemSelectedEvent() { }
    }
}
