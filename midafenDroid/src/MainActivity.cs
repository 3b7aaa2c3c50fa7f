/*
 * Android entry activity that prepares the shared Xamarin.Forms app and then handles the platform
 * side of push notifications, downloads and external links. OnCreate records the screen metrics in
 * App, creates the notification channel, stores any alert id from the launching intent, starts
 * Branch, subscribes to events and loads the app. It then keeps polling for the database
 * connection before it registers with GCM. Downloads started by the shared code's events get one
 * cancellation token, and OnDestroy cancels it. subscribeEvents runs after App is constructed and
 * finds the aggregator through App._downloadPage; when that is still null, no handler is attached.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Gcm.Client;
using midafen.Events;
using midafen.Helpers;
using midafen.Models;
using Newtonsoft.Json;
using Prism;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace midafen.Droid
{
    /// <summary>
    /// SingleTop makes a launch that finds this activity on top arrive through OnNewIntent instead
    /// of creating a second instance. The listed ConfigurationChanges make a rotation call
    /// OnConfigurationChanged instead of recreating the activity.
    /// </summary>
    [Activity(Label = "midafen", Icon = "@mipmap/ic_launcher", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Fixed values passed to App.StatusbarHeight and App.ToolbarHeight rather than values
        /// measured on the device.
        /// </summary>
        const int STATUSBAR_HEIGHT = 24;
        const int TOOLBAR_HEIGHT = 56;

        /// <summary>
        /// The running activity; it also keeps the event subscribers below alive (Prism holds them
        /// weakly).
        /// </summary>
        public static MainActivity Current { get; private set; }

        /// <summary>
        /// Set by subscribeEvents and left null when no aggregator is found; the null-conditional
        /// calls in OnConfigurationChanged and OnDestroy then publish nothing.
        /// </summary>
        IEventAggregator _eventAggregator;
        /// <summary>
        /// A single source for the activity's lifetime; each download started below takes its
        /// token, so cancelling it in OnDestroy reaches all of them.
        /// </summary>
        CancellationTokenSource _cancellation = new CancellationTokenSource();

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Current = this;
            // Forms.Init has to run before App is created and before LoadApplication.
            Forms.Init(this, bundle);

            // Pixel sizes at creation time; after a rotation, OnConfigurationChanged publishes the
            // new sizes as RotatedEvent.
            var metrics = Resources.DisplayMetrics;
            App.ScreenWidth = metrics.WidthPixels;
            App.ScreenHeight = metrics.HeightPixels;
            App.ScreenDensity = metrics.Density;
            App.StatusbarHeight = STATUSBAR_HEIGHT;
            App.ToolbarHeight = TOOLBAR_HEIGHT;

            // The channel must exist before anything is posted, because Android 8 and later drop a
            // notification whose channel is missing.
            createNotificationChannel();

            // A tap on a system notification starts the app with the alert id; the app shows the
            // alert stored under "alerttoshow" once a toolkit page appears.
            storeNotification(Intent);

            // AndroidInitializer adds no platform registrations to the container.
            var app = new App(new AndroidInitializer());
            // Branch starts the session that hands the link the app was opened with to the app.
            BranchXamarinSDK.BranchAndroid.Init(this, ConstantsService.GetBranchKey(), app);
            subscribeEvents();
            LoadApplication(app);

            // This is async void, so OnCreate returns at once while the connection polling
            // continues.
            registerWithGcmAsync();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // With a valid id, the alert is stored for the toolkit page and also published
            // straight away as OnMessageReceivedEvent. Note that this uses App.eventAggregator,
            // not the field that subscribeEvents sets.
            var notification = storeNotification(intent);
            if (notification != null && App.eventAggregator != null)
            {
                App.eventAggregator.GetEvent<OnMessageReceivedEvent>().Publish(notification);
            }
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // The sizes are read again after the change, so a 1080 by 1920 portrait screen is
            // reported as 1920 by 1080 after turning to landscape.
            _eventAggregator?.GetEvent<RotatedEvent>().Publish(new Dimension { Width = Resources.DisplayMetrics.WidthPixels, Height = Resources.DisplayMetrics.HeightPixels });
        }

        protected override void OnDestroy()
        {
            // DestroyEvent is published before the token is cancelled, so its subscribers run
            // while downloads may still be in progress.
            _eventAggregator?.GetEvent<DestroyEvent>().Publish();
            _cancellation.Cancel();
            base.OnDestroy();
        }

        void createNotificationChannel()
        {
            // NotificationChannel exists only from API 26 (O), and older versions need no channel.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel("general", "General", NotificationImportance.Default);
                var manager = GetSystemService(NotificationService) as NotificationManager;
                manager?.CreateNotificationChannel(channel);
            }
        }

        /// <summary>
        /// A missing intent, a missing extra or a non-numeric one such as "abc" returns null and
        /// stores nothing. An extra of "42" stores and returns alert 42 titled "Alert".
        /// </summary>
        NotificationItem storeNotification(Intent intent)
        {
            var id = intent?.GetStringExtra("id");
            if (string.IsNullOrEmpty(id) || !int.TryParse(id, out int alertid))
            {
                return null;
            }
            // MainPage shows a stored alert only when it has a title.
            var notification = new NotificationItem { id = alertid, title = "Alert", message = "", mainmessage = "" };
            // This overwrites any earlier stored alert, so only the latest tap is kept.
            Settings.SetString(Common.ALERT_TO_SHOW, JsonConvert.SerializeObject(notification));
            return notification;
        }

        /// <summary>
        /// Subscribers of the events that the shared code publishes on the container aggregator
        /// (the one view models get) and that nothing else handles.
        /// </summary>
        void subscribeEvents()
        {
            // The container's singleton, as App itself reaches it (PrismApplication has no public
            // Container here).
            _eventAggregator = App._downloadPage?.ViewModel?.EventAggregator;
            if (_eventAggregator == null)
            {
                return;
            }
            _eventAggregator.GetEvent<StartDownloadToolkitEvent>().Subscribe(handleStartDownloadToolkit);
            _eventAggregator.GetEvent<StartDownloadToolEvent>().Subscribe(handleStartDownloadTool);
            _eventAggregator.GetEvent<RegisterNotificationEvent>().Subscribe(handleRegisterNotification);
            _eventAggregator.GetEvent<OpenExternalUrlEvent>().Subscribe(handleOpenExternalUrl);
        }

        /// <summary>
        /// Exceptions from the download are logged and swallowed instead of escaping the async void
        /// handler. Task.Run moves the download off the publisher's thread.
        /// </summary>
        async void handleStartDownloadToolkit(int toolkitid)
        {
            try
            {
                DependencyService.Get<IFileService>().ConsoleWrite($"MainActivity : download toolkit {toolkitid}");
                var token = _cancellation.Token;
                await Task.Run(() => DependencyService.Get<IDownloadService>().downloadToolkitAsync(toolkitid, token));
            }
            catch (Exception ex)
            {
                DependencyService.Get<IFileService>().ConsoleWrite($"MainActivity : toolkit {toolkitid} download failed: {ex.Message}");
            }
        }

        async void handleStartDownloadTool(int toolid)
        {
            try
            {
                DependencyService.Get<IFileService>().ConsoleWrite($"MainActivity : download tool {toolid}");
                var token = _cancellation.Token;
                // The file name is looked up before the download starts; if the lookup fails, the
                // failure is logged below and no download begins.
                var filename = await DependencyService.Get<IDataRepositoryService>().getToolOnlinesFilenameAsync(toolid);
                await Task.Run(() => DependencyService.Get<IDownloadService>().downloadToolAsync(false, toolid, filename, 0f, 1f, token, null));
            }
            catch (Exception ex)
            {
                DependencyService.Get<IFileService>().ConsoleWrite($"MainActivity : tool {toolid} download failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers again with GCM; PushHandlerService.OnRegistered then registers with the
        /// notification hub under the installed toolkits' ids.
        /// </summary>
        void handleRegisterNotification(List<string> tags)
        {
            GcmClient.Register(this, ToDoBroadcastReceiver.senderIDs);
        }

        async void handleOpenExternalUrl(string url)
        {
            try
            {
                // Any exception from the launcher is logged below and not rethrown.
                await Xamarin.Essentials.Launcher.OpenAsync(url);
            }
            catch (Exception ex)
            {
                DependencyService.Get<IFileService>().ConsoleWrite($"MainActivity : cannot open {url}: {ex.Message}");
            }
        }

        /// <summary>
        /// PushHandlerService.OnRegistered reads the installed toolkits from the database, so GCM
        /// registration waits until the app has opened it.
        /// </summary>
        async void registerWithGcmAsync()
        {
            try
            {
                // Checks every 200 ms, up to 300 times, which is about 60 seconds. If there is
                // still no connection after that, registration is skipped without logging.
                for (int i = 0; i < 300 && App.Connection == null; i++)
                {
                    await Task.Delay(200);
                }
                if (App.Connection == null)
                {
                    return;
                }
                // Any exception from these checks or from the registration is logged in the catch
                // below.
                GcmClient.CheckDevice(this);
                GcmClient.CheckManifest(this);
                GcmClient.Register(this, ToDoBroadcastReceiver.senderIDs);
            }
            catch (Exception ex)
            {
                DependencyService.Get<IFileService>().ConsoleWrite($"MainActivity : GCM registration failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Passed to App in OnCreate; it registers no platform types with the container.
    /// </summary>
    public class AndroidInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
