/*
 * End-to-end tests that drive the headless phone through the tool grid, the side menu, links
 * inside node pages and the media viewers, asserting on the text dump that Phone.Screen returns.
 * Each test opens a PhoneSession and passes the first start. It then waits until the grid is up
 * and the carousel is gone before tapping anything. The class shortens Phone.SettleTimeout for the
 * length of each test, while See and SpinWaitFor do the real waiting. Assertions look for the
 * dump's markers, such as "[label]", "[web]" and "[tap area]".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using midafen.Events;
using midafen.ViewModels;
using Midafen.Device;
using Xunit;

namespace midafen.Tests
{
    /// <summary>
    /// Jobs 6 (open a toolkit: tool grid, tool update, side menu) and 7 (read content: links and viewers).
    /// </summary>
    public class ContentJobsTests : IDisposable
    {
        // Settle waits a short while at most after a touch; these tests wait for the screens they expect.
        readonly TimeSpan _settle = Phone.SettleTimeout;

        /// <summary>
        /// xUnit makes a new instance for every test, so this runs before each one; the field
        /// initializer has already saved the previous timeout in _settle.
        /// </summary>
        public ContentJobsTests()
        {
            Phone.SettleTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Puts the saved timeout back. Test parallelization is disabled for the assembly, so no
        /// other test runs while the 2-second value is set.
        /// </summary>
        public void Dispose()
        {
            Phone.SettleTimeout = _settle;
        }

        /// <summary>Waits until the screen shows the text and returns the screen.</summary>
        static string See(string text)
        {
            // On failure the message carries the whole screen dump. The screen is read again after
            // the wait, so the returned text can be newer than the one that matched.
            Assert.True(Phone.WaitFor(text, TimeSpan.FromSeconds(20)), "not shown: " + text + "\n" + Phone.Screen());
            return Phone.Screen();
        }

        /// <summary>
        /// Blocks on the query for the version of the Tool row with this node id. It must be
        /// synchronous because SpinWaitFor polls it as a plain condition.
        /// </summary>
        static string InstalledVersion(int toolid) =>
            App.Connection.ExecuteScalarAsync<string>("SELECT version FROM Tool WHERE nodeid = ?", toolid).GetAwaiter().GetResult();

        /// <summary>
        /// The title must be on screen: if it is not, at is -1 and the next IndexOf throws.
        /// </summary>
        static string TileOf(string screen, string title)
        {
            var at = screen.IndexOf("[label] " + title, StringComparison.Ordinal);
            // Cuts the dump from the tile's label up to the next "[tap area]", or to the end if
            // none follows. For example, "[label] Media Library … not up to date [tap area]
            // [label] Welcome Guide …" gives only the Media Library part, so a flag on one tile is
            // never read as belonging to another.
            var next = screen.IndexOf("[tap area]", at, StringComparison.Ordinal);
            return next < 0 ? screen.Substring(at) : screen.Substring(at, next - at);
        }

        [Fact]
        public async Task Job6_ToolGridUpdatesAnOutdatedToolAndTheMenuOpensItsPages()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                // Polls for up to about 30 s until the grid is shown and the first-start carousel
                // has gone.
                Assert.True(SpinWaitFor(() => Phone.Screen().Contains("toolkit.tool") && !Phone.Screen().Contains("[carousel]")), Phone.Screen());
                var grid = See("Media Library");
                Assert.Contains("Welcome Guide", grid);
                // Feed versions equal the installed ones right after the auto-install.
                Assert.DoesNotContain("not up to date", grid);

                // An older installed version is what a newer version online looks like to the grid.
                await App.Connection.ExecuteAsync("UPDATE Tool SET version = ? WHERE nodeid = ?", "1", 102);
                // After the installed version of node 102 is lowered to "1", Pull makes the grid
                // compare again. Only the Media Library tile may then be flagged.
                Phone.Pull();
                grid = See("not up to date");
                Assert.Contains("not up to date", TileOf(grid, "Media Library"));
                Assert.DoesNotContain("not up to date", TileOf(grid, "Welcome Guide"));
                Phone.Tap("Menu");
                // The menu shows the pending update count next to the grid's entry.
                See("Getting Started | 1 updates");
                Phone.Tap("menu.closeIcon");

                Phone.Tap("Media Library");
                See("Update Available");
                // The right button of the "Update Available" dialog starts the update. The test
                // then waits until the stored version is "2" again and the flag has left the grid.
                Phone.Tap("rightbutton");
                Assert.True(SpinWaitFor(() => InstalledVersion(102) == "2" && !Phone.Screen().Contains("not up to date")), Phone.Screen());
                Phone.Tap("Menu");
                // Once nothing is outdated, the menu no longer shows a count.
                Assert.DoesNotContain("updates", See("Terms of use"));

                Phone.TapItem("About");
                See("About midafen sample content");
                Phone.Tap("Menu");
                Phone.TapItem("Terms of use");
                See("Sample terms");
                Phone.Tap("Menu");
                // This menu entry leads back to the tool grid, from which a tool opens in a web
                // view.
                Phone.TapItem("Getting Started");
                See("toolkit.tool");
                Phone.Tap("Welcome Guide");
                See("[web] \"Welcome Guide\"");
            }
        }

        [Fact]
        public void Job7_LinksOpenNodesScrollGoBackAskThePasscodeAndGoOut()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                Assert.True(SpinWaitFor(() => Phone.Screen().Contains("toolkit.tool") && !Phone.Screen().Contains("[carousel]")), Phone.Screen());
                Phone.Tap("Welcome Guide");
                // The device line of the guide is shown, and the rendered page must not contain
                // "###".
                Assert.DoesNotContain("###", See("Running on Android (midafen headless device)"));

                Phone.TapLink("Links and navigation");
                See("Every kind of link the app follows");
                Phone.TapLink("Jump to the details below");
                // An in-page anchor does not navigate: a scrollIntoView script for "details" must
                // run with no error recorded in WebScripts.
                Assert.True(SpinWaitFor(() => Phone.WebScripts.Any(w => w.Script.Contains("scrollIntoView") && w.Script.Contains("\"details\"") && w.Error == null)));

                // A node id that is not installed: the 404 page, closed with its close button.
                Phone.TapLink("A page that does not exist");
                See("Page not found");
                Phone.Tap("close.png");
                // The close button must take the 404 page off the screen, not just cover it.
                Assert.True(SpinWaitFor(() => !Phone.Screen().Contains("Page not found")), Phone.Screen());

                // A page of the locked toolkit: a wrong passcode is refused, a right one opens it.
                Phone.TapLink("Protocol summary (passcode)");
                See("Passcode required");
                // Typing into the passcode entry submits it. A wrong code leaves the page up with
                // an error, and the right one replaces it with the toolkit's content.
                Phone.Type("accesskeyentry", "wrong-code");
                See("Invalid key!");
                Phone.Type("accesskeyentry", "bravo7");
                See("Protected content of the Clinical Protocols toolkit");
                Phone.Tap("<-");
                See("Every kind of link");

                // External links are handed to the launcher, which appends one line per URI to
                // launcher.log in the session home. The taps' order must match the expected array.
                Phone.TapLink("Project website");
                Phone.TapLink("Email support");
                Phone.TapLink("Call the help desk");
                var log = Path.Combine(s.Home, "launcher.log");
                Assert.True(SpinWaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 3));
                Assert.Equal(new[] { "https://www.example.org/midafen/", "mailto:support@feeds.example?subject=midafen%20question", "tel:+15550100" }, File.ReadAllLines(log));

                // A node link with an anchor opens that node scrolled there; #BACK and #POPTOROOT go back.
                Phone.TapLink("First steps, step 3");
                See("[web] \"First steps\"");
                // Opening a node at an anchor runs a script naming "step-3" in the newly opened
                // node.
                Assert.True(SpinWaitFor(() => Phone.WebScripts.Any(w => w.Script.Contains("\"step-3\"") && w.Error == null)));
                Phone.TapLink("Before you begin");
                See("[web] \"Before you begin\"");
                // Each Back pops one node, so two Backs go from "Before you begin" to "First
                // steps" and then to "Links and navigation".
                Phone.TapLink("Back");
                See("[web] \"First steps\"");
                Phone.TapLink("Back");
                See("[web] \"Links and navigation\"");
                Phone.TapLink("Back to the start");
                // The "Back to the start" link pops every node view and returns to the grid.
                Assert.True(SpinWaitFor(() => Phone.Screen().Contains("toolkit.tool") && !Phone.Screen().Contains("NodeView")), Phone.Screen());
            }
        }

        [Fact]
        public void Job7_MediaLinksOpenTheirViewersAndAMissingFileThe404Page()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                Assert.True(SpinWaitFor(() => Phone.Screen().Contains("toolkit.tool") && !Phone.Screen().Contains("[carousel]")), Phone.Screen());
                Phone.Tap("Media Library");
                See("[web] \"Media Library\"");
                Phone.TapLink("Images");
                See("Open the diagram");
                Phone.TapLink("Open the diagram");
                // The image viewer gets the file's full path under the session home's
                // www/media/102 folder.
                Assert.Contains(Path.Combine(s.Home, "www/media/102/diagram.png"), See("ScaleImageView"));
                Phone.Tap("close.png");
                // A link to a file that is not there opens the 404 page, not the viewer.
                Phone.TapLink("A missing image");
                See("Page not found");
                Phone.Tap("close.png");
                // Each section link sits on the Media Library index, so the test goes back there
                // before the next section.
                Phone.TapLink("Back");

                See("Documents");
                Phone.TapLink("Documents");
                See("Quick reference (PDF)");
                Phone.TapLink("Quick reference (PDF)");
                See("[AndroidPdfView]");
                Phone.Tap("close.png");
                // A file of another type opens in a web view.
                Phone.TapLink("Checklist (page)");
                See("Wash your hands before each visit.");
                Phone.Tap("close.png");
                Phone.TapLink("Back");

                See("Video and audio");
                Phone.TapLink("Video and audio");
                See("Introduction video");
                Phone.TapLink("Introduction video");
                See("[AndroidVideoView]");
                Phone.Tap("close.png");
                Phone.TapLink("Audio briefing");
                See("AndroidAudioView");
                // The play/pause button's icon switching to the pause image shows that playback
                // started.
                Phone.Tap("btnPlayPause");
                See("pause_circle.xml");
            }
        }

        /// <summary>
        /// Builds tiles directly with ids that no real tool uses and publishes
        /// DownloadProgressEvent messages to them, so no download takes place.
        /// </summary>
        [Fact]
        public void ToolTileFollowsItsOwnProgressAndEndsUpToDate()
        {
            using (new PhoneSession())
            {
                Assert.True(Phone.WaitFor("Welcome Guide"), Phone.Screen());
                ToolCellViewModel idle = null, busy = null, other = null;
                Phone.OnMain(() =>
                {
                    idle = new ToolCellViewModel { Id = 9001, Uptodate = false };
                    busy = new ToolCellViewModel { Id = 9002, Uptodate = false };
                    other = new ToolCellViewModel { Id = 9003, Uptodate = false };
                });
                Action<int, float> send = (id, p) =>
                {
                    Phone.OnMain(() => App.eventAggregator.GetEvent<DownloadProgressEvent>().Publish(new ProgressMessage { Id = id, Progress = p }));
                    // Without this second trip through the main queue, the asserts could read the
                    // tile before its queued update ran.
                    Phone.OnMain(() => { }); // after the handlers' BeginInvokeOnMainThread
                };

                // A tile made after the install's earlier messages still ends up to date on the last one.
                send(9001, 1f);
                // This tile only ever sees the final 1, yet still ends up to date and not
                // installing.
                Assert.True(idle.Uptodate && !idle.Installing);

                // 0 does not start an install; a value between 0 and 1 does, and the next one moves the bar.
                send(9002, 0f);
                Assert.False(busy.Installing);
                send(9002, 0.4f);
                Assert.True(busy.Installing && busy.Uptodate && !busy.NotInstalling);
                // The 0.4 message switches Installing on but leaves Progress at 0. Only the next
                // message, 0.7, sets the bar to its value.
                Assert.Equal(0f, busy.Progress);
                send(9002, 0.7f);
                Assert.Equal(0.7f, busy.Progress);
                send(9002, 1f);
                Assert.True(!busy.Installing && busy.Uptodate && busy.NotInstalling);

                // This tile got no message, since progress is matched by Id, so it stays not up to
                // date.
                Assert.True(other.NotUptodate && !other.Installing);
                // Detaches the three tiles from App.eventAggregator on the main thread before the
                // session ends.
                Phone.OnMain(() => { idle.Unsubscribe(); busy.Unsubscribe(); other.Unsubscribe(); });
            }
        }

        /// <summary>
        /// Checks up to 150 times at 200 ms intervals, about 30 s, plus one last check after the
        /// final sleep.
        /// </summary>
        static bool SpinWaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150; i++)
            {
                if (condition())
                {
                    return true;
                }
                System.Threading.Thread.Sleep(200);
            }
            return condition();
        }
    }
}
