// Device stand-in for Android.Support.V4.App.NotificationCompat (Xamarin.Android.Support.v4).
// Not the real support library: the builder makes an Android.App.Notification with the same fields.
using Android.App;
using Android.Content;

namespace Android.Support.V4.App
{
	public class NotificationCompat : Java.Lang.Object
	{
		public const int PriorityDefault = 0;
		public const int PriorityHigh = 1;

		public class Builder : Java.Lang.Object
		{
			string _channel, _title, _text;
			int _icon, _priority;
			bool _autoCancel;
			PendingIntent _intent;

			public Builder(Context context) { }
			public Builder(Context context, string channelId) { _channel = channelId; }

			public Builder SetAutoCancel(bool autoCancel) { _autoCancel = autoCancel; return this; }
			public Builder SetContentTitle(string title) { _title = title; return this; }
			public Builder SetContentText(string text) { _text = text; return this; }
			public Builder SetSmallIcon(int icon) { _icon = icon; return this; }
			public Builder SetContentIntent(PendingIntent intent) { _intent = intent; return this; }
			public Builder SetPriority(int priority) { _priority = priority; return this; }

			public Notification Build()
			{
				// The constructors' context is dropped and Notification.Builder gets null here;
				// the support library's builder keeps that context and passes it on.
				var n = new Notification.Builder(null, _channel)
					.SetAutoCancel(_autoCancel).SetContentTitle(_title).SetContentText(_text)
					.SetSmallIcon(_icon).SetContentIntent(_intent).SetPriority(_priority).Build();
				typeof(Notification).GetProperty(nameof(Notification.BuiltBy)).SetValue(n, "NotificationCompat.Builder");
				return n;
			}
		}
	}
}
