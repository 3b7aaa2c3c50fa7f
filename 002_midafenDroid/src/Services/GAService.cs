using Microsoft.AppCenter.Analytics;
using System.Collections.Generic;
using Xamarin.Forms;

[assembly: Dependency(typeof(midafen.Droid.Services.GAService))]
namespace midafen.Droid.Services
{
    /// <summary>
    /// The Google Analytics calls of the shared code, recorded through App Center Analytics.
    /// </summary>
    public class GAService : IGAService
    {
        public void Track_App_Page(string page)
        {
            Analytics.TrackEvent("Page", new Dictionary<string, string> { { "Page", page } });
        }

        public void Track_App_Event(string category, string evt)
        {
            Analytics.TrackEvent(category, new Dictionary<string, string> { { "Event", evt } });
        }

        public void Track_App_Exception(string msg, bool isFatal)
        {
            Analytics.TrackEvent("Exception", new Dictionary<string, string> { { "Message", msg }, { "IsFatal", isFatal.ToString() } });
        }
    }
}
