/*
 * Turns incoming Firebase data messages into a NotificationItem and publishes it on the shared app
 * event aggregator while the app is in the foreground; no system notification is posted here.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Firebase.Messaging;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using System;
using System.Collections.Generic;

namespace midafen.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class CustomFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "CustomFirebaseMessagingService";
        public override void OnMessageReceived(RemoteMessage message)
        {
            // The id defaults to "1", so a message without an id key still converts, to 1. A
            // non-numeric id makes Convert.ToInt32 throw FormatException.
            string id = "1";
            string title = "";
            string body = "";
            
            // Keys must match exactly. Description and body both set the body, so when both are
            // present the one enumerated last wins.
            foreach (KeyValuePair<string, string> item in message.Data)
            {
                if(item.Key == "id") { id = item.Value; }
                if (item.Key == "title") { title = item.Value; }
                if (item.Key == "description") { body = item.Value; }
                if (item.Key == "body") { body = item.Value; }
            }
            
            var notification = new Models.NotificationItem
            {
                id = Convert.ToInt32(id),
                title = title,
                message = body,
                mainmessage = ""
            };

            // When the process is not in the foreground the message is dropped by this method.
            // mainmessage is left empty here, unlike the GCM path, which fills it with the body.
            if (isApplicationInTheBackground() == false)
            {
                App.eventAggregator.GetEvent<Events.DisplayNotificationAlertEvent>().Publish(notification);
            }
        }
        // Any importance other than Foreground counts as background.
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
    }
}
