/*
 * Android file service registered with the DependencyService. It locates the data folder and its
 * www web root, reads and resizes files named by web links, fills ###TAG### placeholders, turns
 * WebView cookies into a CookieCollection, and installs packages. In downloadToolAsync,
 * downloadBlobAsync first fetches the zip from Azure Blob Storage, signing it with a shared key
 * when one is configured, and reports progress. unzipPackage then extracts the zip into the web
 * root and returns its JSON document. That document is stored through the data repository, and
 * progress and UI events are published on the main thread. Folders are created whenever a path is
 * asked for.
 */
using midafen.Events;
using midafen.Helpers;
using midafen.Models;
using ModernHttpClient;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

[assembly: Dependency(typeof(midafen.Droid.Services.FileService))]
namespace midafen.Droid.Services
{
    /// <summary>
    /// Device storage, the web root that tool packages are unzipped into, and the package
    /// download and import. The data folder is MIDAFEN_HOME, else LocalApplicationData/midafen,
    /// read at each use.
    /// </summary>
    public class FileService : IFileService
    {
        /// <summary>
        /// Log tag for Android logcat output.
        /// </summary>
        const string TAG = "midafen";
        /// <summary>
        /// Names of the document inside a tool package and inside the settings package, and the
        /// settings package's own file name.
        /// </summary>
        const string TOOL_DOCUMENT = "tool.json";
        const string SETTINGS_DOCUMENT = "settings.json";
        const string SETTINGS_PACKAGE = "settings.zip";

        /// <summary>
        /// Shared by all package downloads.
        /// </summary>
        static readonly HttpClient _httpclient = new HttpClient();

        public void ConsoleWrite(string msg)
        {
            Android.Util.Log.Debug(TAG, msg);
        }

        public string GetRootPath()
        {
            // MIDAFEN_HOME overrides the default folder. The folder is created on every call, so
            // callers can write into it at once.
            var home = System.Environment.GetEnvironmentVariable("MIDAFEN_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "midafen");
            }
            Directory.CreateDirectory(home);
            return home;
        }

        public string GetDatabaseFilePath(string fileName)
        {
            return Path.Combine(GetRootPath(), fileName);
        }

        public string GetWebRoot()
        {
            var webroot = Path.Combine(GetRootPath(), "www");
            Directory.CreateDirectory(webroot);
            return webroot;
        }

        public string GetBaseUrl()
        {
            return "file://" + GetWebRoot() + "/";
        }

        public bool Exist(string path)
        {
            // Returns false rather than throwing; web URLs resolve to null and so never count as
            // existing.
            var file = resolvePath(path);
            return file != null && File.Exists(file);
        }

        public string ReadFile(string path)
        {
            var file = resolvePath(path);
            if (file == null || !File.Exists(file))
            {
                // A missing or unresolvable file reads as an empty string.
                return "";
            }
            return File.ReadAllText(file);
        }

        public byte[] ResizeImage(string path, int width, int height)
        {
            var file = resolvePath(path);
            if (file == null || !File.Exists(file))
            {
                // Returns an empty array for a missing file, and the original bytes when they
                // cannot be decoded or resized.
                return new byte[0];
            }
            var bytes = File.ReadAllBytes(file);
            try
            {
                using (var original = SKBitmap.Decode(bytes))
                {
                    if (original == null)
                    {
                        return bytes;
                    }
                    // Scaled to exactly width × height with linear filtering, without keeping the
                    // aspect ratio, and always encoded as PNG.
                    using (var scaled = original.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear)))
                    using (var image = SKImage.FromBitmap(scaled))
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        return data.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleWrite($"FileService : cannot resize {file}: {ex.Message}");
                return bytes;
            }
        }

        public string ReplaceHashTags(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var version = typeof(FileService).GetTypeInfo().Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
            var tags = new Dictionary<string, string>
            {
                { "APP_VERSION_NUMBER", version.ToString(3) },
                { "APP_BUILD_NUMBER", version.Revision.ToString(CultureInfo.InvariantCulture) },
                { "DATE_INSTALLED", App.DateInstalled ?? ConstantsService.GetDateInstalled() },
                { "DEVICE_MODEL", App.DeviceModel },
                { "DEVICE_PLATFORM", App.DevicePlatform },
                { "DEVICE_VERSION", App.DeviceVersion },
                { "DEVICE_VERSION_NUMBER", App.DeviceVersionNumber },
                { "DOMAIN", Constants.DOMAIN },
                { "APP_GA_CODE", ConstantsService.GetConstant("GA_CODE") },
                { "AZURE_STORAGE_ACCOUNT_NAME", ConstantsService.GetConstant("AZURE_STORAGE_ACCOUNT_NAME") },
                { "AZURE_STORAGE_CONTAINER_NAME", ConstantsService.GetConstant("AZURE_STORAGE_CONTAINER_NAME") },
                { "MAINCOLOR", ConstantsService.GetConstant("MAIN_COLOR") },
                { "SECONDARYCOLOR", ConstantsService.GetConstant("SECONDARY_COLOR") },
                { "JQUERY", "script/pelsabex/lib.min.js" }
            };
            // Each ###KEY### is replaced wherever it occurs; a null value removes the placeholder.
            foreach (var tag in tags)
            {
                html = html.Replace("###" + tag.Key + "###", tag.Value ?? "");
            }
            return html;
        }

        public void SavePicture(string fileName, Stream data, string folder)
        {
            // folder is taken relative to the web root with any leading slash dropped, and a null
            // folder means the web root itself. File.Create overwrites a file of the same name.
            var dir = Path.Combine(GetWebRoot(), (folder ?? "").TrimStart('/'));
            Directory.CreateDirectory(dir);
            using (var file = File.Create(Path.Combine(dir, fileName)))
            {
                // Copies from the stream's current position and leaves the stream open.
                data.CopyTo(file);
            }
        }

        public void ClearAllCookies()
        {
            Android.Webkit.CookieManager.Instance.RemoveAllCookie();
        }

        public CookieCollection GetCookies(string url)
        {
            // The WebView cookie store answers "name=value; name2=value2".
            var header = Android.Webkit.CookieManager.Instance.GetCookie(url);
            // No cookies for the url gives null rather than an empty collection.
            if (header == null)
            {
                return null;
            }
            var cookies = new CookieCollection();
            // Pairs without '=' or with an empty name are skipped; only the first '=' splits, so a
            // value may itself contain '='.
            foreach (var pair in header.Split(';'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    cookies.Add(new Cookie(pair.Substring(0, eq).Trim(), pair.Substring(eq + 1).Trim()));
                }
            }
            return cookies;
        }

        /// <summary>
        /// Downloads a tool package (or settings.zip) from blob storage, unzips it into the web root
        /// and imports its JSON document. Progress goes out for the tool (1 at the end; Id -1 for
        /// settings) and, in a toolkit download, for the toolkit (below 1). A failed package is
        /// logged and skipped; only cancellation is thrown.
        /// </summary>
        public async Task downloadToolAsync(bool istoolkitdownload, int toolkitid, int toolid, string filename, float prog_min, float prog_size, float runningtotal, float totalsize, CancellationToken token, ProgressDelegate progress)
        {
            // A non-positive toolid or the settings file name selects the settings path, where
            // settings.json is read and stored as settings nodes instead of a tool.
            var issettings = toolid <= 0 || filename == SETTINGS_PACKAGE;
            float lastfraction = -1;
            // Reports are throttled to steps of at least 0.02 and clamped to 0.01–0.99, so no bar
            // shows done before the final publish. lastfraction starts at -1, so the first
            // report(0) always goes out. Example: with prog_min 0.2 and prog_size 0.5, a finished
            // download gives fraction 0.8, which sets the tool bar to 0.8 and the toolkit bar to
            // 0.2 + 0.5 × 0.8 = 0.6.
            Action<float> report = (fraction) =>
            {
                if (fraction - lastfraction >= 0.02f)
                {
                    lastfraction = fraction;
                    // The tool's own tile follows its package; a toolkit download also moves the
                    // toolkit's bar, below 1 (DownloadService sends the toolkit's final value).
                    publishProgress(toolid, Math.Min(Math.Max(fraction, 0.01f), 0.99f));
                    if (istoolkitdownload)
                    {
                        publishProgress(toolkitid, Math.Min(Math.Max(prog_min + prog_size * fraction, 0.01f), 0.99f));
                    }
                }
            };
            try
            {
                report(0f);
                // The caller's delegate receives the raw byte counts of every chunk; without a
                // Content-Length, only those counts go out.
                var package = await downloadBlobAsync(filename, token, (bytes, received, total) =>
                {
                    progress?.Invoke(bytes, received, total);
                    if (total > 0)
                    {
                        // The download covers fractions 0 to 0.8, and unzipping moves on to 0.9.
                        report(0.8f * received / total);
                    }
                }).ConfigureAwait(false);
                // A non-2xx answer has already been logged; the tool is skipped without a final
                // progress value.
                if (package == null)
                {
                    return;
                }
                // Checked after the download and before anything is written to the web root.
                token.ThrowIfCancellationRequested();

                var json = unzipPackage(package, issettings ? SETTINGS_DOCUMENT : TOOL_DOCUMENT);
                report(0.9f);
                if (string.IsNullOrEmpty(json))
                {
                    ConsoleWrite($"FileService : {filename} has no package document");
                    return;
                }

                var repo = DependencyService.Get<IDataRepositoryService>();
                if (issettings)
                {
                    var settings = JsonConvert.DeserializeObject<Settingsnodes>(json);
                    // The installed settings version is recorded only after the nodes were
                    // inserted, so a failed insert keeps the old version.
                    await repo.insertSettingsNodes((settings.settingsnodes ?? new List<Node>()).ToList()).ConfigureAwait(false);
                    Settings.SetInt("KEY_SETTINGS_INSTALLED_VERSION", settings.version);
                }
                else
                {
                    var tool = JsonConvert.DeserializeObject<Tool>(json);
                    var online = await repo.getToolOnlinesByIdAsync(toolid).ConfigureAwait(false);
                    // A tool document without its own node id takes toolid; the toolkit id always
                    // comes from the argument.
                    if (tool.nodeid == 0)
                    {
                        tool.nodeid = toolid;
                    }
                    tool.toolkitid = toolkitid;
                    // The version comes from the online listing when there is one and is formatted
                    // invariantly; the online icon only fills an empty icon.
                    if (online != null)
                    {
                        tool.version = online.version.ToString(CultureInfo.InvariantCulture);
                        if (string.IsNullOrEmpty(tool.icon))
                        {
                            tool.icon = online.icon;
                        }
                    }
                    // Resource and content nodes, at every nested level, get the toolkit and tool
                    // ids wherever theirs are 0.
                    fillNodeIds(tool.resourcesnodes, toolkitid, tool.nodeid);
                    fillNodeIds(tool.nodes, toolkitid, tool.nodeid);
                    await repo.InsertTool(tool).ConfigureAwait(false);

                    var toolitem = new ToolItem { nodeid = tool.nodeid, title = tool.title, icon = tool.icon };
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        App.eventAggregator.GetEvent<UpdateToolIconEvent>().Publish(toolitem);
                    });
                }

                // The menu is rebuilt after settings or a single-tool install, but not after each
                // tool of a toolkit download.
                if (issettings || !istoolkitdownload)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        App.eventAggregator.GetEvent<UpdateMenuEvent>().Publish();
                    });
                }
                if (istoolkitdownload)
                {
                    // The toolkit bar ends at prog_min + prog_size for this package and is still
                    // capped at 0.99; only the tool's bar is set to 1.
                    publishProgress(toolkitid, Math.Min(Math.Max(prog_min + prog_size, 0.01f), 0.99f));
                }
                publishProgress(toolid, 1f);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this token is passed on. Any other error, including a
                // timeout's OperationCanceledException, is logged and swallowed.
                throw;
            }
            catch (Exception ex)
            {
                ConsoleWrite($"FileService : package {filename} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// GET of the blob, signed with SharedKey when the access key is Base64; null when the
        /// server does not answer 2xx.
        /// </summary>
        async Task<byte[]> downloadBlobAsync(string filename, CancellationToken token, Action<long, long, long> received)
        {
            var account = ConstantsService.GetConstant("AZURE_STORAGE_ACCOUNT_NAME");
            var container = ConstantsService.GetConstant("AZURE_STORAGE_CONTAINER_NAME");
            var name = filename.TrimStart('/');
            // Each path segment is escaped separately so the slashes survive; for example,
            // "/tools/my tool.zip" becomes …/tools/my%20tool.zip.
            var url = $"https://{account}.blob.core.windows.net/{container}/{string.Join("/", name.Split('/').Select(Uri.EscapeDataString))}";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The same date string goes into the header and into the string to sign.
            var date = DependencyService.Get<IDownloadService>().GetAmzDate();
            var version = "2015-02-21";
            request.Headers.TryAddWithoutValidation("x-ms-date", date);
            request.Headers.TryAddWithoutValidation("x-ms-version", version);
            // Without a usable Base64 key, the request is sent without an Authorization header.
            var key = signingKey(ConstantsService.GetConstant("AZURE_PRIMARY_ACCESSKEY"));
            if (key != null)
            {
                var scheme = ConstantsService.GetConstant("AZURE_SHAREDKEY_AUTHORIZATION_SCHEME");
                if (string.IsNullOrEmpty(scheme))
                {
                    scheme = "SharedKey";
                }
                // Shared Key string to sign for a GET: the verb, the empty standard header fields,
                // the x-ms headers in name order, then the resource path built from the unescaped
                // blob name.
                var stringToSign = "GET\n\n\n\n\n\n\n\n\n\n\n\n" + $"x-ms-date:{date}\nx-ms-version:{version}\n" + $"/{account}/{container}/{name}";
                using (var hmac = new HMACSHA256(key))
                {
                    // HMAC-SHA256 over the UTF-8 string with the decoded key, Base64 encoded and
                    // sent as "scheme account:signature".
                    var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                    request.Headers.TryAddWithoutValidation("Authorization", $"{scheme} {account}:{signature}");
                }
            }

            // The request is disposed along with the response. ResponseHeadersRead lets the body
            // be read in chunks, so progress can be reported while it arrives.
            using (request)
            using (var response = await _httpclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    ConsoleWrite($"FileService : GET {url} answered {(int)response.StatusCode}");
                    return null;
                }
                // -1 when the server sends no length; the fraction report is then skipped.
                var total = response.Content.Headers.ContentLength ?? -1;
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var memory = new MemoryStream())
                {
                    // The whole package is kept in memory, because the zip is opened from a byte
                    // array.
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        memory.Write(buffer, 0, read);
                        received(read, memory.Length, total);
                    }
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Null for an empty or non-Base64 key, which leaves the request unsigned.
        /// </summary>
        static byte[] signingKey(string accesskey)
        {
            if (string.IsNullOrEmpty(accesskey))
            {
                return null;
            }
            try
            {
                return Convert.FromBase64String(accesskey);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts every entry into the web root, except the package document (the named one, or
        /// else the first *.json at the zip root), whose text is returned.
        /// </summary>
        string unzipPackage(byte[] package, string documentname)
        {
            // rootprefix ends with a separator, so a sibling folder such as www2 fails the
            // containment check.
            var webroot = Path.GetFullPath(GetWebRoot());
            var rootprefix = webroot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            {
                // Only .json entries at the zip root can be the document. The named one wins,
                // otherwise the first such entry; for example, a zip holding data.json and
                // img/a.png but no tool.json returns the text of data.json.
                var rootjson = archive.Entries.Where(e => !e.FullName.Contains("/") && e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
                var document = rootjson.FirstOrDefault(e => string.Equals(e.FullName, documentname, StringComparison.OrdinalIgnoreCase)) ?? rootjson.FirstOrDefault();

                foreach (var entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped; their folders are
                    // created from the files' paths.
                    if (entry == document || string.IsNullOrEmpty(entry.Name))
                    {
                        continue;
                    }
                    var destination = Path.GetFullPath(Path.Combine(webroot, entry.FullName));
                    // Entries whose resolved path leaves the web root, such as ../x, are not
                    // extracted.
                    if (!destination.StartsWith(rootprefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Existing files are overwritten, so a newer package replaces the old files.
                    entry.ExtractToFile(destination, true);
                }

                // Null when the zip has no root .json entry; the other files are extracted anyway.
                if (document == null)
                {
                    return null;
                }
                // Read as UTF-8 unless a byte order mark says otherwise.
                using (var reader = new StreamReader(document.Open(), Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Recursive; ids that are already non-zero are kept.
        /// </summary>
        static void fillNodeIds(List<Node> nodes, int toolkitid, int toolid)
        {
            if (nodes == null)
            {
                return;
            }
            foreach (var node in nodes)
            {
                if (node.toolkitid == 0)
                {
                    node.toolkitid = toolkitid;
                }
                if (node.toolid == 0)
                {
                    node.toolid = toolid;
                }
                fillNodeIds(node.nodes, toolkitid, toolid);
            }
        }

        /// <summary>
        /// Publishes on the main thread, whatever thread reports the progress.
        /// </summary>
        static void publishProgress(int id, float progress)
        {
            var message = new ProgressMessage { Id = id, Progress = progress };
            Device.BeginInvokeOnMainThread(() =>
            {
                App.eventAggregator.GetEvent<DownloadProgressEvent>().Publish(message);
            });
        }

        /// <summary>
        /// Absolute paths inside the data folder stay as they are; links ("/media/x.png",
        /// "media/x.png", "file://...") are taken relative to the web root, without query or anchor.
        /// </summary>
        string resolvePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            var p = path;
            if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                p = Uri.UnescapeDataString(p.Substring("file://".Length));
            }
            var root = GetRootPath();
            // Paths already inside the data folder come back unchanged, query and anchor included.
            if (p.StartsWith(root.TrimEnd('/') + "/", StringComparison.Ordinal))
            {
                return p;
            }
            // Web URLs never map to a local file.
            if (p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var cut = p.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
            {
                p = p.Substring(0, cut);
            }
            // The link is unescaped and its leading slashes dropped, so "/media/x.png?v=2" becomes
            // <web root>/media/x.png.
            p = Uri.UnescapeDataString(p).TrimStart('/');
            // A link made only of slashes, or only of a query or anchor, names no file.
            if (p.Length == 0)
            {
                return null;
            }
            return Path.Combine(GetWebRoot(), p);
        }
    }
}
