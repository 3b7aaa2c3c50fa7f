using System;
using System.Collections.Generic;
using midafen.ViewModels;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace midafen.Views
{
    /// <summary>
    /// WebView with a JavaScript bridge. Html and Uri load with the web root as base, so relative
    /// links and assets resolve. After each load window.Native(a, d) is defined and LoadFinished is
    /// raised. Native navigates to hybrid://a?m=&lt;{"a":a,"d":d} encoded&gt;, which is cancelled
    /// here and handed, as the whole JSON string, to the callback registered under a.
    /// </summary>
    public class HybridWebView : WebView
    {
        const string Scheme = "hybrid:";
        const string NativeScript = "window.Native = function(a, d) { window.location.href = 'hybrid://' + a + '?m=' + encodeURIComponent(JSON.stringify({ a: a, d: d })); };";

        readonly Dictionary<string, Action<string>> _callbacks = new Dictionary<string, Action<string>>();
        string _html;
        Uri _uri;

        public event EventHandler LoadFinished;

        public ViewModelBase ViewModel { get; set; }

        public string Html
        {
            get => _html;
            set
            {
                _html = value;
                Source = new HtmlWebViewSource { Html = value ?? "", BaseUrl = BaseUrl };
            }
        }

        public Uri Uri
        {
            get => _uri;
            set
            {
                _uri = value;
                if (value != null)
                {
                    Source = new UrlWebViewSource { Url = ToUrl(value) };
                }
            }
        }

        public HybridWebView()
        {
            Navigating += OnNavigating;
            Navigated += OnNavigated;
        }

        static string WebRoot => DependencyService.Get<IFileService>()?.GetWebRoot() ?? "";

        static string BaseUrl => "file://" + WebRoot + "/";

        /// <summary>
        /// http(s) stays as it is; a file URI (a root-relative path such as "/media/a.html" becomes
        /// one) is taken as relative to the web root unless it already lies under it.
        /// </summary>
        static string ToUrl(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
            {
                return "file://" + WebRoot + "/" + uri.OriginalString.TrimStart('/');
            }
            if (uri.IsFile)
            {
                string webroot = WebRoot;
                string path = uri.LocalPath;
                if (string.IsNullOrEmpty(webroot) || !path.StartsWith(webroot, StringComparison.Ordinal))
                {
                    path = webroot + "/" + path.TrimStart('/');
                }
                return "file://" + path + uri.Fragment;
            }
            return uri.AbsoluteUri;
        }

        public void RegisterCallback(string name, Action<string> callback)
        {
            _callbacks[name] = callback;
        }

        public void InjectJavaScript(string script)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(() => Eval(script));
            }
            else
            {
                Eval(script);
            }
        }

        void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (e.Url != null && e.Url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                HandleMessage(e.Url);
            }
        }

        void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            if (e.Url != null && e.Url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (e.Result == WebNavigationResult.Cancel)
            {
                return;
            }
            Eval(NativeScript);
            LoadFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// url is hybrid://action?m=encoded-json; the callback gets the decoded JSON.
        /// </summary>
        void HandleMessage(string url)
        {
            string action = "";
            string json = null;

            string rest = url.Substring(Scheme.Length).TrimStart('/');
            int query = rest.IndexOf('?');
            action = query >= 0 ? rest.Substring(0, query) : rest;
            action = Uri.UnescapeDataString(action.TrimEnd('/'));
            if (query >= 0)
            {
                foreach (string pair in rest.Substring(query + 1).Split('&'))
                {
                    if (pair.StartsWith("m=", StringComparison.Ordinal))
                    {
                        json = Uri.UnescapeDataString(pair.Substring(2).Replace("+", "%20"));
                        break;
                    }
                }
            }
            if (json == null)
            {
                return;
            }

            try
            {
                var a = JObject.Parse(json)["a"];
                if (a != null && a.Type == JTokenType.String)
                {
                    action = (string)a;
                }
            }
            catch (Exception)
            {
            }

            if (_callbacks.TryGetValue(action, out Action<string> callback))
            {
                callback(json);
            }
        }
    }
}
