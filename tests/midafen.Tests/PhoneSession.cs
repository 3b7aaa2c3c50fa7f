using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Midafen.Device;
using Xunit;

namespace midafen.Tests
{
    /// <summary>
    /// Starts the app on the device stand-in with its own data folder, as the start command does,
    /// and stops it at the end of the test. The content server must be running (README).
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        public string Home { get; }

        /// <param name="link">The parameters of the deep link that opens the app, if any.</param>
        public PhoneSession(Dictionary<string, object> link = null)
        {
            Home = Path.Combine(Path.GetTempPath(), "midafen-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("MIDAFEN_HOME", Home);
            BranchXamarinSDK.Branch.OpenedWithLink = link;
            Phone.Start();
        }

        public string Screen => Phone.Screen();

        /// <summary>
        /// The first start as a user goes through it: accept the disclaimer, page through the welcome carousel, Get
        /// Started, until the auto-downloaded toolkit's grid shows.
        /// </summary>
        public static void PassFirstStart()
        {
            Assert.True(Phone.WaitFor("ACCEPT", TimeSpan.FromSeconds(60)), Phone.Screen());
            Phone.Tap("ACCEPT");
            Assert.True(Phone.WaitFor("Explore"), Phone.Screen());
            Phone.Tap("Explore");
            for (int i = 0; i < 8 && !Phone.Screen().Contains("Get Started"); i++)
            {
                Phone.Swipe("left");
            }
            Phone.Tap("Get Started");
            Assert.True(Phone.WaitFor("Media Library"), Phone.Screen());
        }

        /// <summary>The content server's state folder (start.sh).</summary>
        public static string State => Environment.GetEnvironmentVariable("CONTENT_SERVER_STATE") ?? "/tmp/midafen-content-server";

        /// <summary>The POSTs the content server received, one JSON line each (none before its first).</summary>
        public static IEnumerable<string> Received()
        {
            var log = Environment.GetEnvironmentVariable("CONTENT_SERVER_LOG") ?? Path.Combine(State, "received.jsonl");
            return File.Exists(log) ? File.ReadAllLines(log) : Enumerable.Empty<string>();
        }

        /// <summary>Has the content server serve this file before its own content, until the returned path is deleted.</summary>
        public static string Overlay(string name, string text)
        {
            var dir = Environment.GetEnvironmentVariable("CONTENT_OVERLAY") ?? Path.Combine(State, "overlay");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Phone.Stop();
            try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
