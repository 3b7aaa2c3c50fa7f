// Stand-in for the EmbedIO 3 subset midafen uses (namespace EmbedIO): WebServer over System.Net.HttpListener
// with web-API and static-folder modules, IHttpContext, HttpVerbs and the HttpContext extension methods
// (GetRequestDataAsync<T>, SendStringAsync, OpenResponseStream).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.WebApi;
using Newtonsoft.Json;

namespace EmbedIO
{
    public enum HttpVerbs { Get, Post }

    /// <summary>One request/response exchange.</summary>
    public interface IHttpContext
    {
        HttpListenerRequest Request { get; }
        HttpListenerResponse Response { get; }
    }

    internal sealed class ListenerHttpContext : IHttpContext
    {
        public ListenerHttpContext(HttpListenerContext context)
        {
            Request = context.Request;
            Response = context.Response;
        }

        public HttpListenerRequest Request { get; }
        public HttpListenerResponse Response { get; }
    }

    public static class HttpContextExtensions
    {
        /// <summary>The request body deserialized from JSON (default when the body is empty).</summary>
        public static async Task<T> GetRequestDataAsync<T>(this IHttpContext context)
        {
            // Malformed JSON throws Newtonsoft's exception here, and HandleAsync turns it into a
            // 500; EmbedIO's default request deserializer answers such a body with 400 Bad
            // Request.
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
        }

        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            encoding = encoding ?? Encoding.UTF8;
            var bytes = encoding.GetBytes(content ?? "");
            context.Response.ContentType = contentType;
            context.Response.ContentEncoding = encoding;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        /// <summary>The response body stream (sent unbuffered and uncompressed here); headers may still be set until the first write.</summary>
        public static Stream OpenResponseStream(this IHttpContext context, bool buffered = false, bool preferCompression = true)
            => context.Response.OutputStream;
    }

    /// <summary>Which HTTP listener to use; this stand-in always uses System.Net.HttpListener.</summary>
    public enum HttpListenerMode { EmbedIO, Microsoft }

    public sealed class WebServerOptions
    {
        internal List<string> UrlPrefixes { get; } = new List<string>();

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/");
            return this;
        }

        public WebServerOptions WithMode(HttpListenerMode mode) => this;
    }

    /// <summary>A module answers the requests under its base route; TryHandleAsync gets the path relative to it.</summary>
    internal interface IWebModule
    {
        string BaseRoute { get; }
        Task<bool> TryHandleAsync(IHttpContext context, string relativePath);
    }

    /// <summary>
    /// Serves its modules in the order they were added; a request no module handles gets 404, an exception 500.
    /// RunAsync starts listening before it returns; Dispose stops and releases the port.
    /// </summary>
    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<IWebModule> modules = new List<IWebModule>();
        private bool disposed;

        public WebServer(Action<WebServerOptions> configure)
        {
            var options = new WebServerOptions();
            configure?.Invoke(options);
            foreach (var prefix in options.UrlPrefixes) listener.Prefixes.Add(prefix);
        }

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure?.Invoke(module);
            modules.Add(module);
            return this;
        }

        /// <summary>
        /// isImmutable is ignored here, and every request reads the file from disk; in EmbedIO it
        /// tells the file system provider the folder will not change, so the module may cache what
        /// it reads.
        /// </summary>
        public WebServer WithStaticFolder(string baseRoute, string fileSystemPath, bool isImmutable)
        {
            modules.Add(new StaticFolderModule(baseRoute, fileSystemPath));
            return this;
        }

        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                lock (listener)
                {
                    if (disposed) throw new ObjectDisposedException(nameof(WebServer));
                    listener.Start();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("EmbedIO stand-in: cannot listen on " + string.Join(", ", listener.Prefixes) + ": " + e.Message);
                throw;
            }
            using (cancellationToken.Register(Dispose))
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (!disposed)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    _ = Task.Run(() => HandleAsync(context));
                }
            }
        }

        private async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var context = new ListenerHttpContext(listenerContext);
            try
            {
                var path = listenerContext.Request.Url.AbsolutePath;
                var handled = false;
                foreach (var module in modules)
                {
                    var baseRoute = "/" + module.BaseRoute.Trim('/');
                    string relative = null;
                    if (baseRoute == "/") relative = path;
                    else if (path == baseRoute || path.StartsWith(baseRoute + "/", StringComparison.Ordinal)) relative = path.Substring(baseRoute.Length);
                    if (relative != null && await module.TryHandleAsync(context, relative).ConfigureAwait(false))
                    {
                        handled = true;
                        break;
                    }
                }
                // An unhandled request gets a bare 404 with an empty body, and an exception a bare
                // 500; EmbedIO's default handlers also send an HTML error page.
                if (!handled) listenerContext.Response.StatusCode = 404;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("EmbedIO stand-in: " + listenerContext.Request.Url + ": " + (e.InnerException ?? e).Message);
                try { listenerContext.Response.StatusCode = 500; } catch (Exception) { /* headers already sent */ }
            }
            finally
            {
                try { listenerContext.Response.Close(); } catch (Exception) { /* client gone */ }
            }
        }

        public void Dispose()
        {
            lock (listener)
            {
                if (disposed) return;
                disposed = true;
                try { listener.Close(); } catch (Exception) { }
            }
        }
    }

    /// <summary>Serves the files under a folder (index.html for a folder), GET and HEAD only.</summary>
    internal sealed class StaticFolderModule : IWebModule
    {
        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html", [".htm"] = "text/html", [".js"] = "application/javascript", [".css"] = "text/css",
            [".json"] = "application/json", [".txt"] = "text/plain", [".xml"] = "application/xml", [".svg"] = "image/svg+xml",
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".ico"] = "image/x-icon",
            [".pdf"] = "application/pdf", [".mp3"] = "audio/mpeg", [".mp4"] = "video/mp4", [".woff"] = "font/woff",
            [".woff2"] = "font/woff2", [".ttf"] = "font/ttf",
        };

        private readonly string root;

        public StaticFolderModule(string baseRoute, string folder)
        {
            BaseRoute = baseRoute;
            root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public string BaseRoute { get; }

        public async Task<bool> TryHandleAsync(IHttpContext context, string relativePath)
        {
            var method = context.Request.HttpMethod;
            if (method != "GET" && method != "HEAD") return false;
            var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(relativePath).TrimStart('/')));
            if (!(full + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal)) return false;
            if (Directory.Exists(full)) full = Path.Combine(full, "index.html");
            if (!File.Exists(full)) return false;
            var response = context.Response;
            response.ContentType = mimeTypes.TryGetValue(Path.GetExtension(full), out var type) ? type : "application/octet-stream";
            using (var file = File.OpenRead(full))
            {
                response.ContentLength64 = file.Length;
                if (method == "GET") await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
            }
            return true;
        }
    }
}
