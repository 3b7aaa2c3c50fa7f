// Device stand-in for Android.App of Mono.Android: Activity, Service, Application, notifications,
// PendingIntent, ActivityManager and the manifest attributes. Not the real Mono.Android: the
// headless device (Midafen.Device.Phone) drives the lifecycle and keeps what was posted.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
	// ---- manifest attributes (recorded only) ----
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
		public Android.Content.PM.LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class ServiceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public string Permission { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
	}

	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true)]
	public sealed class PermissionAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
	}

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class UsesPermissionAttribute : Attribute
	{
		public UsesPermissionAttribute() { }
		public UsesPermissionAttribute(string name) { Name = name; }
		public string Name { get; set; }
		public int MaxSdkVersion { get; set; }
	}

	// ---- application, activity, service ----
	public class Application : ContextWrapper
	{
		static readonly Application s_context = new Application();
		/// <summary>The application context of the device.</summary>
		public static Context Context => s_context;

		/// <summary>Runs the action on the device's main thread (Android's main looper).</summary>
		public static void SynchronizationContextPost(Action action) => Midafen.Device.MainLoop.Current.Post(action);
	}

	public class Activity : ContextWrapper
	{
		Intent _intent;
		public Intent Intent { get => _intent ??= new Intent(); set => _intent = value; }
		public bool IsFinishing { get; private set; }
		public bool IsDestroyed { get; private set; }
		public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; }
		public Activity Parent => null;
		public override Context ApplicationContext => Application.Context;

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPostResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
		public virtual void OnTrimMemory(int level) { }

		/// <summary>Hardware back with nothing left to handle: the activity finishes.</summary>
		public virtual void OnBackPressed() => Finish();

		public virtual void Finish()
		{
			if (IsFinishing) return;
			IsFinishing = true;
			Midafen.Device.Phone.OnActivityFinishing(this);
		}

		// The device calls the lifecycle through these (the overrides are protected).
		internal void PerformCreate(Bundle b) => OnCreate(b);
		internal void PerformStart() => OnStart();
		internal void PerformRestart() => OnRestart();
		internal void PerformResume() { OnResume(); OnPostResume(); }
		internal void PerformPause() => OnPause();
		internal void PerformStop() => OnStop();
		internal void PerformDestroy() { IsDestroyed = true; OnDestroy(); }
		internal void PerformNewIntent(Intent i) => OnNewIntent(i);
		internal void PerformSaveInstanceState(Bundle b) => OnSaveInstanceState(b);
	}

	public abstract class Service : ContextWrapper
	{
		public virtual void OnCreate() { }
		public virtual void OnDestroy() { }
		/// <summary>
		/// This stub does nothing here, unlike Android, which stops the service.
		/// </summary>
		public void StopSelf() { }
	}

	// ---- notifications ----
	public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance)
		{
			Id = id; Name = name; Importance = importance;
		}
		public string Id { get; }
		public string Name { get; set; }
		public string Description { get; set; }
		public NotificationImportance Importance { get; set; }
		public override string ToString() => $"NotificationChannel {Id} \"{Name}\" {Importance}";
	}

	/// <summary>A built notification; the device keeps the ones posted through NotificationManager.Notify.</summary>
	public class Notification : Java.Lang.Object
	{
		public string ChannelId { get; internal set; }
		public string Title { get; internal set; }
		public string Text { get; internal set; }
		public int SmallIcon { get; internal set; }
		public bool AutoCancel { get; internal set; }
		public PendingIntent ContentIntent { get; set; }
		public int Priority { get; internal set; }
		/// <summary>Which builder made it: "Notification.Builder" or "NotificationCompat.Builder".</summary>
		public string BuiltBy { get; internal set; }

		public override string ToString() => $"Notification[{ChannelId ?? "-"}] \"{Title}\": {Text}";

		public class Builder : Java.Lang.Object
		{
			readonly Notification _n = new Notification { BuiltBy = "Notification.Builder" };

			[Obsolete("Use Builder(Context, string channelId) from API 26")]
			public Builder(Context context) { }
			public Builder(Context context, string channelId) { _n.ChannelId = channelId; }

			public Builder SetAutoCancel(bool autoCancel) { _n.AutoCancel = autoCancel; return this; }
			public Builder SetContentTitle(string title) { _n.Title = title; return this; }
			public Builder SetContentText(string text) { _n.Text = text; return this; }
			public Builder SetSmallIcon(int icon) { _n.SmallIcon = icon; return this; }
			public Builder SetContentIntent(PendingIntent intent) { _n.ContentIntent = intent; return this; }
			public Builder SetPriority(int priority) { _n.Priority = priority; return this; }
			public Notification Build() => new Notification
			{
				BuiltBy = _n.BuiltBy, ChannelId = _n.ChannelId, Title = _n.Title, Text = _n.Text, SmallIcon = _n.SmallIcon,
				AutoCancel = _n.AutoCancel, ContentIntent = _n.ContentIntent, Priority = _n.Priority,
			};
		}
	}

	/// <summary>One Notify call as the device saw it.</summary>
	public sealed class PostedNotification
	{
		public int Id { get; internal set; }
		public string Tag { get; internal set; }
		public Notification Notification { get; internal set; }
		public DateTime Time { get; internal set; }
		/// <summary>Still shown (not cancelled nor replaced by a later Notify with the same id and tag).</summary>
		public bool Active { get; internal set; }
		public override string ToString() => $"#{Id}{(Tag == null ? "" : " " + Tag)} {Notification}{(Active ? "" : " (gone)")}";
	}

	/// <summary>The device's notification service: keeps channels and every posted notification.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		internal static NotificationManager Instance { get; } = new NotificationManager();
		static readonly object Gate = new object();
		static readonly List<PostedNotification> s_posted = new List<PostedNotification>();
		static readonly Dictionary<string, NotificationChannel> s_channels = new Dictionary<string, NotificationChannel>();

		/// <summary>Every Notify call since the last Reset, oldest first.</summary>
		public static IReadOnlyList<PostedNotification> Posted { get { lock (Gate) return s_posted.ToList(); } }
		/// <summary>The notifications currently shown.</summary>
		public static IReadOnlyList<PostedNotification> Shown { get { lock (Gate) return s_posted.Where(p => p.Active).ToList(); } }

		public static void Reset() { lock (Gate) { s_posted.Clear(); s_channels.Clear(); } }

		public void CreateNotificationChannel(NotificationChannel channel)
		{
			lock (Gate) s_channels[channel.Id] = channel;
			Android.Util.Log.Debug("NotificationManager", "channel " + channel);
		}

		public void Notify(int id, Notification notification) => Notify(null, id, notification);

		public void Notify(string tag, int id, Notification notification)
		{
			if (notification == null) throw new ArgumentNullException(nameof(notification));
			lock (Gate)
			{
				foreach (var p in s_posted.Where(p => p.Active && p.Id == id && p.Tag == tag)) p.Active = false;
				if (Build.VERSION.SdkInt >= BuildVersionCodes.O && (notification.ChannelId == null || !s_channels.ContainsKey(notification.ChannelId)))
				{
					// Android 8+ drops a notification whose channel does not exist (and logs it).
					Android.Util.Log.Warn("NotificationService", $"No Channel found for {notification} (dropped)");
					s_posted.Add(new PostedNotification { Id = id, Tag = tag, Notification = notification, Time = DateTime.Now, Active = false });
					return;
				}
				s_posted.Add(new PostedNotification { Id = id, Tag = tag, Notification = notification, Time = DateTime.Now, Active = true });
			}
			Android.Util.Log.Info("NotificationManager", $"notify #{id}: {notification}");
		}

		public void Cancel(int id) => Cancel(null, id);
		public void Cancel(string tag, int id) { lock (Gate) foreach (var p in s_posted.Where(p => p.Id == id && p.Tag == tag)) p.Active = false; }
	}

	[Flags]
	public enum PendingIntentFlags
	{
		UpdateCurrent = 0x08000000, OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000,
		Immutable = 0x04000000, Mutable = 0x02000000,
	}

	/// <summary>An intent to send later. As on Android (with no flags), a second request with the same request code and
	/// the same target gives back the first one (with its first extras).</summary>
	public sealed class PendingIntent : Java.Lang.Object
	{
		static readonly object Gate = new object();
		static readonly List<PendingIntent> s_all = new List<PendingIntent>();

		PendingIntent() { }
		public Intent Intent { get; private set; }
		public int RequestCode { get; private set; }
		public PendingIntentFlags Flags { get; private set; }
		public string Kind { get; private set; }

		internal static void Reset() { lock (Gate) s_all.Clear(); }

		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get("activity", requestCode, intent, flags);

		static PendingIntent Get(string kind, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			lock (Gate)
			{
				// This stub matches only the kind, request code, component type and action,
				// ignoring the other fields Android compares, such as data and categories. Apart
				// from UpdateCurrent it ignores the flags: NoCreate still creates where Android
				// would return null, and CancelCurrent reuses where Android makes a new one.
				var same = s_all.FirstOrDefault(p => p.Kind == kind && p.RequestCode == requestCode
					&& p.Intent.ComponentType == intent.ComponentType && p.Intent.Action == intent.Action);
				if (same != null)
				{
					// UpdateCurrent keeps the pending intent and replaces its extras with the new intent's.
					if ((flags & PendingIntentFlags.UpdateCurrent) != 0) same.Intent = new Intent(intent);
					return same;
				}
				var p = new PendingIntent { Kind = kind, RequestCode = requestCode, Intent = new Intent(intent), Flags = flags };
				s_all.Add(p);
				return p;
			}
		}

		/// <summary>Sends the intent (an activity intent reaches the running activity as a new intent).</summary>
		public void Send()
		{
			if (Kind == "activity") Midafen.Device.Phone.StartActivityFromIntent(new Intent(Intent));
		}
	}

	// ---- activity manager ----
	public enum Importance
	{
		Foreground = 100, ForegroundService = 125, TopSleeping = 150, Visible = 200, Perceptible = 230,
		CantSaveState = 270, Service = 300, Cached = 400, Background = 400, Empty = 500, Gone = 1000,
	}

	public class ActivityManager : Java.Lang.Object
	{
		internal static ActivityManager Instance { get; } = new ActivityManager();

		/// <summary>Fills the process state: Foreground while the app's activity is resumed, Background otherwise.</summary>
		public static void GetMyMemoryState(RunningAppProcessInfo outState)
		{
			// This stub reports only Foreground or Background, while Android can also report
			// states such as Visible or Service.
			outState.Importance = Midafen.Device.Phone.IsForeground ? Importance.Foreground : Importance.Background;
			outState.ProcessName = "midafen.Droid";
			outState.Pid = Environment.ProcessId;
		}

		public class RunningAppProcessInfo : Java.Lang.Object
		{
			public Importance Importance { get; set; } = Importance.Empty;
			public string ProcessName { get; set; }
			public int Pid { get; set; }
		}
	}
}
