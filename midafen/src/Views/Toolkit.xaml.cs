/*
 * Builds the toolkit screen in code: a header bound to Title, and a pull-to-refresh grid of tool
 * cells bound to the ToolkitViewModel's Tools, ItemWidth, IsRefreshing and ReloadCommand. Tapping
 * an up-to-date tool opens it as a NodeView pushed on App.ToolkitNavigation. Tapping a tool that
 * is not up to date shows a popup that offers an update or an install, checks that the server is
 * reachable and then publishes StartDownloadToolEvent with the tool id. OnAppearing gives the view
 * model the screen size for the current orientation and subscribes it to events, and
 * OnDisappearing removes those subscriptions. The isRunning flag makes a push be skipped while
 * another is flagged as running.
 */
using System;
using System.Threading.Tasks;

using midafen.ViewModels;
using midafen.Controls;
using midafen.Models;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using midafen.Events;
using midafen.Helpers;
using Plugin.Connectivity;
using midafen.Services.DataRepository;

namespace midafen.Views
{
    public partial class Toolkit : BasePage
    {
        StackLayout navbarwrapper;
        StackLayout navbar;

        public ToolkitViewModel ViewModel => BindingContext as ToolkitViewModel;

        /// <summary>
        /// Shared by GoToToolAsync, GoToBranchToolAsync and ClickFunction; while it is true, a
        /// newly built NodeView is not pushed.
        /// </summary>
        bool isRunning = false;
     
        /// <summary>
        /// Guards only the check-and-set in ClickFunction; the two async navigation methods read
        /// and write isRunning without it.
        /// </summary>
        object _lockObject = new object();


        public Toolkit()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it adds children to mainlayout, which the
            // XAML creates.
            setupUI();
        }

        /// <summary>
        /// Starts as true, so an OnAppearing that runs before any size allocation treats the page
        /// as portrait.
        /// </summary>
        private bool isPortrait = true;
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Equal width and height count as landscape: 400 by 700 is portrait, 700 by 700 is
            // landscape.
            if (width < height)
            {
                isPortrait = true;
            }
            else
            {
                isPortrait = false;
            }
        }


        /// <summary>
        /// Each appearance subscribes the view model and the pop-modal handler, so each
        /// disappearance must remove both to keep handlers from piling up.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Resolves the file service directly rather than through ViewModel, so this log line
            // runs even when no view model is bound.
            DependencyService.Get<IFileService>().ConsoleWrite($"Toolkit OnDisappearing");
            if (ViewModel != null)
            {
                ViewModel.Unsubscribe();
                ViewModel.EventAggregator.GetEvent<PopModalEvent>().Unsubscribe(handlePopModalEvent);
            }

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Copies the id chosen in the menu into Helpers.Settings; GoToBranchToolAsync compares
            // each tool's toolkit id with this stored value.
            Helpers.Settings.ToolkitId = App.ToolkitId;
       
            // Screen width and height are passed as they are in portrait and swapped in landscape.
            // With App.ScreenWidth 400 and App.ScreenHeight 700, landscape passes Width 700 and
            // Height 400.
            if (isPortrait)
            {
                ViewModel.handleRotatedEvent(new Dimension()
                {
                    Width = App.ScreenWidth,
                    Height = App.ScreenHeight

                });
            }
            else
            {
                ViewModel.handleRotatedEvent(new Dimension()
                {

                    Width = App.ScreenHeight,
                    Height = App.ScreenWidth
                });
            }

            ViewModel.EventAggregator.GetEvent<PopModalEvent>().Subscribe(handlePopModalEvent);

            if (ViewModel != null)
            {
                ViewModel.Subscribe();
            }
        }

        private void handlePopModalEvent()
        {
        }

        private void setupUI()
        {
            // Builds only into an empty mainlayout, so a repeat call adds no second header or
            // grid.
            if (mainlayout.Children.Count < 1)
            {
                // Header
                StackLayout headerLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = 10

                };

                Label lbl = new Label()
                {
                    AutomationId = "toolkit.header",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                // No source is given, so Title resolves against the page's BindingContext, which
                // the label inherits once it is in the tree.
                lbl.SetBinding(Label.TextProperty, new Binding("Title"));


                headerLayout.Children.Add(lbl);
                headerLayout.BackgroundColor = App.SecondaryColor;
                lbl.TextColor = App.BannerTextColor;
                mainlayout.Children.Add(headerLayout);

                var pullToRefreshLayout = new PullToRefreshLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    IsPullToRefreshEnabled = true

                };

                // A pull gesture runs ReloadCommand, and the refresh indicator follows the view
                // model's IsRefreshing.
                pullToRefreshLayout.SetBinding(PullToRefreshLayout.IsRefreshingProperty, new Binding("IsRefreshing"));
                pullToRefreshLayout.SetBinding(PullToRefreshLayout.RefreshCommandProperty, new Binding("ReloadCommand"));
                pullToRefreshLayout.RefreshColor = App.MainColor;

                // Cells sit one unit apart on a silver background, so the gaps show as thin silver
                // lines between tools.
                GridView toolView = new GridView
                {
                    AutomationId = "toolkit.tool",
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    IsContentCentered = true,
                    BackgroundColor = Color.Silver,
                    RowSpacing = 1d,
                    ColumnSpacing = 1d,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        return new ToolCell();
                    })
                };

                toolView.ItemSelected += Gridview_ItemSelected;

                //Bindings
                toolView.SetBinding(GridView.ItemsSourceProperty, new Binding("Tools"));
                toolView.SetBinding(GridView.ItemWidthProperty, new Binding("ItemWidth"));
                // Both dimensions are bound to ItemWidth, so every cell is square.
                toolView.SetBinding(GridView.ItemHeightProperty, new Binding("ItemWidth"));

                // On Android the grid goes straight into the pull-to-refresh layout; on other
                // platforms it is wrapped in a ScrollView first.
                if (Device.RuntimePlatform == Device.Android)
                {
                    pullToRefreshLayout.Content = toolView;
                }
                else
                {
                    var scrollView = new ScrollView()
                    {

                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    };
                    scrollView.Content = toolView;

                    pullToRefreshLayout.Content = scrollView;
                }
                mainlayout.Children.Add(pullToRefreshLayout);
            }
        }

        /// <summary>
        /// An async void event handler: the empty catch discards any exception, including one from
        /// GoToToolAsync.
        /// </summary>
        public async void Gridview_ItemSelected(object sender, GridEventArgs<Object> e)
        {
            try
            {
                if (e.Value != null && ViewModel != null)
                {
                    // A value of another type leaves selected null; the exception that follows is
                    // caught below and discarded.
                    var selected = e.Value as ToolCellViewModel;



                    // Taps on a tool that is installing do nothing; an up-to-date tool opens
                    // directly, and any other tool gets the popup.
                    if (!selected.Installing)
                    {
                        if (selected.Uptodate)
                        {
                            await GoToToolAsync(new ToolItem
                            {
                                nodeid = selected.Id,
                                title = selected.Title
                            });
                        }
                        else
                        {
                            showupdatepopup(selected);
                        }
                    }


                }
            }
            catch (System.Exception)
            {
            }
        }

        private void showupdatepopup(ToolCellViewModel vm)
        {

            try
            {
                // Wraps App.PopupContainer; if a popup is already active there, this tap only
                // dismisses it and opens nothing.
                var popupLayout = new PopupLayout(App.PopupContainer);

                if (popupLayout.IsPopupActive)
                {
                    popupLayout.DismissPopup();
                }
                else
                {

                    // The popup is a square at 70% of the screen width. On Android the width is
                    // first divided by density: 1080 at density 3 gives 1080 / 3 * 0.7 = 252,
                    // while elsewhere 1080 gives 756.
                    double popupSize = App.ScreenWidth * 0.7; // 70% of screen size                   
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        popupSize = (App.ScreenWidth / App.ScreenDensity) * 0.7;
                    }

                    StackLayout layout = new StackLayout
                    {
                        BackgroundColor = Color.White,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        WidthRequest = popupSize,
                        HeightRequest = popupSize
                    };

                    ToolUpdateView updateView = new ToolUpdateView()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        BindingContext = vm

                    };

                    // These names must exist in ToolUpdateView; a missing one throws and the catch
                    // below logs it and ends the method with no popup shown.
                    var header = updateView.FindByName<StackLayout>("header");
                    header.BackgroundColor = App.MainColor;
                    var headertext = updateView.FindByName<Label>("headertext");
                    var body = updateView.FindByName<Label>("bodytext");
                    var date = updateView.FindByName<Label>("datetext");


                    var leftButton = updateView.FindByName<Button>("leftbutton");
                    leftButton.BackgroundColor = Color.Gray;
                    var rightButton = updateView.FindByName<Button>("rightbutton");
                    rightButton.BackgroundColor = App.FABColor;




                    // A non-empty InstalledVersion other than "-1" gives the update dialog; null,
                    // empty or "-1" gives the install dialog.
                    if (!string.IsNullOrEmpty(vm.InstalledVersion) && vm.InstalledVersion != "-1")
                    {
                        headertext.Text = "Update Available";
                        body.Text = "You can continue without updating but should be aware\nthat some information may be out of date.";
                        body.TextColor = Color.Black;

                        date.Text = vm.ToolDate;

                        leftButton.Text = "Not Now";
                        leftButton.TextColor = Color.White;
                        // "Not Now" closes the popup and opens the tool's current content without
                        // updating it.
                        leftButton.Clicked += async (sender, e) =>
                        {
                            popupLayout.DismissPopup();
                            await GoToToolAsync(new ToolItem
                            {
                                nodeid = vm.Id,
                                title = vm.Title
                            });
                        };

                        rightButton.Text = "Update";
                        rightButton.TextColor = Color.White;

                        // The reachability check waits at most 2000 ms on port 80, and its result
                        // is kept in App.IsConnected for other code to read.
                        rightButton.Clicked += async (sender, e) =>
                        {
                            // Check Internet Connectivity
                            App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("toolkit-server.example", 80, 2000);
                            if (App.IsConnected)
                            {
                                popupLayout.DismissPopup();
                                // The popup only announces the tool id; the download itself is
                                // left to subscribers of StartDownloadToolEvent.
                                ViewModel.EventAggregator.GetEvent<StartDownloadToolEvent>().Publish(vm.Id);
                            }
                            else
                            {
                                // Shown whether the device itself is offline or the server is
                                // unreachable.
                                await DisplayAlert("Error", "Cannot Connect To Server, Please Try Again Later.", "OK");
                                popupLayout.DismissPopup();
                            }


                        };



                    }
                    else
                    {
                        headertext.Text = "Install Tool";
                        body.Text = "Download this tool to view its content.";
                        // Cleared because the install case has no tool date to show.
                        date.Text = "";
                        leftButton.TextColor = Color.White;
                        leftButton.BackgroundColor = Color.Gray;


                        rightButton.TextColor = Color.White;
                        rightButton.BackgroundColor = App.SecondaryColor;

                        leftButton.Text = "Cancel";
                        leftButton.Clicked += (sender, e) =>
                        {
                            popupLayout.DismissPopup();
                        };

                        rightButton.Text = "Install";
                        rightButton.Clicked += async (sender, e) =>
                        {
                            // Check Internet Connectivity
                            App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("toolkit-server.example", 80, 2000);
                            if (App.IsConnected)
                            {
                                popupLayout.DismissPopup();
                                ViewModel.EventAggregator.GetEvent<StartDownloadToolEvent>().Publish(vm.Id);
                            }
                            else
                            {
                                // As with the update button, install alerts and closes the popup on
                                // any failed reachability check.
                                await DisplayAlert("Error", "Cannot Connect To Server, Please Try Again Later. ", "OK");
                                popupLayout.DismissPopup();
                            }


                        };
                    }

                    layout.Children.Add(updateView);

                    // The layout built above, with updateView inside, is shown as the popup
                    // content.
                    popupLayout.ShowPopup(layout, false);
                }



            }
            catch (Exception ex)
            {
                // Any exception ends the method here, so no popup is shown after a failure.
                ViewModel.FileService.ConsoleWrite($"Error in Toolkit.xaml.cs showupdatepopup : {ex.Message}");
            }
        }

        /// <summary>
        /// Drops both its own subscription and the go-to-tool one, so whichever of the two handlers
        /// fires first ends the pair. The download is published only after the modal pop completes
        /// on the main thread.
        /// </summary>
        void handleCloseModalAndInstallToolEvent(int id)
        {
            ViewModel.EventAggregator.GetEvent<CloseModalAndInstallToolEvent>().Unsubscribe(handleCloseModalAndInstallToolEvent);
            ViewModel.EventAggregator.GetEvent<GoToToolEvent>().Unsubscribe(handleGoToToolEvent);
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopModalAsync();
                ViewModel.EventAggregator.GetEvent<StartDownloadToolEvent>().Publish(id);
            });
        }

        /// <summary>
        /// Mirrors the handler above: it removes both subscriptions, then pops the modal on the
        /// main thread and opens the tool only after the pop completes.
        /// </summary>
        void handleGoToToolEvent(ToolItem item)
        {
            ViewModel.EventAggregator.GetEvent<CloseModalAndInstallToolEvent>().Unsubscribe(handleCloseModalAndInstallToolEvent);
            ViewModel.EventAggregator.GetEvent<GoToToolEvent>().Unsubscribe(handleGoToToolEvent);
            DependencyService.Get<IFileService>().ConsoleWrite($"handleGoToToolEvent, id:{item.nodeid}");
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopModalAsync();
                await GoToToolAsync(item);
            });
        }

	    /// <summary>
	    /// Opens a tool by id only if the repository finds it and its toolkitid matches
	    /// Helpers.Settings.ToolkitId; otherwise nothing happens. The page is built the same way as
	    /// in GoToToolAsync.
	    /// </summary>
	    public async Task GoToBranchToolAsync(int toolId)
	    {
            var tool = await DependencyService.Get<IDataRepositoryService>().getToolOnlinesByIdAsync(toolId);
	        if (tool != null)
	        {
	            if (tool.toolkitid == Helpers.Settings.ToolkitId)
	            {
                    var nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator)
                    {
                        NodeId = toolId,
                        Title = tool.title

                    };
                    var pinExist = await DependencyService.Get<IDataRepositoryService>().PinExist(toolId, "");
                    // The page shows the pin action only for tools that have no pin yet.
                    nodeViewModel.Unpinned = !pinExist;

                    nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", toolId, "Tool");

                    var node = new NodeView()
                    {
                        ShowHomeButton = true,
                        ShowAlertButton = true,
                        ShowSearchButton = true,
                        ShowHamburgerButton = true,
                        BindingContext = nodeViewModel
                    };

                    // loadview completes before the page is pushed, so the content is prepared
                    // before it is shown.
                    await node.loadview();
                    // When another push is flagged as running, the NodeView just built is
                    // discarded rather than queued.
                    if (!isRunning)
                    {
                        isRunning = true;
                        await App.ToolkitNavigation.PushAsync(node);
                        isRunning = false;
                    }
                }

             
	        }
	    }



        /// <summary>
        /// Builds a NodePageViewModel from the item's nodeid and title, sets its pin state and its
        /// HTML, which is fetched as "Tool" content, wraps it in a NodeView with all four header
        /// buttons, and then pushes it unless a push is flagged as running.
        /// </summary>
        async Task GoToToolAsync(ToolItem item)
        {
            var nodeViewModel = new NodePageViewModel(ViewModel.NavigationService, ViewModel.EventAggregator)
            {
                NodeId = item.nodeid,
                Title = item.title

            };
            var pinExist = await DependencyService.Get<IDataRepositoryService>().PinExist(item.nodeid, "");
            nodeViewModel.Unpinned = !pinExist;

            nodeViewModel.HtmlString = await DependencyService.Get<IDataRepositoryService>().getHtmlAsync("", item.nodeid, "Tool");

            var node = new NodeView()
            {
                ShowHomeButton = true,
                ShowAlertButton = true,
                ShowSearchButton = true,
                ShowHamburgerButton = true,
                BindingContext = nodeViewModel
            };
            await node.loadview();
            if (!isRunning)
            {
                isRunning = true;
                await App.ToolkitNavigation.PushAsync(node);
                isRunning = false;
            }
        }



        protected void ClickFunction(NodeView n)
        {
            // The lock makes the isRunning check-and-set atomic, so only one caller can claim the
            // flag at a time.
            lock (_lockObject)
            {
                if (isRunning)
                {
                    return;
                }

                isRunning = true;
            }


            // The push is queued on the main thread rather than awaited here.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await App.ToolkitNavigation.PushAsync(n);
            });

            isRunning = false;
        }
    }
}
