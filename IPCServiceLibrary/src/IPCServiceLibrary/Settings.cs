/*
 * Declares the data carried across the IPC contract: descriptions of network connections and
 * networks, the status, result and event enums, and records for preferences, account settings and
 * support tickets. None of the classes carries DataContract attributes, so the WCF serializer
 * takes their public fields, which makes every field name part of the format shared with the other
 * process. ConnectionStatus, Preferences, AccountSettings and SupportTopic tag each field with
 * PropertyMapping naming the key it maps to, and the other classes carry no mappings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

using Ralmevik.Shared;

namespace IPCServiceLibrary
{
	public class NetworkConnection
	{
		public String Name;
		public String SSID;
		public EConnectionType ConnectionType;
		public ETrustLevel TrustLevel;
		public Boolean IsPrimary;

		public enum EConnectionType {
			Unknown,
			WiFi,
			Cellular,
			Ethernet,
			VPN
		}

		public enum ETrustLevel {
			Untrusted,
			TrustedVPN,
			TrustedDomain,
			TrustedEthernet,
			TrustedCellular,
			TrustedWiFi
		}
	}

	/// <summary>
	/// The ID of each entry in Targets is a string of the same kind that SelectNetworkTarget takes
	/// and that ConnectionStatus.SelectedNetworkTargetID holds.
	/// </summary>
	public class CloakNetwork
	{
		public String ID;
		public String Name;
		public Boolean IsAuthorized;
		public ReadOnlyCollection<CloakNetworkTarget> Targets;
	}

	public class CloakNetworkLocation
	{
		/// <summary>
		/// Field names are serialized exactly as written, lower case included, so renaming one
		/// changes the name the other process sees.
		/// </summary>
		public String city;
		public String region;
		public String continent;
		public String country;
	}

	public class CloakNetworkTarget
	{
		public String ID;
		public String Name;
		public CloakNetworkLocation location;
	}

	/// <summary>
	/// ServiceEvent reports single transitions, whereas this enum is a whole current state, pushed
	/// by CloakNetworkStatusChangedRaised and also held in ConnectionStatus.
	/// </summary>
	public enum CloakNetworkStatus {
		Indeterminate,
		NoInternet,
		UnsafeDisconnected,
		SafeConnected,
		SafeDisconnected,
		VPNDialing,
		PriorityNetworkConnected
	}
	
	/// <summary>
	/// Every contract operation returns one of these, either alone or alongside its payload.
	/// Success is the first member, so it is also the default value of an unset ServiceResult.
	/// </summary>
	public enum ServiceResult {
		Success,
		LoginFailure,
		PasswordInvalid,
		EmailInvalid,
		EmailInUse,
		NewPasswordInvalid,
		Unavailable,
		Disconnected,
		Unregistered,
		AccountDisabled,
		AccountExpired,
		Failure,
		InvalidSupportTicket
	}

	public enum ServiceEvent {
		Invalid,
		Registered,
		Unregistered,
		InternetConnected,
		NotInternetConnected,
		PriorityNetworkConnected,
		NotPriorityNetworkConnected,
		NetworkTrusted,
		NetworkUntrusted,
		VPNDisconnected,
		VPNDialing,
		VPNConnected,
		VPNRedialing,
		VPNUnreachable,
		ServiceFaulted,
		AccountDisabled,
		PingReceived,
		AccountExpired,
		AccountActive
	}

	/// <summary>
	/// RegisterClient returns this snapshot. Its NetworkConnections, CloakNetworks,
	/// CloakNetworkStatus and SelectedNetworkTargetID fields have the same types the matching
	/// callbacks carry.
	/// </summary>
	public class ConnectionStatus
	{
		[PropertyMapping("IsServiceFaulted")]
		public Boolean IsServiceFaulted;
		[PropertyMapping("IsLoggedIn")]
		public Boolean IsLoggedIn;
		[PropertyMapping("IsAccountDisabled")]
		public Boolean IsAccountDisabled;
		[PropertyMapping("IsAccountExpired")]
		public Boolean IsAccountExpired;
		[PropertyMapping("IsInternetConnected")]
		public Boolean IsInternetConnected;
		[PropertyMapping("IsPriorityNetworkConnected")]
		public Boolean IsPriorityNetworkConnected;
		[PropertyMapping("IsConnectionTrusted")]
		public Boolean IsConnectionTrusted;
		[PropertyMapping("IsConnectionSecured")]
		public Boolean IsConnectionSecured;
		[PropertyMapping("CloakNetworkStatus")]
		public CloakNetworkStatus CloakNetworkStatus;
		[PropertyMapping("NetworkConnections")]
		public ReadOnlyCollection<NetworkConnection> NetworkConnections;
		[PropertyMapping("CloakNetworks")]
		public ReadOnlyCollection<CloakNetwork> CloakNetworks;
		[PropertyMapping("SelectedNetworkTargetID")]
		public String SelectedNetworkTargetID;
		[PropertyMapping("IsSendingMail")]
		public Boolean IsSendingMail;
	}

	
	public class Preferences
	{
		[PropertyMapping("TrustNonWiFiNetworks")]
		public Boolean TrustNonWiFiNetworks;
		[PropertyMapping("TrustPasswordProtectedWiFi")]
		public Boolean TrustPasswordProtectedWiFi;
		[PropertyMapping("TrustCellularNetworks")]
		public Boolean TrustCellularNetworks;
		/// <summary>
		/// Only this list-valued field carries a TypeConverter, which names the converter that
		/// mapping code can look up. The Boolean fields need none.
		/// </summary>
		[PropertyMapping("TrustedSSIDs")]
		[TypeConverter(typeof(ListConverter<String>))]
		public ReadOnlyCollection<String> TrustedSSIDs;
		[PropertyMapping("OverCloak")]
		public Boolean OverCloak;
		[PropertyMapping("AutoConnectOnUntrusted")]
		public Boolean AutoConnectOnUntrusted;
		[PropertyMapping("EnableLeakProtection")]
		public Boolean EnableLeakProtection;
	}

	
	public class AccountSettings
	{
		[PropertyMapping("Email")]
		public String Email;
		[PropertyMapping("IsVerified")]
		public Boolean IsVerified;
		[PropertyMapping("IsDisabled")]
		public Boolean IsDisabled;
		[PropertyMapping("EmailOptIn")]
		public Boolean EmailOptIn;
		/// <summary>
		/// Each content field has two mappings. One reaches into a nested Content source by the
		/// dotted MappedPath, such as Icon.Title, and the other names a flat key, such as
		/// ContentIconTitle, so the same field is described in both shapes.
		/// </summary>
		[PropertyMapping("Content", MappedPath = "Message")]
        [PropertyMapping("ContentMessage")]
		public String ContentMessage;
        [PropertyMapping("Content", MappedPath = "Detail")]
		[PropertyMapping("ContentDetail")]
		public String ContentDetail;
        [PropertyMapping("Content", MappedPath = "Icon.Title")]
		[PropertyMapping("ContentIconTitle")]
		public String IconTitle;
        [PropertyMapping("Content", MappedPath = "Icon.Subtitle")]
		[PropertyMapping("ContentIconSubtitle")]
		public String IconSubtitle;
        [PropertyMapping("Content", MappedPath = "Icon.Color")]
		[PropertyMapping("ContentIconColor")]
		public String IconColor;
	}

	
	/// <summary>
	/// UpdateAccountSettings takes this as its request. CurrentPassword travels alongside the new
	/// Password, and ServiceResult keeps PasswordInvalid apart from NewPasswordInvalid.
	/// </summary>
	public class UpdatedAccountSettings
	{
		public String Email;
		public Boolean EmailOptIn;
		public String Password;
		public String CurrentPassword;
	}

	public class SupportTopic
	{
		[PropertyMapping("code")]
		public String Code;
		[PropertyMapping("description")]
		public String Description;
	}

	/// <summary>
	/// GetNewSupportTicket returns this record. Its Key is what SubmitSupportTicket later takes,
	/// and Topics lists SupportTopic entries, each a code with its description.
	/// </summary>
	public class SupportTicket
	{
		public Guid Key;
		public List<SupportTopic> Topics;
		public String LogSummaryPath;
	}	

}
