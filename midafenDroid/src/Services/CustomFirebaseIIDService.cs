/*
 * Receives Firebase instance-id token refreshes, saves the new token in settings and reports it,
 * together with the stored device id, to the web service.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Firebase.Iid;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace midafen.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class CustomFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "CustomFirebaseIIDService";
        public override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Log.Debug(TAG, "Refreshed token: " + refreshedToken);
            // Sending runs on a task that OnTokenRefresh does not wait for, so the callback
            // returns before the server call finishes.
            Task.Factory.StartNew(async () =>
            {
                await SendRegistrationToServer(refreshedToken);
            });
        }
        async Task SendRegistrationToServer(string token)
        {
            Helpers.Settings.SetString("DROID_DEVICETOKEN", token);
            var deviceid = Helpers.Settings.GetString("DeviceId");
            // Every registration from here passes the platform string droid and an empty fourth
            // argument.
            await Webservice.RegisterForNotification(token, deviceid, "droid", "");
        }
    }
}
