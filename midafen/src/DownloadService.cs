/*
 * Downloads every tool of a toolkit, plus a settings package when its version has changed, by
 * handing each one to the file service in turn, and then publishes a final progress message. Each
 * tool gets an equal slice of the progress range, and byte totals are passed along for finer
 * progress. A single tool can also be downloaded, using only its own size as the total. The class
 * also formats a UTC timestamp, builds a blob URL, and fetches an image and saves it through the
 * file service.
 */
using midafen.Models;
using ModernHttpClient;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace midafen
{
    public class DownloadService : IDownloadService
    {
        HttpClient _httpclient;
        IDataRepositoryService _repo;
        IFileService _fs;
        int ToolkitId { get; set; }
        int TotalTools { get; set; }
        float Progress { get; set; }

        public DownloadService()
        {
            _repo = DependencyService.Get<IDataRepositoryService>();
            _fs = DependencyService.Get<IFileService>();
            _httpclient = new HttpClient();
        }

        public async Task downloadToolkitAsync(int toolkitid, CancellationToken token)
        {
            float totalsize = 0;
            float runningtotal = 0; 
            Progress = 0.1f;
            var startprog = 0.05f;

            var tools = await _repo.getToolOnlinesByToolkitIdAsync(toolkitid);
            // Id -1 stands for the settings package. It is appended only when KEY_HASSETTINGS is
            // true and the configured settings version differs from the installed one. The
            // installed version defaults to -1, so a missing installed record counts as a change
            // unless the configured version is also -1.
            var toolsetting = await _repo.getToolOnlinesByIdAsync(-1);
            if ((toolsetting != null) && Convert.ToBoolean(ConstantsService.GetConstant("KEY_HASSETTINGS")))
            {
                var v = Convert.ToInt32(ConstantsService.GetConstant("KEY_SETTINGS_VERSION"));
                var installedv = ConstantsService.GetIntConstant("KEY_SETTINGS_INSTALLED_VERSION", -1);
                if (v != installedv)
                {
                    tools.Add(toolsetting);
                }
            }

   
            int cnt = 0;
            TotalTools = tools.Count;
            // Each tool gets an equal share of the range. For example, with 4 tools the size is
            // 0.25 and the tool at index 2 starts at 0.5. With no tools this float division gives
            // infinity, but the loop never runs.
            float size = 1f / TotalTools;

            foreach (var n in tools)
            {
                // The sum of all tool sizes is the denominator for the byte-based progress inside
                // the file service.
                totalsize += n.size;
            }

            Progress = startprog;
            foreach (var t in tools)
            {
                token.ThrowIfCancellationRequested();
                // The settings package is stored as settings.zip. Other tools use their download
                // URL text as the file name.
                var filename = t.nodeid == -1 ? "settings.zip" : $"{t.downloadurl}";
                var p = cnt * size;
                await _fs.downloadToolAsync(true,toolkitid, t.nodeid, filename, p, size, runningtotal, totalsize, token, null);
                // This is added after the await, so each call sees only the bytes of the tools
                // already finished.
                runningtotal += t.size;
                cnt++;
            }


            // The final message reports -1 when nothing ended up installed for the toolkit and 1
            // otherwise. It is published on the main thread so subscribers can update the UI.
            if ((await _repo.getInstalledToolsForToolkitAsync(toolkitid)).Count == 0)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    App.eventAggregator.GetEvent<Events.DownloadProgressEvent>().Publish(new ProgressMessage { Id = toolkitid, Progress = -1 });

                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {

                    App.eventAggregator.GetEvent<Events.DownloadProgressEvent>().Publish(new ProgressMessage { Id = toolkitid, Progress = 1 });
                });
            }
        }

        /// <summary>
        /// Passing false marks this as a lone download. A running total of 0 and the tool's own
        /// size as the total make its progress cover just this tool.
        /// </summary>
        public async Task downloadToolAsync(bool istoolkitdownload, int toolid, string filename, float prog_min, float prog_size, CancellationToken token, ProgressDelegate handleDownloadProgress)
        {
            float runningtotal = 0;

            var tool = await _repo.getToolOnlinesByIdAsync(toolid);
            await _fs.downloadToolAsync(false, tool.toolkitid, toolid, filename, prog_min, prog_size, runningtotal, tool.size, token, handleDownloadProgress);
        }
        static object _lock = new object();
        /// <summary>
        /// Formats the current UTC time as day name, day, month abbreviation, year, 24-hour time
        /// and a literal GMT. The invariant culture keeps the names in English, and the format
        /// drops milliseconds.
        /// </summary>
        public string GetAmzDate()
        {
            var now = DateTime.UtcNow;
            var adjusted = new DateTime(
                now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond, DateTimeKind.Utc);

            var canonicalTimestampFormat = "ddd, dd MMM yyyy HH:mm:ss \\G\\M\\T";
            return adjusted.ToString(canonicalTimestampFormat, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Appends the name, unescaped, to a fixed container URL.
        /// </summary>
        public string GetBlobUrl(string name)
        {
            return "https://" + "examplestorage" + ".blob.core.windows.net/" + "examplecontainer" + "/" + name;
        }

        /// <summary>
        /// Any failure during the fetch or save is swallowed, so nothing is saved and no error
        /// reaches the caller.
        /// </summary>
        public async Task downloadImage(string url, string filename = "")
        {
            try
            {

                url = "https://assets.example/img/defaultToolImg.png";

                if (string.IsNullOrEmpty(filename))
                {
                    // The file name is taken from the last path segment, so ".../img/a.png" gives
                    // "a.png".
                    var x = url.Split('/');
                    filename = x[x.Length - 1];

                }

                var uri = new Uri(url);
                // The folder is the URL path with the file name removed and the leading slash
                // trimmed, so "/img/a.png" gives "img/". Replace removes every occurrence of the
                // name.
                var folder = uri.AbsolutePath.Replace(filename, "").TrimStart('/');

                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            await stream.CopyToAsync(memStream);
                            // The stream is rewound so SavePicture reads it from the start.
                            memStream.Position = 0;
                            _fs.SavePicture(filename, memStream, folder);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //fail if internenet not pressent
            }
        }
    }
}
