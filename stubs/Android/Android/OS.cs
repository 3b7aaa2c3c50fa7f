// Device stand-in for Android.OS of Mono.Android (Bundle, Build, BuildVersionCodes). Not the real
// Mono.Android: Build.VERSION.SdkInt is settable by the device (default 28, Android 9).
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
	public enum BuildVersionCodes
	{
		Base = 1, Kitkat = 19, KitkatWatch = 20, Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25,
		O = 26, OMr1 = 27, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34, VanillaIceCream = 35,
	}

	public static class Build
	{
		public static class VERSION
		{
			static BuildVersionCodes _sdk = BuildVersionCodes.P;
			public static BuildVersionCodes SdkInt { get => _sdk; set => _sdk = value; }
			public static int Sdk => (int)_sdk;
			public static string Release { get; set; } = "9";
		}
	}

	/// <summary>A key/value bag (Android Bundle). Values are kept as given.</summary>
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> _map = new Dictionary<string, object>();

		public Bundle() { }
		public Bundle(Bundle other) { if (other != null) foreach (var kv in other._map) _map[kv.Key] = kv.Value; }

		public bool ContainsKey(string key) => key != null && _map.ContainsKey(key);
		public ICollection<string> KeySet() => _map.Keys.ToList();
		public object Get(string key) => key != null && _map.TryGetValue(key, out var v) ? v : null;
		public void PutAll(Bundle other) { if (other != null) foreach (var kv in other._map) _map[kv.Key] = kv.Value; }

		public void PutString(string key, string value) => _map[key] = value;

		/// <summary>The string value, or null when the key is missing or holds another type.</summary>
		public string GetString(string key) => Get(key) as string;

		public override string ToString() => "Bundle[{" + string.Join(", ", _map.Select(kv => kv.Key + "=" + kv.Value)) + "}]";
	}
}
