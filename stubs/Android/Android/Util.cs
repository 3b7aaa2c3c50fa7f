// Device stand-in for Android.Util.Log of Mono.Android: logcat lines go to standard error
// (and to the file named by env ANDROID_LOG_FILE when set). Not the real Mono.Android.
using System;
using System.IO;

namespace Android.Util
{
	public enum LogPriority { Verbose = 2, Debug = 3, Info = 4, Warn = 5, Error = 6, Assert = 7 }

	public static class Log
	{
		static readonly object Gate = new object();

		/// <summary>When false, lines are only kept in the log file (if any), not printed.</summary>
		public static bool Echo { get; set; } = Environment.GetEnvironmentVariable("ANDROID_LOG_QUIET") == null;

		public static int Println(LogPriority priority, string tag, string msg)
		{
			var line = $"{DateTime.Now:HH:mm:ss.fff} {priority.ToString()[0]}/{tag}: {msg}";
			lock (Gate)
			{
				if (Echo) Console.Error.WriteLine(line);
				var file = Environment.GetEnvironmentVariable("ANDROID_LOG_FILE");
				if (!string.IsNullOrEmpty(file))
				{
					try { File.AppendAllText(file, line + Environment.NewLine); } catch (IOException) { }
				}
			}
			return line.Length;
		}

		public static int Debug(string tag, string msg) => Println(LogPriority.Debug, tag, msg);
		public static int Info(string tag, string msg) => Println(LogPriority.Info, tag, msg);
		public static int Warn(string tag, string msg) => Println(LogPriority.Warn, tag, msg);
		public static int Error(string tag, string msg) => Println(LogPriority.Error, tag, msg);
	}
}
