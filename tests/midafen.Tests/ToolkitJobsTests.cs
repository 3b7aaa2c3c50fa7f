/*
 * These are xUnit end-to-end tests that drive the simulated phone through the first run, the
 * toolkit list, toolkit install, unlock and delete, and check the screen and the stored data. Most
 * tests open a PhoneSession and reach the list through WelcomeToToolkit and OpenToolkitList, which
 * tap and swipe and wait for expected text. The tests then read state back through the repository
 * service, raw SQL counts on App.Connection, Settings and ConstantsService. One test instead
 * starts the device program in a separate process with no network and reads its standard output.
 * The constructor and Dispose shorten Phone.SettleTimeout around every test and then restore it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using midafen.Helpers;
using midafen.Models;
using Midafen.Device;
using Xunit;

namespace midafen.Tests
{
    /// <summary>
    /// Jobs 1-5: start and first feed, toolkit list, install, unlock, remove; on the sample content.
    /// </summary>
    public class ToolkitJobsTests : IDisposable
    {
        // Settle waits a short while at most after a touch; these tests wait for the screens they expect.
        readonly TimeSpan _settleTimeout = Phone.SettleTimeout;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. The field
        /// initializer has already captured the previous timeout, which lets Dispose put it back.
        /// </summary>
        public ToolkitJobsTests()
        {
            Phone.SettleTimeout = TimeSpan.FromSeconds(2);
        }

        public void Dispose()
        {
            Phone.SettleTimeout = _settleTimeout;
        }

        /// <summary>
        /// Phone.WaitFor only returns a bool, so this turns a timeout into a failed assertion whose
        /// message carries the whole screen dump.
        /// </summary>
        static void WaitFor(string text)
        {
            Assert.True(Phone.WaitFor(text), "No '" + text + "' on the screen:\n" + Phone.Screen());
        }

        /// <summary>
        /// Resolved from DependencyService on every access, so it always returns the service that
        /// is registered for the current session.
        /// </summary>
        static IDataRepositoryService Repo => Xamarin.Forms.DependencyService.Get<IDataRepositoryService>();

        /// <summary>
        /// The args bind in order to the ? placeholders, and the first column of the first row is
        /// read as an int.
        /// </summary>
        static Task<int> Count(string sql, params object[] args) => App.Connection.ExecuteScalarAsync<int>(sql, args);

        /// <summary>First run: disclaimer, welcome carousel, Get Started; the auto-downloaded toolkit opens.</summary>
        static string WelcomeToToolkit()
        {
            // Waits before each tap, so the tap only happens once the expected screen is showing.
            WaitFor("ACCEPT");
            Phone.Tap("ACCEPT");
            WaitFor("Explore");
            Phone.Tap("Explore");
            // Runs for pages 1 to 4 and swipes left after each check. After the fourth swipe the
            // fifth page is showing, which is where Get Started is expected.
            for (int i = 1; i < 5; i++)
            {
                WaitFor("[carousel] " + i + "/5");
                Phone.Swipe("left");
            }
            WaitFor("Get Started");
            Phone.Tap("Get Started");
            WaitFor("Welcome Guide");
            return Phone.Screen();
        }

        /// <summary>Back from the first toolkit leads to the toolkit list.</summary>
        static string OpenToolkitList()
        {
            // Needs a fresh first run, because it goes through the disclaimer and the carousel
            // before pressing Back.
            WelcomeToToolkit();
            Phone.Back();
            // This row is used as the sign that the list has loaded. The tests that follow rely on
            // all three toolkit cells being present.
            WaitFor("Reference Library | 3 updates");
            return Phone.Screen();
        }

        [Fact]
        public async Task FirstStartStoresTheFeedAndOpensTheAutoDownloadedToolkit()
        {
            using (var s = new PhoneSession())
            {
                var screen = WelcomeToToolkit();
                Assert.Contains("Getting Started #toolkit.header", screen);
                Assert.Contains("Media Library", screen);

                // The feed holds three toolkits. The settings package is stored as a ToolOnline
                // under id -1, and its download file is checked here.
                Assert.Equal(3, await Repo.GetToolkitCount());
                var settingsPackage = await Repo.getToolOnlinesByIdAsync(-1);
                Assert.Equal("settings.zip", settingsPackage.downloadurl);
                Assert.Equal("#1F4E79", ConstantsService.GetConstant("MAIN_COLOR"));
                Assert.Equal(Xamarin.Forms.Color.FromHex("#1F4E79"), App.MainColor);
                Assert.Equal("True", ConstantsService.GetConstant("KEY_HASSETTINGS"));
                Assert.Equal(3, Settings.GetInt("KEY_SETTINGS_INSTALLED_VERSION"));
                // Toolkit 100 is the one downloaded automatically, so its two tools must already
                // be installed when the welcome guide opens.
                Assert.Equal(2, (await Repo.getInstalledToolsForToolkitAsync(100)).Count);
                Assert.True(await Count("SELECT COUNT(*) FROM pages") > 0);
                Assert.True(Settings.PassedFirstSession);
            }
        }

        /// <summary>
        /// 127.0.0.1:80 is closed in a network namespace of its own: the start command's retry loop
        /// ends in the alert, and RETRY probes again.
        /// </summary>
        [Fact]
        public void FirstStartWithoutServerSaysNetworkIsRequired()
        {
            // A GUID keeps this home directory unique, so runs never share the child's data and
            // the directory can be deleted afterwards.
            var home = Path.Combine(Path.GetTempPath(), "midafen-test-" + Guid.NewGuid().ToString("N"));
            var device = typeof(Midafen.Device.Program).Assembly.Location;
            var psi = new ProcessStartInfo("unshare")
            {
                ArgumentList = { "-n", "sh", "-c", $"ip link set lo up && exec dotnet '{device}'" },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.Environment["MIDAFEN_HOME"] = home;
            psi.Environment["ANDROID_LOG_QUIET"] = "1";
            var output = new System.Text.StringBuilder();
            int alerts = 0;
            using (var p = Process.Start(psi))
            {
                // Standard error is read and thrown away so that a full pipe never blocks the
                // child.
                p.ErrorDataReceived += (o, e) => { };
                p.BeginErrorReadLine();
                var until = DateTime.UtcNow.AddSeconds(90);
                string line;
                // Stops after the second alert, at end of output, or once the 90 second deadline
                // passes. The deadline is only checked between lines.
                while (alerts < 2 && DateTime.UtcNow < until && (line = p.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    if (line.Contains("Network is required for initial toolkit setup"))
                    {
                        alerts++;
                        // Answering RETRY makes the start command probe again. A second alert
                        // therefore proves that the retry path runs.
                        p.StandardInput.WriteLine("answer RETRY");
                    }
                }
                // Asks the child to quit. If it is still running after 30 seconds, its process
                // tree is killed.
                p.StandardInput.WriteLine("quit");
                if (!p.WaitForExit(30000))
                {
                    p.Kill(true);
                }
            }
            // Cleanup is best effort, and an IOException here must not hide the assertions below.
            try { Directory.Delete(home, true); } catch (IOException) { }
            // The captured output is the failure message, so a failed run shows the whole
            // transcript.
            Assert.True(alerts == 2, output.ToString());
            Assert.Contains("[page] Startup", output.ToString());
            // The download page never appears, so the program stays on Startup without a feed.
            Assert.DoesNotContain("DownloadToolkit", output.ToString());
        }

        [Fact]
        public async Task ToolkitListShowsTheToolkitsAndPullFetchesTheFeedAgain()
        {
            using (var s = new PhoneSession())
            {
                var list = OpenToolkitList();
                // Cells read title, updates, lock or tick image, state and size, followed by the
                // context actions.
                Assert.Contains("Getting Started | [image tick.png] | installed | 9KB (actions: Delete)", list);
                Assert.Contains("Clinical Protocols | 1 updates | [image lock.png] | locked | 3KB (actions: Delete)", list);
                Assert.Contains("Reference Library | 3 updates | 3MB (actions: Delete)", list);

                // The list reloads (100 shows not installed) after the feed is stored again (300's title back).
                await App.Connection.ExecuteAsync("UPDATE Toolkit SET title = ? WHERE nodeid = ?", "Stale title", 300);
                await App.Connection.ExecuteAsync("DELETE FROM Tool WHERE toolkitid = ?", 100);
                Phone.Pull();
                WaitFor("Getting Started | 2 updates | 9KB");
                Assert.DoesNotContain("Stale title", Phone.Screen());
                Assert.Contains("Reference Library | 3 updates | 3MB", Phone.Screen());
            }
        }

        [Fact]
        public async Task TappingAToolkitInstallsItsToolsAndANewerSettingsPackage()
        {
            using (var s = new PhoneSession())
            {
                OpenToolkitList();
                // An older settings package is installed: the toolkit download brings the feed's one.
                Settings.SetInt("KEY_SETTINGS_INSTALLED_VERSION", 2);
                // Clears the existing menu and disclaimer nodes, so the settings items checked
                // below can only come from the newly installed package.
                await App.Connection.ExecuteAsync("DELETE FROM Node WHERE type IN ('appMenuItem','appDisclaimer')");

                Phone.TapItem("Reference Library");
                WaitFor("Reference Library | [image tick.png] | installed | 3MB (actions: Delete)");

                var tools = await Repo.getInstalledToolsForToolkitAsync(300);
                // Installed tools come back in node id order, and the first one carries version 4
                // from the feed.
                Assert.Equal(new[] { 301, 302, 303 }, tools.Select(t => t.nodeid));
                Assert.Equal("4", tools[0].version);
                Assert.Equal(1, await Count("SELECT COUNT(*) FROM Node WHERE nodeid = 30331 AND toolid = 303 AND toolkitid = 300"));
                // The media of each tool is unpacked under www/media/<tool id> inside the session
                // home.
                Assert.True(File.Exists(Path.Combine(s.Home, "www", "media", "301", "icon.png")));
                Assert.Equal(3, Settings.GetInt("KEY_SETTINGS_INSTALLED_VERSION"));
                Assert.Equal(new[] { "About", "Privacy", "Terms of use" }, (await Repo.getSettingsItemsAsync()).Select(i => i.Name));
            }
        }

        [Fact]
        public async Task ALockedToolkitAsksThePasscodeAndTheRightOneInstallsIt()
        {
            using (var s = new PhoneSession())
            {
                OpenToolkitList();
                Phone.TapItem("Clinical Protocols");
                WaitFor("is protected by a passcode");

                // Pressing the right button with an empty entry leaves the dialog open with no
                // error message.
                var empty = Phone.Tap("rightbutton");
                Assert.Contains("#accesskeyentry", empty);
                Assert.DoesNotContain("Invalid key!", empty);
                Phone.Type("accesskeyentry", "gamma");
                WaitFor("Invalid key!");
                // A rejected key stores nothing.
                Assert.Equal(0, await Count("SELECT COUNT(*) FROM AccessKey"));

                // The key is accepted with its surrounding spaces and stored exactly as typed.
                Phone.Type("accesskeyentry", " alpha-2024 ");
                WaitFor("Clinical Protocols | [image tick.png] | installed");
                Assert.DoesNotContain("#accesskeyentry", Phone.Screen());
                var keys = await App.Connection.Table<AccessKey>().ToListAsync();
                Assert.Equal(" alpha-2024 ", Assert.Single(keys).code);
                Assert.Equal(200, keys[0].toolkitid);
                Assert.False(await Repo.IsLockedAsync(200));
                Assert.Single(await Repo.getInstalledToolsForToolkitAsync(200));

                // Any of the keys, case ignored, is right (stored once per code); a toolkit without keys has none.
                Assert.True(await Repo.CheckAccessKeyAsync("BRAVO7", 200));
                Assert.True(await Repo.CheckAccessKeyAsync("BRAVO7", 200));
                Assert.False(await Repo.CheckAccessKeyAsync("bravo", 200));
                // Keys belong to one toolkit, so a key that fits 200 is rejected for 300.
                Assert.False(await Repo.CheckAccessKeyAsync("bravo7", 300));
                Assert.Equal(2, await Count("SELECT COUNT(*) FROM AccessKey WHERE toolkitid = 200"));
            }
        }

        [Fact]
        public async Task DeletingAToolkitRemovesItsDataAndReloadsTheList()
        {
            using (var s = new PhoneSession())
            {
                OpenToolkitList();
                // Sets toolkit 100 as the current one before the pin and note are added, so the
                // delete below must clear them.
                App.ToolkitId = 100;
                await Repo.AddPin(10101, "/welcome-guide/first-steps", "First steps");
                await Repo.addNoteAsync("10102", "a note", "Links and navigation", "/welcome-guide/links");
                await Repo.InsertAccessKeyAsync("spare", 100);
                await Repo.InsertAccessKeyAsync("ALPHA-2024", 200);

                // Runs the Delete context action on the cell. The cell returns to showing updates,
                // and the DownloadToolkit page stays in front.
                Phone.ContextAction("Getting Started", "Delete");
                WaitFor("Getting Started | 2 updates | 9KB (actions: Delete)");
                Assert.Contains("[page] DownloadToolkit", Phone.Screen());

                Assert.Empty(await Repo.getInstalledToolsForToolkitAsync(100));
                Assert.Equal(0, await Count("SELECT COUNT(*) FROM Node WHERE toolid IN (101, 102)"));
                Assert.Equal(0, await Count("SELECT COUNT(*) FROM pages WHERE toolkitid = 100"));
                Assert.Equal(0, await Count("SELECT COUNT(*) FROM Pin"));
                Assert.Equal(0, await Count("SELECT COUNT(*) FROM Note"));
                // Only the key for 200 survives, and the spare key for 100 goes with its toolkit.
                Assert.Equal(1, await Count("SELECT COUNT(*) FROM AccessKey"));
                Assert.Equal(0, Settings.ToolkitId);
            }
        }

        /// <summary>
        /// The settings package joins a toolkit download only when its version differs; a toolkit
        /// whose packages are all missing ends at -1 and its cell shows not installed.
        /// </summary>
        [Fact]
        public async Task DownloadAddsSettingsOnlyForANewVersionAndResetsAToolkitWithNothingInstalled()
        {
            using (var s = new PhoneSession())
            {
                OpenToolkitList();
                var download = Xamarin.Forms.DependencyService.Get<IDownloadService>();
                await App.Connection.ExecuteAsync("DELETE FROM Node WHERE type IN ('appMenuItem','appDisclaimer')");
                // Calls the download service directly. The settings version is already 3 from the
                // first run, so no settings package is added and the settings items stay empty.
                await download.downloadToolkitAsync(300, CancellationToken.None);
                Phone.Settle();
                Assert.Equal(3, (await Repo.getInstalledToolsForToolkitAsync(300)).Count);
                Assert.Empty(await Repo.getSettingsItemsAsync());
                Assert.Contains("Reference Library | [image tick.png] | installed | 3MB", Phone.Screen());

                await Repo.DeleteToolkitAsync(300);
                // Prefixing every download URL for 300 makes each package missing.
                await App.Connection.ExecuteAsync("UPDATE ToolOnline SET downloadurl = 'missing-' || downloadurl WHERE toolkitid = 300");
                // The cell is marked as installing on the main thread, so the test can see the
                // download reset it.
                Phone.OnMain(() => App._downloadPage.ViewModel.Toolkits.First(t => t.Id == 300).Installing = true);
                await download.downloadToolkitAsync(300, CancellationToken.None);
                Phone.Settle();
                Assert.Empty(await Repo.getInstalledToolsForToolkitAsync(300));
                var cell = App._downloadPage.ViewModel.Toolkits.First(t => t.Id == 300);
                Assert.False(cell.Installed);
                Assert.False(cell.Installing);
                // When nothing installs, progress ends at -1, and both Installed and Installing
                // are false.
                Assert.Equal(-1f, cell.Progress);
            }
        }

        /// <summary>
        /// Storing a feed: toolkits gone from it are removed with their tools; the auto-download
        /// toolkit is the smallest one without a key, chosen only before the first session ends.
        /// </summary>
        [Fact]
        public async Task SavingAFeedDropsMissingToolkitsAndPicksTheSmallestOpenAutoDownload()
        {
            using (var s = new PhoneSession())
            {
                WaitFor("Welcome Guide");
                var feed = Settings.Feed;
                foreach (var tk in feed.toolkits)
                {
                    // With every toolkit flagged for auto download, the choice comes down to size
                    // and whether a toolkit has a key.
                    tk.autoDownloadToolkit = true;
                }
                Settings.PassedFirstSession = false;
                Settings.AutoDownloadNodeId = 100;
                await Repo.saveFeedToDatabase(feed);
                // 200 is smaller but has a key.
                Assert.Equal(100, Settings.AutoDownloadNodeId);
                // 9216 bytes matches the 9KB shown for Getting Started.
                Assert.Equal(9216, Settings.AutoDownloadSize);

                // Nothing chosen yet and a toolkit installed: the first session counts as passed.
                Settings.AutoDownloadNodeId = -1;
                feed.toolkits.RemoveAll(t => t.nodeid == 300);
                await Repo.saveFeedToDatabase(feed);
                Assert.True(Settings.PassedFirstSession);
                Assert.Equal(-1, Settings.AutoDownloadNodeId);

                // Once 100 is gone from the feed, saving it removes that toolkit with its tools
                // and pages. Only 200 remains, so the count is 1.
                feed.toolkits.RemoveAll(t => t.nodeid == 100);
                await Repo.saveFeedToDatabase(feed);
                Assert.Equal(1, await Repo.GetToolkitCount());
                Assert.Empty(await Repo.getInstalledToolsForToolkitAsync(100));
                Assert.Equal(0, await Count("SELECT COUNT(*) FROM pages WHERE toolkitid = 100"));
            }
        }
    }
}
