/*
 * Bootstraps the app and routes the user to the right screen. OnInitialized loads theme colours
 * and device details into static properties and builds one NavigationPage rooted at the startup
 * page. OnStart then opens the database, starts the local web server and crash/analytics
 * reporting, and checks that the server host is reachable. It makes sure toolkit data exist
 * locally, waits briefly for a Branch deep-link session, shows a disclaimer if needed, and sends
 * the user either to login or to StartAutoDownload. StartAutoDownload, LoadBranchView,
 * handleProgress and continueAsync share static state (ToolkitId, BranchToolkitId,
 * IsInitialisedForBranch, the cached pages and Navigation) to choose between the welcome page, the
 * download list and a toolkit's MainPage.
 */
using DocumentFormat.OpenXml;
using midafen.LocalWebServer;
using Prism;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using Plugin.Connectivity.Abstractions;
using Plugin.Connectivity;
using HtmlAgilityPack;
using midafen.Models;
using midafen.Views;
using midafen.ViewModels;
using midafen.Events;
using Newtonsoft.Json;
using midafen.Helpers;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Prism.Navigation;
using Plugin.DeviceInfo;

namespace midafen
{
    public partial class App : PrismApplication, BranchXamarinSDK.IBranchSessionInterface
    {
        /// <summary>
        /// The currently selected toolkit. StartAutoDownload, LoadBranchView and continueAsync set
        /// it, and handleProgress compares progress messages against it to detect when the
        /// auto-downloaded toolkit has finished.
        /// </summary>
        public static int ToolkitId { get; set; }
        public static int AlertToolkitId { get; set; }
        public static int AlertId { get; set; }
        public static MailDataModel ReviewJsonData;
        public static Html2Pdf HtmlToPdf;
        private static LocalWebServer.LocalWebServer localWebServer;
        /// <summary>
        /// InitAsync counts consecutive unreachable checks in Retry1 and resets it to zero on a
        /// reachable check. Once Retry1 exceeds RetryLimit, every further failed pass shows an
        /// alert.
        /// </summary>
        public static int RetryLimit = 5;
        public static int Retry1 = 0;
        public static int Retry2 = 0;
        /// <summary>
        /// These bound OnStart's wait for the Branch session, which polls every WaitTime ms. The
        /// counter runs 0 to 11, and at 11 (greater than 10) the flag is forced true, so the loop
        /// exits after 12 sleeps, about 6 seconds.
        /// </summary>
        int WaitTime = 500;
        int WaitIteration = 10;
        public static int ScreenWidth;
        public static int ScreenHeight;
        public static float ScreenDensity;
        public static int ToolbarHeight;
        public static int StatusbarHeight;
        public static bool IsBusyLoadingFTS { get; set; } = false;
        public static bool IsTablet;
        public static Cache _cache;
        /// <summary>
        /// The root NavigationPage. Navigation holds its INavigation, and every page push, pop,
        /// insert and removal in this class goes through that.
        /// </summary>
        private static NavigationPage _nav;
        /// <summary>
        /// Created once in OnInitialized and reused. This same DownloadToolkit instance is pushed,
        /// inserted and searched for by type in the navigation stack, and its ViewModel.Toolkits
        /// list is the source of every toolkit lookup here.
        /// </summary>
        public static DownloadToolkit _downloadPage;
        public static Startup _startupPage;
        public static WelcomePage _welcomePage;
        public static MainPage mainPage;
        private static Page _mainpage;
        public static bool AreAlertsLoading = false;
        public static bool IsFirstInstall = false;
        public static bool SettingsLoaded { get; set; }

        public static NotificationItem notification { get; set; }
        public static string DeviceTokeniOS { get; set; }
        public static bool FinishedAutoDownload { get; set; } = false;
        public static float IPhoneXSafeBottom { get; set; }
        public static float IPhoneXSafeTop { get; set; }
        public static INavigationService navigationService { get; set; }
        public static INavigation Navigation { get; set; }
        public static INavigation ToolkitNavigation { get; set; }
        public static SQLiteAsyncConnection Connection { get; set; }
        public static bool IsConnected { get; set; }
        public static IEventAggregator eventAggregator { get; set; }
        public static IFileService FS { get; set; }
        public static string MainColorString { get; set; }
        public static Xamarin.Forms.Color MainColor { get; set; }
        public static string SecondaryColorString { get; set; }
        public static Xamarin.Forms.Color SecondaryColor { get; set; }
        public static Xamarin.Forms.Color BannerTextColor { get; set; }
        public static string FABColorString { get; set; }
        public static Xamarin.Forms.Color FABColor { get; set; }
        public static string DeviceModel { get; set; }
        public static string DevicePlatform { get; set; }
        public static string DeviceVersionNumber { get; set; }
        public static string DeviceVersion { get; set; }
        public static string DeviceId { get; set; }
        public static string DateInstalled { get; set; }
        public static bool MainPageIsVisible { get; set; } = false;
        public static bool DownloadPageIsVisible { get; set; } = false;
        public static RelativeLayout PopupContainer { get; set; }
        public static RelativeLayout ModalContainer { get; set; }
        /// <summary>
        /// Set when the Branch session completes or fails, by StartAutoDownload when it finds a
        /// Branch toolkit id, or by OnStart once its wait times out. LoadBranchView only navigates
        /// while this is true.
        /// </summary>
        public static bool IsInitialisedForBranch = false;
        private static int DeferBranchToolkitId = 0;
        public static int BranchToolId = 0;
        /// <summary>
        /// Toolkit id from the most recent Branch session, or 0 if none was given.
        /// StartAutoDownload starts from this value.
        /// </summary>
        public static int BranchToolkitId = 0;
        private const string AppCenterIosSecret = "<appcenter-ios-secret>";
        private const string AppCenterAndroidSecret = "<appcenter-android-secret>";
        private const string RemoteReachableHost = "reachability.example";
        public static async Task Sleep(int ms)
        {
            await Task.Delay(ms);
            return;
        }
        public App(IPlatformInitializer initializer = null) : base(initializer) { }

        /// <summary>
        /// The event aggregator must exist before setupevents subscribes to it. The colours are
        /// parsed from hex strings read from ConstantsService.
        /// </summary>
        protected override void OnInitialized()
        {
            Retry1 = 0;
            Retry2 = 0;
            eventAggregator = new EventAggregator();
            InitializeComponent();
            setupevents();

            MainColorString = ConstantsService.GetConstant("MAIN_COLOR");
            MainColor = Xamarin.Forms.Color.FromHex(MainColorString);
            SecondaryColorString = ConstantsService.GetConstant("SECONDARY_COLOR");
            SecondaryColor = Xamarin.Forms.Color.FromHex(SecondaryColorString);
            BannerTextColor = Xamarin.Forms.Color.FromHex(ConstantsService.GetConstant("BANNER_TEXT_COLOR"));
            FABColorString = ConstantsService.GetConstant("ACTIONBUTTON_COLOR");
            FABColor = Xamarin.Forms.Color.FromHex(FABColorString);

            DeviceId = CrossDeviceInfo.Current.Id;
            DeviceModel = CrossDeviceInfo.Current.Model;
            DevicePlatform = CrossDeviceInfo.Current.Platform.ToString();
            DeviceVersion = CrossDeviceInfo.Current.Version;
            DeviceVersionNumber = CrossDeviceInfo.Current.VersionNumber.ToString();

            DateInstalled = ConstantsService.GetDateInstalled();

            // Persists the device id so settings-based code can read it later.
            Settings.SetString("DeviceId", DeviceId);
            // Reads the 404 page HTML from an embedded resource and stores it as a constant under
            // KEY_ERROR404, so other code can fetch it by that key.
            var error404String = HtmlHelper.GetHtmlFromResource("midafen.content.404error.html");
            ConstantsService.SetConstant("KEY_ERROR404", error404String);
            _cache = new Cache();
            // Any idiom other than Phone counts as a tablet.
            IsTablet = Device.Idiom != TargetIdiom.Phone;
            _downloadPage = new DownloadToolkit();
            _startupPage = new Startup();
            // The startup page is the root of the stack. The stack-depth checks in LoadBranchView
            // and the PopToRootAsync calls rely on it staying at the bottom.
            _nav = new NavigationPage(_startupPage) { BarBackgroundColor = Xamarin.Forms.Color.Yellow, BarTextColor = Xamarin.Forms.Color.Red };
            MainPage = _nav;
            _mainpage = MainPage;
            Navigation = _mainpage.Navigation;
        }

        /// <summary>
        /// Registers pages for Prism navigation by name. The navigation code in this class pushes
        /// page instances through Navigation directly instead.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<Views.AlertList>();
            containerRegistry.RegisterForNavigation<Views.DownloadToolkit>();
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<Views.Startup>();
            containerRegistry.RegisterForNavigation<Views.MainPage>();
            containerRegistry.RegisterForNavigation<Views.NodePage>();
            containerRegistry.RegisterForNavigation<NodeView>();
            containerRegistry.RegisterForNavigation<Views.Toolkit>();
            containerRegistry.RegisterForNavigation<Views.WebPage>();
            containerRegistry.RegisterForNavigation<Views.LoginPage>();
        }

        /// <summary>
        /// OnStart is async void, so the platform does not wait for it; everything after the first
        /// await runs later on.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();
            // init database
            var fileService = Xamarin.Forms.DependencyService.Get<IFileService>();
            var dbpath = fileService.GetDatabaseFilePath("midafen.db3");
            // Computed before the database service is initialised further down, so it reflects
            // whether the database file existed at launch.
            IsFirstInstall = !(fileService.Exist(dbpath));
            SetupLocalWebServer();
            // App Center starts only for the running platform, and only when that platform's key
            // is non-empty.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS && !string.IsNullOrEmpty(AppCenterIosSecret))
            {
                AppCenter.Start($"ios={AppCenterIosSecret};" +
                          $"uwp={{Your UWP App secret here}};" +
                          $"android={{Your iOS App secret here}}",
                          typeof(Analytics), typeof(Crashes));
            }

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android && !string.IsNullOrEmpty(AppCenterAndroidSecret))
            {
                AppCenter.Start($"android={AppCenterAndroidSecret};" +
                          $"uwp={{Your UWP App secret here}};" +
                          $"ios={{Your iOS App secret here}}",
                          typeof(Analytics), typeof(Crashes));
            }

            await Xamarin.Forms.DependencyService.Get<IDatabaseService>().InitialiseAsync();
            // Probes the host on port 80 with a 2000 ms timeout. IsConnected therefore means the
            // host answered, not merely that a network is present.
            IsConnected = await CrossConnectivity.Current.IsRemoteReachable(RemoteReachableHost, 80, 2000);
            // When the network returns, reachability is probed again; when it drops, IsConnected
            // is set to false directly. Either way the result is published through
            // ConnectivityChangedEvent and logged.
            CrossConnectivity.Current.ConnectivityChanged += async (sender, e) =>
            {
                if (e.IsConnected)
                {
                    IsConnected = await CrossConnectivity.Current.IsRemoteReachable(RemoteReachableHost, 80, 2000);
                }
                else
                {
                    IsConnected = e.IsConnected;
                }
                eventAggregator.GetEvent<ConnectivityChangedEvent>().Publish(IsConnected);
                Xamarin.Forms.DependencyService.Get<IFileService>().ConsoleWrite($"ConnectivityChanged - IsConnected: {IsConnected}");
            };



            // InitAsync guarantees at least one toolkit in the repository. If the download page's
            // view model still has no toolkits, data are fetched and reloaded repeatedly until the
            // list has at least one entry, and alerts are fetched after that.
            await InitAsync();
            if (_downloadPage.ViewModel != null)
            {
                if (_downloadPage.ViewModel.Toolkits == null || _downloadPage.ViewModel.Toolkits.Count < 1)
                {
                    do
                    {
                        await Webservice.GetData();
                        await _downloadPage.ViewModel.LoadDataAsync();
                    }
                    while (_downloadPage.ViewModel.Toolkits.Count < 1);
                    await Webservice.GetAlerts();
                }
            }
            int iter = 0;

            // The Branch wait and the disclaimer happen only when the host is reachable, because
            // the disclaimer text comes from the web service.
            if (IsConnected)
            {
                while (!IsInitialisedForBranch)
                {
                    if (iter > WaitIteration)
                    {
                        IsInitialisedForBranch = true;
                    }
                    await Sleep(WaitTime);
                    iter += 1;
                }
                // Runs the disclaimer on the main thread because it creates and pushes a page.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ShowDisclaimer();
                });
            }
            // Any AUTH_MODE other than "none" (case-insensitive) requires a login. The login page
            // is shown when the token has expired or a reminder is due; otherwise auto-download
            // proceeds.
            if (ConstantsService.GetConstant("AUTH_MODE").ToLower() != "none")
            {
                var tokenHasExpired = Settings.HasTokenExpired;
                var reminderIsDue = Settings.IsReminderDue;

                if (tokenHasExpired || reminderIsDue)
                {
                    await Navigation.PushAsync(new LoginPage(), false);
                }
                else
                {
                    await StartAutoDownload();
                }
            }
            else
            {
                await StartAutoDownload();
            }
        }
        /// <summary>
        /// The web server is recreated here because OnSleep disposed it. Alerts are refreshed only
        /// if the host is reachable again.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();
            SetupLocalWebServer();
            IsConnected = await CrossConnectivity.Current.IsRemoteReachable(RemoteReachableHost, 80, 2000);
            if (IsConnected)
            {
                await Webservice.GetAlerts();
            }
        }

        /// <summary>
        /// Disposes the local web server while the app sleeps; SetupLocalWebServer in OnResume
        /// replaces it.
        /// </summary>
        protected override void OnSleep()
        {
            localWebServer.Dispose();
            base.OnSleep();
        }

        public static async Task StartAutoDownload(int branchToolkitId = 0)
        {
            // Whatever argument was passed is replaced by BranchToolkitId. A stored
            // BRANCHTOOLKITID greater than 0 then overrides that; for example, BranchToolkitId 0
            // with a stored "7" gives 7.
            branchToolkitId = BranchToolkitId;
            int temp = 0;
            var storedBranchToolkitId = ConstantsService.GetConstant("BRANCHTOOLKITID");
            if (!string.IsNullOrEmpty(storedBranchToolkitId))
            {
                try
                {
                    // TryParse does not throw on bad text. It leaves temp at 0, so non-numeric
                    // stored text causes no override.
                    int.TryParse(storedBranchToolkitId, out temp);
                    if (temp > 0)
                    {
                        branchToolkitId = temp;
                    }
                }
                catch (Exception ex)
                {
                    Xamarin.Forms.DependencyService.Get<IFileService>().ConsoleWrite($"StartAutoDownload catch - itempbranchtoolkitid: {temp}, error:{ex.Message}");
                }
            }
            // With a Branch toolkit id, the method marks Branch as initialised, persists the id,
            // resets the stack to the root and shows the download page. It does nothing else.
            if (branchToolkitId > 0)
            {
                IsInitialisedForBranch = true;
                ConstantsService.SetConstant("BRANCHTOOLKITID", branchToolkitId.ToString());
                await Navigation.PopToRootAsync(false);
                await Navigation.PushAsync(_downloadPage, false);
                return;
            }

            // After the return above, branchToolkitId is at most 0 here, so a user past the first
            // session goes straight to continueAsync.
            if (Settings.PassedFirstSession && branchToolkitId <= 0)
            {
                await continueAsync();
            }
            else
            {
                // First-session path. The welcome page and its view model are built fresh. tks is
                // null if the download view model or its list is missing.
                var tks = _downloadPage.ViewModel?.Toolkits?.ToList();
                _welcomePage = new WelcomePage();
                _welcomePage.BindingContext = new WelcomeScreenViewModel();

                if (branchToolkitId > 0)
                {
                    Settings.AutoDownloadNodeId = branchToolkitId;
                }

                // A pending auto-download id is looked up in the toolkit list. If the id is not in
                // the list, the normal continuation runs instead.
                if (Settings.AutoDownloadNodeId > 0)
                {
                    var autodownloadentry = tks.FirstOrDefault(t => t.Id == Settings.AutoDownloadNodeId);
                    if (autodownloadentry == null)
                    {
                        await continueAsync();
                        return;
                    }
                    ToolkitId = autodownloadentry.Id;
                    Settings.ToolkitId = autodownloadentry.Id;

                    // Returning users have MainPage popped if it is on top, and the download page
                    // pushed if it is not already in the stack. First-session users see the
                    // welcome page instead.
                    if (Settings.PassedFirstSession)
                    {
                        var lp = Navigation.NavigationStack.Last();
                        if (lp is MainPage)
                        {
                            await Navigation.PopAsync();
                        }
                        if (!Navigation.NavigationStack.Any(p => p is DownloadToolkit))
                        {
                            await Navigation.PushAsync(_downloadPage);
                        }
                    }
                    else
                    {
                        await Navigation.PushAsync(_welcomePage, true);
                    }
                    IsConnected = await CrossConnectivity.Current.IsRemoteReachable(RemoteReachableHost, 80, 2000);

                    // When reachable, the download is started by publishing
                    // StartDownloadToolkitEvent with the id, and the entry is marked installing at
                    // progress 0 so the list reflects it immediately.
                    if (IsConnected)
                    {
                        _downloadPage.ViewModel.EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(Settings.AutoDownloadNodeId);
                        autodownloadentry.Progress = 0f;
                        autodownloadentry.Installing = true;
                    }
                    else
                    {
                        await _downloadPage.DisplayAlert("Error", "Cannot Connect To Server, Please Try Again Later.", "OK");
                    }

                    // Routes progress messages to handleProgress, which updates the welcome page
                    // and triggers continueAsync on completion. continueAsync unsubscribes it
                    // again.
                    eventAggregator.GetEvent<DownloadProgressEvent>().Subscribe(handleProgress);
                    autodownloadentry = null;
                }
                else
                {
                    // No pending auto-download, so the auto-download phase is marked finished and
                    // the welcome page is shown.
                    FinishedAutoDownload = true;
                    IsBranchLoading = false;
                    await Navigation.PushAsync(_welcomePage, true);
                }
            }
        }
        public static bool IsBranchLoading = false;

        public static async Task LoadBranchView(int toolkitId)
        {
            // Records the requested id, then proceeds only once IsInitialisedForBranch is true and
            // the toolkit exists in the download list.
            DeferBranchToolkitId = toolkitId;
            BranchXamarinSDK.Branch.GetInstance().GetLastReferringParams();
            var tks = _downloadPage.ViewModel?.Toolkits?.ToList();

            if (IsInitialisedForBranch)
            {
                DeferBranchToolkitId = 0;
                if (tks != null && tks.FirstOrDefault(x => x.Id == toolkitId) != null)
                {
                    // A stack depth of 3 is treated as a toolkit already open. If it is this same
                    // installed toolkit, MenuItemSelectedEvent is published with null and the
                    // method stops; otherwise one page is popped. A depth of 1 (only the startup
                    // page) pushes the download page first.
                    if (Navigation.NavigationStack.Count == 3)
                    {
                        if (toolkitId == ToolkitId && tks.FirstOrDefault(n => n.Id == toolkitId).Installed)
                        {
                            eventAggregator.GetEvent<MenuItemSelectedEvent>().Publish(null);
                            return;
                        }
                        await Navigation.PopAsync(false);
                    }
                    else if (Navigation.NavigationStack.Count == 1)
                    {
                        await Navigation.PushAsync(_downloadPage, true);
                    }
                    var tkItem = tks.FirstOrDefault(n => n.Id == toolkitId);
                    // For a toolkit that is not installed, reachability is checked. A download
                    // starts only if the toolkit is neither installing nor locked; a locked
                    // toolkit shows the access-key popup, and one already installing is left
                    // alone.
                    if (!tkItem.Installed)
                    {
                        var toolkit = tks.FirstOrDefault(n => n.Id == toolkitId);
                        IsConnected = await CrossConnectivity.Current.IsRemoteReachable(RemoteReachableHost, 80, 2000);
                        if (IsConnected)
                        {
                            if (!toolkit.Installing && !toolkit.IsLocked)
                            {
                                ToolkitId = toolkitId;
                                Settings.ToolkitId = toolkitId;
                                _downloadPage.ViewModel.EventAggregator.GetEvent<StartDownloadToolkitEvent>().Publish(toolkit.Id);
                                toolkit.Progress = 0f;
                                toolkit.Installing = true;
                                App.eventAggregator.GetEvent<DownloadProgressEvent>().Subscribe(App.handleProgress);
                            }
                            else if (toolkit.IsLocked)
                            {
                                _downloadPage.showAccessKeyPopup(toolkit);
                            }
                        }
                        else
                        {
                            await _downloadPage.DisplayAlert("Error", "Cannot Connect To Server, Please Try Again Later.", "OK");
                        }
                        toolkit = null;
                    }
                    else
                    {
                        // An installed toolkit is selected and opened in a new MainPage, pushed on
                        // the main thread.
                        Xamarin.Forms.DependencyService.Get<IFileService>().ConsoleWrite($"BRANCH - Toolkit installed, going to toolkit");
                        ToolkitId = toolkitId;
                        Settings.ToolkitId = toolkitId;
                        var mp = new MainPage();
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PushAsync(mp, false);
                        });
                    }
                }
                // Cleared once the Branch request is handled, including when the toolkit is not in
                // the list.
                IsBranchLoading = false;
            }
        }

        /// <summary>
        /// The Branch session: a link's toolkit id is handed to StartAutoDownload (BranchToolkitId) and LoadBranchView.
        /// </summary>
        public void InitSessionComplete(Dictionary<string, object> data)
        {
            // Reads the toolkit id under Common.BRANCH_TOOLKITID; a missing or unparseable value
            // gives 0. Setting IsInitialisedForBranch ends OnStart's wait loop. LoadBranchView is
            // started without being awaited, and only for ids greater than 0.
            int toolkitId = 0;
            if (data.TryGetValue(Common.BRANCH_TOOLKITID, out object value))
            {
                int.TryParse(value?.ToString(), out toolkitId);
            }
            BranchToolkitId = toolkitId;
            IsInitialisedForBranch = true;
            if (toolkitId > 0)
            {
                LoadBranchView(toolkitId);
            }
        }

        public void SessionRequestError(BranchXamarinSDK.BranchError error)
        {
            // Marks the session as initialised even on error, so OnStart's wait ends immediately
            // instead of running to its timeout.
            IsInitialisedForBranch = true;
        }

        private static void handleProgress(ProgressMessage obj)
        {
            // Every progress message is forwarded to the welcome page's view model when that page
            // exists.
            _welcomePage?.ViewModel.handleProgress(obj);
            // Completion is recognised only when the message is for ToolkitId and its progress
            // equals exactly 1. It then continues only if the first session has passed; otherwise
            // only FinishedAutoDownload is set.
            if (obj.Id == ToolkitId && obj.Progress > 0.98f && obj.Progress == 1f)
            {
                FinishedAutoDownload = true;
                if (Settings.PassedFirstSession)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await continueAsync();
                    });
                }
            }
        }
        public static async Task ContinueAfterWelcome()
        {
            // Marking the first session as passed makes later StartAutoDownload calls go straight
            // to continueAsync. The install time is recorded at the same moment.
            Settings.PassedFirstSession = true;
            Settings.InstallDateTime = DateTime.Now;
            await continueAsync();
        }
        private static async Task continueAsync()
        {
            // Stops progress routing. Setting both auto-download settings to -1 prevents
            // StartAutoDownload from repeating the same auto-download.
            eventAggregator.GetEvent<DownloadProgressEvent>().Unsubscribe(handleProgress);
            var toolkitid = Settings.ToolkitId;
            Settings.AutoDownloadNodeId = -1;
            Settings.AutoDownloadSize = -1;
            if (toolkitid > 0)
            {
                var tks = _downloadPage.ViewModel?.Toolkits?.ToList();
                var tk = tks.FirstOrDefault(x => x.Id == toolkitid);
                ToolkitId = toolkitid;
                var mp = new MainPage();
                // A notification saved under "alerttoshow" is deserialised and handed to the new
                // MainPage, so it appears once the page is shown.
                var s = Settings.GetString("alerttoshow");
                if (!string.IsNullOrEmpty(s))
                {
                    var deserializedNt = JsonConvert.DeserializeObject<NotificationItem>(s);
                    if (deserializedNt != null)
                    {
                        App.MainPageIsVisible = true;
                        mp.handleDisplayNotificationAlert(deserializedNt);
                    }
                }
                // If the download page is already in the stack, MainPage goes on top of it.
                // Otherwise MainPage is pushed and the download page inserted beneath it, so going
                // back from a toolkit returns to the list.
                if (Navigation.NavigationStack.Any(p => p is DownloadToolkit))
                {
                    await Navigation.PushAsync(mp, false);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushAsync(mp, false);
                        Navigation.InsertPageBefore(_downloadPage, mp);
                    });
                }

                if (Navigation.NavigationStack.Any(p => p is WelcomePage))
                {
                    // Removes the welcome page after 2 seconds, on Android or on iOS with a major
                    // version above 8. The callback returns false, so the timer fires once.
                    Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
                    {
                        if (_welcomePage != null)
                        {
                            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android || CrossDeviceInfo.Current.VersionNumber.Major > 8)
                            {
                                Navigation.RemovePage(_welcomePage);
                            }
                        }
                        return false; // True = Repeat again, False = Stop the timer
                    });
                }
            }
            else
            {
                // With no toolkit selected, the stack is reset to the root and the download list
                // is shown.
                await Navigation.PopToRootAsync(false);
                await Navigation.PushAsync(_downloadPage, false);
            }

            IsBranchLoading = false;
        }

        private async Task InitAsync()
        {
            IDatabaseService _ds = DependencyService.Get<IDatabaseService>();
            if (Connection != null)
            {
                do
                {
                    await _ds.InitialiseAsync();
                }
                while (Connection == null);
            }
            IDataRepositoryService _repo = DependencyService.Get<IDataRepositoryService>();
            // With no toolkits stored, the loop repeats until at least one exists. Each pass
            // probes reachability (up to 2 s) and fetches data when the host answers. Once Retry1
            // passes RetryLimit, every failed pass awaits an alert, so the loop pauses until the
            // user dismisses it.
            int toolkitcount = await _repo.GetToolkitCount();
            if (toolkitcount == 0)
            {
                System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
                do
                {
                    IsConnected = await CrossConnectivity.Current.IsRemoteReachable(RemoteReachableHost, 80, 2000);
                    if (IsConnected)
                    {
                        Retry1 = 0;
                        await Webservice.GetData();
                        toolkitcount = await _repo.GetToolkitCount();
                    }
                    else
                    {
                        Retry1 += 1;

                        if (Retry1 > RetryLimit)
                        {
                            await MainPage.DisplayAlert("Error", "Unable to find Network, Network is required for initial toolkit setup", "RETRY");
                        }

                    }

                }
                while (toolkitcount == 0);
            }
            // Runs only when KEY_HASSETTINGS is "true" (case-insensitive). If an installed version
            // exists (above -1) and differs from the bundled one, for example bundled 3 and
            // installed 2, StartDownloadToolEvent is published with -1 through the startup page's
            // aggregator. An installed value of -1 publishes nothing.
            var hasSettingsS = ConstantsService.GetConstant("KEY_HASSETTINGS");
            if (!string.IsNullOrEmpty(hasSettingsS) && hasSettingsS.ToLower() == "true")
            {
                //check for new settings
                var newsettingsversion = Convert.ToInt32(ConstantsService.GetConstant("KEY_SETTINGS_VERSION"));
                var existingsettingsversion = ConstantsService.GetIntConstant("KEY_SETTINGS_INSTALLED_VERSION", -1);
                if (existingsettingsversion > -1)
                {
                    if (newsettingsversion != existingsettingsversion)// check for new settings version
                    {
                        (_startupPage.BindingContext as ViewModelBase).EventAggregator.GetEvent<Events.StartDownloadToolEvent>().Publish(-1);
                    }
                }
            }
        }

        private void setupevents()
        {
            // Incoming messages are republished as DisplayNotificationAlertEvent. This requires
            // eventAggregator to be created before this runs, as OnInitialized does.
            eventAggregator.GetEvent<OnMessageReceivedEvent>().Subscribe((obj) =>
            {
                handleOnMessageReceivedEvent(obj);
            });
        }
        private void handleOnMessageReceivedEvent(NotificationItem nt)
        {
            eventAggregator.GetEvent<Events.DisplayNotificationAlertEvent>().Publish(nt);
        }

        private static async Task ShowDisclaimer()
        {
            // The stored disclaimer is compared with the web service's. An empty or null web
            // response changes nothing. A changed text, or one never accepted, resets acceptance,
            // stores the new text, and shows it in a new MainPage pushed modally.
            string disclaimerLocal = Settings.Disclaimer;
            string disclaimerwebservice = await Webservice.GetDisclaimer();
            var newDisclaimer = !disclaimerLocal.Equals(disclaimerwebservice);
            if (disclaimerwebservice == null || disclaimerwebservice == "")
            {
                // do nothing
            }
            else if (newDisclaimer || !Settings.DisclaimerAccepted)
            {
                Settings.DisclaimerAccepted = false;
                Settings.Disclaimer = disclaimerwebservice;
                var d = new Disclaimer() { html = disclaimerwebservice };
                var mp = new MainPage();
                MainPageIsVisible = true;
                mp.handleDisplayDisclaimer(d);
                await Navigation.PushModalAsync(mp, false);
            }
        }

        public static void SetupLocalWebServer()
        {
            // Any existing server is disposed before a new one starts on the file service's web
            // root. Repeated calls from OnStart and OnResume therefore replace the old server
            // rather than adding a second one.
            if (localWebServer != null)
            {
                localWebServer.Dispose();
            }
            localWebServer = new LocalWebServer.LocalWebServer(Xamarin.Forms.DependencyService.Get<IFileService>().GetWebRoot());
            localWebServer.StartWebServer();
        }
    }
}
