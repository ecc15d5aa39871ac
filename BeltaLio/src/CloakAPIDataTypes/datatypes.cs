/*
 * Defines the JSON data shapes exchanged with the Cloak API: preference fields and operations,
 * account data, device registration, networks with IKEv2 targets, certificates, problem reports
 * and keyed errors. Field names follow the wire format through Newtonsoft.Json defaults or
 * explicit JsonProperty names, and many fields also carry PropertyMapping attributes that pair
 * them with other names. DeviceToRegister fills in its platform, client version and language
 * itself when it is created. KeyedErrorCollection groups error entries by key. It maps API key
 * strings to EKey by reading the enum's JsonProperty names through reflection, and it can pick a
 * first error or render all errors as text.
 */
using Ralmevik.Shared;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Converters;
using System.Reflection;
using System.Globalization;
using ValriVia;
using System.Collections.ObjectModel;

namespace RalmevikAPIDataTypes
{
	/// <summary>
	/// Each preference is a PreferenceField wrapper, so in JSON it appears as an object holding a
	/// single value member, keyed by the hyphenated JsonProperty name.
	/// </summary>
	public class Preferences
	{
		[PropertyMapping("AutoConnectOnUntrusted", "value")]
		[JsonProperty("autoconnect-on-untrusted-osx")]
		public PreferenceField<bool> autoconnect_on_untrusted_osx;
		[PropertyMapping("OverCloak", "value")]
		[JsonProperty("overcloak")]
		public PreferenceField<bool> overcloak;
		/// <summary>
		/// Unlike the fields around it, this one has no PropertyMapping attribute.
		/// </summary>
		[JsonProperty("autoconnect-on-untrusted")]
		public PreferenceField<bool> autoconnect_on_untrusted;
		[PropertyMapping("TrustCellularNetworks", "value")]
		[JsonProperty("trust-cellular-networks")]
		public PreferenceField<bool> trust_cellular_networks;
		[PropertyMapping("TrustedSSIDs", "value")]
		[JsonProperty("trusted-ssids")]
		public PreferenceField<ReadOnlyCollection<string>> trusted_ssids;
		[PropertyMapping("TrustPasswordProtectedWiFi", "value")]
		[JsonProperty("trust-password-protected-wifi")]
		public PreferenceField<bool> trust_password_protected_wifi;
		[PropertyMapping("TrustNonWiFiNetworks", "value")]
		[JsonProperty("trust-non-wifi-networks")]
		public PreferenceField<bool> trust_non_wifi_networks;
	}

	public class PreferenceField<T>
	{
		public T value;
	}

	public enum PreferencesOperation
	{
		set,
		add,
		del
	}

	public enum EPreferenceOpResult
	{
		ok,
		superceded,
		invalid,
		error
	}

	public class PreferencesOp
	{
		/// <summary>
		/// StringEnumConverter writes op as its member name, for example "add", instead of its
		/// number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public PreferencesOperation op;

		public string identifier;

		public object value;

		public int time;
	}

	public class PreferencesResults
	{
		public EPreferenceOpResult[] results;
		public int server_time;
		public Preferences prefs;
	}

	// Account response
	public class Account
	{
		[PropertyMapping("Email")]
		public string email;

		[PropertyMapping("AccountID")]
		public string account_id;

		[PropertyMapping("IsVerified")]
		public bool is_verified;

		[PropertyMapping("IsDisabled")]
		public bool is_disabled;

		[PropertyMapping("EmailOptIn")]
		public bool email_opt_in;

		[PropertyMapping("Passes")]
		public Pass[] passes; 

		[PropertyMapping("Content")]
		public Content content; 
	}

	// Account update request
	public class AccountUpdate
	{
		public string email;
		/// <summary>
		/// Nullable, so an update can leave the opt-in flag without a value while other fields
		/// change.
		/// </summary>
		public bool? email_opt_in;
		public string password;
		public string current_password;
	}

	public class Pass
	{
		public string product_id;
		public int days;
	}

	public class Content
	{
		public string lang;
		public string message;
		public string detail;
		public StatusIcon icon;
	}

	public class StatusIcon
	{
		public string color;
		public string title;
		public string subtitle;
	}

	// Device (base) model

	public class BaseDevice
	{
		[PropertyMapping("DeviceName")]
		public string name;

		public string platform;

		[PropertyMapping("OSVersion")]
		public string os_version;

		public string client_version;

		public string lang;
	}

	public class Device : BaseDevice
    {
		public string device_id;
		public string api_version;

		[PropertyMapping("Networks")]
		public Network[] networks;
	}

	public class DeviceToRegister : BaseDevice
    {
		public string email;
		public string password;

		[PropertyMapping("StableID")]
		public string stable_id;

		/// <summary>
		/// Fills the client-side fields at construction; lang takes the two-letter code of the
		/// current UI culture, for example "en".
		/// </summary>
		public DeviceToRegister()
		{
			platform = BeltaLio.ApplicationSettings.Platform;
			client_version = BeltaLio.ApplicationSettings.AppVersion;
			lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		}
	}


	// API Network model

	public class Network
	{
		public string network_id;
		public string name;
		public bool is_authorized;
		public CertInfo certificate;
		public Target[] targets;
	}

	public class CertInfo
	{
		public string serial;
		public double expires_at;
		public bool renew;
	}

	public class TargetLocation
	{
		public string city;
		public string region;
		public string continent;
		public string country;
	}

	public class Target
	{
		public string target_id;
		public string name;
		public IKEv2[] ikev2;
		public TargetLocation location;
	}

	public class IKEv2
	{
		public string fqdn;
		public string remote_id;
		public string local_id;
	}


	// Responses

	public class RegistrationResponse
	{
		[PropertyMapping("DeviceID")]
		public string device_id;

		[PropertyMapping("AuthToken")]
		public string auth_token;

		[PropertyMapping("Networks", "networks")]
		public Device Device;

		public Account account;

		public Preferences prefs;
	}

	public class UnregisterResponse
	{
		public string device_id;
		public bool deleted;
	}


	// Certificate request / response model

	public class CertificateResponse
	{
		public string network;
		public Certificate entity;
		public Certificate[] intermediates;
		public Certificate[] extras;
		public Certificate[] anchors;
		public string[] crls;
	}

	public class Certificate
	{
		public bool is_public;
		public string serial;
		public string data;
		public double expires_at;
	}

	public class CertificateRequest
	{
		public string network;
		public string csr;
	}

	// Problem reporting model

	public class SupportTopic
	{
		public string code;
		public string description;
	}

	public class SupportTopics
	{
		public SupportTopic[] topics;
	}

	public class ProblemReport
	{
		public string topic;
		public string notes;
		public string diagnostics;
	}

	public class ProblemResponse
	{
	}


	// Keyed errors
	public class KeyError
	{
		/// <summary>
		/// The explicit numbers fix each code's integer value regardless of member order.
		/// </summary>
		public enum ECode
		{
			Required = 0,
			Invalid = 1,
			Exists = 2,
			Fraud = 3,
			HttpError = 4,
			Exception = 5
		}

		public ECode Code;

		public string Message;

		/// <summary>
		/// Example: Message "bad" with Code Invalid gives "[Message: bad, Code: Invalid]".
		/// </summary>
		public override string ToString()
		{
			return String.Format("[Message: {0}, Code: {1}]", Message, Code);
		}
	}

	[JsonConverter(typeof(ErrorCollectionConverter))]
	public class KeyedErrorCollection
	{
		public enum EKey
		{
			/// <summary>
			/// GetKeyFromCloakAPIName reads these JsonProperty names to translate API key strings
			/// into members.
			/// </summary>
			[JsonProperty("__all__")]
			All,
			[JsonProperty("current_password")]
			CurrentPassord,
			[JsonProperty("password")]
			Password,
			[JsonProperty("email")]
			Email,
			[JsonProperty("username")]
			Username,
			[JsonProperty("network")]
			Network
		}

		public class KeyedError
		{
			public KeyedError(EKey Key, KeyError KeyError)
			{
				this.Key = Key;
				this.KeyError = KeyError;
			}

			public EKey Key { get; set; }
			public KeyError KeyError { get; set; }
		}

		/// <summary>
		/// Holds the errors for each key; a key can appear at most once because the indexer setter
		/// stores through Dictionary.Add.
		/// </summary>
		Dictionary<EKey, List<KeyError>> Errors = new Dictionary<EKey, List<KeyError>>();

		/// <summary>
		/// Prefers the EKey.All entry, otherwise the first key the dictionary enumerates, and
		/// returns that key's first error; on an empty collection, or a key with an empty list,
		/// First throws InvalidOperationException.
		/// </summary>
		public KeyedError GetFirstError()
		{
			EKey key;
			if (Errors.ContainsKey(EKey.All))
			{
				key = EKey.All;
			}
			else
			{
				key = Errors.Keys.First();
			}
			return new KeyedError(key, Errors[key].First());
		}

		/// <summary>
		/// Translates the API key string and stores the list under it; an unknown name, or a key
		/// that is already present, makes this throw.
		/// </summary>
		public void AddedErrors(string KeyAsString, List<KeyError> Errors)
		{
			this[KeyedErrorCollection.GetKeyFromCloakAPIName(KeyAsString)] = Errors;
		}

		/// <summary>
		/// Scans EKey's fields for a JsonProperty name equal to Name, ordinal and case-sensitive,
		/// so "current_password" yields EKey.CurrentPassord; the enum's backing value field has no
		/// attribute and is skipped.
		/// </summary>
		public static EKey GetKeyFromCloakAPIName(string Name)
		{
			foreach (var field in typeof(EKey).GetFields())
			{
				var info = (JsonPropertyAttribute)field.GetCustomAttributes(typeof(JsonPropertyAttribute), false).FirstOrDefault();
				if (info != null && info.PropertyName == Name)
				{
					return (EKey)Enum.Parse(typeof(EKey), field.Name);
				}
			}
			throw new InvalidOperationException(Name + " is not a CloakAPI error key name");
		}

		/// <summary>
		/// Private indexer: reading an absent key returns null, and writing a key that is already
		/// present throws ArgumentException.
		/// </summary>
		List<KeyError> this[EKey key]
		{
			get
			{
				if (Errors.ContainsKey(key))
				{
					return Errors[key];
				}
				return null;
			}
			set
			{
				Errors.Add(key, value);
			}
		}


		/// <summary>
		/// Renders every error as {Key: Code - Message}, joined by ", "; one Email error with Code
		/// Invalid and Message "bad" gives "{Email: Invalid - bad}", and an empty collection gives
		/// an empty string.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (var e in Errors)
			{
				foreach (var error in e.Value)
				{
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}
					// The doubled braces in the format string produce literal braces.
					sb.Append(String.Format("{{{0}: {1} - {2}}}", e.Key, error.Code, error.Message));
				}
			}
			return sb.ToString();
		}
	}
}
