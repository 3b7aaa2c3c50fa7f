/*
 * Drives the app end to end through PhoneSession and Phone, checking alerts, push handling and the
 * disclaimer from the outside. Each test opens a session, then taps through screens or delivers
 * push data. It asserts on the screen text that comes back, on alerts read back from the
 * repository, on Settings and on the registrations recorded by NotificationHub. Wait blocks on the
 * async repository calls, and Until polls for effects that arrive later, such as network requests
 * and hub registrations. The last test calls SaveAlertsToDatabase directly to check which alerts
 * are kept, how they are ordered and how their dates are converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using midafen.Helpers;
using midafen.Models;
using Midafen.Device;
using WindowsAzure.Messaging;
using Xamarin.Forms;
using Xunit;

namespace midafen.Tests
{
    /// <summary>
    /// Jobs 12-14: alerts, push notifications, disclaimer. Sample alerts: 501 (toolkit 100), 502 (200),
    /// 503 (100,300), 504 (300), 505 (100, too old); the first start installs toolkit 100 only.
    /// </summary>
    public class AlertsPushTests
    {
        /// <summary>
        /// Resolved on every use, so it reaches whatever repository the current session has
        /// registered with DependencyService.
        /// </summary>
        static IDataRepositoryService Repo => DependencyService.Get<IDataRepositoryService>();

        /// <summary>
        /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
        /// AggregateException, so a failing repository call shows its real error in the test
        /// output.
        /// </summary>
        static T Wait<T>(System.Threading.Tasks.Task<T> task) => task.GetAwaiter().GetResult();

        static void Wait(System.Threading.Tasks.Task task) => task.GetAwaiter().GetResult();

        /// <summary>
        /// Reads one alert row; the tests take null to mean the alert was never stored or has been
        /// removed.
        /// </summary>
        static Alert Stored(int id) => Wait(Repo.getAlertByIdAsync(id));

        /// <summary>
        /// Turns "id=501;toolkitid=100" into {id: "501", toolkitid: "100"}. "toolkitid=" gives an
        /// empty value, which the last test uses to tell an empty toolkit id from a missing one. A
        /// repeated key throws.
        /// </summary>
        static Dictionary<string, string> Data(string pairs) =>
            pairs.Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

        /// <summary>
        /// Yields the element first and then each logical child's whole subtree in order, so OfType
        /// can search every element of a page tree.
        /// </summary>
        static IEnumerable<Element> All(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(All));

        /// <summary>
        /// Polls every 250 ms for at most seconds × 4 rounds, then checks once more so the result
        /// reflects the final state; with seconds = 10 that is at most 40 sleeps, about 10 s.
        /// </summary>
        static bool Until(Func<bool> condition, int seconds = 60)
        {
            for (int i = 0; i < seconds * 4 && !condition(); i++)
            {
                Thread.Sleep(250);
            }
            return condition();
        }

        [Fact]
        public void AlertsAreFetchedOnResumeCountedOpenedAndDeleted()
        {
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                // The alert count is checked on the screen that Resume returns, after the sleep
                // and resume cycle.
                Phone.Sleep();
                var screen = Phone.Resume();
                // 501 and 503 are tagged for toolkit 100; 502/504 are not, 505 is too old.
                Assert.Contains("Alerts (2)", screen);
                screen = Phone.Tap("Alerts");
                Assert.Contains("Library refresh", screen);
                Assert.Contains("Welcome to midafen", screen);
                foreach (var hidden in new[] { "Protocol update", "Reference Library maintenance", "Archived notice" })
                {
                    Assert.DoesNotContain(hidden, screen);
                }

                // Opening an alert marks it read: the counter drops from 2 to 1 and the stored
                // row's read flag becomes 1.
                screen = Phone.TapItem("Library refresh");
                Assert.Contains("New glossary terms and drug pages.", screen);
                Assert.Contains("Alerts (1)", screen);
                Assert.Equal(1, Stored(503).read);

                Phone.Tap("Close");
                Phone.Tap("Alerts");
                // Delete keeps the row and sets its deleted flag, since Stored(501) still finds
                // it; the alert list stays open without the item.
                screen = Phone.ContextAction("Welcome to midafen", "Delete");
                Assert.Contains("[page] AlertList", screen);
                Assert.DoesNotContain("Welcome to midafen", screen);
                // With no unread alert left, the counter text disappears altogether rather than
                // showing a zero count.
                Assert.DoesNotContain("Alerts (", screen);
                Assert.Equal(1, Stored(501).deleted);
            }
        }

        [Fact]
        public void PushTokensMessagesAndHubRegistrations()
        {
            // Registrations is shared across tests and sessions, so the count taken here lets the
            // hub-path check below look only at registrations made during this test.
            int before = NotificationHub.Registrations.Count;
            using (var s = new PhoneSession())
            {
                PhoneSession.PassFirstStart();
                var token = "tok-" + Guid.NewGuid().ToString("N");
                // A fresh token per run ensures that the /register/ request found in the received
                // lines comes from this refresh and not from an earlier test.
                Phone.RefreshToken(token);
                Assert.Equal(token, Settings.GetString("DROID_DEVICETOKEN"));
                Assert.True(Until(() => PhoneSession.Received().Any(l => l.Contains("/register/") && l.Contains(token)), 10));

                // Firebase: an alert not stored yet is fetched, shown and marked read.
                var screen = Phone.DeliverFirebase(Data("id=503;title=Library refresh;body=New terms"));
                Assert.Contains("[title] Notification", screen);
                Assert.Contains("New glossary terms and drug pages.", screen);
                Assert.Equal(1, Stored(503).read);
                Phone.Tap("Close");
                // A message with no id shows nothing.
                screen = Phone.DeliverFirebase(Data("title=No id;body=nothing"));
                Assert.DoesNotContain("[page] NodeView", screen);

                // GCM for an installed toolkit: system notification and alert.
                screen = Phone.DeliverGcm(Data("id=501;toolkitid=100;title=Welcome;body=Your toolkit is ready"));
                Assert.Contains("Your Getting Started toolkit is ready.", screen);
                // Single also proves that the Firebase deliveries above posted no system
                // notification.
                var posted = Assert.Single(Phone.Notifications);
                Assert.Equal("Welcome", posted.Notification.Title);
                Assert.Equal("general", posted.Notification.ChannelId);
                Phone.Tap("Close");
                // A toolkit that is not installed is filtered out.
                screen = Phone.DeliverGcm(Data("id=502;toolkitid=200;title=Protocol;body=filtered"));
                // Still one: the message for toolkit 200 posted nothing and opened no alert.
                Assert.Single(Phone.Notifications);
                Assert.DoesNotContain("[page] NodeView", screen);
                // Tapping the notification opens its alert, the newest message's.
                screen = Phone.TapNotification();
                Assert.Contains("Your Getting Started toolkit is ready.", screen);
                Phone.Tap("Close");
                // Delivering 503 after 501 makes 503 the newest message, so the next
                // TapNotification opens 503's content instead of 501's.
                Phone.DeliverGcm(Data("id=503;toolkitid=100;title=Refresh;body=New terms"));
                Phone.Tap("Close");
                Assert.Contains("New glossary terms and drug pages.", Phone.TapNotification());
                Phone.Tap("Close");

                // Hub registrations follow the installed toolkits, on the configured hub.
                Func<string> tags = () => string.Join(",", NotificationHub.Registrations.Last().Tags);
                Assert.All(NotificationHub.Registrations.Skip(before), r => Assert.Equal("samplehub", r.NotificationHubPath));
                // Only toolkit 100 is installed after the first start.
                Assert.Equal("100", tags());
                Phone.Back();
                Assert.True(Phone.WaitFor("Reference Library"), Phone.Screen());
                // Opening Reference Library leads to a registration tagged 100,300; deleting that
                // item below brings the tags back to 100.
                Phone.TapItem("Reference Library");
                Assert.True(Until(() => tags() == "100,300"), tags());
                Phone.Pull();
                Assert.True(Phone.WaitFor("Reference Library"), Phone.Screen());
                Phone.ContextAction("Reference Library", "Delete");
                Assert.True(Until(() => tags() == "100"), tags());
                Assert.Empty(Phone.Errors);
            }
        }

        [Fact]
        public void DisclaimerIsShownUntilAcceptedAndAgainWhenChanged()
        {
            using (var s = new PhoneSession())
            {
                // The disclaimer shows on the first start and stays unaccepted until ACCEPT is
                // tapped.
                Assert.True(Phone.WaitFor("ACCEPT", TimeSpan.FromSeconds(60)), Phone.Screen());
                Assert.Contains("Disclaimer version 1", Phone.Screen());
                Assert.False(Settings.DisclaimerAccepted);
                // Not accepted: shown again on the next start.
                Phone.Stop();
                // PassFirstStart gets past the shown disclaimer: ACCEPT is gone afterwards and
                // DisclaimerAccepted is true.
                Phone.Start();
                PhoneSession.PassFirstStart();
                Assert.DoesNotContain("ACCEPT", Phone.Screen());
                Assert.True(Settings.DisclaimerAccepted);
                // Accepted and unchanged: not shown.
                Phone.Stop();
                Phone.Start();
                // This 12 s wait is expected to time out, because an accepted, unchanged
                // disclaimer does not show.
                Assert.False(Phone.WaitFor("ACCEPT", TimeSpan.FromSeconds(12)), Phone.Screen());

                Phone.Stop();
                // Overlay returns the path of the written replacement. The finally block deletes
                // it, so later sessions see version 1 again even if the wait fails.
                var changed = PhoneSession.Overlay("disclaimer.html", "<html><body><h1>Disclaimer</h1><p>Disclaimer version 2.</p></body></html>");
                try
                {
                    Phone.Start();
                    Assert.True(Phone.WaitFor("Disclaimer version 2", TimeSpan.FromSeconds(60)), Phone.Screen());
                }
                finally
                {
                    File.Delete(changed);
                }
                // A changed disclaimer text clears the earlier acceptance.
                Assert.False(Settings.DisclaimerAccepted);
                // The disclaimer scrolls: its web view is inside a scroll view.
                Assert.IsType<ScrollView>(Phone.OnMain(() => Application.Current.MainPage.Navigation.ModalStack.SelectMany(All).OfType<WebView>()
                    .Single(w => (w.Source as HtmlWebViewSource)?.Html?.Contains("version 2") == true).Parent));
                Phone.Tap("ACCEPT");
                Assert.True(Settings.DisclaimerAccepted);
                // The accepted text is kept in Settings.Disclaimer; together with the check above,
                // an acceptance holds only for the text that was accepted.
                Assert.Contains("version 2", Settings.Disclaimer);
                // The pop-ups belong to the main page left after accepting, and it handles each event once.
                Assert.Contains("[page] AlertList", Phone.Tap("Alerts"));
                Phone.Tap("Close");
                Assert.Contains("#menu.closeIcon", Phone.Tap("Menu"));
            }
        }

        [Fact]
        public void AlertStoreRulesAndPushFilter()
        {
            using (var s = new PhoneSession())
            {
                // Toolkit 100 is installed by the time the disclaimer shows.
                Assert.True(Phone.WaitFor("ACCEPT", TimeSpan.FromSeconds(60)), Phone.Screen());
                // Setting the install time to now makes 608, dated yesterday, older than the
                // install, so it is not stored.
                Settings.InstallDateTime = DateTime.Now;
                Func<int, string, string, AlertObject> alert = (id, tags, createdon) =>
                    new AlertObject { id = id, title = "T" + id, description = "D" + id, content = "<p>" + id + "</p>", tagids = tags, createdon = createdon };
                // 601 and 603 show that both the "dd MMMM yyyy - HH:mm:ss" form and the slashed
                // day/month/year form are accepted; 607's "2099-01-01" matches neither.
                string future = "01 January 2099 - 09:00:00", slashed = "15/02/2099 14:30:00";
                string yesterday = DateTime.Now.AddDays(-1).ToString("dd MMMM yyyy - HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                var list = new List<AlertObject>
                {
                    alert(601, "100", future),
                    alert(603, "999,100", slashed),
                    alert(604, "", future),           // no tags
                    alert(605, "200", future),        // the alert asked for
                    alert(607, "100", "2099-01-01"),  // unknown date format: not stored
                    alert(608, "100", yesterday),     // before the install time
                };
                // Three of the six alerts are kept. 601 has tag 100. 603 has 999,100, so one
                // installed tag is enough. 605 has tag 200 but is passed as the requested id. 604
                // has no tags, 607 has a bad date and 608 predates the install, so all three are
                // dropped.
                Wait(Repo.SaveAlertsToDatabase(list, 605));
                // The expected order is by descending id. 603 carries the latest date (sort key
                // 20990215, the others 20990101), so the order does not follow the sort key alone.
                Assert.Equal(new[] { 605, 603, 601 }, Wait(Repo.GetAllAlertsAsync()).Select(a => a.id));
                Assert.Null(Stored(607));
                // "15/02/2099 14:30:00" becomes the display date "15 Feb 2099" and the sort key
                // 20990215, i.e. 2099 × 10000 + 2 × 100 + 15.
                Assert.Equal("15 Feb 2099", Stored(603).date);
                Assert.Equal(20990215, Stored(603).sortorder);
                Wait(Repo.markasReadAlertAsync(601));
                // After 601 is marked read, two of the three stored alerts still count as unread
                // for toolkit 100.
                Assert.Equal(2, Wait(Repo.getUnreadCount(100)));

                // Next fetch: 601 is gone from the server, 603 changed its title and stays visible.
                list = new List<AlertObject> { alert(603, "100", slashed), alert(605, "200", future) };
                list[0].title = "T603b";
                // 0 requests no particular alert. The saved list replaces the stored one, so 601,
                // no longer sent, is removed and 603 is updated in place.
                Wait(Repo.SaveAlertsToDatabase(list, 0));
                Assert.Null(Stored(601));
                Assert.Equal("T603b", Stored(603).title);
                Assert.Equal(new[] { 605, 603 }, Wait(Repo.GetAllAlertsAsync()).Select(a => a.id));

                // GCM filter: no toolkitid passes, an empty one blocks, no id posts nothing.
                Phone.DeliverGcm(Data("id=603;title=Open;body=no toolkit"));
                // Without a toolkitid the message passes the filter and posts its notification.
                Assert.Equal("Open", Assert.Single(Phone.Notifications).Notification.Title);
                Phone.DeliverGcm(Data("id=603;toolkitid=;title=Blocked;body=empty toolkit"));
                // This message has no id and posts nothing, and the empty toolkitid above blocked
                // its message, so the count stays at one.
                Phone.DeliverGcm(Data("toolkitid=100;title=NoId;body=no id"));
                Assert.Single(Phone.Notifications);
                Assert.Empty(Phone.Errors);
            }
        }
    }
}
