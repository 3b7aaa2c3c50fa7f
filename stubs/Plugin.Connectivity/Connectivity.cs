// Stand-in for Xam.Plugin.Connectivity 3.x (Plugin.Connectivity, Plugin.Connectivity.Abstractions):
// IsConnected is the host's network state (an up, non-loopback interface), ConnectivityChanged follows the
// host's network-address changes, IsRemoteReachable is a real TCP connect with the given timeout.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);

    /// <summary>
    /// Only these three members are declared, unlike the plugin's interface, which also has
    /// IsReachable, ConnectionTypes, Bandwidths and a ConnectivityTypeChanged event, so any code
    /// that uses those will not compile against this stub.
    /// </summary>
    public interface IConnectivity
    {
        bool IsConnected { get; }
        Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);
        event ConnectivityChangedEventHandler ConnectivityChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        private static readonly Lazy<IConnectivity> current = new Lazy<IConnectivity>(() => new HostConnectivity());
        public static IConnectivity Current => current.Value;
    }

    internal sealed class HostConnectivity : IConnectivity
    {
        private bool lastState;
        private ConnectivityChangedEventHandler handlers;

        public HostConnectivity()
        {
            lastState = IsConnected;
            try { NetworkChange.NetworkAddressChanged += (s, e) => CheckChanged(); } catch (Exception) { /* no change notifications on this host */ }
        }

        public bool IsConnected
        {
            get
            {
                try
                {
                    return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                        n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                }
                catch (Exception) { return true; }
            }
        }

        public event ConnectivityChangedEventHandler ConnectivityChanged
        {
            add { lock (this) handlers += value; }
            remove { lock (this) handlers -= value; }
        }

        private void CheckChanged()
        {
            var now = IsConnected;
            if (now == lastState) return;
            lastState = now;
            handlers?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = now });
        }

        public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            if (string.IsNullOrEmpty(host)) return false;
            host = host.Replace("http://", "").Replace("https://", "").TrimEnd('/');
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(host, port);
                    if (await Task.WhenAny(connect, Task.Delay(msTimeout)).ConfigureAwait(false) != connect)
                    {
                        _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        return false;
                    }
                    await connect.ConfigureAwait(false);
                    return client.Connected;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
