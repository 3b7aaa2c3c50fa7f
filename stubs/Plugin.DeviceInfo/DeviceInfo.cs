// Stand-in for Xam.Plugin.DeviceInfo (Plugin.DeviceInfo, Plugin.DeviceInfo.Abstractions) on the headless
// Android stand-in device: Id is a GUID made once per data folder and kept in <data>/device-id
// (<data> = MIDAFEN_HOME or <LocalApplicationData>/midafen, read at each use); the rest is fixed (Android 9).
using System;
using System.IO;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform { Unknown, Android }

    public interface IDeviceInfo
    {
        string Id { get; }
        string Model { get; }
        Platform Platform { get; }
        string Version { get; }
        Version VersionNumber { get; }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new HeadlessDeviceInfo();
    }

    internal sealed class HeadlessDeviceInfo : IDeviceInfo
    {
        private static readonly object gate = new object();

        /// <summary>
        /// The plugin reads Android's own device identifier; this stub instead makes a GUID, keeps
        /// it in the device-id file, and writes a new one if that file is empty.
        /// </summary>
        public string Id
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("MIDAFEN_HOME");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midafen");
                var path = Path.Combine(data, "device-id");
                lock (gate)
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0) return id;
                    }
                    Directory.CreateDirectory(data);
                    var created = Guid.NewGuid().ToString();
                    File.WriteAllText(path, created);
                    return created;
                }
            }
        }

        public string Model => "midafen headless device";

        public Platform Platform => Platform.Android;

        public string Version => "9";

        public Version VersionNumber => new Version(9, 0);
    }
}
