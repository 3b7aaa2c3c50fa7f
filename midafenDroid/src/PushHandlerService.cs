/*
 * Handles the older GCM push path for Android. On registration it saves the registration id and
 * registers the device with an Azure Notification Hub, tagged with the app's installed toolkit
 * ids. On each incoming message it checks the message's toolkitid against that same installed
 * list, reads id, title and body from the extras, posts a system notification and publishes the
 * message on the shared app event aggregator. A message aimed at a toolkit not installed here is
 * dropped.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Gcm.Client;
using midafen.Droid;
using midafen.Helpers;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WindowsAzure.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Permission(Name = "midafen.Droid.permission.C2D_MESSAGE")]
[assembly: UsesPermission(Name = "android.permission.GET_ACCOUNTS")]
[assembly: UsesPermission(Name = "android.permission.INTERNET")]
[assembly: UsesPermission(Name = "android.permission.WAKE_LOCK")]

namespace midafen.Droid
{
    [Service]
    public class PushHandlerService : GcmServiceBase
    {
        #region Constructors
        public PushHandlerService() : base(ToDoBroadcastReceiver.senderIDs) { }
        #endregion

        #region Methods
        /// <summary>
        /// Works in three stages: decide whether the message applies to this device, pull id, title
        /// and body out of the extras, then notify and publish.
        /// </summary>
        protected async override void OnMessage(Context context, Intent intent)
        {
            string message = "";
            string title = "";
            string alert = string.Empty;
            string id = string.Empty;
            string toolkitid = string.Empty;
            bool allowsend = false;
            string body = String.Empty;

            // A message with no toolkitid is for every device. One that has it goes through only
            // when it exactly matches an installed toolkit id, and an empty toolkitid leaves
            // allowsend false.
            if (intent.Extras.ContainsKey("toolkitid"))
            {
                toolkitid = intent.Extras.Get("toolkitid").ToString();
                if (!string.IsNullOrEmpty(toolkitid))
                {
                    List<string> installedTags = await DependencyService.Get<IDataRepositoryService>().GetInstalledToolkitIds();
                    foreach (string tag in installedTags)
                    {
                        if (tag == toolkitid)
                        {
                            allowsend = true;
                        }
                    }
                }
            }
            else
            {
                allowsend = true;
            }

            if (intent.Extras != null)
            {
                // Keys are read in key-set order, and a later match overwrites an earlier one. id
                // and description must match exactly, while any key containing title or body
                // counts, so a message with both description and body ends up with whichever key
                // is visited last.
                foreach (var key in intent.Extras.KeySet())
                {
                    var value = intent.Extras.GetString(key);
                    if (key.ToString() == "id")
                    {
                        id = value;
                    }
                    if (key.ToString().Contains("title"))
                    {
                        title = value;
                    }
                    if (key.ToString() == "description")
                    {
                        body = value;
                    }
                    if (key.ToString().Contains("body"))
                    {
                        body = value;
                    }
                }
            }
            // Without an id extra nothing is shown or published, even when the toolkit check
            // passed.
            if(intent.Extras.ContainsKey("id") && allowsend == true )
            {                
                var manager = GetSystemService(NotificationService) as NotificationManager;
                var resultIntent = new Intent(context, typeof(MainActivity));
                resultIntent.SetFlags(ActivityFlags.SingleTop);

                resultIntent.PutExtra("id", id);

                // Request code 0: later messages reuse the same pending intent, with this message's "id" extra.
                var pending = PendingIntent.GetActivity(context, 0, resultIntent, PendingIntentFlags.UpdateCurrent);
                // Android O and later need a notification channel, so that branch builds with the
                // general channel; older versions use the compat builder without one.
                if (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.O)
                {
                    var builder = new NotificationCompat.Builder(context);
                    builder.SetAutoCancel(true);
                    builder.SetContentTitle(title);
                    builder.SetContentText(body);
                    builder.SetSmallIcon(Resource.Mipmap.ic_launcher);

                    builder.SetContentIntent(pending);
                    var notification = builder.Build();
                    // The notification is posted only when the process importance is Foreground.
                    // Id 100 is fixed, so each new notification replaces the previous one.
                    if (isApplicationInTheBackground() == false)
                    {
                        manager.Notify(100, notification);
                    }
                }
                else
                {
                    var builder = new Notification.Builder(context, "general");

                    builder.SetAutoCancel(true);
                    builder.SetContentTitle(title);
                    builder.SetContentText(body);
                    builder.SetSmallIcon(Resource.Mipmap.ic_launcher);

                    builder.SetContentIntent(pending);
                    var notification = builder.Build();
                    if (isApplicationInTheBackground() == false)
                    {
                        manager.Notify(100, notification);
                    }
                }
                // The event is published whatever the foreground state. Convert.ToInt32 turns "42"
                // into 42 but throws FormatException on a non-numeric id such as "abc".
                if (!String.IsNullOrEmpty(id))
                {
                    var notification = new Models.NotificationItem
                    {
                        id = Convert.ToInt32(id),
                        message = body,
                        mainmessage = body
                    };
                    App.eventAggregator.GetEvent<Events.DisplayNotificationAlertEvent>().Publish(notification);
                }
            }
        }

        /// <summary>
        /// GetMyMemoryState fills the info for this process; any importance other than Foreground
        /// counts as background here.
        /// </summary>
        private bool isApplicationInTheBackground()
        {
            var state = false;
            ActivityManager.RunningAppProcessInfo myProcess = new ActivityManager.RunningAppProcessInfo();
            ActivityManager.GetMyMemoryState(myProcess);
            if (myProcess.Importance != Importance.Foreground)
            {
                state = true;
            }
            return state;
        }
        protected override void OnError(Context context, string errorId)
        {
        }

        /// <summary>
        /// The registration id is saved to settings before the hub call, so it is kept even if hub
        /// registration fails.
        /// </summary>
        protected async override void OnRegistered(Context context, string registrationId)
        {
            eventAggregator = App.eventAggregator;
            Settings.SetString("DROID_REGISTRATION_ID", registrationId);

            Hub = new NotificationHub(ConstantsService.GetConstant("NOTIFICATIONHUB_PATH"), ConstantsService.GetConstant("NOTIFICATIONHUB_CONNECTIONSTRING"), this);
            List<string> installedTags = await DependencyService.Get<IDataRepositoryService>().GetInstalledToolkitIds();
            List<string> deviceInstallationTags = new List<string>();
            // With no toolkits installed, the register call gets this one-item list. Otherwise the
            // installed ids replace it entirely, so two installed toolkits give exactly those two
            // tags.
            deviceInstallationTags.Add("");
            if (installedTags.Count > 0)
            {
                deviceInstallationTags = installedTags;
            }

            try
            {
                Registration hubRegistration = Hub.Register(registrationId, deviceInstallationTags.ToArray());
            }
            catch (Exception ex)
            {
                // A failed hub registration is only logged; the method returns normally and the
                // stored id stays.
                DependencyService.Get<IFileService>().ConsoleWrite($"The device has Problem to Register. Error: {ex.Message}");
            }
        }
        protected override void OnUnRegistered(Context context, string registrationId)
        {
        }
        private void registerAndroidTags()
        {
        }
        #endregion
        public static string RegistrationID { get; private set; }

        public Prism.Events.IEventAggregator eventAggregator;

        private NotificationHub Hub { get; set; }
    }
}
