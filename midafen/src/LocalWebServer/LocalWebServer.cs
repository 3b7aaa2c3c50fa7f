/*
 * Hosts an EmbedIO server on localhost that serves DataStoreApiController under /api and static
 * files from the web root. The server runs in the background until it is disposed. StartWebServer
 * does nothing while a server exists. A failed start is logged and torn down through Dispose,
 * which clears the fields so a later call can try again.
 */
using System;
using System.IO;
using System.Threading;
using EmbedIO;
using EmbedIO.WebApi;
using Xamarin.Forms;

namespace midafen.LocalWebServer
{
    /// <summary>
    /// The local server that page scripts call: the web API under /api and the web root under /,
    /// on port 8787 of this device only.
    /// </summary>
    public class LocalWebServer : IDisposable
    {
        public const int Port = 8787;
        public const string ApiPath = "/api";

        readonly string _webroot;
        WebServer _server;
        CancellationTokenSource _cts;

        public LocalWebServer(string webroot)
        {
            _webroot = webroot;
        }

        /// <summary>
        /// Starts listening and returns at once; the server runs until Dispose.
        /// </summary>
        public void StartWebServer()
        {
            if (_server != null)
            {
                return;
            }
            try
            {
                // The web root is created so the static module has a folder to serve; an empty
                // root skips this step.
                if (!string.IsNullOrEmpty(_webroot))
                {
                    Directory.CreateDirectory(_webroot);
                }
                _cts = new CancellationTokenSource();
                // Listens only on the loopback names. isImmutable is false, so the static files
                // are not treated as unchanging while packages are unpacked into the folder.
                _server = new WebServer(o => o
                        .WithUrlPrefix($"http://localhost:{Port}/")
                        .WithUrlPrefix($"http://127.0.0.1:{Port}/")
                        .WithMode(HttpListenerMode.EmbedIO))
                    .WithWebApi(ApiPath, m => m.WithController<DataStoreApiController>())
                    .WithStaticFolder("/", _webroot, false);
                // RunAsync is not awaited; a fault after start only reaches the log through the
                // continuation.
                var run = _server.RunAsync(_cts.Token);
                run.ContinueWith(t => Log($"stopped: {t.Exception?.GetBaseException().Message}"), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Log($"not started: {ex.Message}");
                Dispose();
            }
        }

        /// <summary>
        /// Stops the server and frees the port.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Cancelling stops RunAsync. Each step is guarded so Dispose can run from the
                // failed-start path, or a second time, without throwing.
                _cts?.Cancel();
            }
            catch (Exception)
            {
            }
            try
            {
                _server?.Dispose();
            }
            catch (Exception)
            {
            }
            // Clearing the fields lets StartWebServer create a fresh server afterwards.
            _cts?.Dispose();
            _cts = null;
            _server = null;
        }

        static void Log(string msg)
        {
            try
            {
                DependencyService.Get<IFileService>()?.ConsoleWrite($"LocalWebServer {msg}");
            }
            catch (Exception)
            {
            }
        }
    }
}
