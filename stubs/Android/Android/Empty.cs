// Device stand-in: the Android.Media and Android.Net namespaces of Mono.Android, imported by the
// Droid files but not used by them. One placeholder type each so the usings compile.
namespace Android.Media
{
	public enum Stream { Notification = 5 }
}

namespace Android.Net
{
	public sealed class ConnectivityManager : Java.Lang.Object { }
}
