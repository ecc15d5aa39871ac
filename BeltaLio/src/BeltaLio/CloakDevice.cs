using Ralmevik.Shared;
using PropertyProviders;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace BeltaLio
{
    /// <summary>
    /// This device's registration with the web service: its identity, credentials and the networks
    /// it may use, persisted through the supplied persistence provider.
    /// </summary>
    public class CloakDevice : PropertyGroup
    {
        public CloakDevice(IPropertyPersistenceProvider PersistenceProvider) : base(PersistenceProvider) { }

        /// <summary>
        /// Local changes that the next sync sends to the server.
        /// </summary>
        [Flags]
        public enum EUpdateFlags
        {
            None = 0,
            DeviceName = 1,
            OSVersion = 2,
            NewClient = 4
        }

        /// <summary>
        /// Back to the unregistered state. StableID and the environment values (name, OS and client
        /// version) are kept.
        /// </summary>
        public override void Reset()
        {
            IsRegistered = false;
            DeviceID = String.Empty;
            AuthToken = String.Empty;
            Networks = new List<Network>().AsReadOnly();
            // Set directly, because the setter refuses an ID that no network has.
            SetProperty(String.Empty, nameof(SelectedNetworkTargetID));
            DeviceUpdateFlags = EUpdateFlags.None;
        }

        [PropertyMapping("DeviceName")]
        public string DeviceName
        {
            get { return GetProperty<string>(); }
            set { SetProperty(value); }
        }

        [PropertyMapping("OSVersion")]
        public string OSVersion
        {
            get { return GetProperty<string>(); }
            set { SetProperty(value); }
        }

        public string RegisteredClientVersion
        {
            get { return GetProperty<string>(); }
            set { SetProperty(value); }
        }

        public bool IsRegistered
        {
            get { return GetProperty<bool>(); }
            set { SetProperty(value); }
        }

        public EUpdateFlags DeviceUpdateFlags
        {
            get { return GetProperty<EUpdateFlags>(); }
            set { SetProperty(value); }
        }

        [PropertyMapping("DeviceID")]
        public string DeviceID
        {
            get { return GetProperty<string>(); }
            private set { SetProperty(value); }
        }

        [PropertyMapping("AuthToken")]
        public string AuthToken
        {
            get { return GetProperty<string>(); }
            private set { SetProperty(value); }
        }

        /// <summary>
        /// Made on first use and kept, also across Reset, so the server can tell this device again
        /// when it registers anew.
        /// </summary>
        [PropertyMapping("StableID")]
        public string StableID
        {
            get
            {
                if (String.IsNullOrEmpty(GetProperty<string>()))
                {
                    SetProperty(Guid.NewGuid().ToString());
                }
                return GetProperty<string>();
            }
        }

        /// <summary>
        /// The value is stored as a List&lt;Network&gt; and only ever exposed read-only.
        /// </summary>
        [PropertyMapping("Networks")]
        [TypeConverter(typeof(Network.Converter))]
        public ReadOnlyCollection<Network> Networks
        {
            get { return GetProperty<List<Network>>().AsReadOnly(); }
            private set { SetProperty(new List<Network>(value)); }
        }

        /// <summary>
        /// Only the ID of a target of one of the device's networks can be selected; any other ID
        /// throws ArgumentException.
        /// </summary>
        public string SelectedNetworkTargetID
        {
            get { return GetProperty<string>(); }
            set
            {
                if (!Networks.Any(Network => Network.Targets.Any(Target => Target.TargetID == value)))
                {
                    throw new ArgumentException("No network has a target with ID: " + value, nameof(SelectedNetworkTargetID));
                }
                SetProperty(value);
            }
        }

        /// <summary>
        /// The IKEv2 server names of the selected target; null when no target is selected.
        /// </summary>
        public IEnumerable<string> SelectedNetworkTargetFQDNs
        {
            get { return Networks.SelectMany(Network => Network.Targets).FirstOrDefault(Target => Target.TargetID == SelectedNetworkTargetID)?.FQDNs; }
        }

        /// <summary>
        /// Renewal state of a network's certificate.
        /// </summary>
        public class Certificate
        {
            public bool NeedsRenewal { get; set; }
        }

        /// <summary>
        /// A VPN server of a network. Equality is by value, so a reloaded copy matches the one it
        /// was saved from.
        /// </summary>
        public class Target : IEquatable<Target>
        {
            public string TargetID { get; set; }
            public string Name { get; set; }
            public RalmevikAPIDataTypes.TargetLocation Location { get; set; }
            public List<string> FQDNs { get; set; } = new List<string>();

            public bool Equals(Target Other)
            {
                return Other != null && TargetID == Other.TargetID && Name == Other.Name && FQDNs.SequenceEqual(Other.FQDNs) && LocationText(Location) == LocationText(Other.Location);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as Target);
            }

            public override int GetHashCode()
            {
                return TargetID?.GetHashCode() ?? 0;
            }

            private static string LocationText(RalmevikAPIDataTypes.TargetLocation Location)
            {
                return Location == null ? null : String.Join("|", Location.city, Location.region, Location.continent, Location.country);
            }
        }

        /// <summary>
        /// A network the device may use. Two networks are equal when all their values and targets
        /// match, so an unchanged list from the server raises no change.
        /// </summary>
        public class Network : IEquatable<Network>
        {
            public string NetworkID { get; set; }
            public string Name { get; set; }
            public bool IsAuthorized { get; set; }
            public Certificate Certificate { get; set; }
            public List<Target> Targets { get; set; } = new List<Target>();

            public bool Equals(Network Other)
            {
                return Other != null && NetworkID == Other.NetworkID && Name == Other.Name && IsAuthorized == Other.IsAuthorized
                    && Certificate?.NeedsRenewal == Other.Certificate?.NeedsRenewal && Targets.SequenceEqual(Other.Targets);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as Network);
            }

            public override int GetHashCode()
            {
                return NetworkID?.GetHashCode() ?? 0;
            }

            /// <summary>
            /// Turns the API's network array into the read-only list that the Networks property
            /// expects, keeping only the IKEv2 server names of each target.
            /// </summary>
            public class Converter : TypeConverter
            {
                public override bool CanConvertFrom(ITypeDescriptorContext Context, Type SourceType)
                {
                    if (SourceType == typeof(RalmevikAPIDataTypes.Network[]))
                    {
                        return true;
                    }
                    return base.CanConvertFrom(Context, SourceType);
                }

                public override object ConvertFrom(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture, object Value)
                {
                    if (Value is RalmevikAPIDataTypes.Network[])
                    {
                        return ((RalmevikAPIDataTypes.Network[])Value).Select(ApiNetwork => new Network()
                        {
                            NetworkID = ApiNetwork.network_id,
                            Name = ApiNetwork.name,
                            IsAuthorized = ApiNetwork.is_authorized,
                            Certificate = ApiNetwork.certificate == null ? null : new Certificate() { NeedsRenewal = ApiNetwork.certificate.renew },
                            Targets = ApiNetwork.targets.Select(ApiTarget => new Target()
                            {
                                TargetID = ApiTarget.target_id,
                                Name = ApiTarget.name,
                                Location = ApiTarget.location,
                                FQDNs = ApiTarget.ikev2.Select(IKEv2 => IKEv2.fqdn).ToList()
                            }).ToList()
                        }).ToList().AsReadOnly();
                    }
                    return base.ConvertFrom(Context, Culture, Value);
                }
            }
        }
    }
}
