/*
 * Shows one content item in a page, choosing a renderer from the bound NodePageViewModel. Inline
 * HTML or a URL goes to a hybrid web view, a local image to a zoomable image view, and on Android
 * PDF, MP4 and MP3 files get dedicated views; a missing local file gets a 404 page. loadview puts
 * everything into one RelativeLayout and, unless a 404 was shown, adds a stack of floating pin,
 * note, feedback and menu buttons that DoToggleButtonMenuCommand fans out. Links tapped in the web
 * view come back through injected JavaScript to a "dataCallback" handler, which scrolls,
 * navigates, opens external URLs, opens the feedback form or asks for a toolkit passcode.
 * OnAppearing and OnDisappearing pair event subscriptions with unsubscriptions and release media
 * views, and loadview builds nothing until a view model is bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using midafen.Views;
using midafen.ViewModels;
using midafen.Services;
using midafen.Controls;
using midafen.Models;
using ModernHttpClient;
using Prism.Services;
using midafen.LocalWebServer;
using Plugin.SimpleAudioPlayer;

namespace midafen
{
    /// <summary>
    /// Page that renders one node or URL and its floating action buttons. Content is built by
    /// loadview, not by the constructor.
    /// </summary>
    public class NodeView : BasePage
    {
        /// <summary>
        /// The four floating buttons are created once by addMultiButtons and reused on later calls.
        /// DoToggleButtonMenuCommand and the note popup move them and set their HasInfo badges, so
        /// addMultiButtons must have run before those are used.
        /// </summary>
        FAB pinbtn;
        FAB notebtn;
        FAB feedbackbtn;
        FAB menubtn;
        /// <summary>
        /// True while the button menu is fanned out. It sets the direction of the next toggle and
        /// decides whether the note badge shows on notebtn or on menubtn.
        /// </summary>
        bool _menuopen = false;
        /// <summary>
        /// Set whenever a 404 page is shown. loadview reads it after choosing the renderer and then
        /// leaves out the floating buttons.
        /// </summary>
        bool _is404 = false;
        /// <summary>
        /// The most recent hybrid web view. The LoadFinished and dataCallback handlers inject
        /// script into whatever this field holds when they run.
        /// </summary>
        HybridWebView _webview;
        /// <summary>
        /// Root layout for every renderer and button. It is created on the first loadview and
        /// reused afterwards, and children are placed with parent-relative constraints.
        /// </summary>
        RelativeLayout _pagelayout;
        StackLayout _notelayout;
        StackLayout _feedbacklayout;
        /// <summary>
        /// Guards the event subscriptions in OnAppearing. OnDisappearing sets it back to true after
        /// unsubscribing, so each showing subscribes exactly once.
        /// </summary>
        bool isFirstLoad = true;
        /// <summary>
        /// Holds the one delegate handed to UpdateMultiButtonEvent. Unsubscribe in OnDisappearing
        /// needs this same instance, because a new lambda would not match the subscription.
        /// </summary>
        Action _updateMultiButtonHandler;
        /// <summary>
        /// Storage key for the page's note: NodeId as text when NodeId is positive, otherwise the
        /// URL. For example, NodeId 42 gives "42", and NodeId 0 with Url "/media/a.pdf" gives
        /// "/media/a.pdf".
        /// </summary>
        string _notekey = "";
        public static DownloadToolkit _downloadPage;
        Entry _feedbacknameentry;
        Entry _feedbackemailentry;
        PlaceholderEditor _feedbackcommententry;
        Controls.ImageButton _feedbackcancelbtn;
        Html2Pdf HtmlToPdf;
        AndroidPdfView _pdfview;
        /// <summary>
        /// Media views are kept in fields so OnDisappearing can stop and dispose them. The Android
        /// audio view is stopped through closeAudio instead.
        /// </summary>
        VideoPlayer _videoplayer;
        AndroidVideoView _androidvideoplayer;
        AndroidAudioView _androidaudioplayer;
        MailDataModel ReviewJsonData;
        /// <summary>
        /// The as-cast yields null when BindingContext is another type. loadview then builds
        /// nothing.
        /// </summary>
        public NodePageViewModel ViewModel => BindingContext as NodePageViewModel;

        /// <summary>
        /// Builds no content. loadview must be called once a NodePageViewModel is the binding
        /// context.
        /// </summary>
        public NodeView()
        {
            Title = " ";

            isFirstLoad = true;
        }

        /// <summary>
        /// Chooses the renderer, checking in this order: non-empty HtmlString; a local image; a
        /// slash-rooted path that does not exist (404); Android handling by file extension; other
        /// platforms. Close and floating buttons are then added, and Content is set last. Example:
        /// with no HtmlString and Url "media/a.png", isImage is true. If the file exists, url
        /// becomes "/media/a.png" and a ScaleImageView is shown.
        /// </summary>
        public async Task loadview()
        {
            // Created only once, so a second loadview adds new children to the same layout instead
            // of starting fresh.
            if (_pagelayout == null)
            {
                _pagelayout = new RelativeLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
            }

            if (ViewModel != null)
            {
              

                // url is a local copy that gets normalised below. ViewModel.Url is normalised
                // separately because handlers later read it for anchors and notes.
                string url = ViewModel.Url;
                _notekey = url;
                if (ViewModel.NodeId > 0)
                {
                    // A positive node id takes priority over the URL as the note key.
                    _notekey = ViewModel.NodeId.ToString();
                }

                // if htmlstring not null created page with htmlstring
                if (!string.IsNullOrEmpty(ViewModel.HtmlString))
                {
                    // Inline HTML wins over any URL. Hashtags are rewritten by the file service
                    // before display.
                    string html = ViewModel.HtmlString;

                    html = ViewModel.FileService.ReplaceHashTags(html);

                    loadwebview(html, "");
                }
                else if (isImage(url))
                {
                    // Existence is checked on the url as given, before any leading slash is added.
                    bool exist = Xamarin.Forms.DependencyService.Get<IFileService>().Exist(url);
                    if (!exist)
                    {
                        // 404
                        _is404 = true;
                        // A missing image gets the 404 HTML in a web view. loadwebview is not used
                        // on this path, so RegisterDataCallBack wires link handling instead.
                        _webview = new HybridWebView
                        {
                            ViewModel = ViewModel,
                            Html = HtmlHelper.GetHtmlFromResource("midafen.content.404error.html"),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        };

                        // Placed at the top safe inset App.IPhoneXSafeTop with full width, and its
                        // height is reduced by that inset so the bottom stays on screen.
                        _pagelayout.Children.Add(_webview, Constraint.Constant(0), Constraint.Constant(App.IPhoneXSafeTop), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - App.IPhoneXSafeTop; }));
                        RegisterDataCallBack();
                    }
                    else
                    {
                        //check relative path
                        if (!url.StartsWith("http", StringComparison.CurrentCulture) && !url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            // Relative paths get a leading slash: "img/x.jpg" becomes
                            // "/img/x.jpg". URLs starting with "http" (including "https") or "/"
                            // stay unchanged.
                            url = string.Format("/{0}", url);
                        }

                        //check relative path
                        if (!ViewModel.Url.StartsWith("http", StringComparison.CurrentCulture) && !ViewModel.Url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            // ViewModel.Url gets the same normalisation so later anchor and note
                            // lookups use the slashed form.
                            ViewModel.Url = string.Format("/{0}", ViewModel.Url);
                        }

                        // The image view also gets the view model, positioned below the safe inset
                        // like the web view.
                        ScaleImageView _scaleimage = new ScaleImageView { Source = url, ViewModel = ViewModel, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                        _pagelayout.Children.Add(_scaleimage, Constraint.Constant(0), Constraint.Constant(App.IPhoneXSafeTop), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - App.IPhoneXSafeTop; }));
                    }
                }
                else if (url.StartsWith("/", StringComparison.CurrentCulture) && !Xamarin.Forms.DependencyService.Get<IFileService>().Exist(url))
                {
                    // 404
                    _is404 = true;
                    // A slash-rooted url missing from the file store gets the 404 page. Relative
                    // urls without a slash skip this check and are loaded by the branches below.
                    _webview = new HybridWebView
                    {
                        ViewModel = ViewModel,
                        Html = HtmlHelper.GetHtmlFromResource("midafen.content.404error.html"),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    _pagelayout.Children.Add(_webview, Constraint.Constant(0), Constraint.Constant(App.IPhoneXSafeTop), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - App.IPhoneXSafeTop; }));
                    RegisterDataCallBack();

                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    //check relative path
                    if (!url.StartsWith("http", StringComparison.CurrentCulture) && !url.StartsWith("/", StringComparison.CurrentCulture))
                    {
                        // Android branch: urls get the same leading-slash normalisation as above
                        // before the extension tests.
                        url = string.Format("/{0}", url);
                    }

                    //check relative path
                    if (!ViewModel.Url.StartsWith("http", StringComparison.CurrentCulture) && !ViewModel.Url.StartsWith("/", StringComparison.CurrentCulture))
                    {
                        ViewModel.Url = string.Format("/{0}", ViewModel.Url);
                    }

                    // Extension tests use Contains on the lowercased url, so "/Doc.PDF" matches,
                    // and so does a name with ".pdf" anywhere in it. PDF is tested before MP4 and
                    // MP3.
                    if(url.ToLower().Contains(".pdf"))
                    {
                        // The PDF view is reused when present. OnDisappearing disposes it and sets
                        // it to null, so a new one is created after the page has been hidden.
                        if (_pdfview == null)
                        {
                            _pdfview = new AndroidPdfView { Source = url, ViewModel = ViewModel, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                        }
                        else
                        {
                            _pdfview.Source = url;
                            _pdfview.ViewModel = ViewModel;
                        }

                        IFileService fileService = Xamarin.Forms.DependencyService.Get<IFileService>();
                        // Logs the layout bounds, which may still be zero if the layout has not
                        // been measured yet.
                        fileService.ConsoleWrite(string.Format("width:{0}", _pagelayout.Bounds.Width));
                        fileService.ConsoleWrite(string.Format("Height:{0}", _pagelayout.Bounds.Height));
                        // PDFs fill the whole layout from y 0, using parent.Width and Height
                        // without the safe-inset offset.
                        _pagelayout.Children.Add(_pdfview, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => { return parent.Width; }), Constraint.RelativeToParent(parent => { return parent.Height; }));
                    }
                    else if (url.ToLower().Contains(".mp4"))
                    {
                        //check relative path
                        if (!url.StartsWith("http", StringComparison.CurrentCulture) && !url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            // Repeats the slash normalisation, which has no further effect because
                            // the same step already ran above.
                            url = string.Format("/{0}", url);
                        }

                        //check relative path
                        if (!ViewModel.Url.StartsWith("http", StringComparison.CurrentCulture) && !ViewModel.Url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            ViewModel.Url = string.Format("/{0}", ViewModel.Url);
                        }

                        // A new Android video view is created on every load. OnDisappearing
                        // disposes it.
                        _androidvideoplayer = new AndroidVideoView { Source = url, ViewModel = ViewModel, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                        _pagelayout.Children.Add(_androidvideoplayer, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height; }));
                    }
                    else if(url.ToLower().Contains(".mp3"))
                    {
                        //check relative path
                        if (!url.StartsWith("http", StringComparison.CurrentCulture) && !url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            url = string.Format("/{0}", url);
                        }

                        //check relative path
                        if (!ViewModel.Url.StartsWith("http", StringComparison.CurrentCulture) && !ViewModel.Url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            ViewModel.Url = string.Format("/{0}", ViewModel.Url);
                        }

                        // fix for audio
                        string webroot = ViewModel.FileService.GetWebRoot();
                        // Audio gets an absolute path: a slashed url has the web root from the
                        // file service put in front of it. For example, "/a.mp3" becomes web root
                        // + "/a.mp3". Remote http urls are passed unchanged.
                        if (url.StartsWith("/", StringComparison.CurrentCulture))
                        {
                            url = string.Format("{0}{1}", webroot, url);
                        }

                        // InitControls receives the resolved url. The layout options are set again
                        // after initialising.
                        _androidaudioplayer = new AndroidAudioView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                        _androidaudioplayer.InitControls(url);
                        _androidaudioplayer.HorizontalOptions = LayoutOptions.FillAndExpand;
                        _androidaudioplayer.VerticalOptions = LayoutOptions.FillAndExpand;
                        _pagelayout.Children.Add(_androidaudioplayer, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height; }));
                    }
                    else
                    {
                        // Any other Android url, such as HTML pages or remote links, is shown in
                        // the web view.
                        loadwebview("", url);
                    }

                    
                }
                else
                {
                    // On other platforms MP4 and MP3 share one path. Local files play in
                    // VideoPlayer through a FileVideoSource, and http urls open in the web view.
                    if (url.ToLower().Contains(".mp4") || url.ToLower().Contains(".mp3"))
                    {
                        if(!url.StartsWith("http", StringComparison.CurrentCulture))
                        {
                            // Only this player gets Stop and Dispose in OnDisappearing.
                            _videoplayer = new VideoPlayer { Source = new FileVideoSource { File = url }, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                            _pagelayout.Children.Add(_videoplayer, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height; }));

                        }
                        else
                        {
                            loadwebview("", url);
                        }
                        
                    }
                    else
                    {
                        // Everything else on other platforms goes to the web view.
                        loadwebview("", url);
                    }
                }

                // add close button
                if (string.IsNullOrEmpty(ViewModel.HtmlString) || ViewModel.NodeId == -1 && string.IsNullOrEmpty(ViewModel.Url))
                {
                    // && binds tighter than ||, so the close button shows when HtmlString is
                    // empty, or when NodeId is -1 and Url is empty. Example: HtmlString "<p>x</p>"
                    // with NodeId 5 adds no close button.
                    FAB closebtn = new FAB();
                    closebtn.Source = "close.png";
                    closebtn.WidthRequest = 40;
                    closebtn.HeightRequest = 40;
                    closebtn.HorizontalOptions = LayoutOptions.Center;
                    closebtn.VerticalOptions = LayoutOptions.Center;
                    closebtn.BindingContext = ViewModel;
                    closebtn.Enable = true;
                    // Tapping runs the view model's CloseModalCommand.
                    closebtn.Command = ViewModel.CloseModalCommand;

                    // The 40×40 button sits 60 from the right edge and 30 from the top, for
                    // example x=315 on a layout 375 wide.
                    _pagelayout.Children.Add(closebtn, Constraint.RelativeToParent(parent => { return parent.Bounds.Width - 60; }), Constraint.RelativeToParent(parent => { return 30; }), Constraint.Constant(40), Constraint.Constant(40));
                }

                // if 404 then hide multibutton, otherwise show
                if (!_is404)
                {
                    // Runs the async button setup to completion before Content is assigned, so the
                    // buttons are already in the layout when the page first shows.
                    AsyncHelpers.RunSync(async () =>
                    {
                        await addMultiButtons();
                    });
                }

                // Assigned after all children are added, including on repeat calls that reuse the
                // same layout.
                Content = _pagelayout;


                // log analytics
                ViewModel.AnalyticsService.LogEvent(Device.RuntimePlatform.ToString() + " : NodeView", "Title", ViewModel.Title);
            }
        }

        /// <summary>
        /// Does nothing unless the Android MP3 branch created the audio view.
        /// </summary>
        public void closeAudio()
        {
            if(_androidaudioplayer != null)
            {
                _androidaudioplayer.closeAudio();
            }
        }


        bool isImage(string url)
        {
            bool isImage = false;
            if (url != null)
            {
                if (!url.StartsWith("http", StringComparison.CurrentCulture) && (url.ToLower().Contains(".png") || url.ToLower().Contains(".jpg") || url.ToLower().Contains(".jpeg")))
                {
                    isImage = true;
                }
            }

            return isImage;
        }



        /// <summary>
        /// Creates the web view from html if given, otherwise from url, otherwise shows the 404
        /// page. It then wires link handling and adds the view to the layout, so callers must have
        /// created _pagelayout first.
        /// </summary>
        public void loadwebview(string html, string url)
        {


            if (!string.IsNullOrEmpty(html))
            {
                _webview = new HybridWebView { ViewModel = ViewModel, Html = html, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            }
            else if (!string.IsNullOrEmpty(url))
            {
                //check relative path
                if (!url.StartsWith("http", StringComparison.CurrentCulture) && !url.StartsWith("/", StringComparison.CurrentCulture))
                {
                    // Gives relative urls a leading slash before the Uri is built.
                    url = string.Format("/{0}", url);
                }
                _webview = new HybridWebView { ViewModel = ViewModel, Uri = new Uri(url), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            }
            else
            {
                // 404
                _is404 = true;
                // Both html and url are empty, so this is treated as a 404.
                html = HtmlHelper.GetHtmlFromResource("midafen.content.404error.html");
                // Storing the 404 HTML in HtmlString changes the placement check below. Unless
                // NodeId is -1 with an empty Url, the view is then placed at y 0 with full height.
                ViewModel.HtmlString = html;
                _webview = new HybridWebView { ViewModel = ViewModel, Html = html, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            }



            // Each finished load re-injects the link script, because navigating replaces the page
            // and its scripts. If ViewModel.Url has a fragment, the page then scrolls to it:
            // "/a.html#sec2" scrolls to "sec2".
            _webview.LoadFinished += (sender, args) =>
            {

                _webview.InjectJavaScript(getJS());

                if (!string.IsNullOrEmpty(ViewModel.Url) && ViewModel.Url.Contains("#"))
                {
                    // Split('#')[1] is the text between the first and second '#'. The Contains
                    // check above guarantees there is at least one '#'.
                    string anchor = ViewModel.Url.Split('#')[1];
                    string js = getScrollToAnchorJS(anchor);
                    _webview.InjectJavaScript(js);
                }
            };

            // Receives the JSON object built by getJS, deserialises it into Message, and handles
            // it on the main thread. The branches are tried in order and only the first match
            // runs.
            _webview.RegisterCallback("dataCallback", t => Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                string data = t.ToString();
                Xamarin.Forms.DependencyService.Get<IFileService>().ConsoleWrite("data: " + data);
                Message newData = JsonConvert.DeserializeObject<Message>(data);

                if (newData.Data.href.StartsWith("file:///", StringComparison.CurrentCultureIgnoreCase))
                {
                    newData.Data.href = newData.Data.href.Remove(0, 7);
                }

                // contact form
                if (newData.Data.href.StartsWith("#INAPPCONTACTUS", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The special "#INAPPCONTACTUS" link opens the feedback popup instead of
                    // scrolling.
                    DoOpenFeedbackCommand();
                }

                // external links
                else if ( newData.Data.href.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
                {
                    // "http" also matches "https". External URLs are handed to whoever handles
                    // OpenExternalUrlEvent.
                    ViewModel.EventAggregator.GetEvent<OpenExternalUrlEvent>().Publish(newData.Data.href);
                }
                else if (
                newData.Data.href.StartsWith("mailto", StringComparison.CurrentCultureIgnoreCase)
                || newData.Data.href.StartsWith("tel", StringComparison.CurrentCultureIgnoreCase) )
                {
                    // mailto and tel links take the same external route. The test is a prefix, so
                    // any href beginning with "tel" matches.
                    ViewModel.EventAggregator.GetEvent<OpenExternalUrlEvent>().Publish(newData.Data.href);
                }

                // local media download
                else if (!newData.Data.href.StartsWith("http", StringComparison.CurrentCultureIgnoreCase) && newData.Data.href.Contains("."))
                {
                    if(newData.Data.href.StartsWith("media/", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // A "media/" prefix becomes "/media/" to match the slash-rooted paths the
                        // file store uses.
                        newData.Data.href = "/" + newData.Data.href;
                    }
                    // In a notification view the modal and popup are closed before navigating.
                    // Otherwise the link goes through CheckAndShowProtectedContent, which may ask
                    // for a toolkit passcode.
                    if (IsNotificationView)
                    {
                        // close modal
                        ViewModel.EventAggregator.GetEvent<CloseModalEvent>().Publish();
                        ViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Publish();

                        await ViewModel.NavigateUrl(newData.Data.href, newData.Data.title, -1);
                    }
                    else
                    {
                        await CheckAndShowProtectedContent(newData.Data.href, newData.Data.title, -1);
                    }
                }
                else if (newData.Data.nodeid == -1 && newData.Data.href.StartsWith("#", StringComparison.CurrentCultureIgnoreCase) && newData.Data.href != "#BACK" && newData.Data.href != "#POPTOROOT")
                {
                    // scroll to anchor
                    string anchor = newData.Data.href.Split('#')[1];
                    // Plain in-page anchors with node id -1, other than the two navigation
                    // keywords, scroll the current page: "#top" scrolls to the element with id
                    // "top".
                    string js = getScrollToAnchorJS(anchor);
                    _webview.InjectJavaScript(js);
                }
                // hyperlink fragment
                else if (newData.Data.nodeid > 0 && newData.Data.href.Contains("#"))
                {
                    // A link to a section of another node navigates to "#" plus its fragment with
                    // that node id. Example: href "page#intro" with node id 12 becomes "#intro"
                    // and 12.
                    await ViewModel.NavigateUrl("#" + newData.Data.href.Split('#')[1], newData.Data.title, newData.Data.nodeid);
                }
                else if (newData.Data.nodeid > 0 || (!string.IsNullOrEmpty(newData.Data.href) && !newData.Data.href.StartsWith("#", StringComparison.CurrentCultureIgnoreCase)))
                {
                    // Covers links with a positive node id, or any non-empty href not starting
                    // with '#'.
                    if (IsNotificationView)
                    {
                        // In the notification view this branch navigates first and closes the
                        // modal afterwards, the reverse of the local-file branch above.
                        await ViewModel.NavigateUrl(newData.Data.href, newData.Data.title, newData.Data.nodeid);
                        // close modal
                        ViewModel.EventAggregator.GetEvent<CloseModalEvent>().Publish();
                        ViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Publish();
                    }
                    else
                    {
                        // Outside notification views the link goes through the passcode check with
                        // its node id.
                        await CheckAndShowProtectedContent(newData.Data.href, newData.Data.title, newData.Data.nodeid);
                    }
                }
                else if (newData.Data.href.StartsWith("#", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Reached by '#' links not handled above, such as anchors whose node id is
                    // neither -1 nor positive. "#BACK" pops one page and "#POPTOROOT" returns to
                    // the root.
                    if (newData.Data.href == "#BACK")
                    {
                        await App.ToolkitNavigation.PopAsync();
                    }
                    else if (newData.Data.href == "#POPTOROOT")
                    {
                        await App.ToolkitNavigation.PopToRootAsync();
                    }
                    else
                    {
                        // scroll to anchor
                        string anchor = newData.Data.href.Split('#')[1];
                        string js = getScrollToAnchorJS(anchor);
                        // Any other anchor scrolls in place. An empty href with no positive node
                        // id matches no branch and is only logged.
                        _webview.InjectJavaScript(js);
                    }
                }
                ViewModel.FileService.ConsoleWrite("!!!!!!!!!!!!!!!!! dataCallback: " + data);

            }));

            
            // Uses the same condition as the close button. When it holds, the view sits below the
            // safe top inset. Otherwise, for inline HTML, it fills the layout from y 0.
            if (string.IsNullOrEmpty(ViewModel.HtmlString) || ViewModel.NodeId == -1 && string.IsNullOrEmpty(ViewModel.Url))
            {
                _pagelayout.BackgroundColor = Color.White;
                _pagelayout.Children.Add(_webview, Constraint.Constant(0), Constraint.Constant(App.IPhoneXSafeTop), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - App.IPhoneXSafeTop; }));
                ViewModel.FileService.ConsoleWrite("NodeView loadwebview");
            }
            else
            {
                _pagelayout.BackgroundColor = Color.White;
                _pagelayout.Children.Add(_webview, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent(parent => { return parent.Bounds.Width; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height; }));
                ViewModel.FileService.ConsoleWrite("NodeView loadwebview");
            }
        }


        /// <summary>
        /// Builds a self-invoking script that sets onclick on every link without the class
        /// "app-ignore". querySelectorAll runs once, so links added to the page later get no
        /// handler until the script is injected again.
        /// </summary>
        string getJS()
        {
            StringBuilder mainscript = new StringBuilder();
            mainscript.Append("(function() { ");

            if (Device.RuntimePlatform == Device.iOS)
            {
                mainscript.Append("var ios = true; ");
            }
            else
            {
                mainscript.Append("var ios = false; ");
            }

            // The 'a:not(.app-ignore)' selector lets content mark links that should keep their
            // normal browser behaviour.
            mainscript.Append("var els = document.querySelectorAll('a:not(.app-ignore)'); ");
            mainscript.Append("for(var i=0;i<els.length;i++){ ");
            mainscript.Append("els[i].onclick=function(){ ");
            mainscript.Append("console.log('clicked'); ");
            // Defaults are sent for missing attributes: empty strings, and node id -1 when the
            // link has no id attribute.
            mainscript.Append("var data = {title:'',nodeid:-1,href:'',target:''}; ");
            mainscript.Append("var title = (this).getAttribute('title')!=null?(this).getAttribute('title'):''; ");
            mainscript.Append("var target = (this).getAttribute('target')!=null?(this).getAttribute('target'):''; ");
            mainscript.Append("var href = (this).getAttribute('href')!=null?(this).getAttribute('href'):''; ");
            mainscript.Append("var nodeid = (this).getAttribute('data-id')!=null?(this).getAttribute('data-id'):''; ");
            mainscript.Append("if((this).getAttribute('data-nodeid')!=null){ ");
            // data-nodeid overrides data-id when both are present.
            mainscript.Append("nodeid = (this).getAttribute('data-nodeid'); ");
            mainscript.Append("} ");
            mainscript.Append("if(nodeid.length > 0){ ");
            // parseInt runs only for a non-empty value, so data.nodeid stays -1 when neither
            // attribute exists. "12" becomes 12.
            mainscript.Append("data.nodeid = parseInt(nodeid); ");
            mainscript.Append("} ");
            mainscript.Append("data.title=title; ");
            mainscript.Append("data.target=target; ");
            mainscript.Append("data.href=href; ");
            mainscript.Append("console.log('data',data); ");
            // Native passes the object to the callback registered as "dataCallback" in loadwebview
            // or RegisterDataCallBack.
            mainscript.Append("Native('dataCallback', data); ");
            // Returning false stops the web view following the link, so only the native handler
            // acts on the tap.
            mainscript.Append("return false; ");
            mainscript.Append("}");
            mainscript.Append("}");
            mainscript.Append("})();");

            return mainscript.ToString();
        }

        /// <summary>
        /// Serialising the anchor as JSON produces a quoted JavaScript string literal with quotes,
        /// backslashes and non-ASCII characters escaped. An anchor like a"b becomes "a\"b" and
        /// cannot break out of the script. If no element has that id, getElementById returns null
        /// and the page does not scroll.
        /// </summary>
        string getScrollToAnchorJS(string anchor)
        {
            string literal = JsonConvert.SerializeObject(anchor, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            return "document.getElementById(" + literal + ").scrollIntoView(true);";
        }

#region overrides

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Only logs. Content is not rebuilt when the binding context changes.
            ViewModel.FileService.ConsoleWrite("NodeView OnBindingContextChanged");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // isFirstLoad is set again when OnDisappearing removes the subscriptions, so each
            // showing subscribes once.
            if (ViewModel != null && isFirstLoad)
            {
                // Subscribes this page's handlers to the view model's event aggregator. Each one
                // is removed again in OnDisappearing.
                ViewModel.EventAggregator.GetEvent<PopModalEvent>().Subscribe(handlePopModalEvent);

                // ??= stores the lambda on the first showing and reuses that same instance
                // afterwards, so the matching Unsubscribe removes it.
                ViewModel.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Subscribe(_updateMultiButtonHandler ??= async () =>
                {
                    await handleUpdateMultiButtonEvent();
                });

                ViewModel.EventAggregator.GetEvent<CloseFeedbackFormEvent>().Subscribe(handleCloseFeedbackFormEvent);

                // Cleared so another OnAppearing before a disappearance does not subscribe twice.
                isFirstLoad = false;

            }
            // Relays OpenExternalUrlEvent from DataStoreApiController messages onto the Prism
            // event aggregator, only while this page is shown (OnDisappearing unsubscribes), so
            // one request opens the URL once.
            MessagingCenter.Subscribe<DataStoreApiController, string>(this, "OpenExternalUrlEvent", (sender, arg) =>
            {
                ViewModel.EventAggregator.GetEvent<OpenExternalUrlEvent>().Publish(arg);
            });
        }


        /// <summary>
        /// Mirrors OnAppearing, removing the MessagingCenter and aggregator subscriptions. It then
        /// releases the PDF and video views and sets their fields to null so loadview creates new
        /// ones on the next load.
        /// </summary>
        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<DataStoreApiController, string>(this, "OpenExternalUrlEvent");
            ViewModel.EventAggregator.GetEvent<PopModalEvent>().Unsubscribe(handlePopModalEvent);
            ViewModel.EventAggregator.GetEvent<CloseFeedbackFormEvent>().Unsubscribe(handleCloseFeedbackFormEvent);
            ViewModel.EventAggregator.GetEvent<UpdateMultiButtonEvent>().Unsubscribe(_updateMultiButtonHandler);
            // Reset so the next OnAppearing subscribes again.
            isFirstLoad = true;

            if (_pdfview != null)
            {
                _pdfview.Dispose();
                _pdfview = null;
            }

            if (_videoplayer != null)
            {
                // The file video player is stopped before it is disposed.
                _videoplayer.Stop();
                _videoplayer.Dispose();
                _videoplayer = null;
            }

            if (_androidvideoplayer != null)
            {
                _androidvideoplayer.Dispose();
                _androidvideoplayer = null;
            }

            // The base call comes after the cleanup.
            base.OnDisappearing();
        }
        #endregion
#region eventhandlers
        void handleBackClickedEvent()
        {
        }

        void handlePopModalEvent()
        {
        }

        /// <summary>
        /// Dismisses the current popup, such as the feedback form, when CloseFeedbackFormEvent
        /// fires. Does nothing if no popup has been created.
        /// </summary>
        void handleCloseFeedbackFormEvent()
        {
            if (_popupLayout != null)
            {
                _popupLayout.DismissPopup();
            }
        }

        /// <summary>
        /// Re-reads the stored note and pin state, then moves the note badge. Example with note
        /// text "abc": when the menu is open, notebtn shows the badge and menubtn does not; when it
        /// is closed, menubtn shows it and notebtn does not. An empty _notekey skips everything.
        /// </summary>
        async Task handleUpdateMultiButtonEvent()
        {
            if (ViewModel != null && !string.IsNullOrEmpty(_notekey))
            {
                // get notes
                IDataRepositoryService dataStore = Xamarin.Forms.DependencyService.Get<IDataRepositoryService>();
                Note _note = await dataStore.getNoteAsync(_notekey);

                // make sure 'pinned' is false when the page is not pinned
                bool pinexist = await dataStore.PinExist(ViewModel.NodeId, ViewModel.Url);
                // Unpinned drives pinbtn's Enable binding, so a pinned page disables the pin
                // button.
                ViewModel.Unpinned = !pinexist;
                ViewModel.NoteText = _note != null ? _note.value : "";

                if (_menuopen)
                {
                    // if notes available, show in notes otherwise reset it
                    if (notebtn != null)
                    {
                        // With the menu open, the badge goes on the note button itself.
                        notebtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) ? false : true;
                    }

                    // show menubtn
                    if (menubtn != null)
                    {
                        menubtn.HasInfo = false;
                    }
                }
                else
                {
                    // if notes available, show in notes otherwise reset it
                    if (notebtn != null)
                    {
                        notebtn.HasInfo = false;
                    }

                    // show menubtn
                    if (menubtn != null)
                    {
                        // _menuopen is false in this branch, so the badge depends only on whether
                        // note text exists.
                        menubtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) || _menuopen ? false : true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the four buttons at the same spot, 60 from the right and bottom, stacked on each
        /// other. DoToggleButtonMenuCommand later slides three of them upward. Nothing is added
        /// when HtmlString contains "HIDE_PINBUTTON" or HidePin is set.
        /// </summary>
        async Task addMultiButtons()
        {
            double _y = 60;
            double _x = 60;

            // get notes
            IDataRepositoryService dataStore = Xamarin.Forms.DependencyService.Get<IDataRepositoryService>();
            // The note is loaded first so the menu badge below reflects it.
            Note _note = await dataStore.getNoteAsync(_notekey);
            ViewModel.NoteText = _note != null ? _note.value : "";

            if (!ViewModel.HtmlString.Contains("HIDE_PINBUTTON") && !ViewModel.HidePin)
            {
                // make sure 'pinned' is false when the page is not pinned
                bool pinexist = await dataStore.PinExist(ViewModel.NodeId, ViewModel.Url);
                // A stored pin makes Unpinned false, which disables the pin button through the
                // binding set below.
                ViewModel.Unpinned = !pinexist;

                // Button instances are reused across calls. Their properties are set again each
                // time.
                if (pinbtn == null)
                {
                    pinbtn = new FAB();
                }
                pinbtn.Source = "pin.png";
                pinbtn.Foreground = "#91C4F2";
                pinbtn.WidthRequest = 40;
                pinbtn.HeightRequest = 40;
                pinbtn.HorizontalOptions = LayoutOptions.Center;
                pinbtn.VerticalOptions = LayoutOptions.Center;
                pinbtn.BindingContext = ViewModel;
                // Enable follows the view model's Unpinned property instead of being set once.
                pinbtn.SetBinding(FAB.EnableProperty, "Unpinned");
                pinbtn.Command = ViewModel.PinCommand;
                // The constraint lambdas capture _x and _y. A layout of 400×800 puts the button at
                // (340, 740).
                _pagelayout.Children.Add(pinbtn, Constraint.RelativeToParent(parent => { return parent.Bounds.Width - _x; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - _y; }), Constraint.Constant(40), Constraint.Constant(40));


                // notes
                if (notebtn == null)
                {
                    notebtn = new FAB();
                }
                notebtn.Source = "paperclip.png";
                notebtn.Foreground = "#D5BF86";
                notebtn.WidthRequest = 40;
                notebtn.HeightRequest = 40;
                notebtn.HorizontalOptions = LayoutOptions.Center;
                notebtn.VerticalOptions = LayoutOptions.Center;
                notebtn.Enable = true;
                notebtn.HasInfo = false;
                notebtn.BindingContext = ViewModel;
                // Wraps the async note popup in a DelegateCommand.
                notebtn.Command = new Prism.Commands.DelegateCommand(async () =>
                {
                    await DoOpenNoteCommand();
                });
                _pagelayout.Children.Add(notebtn, Constraint.RelativeToParent(parent => { return parent.Bounds.Width - _x; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - _y; }), Constraint.Constant(40), Constraint.Constant(40));

                // feedback
                if (feedbackbtn == null)
                {
                    feedbackbtn = new FAB();
                }
                feedbackbtn.Source = "feedback.png";
                feedbackbtn.Foreground = "#EB8258";
                feedbackbtn.WidthRequest = 40;
                feedbackbtn.HeightRequest = 40;
                feedbackbtn.HorizontalOptions = LayoutOptions.Center;
                feedbackbtn.VerticalOptions = LayoutOptions.Center;
                feedbackbtn.Enable = true;
                feedbackbtn.BindingContext = ViewModel;
                // Opens the same feedback popup as an "#INAPPCONTACTUS" link.
                feedbackbtn.Command = new Prism.Commands.DelegateCommand(DoOpenFeedbackCommand);
                _pagelayout.Children.Add(feedbackbtn, Constraint.RelativeToParent(parent => { return parent.Bounds.Width - _x; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - _y; }), Constraint.Constant(40), Constraint.Constant(40));

                // menu
                if (menubtn == null)
                {
                    menubtn = new FAB();
                }
                menubtn.Source = "eclipse.png";
                // The menu button shows the badge only when a note exists and the menu is closed.
                menubtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) || _menuopen ? false : true;
                menubtn.WidthRequest = 40;
                menubtn.HeightRequest = 40;
                menubtn.Foreground = "#56A3A1";
                menubtn.HorizontalOptions = LayoutOptions.Center;
                menubtn.VerticalOptions = LayoutOptions.Center;
                menubtn.BindingContext = ViewModel;
                menubtn.Command = new Prism.Commands.DelegateCommand(async () =>
                {
                    await DoToggleButtonMenuCommand();
                });
                menubtn.Enable = true;
                // Added last, so it is drawn on top of the stacked buttons and receives taps while
                // the menu is closed.
                _pagelayout.Children.Add(menubtn, Constraint.RelativeToParent(parent => { return parent.Bounds.Width - _x; }), Constraint.RelativeToParent(parent => { return parent.Bounds.Height - _y; }), Constraint.Constant(40), Constraint.Constant(40));
            }
        }
#endregion
#region command

        /// <summary>
        /// Toggles the fanned button menu. When a notification page has no title but has a positive
        /// NodeId, the title is first filled from the stored node. The buttons must already exist
        /// from addMultiButtons.
        /// </summary>
        async Task DoToggleButtonMenuCommand()
        {
            // for notification title is not set, set it here
            if (ViewModel != null && string.IsNullOrEmpty(ViewModel.Title) && ViewModel.NodeId > 0)
            {
                IDataRepositoryService dataStore = Xamarin.Forms.DependencyService.Get<IDataRepositoryService>();
                Node n = await dataStore.getNodeAsync("", ViewModel.NodeId);
                if (n != null && !string.IsNullOrEmpty(n.title))
                {
                    ViewModel.Title = n.title;
                }
            }

            // _menuopen flips before the animation starts, so a second tap during an animation
            // reverses direction.
            if (_menuopen)
            {
                _menuopen = false;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Closing returns all three buttons to their resting spot over 200 ms at
                    // linear speed.
                    await Task.WhenAll(
                    notebtn.TranslateTo(0, 0, 200, Easing.Linear),
                    pinbtn.TranslateTo(0, 0, 200, Easing.Linear),
                    feedbackbtn.TranslateTo(0, 0, 200, Easing.Linear)
                    );

                    notebtn.HasInfo = false;
                    // _menuopen is false here, so the menu badge shows exactly when a note exists.
                    menubtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) || _menuopen ? false : true;
                }); //END Device.BeginInvokeOnMainThread
            }
            else
            {
                _menuopen = true;
                // show menu
                // slide it up
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Opening fans the buttons upward 50 apart with spring easing: pin to -50 over
                    // 200 ms, note to -100 over 250 ms, feedback to -150 over 300 ms. Each lands
                    // above the menu button.
                    await Task.WhenAll(
                    notebtn.TranslateTo(0, -100, 250, Easing.SpringOut),
                    pinbtn.TranslateTo(0, -50, 200, Easing.SpringOut),
                    feedbackbtn.TranslateTo(0, -150, 300, Easing.SpringOut)
                    );

                    // With the menu open, the note badge moves from the menu button to the note
                    // button.
                    notebtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) ? false : true;
                    menubtn.HasInfo = false;

                }); //END Device.BeginInvokeOnMainThread

            }
        }


        /// <summary>
        /// Builds the notes popup: a header with a close button, a validation message, an editor
        /// bound to NoteText, and Delete and Save buttons. The note key is recomputed first so it
        /// follows the current NodeId and Url.
        /// </summary>
        async Task DoOpenNoteCommand()
        {
            _notekey = ViewModel.NodeId > 0 ? ViewModel.NodeId.ToString() : ViewModel.Url;

            IDataRepositoryService dataStore = DependencyService.Get<IDataRepositoryService>();
            Note _note = await dataStore.getNoteAsync(_notekey);

            // A new PopupLayout is created on every call, and the popup is shown in
            // App.PopupContainer.
            _popupLayout = new PopupLayout(App.PopupContainer);
            _popupLayout.BackgroundColor = Color.White;
            if (_popupLayout.IsPopupActive)
            {
                _popupLayout.DismissPopup();
            }
            else
            {

                StackLayout _popupcontainer = new StackLayout
                {
                    Padding = new Thickness(8, 60, 8, 8),
                    BackgroundColor = Color.Transparent,
                };

                StackLayout _notesview = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.LightGray
                };

                StackLayout _notesheaderview = new StackLayout
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    BackgroundColor = App.MainColor,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal
                };

                StackLayout _notemsgview = new StackLayout
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    BindingContext = ViewModel
                };
                // The "Please enter notes" message shows only while NoteNotValid is true. Save
                // sets it on invalid input, and it is cleared each time the popup opens.
                _notemsgview.SetBinding(StackLayout.IsVisibleProperty, "NoteNotValid");
                Label _messagelabel = new Label
                {
                    TextColor = Color.Red,
                    Text = "Please enter notes",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };
                _notemsgview.Children.Add(_messagelabel);

                StackLayout _notescontentview = new StackLayout
                {
                    Padding = new Thickness(5, 5, 5, 0),
                    BackgroundColor = Color.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };


                WrappedTruncatedLabel _notesheader = new WrappedTruncatedLabel
                {
                    Text = "Notes",
                    FontSize = 20,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                _notesheaderview.Children.Add(_notesheader);

                Controls.ImageButton _notecancelbtn = new Controls.ImageButton { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.CenterAndExpand, Foreground = Color.White, WidthRequest = 35, HeightRequest = 35, Source = "close.png" };
                _notecancelbtn.ClickedEvent += (object sender, EventArgs<object> e) =>
                {
                    _popupLayout.DismissPopup();
                };
                _notesheaderview.Children.Add(_notecancelbtn);


                PlaceholderEditor _noteentry = new PlaceholderEditor
                {
                    Placeholder = "Enter notes",
                    BackgroundColor = Color.White,
                    TextColor = Color.Black,
                    HeightRequest = 200,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BindingContext = ViewModel
                };
                

                Button _saveNotebtn = new Button
                {
                    Text = "  SAVE  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    CornerRadius = 0,
                    HorizontalOptions = LayoutOptions.End
                };

                _saveNotebtn.Clicked += async (object sender, EventArgs e) =>
                {
                    // Saves only non-empty text that differs from the placeholder "Enter notes".
                    // Otherwise the validation message is shown.
                    if (!string.IsNullOrEmpty(ViewModel.NoteText) && ViewModel.NoteText != _noteentry.Placeholder)
                    {
                        // Before saving, title and url are refreshed from the stored node, so the
                        // note carries the node's own title and URL.
                        Node node = await dataStore.getNodeAsync(ViewModel.Url, ViewModel.NodeId);
                        if (node != null && !string.IsNullOrEmpty(node.title))
                        {
                            ViewModel.Title = node.title;
                            ViewModel.Url = node.url;
                        }

                        // The key is recomputed after Url may have changed above.
                        _notekey = ViewModel.NodeId > 0 ? ViewModel.NodeId.ToString() : ViewModel.Url;

                        await dataStore.addNoteAsync(_notekey, ViewModel.NoteText, ViewModel.Title, ViewModel.Url);

                        // Announces the note change through UpdatePinEvent with IsInsert set, for
                        // listeners such as a pin or note list.
                        ViewModel.EventAggregator.GetEvent<UpdatePinEvent>().Publish(new UpdatePin() { Title = ViewModel.Title, Url = ViewModel.Url, NodeId = ViewModel.NodeId, IsInsert = true });

                        // After a save the menu is treated as open: the badge goes on the note
                        // button and is cleared from the menu button.
                        notebtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) ? false : true;
                        menubtn.HasInfo = false;

                        _popupLayout.DismissPopup();
                    }
                    else
                    {
                        ViewModel.NoteNotValid = true;
                    }
                };

                Button _deleteNotebtn = new Button
                {
                    Text = "  DELETE  ",
                    BackgroundColor = App.FABColor,
                    TextColor = Color.White,
                    CornerRadius = 0,
                    HorizontalOptions = LayoutOptions.End,
                    BindingContext = ViewModel
                };

                _deleteNotebtn.Clicked += async (object sender, EventArgs e) =>
                {
                    // Deletes by the recomputed key, publishes the same UpdatePinEvent, then
                    // clears NoteText so both badges go off.
                    _notekey = ViewModel.NodeId > 0 ? ViewModel.NodeId.ToString() : ViewModel.Url;
                    await dataStore.deleteNoteAsync(_notekey);

                    ViewModel.EventAggregator.GetEvent<UpdatePinEvent>().Publish(new UpdatePin() { Title = ViewModel.Title, Url = ViewModel.Url, NodeId = ViewModel.NodeId, IsInsert = true });

                    ViewModel.NoteText = "";
                    notebtn.HasInfo = string.IsNullOrEmpty(ViewModel.NoteText) ? false : true;
                    menubtn.HasInfo = false;
                    _popupLayout.DismissPopup();
                };


                if (_note != null)
                {
                    // The stored note is copied into NoteText before the binding is set, so the
                    // editor opens showing it.
                    ViewModel.NoteText = _note.value;
                }
                // Delete is shown only when there is real note text, meaning non-empty and not the
                // placeholder.
                _deleteNotebtn.IsVisible = string.IsNullOrEmpty(ViewModel.NoteText) || ViewModel.NoteText == _noteentry.Placeholder ? false : true;

                _noteentry.InputTransparent = false;
                // Binds the editor's Text to NoteText, which is the value the save and delete
                // handlers read.
                _noteentry.SetBinding(PlaceholderEditor.TextProperty, "NoteText");
                _notescontentview.Children.Add(_noteentry);


                // footer
                StackLayout _footerview = new StackLayout
                {
                    Padding = new Thickness(5, 0, 5, 5),
                    BackgroundColor = Color.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal
                };

                // An empty, horizontally expanding filler that pushes Delete and Save to the right
                // end of the footer.
                StackLayout _footerbgview = new StackLayout
                {
                    BackgroundColor = Color.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal,
                };

                _footerview.Children.Add(_footerbgview);
                _footerview.Children.Add(_deleteNotebtn);
                _footerview.Children.Add(_saveNotebtn);

                _notesview.Children.Add(_notesheaderview);
                _notesview.Children.Add(_notemsgview);
                _notesview.Children.Add(_notescontentview);
                _notesview.Children.Add(_footerview);

                _popupcontainer.Children.Add(_notesview);
                _popupLayout.ShowPopup(_popupcontainer, true);
                // Clears any earlier validation message each time the popup opens.
                ViewModel.NoteNotValid = false;
            }
        }

        
        /// <summary>
        /// Opens the feedback form in a popup. A FeedbackViewModel is created from the page's node
        /// id, URL, title and placeholder texts. The named controls inside FeedbackView are then
        /// styled and wired by looking them up by name.
        /// </summary>
        void DoOpenFeedbackCommand()
        {
            _popupLayout = new PopupLayout(App.PopupContainer);
            _popupLayout.BackgroundColor = Color.White;
            if (_popupLayout.IsPopupActive)
            {
                _popupLayout.DismissPopup();
            }
            else
            {
                // The feedback view gets its own view model, so its fields do not touch the page's
                // NodePageViewModel.
                FeedbackViewModel feedbackviewmodel = new FeedbackViewModel
                {
                    NodeId = ViewModel.NodeId,
                    Url = ViewModel.Url,
                    Title = ViewModel.Title,
                    NamePlaceholderText = "Your name",
                    EmailPlaceholderText = "Your email",
                    CommentPlaceholderText = "Your comment"
                };

                // The container is semi-transparent at opacity 0.8.
                StackLayout _popupcontainer = new StackLayout
                {
                    Padding = new Thickness(8, 60, 8, 8),
                    BackgroundColor = Color.Transparent,
                    Opacity = 0.8
                };


                // added feedbackview to prevent click through
                FeedbackView _feedbackview = new FeedbackView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    BindingContext = feedbackviewmodel
                };

                // FindByName fetches named controls from the view's namescope. These names must
                // match the names declared in FeedbackView.
                _feedbackcancelbtn = _feedbackview.FindByName<Controls.ImageButton>("_feedbackcancelbtn");
                _feedbacknameentry = _feedbackview.FindByName<Entry>("_feedbacknameentry");
                StackLayout _headerlayout = _feedbackview.FindByName<StackLayout>("_feedbackheaderlayout");
                _headerlayout.BackgroundColor = App.MainColor;

                // Both the header cancel button and the close button only dismiss the popup.
                _feedbackcancelbtn.ClickedEvent += (object sender, EventArgs<object> e) =>
                {
                    _popupLayout.DismissPopup();
                };

                Button closebtn = _feedbackview.FindByName<Button>("_feedbackclosebtn");
                closebtn.BackgroundColor = App.FABColor;
                closebtn.TextColor = Color.White;

                closebtn.Clicked += (object sender, EventArgs e) =>
                {
                    _popupLayout.DismissPopup();
                };

                // The send button is only restyled here.
                Button sendbtn = _feedbackview.FindByName<Button>("_feedbacksendbtn");
                sendbtn.BackgroundColor = App.FABColor;
                sendbtn.TextColor = Color.White;

                _popupcontainer.Children.Add(_feedbackview);
                _popupLayout.ShowPopup(_popupcontainer, true);

                // Focus goes to the name field once the popup is showing.
                _feedbacknameentry.Focus();
            }
        }

        

        /// <summary>
        /// Dismisses whatever popup _popupLayout currently holds.
        /// </summary>
        void DoClosePopupCommand()
        {
            _popupLayout.DismissPopup();
        }
#endregion

        void RegisterDataCallBack()
        {
            _webview.LoadFinished += (sender, args) =>
            {

                _webview.InjectJavaScript(getJS());

                if (!string.IsNullOrEmpty(ViewModel.Url) && ViewModel.Url.Contains("#"))
                {
                    string anchor = ViewModel.Url.Split('#')[1];
                    string js = getScrollToAnchorJS(anchor);
                    _webview.InjectJavaScript(js);
                }
            };

            _webview.RegisterCallback("dataCallback", t => Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                string data = t.ToString();
                Xamarin.Forms.DependencyService.Get<IFileService>().ConsoleWrite("data: " + data);
                // The payload is the object built by getJS.
                Message newData = JsonConvert.DeserializeObject<Message>(data);

                // contact form
                if (newData.Data.href.StartsWith("#INAPPCONTACTUS", StringComparison.CurrentCultureIgnoreCase))
                {
                    DoOpenFeedbackCommand();
                }
                // external links
                else if (newData.Data.href.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
                {
                    ViewModel.EventAggregator.GetEvent<OpenExternalUrlEvent>().Publish(newData.Data.href);
                }
                else if (
                newData.Data.href.StartsWith("mailto", StringComparison.CurrentCultureIgnoreCase)
                || newData.Data.href.StartsWith("tel", StringComparison.CurrentCultureIgnoreCase))
                {
                    ViewModel.EventAggregator.GetEvent<OpenExternalUrlEvent>().Publish(newData.Data.href);
                }


                // local media download
                else if (!newData.Data.href.StartsWith("http", StringComparison.CurrentCultureIgnoreCase) && newData.Data.href.Contains("."))
                {
                    // "media/" gets a leading slash so it matches slash-rooted store paths.
                    if(newData.Data.href.StartsWith("media/", StringComparison.CurrentCultureIgnoreCase))
                    {
                        newData.Data.href = "/" + newData.Data.href;
                    }
                    // In a notification view the modal and popup are closed first. Navigation then
                    // happens whether or not this is a notification view.
                    if (IsNotificationView)
                    {
                        // close modal
                        ViewModel.EventAggregator.GetEvent<CloseModalEvent>().Publish();
                        ViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Publish();
                    }
                    await ViewModel.NavigateUrl(newData.Data.href, newData.Data.title, -1);

                }
                else if (newData.Data.nodeid == -1 && newData.Data.href.StartsWith("#", StringComparison.CurrentCultureIgnoreCase) && newData.Data.href != "#BACK" && newData.Data.href != "#POPTOROOT")
                {
                    // scroll to anchor
                    string anchor = newData.Data.href.Split('#')[1];
                    string js = getScrollToAnchorJS(anchor);
                    _webview.InjectJavaScript(js);
                }
                // hyperlink fragment
                else if (newData.Data.nodeid > 0 && newData.Data.href.Contains("#"))
                {
                    // A link to a section of another node navigates to "#" plus its fragment with
                    // that node id.
                    await ViewModel.NavigateUrl("#" + newData.Data.href.Split('#')[1], newData.Data.title, newData.Data.nodeid);
                }
                else if (newData.Data.nodeid > 0 || (!string.IsNullOrEmpty(newData.Data.href) && !newData.Data.href.StartsWith("#", StringComparison.CurrentCultureIgnoreCase)))
                {
                    if (IsNotificationView)
                    {
                        await ViewModel.NavigateUrl(newData.Data.href, newData.Data.title, newData.Data.nodeid);
                        // close modal
                        ViewModel.EventAggregator.GetEvent<CloseModalEvent>().Publish();
                        ViewModel.EventAggregator.GetEvent<ClosePopupEvent>().Publish();
                    }
                    else
                    {
                        // Non-notification links navigate directly with their node id.
                        await ViewModel.NavigateUrl(newData.Data.href, newData.Data.title, newData.Data.nodeid);
                    }
                }
                else if (newData.Data.href.StartsWith("#", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (newData.Data.href == "#BACK")
                    {
                        // "#BACK" pops one page and "#POPTOROOT" returns to the root of the app's
                        // navigation stack.
                        await App.ToolkitNavigation.PopAsync();
                    }
                    else if (newData.Data.href == "#POPTOROOT")
                    {
                        await App.ToolkitNavigation.PopToRootAsync();
                    }
                    else
                    {
                        // scroll to anchor
                        string anchor = newData.Data.href.Split('#')[1];
                        string js = getScrollToAnchorJS(anchor);
                        _webview.InjectJavaScript(js);
                    }
                }
                ViewModel.FileService.ConsoleWrite("!!!!!!!!!!!!!!!!! dataCallback: " + data);

            }));
        }

        /// <summary>
        /// Opens a link, asking for a passcode first when it belongs to a locked toolkit that is
        /// not installed. If no node matches the URL, it navigates straight away. Slash-rooted URLs
        /// navigate in the app after the lock check; other URLs are handed to the system launcher.
        /// The nodeId argument is not read.
        /// </summary>
        public async Task CheckAndShowProtectedContent(string url, string title, int nodeId = 0)
        {
            IDataRepositoryService _repo = DependencyService.Get<IDataRepositoryService>();

            // The node is looked up by URL alone, with id 0.
            Node node = await _repo.getNodeAsync(url, 0);

            if(node == null)
            {
                await ViewModel.NavigateUrl(url, "", -1);
                return;
            }

            // The toolkit id is the first comma-separated entry of the node's path: "17,230,231"
            // gives 17. If that entry is not an integer, TryParse leaves the id at 0.
            int.TryParse(node.path.Split(',').First(), out int toolkitId);

            #region nodeid
            if (url.StartsWith("/"))
            {
                IDataRepositoryService dataStore = DependencyService.Get<IDataRepositoryService>();

                // check if the parent toolkit is a protected toolkit
                // if toolkit locked and not downloaded then ask key
                IEnumerable<string> IstalledToolkitIds = await dataStore.GetInstalledToolkitIds();
                // Installed toolkit ids are strings, so the parsed id is converted back to text
                // for the comparison.
                if (!IstalledToolkitIds.Contains(toolkitId.ToString()))
                {
                    Models.Toolkit kit = await dataStore.GetToolkit(toolkitId);
                    bool IsLocked = false;
                    // A toolkit with an empty key is never treated as locked, so IsLockedAsync is
                    // asked only about keyed toolkits.
                    if (!string.IsNullOrEmpty(kit.key))
                    {
                        IsLocked = await dataStore.IsLockedAsync(kit.nodeid);
                    }
                    if (IsLocked)
                    {
                        // show key popup
                        ShowAccessKeyPopup(url, kit.title, kit.nodeid);

                    }
                    else
                    {
                        await ViewModel.NavigateUrl(url, "", -1);
                    }
                }
                else
                {
                    // Installed toolkits open without a passcode.
                    await ViewModel.NavigateUrl(url, "", -1);
                }
            }
            else
            {
                // Non-slash URLs, such as external links, are opened by the system launcher.
                await Xamarin.Essentials.Launcher.OpenAsync(url);
            }
            #endregion nodeid
        }

        /// <summary>
        /// Shows the access key popup. Should only be called from a node page.
        /// </summary>
        /// <param name="url">Url.</param>
        /// <param name="title">Title.</param>
        /// <param name="toolkitId">Toolkit identifier.</param>
        public void ShowAccessKeyPopup(string url, string title, int toolkitId = 0)
        {
            // Builds the passcode popup. Any exception while building it is logged and not
            // rethrown, so a failure leaves no popup open.
            try
            {
                _popupLayout = new PopupLayout(App.PopupContainer);
                if (_popupLayout.IsPopupActive)
                {
                    _popupLayout.DismissPopup();
                }
                else
                {
                    // The popup is sized at 70% of screen width and 50% of screen height.
                    double _width = App.ScreenWidth * 0.7;
                    double _height = App.ScreenHeight * 0.5;

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        // On Android the screen size is divided by density first, and 45% of
                        // height is used. Example: 1080 px at density 3 gives 360 × 0.7 = 252
                        // wide.
                        _width = (App.ScreenWidth / App.ScreenDensity) * 0.7;
                        _height = (App.ScreenHeight / App.ScreenDensity) * 0.45;
                    }

                    StackLayout l_popupcontainer = new StackLayout
                    {
                        BackgroundColor = Color.White,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        WidthRequest = _width,
                        HeightRequest = _height
                    };

                    AccessKeyView keyview = new AccessKeyView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        BindingContext= new ToolkitDownloadCellModel { Id = toolkitId, Title = title}
                    };

                    StackLayout l_header = keyview.FindByName<StackLayout>("header");
                    l_header.BackgroundColor = App.MainColor;

                    Label l_message = keyview.FindByName<Label>("bodytext");
                    // The title is quoted inside a fixed sentence that becomes the popup's body
                    // text.
                    l_message.Text = string.Format("'{0}' is protected by a passcode. You will only have to enter this once.", title);
                    l_message.LineBreakMode = LineBreakMode.WordWrap;
                    l_message.WidthRequest = _width;
                    l_message.TextColor = Color.Black;

                    // Messages longer than 250 characters add 50 to the requested height so the
                    // wrapped text fits. Only a long title can push the message that far.
                    if(l_message.Text.ToCharArray().Length > 250)
                    {
                        l_popupcontainer.HeightRequest += 50;
                    }

                    Button cancelbutton = keyview.FindByName<Button>("leftbutton");
                    cancelbutton.BackgroundColor = App.FABColor;
                    cancelbutton.HeightRequest = 30;

                    Button confirmbutton = keyview.FindByName<Button>("rightbutton");
                    confirmbutton.BackgroundColor = App.FABColor;
                    confirmbutton.HeightRequest = 30;

                    // The entry gets focus so the user can type the passcode at once.
                    Entry _keyentry = keyview.FindByName<Entry>("accesskeyentry");
                    _keyentry.TextColor = Color.Black;
                    _keyentry.Focus();

                    // Pressing return in the entry runs the same check as the confirm button.
                    _keyentry.Completed += async (sender, e) =>
                    {
                        string key = keyview.FindByName<Entry>("accesskeyentry").Text;

                        // An empty key is ignored. A valid key closes the popup and navigates to
                        // the URL. An invalid one shows "Invalid key!" in the view's message
                        // label.
                        if (!string.IsNullOrEmpty(key))
                        {
                            // The key is checked against the toolkit id passed in, which
                            // CheckAndShowProtectedContent sets to the toolkit's node id.
                            bool validkey = await this.ViewModel.DataRepositoryService.CheckAccessKeyAsync(key, toolkitId);
                            if (validkey)
                            {
                               _popupLayout.DismissPopup();
                               await ViewModel.NavigateUrl(url, "", -1);
                            }
                            else
                            {
                                keyview.FindByName<Label>("message").Text = "Invalid key!";
                            }
                        }
                    };

                    // Cancel only dismisses the popup, so no navigation happens.
                    cancelbutton.Clicked += (object sender, EventArgs e) =>
                    {
                        _popupLayout.DismissPopup();
                    };

                    // Reads the entry by name again instead of using _keyentry, then applies the
                    // same valid and invalid handling as the Completed handler.
                    confirmbutton.Clicked += async (object sender, EventArgs e) =>
                    {
                        string key = keyview.FindByName<Entry>("accesskeyentry").Text;

                        if (!string.IsNullOrEmpty(key))
                        {
                            bool validkey = await this.ViewModel.DataRepositoryService.CheckAccessKeyAsync(key, toolkitId);
                            if (validkey)
                            {
                                _popupLayout.DismissPopup();
                                await ViewModel.NavigateUrl(url, "", -1);
                            }
                            else
                            {
                                keyview.FindByName<Label>("message").Text = "Invalid key!";
                            }
                        }
                    };


                    // add layout to popup container layout
                    l_popupcontainer.Children.Add(keyview);
                    // Shows the popup built above in App.PopupContainer.
                    _popupLayout.ShowPopup(l_popupcontainer, false);
                }
            }
            catch(Exception e)
            {
                // The exception message is logged through the file service.
                ViewModel.FileService.ConsoleWrite(string.Format("showAccessKeyPopup ex: {0}", e.Message));
            }
        }
    }
}
