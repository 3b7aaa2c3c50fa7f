/*
 * Backs a page that shows one node's HTML. NavigateUrl resolves a tapped link through
 * IDataRepositoryService. A local node gets a new NodeView with its own view model, pushed onto
 * App.ToolkitNavigation. Any other target is sent as a modal view model through
 * DisplayNodeModalEvent, and a positive node id that cannot be found gets a 404 page. The pin
 * command adds or removes a stored pin and publishes UpdatePinEvent, which makes MainPageViewModel
 * reload its menu. NoteText is validated as it changes.
 */
using System;
using Xamarin.Forms;
using Prism.Events;

using System.Threading.Tasks;
using System.Linq;

using Prism.Commands;
using Prism.Navigation;

using midafen.Models;
#region Events
using midafen.Events;
#endregion

namespace midafen.ViewModels
{
    public class NodePageViewModel : ViewModelBase
    {
        #region Public properties
        public DelegateCommand NextCommand { get; set; }
        public DelegateCommand PinCommand { get; set; }
        public DelegateCommand CloseModalCommand { get; set; }

        #region commands

        /// <summary>
        /// The command to toggle the menu
        /// </summary>
        public DelegateCommand MenuToggleCommand { get; private set; }

        /// <summary>
        /// The command to show search
        /// </summary>
        public DelegateCommand ShowSearchCommand { get; private set; }
        #endregion

        #region  Private properties
        private string _notetext = "";
        public string BaseUrl { get; set; }
        public string Url { get; set; }
        public int NodeId { get; set; }
        public string HtmlString { get; set; }
        /// <summary>
        /// Read-only from outside; it is assigned only within this class.
        /// </summary>
        public NotifyTaskCompletion<string> HtmlContent { get; private set; }
        public HtmlWebViewSource WebViewSource { get; set; }

        private bool _hidetoolbaritems = false;
        public bool HideToolbarItems
        {
            get => _hidetoolbaritems;
            set => SetProperty(ref _hidetoolbaritems, value);
        }

        private bool _hidepin = false;
        public bool HidePin
        {
            get => _hidepin;
            set => SetProperty(ref _hidepin, value);
        }

        private bool _unpinned = false;

        public bool Unpinned
        {
            get => _unpinned;
            set => SetProperty(ref _unpinned, value);
        }


        private bool _notenotvalid;
        public bool NoteNotValid
        {
            get => _notenotvalid;
            set
            {
                SetProperty(ref _notenotvalid, value);
                // SetProperty already raises on a change; this call raises again unconditionally.
                RaisePropertyChanged(nameof(NoteNotValid));
            }
        }

        #endregion

        #region Public properties
        public string NoteText
        {
            get => _notetext;
            set
            {
                SetProperty(ref _notetext, value);
                // The text "Notes" counts as empty, so an unedited note box is invalid. For
                // example, "Notes" or "" sets NoteNotValid, while "call back" clears it.
                if (string.IsNullOrEmpty(_notetext) || _notetext == "Notes")
                {
                    NoteNotValid = true;
                }
                else
                {
                    NoteNotValid = false;
                }
                RaisePropertyChanged("NoteNotValid");
            }
        }
        #endregion

        #endregion

        #region Constructor
        public NodePageViewModel(INavigationService navigationService, IEventAggregator ea)
        {
            Init(navigationService, ea);

            PinCommand = new DelegateCommand(DoPinCommand);
            CloseModalCommand = new DelegateCommand(DoCloseModalCommand);

            MenuToggleCommand = new DelegateCommand(CallToggle, CanToggle);
            ShowSearchCommand = new DelegateCommand(ShowSearch, CanShowSearch);

            // Captured once at construction from FileService.GetWebRoot.
            BaseUrl = FileService.GetWebRoot();

        }

        private void DoCloseModalCommand()
        {
            App.mainPage.ClosePopup();
        }

        private void DoNextCommand()
        {
            // Navigates to "NodePage" with no parameters and no animation, without waiting for
            // completion.
            NavigationService.NavigateAsync("NodePage", null, false);
        }

        #endregion

        #region Command methods

        /// <summary>
        /// handles clicked events in webview, navigates to url in app if node exists, loads node in modal webview if not
        /// </summary>
        /// <param name="url">Url to navigate to</param>
        /// <param name="title">Title of the url</param>
        /// <param name="nodeid">Nodeid of the url, -1 if url is from external source</param>
        public async Task NavigateUrl(string url, string title = "", int nodeid = -1)
        {
            // The lookup uses both url and nodeid, so either one can identify a stored node; -1
            // marks a link from outside the content.
            bool pinExists = false;
            Node node = await DependencyService.Get<IDataRepositoryService>().getNodeAsync(url, nodeid);

            if (node != null)
            {

                // The stored node's title overrides the caller's title for pages that are found.
                title = node.title;
                pinExists = await DependencyService.Get<IDataRepositoryService>().PinExist(node.nodeid, node.url);
                NodePageViewModel nodeViewModel = new NodePageViewModel(NavigationService, EventAggregator);
                nodeViewModel.Unpinned = !pinExists;
                nodeViewModel.Title = title;
                nodeViewModel.NodeId = node.nodeid;
                // An empty url leaves nodeViewModel.Url unset.
                if (!string.IsNullOrEmpty(url))
                {
                    nodeViewModel.Url = url;
                }
                if (!string.IsNullOrEmpty(node.html))
                {
                    nodeViewModel.HtmlString = node.html;
                }
                else
                {
                    // When the node record carries no inline HTML, it is fetched by node id with
                    // the type "Node".
                    nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", node.nodeid, "Node");
                }
                var view = new NodeView();
                view.ShowHomeButton = true;
                view.ShowAlertButton = true;
                view.ShowSearchButton = true;
                view.ShowHamburgerButton = true;
                // The view model is fully populated and bound before loadview runs and the view is
                // pushed.
                view.BindingContext = nodeViewModel;

                view.loadview();

                await App.ToolkitNavigation.PushAsync(view);
            }
            else
            {
                // Reached only when no node was found. A positive id means the content should
                // exist locally, so the modal shows the bundled 404 page instead of the url.
                if (nodeid > 0 && node == null)
                {
                    var modalViewModel = new NodePageViewModel(NavigationService, EventAggregator);
                    modalViewModel.Title = title;
                    modalViewModel.NodeId = -1;
                    modalViewModel.Url = "";

                    modalViewModel.HtmlString = HtmlHelper.GetHtmlFromResource("midafen.content.404error.html");
                    EventAggregator.GetEvent<DisplayNodeModalEvent>().Publish(modalViewModel);
                }
                else
                {

                    // Pin state for outside links is keyed by url, with node id -1.
                    pinExists = await DependencyService.Get<IDataRepositoryService>().PinExist(-1, url);
                    NodePageViewModel modalViewModel = new NodePageViewModel(NavigationService, EventAggregator);
                    modalViewModel.Unpinned = !pinExists;

                    modalViewModel.Url = url;
                    modalViewModel.Title = title;
                    if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(url))
                    {
                        // Falls back to the last path segment. For example,
                        // "docs/manual/guide.pdf" gives "guide.pdf", while a trailing slash as in
                        // "docs/manual/" gives an empty title.
                        modalViewModel.Title = url.Split('/').Last();
                    }
                    modalViewModel.NodeId = -1;
                    // The empty HtmlString leaves the modal to work from Url.
                    modalViewModel.HtmlString = "";

                    EventAggregator.GetEvent<DisplayNodeModalEvent>().Publish(modalViewModel);
                    FileService.ConsoleWrite("EventAggregator.GetEvent<DisplayNodeModalEvent>().Publish(modalViewModel)");
                }
            }

        }

        private void DoPinCommand()
        {
            // Blocks until the pin is stored or removed, so Unpinned is already updated when the
            // command returns.
            AsyncHelpers.RunSync(() => DoPinCommandAsync());
        }

        private async Task DoPinCommandAsync()
        {
            // For local nodes, Title and Url are refreshed from the stored node before pinning, so
            // the pin record uses the stored values. When NodeId is not positive, the current
            // values are kept.
            if (NodeId > 0)
            {
                Node node = await DependencyService.Get<IDataRepositoryService>().getNodeAsync("", NodeId);
                if (node != null && !string.IsNullOrEmpty(node.title))
                {
                    Title = node.title;
                    Url = node.url;
                }
            }
            // Unpinned true means the page is not pinned yet, so a pin is added; otherwise the pin
            // is deleted. The flag is then flipped, and IsInsert tells subscribers which of the
            // two happened.
            if (Unpinned)
            {
                await DependencyService.Get<IDataRepositoryService>().AddPin(NodeId, Url, Title);
                Unpinned = false;
                EventAggregator.GetEvent<UpdatePinEvent>().Publish(new UpdatePin()
                {
                    Title = Title,
                    Url = Url,
                    NodeId = NodeId,
                    IsInsert = true
                });
            }
            else
            {
                await DependencyService.Get<IDataRepositoryService>().DeletePin(NodeId, Url);
                Unpinned = true;
                EventAggregator.GetEvent<UpdatePinEvent>().Publish(new UpdatePin()
                {
                    Title = Title,
                    Url = Url,
                    NodeId = NodeId,
                    IsInsert = false
                });
            }

        }

        private bool CanShowSearch()
        {
            return true;

        }

        private void ShowSearch()
        {
            // Opens the Search page modally and without animation, without awaiting the result.
            NavigationService.NavigateAsync("Search", useModalNavigation: true, animated:false);
        }

        private bool CanToggle()
        {
            return true;
        }

        /// <summary>
        /// handles MenuToggleCommand, call toggle menu event in mainview
        /// </summary>
        private void CallToggle()
        {
            // The menu itself is not touched here; whichever page subscribes to ToggleMenuEvent
            // performs the toggle.
            EventAggregator.GetEvent<ToggleMenuEvent>().Publish();
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// handles back clicked event in android toolbar 
        /// </summary>
        private void handleBackClickedEvent()
        {
            // Goes back one page without waiting for the navigation to finish.
            NavigationService.GoBackAsync();

        }
        #endregion

        public override void Unsubscribe()
        {
            base.Unsubscribe();
        }
        public override void Subscribe()
        {
            base.Subscribe();
        }

        public override void OnNavigatedFrom(NavigationParameters parameters)
        {
            FileService.ConsoleWrite("NodePageViewModel OnNavigatedFrom");
        }

        public override void OnNavigatedTo(NavigationParameters parameters)
        {
            FileService.ConsoleWrite("NodePageViewModel OnNavigatedTo");
        }

        #region Public Methods

        /// <summary>
        /// Load the html of a node
        /// </summary>
        /// <param name="id">Nodeid of the node</param>
        /// <returns>Task</returns>
        private async Task LoadData(int id)
        {
            string html = "";
            if (id > 0)
            {
                html = await DataRepositoryService.getHtmlAsync("", id, null);
            }
            HtmlString = html;
        }
        #endregion
    }
}
