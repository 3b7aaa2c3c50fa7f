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

		public virtual Java.IO.File CacheDir
		{
			get
			{
				var dir = System.IO.Path.Combine(FilesDir.AbsolutePath, "cache");
				System.IO.Directory.CreateDirectory(dir);
				return new Java.IO.File(dir);
			}
		}

		/// <summary>Starts an activity: an intent for the running activity's type reaches it through OnNewIntent.</summary>
		public virtual void StartActivity(Intent intent) => Midafen.Device.Phone.StartActivityFromIntent(intent);

		public virtual void SendBroadcast(Intent intent) { }
	}

	public class ContextWrapper : Context
	{
	}

	[Flags]
	public enum ActivityFlags
	{
		NoHistory = 0x40000000,
		SingleTop = 0x20000000,
		NewTask = 0x10000000,
		MultipleTask = 0x08000000,
		ClearTop = 0x04000000,
		ForwardResult = 0x02000000,
		PreviousIsTop = 0x01000000,
		ExcludeFromRecents = 0x00800000,
		BroughtToFront = 0x00400000,
		ResetTaskIfNeeded = 0x00200000,
		LaunchedFromHistory = 0x00100000,
		ClearWhenTaskReset = 0x00080000,
		NoUserAction = 0x00040000,
		ReorderToFront = 0x00020000,
		NoAnimation = 0x00010000,
		ClearTask = 0x00008000,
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
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent SetAction(string action) { Action = action; return this; }
		public Intent PutExtra(string name, string value) { Ensure().PutString(name, value); return this; }
		public Intent PutExtra(string name, int value) { Ensure().PutInt(name, value); return this; }
		public Intent PutExtra(string name, long value) { Ensure().PutLong(name, value); return this; }
		public Intent PutExtra(string name, bool value) { Ensure().PutBoolean(name, value); return this; }
		public Intent PutExtras(Bundle extras) { Ensure().PutAll(extras); return this; }
		public Intent ReplaceExtras(Bundle extras) { _extras = extras == null ? null : new Bundle(extras); return this; }
		public bool HasExtra(string name) => _extras != null && _extras.ContainsKey(name);
		public string GetStringExtra(string name) => _extras?.GetString(name);
		public int GetIntExtra(string name, int defaultValue) => _extras == null ? defaultValue : _extras.GetInt(name, defaultValue);
		public bool GetBooleanExtra(string name, bool defaultValue) => _extras == null ? defaultValue : _extras.GetBoolean(name, defaultValue);
		public void RemoveExtra(string name) => _extras?.Remove(name);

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
	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2, Square = 3 }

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
		public Orientation Orientation { get; set; } = Orientation.Portrait;
		public int ScreenWidthDp { get; set; }
		public int ScreenHeightDp { get; set; }
		public int DensityDpi { get; set; }
		public float FontScale { get; set; } = 1f;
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

		public Configuration Configuration => new Configuration
		{
			Orientation = Midafen.Device.Phone.ScreenWidthPixels > Midafen.Device.Phone.ScreenHeightPixels ? Orientation.Landscape : Orientation.Portrait,
			ScreenWidthDp = (int)(Midafen.Device.Phone.ScreenWidthPixels / Midafen.Device.Phone.ScreenDensity),
			ScreenHeightDp = (int)(Midafen.Device.Phone.ScreenHeightPixels / Midafen.Device.Phone.ScreenDensity),
			DensityDpi = (int)(Midafen.Device.Phone.ScreenDensity * 160),
		};

		public int GetIdentifier(string name, string defType, string defPackage) => 0;
	}
}
