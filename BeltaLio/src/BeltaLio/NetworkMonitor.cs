/*
 * Decides whether the machine's current network setup counts as trusted and publishes the result.
 * EvaluateTrust joins Windows network-list connections to operational adapters and gives each pair
 * a trust level from adapter type, description, network category and user preferences. From those
 * it derives an overall Trusted or Untrusted level, a priority-network flag, an Internet flag and
 * a connection list with one entry marked primary, each raising its event only on change. Init
 * runs the first evaluation and subscribes to connectivity changes, and ReEvaluateTrust does
 * nothing until Init has set State to Ok. A second group of methods hides the network location
 * wizard through the registry and watches the profiles key over WMI until a profile matching the
 * VPN name appears, then shows the wizard again.
 */
using System;
using System.Net.NetworkInformation;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.WindowsAPICodePack.Net;
using Ralmevik.Shared;
using System.Runtime.InteropServices;
using Serilog;
using IPCServiceLibrary;
using System.Threading;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Management;

namespace BeltaLio
{
    public sealed class NetworkMonitor
    {
		/// <summary>
		/// Singleton created by the static initializer; the private constructor stops any other
		/// instance, so all state and events below are shared process-wide.
		/// </summary>
		public static NetworkMonitor Instance { get; } = new NetworkMonitor();

		/// <summary>
		/// Snapshot of one Internet-facing network connection as seen during a single evaluation,
		/// carrying the per-connection trust level that the overall level is computed from.
		/// </summary>
		public class NetworkConnection : IEquatable<NetworkConnection>
		{
			public enum EConnectionType { Unknown, WiFi, Cellular, Ethernet, VPN }
			/// <summary>
			/// Seven-value per-connection level, separate from the two-value
			/// NetworkMonitor.ETrustLevel. DeterminePrimaryNetwork sorts by the underlying values,
			/// so Cloak (1) ranks ahead of TrustedVPN (2) and TrustedWiFi (6) ranks last;
			/// reordering the members changes which connection becomes primary.
			/// </summary>
			public enum ETrustLevel { Untrusted,
					  Cloak,
					  TrustedVPN,
					  TrustedDomain,
					  TrustedEthernet,
					  TrustedCellular,
					  TrustedWiFi }

			public Guid ConnectionId { get; private set; }
			public string Name { get; private set; }
			public string SSID { get; private set; }
			public EConnectionType ConnectionType { get; private set; }
			public ETrustLevel TrustLevel { get; private set; }
			/// <summary>
			/// The only settable property; DeterminePrimaryNetwork sets it after construction, and
			/// it is part of equality.
			/// </summary>
			public bool IsPrimary { get; set; }

			/// <summary>
			/// ConnectionType comes from the adapter type, except that a TrustedVPN level on a
			/// non-Ppp adapter forces VPN. For example, a tunnel driver reporting Ethernet whose
			/// description matched a VPN pattern gets VPN instead of Ethernet.
			/// </summary>
			public NetworkConnection(Guid ConnectionId, string Name, string SSID, NetworkInterfaceType InterfaceType, ETrustLevel TrustLevel)
			{
				this.ConnectionId = ConnectionId;
				this.Name = Name;
				this.SSID = SSID;
				this.ConnectionType = ConnectionTypeFromNetworkInterfaceType(InterfaceType);
				this.TrustLevel = TrustLevel;

				if (TrustLevel == ETrustLevel.TrustedVPN && InterfaceType != NetworkInterfaceType.Ppp)
					this.ConnectionType = EConnectionType.VPN;

				IsPrimary = false;
			}
		
			/// <summary>
			/// Only the five Ethernet variants, Wireless80211 and Ppp are mapped; every other
			/// adapter type, cellular ones included, yields Unknown and a warning, so Cellular is
			/// never produced here.
			/// </summary>
			EConnectionType ConnectionTypeFromNetworkInterfaceType(NetworkInterfaceType NetworkInterfaceType)
			{
				switch (NetworkInterfaceType)
				{
					case NetworkInterfaceType.Ethernet:
					case NetworkInterfaceType.Ethernet3Megabit:
					case NetworkInterfaceType.FastEthernetT:
					case NetworkInterfaceType.FastEthernetFx:
					case NetworkInterfaceType.GigabitEthernet:
						return EConnectionType.Ethernet;
					case NetworkInterfaceType.Wireless80211:
						return EConnectionType.WiFi;
					case NetworkInterfaceType.Ppp: //VPN
						return EConnectionType.VPN;
					default:
						Log.Warning("ConnectionTypeFromNetworkInterfaceType: unknown network type encountered: {NetworkInterfaceType}", NetworkInterfaceType);
						return EConnectionType.Unknown;
				}
			}

			/// <summary>
			/// Compares the same five fields that GetHashCode mixes, keeping equal objects' hashes
			/// equal.
			/// </summary>
			public bool Equals(NetworkConnection other)
			{
				if (other == null)
					return false;

				return (this.Name == other.Name) &&
					(this.SSID == other.SSID) &&
					(this.ConnectionType == other.ConnectionType) &&
					(this.TrustLevel == other.TrustLevel) &&
					(this.IsPrimary == other.IsPrimary);
			}

			public override bool Equals(object obj)
			{
				if (obj == null)
					return false;

				// Equality covers Name, SSID, ConnectionType, TrustLevel and IsPrimary;
				// ConnectionId is not part of it.
				return Equals(obj as NetworkConnection);
			}

			/// <summary>
			/// Starts at 91 and multiplies by 7 before adding each later field. With null Name and
			/// SSID, Ethernet (3), Untrusted (0) and IsPrimary false (0): 91, then 637, then 4462,
			/// then 31234, then 218638. The unchecked block lets long strings wrap instead of
			/// throwing.
			/// </summary>
			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 13 * 7;
					hash = hash + (Name?.GetHashCode() ?? 0);
					hash = hash * 7 + (SSID?.GetHashCode() ?? 0);
					hash = hash * 7 + ConnectionType.GetHashCode();
					hash = hash * 7 + TrustLevel.GetHashCode();
					hash = hash * 7 + IsPrimary.GetHashCode();

					return hash;
				}
			}

			public override string ToString()
			{
				return $"{Name}:{SSID}:{ConnectionType}:{TrustLevel}:{IsPrimary}";
			}

			/// <summary>
			/// Translates to the IPC library's own enums member by member. Unknown stays Unknown,
			/// and both Untrusted and Cloak end up Untrusted, the latter also logging an error.
			/// ConnectionId is not carried over.
			/// </summary>
			public IPCServiceLibrary.NetworkConnection ToIpcNetworkConnection()
			{
				IPCServiceLibrary.NetworkConnection.EConnectionType ipcConnectionType = IPCServiceLibrary.NetworkConnection.EConnectionType.Unknown;
				switch (ConnectionType)
				{
					case EConnectionType.Ethernet:
						ipcConnectionType = IPCServiceLibrary.NetworkConnection.EConnectionType.Ethernet;
						break;
					case EConnectionType.WiFi:
						ipcConnectionType = IPCServiceLibrary.NetworkConnection.EConnectionType.WiFi;
						break;
					case EConnectionType.Cellular:
						ipcConnectionType = IPCServiceLibrary.NetworkConnection.EConnectionType.Cellular;
						break;
					case EConnectionType.VPN:
						ipcConnectionType = IPCServiceLibrary.NetworkConnection.EConnectionType.VPN;
						break;
				}

				IPCServiceLibrary.NetworkConnection.ETrustLevel ipcTrustLevel = IPCServiceLibrary.NetworkConnection.ETrustLevel.Untrusted;
				switch (TrustLevel)
				{
					case ETrustLevel.TrustedDomain:
						ipcTrustLevel = IPCServiceLibrary.NetworkConnection.ETrustLevel.TrustedDomain;
						break;
					case ETrustLevel.TrustedEthernet:
						ipcTrustLevel = IPCServiceLibrary.NetworkConnection.ETrustLevel.TrustedEthernet;
						break;
					case ETrustLevel.TrustedVPN:
						ipcTrustLevel = IPCServiceLibrary.NetworkConnection.ETrustLevel.TrustedVPN;
						break;
					case ETrustLevel.TrustedCellular:
						ipcTrustLevel = IPCServiceLibrary.NetworkConnection.ETrustLevel.TrustedCellular;
						break;
					case ETrustLevel.TrustedWiFi:
						ipcTrustLevel = IPCServiceLibrary.NetworkConnection.ETrustLevel.TrustedWiFi;
						break;
					case ETrustLevel.Cloak: //This should never happen
						Log.Error("VPN connection was picked up as a normal network connection!");
						break;
				}

				return new IPCServiceLibrary.NetworkConnection()
				{
					Name = Name,
					SSID = SSID,
					ConnectionType = ipcConnectionType,
					TrustLevel = ipcTrustLevel,
					IsPrimary = IsPrimary
				};
			}
		}

		/// <summary>
		/// Carries the outer two-value ETrustLevel, not the per-connection one, because this class
		/// is nested in NetworkMonitor.
		/// </summary>
		public class TrustChangedEventArgs : EventArgs
		{
			internal TrustChangedEventArgs (ETrustLevel TrustLevel)
			{
				this.TrustLevel = TrustLevel;
			}

			public ETrustLevel TrustLevel { get; private set; }
		}

		public class InternetConnectivityChangedEventArgs : EventArgs
		{
			internal InternetConnectivityChangedEventArgs(bool IsInternetConnected)
			{
				this.IsInternetConnected = IsInternetConnected;
			}

			public bool IsInternetConnected { get; private set; }
		}

		public class PriorityNetworkConnectivityChangedEventArgs : EventArgs
		{
			internal PriorityNetworkConnectivityChangedEventArgs(bool IsPriorityNetworkConnected)
			{
				this.IsPriorityNetworkConnected = IsPriorityNetworkConnected;
			}

			public bool IsPriorityNetworkConnected { get; private set; }
		}

		public class NetworkConnectionsChangedEventArgs : EventArgs
		{
			internal NetworkConnectionsChangedEventArgs(ReadOnlyCollection<NetworkConnection> NetworkConnections)
			{
				this.NetworkConnections = NetworkConnections;
			}

			public ReadOnlyCollection<NetworkConnection> NetworkConnections { get; private set; }
		}

		/// <summary>
		/// Private so Instance stays the sole object.
		/// </summary>
		private NetworkMonitor() { }

		public enum EState { Uninitialized, Ok, Error }

		/// <summary>
		/// Starts as Uninitialized and becomes Ok only at the end of Init; the Error member is
		/// never assigned in this class.
		/// </summary>
		public EState State { get; private set; }

		public enum ETrustLevel { Untrusted = 0, Trusted = 1 }

		ETrustLevel _TrustLevel;
		/// <summary>
		/// Like the other published values below, the setter logs and raises its event only when
		/// the value differs, so repeated evaluations with the same outcome stay silent.
		/// </summary>
		public ETrustLevel TrustLevel
        {
			get
            {
				return _TrustLevel;
            }
			private set
            {
				if (_TrustLevel != value)
                {
					Log.Information("Network trust has change from {CurrentTrust} to {TrustLevel}", _TrustLevel, value);

					_TrustLevel = value;
					OnTrustChanged(_TrustLevel);
                }
            }
        }

		bool _IsInternetConnected;
		public bool IsInternetConnected
        {
			get
            {
				return _IsInternetConnected;
            }
			private set
            {
				if (_IsInternetConnected != value)
                {
					Log.Information("IsInternetConnected has change from {CurrentIsInternetConnected} to {IsInternetConnected}", _IsInternetConnected, value);

					_IsInternetConnected = value;
					OnInternetConnectivityChanged(_IsInternetConnected);
                }
            }
        }

		bool _IsPriorityNetworkConnected;
		/// <summary>
		/// Publicly settable, so outside code can change it and raise
		/// PriorityNetworkConnectivityChanged; EvaluateTrust overwrites it on its next run.
		/// </summary>
		public bool IsPriorityNetworkConnected
        {
			get
            {
				return _IsPriorityNetworkConnected;
            }
			set
            {
				if (IsPriorityNetworkConnected != value)
                {
					Log.Information("IsPriorityNetworkConnected has change from {CurrentIsPriorityNetworkConnected} to {IsPriorityNetworkConnected}", _IsPriorityNetworkConnected, value);

					_IsPriorityNetworkConnected = value;
					OnIsPriorityNetworkConnectivityChanged(_IsPriorityNetworkConnected);
                }
            }
        }

		ReadOnlyCollection<NetworkConnection> _NetworkConnections;
		/// <summary>
		/// The first assignment always raises the event because the backing field starts null;
		/// after that the change test is delegated to AreListsEquivalent, whose rules are not in
		/// this class.
		/// </summary>
		public ReadOnlyCollection<NetworkConnection> NetworkConnections
        {
			get
            {
				return _NetworkConnections;
            }
			private set
            {
				if (_NetworkConnections == null || !_NetworkConnections.AreListsEquivalent(value))
                {
					_NetworkConnections = value;
					OnNetworkConnectionsChanged(_NetworkConnections);
                }
            }
        }

		/// <summary>
		/// Declared as plain EventHandler, so subscribers receive EventArgs and must cast to the
		/// matching nested args type to read the new value.
		/// </summary>
		public event EventHandler TrustChanged;
		public event EventHandler InternetConnectivityChanged;
		public event EventHandler PriorityNetworkConnectivityChanged;
		public event EventHandler NetworkConnectionsChanged;

		/// <summary>
		/// Raised synchronously from inside the property setter, so handlers run on whichever
		/// thread called EvaluateTrust.
		/// </summary>
		void OnTrustChanged(ETrustLevel Level)
        {
			 TrustChanged?.Invoke(this, new TrustChangedEventArgs(Level));
        }

		void OnInternetConnectivityChanged(bool IsInternetConnected)
        {
			InternetConnectivityChanged?.Invoke(this, new InternetConnectivityChangedEventArgs(IsInternetConnected));
		}

		void OnIsPriorityNetworkConnectivityChanged(bool IsPriorityNetworkConnected)
        {
			PriorityNetworkConnectivityChanged?.Invoke(this, new PriorityNetworkConnectivityChangedEventArgs(IsPriorityNetworkConnected));
		}

		void OnNetworkConnectionsChanged(ReadOnlyCollection<NetworkConnection> NetworkConnections)
        {
			NetworkConnectionsChanged?.Invoke(this, new NetworkConnectionsChangedEventArgs(NetworkConnections));
		}

		private static readonly ILogger Log = Serilog.Log.ForContext<NetworkMonitor>();

		/// <summary>
		/// Evaluates once before subscribing and before State becomes Ok, so a connectivity
		/// notification arriving during this first run is ignored by ReEvaluateTrust rather than
		/// starting a second evaluation.
		/// </summary>
		public void Init()
		{
			EvaluateTrust();

			NetworkListManager.NetworkConnectionConnectivityChanged += NetworkListManager_NetworkConnectionConnectivityChanged;

			State = EState.Ok;
		}

		/// <summary>
		/// The connection id and new state are only logged; each notification triggers a full
		/// re-evaluation of every network.
		/// </summary>
		private void NetworkListManager_NetworkConnectionConnectivityChanged(Guid NetworkConnectionId, ConnectivityStates NewConnectivity)
		{
			Log.Information("Connection connectivity change: {ConnectionId}, {NewConnectivity}", NetworkConnectionId, NewConnectivity);
			ReEvaluateTrust();
		}

		public void ReEvaluateTrust()
		{
			if (State == EState.Ok)
				EvaluateTrust();
		}

		/// <summary>
		/// Any exception is caught and logged, so a failure before the final assignments leaves all
		/// published values as they were. The assignments run in a fixed order: NetworkConnections
		/// first, then TrustLevel, IsPriorityNetworkConnected and IsInternetConnected. Handlers of
		/// an earlier event therefore still see the previous values of the later properties.
		/// </summary>
		void EvaluateTrust()
		{
			Log.Information("Evaluating network trust");

			try
			{
				// Fixed flags, not settings: with these values only a TrustedVPN connection counts
				// toward the priority-network flag, and TrustedDomain does not.
				bool BlockSecureOnOtherVPNs = true;
				bool BlockSecureOnDomains = false;

				//Get Trust Configuration
				bool TrustNonWiFiNetworks = SettingsManager.Instance.CloakPreferencesProvider.Properties.TrustNonWiFiNetworks;
				bool TrustCellularNetworks = SettingsManager.Instance.CloakPreferencesProvider.Properties.TrustCellularNetworks;
				ReadOnlyCollection<string> TrustedSSIDs = SettingsManager.Instance.CloakPreferencesProvider.Properties.TrustedSSIDs;

				//Get Physical Adapters
				NetworkInterfaceType[] ExcludedInterfaceTypes = { NetworkInterfaceType.Loopback, NetworkInterfaceType.Tunnel };
				// Operational adapters other than loopback and tunnel types; this query is lazy
				// too, so the adapter list is re-read on each pass of the join.
				IEnumerable<NetworkInterface> Adapters =
					from Adapter in NetworkInterface.GetAllNetworkInterfaces()
					where Adapter.OperationalStatus == OperationalStatus.Up && !ExcludedInterfaceTypes.Contains(Adapter.NetworkInterfaceType)
					select Adapter;
				// Network connections are joined to up adapters by adapter GUID. An adapter id that
				// is not a GUID (an interface name such as eth0) is joined by the GUID of the MD5 of
				// its UTF-8 text. GetConnectionSSID runs for every network, connection and
				// adapter combination before the join filter. The query is lazy and is
				// re-enumerated by each Any, Where and foreach below, so native calls repeat on
				// each pass.
				var ActivePhysicalConnections =
					from Network in NetworkListManager.GetNetworks(NetworkConnectivityLevels.Connected)
					from Connection in Network.Connections
					from Adapter in Adapters
					let SSID = GetConnectionSSID(Adapter)
					let AdapterId = Guid.TryParse(Adapter.Id, out Guid ParsedId) ? ParsedId : new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Adapter.Id)))
					where Connection.AdapterId == AdapterId
					select new
					{
						// The conditional chain is checked top to bottom and the first match wins.
						// A Ppp adapter whose id equals RASManager.Instance.EntryID is Cloak even
						// on an authenticated network. Otherwise domain category beats any VPN
						// pattern. Only NetworkInterfaceType.Ethernet, not the faster Ethernet
						// variants, can become TrustedEthernet. A Wi-Fi adapter is trusted only
						// when its SSID is listed.
						Network,
						Connection,
						Adapter,
						SSID,
						TrustLevel = Adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp && AdapterId == RASManager.Instance.EntryID ? NetworkConnection.ETrustLevel.Cloak :
							Network.Category == NetworkCategory.Authenticated ? NetworkConnection.ETrustLevel.TrustedDomain :
							(Adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
								Adapter.Description.ToLowerInvariant().Contains("wintun") ||
								Adapter.Description.ToLowerInvariant().StartsWith("wireguard") ||
								Adapter.Name.Contains("Cisco AnyConnect") ||
								Adapter.Description.StartsWith("Wintun Userspace") ||
								Adapter.Description.StartsWith("TAP-Win")) ? NetworkConnection.ETrustLevel.TrustedVPN :
							Adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet && TrustNonWiFiNetworks ? NetworkConnection.ETrustLevel.TrustedEthernet :
							(Adapter.NetworkInterfaceType == NetworkInterfaceType.Wman || Adapter.NetworkInterfaceType == NetworkInterfaceType.Wwanpp ||
							Adapter.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2) && TrustCellularNetworks ? NetworkConnection.ETrustLevel.TrustedCellular :
							Adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && TrustedSSIDs.Contains(SSID) ? NetworkConnection.ETrustLevel.TrustedWiFi : NetworkConnection.ETrustLevel.Untrusted
					};

				//Trust Conditions
				//[true|false] = Defined, * = Any
				//(VPN Network, VPN Registered, KnownTrustedNetwork, PublicNetwork, Domain Network, Trusted SSID, TrustNonWiFiNetworks) : Result
				//(*, true, *, *, *, *, *) : Trusted
				//(false, false, true, *, *, *, *) : Trusted
				//(false, false, false, false, true, false, false) : Trusted
				//(false, false, false, false, false, true, false) : Trusted

				//Debugging Conditions
				foreach (var Connection in ActivePhysicalConnections)
				{
					// Runs the whole lazy join once just for logging at Debug level.
					Log.Debug("Network: [{NetworkName}, {Category}, {Connectivity}], Adapter: [{AdapterName}, {NetworkInterfaceType}, {Description}, {SSID}], TrustLevel: {TrustLevel}",
						Connection.Network.Name, Connection.Network.Category, Connection.Network.Connectivity, Connection.Adapter.Name, Connection.Adapter.NetworkInterfaceType, Connection.Adapter.Description, Connection.SSID, Connection.TrustLevel);
				}


				// True when at least one joined connection is Cloak; that alone later makes the
				// overall level Trusted and IsInternetConnected true.
				bool IsDorteMexVPNTrusted = ActivePhysicalConnections.Any(Connection => Connection.TrustLevel == NetworkConnection.ETrustLevel.Cloak);
				// Cloak connections are kept out of this set, so they never appear in the
				// published connection list or the priority-network test.
				var InternetConnectedConnections = ActivePhysicalConnections.Where(Connection => Connection.Network.IsConnectedToInternet).Where(Connection => Connection.TrustLevel != NetworkConnection.ETrustLevel.Cloak);

				// Handles the case where the Cloak connection is present but no other joined
				// connection reports Internet access, so the underlying network has to be
				// inferred.
				if (IsDorteMexVPNTrusted && !InternetConnectedConnections.Any())
				{
					Log.Information("Encrypt.me VPN is connected without active Internet connections - underlying network connection unknown");

					//Correlate other active network connections to the DorteMex VPN as likely network candidates
					//This is a fallback mechanism where the adapter used to connect to the Encrypt.me VPN does not provide Internet connectivity,
					//even though other physical adapters provide Internet connectivity
					if (NetworkConnections != null)
					{
						// Pairs every active connection with every connection from the previous
						// evaluation and keeps those whose Windows connection id matches the
						// stored ConnectionId. If NetworkConnections is null this assignment is
						// skipped, the set stays empty and the else branch below is taken.
						InternetConnectedConnections = from Connection in from Connection in ActivePhysicalConnections
													   from LastKnownConnection in NetworkConnections
													   select new { Connection, LastKnownConnection }
													   where Connection.Connection.Connection.ConnectionId == Connection.LastKnownConnection.ConnectionId
													   select Connection.Connection;
					}

					// Evaluating Any here re-runs the join and, after the correlation, the cross
					// product with the previous list.
					if (InternetConnectedConnections.Any())
					{
						Log.Information("Successfully correlated previous network connections as likely underlying Encrypt.me VPN connection");

						foreach (var Connection in InternetConnectedConnections)
						{
							Log.Debug("Correlated Network: [{NetworkName}, {Category}, {Connectivity}], Adapter: [{AdapterName}, {NetworkInterfaceType}, {Description}, {SSID}], TrustLevel: {TrustLevel}",
								Connection.Network.Name, Connection.Network.Category, Connection.Network.Connectivity, Connection.Adapter.Name, Connection.Adapter.NetworkInterfaceType, Connection.Adapter.Description, Connection.SSID, Connection.TrustLevel);
						}
					}
					else
					{
						Log.Warning("Unable to determine the underlying Encrypt.me VPN connection - assuming all active connections may be Internet connected");

						// Falls back to every non-Cloak joined connection whether or not it
						// reports Internet access.
						InternetConnectedConnections = ActivePhysicalConnections.Where(Connection => Connection.TrustLevel != NetworkConnection.ETrustLevel.Cloak);
					}
				}

				// Because && binds tighter than ||, each test reads (TrustedVPN and
				// BlockSecureOnOtherVPNs) or (TrustedDomain and BlockSecureOnDomains); with the
				// flags above it is true exactly when some connection in the set is TrustedVPN.
				bool IsPriorityNetworkConnected = InternetConnectedConnections.Any(Connection => Connection.TrustLevel == NetworkConnection.ETrustLevel.TrustedVPN && BlockSecureOnOtherVPNs || Connection.TrustLevel == NetworkConnection.ETrustLevel.TrustedDomain && BlockSecureOnDomains);
				// Only Untrusted entries count here; every trusted level, Cloak included, is left
				// out.
				var RemainingUntrustedConnections = from Connection in InternetConnectedConnections
													where Connection.TrustLevel == NetworkConnection.ETrustLevel.Untrusted
													select Connection;

				//Define Business Logic for whether we fall in or out of the trust zone
				ETrustLevel TrustLevel;
				// For example, Cloak plus an untrusted public Wi-Fi still gives Trusted, because
				// this branch is checked first.
				if (IsDorteMexVPNTrusted)
				{
					Log.Debug("Trusted: DorteMex connection detected.");
					TrustLevel = ETrustLevel.Trusted;
				}
				// Without the own VPN, the final level depends on whether any Internet-connected
				// untrusted connection remains. If one does, a connected priority network still
				// yields Trusted. If none remains, including when the set is empty, the result is
				// Trusted.
				else if (RemainingUntrustedConnections.Any())
				{
					Log.Debug("Untrusted: untrusted networks detected");

					if (IsPriorityNetworkConnected)
					{
						Log.Debug("Priority Network connection has overridden trust state");
						//If a priority network is connected, we should trust the connection regardless of the underlying connections
						TrustLevel = ETrustLevel.Trusted;
					}
					else
						TrustLevel = ETrustLevel.Untrusted;
				}
				else
				{
					Log.Debug("Trusted: No untrusted networks detected");
					TrustLevel = ETrustLevel.Trusted;
				}
				Log.Debug("TrustLevel is: {TrustLevel}", TrustLevel);

				//Update Network Connections
				List<NetworkConnection> ConnectedNetworkConnections =
					(from Connection in InternetConnectedConnections
					 where Connection != null
					 select new NetworkConnection(Connection.Connection.ConnectionId, Connection.Network.Name, Connection.SSID, Connection.Adapter.NetworkInterfaceType, Connection.TrustLevel)).ToList();

				//Find the primary network connection used to connect to the Generate the friendly name of the current network connection
				DeterminePrimaryNetwork(TrustLevel, ConnectedNetworkConnections);

				this.NetworkConnections = ConnectedNetworkConnections.AsReadOnly();

				//Update Private State
				this.TrustLevel = TrustLevel;
				this.IsPriorityNetworkConnected = IsPriorityNetworkConnected;
				// True with the Cloak connection alone, even when the set of Internet-connected
				// connections is empty.
				this.IsInternetConnected = IsDorteMexVPNTrusted || InternetConnectedConnections.Any();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Cannot determine network trust level. Assuming trust is unchanged.");
			}
		}

		/// <summary>
		/// Returns null for anything other than a Wi-Fi adapter, for any native call that fails,
		/// and when the interface is not in the connected state. The finally block frees the query
		/// buffer and closes the client handle on every path, including the early return.
		/// </summary>
		static string GetConnectionSSID(NetworkInterface Adapter)
		{
			if (Adapter == null || Adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) { return null; }

			IntPtr hClient = IntPtr.Zero;
			IntPtr pInterfaceList = IntPtr.Zero;
			IntPtr pConnectInfo = IntPtr.Zero;

			try
			{
				uint ClientVersion;
				// The first argument is the requested client version passed to the native Wi-Fi
				// API; a nonzero result means failure and ends with null.
				uint Result = NativeWifi.WlanOpenHandle(2, IntPtr.Zero, out ClientVersion, out hClient);
				if (Result != 0) { return null; }

				uint dataSize;
				// Guid.Parse throws for an adapter id that is not a GUID; the exception is caught
				// below, logged, and the method returns null.
				Result = NativeWifi.WlanQueryInterface(hClient, Guid.Parse(Adapter.Id), NativeWifi.WLAN_INTF_OPCODE.wlan_intf_opcode_current_connection, IntPtr.Zero, out dataSize, ref pConnectInfo, IntPtr.Zero);
				if (Result == 0)
				{
					// The native buffer is copied into a managed struct before the finally block
					// frees it, so the returned SSID does not depend on that memory.
					NativeWifi.WLAN_CONNECTION_ATTRIBUTES ConnectionAttributes = (NativeWifi.WLAN_CONNECTION_ATTRIBUTES)Marshal.PtrToStructure(pConnectInfo, typeof(NativeWifi.WLAN_CONNECTION_ATTRIBUTES));
					if (ConnectionAttributes.isState == NativeWifi.WLAN_INTERFACE_STATE.wlan_interface_state_connected)
					{
						return ConnectionAttributes.wlanAssociationAttributes.dot11Ssid.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Unable to get SSID for adapter " + Adapter.Name);
			}
			finally
			{
				if (pConnectInfo != IntPtr.Zero)
				{
					NativeWifi.WlanFreeMemory(pConnectInfo);
				}
				if (pInterfaceList != IntPtr.Zero)
				{
					NativeWifi.WlanFreeMemory(pInterfaceList);
				}
				if (hClient != IntPtr.Zero)
				{
					NativeWifi.WlanCloseHandle(hClient, IntPtr.Zero);
				}
			}

			return null;
		}

		/// <summary>
		/// Marks at most one entry in the list passed in and changes nothing else. An empty list is
		/// skipped silently, while a non-empty list with no entry of the needed kind logs an error.
		/// </summary>
		private void DeterminePrimaryNetwork(ETrustLevel TrustLevel, List<NetworkConnection> NetworkConnections)
		{
			if (NetworkConnections.Any())
			{
				// Only the overall level picks the branch: Trusted looks among trusted entries,
				// Untrusted among untrusted ones.
				if (TrustLevel == ETrustLevel.Trusted)
				{
					//Check if we are using a trusted network connection by finding all the trusted network connections, order by how trusted they are
					//and then finding from the most trusted connections, the first connected Adapter type that is WiFi, Ethernet or Cellular
					//Preference is given to the WiFi then Ethernet then Cellular

					var TrustedConnections = from Connection in NetworkConnections
											 where Connection.TrustLevel != NetworkConnection.ETrustLevel.Untrusted
											 orderby Connection.TrustLevel, Connection.ConnectionType
											 select Connection;

					if (TrustedConnections.Any())
					{
						Log.Information("Primary network is a trusted network");
						// Sets the flag on the object held in the list itself, so the caller sees
						// the change in its list.
						TrustedConnections.First().IsPrimary = true;
						return;
					}
				}
				else
				{
					//Check for untrusted connections, ordered by ConnectionType for preference of WiFi then Ethernet then Cellular

					var UntrustedConnections = from Connection in NetworkConnections
											   where Connection.TrustLevel == NetworkConnection.ETrustLevel.Untrusted
											   orderby Connection.ConnectionType
											   select Connection;

					if (UntrustedConnections.Any())
					{
						Log.Information("Primary network is an untrusted network");
						UntrustedConnections.First().IsPrimary = true;
						return;
					}
				}

				Log.Error("DeterminePrimaryNetwork: no primary network found");
			}
		}

		/// <summary>
		/// Holds the lock while stopping any current watcher, so two starts cannot leave two
		/// watchers running. If a matching profile already exists, nothing is watched. If
		/// HideWizard is already 1, it returns with no watcher, and Stop will then not restore the
		/// wizard, leaving the value at 1.
		/// </summary>
		public void StartNetworkLocationProfileMonitoring()
        {
			lock(RegistryWatcherLock)
            {
				StopNetworkLocationProfileMonitoring();

				if (DoesCloakNetworkLocationProfileExist())
					return;

				// Registry.GetValue needs the full hive path, hence the root prefix; with a null
				// default it yields null when either the key or the value is absent.
				object CurrentNLAWizardMode = Registry.GetValue(NLARootKey + NLAWizardKey, NLAWizardValue, null);
				if ((CurrentNLAWizardMode != null) && (int)CurrentNLAWizardMode == (int)NLAWizardMode.Disabled)
					return; //If the NetworkLocationWizard is already disabled, then we want to leave with it disabled

				// The wizard is hidden before the watcher starts; if anything here throws, the
				// catch shows the wizard again and clears the watcher field.
				try
                {
					//Disable the NLA Wizard Dialog from popping up
					SetWizardMode(NLAWizardMode.Disabled);

					//Watch the Network Location Awareness (NLA) profiles registry as the canonical truth for when profiles are added/deleted
					//This is needed because the NLA service notification of profiles changing is unreliable. For example if the CloakNLA service
					//pops up the NLA Wizard dialog, it misses the NLA service's notifications for profile changes.
					WqlEventQuery RegistryQuery = new WqlEventQuery(WMIRegistryQuery);
					RegistryWatcher = new ManagementEventWatcher(RegistryQuery);
					RegistryWatcher.EventArrived += RegistryWatcher_EventArrived;
					RegistryWatcher.Start();
				}
				catch (Exception ex)
                {
					Log.Error(ex, "Failed to register for registry change events");
					RegistryWatcher = null;

					//As a last resort, give back the NLA Wizard setting if we were unable to disable it
					SetWizardMode(NLAWizardMode.Enabled);
				}
			}
        }

		/// <summary>
		/// Fires for changes under the profiles key and rechecks every profile each time. Once one
		/// matches, it waits 2000 ms on the event thread and then stops watching, which shows the
		/// wizard again.
		/// </summary>
		private void RegistryWatcher_EventArrived(object sender, EventArrivedEventArgs e)
		{
			Log.Debug("Received NLA Profile registry changed event");
			//Once the Encrypt.me Network Location Profile exists, the profile monitoring is no longer needed
			if (DoesCloakNetworkLocationProfileExist())
            {
				Thread.Sleep(2000);
				StopNetworkLocationProfileMonitoring();
            }
		}

		/// <summary>
		/// Shows the wizard again only when a watcher exists. The finally block clears the field
		/// even if Stop throws, so a second call does nothing and a later Start begins fresh.
		/// </summary>
		public void StopNetworkLocationProfileMonitoring()
		{
			lock(RegistryWatcherLock)
            {
				try
				{
					if (RegistryWatcher != null)
					{
						//Restore the NLA Wizard dialog
						SetWizardMode(NLAWizardMode.Enabled);

						//Unsubscribe for the registry monitoring
						RegistryWatcher.Stop();
						RegistryWatcher.EventArrived -= RegistryWatcher_EventArrived;
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex, "Failed to unregister for registry change events");
				}
				finally
                {
					RegistryWatcher = null;
                }
			}
		}

		private enum NLAWizardMode
		{
			Enabled = 0,
			Disabled = 1
		}

		/// <summary>
		/// Reads the key's access rules, adds a full-control allow rule for SYSTEM and applies
		/// them. It then writes HideWizard as a DWORD, removes that rule and applies the rules
		/// again. It returns false with a logged error on any exception, including a missing key;
		/// callers here ignore the result.
		/// </summary>
		private bool SetWizardMode(NLAWizardMode Mode)
        {
			Log.Debug("Settings NLA Wizard mode to: {Mode}", Mode);

			try
			{
				string securityPrincipal = @"SYSTEM";

				RegistrySecurity registrySecurity;
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(NLAWizardKey, false))
				{
					registrySecurity = regKey.GetAccessControl();
				}

				RegistryAccessRule rule = new RegistryAccessRule(securityPrincipal,
								RegistryRights.FullControl,
								AccessControlType.Allow);

				// Opened with ChangePermissions so SetAccessControl can succeed; the value itself
				// is written through Registry.SetValue using the full path, not through this
				// handle.
				using (RegistryKey writableKey = Registry.LocalMachine.OpenSubKey(NLAWizardKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
					RegistryRights.ReadKey | RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions))
				{
					registrySecurity.AddAccessRule(rule);
					writableKey.SetAccessControl(registrySecurity);
					Registry.SetValue(NLARootKey + NLAWizardKey, NLAWizardValue, (int)Mode, RegistryValueKind.DWord);
					registrySecurity.RemoveAccessRule(rule);
					writableKey.SetAccessControl(registrySecurity);

					return true;
				}
			}
			catch (Exception ex)
            {
				Log.Error(ex, "Failed to change NetworkLocationWizard to: {Mode}", Mode);
				return false;
            }
        }

		/// <summary>
		/// Scans every profile subkey and returns true at the first ProfileName that contains the
		/// VPN name from resources, ignoring case. Profiles without a ProfileName value are
		/// skipped.
		/// </summary>
		private bool DoesCloakNetworkLocationProfileExist()
        {
			Log.Debug("Searching for Encrypt.me network location profile");

			using (RegistryKey regNetworkProfiles = Registry.LocalMachine.OpenSubKey(ProfilesKey))
			{
				foreach (string networkKey in regNetworkProfiles.GetSubKeyNames())
				{
					using (RegistryKey regNetwork = regNetworkProfiles.OpenSubKey(networkKey))
					{
						var value = regNetwork.GetValue(ProfileNameValue);
						if ((value != null) && (((string)value).IndexOf(Properties.Resources.VPNName, StringComparison.OrdinalIgnoreCase) != -1))
						{
							Log.Debug("Encrypt.me network location profile found");
							return true;
						}
					}
				}
			}

			Log.Debug("Encrypt.me network location profile not found");
			return false;
		}

		//Enable or disable the Network Location Awareness (NLA) Wizard dialog.
		//This is necessary, because during startup Windows may pop this dialog up and then requires a sequence of reboot-points to resolve.
		//When the dialog is disabled, Windows will register the network connection as Public until the CloakNLA service is running and 
		//adds the appropriate network connection trust level.
		private readonly String WMIRegistryQuery = "SELECT * FROM RegistryKeyChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = 'SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion\\\\NetworkList\\\\Profiles'";
		/// <summary>
		/// Guards RegistryWatcher across Start, Stop and the watcher's own event callback.
		/// </summary>
		private object RegistryWatcherLock = new object();
		private ManagementEventWatcher RegistryWatcher;
		/// <summary>
		/// Prefix needed only by Registry.GetValue and SetValue; OpenSubKey on LocalMachine takes
		/// NLAWizardKey and ProfilesKey without it.
		/// </summary>
		private readonly string NLARootKey = @"HKEY_LOCAL_MACHINE\";
		private readonly string NLAWizardKey = @"SYSTEM\CurrentControlSet\Control\Network\NetworkLocationWizard";
		private readonly string NLAWizardValue = @"HideWizard";
		private readonly string ProfilesKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles";
		private readonly string ProfileNameValue = @"ProfileName";
	}
}
