// Stand-in for the servers midafen talks to (the feed server, Azure Blob Storage, the ad-hoc sign-in API and the
// other hosts the code names). It holds no answers itself: it maps requests to files of its content folder, zips
// package folders on request, records POSTs, checks the Azure SharedKey signature and checks sign-in against the
// users file. See README.md.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace ContentServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = ServerOptions.FromEnvironment(args);
            Console.WriteLine($"content:  {options.ContentRoot}");
            Console.WriteLine($"overlay:  {options.OverlayRoot}");
            Console.WriteLine($"received: {options.ReceivedLog}");

            X509Certificate2 certificate = null;
            if (File.Exists(options.CertFile) && File.Exists(options.KeyFile))
            {
                certificate = X509Certificate2.CreateFromPemFile(options.CertFile, options.KeyFile);
                Console.WriteLine($"https:    {options.CertFile}");
            }
            else
            {
                Console.WriteLine($"https:    off (no {options.CertFile} / {options.KeyFile}; run setup-hosts.sh)");
            }

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.AddServerHeader = false;
                k.Limits.MaxRequestBodySize = 64 * 1024 * 1024;
                var address = IPAddress.Parse(options.Address);
                k.Listen(address, options.HttpPort);
                if (certificate != null)
                {
                    k.Listen(address, options.HttpsPort, listen => listen.UseHttps(certificate));
                }
            });

            var app = builder.Build();
            var handler = new RequestHandler(options);
            app.Run(handler.HandleAsync);
            app.Run();
            return 0;
        }
    }

    public class ServerOptions
    {
        public string ContentRoot { get; set; }
        public string OverlayRoot { get; set; }
        public string ReceivedLog { get; set; }
        public string CertFile { get; set; }
        public string KeyFile { get; set; }
        public string Address { get; set; }
        public int HttpPort { get; set; }
        public int HttpsPort { get; set; }

        public static ServerOptions FromEnvironment(string[] args)
        {
            string Env(string name, string fallback)
            {
                var v = Environment.GetEnvironmentVariable(name);
                return string.IsNullOrEmpty(v) ? fallback : v;
            }

            var caDir = Env("MIDAFEN_CA_DIR", "/var/lib/midafen-ca");
            var content = Env("CONTENT_ROOT", null);
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--content")
                {
                    content = args[i + 1];
                }
            }
            return new ServerOptions
            {
                ContentRoot = Path.GetFullPath(content ?? FindContentRoot()),
                OverlayRoot = Path.GetFullPath(Env("CONTENT_OVERLAY", "/tmp/midafen-content-server/overlay")),
                ReceivedLog = Path.GetFullPath(Env("CONTENT_SERVER_LOG", "/tmp/midafen-content-server/received.jsonl")),
                CertFile = Env("CONTENT_SERVER_CERT", Path.Combine(caDir, "server.crt")),
                KeyFile = Env("CONTENT_SERVER_KEY", Path.Combine(caDir, "server.key")),
                Address = Env("CONTENT_SERVER_ADDRESS", "127.0.0.1"),
                HttpPort = int.Parse(Env("CONTENT_SERVER_HTTP_PORT", "80")),
                HttpsPort = int.Parse(Env("CONTENT_SERVER_HTTPS_PORT", "443")),
            };
        }

        /// <summary>
        /// The "content" folder beside ContentServer.csproj, searched upwards from the program and the current folder.
        /// </summary>
        static string FindContentRoot()
        {
            foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "content");
                    if (File.Exists(Path.Combine(dir.FullName, "ContentServer.csproj")) && Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                    var nested = Path.Combine(dir.FullName, "stubs", "ContentServer", "content");
                    if (Directory.Exists(nested))
                    {
                        return nested;
                    }
                }
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "content");
        }
    }

    public class RequestHandler
    {
        const string BlobSuffix = ".blob.core.windows.net";
        static readonly string[] IndexNames = { "index.html", "index.json", "index.txt", "index" };

        // feeds.example paths named in the root README.md ("Choices the code leaves open", Servers) -> file of the content folder
        static readonly Dictionary<string, string> FeedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["/feed"] = "feed.json",
            ["/notification"] = "alerts.json",
            ["/disclaimer"] = "disclaimer.html",
        };

        static readonly object LogLock = new object();
        readonly ServerOptions _options;
        readonly FileExtensionContentTypeProvider _types = new FileExtensionContentTypeProvider();

        public RequestHandler(ServerOptions options)
        {
            _options = options;
        }

        public async Task HandleAsync(HttpContext ctx)
        {
            var host = (ctx.Request.Host.Host ?? "").ToLowerInvariant().TrimEnd('.');
            var path = ctx.Request.Path.HasValue ? ctx.Request.Path.Value : "/";
            try
            {
                if (host.EndsWith(BlobSuffix, StringComparison.Ordinal))
                {
                    await BlobAsync(ctx, host.Substring(0, host.Length - BlobSuffix.Length), path);
                }
                else if (host == "portal.example" && path.TrimEnd('/').Equals("/AuthServices/Acs", StringComparison.OrdinalIgnoreCase))
                {
                    await AcsAsync(ctx);
                }
                else
                {
                    // The sign-in's form (a password) is not recorded.
                    if ((HttpMethods.IsPost(ctx.Request.Method) || HttpMethods.IsPut(ctx.Request.Method)) && !IsSignIn(path))
                    {
                        await RecordAsync(ctx, host, path);
                    }
                    if (IsFeedHost(host))
                    {
                        await FeedHostAsync(ctx, host, path);
                    }
                    else
                    {
                        await HostFileAsync(ctx, host, path);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error {ctx.Request.Method} {host}{path}: {ex}");
                if (!ctx.Response.HasStarted)
                {
                    ctx.Response.StatusCode = 500;
                    await ctx.Response.WriteAsync("server error");
                }
            }
            Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Scheme}://{host}{path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
        }

        static bool IsFeedHost(string host)
        {
            return host == "feeds.example" || host == "localhost" || host == "127.0.0.1";
        }

        // ---- feeds.example -------------------------------------------------------------------------------

        async Task FeedHostAsync(HttpContext ctx, string host, string path)
        {
            var key = path.Length > 1 ? path.TrimEnd('/') : path;
            if (IsSignIn(path))
            {
                await SignInAsync(ctx);
                return;
            }
            if (FeedFiles.TryGetValue(key, out var name))
            {
                var file = ResolveFile(name);
                if (file != null)
                {
                    await SendFileAsync(ctx, file);
                    return;
                }
            }
            await HostFileAsync(ctx, "feeds.example", path);
        }

        static bool IsSignIn(string path)
        {
            return path.TrimEnd('/').Equals("/auth", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ad-hoc sign-in API: the posted form's username and password checked against users.json
        /// ([{"username","password","active"}]; username ignores case, password is exact, active defaults to true).
        /// LoginPage only looks for "true" in the answer, so a refusal must not contain that word.
        /// </summary>
        async Task SignInAsync(HttpContext ctx)
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            var username = form == null ? null : await FindUserAsync(form["username"], form["password"]);
            var answer = username != null
                ? new JsonObject { ["authenticated"] = true, ["username"] = username }
                : new JsonObject { ["authenticated"] = false };
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(answer.ToJsonString());
        }

        /// <summary>
        /// Web sign-in (AUTH_MODE basic/saml2), the form of weblogin.example posted to portal.example/AuthServices/Acs:
        /// a user of users.json (the rule of /auth/) gets the session cookie and is sent on to the feed's
        /// BASIC_AUTH_RETURN_URL; anyone else is sent back to the sign-in form, with no cookie.
        /// </summary>
        async Task AcsAsync(HttpContext ctx)
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            if (form != null && await FindUserAsync(form["username"], form["password"]) != null)
            {
                var feed = JsonNode.Parse(await File.ReadAllTextAsync(ResolveFile("feed.json")));
                ctx.Response.Cookies.Append(".AspNet.ApplicationCookie", Guid.NewGuid().ToString("N"), new CookieOptions { Path = "/", Secure = true, HttpOnly = true });
                ctx.Response.Redirect((string)feed["BASIC_AUTH_RETURN_URL"]);
            }
            else
            {
                ctx.Response.Redirect("https://weblogin.example/login/");
            }
        }

        /// <summary>
        /// The user of users.json ([{"username","password","active"}]) with this name (case ignored) and password
        /// (exact) who is active (the default); null if there is none.
        /// </summary>
        async Task<string> FindUserAsync(string username, string password)
        {
            var usersFile = ResolveFile("users.json");
            if (usersFile == null || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return null;
            }
            var users = JsonNode.Parse(await File.ReadAllTextAsync(usersFile)) as JsonArray;
            foreach (var u in users ?? new JsonArray())
            {
                if (u is JsonObject user
                    && string.Equals((string)user["username"], username, StringComparison.OrdinalIgnoreCase)
                    && (string)user["password"] == password
                    && (user["active"] == null || (bool)user["active"]))
                {
                    return (string)user["username"];
                }
            }
            return null;
        }

        // ---- recorded POSTs ------------------------------------------------------------------------------

        async Task RecordAsync(HttpContext ctx, string host, string path)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            JsonNode parsed = null;
            try
            {
                if (body.Length > 0)
                {
                    parsed = JsonNode.Parse(body);
                }
            }
            catch (JsonException)
            {
            }
            var record = new JsonObject
            {
                ["path"] = path + ctx.Request.QueryString,
                ["body"] = parsed ?? JsonValue.Create(body),
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["host"] = host,
                ["method"] = ctx.Request.Method,
            };
            var line = record.ToJsonString() + "\n";
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_options.ReceivedLog));
                File.AppendAllText(_options.ReceivedLog, line);
            }
        }

        // ---- other hosts: content/hosts/<host>/<path> ---------------------------------------------------

        async Task HostFileAsync(HttpContext ctx, string host, string path)
        {
            var file = ResolveHostFile(host, path);
            if (file != null)
            {
                await SendFileAsync(ctx, file);
            }
            else if (HttpMethods.IsPost(ctx.Request.Method) || HttpMethods.IsPut(ctx.Request.Method))
            {
                // recorded; nothing in the content folder to answer with
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentLength = 0;
            }
            else
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync("not found");
            }
        }

        string ResolveHostFile(string host, string path)
        {
            if (host.Length == 0 || host.Contains('/') || host.Contains("..") || path.EndsWith(".headers", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var rel = "hosts/" + host + "/" + path.TrimStart('/');
            if (!path.EndsWith("/"))
            {
                var file = ResolveFile(rel);
                if (file != null)
                {
                    return file;
                }
            }
            foreach (var index in IndexNames)
            {
                var file = ResolveFile(rel.TrimEnd('/') + "/" + index);
                if (file != null)
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends a content file. A sidecar "&lt;file&gt;.headers" (lines "Name: value"; "Status: 302") adds headers
        /// or sets the status.
        /// </summary>
        async Task SendFileAsync(HttpContext ctx, string file)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = ContentTypeOf(file);
            ApplySidecar(ctx, file);
            var bytes = await File.ReadAllBytesAsync(file);
            ctx.Response.ContentLength = bytes.Length;
            ctx.Response.Headers.LastModified = File.GetLastWriteTimeUtc(file).ToString("R");
            if (!HttpMethods.IsHead(ctx.Request.Method))
            {
                await ctx.Response.Body.WriteAsync(bytes);
            }
        }

        void ApplySidecar(HttpContext ctx, string file)
        {
            var sidecar = file + ".headers";
            if (!File.Exists(sidecar))
            {
                return;
            }
            foreach (var raw in File.ReadAllLines(sidecar))
            {
                var line = raw.Trim();
                var colon = line.IndexOf(':');
                if (line.Length == 0 || line.StartsWith("#") || colon <= 0)
                {
                    continue;
                }
                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (string.Equals(name, "Status", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = int.Parse(value.Split(' ')[0]);
                }
                else
                {
                    ctx.Response.Headers.Append(name, value);
                }
            }
        }

        string ContentTypeOf(string file)
        {
            if (!_types.TryGetContentType(file, out var type))
            {
                type = "application/octet-stream";
            }
            if (type.StartsWith("text/") || type == "application/json" || type == "application/javascript")
            {
                type += "; charset=utf-8";
            }
            return type;
        }

        // ---- Azure Blob Storage: content/blobs/<container>/<name> ---------------------------------------

        async Task BlobAsync(HttpContext ctx, string account, string path)
        {
            // Only reads are served. Azure Blob Storage also takes writes on this host, such as
            // Put Blob and Delete Blob, but here any verb other than GET or HEAD gets 405
            // UnsupportedHttpVerb.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                await BlobErrorAsync(ctx, 405, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.");
                return;
            }
            var authorization = (string)ctx.Request.Headers.Authorization;
            // A request with no Authorization header is served from any container. Azure serves
            // anonymous reads only from containers set for public access.
            if (!string.IsNullOrEmpty(authorization) && !CheckSharedKey(ctx, account, authorization))
            {
                await BlobErrorAsync(ctx, 403, "AuthenticationFailed",
                    "Server failed to authenticate the request. Make sure the value of Authorization header is formed correctly including the signature.");
                return;
            }

            var parts = path.TrimStart('/').Split('/', 2);
            if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                await BlobErrorAsync(ctx, 404, "ResourceNotFound", "The specified resource does not exist.");
                return;
            }
            var container = parts[0];
            var name = parts[1];

            var file = ResolveFile($"blobs/{container}/{name}");
            if (file != null)
            {
                ctx.Response.Headers["x-ms-blob-type"] = "BlockBlob";
                // SendFileAsync ignores the Range and x-ms-range headers and always sends the
                // whole file. It adds no x-ms-request-id or x-ms-version header, unlike the answer
                // Azure gives to Get Blob.
                await SendFileAsync(ctx, file);
                return;
            }
            // Azure answers a missing .zip blob with BlobNotFound and never builds one, but here a
            // folder with the blob's name minus ".zip" is zipped afresh on every request.
            var folder = name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? ResolveDirectory($"blobs/{container}/{name.Substring(0, name.Length - 4)}")
                : null;
            if (folder == null)
            {
                // Azure answers a container that does not exist with ContainerNotFound, but here a
                // missing container and a missing blob both get BlobNotFound.
                await BlobErrorAsync(ctx, 404, "BlobNotFound", "The specified blob does not exist.");
                return;
            }

            var (zip, lastModified) = ZipFolder(folder);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/zip";
            ctx.Response.ContentLength = zip.Length;
            ctx.Response.Headers.LastModified = lastModified.ToString("R");
            ctx.Response.Headers["x-ms-blob-type"] = "BlockBlob";
            ctx.Response.Headers.ETag = "\"0x" + Convert.ToHexString(SHA256.HashData(zip), 0, 8) + "\"";
            if (!HttpMethods.IsHead(ctx.Request.Method))
            {
                await ctx.Response.Body.WriteAsync(zip);
            }
        }

        static async Task BlobErrorAsync(HttpContext ctx, int status, string code, string message)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/xml";
            ctx.Response.Headers["x-ms-error-code"] = code;
            await ctx.Response.WriteAsync($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{WebUtility.HtmlEncode(message)}</Message></Error>");
        }

        /// <summary>
        /// The zip of a package folder: every file (dot files left out) with its path relative to the folder.
        /// </summary>
        static (byte[] zip, DateTime lastModified) ZipFolder(string folder)
        {
            var lastModified = new DateTime(1980, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => (full: f, rel: Path.GetRelativePath(folder, f).Replace('\\', '/')))
                .Where(f => !f.rel.Split('/').Any(seg => seg.StartsWith(".")))
                .OrderBy(f => f.rel, StringComparer.Ordinal)
                .ToList();
            using var ms = new MemoryStream();
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var (full, rel) in files)
                {
                    var entry = archive.CreateEntry(rel, CompressionLevel.Optimal);
                    var modified = File.GetLastWriteTimeUtc(full);
                    if (modified < lastModified)
                    {
                        modified = lastModified;
                    }
                    entry.LastWriteTime = new DateTimeOffset(modified);
                    if (modified > lastModified)
                    {
                        lastModified = modified;
                    }
                    using var source = File.OpenRead(full);
                    using var target = entry.Open();
                    source.CopyTo(target);
                }
            }
            return (ms.ToArray(), lastModified);
        }

        /// <summary>
        /// Azure Blob SharedKey check (root README.md, "Choices the code leaves open", Servers): "SharedKey &lt;account&gt;:&lt;sig&gt;" with
        /// sig = Base64(HMACSHA256(Base64Decode(key), UTF8(stringToSign))), key = AZURE_PRIMARY_ACCESSKEY (or the
        /// secondary key) of the feed. Accepts the string to sign that the app signs (FileService.downloadBlobAsync).
        /// </summary>
        bool CheckSharedKey(HttpContext ctx, string account, string authorization)
        {
            var space = authorization.IndexOf(' ');
            if (space <= 0)
            {
                return false;
            }
            var scheme = authorization.Substring(0, space);
            var credential = authorization.Substring(space + 1).Trim();
            var colon = credential.IndexOf(':');
            if (scheme != "SharedKey" || colon <= 0)
            {
                return false;
            }
            if (!string.Equals(credential.Substring(0, colon), account, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var signature = credential.Substring(colon + 1);
            // Only x-ms-date is read here, while Azure also takes the standard Date header when
            // x-ms-date is absent. The date's age is never checked, though Azure refuses a request
            // dated too far from its own clock.
            var date = (string)ctx.Request.Headers["x-ms-date"];
            if (string.IsNullOrEmpty(date))
            {
                return false;
            }

            var candidates = new[] { ContractStringToSign(ctx, account) };
            foreach (var key in FeedKeys())
            {
                using var hmac = new HMACSHA256(key);
                foreach (var stringToSign in candidates)
                {
                    var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                    if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Azure builds the string to sign from the verb, the standard headers, every x-ms- header
        /// and the query parameters. This single fixed form matches only a GET whose standard
        /// headers are empty, whose only x-ms- headers are x-ms-date and x-ms-version, and which
        /// has no query string. Any other signed request is refused here, even one Azure would
        /// accept.
        /// </summary>
        static string ContractStringToSign(HttpContext ctx, string account)
        {
            return "GET\n\n\n\n\n\n\n\n\n\n\n\n"
                + "x-ms-date:" + ctx.Request.Headers["x-ms-date"] + "\n"
                + "x-ms-version:" + ctx.Request.Headers["x-ms-version"] + "\n"
                + "/" + account + ctx.Request.Path.Value;
        }

        IEnumerable<byte[]> FeedKeys()
        {
            var feedFile = ResolveFile("feed.json");
            if (feedFile == null)
            {
                yield break;
            }
            var feed = JsonNode.Parse(File.ReadAllText(feedFile)) as JsonObject;
            foreach (var name in new[] { "AZURE_PRIMARY_ACCESSKEY", "AZURE_SECONDARY_ACCESSKEY" })
            {
                var text = feed?[name]?.GetValue<string>();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                byte[] key = null;
                try
                {
                    key = Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                }
                if (key != null && key.Length > 0)
                {
                    yield return key;
                }
            }
        }

        // ---- content lookup: the overlay folder first, then the content folder --------------------------

        IEnumerable<string> Roots()
        {
            if (Directory.Exists(_options.OverlayRoot))
            {
                yield return _options.OverlayRoot;
            }
            yield return _options.ContentRoot;
        }

        string ResolveFile(string relative)
        {
            foreach (var root in Roots())
            {
                var full = Inside(root, relative);
                if (full != null && File.Exists(full))
                {
                    return full;
                }
            }
            return null;
        }

        string ResolveDirectory(string relative)
        {
            foreach (var root in Roots())
            {
                var full = Inside(root, relative);
                if (full != null && Directory.Exists(full))
                {
                    return full;
                }
            }
            return null;
        }

        static string Inside(string root, string relative)
        {
            if (relative.Split('/', '\\').Any(seg => seg == ".."))
            {
                return null;
            }
            var rootFull = Path.GetFullPath(root).TrimEnd('/') + "/";
            var full = Path.GetFullPath(Path.Combine(rootFull, relative));
            return full.StartsWith(rootFull, StringComparison.Ordinal) ? full : null;
        }
    }
}
