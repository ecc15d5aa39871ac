/*
 * Holds the synced user preferences as a property group: seven flags and two string lists. Values
 * are read through GetProperty and written through protected setters. Each CloakAPIIdentifier
 * gives the API name that CloakPreferencesProvider uses when it journals and sends a change.
 */
using Ralmevik.Shared;
using PropertyProviders;
using BeltaLio.Properties;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Xml.Serialization;
using ValriVia;
using RalmevikAPIDataTypes;
using System.Xml.Schema;

namespace BeltaLio
{
    public class CloakPreferences : PropertyGroup
    {
        [CloakAPIIdentifier("overcloak")]
        [PropertyMapping("OverCloak")]
        public bool OverCloak
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }

        [CloakAPIIdentifier("trust-cellular-networks")]
        [PropertyMapping("TrustCellularNetworks")]
        public bool TrustCellularNetworks
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }

        [CloakAPIIdentifier("trust-password-protected-wifi")]
        [PropertyMapping("TrustPasswordProtectedWiFi")]
        public bool TrustPasswordProtectedWiFi
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }

        [CloakAPIIdentifier("trust-non-wifi-networks")]
        [PropertyMapping("TrustNonWiFiNetworks")]
        public bool TrustNonWiFiNetworks
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }

        [CloakAPIIdentifier("autoconnect-on-untrusted-osx")]
        [PropertyMapping("AutoConnectOnUntrusted")]
        public bool AutoConnectOnUntrusted
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }

        [CloakAPIIdentifier("trusted-ssids")]
        [PropertyMapping("TrustedSSIDs")]
        public ReadOnlyCollection<string> TrustedSSIDs
        {
            // Stored as a StringCollection; each read copies it into a new read-only list, so
            // callers cannot change the stored value.
            get => GetProperty<StringCollection>().Cast<string>().ToList().AsReadOnly();
            protected set
            {
                // Each write copies the incoming items into a fresh StringCollection, an IList,
                // which the preferences provider compares item by item when journaling.
                StringCollection OutValue = new StringCollection();
                OutValue.AddRange(value.ToArray());
                SetProperty(OutValue);
            }
        }

        [CloakAPIIdentifier("win-enable-split-tunnel")]
        [PropertyMapping("EnableSplitTunnel")]
        public bool EnableSplitTunnel
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }

        [CloakAPIIdentifier("split-routes")]
        [PropertyMapping("SplitRoutes")]
        public ReadOnlyCollection<string> SplitRoutes
        {
            get => GetProperty<StringCollection>().Cast<string>().ToList().AsReadOnly();
            protected set
            {
                StringCollection OutValue = new StringCollection();
                OutValue.AddRange(value.ToArray());
                SetProperty(OutValue);
            }
        }

        /// <summary>
        /// Without a CloakAPIIdentifier, this setting is skipped by the provider's journal and
        /// produces no record to send.
        /// </summary>
        [PropertyMapping("EnableLeakProtection")]
        public bool EnableLeakProtection
        {
            get => GetProperty<bool>();
            protected set => SetProperty(value);
        }



        public CloakPreferences(IPropertyPersistenceProvider PersistenceProvider) : base (PersistenceProvider) { }

        /// <summary>
        /// Leaves every preference as it is; CloakPreferencesProvider.Reset calls this and then
        /// clears the pending change journal.
        /// </summary>
        public override void Reset()
        {

        }
    }
}
