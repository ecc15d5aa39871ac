// Stand-in for the Windows API Code Pack's network list manager (Microsoft.WindowsAPICodePack.Net)
// over Windows' Network List Manager: it lists this machine's interfaces through
// System.Net.NetworkInformation, one network and one connection per interface that is up and not
// loopback. Compiled into the service's assembly beside the tree's NetworkCollection,
// NetworkConnectionCollection and NetworkPropertyChange.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Net
{
    public enum NetworkConnectivityLevels
    {
        Connected = 1,
    }

    // Values as Windows keeps them in the Category value of a NetworkList profile.
    public enum NetworkCategory
    {
        Public = 0,
        Private = 1,
        Authenticated = 2,
    }

    public enum ConnectivityStates
    {
        None,
        Connected,
        Internet,
    }

    public interface INetwork
    {
    }

    public interface INetworkConnection
    {
    }

    // One interface of this machine, as both the network and its single connection.
    internal sealed class InterfaceNetwork : INetwork, INetworkConnection
    {
        internal readonly NetworkInterface Adapter;

        internal InterfaceNetwork(NetworkInterface adapter)
        {
            Adapter = adapter;
        }

        internal Guid AdapterId => IdFor(Adapter.Id);
        internal Guid ConnectionId => IdFor("connection:" + Adapter.Id);

        internal bool HasGateway => Adapter.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any));

        internal ConnectivityStates Connectivity => HasGateway ? ConnectivityStates.Internet : ConnectivityStates.Connected;

        // Interface ids here are names such as eth0, so a stable Guid is derived from them: the MD5
        // of the UTF-8 text, as the service's NetworkMonitor derives an adapter id that is not a Guid.
        static Guid IdFor(string text)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        internal static IEnumerable<InterfaceNetwork> Current()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(a => new InterfaceNetwork(a))
                .ToList();
        }
    }

    public class Network
    {
        readonly InterfaceNetwork network;

        internal Network(INetwork network)
        {
            this.network = (InterfaceNetwork)network;
        }

        public NetworkConnectionCollection Connections => new NetworkConnectionCollection(new[] { network });

        public string Name => network.Adapter.Name;

        public ConnectivityStates Connectivity => network.Connectivity;

        public bool IsConnectedToInternet => network.HasGateway;

        // Read from the NetworkList profile whose ProfileName is this network's name, as Windows
        // keeps it; a network without a profile is Public.
        public NetworkCategory Category
        {
            get
            {
                using (RegistryKey profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles"))
                {
                    foreach (string profileName in profiles?.GetSubKeyNames() ?? new string[0])
                    {
                        using (RegistryKey profile = profiles.OpenSubKey(profileName))
                        {
                            if (string.Equals(profile?.GetValue("ProfileName") as string, Name, StringComparison.OrdinalIgnoreCase) && profile.GetValue("Category") is int category)
                                return (NetworkCategory)category;
                        }
                    }
                }
                return NetworkCategory.Public;
            }
        }
    }

    public class NetworkConnection
    {
        readonly InterfaceNetwork connection;

        internal NetworkConnection(INetworkConnection connection)
        {
            this.connection = (InterfaceNetwork)connection;
        }

        public Guid AdapterId => connection.AdapterId;

        public Guid ConnectionId => connection.ConnectionId;
    }

    public static class NetworkListManager
    {
        static readonly object sync = new object();
        static Dictionary<Guid, ConnectivityStates> lastConnectivity;

        static NetworkListManager()
        {
            lastConnectivity = InterfaceNetwork.Current().ToDictionary(n => n.ConnectionId, n => n.Connectivity);
            NetworkChange.NetworkAddressChanged += (sender, e) => RaiseConnectivityChanges();
        }

        public static event Action<Guid, ConnectivityStates> NetworkConnectionConnectivityChanged;

        // Every network listed is connected: its interface is up.
        public static NetworkCollection GetNetworks(NetworkConnectivityLevels level)
        {
            return new NetworkCollection(InterfaceNetwork.Current());
        }

        // Raises the event once for each connection whose connectivity changed, including
        // connections that went away (None).
        static void RaiseConnectivityChanges()
        {
            var changes = new List<KeyValuePair<Guid, ConnectivityStates>>();
            lock (sync)
            {
                var current = InterfaceNetwork.Current().ToDictionary(n => n.ConnectionId, n => n.Connectivity);
                foreach (var entry in current.Where(c => !lastConnectivity.TryGetValue(c.Key, out var last) || last != c.Value))
                    changes.Add(entry);
                foreach (var gone in lastConnectivity.Keys.Where(id => !current.ContainsKey(id)))
                    changes.Add(new KeyValuePair<Guid, ConnectivityStates>(gone, ConnectivityStates.None));
                lastConnectivity = current;
            }
            foreach (var change in changes)
                NetworkConnectionConnectivityChanged?.Invoke(change.Key, change.Value);
        }
    }
}
