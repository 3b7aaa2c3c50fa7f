// Device stand-in for Android.Webkit.CookieManager of Mono.Android: the cookie store of the device's web
// views (Midafen.Device.WebViews sends and keeps cookies in it). Not the real Mono.Android.
using System;
using System.Net;

namespace Android.Webkit
{
	public class CookieManager
	{
		CookieContainer _cookies = new CookieContainer();

		public static CookieManager Instance { get; } = new CookieManager();

		/// <summary>The cookies for the url as a Cookie header ("a=1; b=2"), or null when there are none.</summary>
		public string GetCookie(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
			lock (this) { var h = _cookies.GetCookieHeader(uri); return string.IsNullOrEmpty(h) ? null : h; }
		}

		/// <summary>One Set-Cookie value received from the url.</summary>
		public void SetCookie(string url, string value)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
			try { lock (this) _cookies.SetCookies(uri, value); }
			catch (CookieException) { /* a cookie the browser would drop */ }
		}

		public void RemoveAllCookie()
		{
			lock (this) _cookies = new CookieContainer();
		}
	}
}
