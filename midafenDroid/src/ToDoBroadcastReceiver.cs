/*
 * Receives GCM message, registration-callback and library-retry broadcasts for the app's package
 * and hands them through the Gcm.Client base class to PushHandlerService. MainActivity passes
 * senderIDs to GcmClient.Register.
 */
using Android.App;
using Android.Content;
using Gcm.Client;

namespace midafen.Droid
{
    /// <summary>
    /// The permission limits delivery to senders that hold the GCM intents permission.
    /// </summary>
    [BroadcastReceiver(Permission = Gcm.Client.Constants.PERMISSION_GCM_INTENTS)]
    [IntentFilter(new string[] { Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE }, Categories = new string[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new string[] { Gcm.Client.Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new string[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new string[] { Gcm.Client.Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new string[] { "@PACKAGE_NAME@" })]
    public class ToDoBroadcastReceiver : GcmBroadcastReceiverBase<PushHandlerService>
    {
        // The GCM sender id (Google project number) is not in the repository; this is a placeholder.
        public const string SENDER_ID = "000000000000";

        public static string[] senderIDs = new string[] { SENDER_ID };
    }
}
