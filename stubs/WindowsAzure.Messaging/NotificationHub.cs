// Service stand-in for Xamarin.Azure.NotificationHubs.Android (legacy WindowsAzure.Messaging API).
// Not the real SDK: nothing goes to Azure; each registration is recorded in a static list.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace WindowsAzure.Messaging
{
	public class Registration : Java.Lang.Object
	{
		public string PNSHandle { get; internal set; }
		public string NotificationHubPath { get; internal set; }
		public ICollection<string> Tags { get; internal set; } = new List<string>();
		public override string ToString() => $"{NotificationHubPath} {PNSHandle} tags=[{string.Join(",", Tags)}]";
	}

	public class NotificationHub : Java.Lang.Object
	{
		static readonly object Gate = new object();
		static readonly List<Registration> s_registrations = new List<Registration>();

		/// <summary>Every Register call that succeeded, oldest first.</summary>
		public static IReadOnlyList<Registration> Registrations { get { lock (Gate) return s_registrations.ToList(); } }

		readonly string _path, _connectionString;

		public NotificationHub(string notificationHubPath, string connectionString, Context context)
		{
			_path = notificationHubPath;
			_connectionString = connectionString;
		}

		/// <summary>Registers the PNS handle with the tags (synchronous; throws on a bad hub path or connection string).</summary>
		public Registration Register(string pnsHandle, params string[] tags)
		{
			if (string.IsNullOrEmpty(_path)) throw new ArgumentException("notificationHubPath");
			if (string.IsNullOrEmpty(_connectionString) || _connectionString.IndexOf("Endpoint=", StringComparison.OrdinalIgnoreCase) < 0)
				throw new ArgumentException("Invalid connection string: " + _connectionString);
			if (string.IsNullOrEmpty(pnsHandle)) throw new ArgumentException("pnsHandle");
			var r = new Registration
			{
				PNSHandle = pnsHandle, NotificationHubPath = _path,
				Tags = (tags ?? new string[0]).ToList(),
			};
			lock (Gate) s_registrations.Add(r);
			Android.Util.Log.Info("NotificationHub", "registered " + r);
			return r;
		}
	}
}
