/*
 * Tests sign-in, deep links, sleep and resume, and usage logging. Each starts the app under a
 * PhoneSession and checks the screen dump together with app state such as Settings, App statics
 * and the Analytics events. Sign-in tests rewrite the repository's sample feed to another
 * AUTH_MODE and warning period and serve it through an overlay only until the login page has read
 * it. Some tests reset App statics first, because the process lives on between tests.
 * ExpiryAndReminderRules points MIDAFEN_HOME at a fresh temp folder to test the Settings rules
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.AppCenter.Analytics;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using midafen.Helpers;
using Midafen.Device;
using Xunit;

namespace midafen.Tests
{
    /// <summary>Jobs 15 (login), 17 (deep link), 18 (sleep and resume), 19 (usage logging).</summary>
    public class LoginLinkTests
    {
        /// <summary>
        /// Starts (or restarts) the app while the shared overlay serves a feed with this AUTH_MODE, until the
        /// login page has read it; the overlay is removed at once.
        /// </summary>
        static void StartWithAuthFeed(Action start, string mode, string warningMinutes = "4320")
        {
            // Each Replace only acts on the exact default text. If the feed differs, it is served
            // unchanged and the login page never appears, failing the assert.
            var feed = File.ReadAllText(Path.Combine(RepoRoot(), "stubs/ContentServer/content/feed.json"))
                .Replace("\"AUTH_MODE\": \"None\"", $"\"AUTH_MODE\": \"{mode}\"")
                .Replace("\"TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES\": \"4320\"", $"\"TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES\": \"{warningMinutes}\"");
            var overlay = PhoneSession.Overlay("feed.json", feed);
            try
            {
                start();
                // For up to 40 s, taps ACCEPT whenever the disclaimer is shown and otherwise polls
                // every 200 ms.
                var until = DateTime.UtcNow.AddSeconds(40);
                string screen;
                while (!(screen = Phone.Screen()).Contains("[page] LoginPage") && DateTime.UtcNow < until)
                {
                    if (screen.Contains("[button] ACCEPT")) Phone.Tap("ACCEPT"); else Thread.Sleep(200);
                }
                Assert.Contains("[page] LoginPage", Phone.Screen());
            }
            finally
            {
                // The overlay is deleted even when start or the wait fails.
                File.Delete(overlay);
            }
        }

        static string RepoRoot()
        {
            // Walks up from the test binaries to the folder holding midafen.sln. If there is none,
            // d becomes null and the loop throws.
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "midafen.sln"))) d = d.Parent;
            return d.FullName;
        }

        [Fact]
        public void Job15_ApiLoginRefusesAWrongPasswordThenGoesOnToTheToolkitList()
        {
            PhoneSession s = null;
            try
            {
                App.ToolkitId = 0;   // a new process: no toolkit open yet
                StartWithAuthFeed(() => s = new PhoneSession(), "Api");
                Assert.Contains("BasicLoginView", s.Screen);
                // The disclaimer's main page, with no toolkit yet, sets up once and the app goes quiet.
                Assert.True(Phone.Settle(TimeSpan.FromSeconds(15)), "the main loop stays busy");

                // A sign-in server that does not answer: the network alert, no crash.
                var target = ConstantsService.GetConstant("ADHOC_AUTH_API_URL");
                // The sign-in URL is pointed at a port that does not answer and is restored right
                // after the alert.
                ConstantsService.SetConstant("ADHOC_AUTH_API_URL", "https://feeds.example:9/auth/");
                Phone.Type("username", "alice");
                Phone.Type("password", "Wonderland-1");
                Phone.Tap("Login");
                Assert.True(Phone.WaitFor("Network is required"), s.Screen);
                Phone.Answer(true);
                ConstantsService.SetConstant("ADHOC_AUTH_API_URL", target);
                Phone.Type("password", "");
                Assert.Empty(Phone.Errors);
                // A failed sign-in stores no token.
                Assert.True(Settings.HasTokenExpired);

                // A Login tap with an empty password, and then one with a wrong password, both
                // keep the login page and leave the token expired.
                Phone.Type("username", "alice");
                Phone.Tap("Login");
                Phone.Type("password", "Wonderland-2");
                Phone.Tap("Login");
                Assert.Contains("[page] LoginPage", s.Screen);
                Assert.True(Settings.HasTokenExpired);

                Phone.Type("password", "Wonderland-1");
                Phone.Tap("Login");
                Assert.True(Phone.WaitFor("[page] DownloadToolkit"), s.Screen);
                Assert.Contains("Clinical Protocols", s.Screen);
                Assert.False(Settings.HasTokenExpired);
                // A successful API sign-in sets the expiry to about 28 days ahead, within 0.1 day.
                Assert.InRange(Settings.TokenExpiryDate, DateTime.Now.AddDays(27.9), DateTime.Now.AddDays(28.1));
            }
            finally
            {
                s?.Dispose();
            }
        }

        [Fact]
        public void Job17_ADeepLinkToAToolkitDownloadsAndOpensIt()
        {
            App._welcomePage = null;   // a new process: no welcome page was made
            // The session starts with a BRANCHTOOLKITID of 300. The app must download toolkit 300,
            // open it and install its three tools.
            using (var s = new PhoneSession(new Dictionary<string, object> { ["BRANCHTOOLKITID"] = "300" }))
            {
                // The disclaimer may or may not come first, so it gets up to 15 s.
                if (Phone.WaitFor("ACCEPT", TimeSpan.FromSeconds(15))) Phone.Tap("ACCEPT");
                Assert.True(Phone.WaitFor("Drug Reference", TimeSpan.FromSeconds(60)), s.Screen);
                Assert.Contains("Reference Library #toolkit.header", s.Screen);
                Assert.Equal(3, Xamarin.Forms.DependencyService.Get<IDataRepositoryService>().getInstalledToolsForToolkitAsync(300).Result.Count);
                Assert.Empty(Phone.Errors);
            }
        }

        /// <summary>Whether a socket of this process listens on the port (others' runs may hold 8787 too).</summary>
        static bool WeListenOn(int port)
        {
            var inodes = new HashSet<string>();
            foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
                foreach (var line in File.ReadLines(table).Skip(1))
                {
                    var c = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The port is written as four hex digits, so 8787 matches ":2253". Both the
                    // IPv4 and the IPv6 tables are searched, and a descriptor that is not a link
                    // counts as "".
                    if (c[1].EndsWith(":" + port.ToString("X4")) && c[3] == "0A") inodes.Add("socket:[" + c[9] + "]");
                }
            return Directory.GetFiles("/proc/self/fd").Any(fd => { try { return inodes.Contains(new FileInfo(fd).LinkTarget ?? ""); } catch (IOException) { return false; } });
        }

        [Fact]
        public void Job18_SleepStopsTheLocalWebServerAndResumeStartsItAgainAndFetchesAlerts()
        {
            using (var s = new PhoneSession())
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                Assert.True(Phone.WaitFor("Welcome Guide"), s.Screen);

                Phone.Sleep();
                // After sleep, no socket of this process listens on the port.
                Assert.False(WeListenOn(8787));
                var repo = Xamarin.Forms.DependencyService.Get<IDataRepositoryService>();
                // Alert 501 is deleted so that only a fetch on resume can bring it back.
                App.Connection.ExecuteAsync("DELETE FROM Alert WHERE id = 501").Wait();
                Assert.DoesNotContain(repo.GetAllAlertsAsync().Result, a => a.id == 501);

                // The port is shared with other runs: resume once nobody holds it.
                for (int i = 0; i < 300 && System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == 8787); i++)
                    Thread.Sleep(1000);
                Phone.Resume();
                Assert.True(WeListenOn(8787), "port 8787 taken by another run meanwhile: retry");
                Assert.Contains("<h1>test</h1>", http.GetStringAsync("http://127.0.0.1:8787/api/test").Result);
                // Resume must have fetched the alerts again.
                Assert.Contains(repo.GetAllAlertsAsync().Result, a => a.id == 501);
            }
        }

        [Fact]
        public void Job19_PagesAndActionsAreLoggedToAppCenter()
        {
            // Only events recorded from this test's start on count.
            var since = DateTime.UtcNow;
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                Phone.Tap("Alerts");
                Assert.True(Phone.WaitFor("[page] AlertList"), s.Screen);
                Phone.Tap("Close");
                Phone.Tap("Welcome Guide");
                Assert.True(Phone.WaitFor("[page] NodeView"), s.Screen);

                List<TrackedEvent> events;
                // The list is read under its own lock, which Analytics.Events is shared under with
                // the app that appends to it.
                lock (Analytics.Events) events = Analytics.Events.Where(e => e.TimeUtc >= since).ToList();
                var names = events.Select(e => e.Name).ToList();
                Assert.Contains("Android : Main Page Loaded", names);
                Assert.Contains("Android : Alert List Open", names);
                Assert.Contains(events, e => e.Name == "Android : NodeView" && e.Properties["Title"] == "Welcome Guide");
            }
        }

        [Fact]
        public void WebSignInSetsTheExpiryFromTheSessionCookieAndADueReminderOffersRenewOrSkip()
        {
            PhoneSession s = null;
            try
            {
                // The feed uses "basic" sign-in with a 50000-minute warning period.
                StartWithAuthFeed(() => s = new PhoneSession(), "basic", "50000");
                Assert.Contains("[web] \"Sign in\"", s.Screen);
                Assert.True(Settings.HasTokenExpired);
                Phone.Type("username", "Bob");
                Phone.Type("password", "builder3");
                Phone.TapLink("Sign in");
                // A wrong password keeps the login page with its password field.
                Assert.Contains("[page] LoginPage", s.Screen);
                Assert.Contains("#password", s.Screen);
                Assert.True(Settings.HasTokenExpired);

                Phone.Type("username", "Bob");
                Phone.Type("password", "builder2");
                Phone.TapLink("Sign in");
                Assert.True(Phone.WaitFor("[carousel]"), s.Screen);
                Assert.False(Settings.HasTokenExpired);
                // After a successful sign-in the web view has gone to the portal, and the expiry
                // taken from the session cookie is kept for comparison.
                Assert.Contains("https://portal.example/", Phone.WebNavigations);
                var expiry = Settings.TokenExpiryDate;

                // Next start with ADAL: the warning period (50000 min) exceeds the expiry period, so the reminder is due.
                Phone.Stop();
                StartWithAuthFeed(() => Phone.Start(), "adal", "50000");
                Assert.Contains("Renew signin now", s.Screen);
                Assert.Contains("Continue #skipbutton", s.Screen);
                Phone.Tap("Renew signin now");   // the sign-in stand-in refuses (the user cancelled)
                Assert.Contains("[page] LoginPage", s.Screen);
                // With NextResult still null, the renew fails, the login page stays and the stored
                // expiry is unchanged.
                Assert.Equal(expiry, Settings.TokenExpiryDate);

                // With a result set, renewing succeeds, leaves the login page and moves the expiry
                // later.
                AuthenticationContext.NextResult = new AuthenticationResult("token-" + Guid.NewGuid().ToString("N"));   // a completed sign-in
                Phone.Tap("Renew signin now");
                Assert.DoesNotContain("[page] LoginPage", s.Screen);
                Assert.True(Settings.TokenExpiryDate > expiry);
            }
            finally
            {
                // Reset here so that no later test finds a sign-in result waiting.
                AuthenticationContext.NextResult = null;
                s?.Dispose();
            }
        }

        [Fact]
        public void ExpiryAndReminderRules()
        {
            var old = Environment.GetEnvironmentVariable("MIDAFEN_HOME");
            var home = Path.Combine(Path.GetTempPath(), "midafen-test-" + Guid.NewGuid().ToString("N"));
            // Settings now reads and writes under the fresh home, so nothing is stored at the
            // start.
            Environment.SetEnvironmentVariable("MIDAFEN_HOME", home);
            try
            {
                // Nothing stored: expired (the sign-in is asked for).
                Assert.True(Settings.HasTokenExpired);
                // Stores now plus the given minutes, marked as UTC.
                void Expires(double minutes) => Settings.TokenExpiryDate = DateTime.SpecifyKind(DateTime.Now.AddMinutes(minutes), DateTimeKind.Utc);

                // 40320 minutes is 28 days. With the 4320-minute warning, 4300 minutes left falls
                // inside the warning window and -1 is already past the expiry.
                Expires(40320);   // just signed in: 28 days, warning 4320 min (3 days) before
                Assert.False(Settings.HasTokenExpired);
                Assert.False(Settings.IsReminderDue);
                Expires(4300);
                Assert.False(Settings.HasTokenExpired);
                Assert.True(Settings.IsReminderDue);
                Expires(-1);
                Assert.True(Settings.HasTokenExpired);
            }
            finally
            {
                // Restores the previous home and removes the temp folder, ignoring IO errors.
                Environment.SetEnvironmentVariable("MIDAFEN_HOME", old);
                try { Directory.Delete(home, true); } catch (IOException) { }
            }
        }
    }
}
