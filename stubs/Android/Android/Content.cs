// Device stand-in for Android.Content, Android.Content.PM and Android.Content.Res of Mono.Android
// (Context, Intent, BroadcastReceiver, configuration and resources). Not the real Mono.Android:
// a context answers GetSystemService from the headless device, and the resources describe its screen.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string NotificationService = "notification";
		public const string ActivityService = "activity";
		public const string ConnectivityService = "connectivity";
		public const string AudioService = "audio";
		public const string InputMethodService = "input_method";

		/// <summary>The system service for the name (NotificationService gives the device's NotificationManager), or null.</summary>
		public virtual Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case NotificationService: return Android.App.NotificationManager.Instance;
				case ActivityService: return Android.App.ActivityManager.Instance;
				default: return null;
			}
		}

		public virtual Context ApplicationContext => Android.App.Application.Context;
		public virtual string PackageName => "midafen.Droid";
		public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;

		/// <summary>The app's files folder: the device storage (env MIDAFEN_HOME, else LocalApplicationData/midafen).</summary>
		public virtual Java.IO.File FilesDir
		{
			get
			{
				var dir = Environment.GetEnvironmentVariable("MIDAFEN_HOME");
				if (string.IsNullOrEmpty(dir))
					dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midafen");
				System.IO.Directory.CreateDirectory(dir);
				return new Java.IO.File(dir);
			}
		}

		/// <summary>Starts an activity: an intent for the running activity's type reaches it through OnNewIntent.</summary>
		public virtual void StartActivity(Intent intent) => Midafen.Device.Phone.StartActivityFromIntent(intent);
	}

	public class ContextWrapper : Context
	{
	}

	[Flags]
	public enum ActivityFlags
	{
		SingleTop = 0x20000000,
	}

	public class Intent : Java.Lang.Object
	{
		Bundle _extras;

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(Context packageContext, Type type) { Context = packageContext; ComponentType = type; }
		public Intent(Intent other)
		{
			if (other == null) return;
			Action = other.Action; ComponentType = other.ComponentType; Flags = other.Flags; Context = other.Context;
			if (other._extras != null) _extras = new Bundle(other._extras);
		}

		public string Action { get; set; }
		public ActivityFlags Flags { get; set; }
		/// <summary>The component class the intent targets (the Type given to the constructor).</summary>
		public Type ComponentType { get; set; }
		public Context Context { get; }

		/// <summary>The extras, or null when none were ever put (as on Android).</summary>
		public Bundle Extras => _extras;

		Bundle Ensure() => _extras ??= new Bundle();

		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent PutExtra(string name, string value) { Ensure().PutString(name, value); return this; }
		public Intent PutExtras(Bundle extras) { Ensure().PutAll(extras); return this; }
		public string GetStringExtra(string name) => _extras?.GetString(name);

		public override string ToString() => $"Intent {{ act={Action} cmp={ComponentType?.FullName} flg={Flags} extras={_extras} }}";
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Mcc = 0x1, Mnc = 0x2, Locale = 0x4, Touchscreen = 0x8, Keyboard = 0x10, KeyboardHidden = 0x20,
		Navigation = 0x40, Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
		SmallestScreenSize = 0x800, Density = 0x1000, LayoutDirection = 0x2000, FontScale = 0x40000000,
	}

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5, FullSensor = 10, Locked = 14 }
}

namespace Android.Content.Res
{
	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels { get; set; }
		public int HeightPixels { get; set; }
		public float Density { get; set; }
		public float ScaledDensity { get => Density; set { } }
		public int DensityDpi => (int)(Density * 160);
		public float Xdpi => Density * 160;
		public float Ydpi => Density * 160;
	}

	public class Configuration : Java.Lang.Object
	{
	}

	/// <summary>The device's resources: its screen (the values of Midafen.Device.Phone.Screen*).</summary>
	public class Resources : Java.Lang.Object
	{
		public static Resources System { get; } = new Resources();

		public DisplayMetrics DisplayMetrics => new DisplayMetrics
		{
			WidthPixels = Midafen.Device.Phone.ScreenWidthPixels,
			HeightPixels = Midafen.Device.Phone.ScreenHeightPixels,
			Density = Midafen.Device.Phone.ScreenDensity,
		};
	}
}
