/*
 * Exercises the rules the service depends on, through the running service's shared objects. It
 * covers the preferences change journal and its XML round trip, the parsing of API error bodies,
 * and the mapping of transport faults and HTTP statuses to error objects. It also covers device
 * registration and account updates against the fixture's API, and the firewall state that the
 * filtering manager writes as VPN connection states arrive. The journal and filtering tests change
 * process-wide settings, singletons and an environment variable. They undo those changes in
 * finally blocks, so later tests in the collection start from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BeltaLio;
using BeltaLio.Properties;
using IPCServiceLibrary;
using Newtonsoft.Json;
using PropertyProviders;
using RalmevikAPIDataTypes;
using Ralmevik.Shared;
using ValriVia;
using Xunit;
using Journal = BeltaLio.CloakPreferencesProvider.ChangeJournal;
using Source = PropertyProviders.PropertyProvider<BeltaLio.CloakPreferences>.UpdateSource;
using static BeltaLio.RASManager.EConnectionState;

namespace Tests
{
    /// <summary>
    /// The rules the service's jobs rest on. In the "Service" collection: the providers, RAS and
    /// filtering managers are the running service's singletons and settings, and the API client
    /// points at the fixture's stand-in.
    /// </summary>
    [Collection("Service")]
    public class ServiceRulesTests
    {
        readonly ServiceFixture Fixture;
        public ServiceRulesTests(ServiceFixture Fixture) { this.Fixture = Fixture; }

        /// <summary>
        /// Counts Sync calls so a test can check how often a provider asked its host to sync; Reset
        /// and UpdatePropertyGroup do nothing.
        /// </summary>
        class SyncHost : ISyncHost
        {
            public int Syncs;
            public void Sync() => Syncs++;
            public void Reset() { }
            public void UpdatePropertyGroup<P>(object TransferObject) where P : PropertyGroup { }
        }

        /// <summary>
        /// Both OverCloak and EnableLeakProtection follow On, and the SSIDs keep their given order
        /// in a read-only list.
        /// </summary>
        static IPCServiceLibrary.Preferences Prefs(bool On, params string[] SSIDs) =>
            new IPCServiceLibrary.Preferences { OverCloak = On, EnableLeakProtection = On, TrustedSSIDs = SSIDs.ToList().AsReadOnly() };

        /// <summary>
        /// Flattens each journal operation to "op identifier value" so a whole journal compares as
        /// one string array; removing SSID c prints "del trusted-ssids c".
        /// </summary>
        static string[] Ops(Journal Journal) => Journal.JsonOperations.Select(Op => $"{Op.op} {Op.identifier} {Op.value}").ToArray();

        [Fact]
        public void JournalKeepsTheLatestItemLevelOperationPerSettingAndSurvivesARestart()
        {
            var Host = new SyncHost();
            var Provider = new CloakPreferencesProvider(Host);
            // The baseline [a,b] update comes before Reset, so the journal asserted below holds
            // only the two updates inside the try.
            Provider.UpdatePropertiesFrom(Prefs(false, "a", "b"), Source.Local);
            Provider.Reset();
            try
            {
                // [a,b] -> [b,c] -> [a,b]: Add a replaces Remove a, Remove c replaces Add c; the
                // leak protection setting has no API name and is never journaled
                Provider.UpdatePropertiesFrom(Prefs(true, "b", "c"), Source.Local);
                // Trace: overcloak goes True then False and leaves one set False; a is removed
                // then added back, and c is added then removed, so each keeps only its last
                // operation.
                Provider.UpdatePropertiesFrom(Prefs(false, "a", "b"), Source.Local);
                // Reading Settings.Default shows the provider wrote the journal into the settings
                // store.
                var Records = Settings.Default.ChangeJournal;
                Assert.Equal(new[] { "set overcloak False", "add trusted-ssids a", "del trusted-ssids c" }, Ops(Records));
                // The JSON carries the operation as the text "del", not a number, under the
                // property names op, identifier and value.
                Assert.Contains("{\"op\":\"del\",\"identifier\":\"trusted-ssids\",\"value\":\"c\"", JsonConvert.SerializeObject(Records.JsonOperations));
                // One Sync for each of the three UpdatePropertiesFrom calls, the baseline call
                // before Reset included.
                Assert.Equal(3, Host.Syncs);

                // as the settings file writes and reads it back
                var Xml = new XmlSerializer(typeof(Journal));
                var Text = new StringWriter();
                Xml.Serialize(Text, Records);
                // The XmlSerializer round trip must keep the same operations in the same order.
                Assert.Equal(Ops(Records), Ops((Journal)Xml.Deserialize(new StringReader(Text.ToString()))));

                // a record of no type goes out as a set
                Assert.Equal(PreferencesOperation.set, ((PreferencesOp)new CloakPreferencesProvider.ChangeJournalRecord { SettingName = "overcloak", Value = true }).op);
            }
            finally
            {
                // Runs even when an assertion fails, so the shared journal is reset either way.
                Provider.Reset();
            }
        }

        /// <summary>
        /// Deserialises a raw API body with Json.NET into the error collection.
        /// </summary>
        static KeyedErrorCollection Errors(string Json) => JsonConvert.DeserializeObject<KeyedErrorCollection>(Json);

        [Fact]
        public void ErrorCollectionReadsTheApiErrorShape()
        {
            // "__all__" decides even when another key comes first
            var Both = Errors("{\"errors\":{\"email\":[{\"code\":\"exists\",\"message\":\"in use\"}],\"__all__\":[{\"code\":\"invalid\",\"message\":\"bad\"}]}}");
            // GetFirstError returns the "__all__" entry although "email" appears first in the
            // body; ToString still lists the email error.
            var First = Both.GetFirstError();
            Assert.Equal(KeyedErrorCollection.EKey.All, First.Key);
            Assert.Equal(KeyError.ECode.Invalid, First.KeyError.Code);
            Assert.Contains("{Email: Exists - in use}", Both.ToString());

            // The key "current_password" maps to the enum member spelled as it stands.
            First = Errors("{\"errors\":{\"current_password\":[{\"code\":\"required\",\"message\":\"m\"}]}}").GetFirstError();
            Assert.Equal(KeyedErrorCollection.EKey.CurrentPassord, First.Key);
            Assert.Equal(KeyError.ECode.Required, First.KeyError.Code);

            // an unknown key ends the reading with what came before it; another shape gives no errors
            Assert.Equal("{Password: Invalid - m}", Errors("{\"errors\":{\"password\":[{\"code\":\"invalid\",\"message\":\"m\"}],\"nickname\":[{\"code\":\"invalid\",\"message\":\"n\"}]}}").ToString());
            // With no errors read, GetFirstError throws InvalidOperationException instead of
            // returning null.
            Assert.Throws<InvalidOperationException>(() => Errors("{\"detail\":\"Not found.\"}").GetFirstError());
        }

        /// <summary>
        /// Wraps a WebException carrying the given status inside an HttpRequestException, so
        /// WebServiceError.Create must look at the inner exception.
        /// </summary>
        static Exception HttpFault(WebExceptionStatus Status) => new System.Net.Http.HttpRequestException("fault", new WebException("fault", Status));

        [Fact]
        public void ConnectionFaultsAreTransientAndA401IsAnAuthorisationFailure()
        {
            // Trace: ConnectFailure gives ServiceUnavailable and Timeout gives RequestTimeout.
            // TrustFailure stays a plain WebServiceException, a TaskCanceledException also reads
            // as RequestTimeout, and NameResolutionFailure counts as transient.
            Assert.Equal("WebServiceHttpError: ServiceUnavailable", WebServiceError.Create(HttpFault(WebExceptionStatus.ConnectFailure)).ToString());
            Assert.Equal("WebServiceHttpError: RequestTimeout", WebServiceError.Create(HttpFault(WebExceptionStatus.Timeout)).ToString());
            Assert.IsType<WebServiceException>(WebServiceError.Create(HttpFault(WebExceptionStatus.TrustFailure)));
            Assert.Equal("WebServiceHttpError: RequestTimeout", WebServiceError.Create(new TaskCanceledException()).ToString());
            Assert.True(((WebServiceHttpError)WebServiceError.Create(HttpFault(WebExceptionStatus.NameResolutionFailure))).IsTransient);

            // A 401 is flagged as an authorisation failure and is not transient.
            var Unauthorised = (WebServiceHttpError)WebServiceError.Create(HttpStatusCode.Unauthorized);
            Assert.True(Unauthorised.IsAuthorizationFailure);
            Assert.False(Unauthorised.IsTransient);
            // A 500 is transient and a 404 is not.
            Assert.True(((WebServiceHttpError)WebServiceError.Create(HttpStatusCode.InternalServerError)).IsTransient);
            Assert.False(((WebServiceHttpError)WebServiceError.Create(HttpStatusCode.NotFound)).IsTransient);
        }

        [Fact]
        public void RegistrationAndAccountUpdatesMapTheApiAnswers()
        {
            // These are the running service's providers, so registration changes device state that
            // other tests share.
            var Device = SettingsManager.Instance.CloakDeviceProvider;
            var Account = SettingsManager.Instance.CloakAccountProvider;
            string DeviceID = Device.Properties.DeviceID;

            // a disabled account is refused and nothing is stored
            Assert.Equal(ServiceResult.AccountDisabled, Device.RegisterDevice("bob@example.com", "bobs password"));
            // An unchanged DeviceID shows the refused registration wrote nothing.
            Assert.Equal(DeviceID, Device.Properties.DeviceID);

            Assert.Equal(ServiceResult.Success, Device.RegisterDevice("alice@example.com", "correct horse"));
            // EmailOptIn is passed through unchanged, so only the new password differs; the API
            // answer maps to NewPasswordInvalid.
            Assert.Equal(ServiceResult.NewPasswordInvalid, Account.UpdateAccount(new UpdatedAccountSettings { Password = "short", CurrentPassword = "correct horse", EmailOptIn = Account.Properties.EmailOptIn }));

            // a token the API no longer knows: 401, and the device signs out
            string Token = Device.Properties.AuthToken;
            // Replaces the current token in the fixture's API state, so the device's next request
            // carries a token the API rejects.
            Fixture.EditState(State => State.Replace(Token, "revoked"));
            // Flipping EmailOptIn gives the update something to send.
            Assert.Equal(ServiceResult.Unregistered, Account.UpdateAccount(new UpdatedAccountSettings { EmailOptIn = !Account.Properties.EmailOptIn }));
            Assert.False(Device.Properties.IsRegistered);
            // Signing out clears the token to an empty string, not null.
            Assert.Equal("", Device.Properties.AuthToken);
        }

        /// <summary>
        /// Counts state-file lines that begin with "rule" and a tab, one per firewall rule written.
        /// </summary>
        static int Rules(string State) => State.Split('\n').Count(Line => Line.StartsWith("rule\t"));

        [Fact]
        public void FiltersBlockOutsideTheVPNWhileConnectedAndOnlyWhileRunning()
        {
            var Filter = NetworkFilteringManager.Instance;
            // The variable and the server name are saved here and restored in finally.
            string OldFile = Environment.GetEnvironmentVariable("NETSH_STATE_FILE"), Server = RASManager.Instance.ServerFQDN;
            // A fresh temp file per run, so no earlier state file affects the counts.
            string StateFile = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N"));
            try
            {
                // a firewall that does not answer faults the manager
                Environment.SetEnvironmentVariable("NETSH_STATE_FILE", "/nonexistent/netsh-state");
                // Init reads NETSH_STATE_FILE, so the unreachable path leaves the manager in
                // Error.
                Filter.Init();
                Assert.Equal(NetworkFilteringManager.EState.Error, Filter.State);

                Environment.SetEnvironmentVariable("NETSH_STATE_FILE", StateFile);
                Filter.Init();
                Assert.Equal(NetworkFilteringManager.EState.Ok, Filter.State);
                RASManager.Instance.Disconnect();
                RASManager.Instance.ServerFQDN = "localhost";

                // connected twice: the rules are replaced, not added again
                Filter.HandleNetworkStackUpdate(Connected);
                Filter.HandleNetworkStackUpdate(Connected);
                string Blocked = File.ReadAllText(StateFile);
                Assert.Contains("policy=BlockInbound,BlockOutbound", Blocked);
                // Two rules is what one Connected update writes.
                Assert.Equal(2, Rules(Blocked));
                Assert.Matches("remoteip=[^\t\n]*127.0.0.1", Blocked);
                Assert.Equal(NetworkFilteringManager.EFilteringMode.VPNConnected, Filter.FilteringMode);

                // dialing keeps what is in place
                Filter.HandleNetworkStackUpdate(Dialing);
                // The file stays byte-for-byte equal to the connected state.
                Assert.Equal(Blocked, File.ReadAllText(StateFile));
                Assert.Equal(NetworkFilteringManager.EFilteringMode.VPNConnected, Filter.FilteringMode);

                // Disconnected allows outbound traffic, removes every rule and sets the mode back
                // to None.
                Filter.HandleNetworkStackUpdate(Disconnected);
                string Relaxed = File.ReadAllText(StateFile);
                Assert.Contains("policy=BlockInbound,AllowOutbound", Relaxed);
                Assert.Equal(0, Rules(Relaxed));
                Assert.Equal(NetworkFilteringManager.EFilteringMode.None, Filter.FilteringMode);

                // stopped: a VPN state change no longer touches the firewall
                Filter.Stop();
                Filter.HandleNetworkStackUpdate(Connected);
                // Equality with Relaxed proves the stopped manager wrote nothing.
                Assert.Equal(Relaxed, File.ReadAllText(StateFile));
                Assert.Equal(NetworkFilteringManager.EFilteringMode.None, Filter.FilteringMode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("NETSH_STATE_FILE", OldFile);
                // Re-initialising after the variable is restored puts the singleton back on the
                // environment's firewall for later tests.
                Filter.Init();
                RASManager.Instance.ServerFQDN = Server;
                File.Delete(StateFile);
                // The lock file beside the state file is removed too.
                File.Delete(StateFile + ".lock");
            }
        }
    }
}
