using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using BeltaLio;
using IPCServiceLibrary;
using Newtonsoft.Json.Linq;
using Ralmevik.Shared;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>Runs the jobs in name order.</summary>
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Orders by method name, so the two-digit numbers and letter suffixes fix the sequence:
        /// Job07a runs before Job07b, and Job12d runs before Job13.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> Cases) where T : ITestCase => Cases.OrderBy(Case => Case.TestMethod.Method.Name);
    }

    /// <summary>The service's jobs through its WCF endpoint, against the account API stand-in (stopping it: see ServiceFixture.Dispose).</summary>
    [Collection("Service")]
    [TestCaseOrderer("Tests.ByName", "Tests")]
    public class ServiceJobsTests
    {
        readonly ServiceFixture Fixture;
        /// <summary>
        /// Read on every access, so it follows whatever device the service holds at that moment,
        /// including after a logout.
        /// </summary>
        static CloakDevice Device => SettingsManager.Instance.CloakDeviceProvider.Properties;
        public ServiceJobsTests(ServiceFixture Fixture) { this.Fixture = Fixture; }

        /// <summary>
        /// A Left answer becomes a test failure that names it; a Right gives its value.
        /// </summary>
        static R Right<L, R>(Either<L, R> Either) => Either.Match<R>(Left => throw new XunitException("answered " + Left), Value => Value);
        static bool IsLoggedIn(ICloakIPCService Service) => Right(Service.IsLoggedIn());

        /// <summary>Runs Action holding SyncLock, as a client must for the settings calls.</summary>
        static T Locked<T>(Func<T> Action)
        {
            // The mutex is taken and released on the calling thread, and the finally releases it
            // even when the action throws or an assertion inside it fails.
            SettingsManager.Instance.SyncLock.WaitOne();
            try { return Action(); }
            finally { SettingsManager.Instance.SyncLock.ReleaseMutex(); }
        }

        /// <summary>
        /// Asserts that the call answers with a fault. Mono's WCF client cannot read the SOAP 1.2 fault the
        /// host sends (it logs "invalid SOAP Fault message" and the call times out), so here a timeout
        /// stands for the fault; the call runs on a channel of its own, as a faulted channel is unusable.
        /// </summary>
        static Exception Faults(Action<ICloakIPCService> Call)
        {
            // Any other exception, or no exception at all, fails the assertion; the recorded
            // exception is returned to the caller.
            using (var Client = new Client(3))
            {
                var Error = Record.Exception(() => Call(Client.Service));
                Assert.True(Error is FaultException || Error is TimeoutException, "expected a fault, got: " + Error);
                return Error;
            }
        }

        /// <summary>
        /// Logs in only when the service is not already logged in, so a job works both after Job03
        /// and after a job that signed out; the caller disposes the returned client.
        /// </summary>
        static Client LoggedIn()
        {
            var Client = new Client();
            if (!IsLoggedIn(Client.Service))
            {
                Assert.Equal(ServiceResult.Success, Client.Service.Login("alice@example.com", "correct horse"));
            }
            return Client;
        }

        /// <summary>Runs Change on the service's preferences and sends them back, holding SyncLock.</summary>
        static void SetPreferences(Client Client, Action<Preferences> Change)
        {
            // The lock is taken once for the read and again for the update, and is not held while
            // Change runs.
            var Preferences = Right(Locked(() => Client.Service.GetPreferences()));
            Change(Preferences);
            Assert.Equal(ServiceResult.Success, Locked(() => Client.Service.UpdatePreferences(Preferences)));
        }

        /// <summary>This machine's wired adapters that are up and have a gateway: the connections trust evaluation lists.</summary>
        static readonly string[] Wired = NetworkInterface.GetAllNetworkInterfaces()
            .Where(Adapter => Adapter.OperationalStatus == OperationalStatus.Up && Adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet && Adapter.GetIPProperties().GatewayAddresses.Any())
            .Select(Adapter => Adapter.Name).ToArray();

        JToken StoredDevice => JObject.Parse(Fixture.State)["devices"].FirstOrDefault(D => (string)D["device_id"] == Device.DeviceID);
        void EditState(Action<JObject> Edit) => Fixture.EditState(Text => { var State = JObject.Parse(Text); Edit(State); return State.ToString(); });

        [Fact]
        public void Job01_Start()
        {
            // Every manager must report Ok after startup, and the service's connection list must
            // name the wired adapters in the same order this class found them.
            Assert.False(Service.IsFaulted);
            Assert.Equal(CloakIPCService.EState.Ok, CloakIPCService.Instance.State);
            Assert.Equal(SettingsManager.EState.Ok, SettingsManager.Instance.State);
            Assert.Equal(RASManager.EState.Ok, RASManager.Instance.State);
            Assert.Equal(NetworkMonitor.EState.Ok, NetworkMonitor.Instance.State);
            Assert.Equal(NetworkFilteringManager.EState.Ok, NetworkFilteringManager.Instance.State);
            Assert.NotEmpty(Wired);
            Assert.True(NetworkMonitor.Instance.IsInternetConnected);
            Assert.Equal(Wired, NetworkMonitor.Instance.NetworkConnections.Select(Connection => Connection.Name));
            // With nothing secured yet, the status follows the trust of non-WiFi networks alone:
            // safe when they are trusted, unsafe otherwise.
            Assert.Equal(SettingsManager.Instance.CloakPreferencesProvider.Properties.TrustNonWiFiNetworks ? CloakNetworkStatus.SafeDisconnected : CloakNetworkStatus.UnsafeDisconnected, Service.CloakNetworkStatus);
            // The saved key is that of the request just made, not of one an earlier run left in the store (see ServiceFixture)
            var Key = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(BeltaLio.Properties.Settings.Default.Key), "PFX_PASSWORD_PLACEHOLDER");
            var Request = new Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest(Convert.FromBase64String(BeltaLio.Properties.Settings.Default.CSR));
            // The public key in the saved CSR must equal that of the saved PFX key, so both come
            // from one key pair.
            Assert.Equal(Request.GetCertificationRequestInfo().SubjectPublicKeyInfo.PublicKeyData.GetBytes(), Key.GetPublicKey());
        }

        [Fact]
        public void Job02_RegisterClient()
        {
            using (var Client = new Client())
            {
                // The status handed to a newly registered client must match the service's own
                // view.
                var Status = Right(Client.Service.RegisterClient());
                Assert.False(Status.IsServiceFaulted);
                Assert.Equal(Service.CloakNetworkStatus, Status.CloakNetworkStatus);
                Assert.Equal(IsLoggedIn(Client.Service), Status.IsLoggedIn);
                Client.Service.Ping();
                Assert.True(Client.Got(ServiceEvent.PingReceived));
            }
        }

        [Fact]
        public void Job03_Login()
        {
            using (var Client = new Client())
            {
                Right(Client.Service.RegisterClient());
                // A login left by an earlier run or job is undone first, so the failed and the
                // successful login both start from signed out.
                if (IsLoggedIn(Client.Service))
                {
                    Locked(() => Client.Service.Logout());
                }
                // A wrong password answers LoginFailure and leaves the service signed out.
                Assert.Equal(ServiceResult.LoginFailure, Client.Service.Login("alice@example.com", "wrong"));
                Assert.False(IsLoggedIn(Client.Service));

                Assert.Equal(ServiceResult.Success, Client.Service.Login("alice@example.com", "correct horse"));
                Assert.True(Client.Got(ServiceEvent.Registered));
                Assert.True(IsLoggedIn(Client.Service));
                Assert.Equal(new[] { "net-1", "net-2" }, Device.Networks.Select(Network => Network.NetworkID));
                Assert.Equal("alice@example.com", SettingsManager.Instance.CloakAccountProvider.Properties.Email);
                Assert.Contains("HomeWiFi", SettingsManager.Instance.CloakPreferencesProvider.Properties.TrustedSSIDs);
                // Certificates were issued for each network (known limit: the entity certificate cannot be installed here)
                Assert.Equal(new[] { "net-1", "net-2" }, ((JObject)StoredDevice["certs"]).Properties().Select(P => P.Name));
                // Logging in again while signed in faults and leaves the existing login in place.
                Faults(Service => Service.Login("alice@example.com", "correct horse"));
                Assert.True(IsLoggedIn(Client.Service));
            }
        }

        [Fact]
        public void Job04_Logout()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                // Read before the logout, so the check below uses the ID the device had while
                // registered.
                string DeviceID = Device.DeviceID;
                // Without SyncLock held the call is refused
                Faults(Service => Service.Logout());
                Assert.True(IsLoggedIn(Client.Service));
                Assert.Equal(ServiceResult.Success, Locked(() => Client.Service.Logout()));
                Assert.True(Client.Got(ServiceEvent.Unregistered));
                Assert.False(IsLoggedIn(Client.Service));
                Assert.DoesNotContain(DeviceID, Fixture.State);
                Assert.Empty(Device.Networks);
            }
        }

        [Fact]
        public void Job05_Preferences()
        {
            using (var Client = LoggedIn())
            {
                var Preferences = Right(Locked(() => Client.Service.GetPreferences()));
                Assert.True(Preferences.AutoConnectOnUntrusted);
                Preferences.OverCloak = !Preferences.OverCloak;
                Preferences.TrustedSSIDs = Preferences.TrustedSSIDs.Concat(new[] { "Cafe" }).ToList().AsReadOnly();
                Assert.Equal(ServiceResult.Success, Locked(() => Client.Service.UpdatePreferences(Preferences)));
                // The change is journalled until a sync sends it.
                Assert.True(BeltaLio.Properties.Settings.Default.ChangeJournal.RecordCount > 0);

                Assert.Equal(ServiceResult.Success, Client.Service.SyncChanges());
                Func<JToken> Prefs = () => JObject.Parse(Fixture.State)["accounts"][0]["prefs"];
                Assert.True(ServiceFixture.Wait(() => (bool)Prefs()["overcloak"]["value"] == Preferences.OverCloak && Prefs()["trusted-ssids"]["value"].Values<string>().Contains("Cafe")));
                Assert.True(ServiceFixture.Wait(() => BeltaLio.Properties.Settings.Default.ChangeJournal.RecordCount == 0));
                Assert.Equal(Preferences.OverCloak, Right(Locked(() => Client.Service.GetPreferences())).OverCloak);
            }
        }

        [Fact]
        public void Job06_AccountSettings()
        {
            using (var Client = LoggedIn())
            {
                var Account = Right(Locked(() => Client.Service.GetAccountSettings()));
                Assert.Equal("alice@example.com", Account.Email);
                Assert.Equal("Your pass is active", Account.ContentMessage);

                Func<UpdatedAccountSettings, ServiceResult> Update = Settings => Locked(() => Client.Service.UpdateAccountSettings(Settings));
                Assert.Equal(ServiceResult.EmailInUse, Update(new UpdatedAccountSettings { Email = "bob@example.com", CurrentPassword = "correct horse" }));
                Assert.Equal(ServiceResult.PasswordInvalid, Update(new UpdatedAccountSettings { Email = "alice2@example.com", CurrentPassword = "wrong" }));
                // These fault even with SyncLock held: a malformed email, and a new password given
                // without the current one.
                Locked(() => Faults(Service => Service.UpdateAccountSettings(new UpdatedAccountSettings { Email = "not an email", CurrentPassword = "correct horse" })));
                Locked(() => Faults(Service => Service.UpdateAccountSettings(new UpdatedAccountSettings { Password = "new password" })));

                Assert.Equal(ServiceResult.Success, Update(new UpdatedAccountSettings { EmailOptIn = true }));
                Assert.True((bool)JObject.Parse(Fixture.State)["accounts"][0]["email_opt_in"]);
                Assert.True(Right(Locked(() => Client.Service.GetAccountSettings())).EmailOptIn);
            }
        }

        [Fact]
        public void Job07a_SecureConnection()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                Client.Service.SelectNetworkTarget("tgt-1");
                var Before = Service.CloakNetworkStatus;
                // Leak protection is turned on so that connecting switches network filtering to
                // its VPN mode; the finally turns it off again.
                SetPreferences(Client, Preferences => Preferences.EnableLeakProtection = true);
                try
                {
                    Assert.Equal(ServiceResult.Success, Client.Service.SecureConnection());
                    Assert.True(Client.Got(ServiceEvent.VPNDialing));
                    Assert.True(Client.Got(CloakNetworkStatus.SafeConnected));
                    // A newly registered client must see the secured state, which shows the
                    // service holds it and not only this client's events.
                    Assert.True(Right(new Client().Service.RegisterClient()).IsConnectionSecured);
                    Assert.Equal(NetworkFilteringManager.EFilteringMode.VPNConnected, NetworkFilteringManager.Instance.FilteringMode);

                    Assert.Equal(ServiceResult.Success, Client.Service.UnsecureConnection());
                    Assert.True(Client.Got(ServiceEvent.VPNDisconnected));
                    Assert.False(Right(new Client().Service.RegisterClient()).IsConnectionSecured);
                    Assert.Equal(NetworkFilteringManager.EFilteringMode.None, NetworkFilteringManager.Instance.FilteringMode);
                    // Disconnecting must restore the filtering mode and the network status that
                    // held before connecting.
                    Assert.Equal(Before, Service.CloakNetworkStatus);
                }
                finally
                {
                    SetPreferences(Client, Preferences => Preferences.EnableLeakProtection = false);
                }
            }
        }

        [Fact]
        public void Job07b_UnreachableTarget()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                Client.Service.SelectNetworkTarget("tgt-2");
                // The retry setting is saved and put back in the finally; with it set to 1, the
                // dial to tgt-2 must pass through redialing to unreachable.
                object Retries = BeltaLio.Properties.Settings.Default["VPNRetries"];
                BeltaLio.Properties.Settings.Default["VPNRetries"] = 1;
                try
                {
                    Assert.Equal(ServiceResult.Success, Client.Service.SecureConnection());
                    Assert.True(Client.Got(ServiceEvent.VPNRedialing, 15000));
                    Assert.True(Client.Got(ServiceEvent.VPNUnreachable, 15000));
                    Assert.Equal(RASManager.EConnectionState.Unreachable, RASManager.Instance.ConnectionState);

                    // Stop while a failed redial waits before the next: no redial follows
                    BeltaLio.Properties.Settings.Default["VPNRetries"] = 5;
                    Assert.Equal(ServiceResult.Success, Client.Service.SecureConnection());
                    // Redialing with a recorded error means a redial has failed and the next one
                    // is still to come; that is when the stop is sent.
                    Assert.True(ServiceFixture.Wait(() => RASManager.Instance.ConnectionState == RASManager.EConnectionState.Redialing && RASManager.Instance.LastConnectionError != null, 15000));
                    Assert.Equal(ServiceResult.Success, Client.Service.UnsecureConnection());
                    // Cleared after the stop, so any VPNRedialing seen in the next 3000 wait must
                    // have come after it.
                    lock (Client.Events) Client.Events.Clear();
                    Assert.False(Client.Got(ServiceEvent.VPNRedialing, 3000));
                }
                finally
                {
                    BeltaLio.Properties.Settings.Default["VPNRetries"] = Retries;
                }
            }
        }

        [Fact]
        public void Job08_SelectNetworkTarget()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                // Picks the target that is not selected now, so the job changes the selection
                // whatever earlier jobs left.
                bool First = Device.SelectedNetworkTargetID != "tgt-1";
                Assert.Equal(ServiceResult.Success, Client.Service.SelectNetworkTarget(First ? "tgt-1" : "tgt-2"));
                Assert.True(Client.Got("target:" + Device.SelectedNetworkTargetID));
                Assert.Equal(First ? "tgt-1" : "tgt-2", Device.SelectedNetworkTargetID);
                // The selected target sets the server name the RAS manager dials.
                Assert.Equal(First ? "localhost" : "vpn.nowhere.invalid", RASManager.Instance.ServerFQDN);
                // An unknown target faults and keeps the selection made just before.
                Faults(Service => Service.SelectNetworkTarget("tgt-unknown"));
                Assert.Equal(First ? "tgt-1" : "tgt-2", Device.SelectedNetworkTargetID);
            }
        }

        [Fact]
        public void Job09_SyncChanges()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                // Taken before the sync, which must then make it unusable.
                var Ticket = Right(Client.Service.GetNewSupportTicket());
                EditState(State =>
                {
                    State["accounts"][0]["networks"][0]["name"] = "Renamed";
                    State["accounts"][0]["content"]["message"] = "Changed";
                });
                Assert.Equal(ServiceResult.Success, Client.Service.SyncChanges());
                Assert.True(ServiceFixture.Wait(() => Device.Networks[0].Name == "Renamed"));
                // The renamed list must also be pushed to the client as a network-collection
                // event.
                Assert.True(ServiceFixture.Wait(() => { lock (Client.Events) return Client.Events.OfType<ReadOnlyCollection<CloakNetwork>>().Any(N => N[0].Name == "Renamed"); }));
                Assert.True(ServiceFixture.Wait(() => Right(Locked(() => Client.Service.GetAccountSettings())).ContentMessage == "Changed"));
                // After the sync the ticket's log summary is gone and submitting the ticket is
                // refused.
                Assert.False(File.Exists(Ticket.LogSummaryPath));
                Assert.Equal(ServiceResult.InvalidSupportTicket, Client.Service.SubmitSupportTicket(Ticket.Key, "other", "", false));
            }
        }

        [Fact]
        public void Job10_SupportTicket()
        {
            using (var Client = LoggedIn())
            {
                var Ticket = Right(Client.Service.GetNewSupportTicket());
                Assert.Equal(new[] { "connect", "other" }, Ticket.Topics.Select(Topic => Topic.Code));
                Assert.True(new FileInfo(Ticket.LogSummaryPath).Length > 0);

                Assert.Equal(ServiceResult.Success, Client.Service.SubmitSupportTicket(Ticket.Key, "connect", "help " + Ticket.Key, true));
                var Report = Directory.GetFiles(Path.Combine(Fixture.StateDir, "reports")).Select(File.ReadAllText).Select(JObject.Parse).Single(R => (string)R["notes"] == "help " + Ticket.Key);
                Assert.Equal("connect", (string)Report["topic"]);
                // The diagnostics must be the log summary file, base64 encoded.
                Assert.Equal(File.ReadAllBytes(Ticket.LogSummaryPath), Convert.FromBase64String((string)Report["diagnostics"]));
            }
        }

        [Fact]
        public void Job11_Ping()
        {
            using (var Pinging = new Client())
            using (var Other = new Client())
            {
                Right(Pinging.Service.RegisterClient());
                Right(Other.Service.RegisterClient());
                // A ping from one client reaches every registered client, not only the sender.
                Pinging.Service.Ping();
                Assert.True(Pinging.Got(ServiceEvent.PingReceived));
                Assert.True(Other.Got(ServiceEvent.PingReceived));
            }
        }

        [Fact]
        public void Job12a_AccountDisabledSignsOut()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                // A disabled account must signal AccountDisabled and then sign the device out; the
                // finally enables the account again so later jobs can log in.
                EditState(State => State["accounts"][0]["is_disabled"] = true);
                try
                {
                    Client.Service.SyncChanges();
                    Assert.True(Client.Got(ServiceEvent.AccountDisabled));
                    Assert.True(Client.Got(ServiceEvent.Unregistered));
                    Assert.False(IsLoggedIn(Client.Service));
                }
                finally
                {
                    EditState(State => State["accounts"][0]["is_disabled"] = false);
                }
            }
        }

        [Fact]
        public void Job12b_UnauthorizedSignsOut()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                EditState(State => State["devices"].First(D => (string)D["device_id"] == Device.DeviceID)["auth_token"] = "revoked");
                Client.Service.SyncChanges();
                Assert.True(Client.Got(ServiceEvent.Unregistered));
                Assert.False(IsLoggedIn(Client.Service));
            }
        }

        [Fact]
        public void Job12c_DeferredCertificateRequestRetriedOncePerPeriod()
        {
            using (var Client = new Client())
            {
                if (IsLoggedIn(Client.Service))
                {
                    Locked(() => Client.Service.Logout());
                }
                // net-2 is marked unauthorized before the login, so its certificate request is
                // deferred and no certificate is stored for it.
                EditState(State => State["accounts"][0]["networks"][1]["is_authorized"] = false);
                Assert.Equal(ServiceResult.Success, Client.Service.Login("alice@example.com", "correct horse"));
                Assert.Null(StoredDevice["certs"]["net-2"]);
                // With SyncLock held no settings sync refreshes the networks (which would ask again), so only the
                // certificate manager's retry of deferred requests (one try every 30 s) can get the certificate
                Assert.True(Locked(() =>
                {
                    int Asked = Fixture.CertificateRequests;
                    Assert.True(ServiceFixture.Wait(() => Fixture.CertificateRequests > Asked, 40000));
                    System.Threading.Thread.Sleep(3000);
                    Assert.Equal(Asked + 1, Fixture.CertificateRequests);
                    EditState(State => State["accounts"][0]["networks"][1]["is_authorized"] = true);
                    return ServiceFixture.Wait(() => StoredDevice["certs"]["net-2"] != null, 40000);
                }));
            }
        }

        [Fact]
        public void Job12d_SuspendTakesTheTunnelDownAndResumeBringsItBack()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                Client.Service.SelectNetworkTarget("tgt-1");
                SetPreferences(Client, Preferences => Preferences.EnableLeakProtection = true);
                try
                {
                    Assert.Equal(ServiceResult.Success, Client.Service.SecureConnection());
                    Assert.True(Client.Got(ServiceEvent.VPNConnected));
                    Assert.Equal(NetworkFilteringManager.EFilteringMode.VPNConnected, NetworkFilteringManager.Instance.FilteringMode);
                    // suspend and resume are the typed commands the Topshelf host turns into
                    // Suspend and ResumeSuspend power events: suspend must bring the tunnel down
                    // and filtering off, and resume must reconnect.
                    Fixture.Input.Add("suspend");
                    Assert.True(ServiceFixture.Wait(() => RASManager.Instance.ConnectionState == RASManager.EConnectionState.Disconnected && NetworkFilteringManager.Instance.FilteringMode == NetworkFilteringManager.EFilteringMode.None));
                    // Cleared so the VPNConnected awaited next can only come from the resume.
                    lock (Client.Events) Client.Events.Clear();
                    Fixture.Input.Add("resume");
                    Assert.True(Client.Got(ServiceEvent.VPNConnected));
                    Assert.Equal(ServiceResult.Success, Client.Service.UnsecureConnection());
                }
                finally
                {
                    SetPreferences(Client, Preferences => Preferences.EnableLeakProtection = false);
                }
            }
        }

        [Fact]
        public void Job13_TrustEvaluationAndAutoSecure()
        {
            using (var Client = LoggedIn())
            {
                Right(Client.Service.RegisterClient());
                Client.Service.SelectNetworkTarget("tgt-1");
                // Saved so the finally can put back every preference the job changes.
                var Original = Right(Locked(() => Client.Service.GetPreferences()));
                // the connection list with each trust level, as pushed to the client
                Func<NetworkConnection.ETrustLevel, bool> Pushed = Level => ServiceFixture.Wait(() => { lock (Client.Events) return Client.Events.OfType<ReadOnlyCollection<NetworkConnection>>().LastOrDefault()?.Select(Connection => Connection.Name + ":" + Connection.TrustLevel).SequenceEqual(Wired.Select(Name => Name + ":" + Level)) == true; });
                try
                {
                    // untrusted: auto-secure dials by itself, and Stop leaves the network untrusted
                    SetPreferences(Client, Preferences => { Preferences.TrustNonWiFiNetworks = false; Preferences.AutoConnectOnUntrusted = true; });
                    // Untrusted with auto-connect on, the service dials by itself; after
                    // UnsecureConnection the network is still untrusted, so the status stays
                    // unsafe.
                    Assert.True(Pushed(NetworkConnection.ETrustLevel.Untrusted));
                    Assert.True(Client.Got(CloakNetworkStatus.UnsafeDisconnected));
                    Assert.True(Client.Got(ServiceEvent.VPNConnected));
                    Assert.Equal(ServiceResult.Success, Client.Service.UnsecureConnection());
                    Assert.Equal(CloakNetworkStatus.UnsafeDisconnected, Service.CloakNetworkStatus);

                    // Trusting non-WiFi networks turns the same adapters into trusted Ethernet and
                    // the status to safe.
                    SetPreferences(Client, Preferences => Preferences.TrustNonWiFiNetworks = true);
                    Assert.True(Pushed(NetworkConnection.ETrustLevel.TrustedEthernet));
                    Assert.Equal(CloakNetworkStatus.SafeDisconnected, Service.CloakNetworkStatus);
                }
                finally
                {
                    Locked(() => Client.Service.UpdatePreferences(Original));
                }
            }
        }
    }
}
