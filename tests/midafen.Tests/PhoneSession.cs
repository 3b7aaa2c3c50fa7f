using System;
using System.IO;
using Midafen.Device;

namespace midafen.Tests
{
    /// <summary>
    /// Starts the app on the device stand-in with its own data folder, as the start command does,
    /// and stops it at the end of the test. The content server must be running (README).
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        public string Home { get; }

        public PhoneSession(params string[] settings)
        {
            Home = Path.Combine(Path.GetTempPath(), "midafen-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("MIDAFEN_HOME", Home);
            Phone.Start(settings);
        }

        public string Screen => Phone.Screen();

        public void Dispose()
        {
            Phone.Stop();
            try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
