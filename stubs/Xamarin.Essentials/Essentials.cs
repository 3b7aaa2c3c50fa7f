// Stand-in for the device part of Xamarin.Essentials (MainThread, Launcher) on the headless device:
// MainThread goes through Xamarin.Forms' main loop; Launcher opens nothing, it records each URL in
// Launcher.Opened and as a line in <data>/launcher.log (<data> = MIDAFEN_HOME or
// <LocalApplicationData>/midafen, read at each use).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
    }

    public static class Launcher
    {
        /// <summary>Every URL opened, oldest first (lock the list while reading it from another thread).</summary>
        public static List<string> Opened { get; } = new List<string>();

        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) throw new ArgumentNullException(nameof(uri));
            lock (Opened)
            {
                Opened.Add(uri);
                try
                {
                    var data = Environment.GetEnvironmentVariable("MIDAFEN_HOME");
                    if (string.IsNullOrEmpty(data))
                        data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midafen");
                    Directory.CreateDirectory(data);
                    File.AppendAllText(Path.Combine(data, "launcher.log"), uri + Environment.NewLine);
                }
                catch (Exception) { /* recording must never break the app */ }
            }
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri?.ToString());
    }
}
