// Service stand-in for the legacy GCM client component (Gcm.Client). Not the real component: the
// headless device plays Google's GCM service: Register issues a registration id to the app's
// GcmServiceBase (OnRegistered), and Midafen.Device.Phone.DeliverGcm hands it messages (OnMessage).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Gcm.Client
{
	public static class Constants
	{
		public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION";
		public const string INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY";
		public const string INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE";
		public const string EXTRA_REGISTRATION_ID = "registration_id";
		public const string EXTRA_UNREGISTERED = "unregistered";
		public const string EXTRA_ERROR = "error";
		public const string PERMISSION_GCM_INTENTS = "com.google.android.c2dm.permission.SEND";
	}

	/// <summary>The app's GCM intent service: GCM calls these on a worker thread.</summary>
	public abstract class GcmServiceBase : Service
	{
		protected GcmServiceBase(params string[] senderIds) { SenderIds = senderIds ?? new string[0]; }
		public string[] SenderIds { get; }

		protected abstract void OnMessage(Context context, Intent intent);
		protected abstract void OnError(Context context, string errorId);
		protected abstract void OnRegistered(Context context, string registrationId);
		protected abstract void OnUnRegistered(Context context, string registrationId);

		/// <summary>The broadcast from GCM, dispatched as GCMBaseIntentService does.</summary>
		internal void Dispatch(Intent intent)
		{
			switch (intent.Action)
			{
				case Constants.INTENT_FROM_GCM_MESSAGE:
					OnMessage(this, intent);
					break;
				case Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK:
					var error = intent.GetStringExtra(Constants.EXTRA_ERROR);
					var id = intent.GetStringExtra(Constants.EXTRA_REGISTRATION_ID);
					var unregistered = intent.GetStringExtra(Constants.EXTRA_UNREGISTERED);
					if (error != null) OnError(this, error);
					else if (unregistered != null) OnUnRegistered(this, unregistered);
					else OnRegistered(this, id);
					break;
			}
		}
	}

	/// <summary>The app's GCM broadcast receiver: it hands every GCM intent to its service T.</summary>
	public abstract class GcmBroadcastReceiverBase<T> : BroadcastReceiver where T : GcmServiceBase
	{
		public override void OnReceive(Context context, Intent intent)
		{
			var service = (T)Activator.CreateInstance(typeof(T), true);
			service.OnCreate();
			service.Dispatch(intent);
		}
	}

	public static class GcmClient
	{
		static readonly object Gate = new object();

		/// <summary>The id GCM gives at the next registration (settable by tests).</summary>
		public static string NextRegistrationId { get; set; } = "APA91bHeadlessPhoneRegistrationId0001";
		/// <summary>Sender ids passed to Register, newest last.</summary>
		public static List<string[]> Registrations { get; } = new List<string[]>();

		public static void CheckDevice(Context context) { }
		public static void CheckManifest(Context context) { }

		/// <summary>Registers with GCM: the app's receiver service gets OnRegistered(id) on a worker thread.</summary>
		public static void Register(Context context, params string[] senderIds)
		{
			string id;
			lock (Gate)
			{
				Registrations.Add(senderIds ?? new string[0]);
				id = NextRegistrationId;
			}
			var intent = new Intent(Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK);
			intent.PutExtra(Constants.EXTRA_REGISTRATION_ID, id);
			Midafen.Device.Phone.RunInBackground(() => Broadcast(intent));
		}

		/// <summary>Device side: a GCM message with the data as string extras, to the app's receiver.</summary>
		public static void DeliverMessage(IDictionary<string, string> data)
		{
			var intent = new Intent(Constants.INTENT_FROM_GCM_MESSAGE);
			foreach (var kv in data ?? new Dictionary<string, string>()) intent.PutExtra(kv.Key, kv.Value);
			if (intent.Extras == null) intent.PutExtras(new Android.OS.Bundle());
			Broadcast(intent);
		}

		static void Broadcast(Intent intent)
		{
			var receivers = Midafen.Device.Phone.AppTypes(typeof(BroadcastReceiver))
				.Where(t => IsGcmReceiver(t)).ToList();
			if (receivers.Count == 0) { Android.Util.Log.Warn("GCMBroadcastReceiver", "No GcmBroadcastReceiverBase<T> in the app: " + intent.Action + " dropped"); return; }
			foreach (var t in receivers)
			{
				var r = (BroadcastReceiver)Activator.CreateInstance(t);
				r.OnReceive(Application.Context, intent);
			}
		}

		static bool IsGcmReceiver(Type t)
		{
			for (var b = t; b != null; b = b.BaseType)
				if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(GcmBroadcastReceiverBase<>)) return true;
			return false;
		}
	}
}
