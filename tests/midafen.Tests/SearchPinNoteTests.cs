using System;
using System.Linq;
using System.Threading.Tasks;
using Midafen.Device;
using Xunit;

namespace midafen.Tests
{
    /// <summary>
    /// Jobs 8-10 (search, pins, notes) on the auto-downloaded toolkit 100, plus the repository
    /// rules they rest on.
    /// </summary>
    public class SearchPinNoteTests : IDisposable
    {
        // Settle waits a short while at most after a touch; these tests wait for the screens they expect.
        readonly TimeSpan _settle = Phone.SettleTimeout;
        public SearchPinNoteTests() { Phone.SettleTimeout = TimeSpan.FromSeconds(4); }
        public void Dispose() { Phone.SettleTimeout = _settle; }

        static IDataRepositoryService Repo => Xamarin.Forms.DependencyService.Get<IDataRepositoryService>();

        static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();
        static void Run(Task task) => task.GetAwaiter().GetResult();

        /// <summary>Toolkit 100 downloaded and indexed (the disclaimer may still be open).</summary>
        static void Installed()
        {
            Assert.True(Phone.WaitFor("Media Library"), Phone.Screen());
            for (int i = 0; i < 100 && Run(Repo.SearchAsync("welcome", 100)).Count == 0; i++) System.Threading.Thread.Sleep(200);
        }

        /// <summary>A long press may leave the side menu open (or open the row and close it).</summary>
        static void CloseMenu()
        {
            if (Phone.Screen().Contains("#menu.closeIcon")) Phone.Tap("menu.closeIcon");
        }

        static string ListPart(string screen, string from) => screen.Substring(screen.IndexOf(from));

        [Fact]
        public void SearchFindsRankedPagesAndOpensTheTappedOne()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                Phone.Tap("Search");

                // Empty text: nothing is searched, the list stays empty.
                string screen = Phone.Type("searchbox", "");
                Assert.DoesNotContain("[item]", ListPart(screen, "#listView"));

                screen = Phone.Type("searchbox", "step");
                var items = ListPart(screen, "#listView").Split('\n').Where(l => l.Contains("[item]")).Select(l => l.Trim()).ToList();
                // First steps: title 16 + keyword 8 + body; Welcome Guide: its keyword "Step by step" (any case) 8 + body;
                // Links and navigation: body matches only.
                Assert.Equal(new[] { "[item] First steps", "[item] Welcome Guide", "[item] Links and navigation" }, items);

                screen = Phone.TapItem("First steps");
                Assert.Contains("[page] NodeView", screen);
                Assert.Contains("Step 1: Install", screen);
                Assert.Empty(Phone.Errors);
            }
        }

        [Fact]
        public void PinTogglesAndIsOpenedAndDeletedFromTheMenu()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                Phone.Tap("Welcome Guide");
                Phone.TapLink("First steps");
                Assert.Contains("Step 1: Install", Phone.Screen());

                Phone.Tap("pin.png");
                Assert.True(Run(Repo.PinExist(10101, "/welcome-guide/first-steps")));
                Phone.Tap("pin.png");
                Assert.False(Run(Repo.PinExist(10101, "/welcome-guide/first-steps")));
                Phone.Tap("pin.png");

                string screen = Phone.Tap("Menu");
                Assert.Contains("[item] First steps | Pin", screen);
                screen = Phone.TapItem("First steps");
                Assert.Contains("Step 1: Install", screen);

                Phone.Tap("Menu");
                Phone.ContextAction("First steps", "Delete pin");
                Assert.Empty(Run(Repo.getAllPinsAsync()));
                CloseMenu();
                screen = Phone.Tap("Menu");
                Assert.Contains("[group] Toolkits", screen);
                Assert.DoesNotContain("Pins/Notes", screen);
                Assert.Empty(Phone.Errors);
            }
        }

        [Fact]
        public void NoteIsSavedEditedListedAndDeleted()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                Phone.Tap("Welcome Guide");
                Phone.Tap("paperclip.png");

                // Saving an empty note only shows the message.
                string screen = Phone.Tap("SAVE");
                Assert.Contains("Please enter notes", screen);
                Assert.Null(Run(Repo.getNoteAsync("101")));

                Phone.Type("Enter notes", "Read this first");
                Phone.Tap("SAVE");
                Assert.Equal("Read this first", Run(Repo.getNoteAsync("101")).value);

                screen = Phone.Tap("paperclip.png");
                Assert.Contains("\"Read this first\"", screen);
                Assert.Contains("DELETE", screen);
                Phone.Type("Enter notes", "Read this twice");
                Phone.Tap("SAVE");
                Assert.Equal("Read this twice", Run(Repo.getNoteAsync("101")).value);
                Assert.Single(Run(Repo.getAllNotesAsync()));

                screen = Phone.Tap("Menu");
                Assert.Contains("[item] Welcome Guide | Note", screen);
                screen = Phone.TapItem("Welcome Guide | Note");
                Assert.Contains("Start here.", screen);

                Phone.Tap("Menu");
                Phone.ContextAction("Welcome Guide", "Delete note");
                Assert.Null(Run(Repo.getNoteAsync("101")));
                CloseMenu();

                // The editor's own DELETE removes a note too.
                Phone.Tap("paperclip.png");
                Phone.Type("Enter notes", "Short lived");
                Phone.Tap("SAVE");
                Phone.Tap("paperclip.png");
                Phone.Tap("DELETE");
                Assert.Empty(Run(Repo.getAllNotesAsync()));
                Assert.Empty(Phone.Errors);
            }
        }

        [Fact]
        public void SearchRulesToolkitFilterRankingAndHiddenPages()
        {
            using (var s = new PhoneSession())
            {
                Installed();
                var step = Run(Repo.SearchAsync("step", 100));
                // title 16 + keyword 8 + 5 body matches; keyword "Step by step" 8 + 1 body match; 2 body matches.
                Assert.Equal(new[] { 29, 9, 2 }, step.Select(r => r.rank));
                Assert.All(step, r => Assert.Equal(100, r.toolkitid));

                // Prefix match, any case; only pages of the given toolkit.
                Assert.Equal(10101, Run(Repo.SearchAsync("Orient", 100)).First().nodeid);
                Assert.Empty(Run(Repo.SearchAsync("step", 300)));
                // Regex characters in the term are plain text.
                Assert.NotEmpty(Run(Repo.SearchAsync("step[", 100)));

                // HIDEFROMSEARCH page and ignoresearch node are not indexed.
                Assert.Empty(Run(Repo.SearchAsync("zephyrine", 100)));
                Assert.Empty(Run(Repo.SearchAsync("quokka", 100)));
            }
        }

        [Fact]
        public void PinAndNoteRulesKeysReplaceAndMenuTypes()
        {
            using (var s = new PhoneSession())
            {
                Installed();
                // One pin per page: adding again replaces; a url-keyed pin is found by url only.
                Run(Repo.AddPin(10101, "/welcome-guide/first-steps", "First steps"));
                Run(Repo.AddPin(10101, "/welcome-guide/first-steps", "First steps"));
                Run(Repo.AddPin(-1, "/outside/page", "Outside"));
                Assert.Equal(2, Run(Repo.getAllPinsAsync()).Count);
                Assert.True(Run(Repo.PinExist(-1, "/outside/page")));
                Run(Repo.DeletePin(-1, "/outside/page"));
                Assert.False(Run(Repo.PinExist(-1, "/outside/page")));

                // A note on a url key gets nodeid -1; the same key replaces the note.
                Run(Repo.addNoteAsync("/outside/page", "one", "Outside", "/outside/page"));
                Run(Repo.addNoteAsync("/outside/page", "two", "Outside", "/outside/page"));
                var urlnote = Run(Repo.getNoteAsync("/outside/page"));
                Assert.Equal(-1, urlnote.nodeid);
                Assert.Equal("two", urlnote.value);

                // A page of toolkit 100 pinned and noted while another toolkit is open keeps its
                // own toolkit id and is listed once, as Both.
                App.ToolkitId = 300;
                Run(Repo.addNoteAsync("10101", "mine", "First steps", "/welcome-guide/first-steps"));
                Assert.Equal(100, Run(Repo.getNoteAsync("10101")).toolkitid);
                var menu = Run(Repo.GetPinsAndNotesForMenu());
                Assert.Equal("Both", menu.Single(m => m.nodeid == 10101).type);
                Assert.Equal("Note", menu.Single(m => m.url == "/outside/page").type);
                Assert.All(menu, m => Assert.Equal("Pin", m.Section));
            }
        }
    }
}
