/*
 * Builds and refreshes the tile grid for the current toolkit. LoadDataAsync reads the toolkit and
 * the installed tools, builds the icon sources once, makes one ToolCellViewModel per tool in
 * sortorder and swaps them into Tools. The pull-to-refresh command checks reachability, fetches
 * new data through Webservice and then reloads. FeedUpdatedEvent triggers a blocking reload and
 * RotatedEvent recomputes column width. IsRefreshing guards the refresh, and IsLoading guards the
 * load against running twice at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using midafen.Events;
using midafen.Helpers;
using midafen.ViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;
using System.IO;
using midafen.Models;
using midafen.Interfaces;
using Plugin.Connectivity;
using Cysano.Helpers;

namespace midafen.ViewModels
{
    public class ToolkitViewModel : ViewModelBase
    {
        bool _isrefreshing;
        bool _isloading;
        double _itemwidth;


        MvvmHelpers.ObservableRangeCollection<ToolCellViewModel> _tools = new MvvmHelpers.ObservableRangeCollection<ToolCellViewModel>();
        public double ItemWidth
        {
            get
            {
                return _itemwidth;
            }

            set
            {
                SetProperty(ref _itemwidth, value);
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsRefreshing
        {
            get
            {
                return _isrefreshing;
            }
            set
            {
                if (_isrefreshing == value)
                    return;
                _isrefreshing = value;
                RaisePropertyChanged("IsRefreshing");
            }
        }
        public bool IsLoading
        {
            get
            {
                return _isloading;
            }
            set
            {
                if (_isloading == value)
                    return;
                _isloading = value;
                RaisePropertyChanged("IsLoading");
            }
        }


        public MvvmHelpers.ObservableRangeCollection<ToolCellViewModel> Tools
        {
            get
            {
                return _tools;
            }
            set
            {
                _tools = value;
            }
        }

        public List<ImageResource> IconSources
        {
            get; set;
        }


        Command reloadCommand;
        
        public Command ReloadCommand
        {
            // The command is created on first read, and its can-execute check reads IsRefreshing
            // at the moment the control asks.
            get { return reloadCommand ?? (reloadCommand = new Command(ExecuteReloadCommand, () => { return !IsRefreshing; })); }
        }

        async void ExecuteReloadCommand()
        {
            if (!IsRefreshing)
            {
                // Set before the probe, so a second pull meanwhile does not start another run.
                IsRefreshing = true;
                // The probe waits up to 2000 ms on port 80, and its result is stored in the shared
                // App.IsConnected.
                App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("toolkit-backend.example", 80, 2000);
                if (App.IsConnected)
                {
                    // The three calls are awaited in order, so the tiles are rebuilt only from
                    // data already fetched and alerts already read. IsRefreshing is cleared only
                    // after all three finish.
                    await Webservice.GetData();
                    await Webservice.GetAlerts(0);
                    await LoadDataAsync();
                    IsRefreshing = false;

                    FileService.ConsoleWrite("ExecuteRefreshCommand Completed 1");

                }
                else
                {
                    // When offline, the refreshing state is held for one second before it is
                    // cleared.
                    await Task.Delay(1000);
                    IsRefreshing = false;
                    FileService.ConsoleWrite("ExecuteRefreshCommand Completed 2");
                }
            }
        }


        public ToolkitViewModel(INavigationService navigationService, IEventAggregator ea) : base()
        {
            Init(navigationService, ea);

            App.eventAggregator.GetEvent<FeedUpdatedEvent>().Subscribe(handleFeedupdated);

            EventAggregator.GetEvent<RotatedEvent>().Subscribe(handleRotatedEvent);

            // A density of zero is treated as 1 so the division below is defined. For example, a
            // ScreenWidth of 1080 at density 3 gives 360 and an ItemWidth of 179.
            if (MathsHelper.AlmostEqual(App.ScreenDensity, 0))
            {
                App.ScreenDensity = 1.0f;
            }

            var screenWidth = App.ScreenWidth / App.ScreenDensity;
            ItemWidth = ((screenWidth / 2.0) - 1.0);
        }

        public override async Task LoadDataAsync()
        {
            FileService.ConsoleWrite("LoadDataAsync");

            // A call made while a load is running skips the rebuild but still awaits the base
            // method.
            if (!IsLoading)
            {

                IsLoading = true;


                Id = App.ToolkitId;

                try
                {
                    var toolkit = await DataRepositoryService.GetToolkit(App.ToolkitId);

                    // Read last, with no await after it: a tool installed after this read sends
                    // its final progress to the tiles made below.
                    var installedtools = await DataRepositoryService.getAllToolsAsync();

                    if (toolkit != null)
                    {
                        Title = toolkit.title;
                        if (toolkit.tools != null)
                        {
                            // IconSources is filled only on the first load and reused afterwards.
                            // A tool that appears in a later load has no entry and gets the
                            // default icon when its tile is built.
                            if (IconSources == null)
                            {
                                IconSources = new List<ImageResource>();

                                var _flist = toolkit.tools.OrderBy(x => x.sortorder);
                                foreach (var node2 in _flist)
                                {
                                    ImageSource source = null;
                                    string imagepath = FileService.GetWebRoot() + node2.icon;
                                    source = ImageSource.FromResource("default_icon.png");

                                    if (FileService.Exist(imagepath))
                                    {
                                        source = ImageSource.FromStream(
                                           () =>
                                           {
                                               return new MemoryStream(FileService.ResizeImage(imagepath, 64, 64));
                                           });

                                    }
                                    else
                                    {
                                        source = ImageSource.FromResource("default_icon.png");
                                    }

                                    IconSources.Add(new ImageResource { Id = node2.nodeid, Source = source });

                                }
                            }

                            List<ToolCellViewModel> new_items = new List<ToolCellViewModel>();


                            var _list = toolkit.tools.OrderBy(x => x.sortorder);
                            foreach (var node in _list)
                            {

                                // A tool with no installed record keeps "-1" as its installed
                                // version and is marked not up to date.
                                bool uptodate = false;
                                string installedversion = "-1";
                                string date = "";
                                var installed = installedtools.Where(t2 => t2.nodeid == node.nodeid).FirstOrDefault();

                                if (installed != null)
                                {
                                    installedversion = installed.version;
                                    // The stored version string is converted to int and compared
                                    // with the online version; for example, "3" against 3 counts
                                    // as up to date. A null string converts to 0. A non-numeric
                                    // string throws FormatException, which the catch logs, and
                                    // Tools stays as it was.
                                    uptodate = Convert.ToInt32(installed.version) == node.version;
                                }

                                var iconResource = IconSources.Where(x => x.Id == node.nodeid).FirstOrDefault();

                                // Each new tile subscribes to progress and icon events in its own
                                // constructor.
                                var itm = new ToolCellViewModel
                                {
                                    Id = node.nodeid,
                                    ToolDate = date,
                                    Title = node.title,
                                    ToolkitId = node.toolkitid,
                                    OnlineVersion = node.version.ToString(),
                                    InstalledVersion = installedversion,
                                    Uptodate = uptodate,
                                    Progress = 0,
                                    Icon = node.icon,
                                    SortOrder = node.sortorder,
                                    ImageSource = iconResource != null ? iconResource.Source : ImageSource.FromResource("default_icon.png")
                                };


                                new_items.Add(itm);
                            }

                            // ReplaceRange raises one reset notification instead of one per tile.
                            // An empty list leaves the current tiles in the collection, still listening.
                            if (new_items.Count > 0)
                            {
                                // Old tiles are detached first so that once they are replaced,
                                // they stop reacting to progress and icon events.
                                foreach (var tile in Tools)
                                {
                                    tile.Unsubscribe();
                                }
                                Tools.ReplaceRange(new_items);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged; the finally block still clears IsLoading so that a
                    // later load can run.
                    FileService.ConsoleWrite("Error: " + ex.Message);

                }
                finally
                {
                    IsLoading = false;
                }
            }

            await base.LoadDataAsync();
        }

        static readonly object obj = new object();
        void handleFeedupdated()
        {
            // If a load is already running, the event is dropped. Otherwise the publishing thread
            // is blocked until the reload finishes.
            if (!IsLoading)
            {

                FileService.ConsoleWrite("handleFeedupdated: " + "");

                AsyncHelpers.RunSync(async () => await LoadDataAsync());
            }
        }

        public void handleRotatedEvent(Dimension obj)
        {
            // Portrait gives two columns less 1 and landscape gives three less 2. For example,
            // 360×640 gives 179 and 640×360 gives about 211.33; a square screen takes the
            // landscape branch.
            if (obj.Width < obj.Height)
            {
                ItemWidth = (obj.Width / 2.0) - 1;
            }
            else
            {
                ItemWidth = (obj.Width / 3.0) - 2;
            }
        }

        public override void Unsubscribe()
        {
            base.Unsubscribe();
        }

        public override void Subscribe()
        {
            base.Subscribe();

        }

        public override void OnNavigatedTo(NavigationParameters parameters)
        {

        }
    }
}
