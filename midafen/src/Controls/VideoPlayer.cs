using System;
using System.IO;
using Xamarin.Forms;

namespace midafen.Controls
{
    /// <summary>
    /// A local video file; File may be "media/x.mp4" or "/media/x.mp4" and is taken as web-root
    /// relative unless it is already an absolute path of the web root.
    /// </summary>
    public class FileVideoSource
    {
        public string File { get; set; }
    }

    /// <summary>
    /// Plays a FileVideoSource in a web view with an HTML5 video element (Xamarin.Forms 5 has no
    /// media element).
    /// </summary>
    public class VideoPlayer : ContentView
    {
        readonly WebView _webview;
        FileVideoSource _source;

        public FileVideoSource Source
        {
            get => _source;
            set
            {
                _source = value;
                Load();
            }
        }

        public VideoPlayer()
        {
            _webview = new WebView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            Content = _webview;
        }

        void Load()
        {
            if (_source == null || string.IsNullOrEmpty(_source.File))
            {
                _webview.Source = new HtmlWebViewSource { Html = "" };
                return;
            }
            string webroot = DependencyService.Get<IFileService>()?.GetWebRoot() ?? "";
            string path = _source.File;
            if (string.IsNullOrEmpty(webroot) || !path.StartsWith(webroot, StringComparison.Ordinal))
            {
                path = Path.Combine(webroot, path.TrimStart('/'));
            }
            string src = "file://" + path;
            _webview.Source = new HtmlWebViewSource
            {
                Html = "<html><body style=\"margin:0;background:#000\"><video id=\"player\" controls autoplay style=\"width:100%;height:100%\" src=\""
                    + System.Net.WebUtility.HtmlEncode(src) + "\"></video></body></html>",
                BaseUrl = "file://" + webroot + "/"
            };
        }

        public void Stop()
        {
            _webview.Eval("var p=document.getElementById('player'); if(p){p.pause();}");
        }

        public void Dispose()
        {
            Stop();
            _source = null;
            _webview.Source = new HtmlWebViewSource { Html = "" };
        }
    }
}
