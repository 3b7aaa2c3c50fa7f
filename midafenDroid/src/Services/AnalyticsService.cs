/*
 * Android implementation of IAnalyticsService, registered with the Forms DependencyService, that
 * passes each event straight to App Center Analytics.
 */
using Microsoft.AppCenter.Analytics;
using midafen.Interfaces;
using System.Collections.Generic;
using Xamarin.Forms;

[assembly: Dependency(typeof(midafen.Droid.Services.AnalyticsService))]
namespace midafen.Droid.Services
{
    /// <summary>
    /// Usage logging through App Center Analytics.
    /// </summary>
    public class AnalyticsService : IAnalyticsService
    {
        public void LogEvent(string name)
        {
            Analytics.TrackEvent(name);
        }

        /// <summary>
        /// The single key and value are sent as the event's only property.
        /// </summary>
        public void LogEvent(string name, string key, string value)
        {
            Analytics.TrackEvent(name, new Dictionary<string, string> { { key, value } });
        }
    }
}
