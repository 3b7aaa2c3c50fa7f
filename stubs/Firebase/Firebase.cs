// Service stand-in for the legacy Xamarin.Firebase.Messaging / Xamarin.Firebase.Iid packages (FCM on
// the phone). Not the real Firebase SDK: the headless device (Midafen.Device.Phone.DeliverFirebase /
// RefreshToken) plays Google Play services and hands data messages and tokens to the app's services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;

namespace Firebase.Messaging
{
	/// <summary>A data message as FCM delivers it.</summary>
	public class RemoteMessage : Java.Lang.Object
	{
		public RemoteMessage(IDictionary<string, string> data)
		{
			Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
		}
		public IDictionary<string, string> Data { get; }
	}

	public class FirebaseMessagingService : Service
	{
		public virtual void OnMessageReceived(RemoteMessage message) { }
		public virtual void OnNewToken(string token) { }

		/// <summary>Device side: the app's messaging service (the one filtering MESSAGING_EVENT) gets the data message.</summary>
		public static void DeliverToApp(IDictionary<string, string> data)
		{
			var types = Midafen.Device.Phone.AppTypes(typeof(FirebaseMessagingService));
			var type = types.FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions?.Contains("com.google.firebase.MESSAGING_EVENT") == true))
				?? types.FirstOrDefault();
			if (type == null) { Android.Util.Log.Warn("FirebaseMessaging", "No FirebaseMessagingService in the app: message dropped"); return; }
			var service = (FirebaseMessagingService)Activator.CreateInstance(type);
			service.OnCreate();
			service.OnMessageReceived(new RemoteMessage(data));
		}
	}
}

namespace Firebase.Iid
{
	public sealed class FirebaseInstanceId : Java.Lang.Object
	{
		public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();
		/// <summary>The current FCM token (null until the device issues one).</summary>
		public string Token { get; set; }
		public string Id { get; } = "headless-" + Environment.MachineName.ToLowerInvariant();
	}

	[Obsolete("FirebaseInstanceIdService is deprecated; it is kept for the app's existing code.")]
	public class FirebaseInstanceIdService : Service
	{
		public virtual void OnTokenRefresh() { }

		/// <summary>Device side: a new token is issued; the app's instance-id services (and messaging services' OnNewToken) hear of it.</summary>
		public static void RefreshInApp(string token)
		{
			FirebaseInstanceId.Instance.Token = token;
			foreach (var t in Midafen.Device.Phone.AppTypes(typeof(FirebaseInstanceIdService)))
			{
				var s = (FirebaseInstanceIdService)Activator.CreateInstance(t);
				s.OnCreate();
				s.OnTokenRefresh();
			}
			foreach (var t in Midafen.Device.Phone.AppTypes(typeof(Firebase.Messaging.FirebaseMessagingService)))
			{
				if (t.GetMethod(nameof(Firebase.Messaging.FirebaseMessagingService.OnNewToken))?.DeclaringType == typeof(Firebase.Messaging.FirebaseMessagingService)) continue;
				var s = (Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(t);
				s.OnCreate();
				s.OnNewToken(token);
			}
		}
	}
}
