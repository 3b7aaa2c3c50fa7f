/*
 * Tests the feedback form and the HTTP API that the app's local web server offers on port 8787.
 * The API is called with HttpClient, and results are read where they land: the feed server's
 * received log, an SMTP sink log under PhoneSession.State, and the launcher log in the session
 * home. Other runs on the same machine may hold the port, so API tests first wait for it to be
 * free. They then make sure this process is the one listening, restarting the app's server through
 * sleep and resume if not. Mail requests are built by Mail as base64 JSON, and MailAttachment
 * reads a named attachment back out of the sink's log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using midafen.LocalWebServer;
using midafen.ViewModels;
using Midafen.Device;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

namespace midafen.Tests
{
    /// <summary>
    /// Job 11 (feedback form) and job 16 (the API of the local web server that page scripts call).
    /// </summary>
    public class FeedbackApiTests
    {
        /// <summary>
        /// Every Get and Post path is appended to this base.
        /// </summary>
        const string Api = "http://localhost:8787/api";
        /// <summary>
        /// A single static client is reused by all tests; 30 s leaves room for mail sends and PDF
        /// rendering behind a request.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static string SmtpLog => Path.Combine(PhoneSession.State, "smtp.log");

        [Fact]
        public void FeedbackIsSentOnlyWithAValidEmailAndCarriesTheDeviceTags()
        {
            // The unique comment lets FeedbackPosts pick out this test's post among everything the
            // feed server has ever received.
            var comment = "job11 " + Guid.NewGuid().ToString("N");
            using (var s = new PhoneSession())
            {
                OpenWelcomeGuide();
                // Tap returns the screen after the tap, and the feedback form's name entry must
                // already be in it.
                Assert.Contains("#_feedbacknameentry", Phone.Tap("feedback.png"));
                Phone.Type("_feedbacknameentry", "Jo Four");
                // This address is refused, while the same one ending in ".org" is accepted below.
                Phone.Type("_feedbackemailentry", "jo.four@example");
                Phone.Type("_feedbackcommententry", comment);
                var screen = Phone.Tap("Send");
                Assert.Contains("Please enter valid email", screen);
                Assert.DoesNotContain("Feedback sent", screen);
                // A refused form must send nothing to the server.
                Assert.Empty(FeedbackPosts(comment));

                Phone.Type("_feedbackemailentry", "jo.four@example.org");
                screen = Phone.Tap("Send");
                // Send can return before the confirmation is drawn, so WaitFor covers the later
                // case.
                Assert.True(screen.Contains("Feedback sent") || Phone.WaitFor("Feedback sent"), s.Screen);

                var post = Assert.Single(FeedbackPosts(comment));
                // The post's body.data holds the form: fields as alias/value pairs and tags as
                // name/value pairs.
                var form = post["body"]["data"];
                var fields = form["fields"].ToDictionary(f => (string)f["alias"], f => (string)f["value"]);
                Assert.Equal("jo.four@example.org", fields["email"]);
                Assert.Equal("Welcome Guide", fields["nodename"]);
                var tags = form["tags"].ToDictionary(t => (string)t["name"], t => (string)t["value"]);
                // Exactly eleven device tags are sent, and none may contain "###".
                Assert.Equal(11, tags.Count);
                Assert.Equal("Android", tags["DEVICE_PLATFORM"]);
                Assert.Equal("feeds.example", tags["DOMAIN"]);
                Assert.DoesNotContain(tags.Values, v => v.Contains("###"));
            }
        }

        [Fact]
        public void PageScriptApiSavesMailsSharesAReviewOpensUrlsAndRefusesFilesOutsideTheWebRoot()
        {
            // Keys, mails and URLs carry this id so that leftovers from earlier runs never match.
            var id = Guid.NewGuid().ToString("N");
            // The port must be free before the session starts so the app's server can bind it at
            // start-up.
            WaitForFreeApiPort();
            using (var s = new PhoneSession())
            {
                UseOwnApiServer();
                Assert.Contains("<h1>test</h1>", Get("/test"));

                // Save answers with a JSON string, and Get returns the stored value JSON-quoted.
                // The repository holds the raw value without quotes.
                Assert.Equal("\"saved data\"", Post("/save/job16-" + id, new { data = "note " + id }));
                Assert.Equal("\"note " + id + "\"", Get("/get/job16-" + id));
                Assert.Equal("note " + id, DependencyService.Get<IDataRepositoryService>().getKeyValuePair("job16-" + id).GetAwaiter().GetResult());

                // readfile serves files under the web root and keeps UTF-8 text intact.
                Assert.Contains("\"crème\"", Get("/readfile/data/welcome-table.json"));
                // The secret file lies in the session home, outside the web root. Both an escaped
                // "../" path and an escaped absolute path must get an empty body.
                File.WriteAllText(Path.Combine(s.Home, "secret.txt"), "outside " + id);
                Assert.Equal("", Get("/readfile/data/..%2F..%2Fsecret.txt"));
                Assert.Equal("", Get("/readfile/%2F" + Uri.EscapeDataString(s.Home.TrimStart('/')) + "/secret.txt"));

                var csv = "item,value\nalpha,1\nbeta,2\n";
                // The attachment is the CSV percent-escaped and then base64-encoded. The mail that
                // arrives must carry the original CSV bytes, so the API undoes both steps.
                var answer = Post("/sendemail", new { data = Mail("job16 report " + id, new { filename = "report.csv", mimetype = "text/csv", base64data = B64(Uri.EscapeDataString(csv)) }) });
                Assert.Equal("sent successfully", (string)Newtonsoft.Json.Linq.JObject.Parse(answer)["status"]);
                Assert.Equal(csv, Encoding.UTF8.GetString(MailAttachment("job16 report " + id, "report.csv")));

                // The spreadsheet is sent as JSON describing one sheet with one coloured string
                // cell, and the API builds an .xlsx from it. The PDF entry carries base64 HTML and
                // must come back starting with "%PDF".
                var sheet = new { filename = "review.xlsx", sheets = new[] { new { sheetname = "Review", rows = new[] { new { cols = new[] { new { value = "Hand hygiene", color = "FF008000", type = "string" } } } } } } };
                var html = "<html><body><h1>Sample review</h1><p>Hand hygiene: 5</p></body></html>";
                Post("/sharereview", new { data = Mail("job16 review " + id,
                    new { filename = "review.xlsx", mimetype = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", base64data = B64(Uri.EscapeDataString(JsonConvert.SerializeObject(sheet))) },
                    new { filename = "review.pdf", mimetype = "application/pdf", base64data = B64(html) }) });
                var xlsx = MailAttachment("job16 review " + id, "review.xlsx");
                // An .xlsx file is a zip archive, and the cell text sits in the first sheet's XML.
                using (var zip = new ZipArchive(new MemoryStream(xlsx)))
                using (var reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
                {
                    Assert.Contains("Hand hygiene", reader.ReadToEnd());
                }
                Assert.StartsWith("%PDF", Encoding.ASCII.GetString(MailAttachment("job16 review " + id, "review.pdf"), 0, 4));
                // After sharing a review, the app shows the mail's response_title. Answer(true)
                // dismisses it so later steps reach the page.
                Assert.True(Phone.WaitFor("Review shared"), s.Screen);
                Phone.Answer(true);

                OpenWelcomeGuide();
                Phone.TapLink("Page scripts");
                var url = "https://www.example.org/midafen/" + id;
                // A page script asking to open a website goes through the launcher. Settle lets
                // the main loop run the launch before the log is read.
                Post("/nav/website", new { data = url });
                Phone.Settle();
                // This form of Assert.Single requires exactly one logged line equal to the URL.
                Assert.Single(Opened(s), url);
            }
        }

        [Fact]
        public void FeedbackChecksFlagEachFieldAndEmailRules()
        {
            // The view model is tested alone, without a phone session.
            var vm = new FeedbackViewModel { CommentPlaceholderText = "Your comment" };
            // Name and email are checked as soon as they are set.
            vm.Name = "";
            Assert.True(vm.NameNotValid && vm.NotValid);
            vm.Name = "Jo";
            Assert.False(vm.NotValid);
            vm.Email = "jo@example";
            Assert.True(vm.EmailNotValid && vm.NotValid);
            vm.Email = "jo@example.org";
            Assert.False(vm.EmailNotValid || vm.NotValid);

            // A comment equal to the placeholder text is flagged only when Send runs. Send is then
            // refused: the input stays shown and no response message appears.
            vm.Comment = "Your comment";
            vm.SendCommand.Execute(null);
            Assert.True(vm.CommentNotValid && vm.NotValid);
            Assert.False(vm.NameNotValid || vm.EmailNotValid || vm.ShowResponseMessage);
            Assert.True(vm.ShowInput);
        }

        [Fact]
        public void ApiReportsMailAndBodyErrorsAndReviewFilesGetFreshNames()
        {
            WaitForFreeApiPort();
            using (var s = new PhoneSession())
            {
                UseOwnApiServer();
                // A valid mail is decoded, its port changed to 9, and encoded again, so the send
                // fails.
                var closed = Mail("job16 closed port", new { filename = "a.csv", mimetype = "text/csv", base64data = B64("a") });
                var m = JsonConvert.DeserializeObject<MailDataModel>(Encoding.UTF8.GetString(Convert.FromBase64String(closed)));
                m.port = 9;
                // The failure is reported in the JSON status field with the "error: Send - "
                // prefix.
                Assert.StartsWith("error: Send - ", (string)Newtonsoft.Json.Linq.JObject.Parse(Post("/sendemail", new { data = B64(JsonConvert.SerializeObject(m)) }))["status"]);
                // A save with an empty body answers with a quoted string starting "error: Save -
                // ".
                Assert.StartsWith("\"error: Save - ", Post("/save/job16-empty", null));
                // A review that is not base64: the error is shown, the app goes on.
                Post("/sharereview", new { data = "not base64" });
                Assert.True(Phone.WaitFor("Error, Email not sent"), s.Screen);
                Phone.Answer(true);
                Assert.Empty(Phone.Errors);

                // The controller is called directly, not over HTTP. The temp folder is cleared
                // first so "two.xlsx" is free.
                var controller = new DataStoreApiController();
                controller.ClearTempFolder();
                var excel = new ExcelModel
                {
                    filename = "two.xlsx",
                    sheets = new List<ExcelSheetModel>
                    {
                        new ExcelSheetModel { sheetname = "One", rows = new List<ExcelSheetRowModel> { new ExcelSheetRowModel { cols = new List<ExcelSheetColModel> { new ExcelSheetColModel { value = "a" } } } } },
                        new ExcelSheetModel { sheetname = "Two", rows = new List<ExcelSheetRowModel>() },
                    }
                };
                // The first call gets home/temp/two.xlsx. The second finds that name taken and
                // gets a name starting "two_" in the same folder.
                var first = controller.GenerateExcel(excel);
                var second = controller.GenerateExcel(excel);
                Assert.Equal(Path.Combine(s.Home, "temp", "two.xlsx"), first);
                Assert.NotEqual(first, second);
                Assert.StartsWith(Path.Combine(s.Home, "temp", "two_"), second);
                using (var zip = ZipFile.OpenRead(second))
                using (var reader = new StreamReader(zip.GetEntry("xl/workbook.xml").Open()))
                {
                    var workbook = reader.ReadToEnd();
                    // Both sheets are listed in the workbook, the empty "Two" as well as "One".
                    Assert.Contains("name=\"One\"", workbook);
                    Assert.Contains("name=\"Two\"", workbook);
                }
                // The "../" is dropped, so "../x.pdf" resolves to home/temp/x.pdf and stays inside
                // temp.
                Assert.Equal(Path.Combine(s.Home, "temp", "x.pdf"), controller.CreateTempPath("../x.pdf"));
                controller.ClearTempFolder();
                // Directory.GetFiles throws if the folder is missing, so this also shows that
                // clearing keeps the folder and only removes its files.
                Assert.Empty(Directory.GetFiles(Path.Combine(s.Home, "temp")));
            }
        }

        // ---------- helpers ----------

        static void OpenWelcomeGuide()
        {
            // Tap returns the screen after opening the guide, and it must show the guide's first
            // text.
            PhoneSession.PassFirstStart();
            Assert.Contains("Start here.", Phone.Tap("Welcome Guide"));
        }

        /// <summary>
        /// Port 8787 is shared with other runs on this machine: when another app held it as this one
        /// started, wait until it is free and send the app to sleep and back, which restarts its server.
        /// </summary>
        static void UseOwnApiServer()
        {
            // Tries up to five rounds of waiting for the port to be free and then sleeping and
            // resuming the app. The assert fails if another process still holds the port after
            // that.
            for (int i = 0; i < 5 && !ListensOnApiPort(); i++)
            {
                WaitForFreeApiPort();
                Phone.Sleep();
                Phone.Resume();
            }
            Assert.True(ListensOnApiPort(), "another process holds port 8787");
        }

        /// <summary>This process has the listening socket of 127.0.0.1:8787 (Linux /proc).</summary>
        static bool ListensOnApiPort()
        {
            // /proc/net/tcp writes the local address as hex ip:port, so 8787 appears as 2253.
            // Column 3 is the socket state, with 0A meaning listening, and column 9 is the inode,
            // turned into the "socket:[inode]" form of fd link targets. Only the IPv4 table is
            // read here.
            var inodes = File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[1].EndsWith(":2253") && f[3] == "0A").Select(f => "socket:[" + f[9] + "]").ToList();
            // Any descriptor of this process linking to one of those sockets means the app's
            // server in this process is listening. A descriptor can vanish while being read, which
            // counts as no match.
            return Directory.GetFiles("/proc/self/fd").Any(fd =>
            {
                try { return inodes.Contains(new FileInfo(fd).LinkTarget); } catch (IOException) { return false; }
            });
        }

        /// <summary>Waits (bounded) until no other run holds the shared port of the app's web server.</summary>
        static void WaitForFreeApiPort()
        {
            // Tries up to 360 times at 500 ms, about 3 minutes. A refused connection means the
            // port is free. After the last try the method returns without failing.
            for (int i = 0; i < 360; i++)
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        c.Connect("127.0.0.1", 8787);
                    }
                }
                catch (SocketException)
                {
                    return;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so an API error here fails the test.
        /// </summary>
        static string Get(string path) => Http.GetStringAsync(Api + path).GetAwaiter().GetResult();

        static string Post(string path, object body)
        {
            // The body is read whatever the status. A null body sends empty JSON content, which
            // the save-error check relies on.
            var content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = Http.PostAsync(Api + path, content).GetAwaiter().GetResult();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>The base64 MailDataModel a page sends, addressed to the SMTP sink.</summary>
        static string Mail(string subject, params object[] attachments) => B64(JsonConvert.SerializeObject(new
        {
            smtp = "127.0.0.1", port = 2525, sendgrid_username = "", sendgrid_password = "",
            to = new[] { new { email = "reports@feeds.example", name = "Reports" } },
            replyto = new[] { new { email = "support@feeds.example", name = "Support" } },
            from = new { email = "app@feeds.example", name = "midafen app" },
            subject, body = "<p>" + subject + "</p>", attachments,
            response_title = "Review shared", response_body = "Your review was emailed.", response_buttontext = "OK",
        }));

        /// <summary>
        /// Keeps the feed server's received lines that hit "/feedback/" and contain the comment,
        /// each parsed as a JSON object.
        /// </summary>
        static List<Newtonsoft.Json.Linq.JObject> FeedbackPosts(string comment) =>
            PhoneSession.Received().Where(l => l.Contains("\"/feedback/\"") && l.Contains(comment))
                .Select(Newtonsoft.Json.Linq.JObject.Parse).ToList();

        static IEnumerable<string> Opened(PhoneSession s)
        {
            var log = Path.Combine(s.Home, "launcher.log");
            // Before anything is launched there is no log, which counts as no lines.
            return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
        }

        /// <summary>
        /// An attachment of the mail with this subject in the SMTP sink's log (DebuggingServer prints each
        /// line as a Python bytes literal); waits up to 30 s for the mail.
        /// </summary>
        static byte[] MailAttachment(string subject, string filename)
        {
            // Polls the sink's log up to 60 times at 500 ms.
            for (int i = 0; i < 60; i++)
            {
                var text = File.Exists(SmtpLog) ? File.ReadAllText(SmtpLog) : "";
                var start = text.IndexOf("b'Subject: " + subject + "'", StringComparison.Ordinal);
                var end = start < 0 ? -1 : text.IndexOf("END MESSAGE", start, StringComparison.Ordinal);
                // The closing "END MESSAGE" must follow the subject, so only a fully logged mail
                // is read.
                if (end > 0)
                {
                    // Keeps only the bytes-literal lines and strips their leading b and quote and
                    // their closing quote.
                    var lines = text.Substring(start, end - start).Split('\n')
                        .Select(l => l.Trim()).Where(l => l.StartsWith("b'") || l.StartsWith("b\""))
                        .Select(l => l.Substring(2, l.Length - 3)).ToList();
                    var at = lines.FindIndex(l => l.Contains("name=" + filename));
                    Assert.True(at >= 0, filename + " not in the mail " + subject);
                    // From the part header naming the file, skips to the first empty line that
                    // ends the part's headers. It then joins the base64 lines up to the next "--"
                    // boundary and decodes them.
                    var body = lines.Skip(at).SkipWhile(l => l.Length > 0).Skip(1).TakeWhile(l => !l.StartsWith("--"));
                    return Convert.FromBase64String(string.Concat(body));
                }
                Thread.Sleep(500);
            }
            throw new Xunit.Sdk.XunitException("no mail '" + subject + "' in " + SmtpLog);
        }
    }
}
