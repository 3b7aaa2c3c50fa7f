/*
 * Lists toolkits and lets the user open, download, unlock or delete them, then moves on to
 * MainPage. Tapping a row that is installed pushes MainPage for it. Tapping one that is not
 * installed first checks that the server is reachable, then either publishes
 * StartDownloadToolkitEvent or, for a locked toolkit, shows a passcode popup that publishes the
 * same event once the key is accepted. OnAppearing reloads the data, subscribes to notification
 * and auto-install events, and handles a pending toolkit id stored under the BRANCHTOOLKITID
 * constant. OnDisappearing undoes those subscriptions, and static App flags record which page is
 * visible.
 */
using System;
using System.Linq;
using midafen.Models;
using midafen.Events;
using Prism.Events;
using midafen.ViewModels;
using Xamarin.Forms;
using midafen.Controls;
using FFImageLoading.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Settings;
using Plugin.Connectivity;

namespace midafen.Views
{
    public partial class DownloadToolkit : BasePage
    {

        /// <summary>
        /// Created by setupUI, so the constructor has to call setupUI before it attaches the
        /// ItemSelected and DeleteItem handlers.
        /// </summary>
        ToolkitListView listView;
        /// <summary>
        /// Filled by int.TryParse in handleDeeplink and kept as a field so that the catch block
        /// there can log the parsed value.
        /// </summary>
        int itempbranchtoolkitid;
        /// <summary>
        /// Guards the DisplayNotificationAlertEvent subscription in OnAppearing; OnDisappearing
        /// resets it along with the unsubscribe so the next appearance subscribes again.
        /// </summary>
        bool subscribed = false;

        public DownloadToolkitViewModel ViewModel
        {
            // Null when the BindingContext is not a DownloadToolkitViewModel; only OnAppearing
            // checks for that.
            get { return BindingContext as DownloadToolkitViewModel; }
        }

        void setupUI()
        {
            listView = new ToolkitListView
            {
                AutomationId = "ToolkitListViewId",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                ItemTemplate = new DataTemplate(() =>
                {
                    return new DownloadToolkitCell();
                }),
            };
            // Rows come from the view model's Toolkits property through the binding, and each row
            // is drawn by a DownloadToolkitCell.
            listView.SetBinding(ToolkitListView.ItemsSourceProperty, new Binding("Toolkits"));
            // On Android the list is placed straight into the pull-to-refresh container; on other
            // platforms it is wrapped in a vertical ScrollView first.
            if (Device.RuntimePlatform == "Android")
            {
                pulltorefresh.Content = listView;
            }
            else
            {
                var sv = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = ScrollOrientation.Vertical
                };
                sv.Content = listView;
                pulltorefresh.Content = sv;
            }
        }

        public async Task GotoToolkitAsync(int toolkitid)
        {
            // The chosen id is stored on App and also persisted as the last selected toolkit
            // before MainPage is built.
            App.ToolkitId = toolkitid;
            ConstantsService.SetLastSelectedToolkitId(toolkitid);
            var mp = new MainPage();

            // SetupUI is awaited before the push only on iOS; elsewhere MainPage is pushed without
            // this call.
            if (Device.RuntimePlatform == "iOS")
            {
                await mp.SetupUI();
            }

            await App.Navigation.PushAsync(mp);

        }

        public DownloadToolkit()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            Title = "Download Toolkit";

            setupUI();

            listView.ItemSelected += async (sender, e) =>
            {
                try
                {
                    // A selection that is not a ToolkitDownloadCellModel, such as a cleared
                    // selection, falls through and does nothing.
                    var vm = e.Value as ToolkitDownloadCellModel;

                    if (vm != null)
                    {
                        if (vm.Installed)
                        {
                            ViewModel.FileService.ConsoleWrite($"DownloadToolkit.xaml.cs listView.ItemSelected: {vm.Id}");

                            // Navigation is queued on the main thread instead of being awaited
                            // inside the selection handler.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await GotoToolkitAsync(vm.Id);
                            });
                        }

                        if (!vm.Installed)
                        {
                            // Checks port 80 with a 2000 ms timeout, and the result is also stored
                            // in the global App.IsConnected flag.
                            App.IsConnected = await CrossConnectivity.Current.IsRemoteReachable("norbevik.toolkit-server.example", 80, 2000);
                            if (App.IsConnected)
                            {
                                // Installing is set right after publishing, so a second tap on a
                                // toolkit that is already downloading does nothing. Progress is
                                // reset to 0 for the new download.
                                if (!vm.Installing && !vm.IsLocked)
                                {
                                    ViewModel.EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(vm.Id);
                                    vm.Progress = 0;
                                    vm.Installing = true;
                                }
                                else if (vm.IsLocked)
                                {
                                    showAccessKeyPopup(vm);
                                }
                            }
                            else
                            {
                                await DisplayAlert("Error", "Cannot Connect To Server, Please Try Again Later. ", "OK");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the handler, including a failed reachability check, is only
                    // logged.
                    ViewModel.FileService.ConsoleWrite($"Error in DownloadToolkit.xaml.cs : {ex.Message}");
                }

            };

            listView.DeleteItem += async (sender, e) =>
            {

                try
                {
                    var vm = e.Value as ToolkitDownloadCellModel;

                    // The toolkit is looked up by id in the view model's list, and when no entry
                    // matches, nothing is deleted.
                    var toolkit = ViewModel.Toolkits.Where(x => x.Id == vm.Id).FirstOrDefault();
                    if (toolkit != null)
                    {
                        await ViewModel.DataRepositoryService.DeleteToolkitAsync(vm.Id);
                        toolkit.Installed = false;
                        // After the repository delete, the row is marked not installed,
                        // RegisterNotificationEvent is published with an empty list, and the list
                        // is reloaded.
                        ViewModel.EventAggregator.GetEvent<RegisterNotificationEvent>().Publish(new List<string>());
                        ViewModel.ExecuteReloadCommand();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the delete is logged and not rethrown, so the page
                    // stays usable.
                    ViewModel.FileService.ConsoleWrite($"listView.DeleteItem  : {ex.Message}");
                }


            };
        }

        public void showAccessKeyPopup(ToolkitDownloadCellModel vm)
        {
            try
            {
                PopupLayout popupLayout = new PopupLayout(PopupContainer);
                // Works as a toggle: when a popup is already active, this call closes it and
                // builds nothing.
                if (popupLayout.IsPopupActive)
                {
                    popupLayout.DismissPopup();
                }
                else
                {
                    double w = App.ScreenWidth * 0.7;
                    double h = App.ScreenHeight * 0.5;

                    // Android divides pixel sizes by density first; for example a 1080 px wide
                    // screen at density 3 gives 360, and 70% of that is a 252 wide popup. Android
                    // also uses 45% of the height instead of 50%.
                    if (Device.RuntimePlatform == "Android")
                    {
                        w = (App.ScreenWidth / App.ScreenDensity) * 0.7;
                        h = (App.ScreenHeight / App.ScreenDensity) * 0.45;
                    }

                    StackLayout main = new StackLayout
                    {
                        BackgroundColor = Color.White,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        WidthRequest = w,
                        HeightRequest = h
                    };

                    AccessKeyView ak = new AccessKeyView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        BindingContext = vm
                    };

                    var header = ak.FindByName<StackLayout>("header");
                    header.BackgroundColor = App.MainColor;

                    var bodytext = ak.FindByName<Label>("bodytext");
                    bodytext.Text = $"'{vm.Title}' is protected by a passcode. You will only have to enter this once.";
                    bodytext.LineBreakMode = LineBreakMode.WordWrap;
                    bodytext.WidthRequest = w;
                    // The fixed wording around the title is 69 characters, so only a title longer
                    // than about 180 characters makes the text pass 250 and adds 50 to the height.
                    if (bodytext.Text.ToCharArray().Length > 250)
                    {
                        main.HeightRequest = main.HeightRequest + 50;
                    }

                    var lButton = ak.FindByName<Button>("leftbutton");
                    lButton.BackgroundColor = App.FABColor;
                    lButton.HeightRequest = 30;

                    var rButton = ak.FindByName<Button>("rightbutton");
                    rButton.BackgroundColor = App.FABColor;
                    rButton.HeightRequest = 30;

                    var accessKeyEntry = ak.FindByName<Entry>("accesskeyentry");
                    accessKeyEntry.Focus();

                    // Pressing return in the entry and tapping the right button run the same
                    // check: an empty key does nothing, a valid key publishes the download, closes
                    // the popup and reloads, and an invalid key shows a message while the popup
                    // stays open.
                    accessKeyEntry.Completed += async (sender, e) =>
                    {
                        string access_key = ak.FindByName<Entry>("accesskeyentry").Text;
                        if (!string.IsNullOrEmpty(access_key))
                        {
                            if(await ViewModel.DataRepositoryService.CheckAccessKeyAsync(access_key, vm.Id))
                            {
                                ViewModel.EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(vm.Id);
                                popupLayout.DismissPopup();
                                ViewModel.ExecuteReloadCommand();
                            }
                            else
                            {
                                ak.FindByName<Label>("message").Text = "Invalid key!";
                            }
                        }
                    };

                    // The left button only closes the popup without checking any key.
                    lButton.Clicked += (sender, e) =>
                    {
                        popupLayout.DismissPopup();
                    };

                    rButton.Clicked += async (sender, e) =>
                    {
                        string access_key = ak.FindByName<Entry>("accesskeyentry").Text;
                        if (!string.IsNullOrEmpty(access_key))
                        {
                            if (await ViewModel.DataRepositoryService.CheckAccessKeyAsync(access_key, vm.Id))
                            {
                                ViewModel.EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(vm.Id);
                                popupLayout.DismissPopup();
                                ViewModel.ExecuteReloadCommand();
                            }
                            else
                            {
                                ak.FindByName<Label>("message").Text = "Invalid key!";
                            }
                        }
                    };

                    main.Children.Add(ak);

                    // The stack holding the access key view is shown in PopupContainer, which
                    // handleDeeplink checks before it opens a second popup.
                    popupLayout.ShowPopup(main, false);

                }

            }
            catch (Exception x)
            {
                ViewModel.FileService.ConsoleWrite($"showAccessKeyPopup ex: {x.Message}");
            }

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            subscribed = false;
            // Clearing the flag and unsubscribing here pairs with OnAppearing, so handlers are
            // attached only while this page is on screen.
            App.DownloadPageIsVisible = false;
            App.eventAggregator.GetEvent<DisplayNotificationAlertEvent>().Unsubscribe(handleDisplayNotificationAlert);
            ViewModel.EventAggregator.GetEvent<AutoInstallCompletedEvent>().Unsubscribe(handleAutoInstallCompletedEvent);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // With MainPageIsVisible false, handleDisplayNotificationAlert will act on incoming
            // notification alerts while this page is shown.
            App.MainPageIsVisible = false;
            App.DownloadPageIsVisible = true;

            if (ViewModel != null)
            {
                ViewModel.ExecuteReloadCommand();
                // The deep link is handled only after the reload and load, so its lookup in
                // ViewModel.Toolkits runs against the list that these calls produce.
                await ViewModel.LoadDataAsync();

                if (!subscribed)
                {
                    subscribed = true;
                    App.eventAggregator.GetEvent<DisplayNotificationAlertEvent>().Subscribe(handleDisplayNotificationAlert);
                }
                // This subscription has no guard flag and relies on OnDisappearing to remove it.
                ViewModel.EventAggregator.GetEvent<AutoInstallCompletedEvent>().Subscribe(handleAutoInstallCompletedEvent);
                await handleDeeplink();
                App.IsFirstInstall = false;
            }
        }

        private async Task handleDeeplink()
        {
            // The stored id decides the case: "abc" parses to 0 and "-1", written after a
            // completed install, stays negative, so both skip everything. A positive id is
            // downloaded, unlocked with a passcode, or opened.
            string tkid = ConstantsService.GetConstant("BRANCHTOOLKITID");
            if (!String.IsNullOrEmpty(tkid))
            {
                try
                {
                    int.TryParse(tkid, out itempbranchtoolkitid);
                    if (itempbranchtoolkitid > 0)
                    {
                        ViewModel.BranchToolkitId = itempbranchtoolkitid;
                        // Installation is judged by comparing tool counts rather than by the
                        // Installed flag on the row.
                        bool istkinstalled = await IsToolkitInstalled(itempbranchtoolkitid);

                        //download the toolkit if it hasn't been downloaded; a locked one asks for its passcode first
                        var tk = ViewModel.Toolkits.FirstOrDefault(t => t.Id == itempbranchtoolkitid);
                        if (!istkinstalled && tk != null && tk.IsLocked)
                        {
                            // showAccessKeyPopup closes a popup that is up, so it is not called again on a later appearance
                            if (!PopupContainer.IsVisible)
                                showAccessKeyPopup(tk);
                        }
                        else if (!istkinstalled)
                        {
                            // A toolkit that is not installed and not locked, or one missing from
                            // the list, has its download started right away.
                            ViewModel.EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(itempbranchtoolkitid);
                        }
                        else
                        {
                            //got to the toolkit since it is already installed
                            handleAutoInstallCompletedEvent(itempbranchtoolkitid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs through DependencyService rather than the view model, along with the id
                    // that was parsed.
                    DependencyService.Get<IFileService>().ConsoleWrite($"handleDeeplink catch - itempbranchtoolkitid: {itempbranchtoolkitid}, error:{ex.Message}");
                }
            }
        }

        private async Task<bool> IsToolkitInstalled(int toolkitid)
        {
            // The result is true when the phone has at least as many tools as the server lists: 5
            // local against 5 online gives true, 3 against 5 gives false, and a toolkit with 0
            // online tools always counts as installed.
            var _installed = false;

            //get the list of tools installed on the phone for this toolkit
            List<Tool> tools = await DependencyService.Get<IDataRepositoryService>().getInstalledToolsForToolkitAsync(toolkitid);

            //get the list of all tools in the cloud for this toolkit
            List<ToolOnline> toolsonline = await DependencyService.Get<IDataRepositoryService>().getToolOnlinesByToolkitIdAsync(toolkitid);

            //if the number of tools matches what the cloud has, the toolkit is ok
            if (tools.Count >= toolsonline.Count)
            {
                _installed = true;
            }

            return _installed;

        }


        private void handleAutoInstallCompletedEvent(int tkid)
        {
            //go to the newly install toolkit after the download completed
            ConstantsService.SetConstant("BRANCHTOOLKITID", "-1");
            // Resetting the constant to "-1" makes the next handleDeeplink skip it, so the same
            // link does not open the toolkit again.
            ViewModel.BranchToolkitId = -1;
            App.IsInitialisedForBranch = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await GotoToolkitAsync(tkid);
            });
        }

        private void handleDisplayNotificationAlert(NotificationItem nt)
        {
            // Acts only while MainPage is not shown and a non-empty "alerttoshow" setting exists;
            // the target is App.ToolkitId, not a value taken from the notification.
            if(!App.MainPageIsVisible)
            {
                if (!String.IsNullOrEmpty(Helpers.Settings.GetString("alerttoshow")))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await GotoToolkitFromNotificationAsync(nt, App.ToolkitId);
                    });
                }
            }
        }

        public async Task GotoToolkitFromNotificationAsync(NotificationItem n, int toolkitid)
        {
            App.ToolkitId = toolkitid;
            ConstantsService.SetLastSelectedToolkitId(toolkitid);
            var mp = new MainPage();
            // Setting the flag before the push makes handleDisplayNotificationAlert on this page
            // ignore further alerts once MainPage is on its way.
            App.MainPageIsVisible = true;

            if (Device.RuntimePlatform == "iOS")
            {
                await mp.SetupUI();
            }

            // The alert is handed to MainPage before it is pushed, and the push is not animated.
            mp.handleDisplayNotificationAlert(n);
            await App.Navigation.PushAsync(mp, false);

        }
    }
}
