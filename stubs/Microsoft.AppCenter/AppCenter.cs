// Stand-in for the App Center SDK (Microsoft.AppCenter, Microsoft.AppCenter.Analytics,
// Microsoft.AppCenter.Crashes): nothing is sent anywhere; Start and tracked events are recorded in memory
// (Analytics.Events) and as lines in <data>/appcenter.log (<data> = MIDAFEN_HOME or
// <LocalApplicationData>/midafen, read at each use).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object gate = new object();

        public static void Start(string appSecret, params Type[] services)
            => Log("Start " + string.Join(",", (services ?? new Type[0]).Select(t => t?.Name)));

        internal static void Log(string line)
        {
            var data = Environment.GetEnvironmentVariable("MIDAFEN_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midafen");
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(data);
                    File.AppendAllText(Path.Combine(data, "appcenter.log"), DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
                }
                catch (Exception) { /* recording must never break the app */ }
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public sealed class TrackedEvent
    {
        public string Name { get; set; }
        public IDictionary<string, string> Properties { get; set; }
        public DateTime TimeUtc { get; set; }
    }

    public static class Analytics
    {
        /// <summary>Every tracked event, oldest first (lock the list while reading it from another thread).</summary>
        public static List<TrackedEvent> Events { get; } = new List<TrackedEvent>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var copy = properties == null ? null : new Dictionary<string, string>(properties);
            lock (Events) Events.Add(new TrackedEvent { Name = name, Properties = copy, TimeUtc = DateTime.UtcNow });
            var props = copy == null ? "" : " " + string.Join(", ", copy.Select(p => p.Key + "=" + p.Value));
            AppCenter.Log("TrackEvent " + name + props);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>Only passed to AppCenter.Start as a service type.</summary>
    public static class Crashes { }
}
