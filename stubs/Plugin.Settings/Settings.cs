// Stand-in for Xam.Plugins.Settings 3.x (Plugin.Settings, Plugin.Settings.Abstractions): a persistent typed
// key/value store kept in one JSON file, <data>/settings.json, where <data> is MIDAFEN_HOME or
// <LocalApplicationData>/midafen, read at each use. Reading a key stored with another type throws
// InvalidCastException (as SharedPreferences does on Android); an absent key gives the default.
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// The plugin's interface also has other value types (long, double, float, decimal, Guid) and
    /// calls to remove, clear and test for keys; this stub offers only these four types.
    /// </summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        int GetValueOrDefault(string key, int defaultValue, string fileName = null);
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
        DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
        bool AddOrUpdateValue(string key, int value, string fileName = null);
        bool AddOrUpdateValue(string key, bool value, string fileName = null);
        bool AddOrUpdateValue(string key, DateTime value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new JsonFileSettings();
    }

    /// <summary>Each entry is stored as {"type": "string|int|bool|DateTime", "value": ...}; DateTime as UTC ticks.</summary>
    internal sealed class JsonFileSettings : ISettings
    {
        private static readonly object gate = new object();

        /// <summary>
        /// On Android the plugin stores values in SharedPreferences files named by fileName; this
        /// stub instead keeps each fileName as a JSON file in the data folder, reading or rewriting
        /// the whole file on each call.
        /// </summary>
        private static string FilePath(string fileName)
        {
            var data = Environment.GetEnvironmentVariable("MIDAFEN_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midafen");
            return Path.Combine(data, string.IsNullOrEmpty(fileName) ? "settings.json" : fileName + ".json");
        }

        private static JObject Load(string path)
        {
            var text = File.Exists(path) ? File.ReadAllText(path) : "";
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            // Strings that look like dates stay strings.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static T Get<T>(string key, string type, T defaultValue, string fileName, Func<JToken, T> read)
        {
            lock (gate)
            {
                if (!(Load(FilePath(fileName))[key] is JObject entry)) return defaultValue;
                var stored = (string)entry["type"];
                if (stored != type)
                    throw new InvalidCastException($"Setting '{key}' is stored as {stored}, not {type}.");
                return read(entry["value"]);
            }
        }

        private static bool Set(string key, string type, JToken value, string fileName)
        {
            lock (gate)
            {
                var path = FilePath(fileName);
                var all = Load(path);
                all[key] = new JObject { ["type"] = type, ["value"] = value };
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temp = path + ".tmp";
                File.WriteAllText(temp, all.ToString(Formatting.Indented));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            }
        }

        public string GetValueOrDefault(string key, string defaultValue, string fileName = null)
            => Get(key, "string", defaultValue, fileName, v => (string)v);

        public int GetValueOrDefault(string key, int defaultValue, string fileName = null)
            => Get(key, "int", defaultValue, fileName, v => (int)v);

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
            => Get(key, "bool", defaultValue, fileName, v => (bool)v);

        public DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null)
            => Get(key, "DateTime", defaultValue, fileName, v => new DateTime(long.Parse((string)v, CultureInfo.InvariantCulture), DateTimeKind.Utc));

        public bool AddOrUpdateValue(string key, string value, string fileName = null) => Set(key, "string", value, fileName);

        public bool AddOrUpdateValue(string key, int value, string fileName = null) => Set(key, "int", value, fileName);

        public bool AddOrUpdateValue(string key, bool value, string fileName = null) => Set(key, "bool", value, fileName);

        public bool AddOrUpdateValue(string key, DateTime value, string fileName = null)
            => Set(key, "DateTime", value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture), fileName);
    }
}
