using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BeltaLio;
using CERTENROLLLib;
using IPCServiceLibrary;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests
{
    /// <summary>
    /// One per test run: the account API stand-in on a free port with a fresh state folder, and the
    /// service started through its own Main (the Topshelf host reading commands from Input), in this
    /// process so that a test can hold the service's SyncLock (named mutexes are per process here).
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>The service's endpoint from its configuration, which this test assembly carries.</summary>
        public static readonly string Endpoint = ((System.ServiceModel.Configuration.ServicesSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/services"))
            .Services[0].Endpoints[0].Address.ToString().Replace("localhost", "127.0.0.1");
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string StateDir = Path.Combine(Path.GetTempPath(), "svcjobs-" + Guid.NewGuid().ToString("N"));
        public readonly BlockingCollection<string> Input = new BlockingCollection<string>();
        readonly Process Api;
        readonly Thread Host;

        /// <summary>
        /// Mono saves the service's settings into this assembly's user.config without declaring their section,
        /// so the file a run leaves cannot be read by the next one: each run (each load of this assembly) starts without it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RemoveUserConfig()
        {
            string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mono development team");
            foreach (string File in Directory.Exists(Folder) ? Directory.GetFiles(Folder, "user.config", SearchOption.AllDirectories) : new string[0])
            {
                if (Path.GetFileName(Path.GetDirectoryName(File)).StartsWith("Tests_")) System.IO.File.Delete(File);
            }
        }

        public ServiceFixture()
        {
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            Api = Process.Start(new ProcessStartInfo("dotnet", $"\"{Root}/stubs/AccountApi/bin/Debug/net10.0/AccountApi.dll\" --port {Port} --data \"{Root}/stubs/AccountApi/sample-data.json\" --state \"{StateDir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // its request lines are read, so that it never blocks on a full pipe, and the certificate requests counted
            Api.OutputDataReceived += (Sender, Line) => { if (Line.Data?.StartsWith("POST /api/client/device/cert/") == true) Interlocked.Increment(ref CertificateRequests); };
            Api.BeginOutputReadLine();
            Assert.True(Wait(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, 20000), "API stand-in did not start");

            // A clean device each run, and the API client pointed at the stand-in before its statics are read
            // (Mono's Settings.Reset reloads the saved values, so each setting is set to its default and saved)
            var Settings = BeltaLio.Properties.Settings.Default;
            foreach (System.Configuration.SettingsProperty Setting in Settings.Properties)
            {
                Settings[Setting.Name] = new System.Configuration.SettingsPropertyValue(Setting).PropertyValue;
            }
            Settings.Save();
            Settings["APIAddress"] = $"http://127.0.0.1:{Port}/";
            LeaveStaleRequests();
            Console.SetIn(new LineReader(Input));
            // ExecuteAssembly also makes BeltaLio.exe this domain's entry assembly, which ApplicationSettings.AppVersion reads
            Host = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(Service).Assembly.Location)) { IsBackground = true };
            Host.Start();
            Assert.True(Wait(() => Service.IsFaulted || Service.CloakNetworkStatus != CloakNetworkStatus.Indeterminate, 30000), "service did not start");
        }

        public int CertificateRequests;

        /// <summary>Pending requests that earlier runs made and left in the REQUEST store, as one that failed after making its request does.</summary>
        static void LeaveStaleRequests()
        {
            for (int i = 0; i < 9; i++)
            {
                var Key = new CX509PrivateKeyClass { Length = 1024 };
                Key.Create();
                var Request = new CX509CertificateRequestPkcs10Class { HashAlgorithm = new CObjectIdClass(), Subject = new CX500DistinguishedNameClass() };
                Request.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, Key, string.Empty);
                Request.HashAlgorithm.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID, ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA256");
                Request.Subject.Encode("CN=Cloak CSR", X500NameFlags.XCN_CERT_NAME_STR_NONE);
                var Enrollment = new CX509EnrollmentClass();
                Enrollment.InitializeFromRequest(Request);
                Enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            }
        }

        /// <summary>The stand-in's state file, which it reads again for each request.</summary>
        public string State => File.ReadAllText(Path.Combine(StateDir, "state.json"));
        public void EditState(Func<string, string> Edit)
        {
            File.WriteAllText(Path.Combine(StateDir, "state.tmp"), Edit(State));
            File.Replace(Path.Combine(StateDir, "state.tmp"), Path.Combine(StateDir, "state.json"), null);
        }

        /// <summary>Stops the service as typed at the console (job 1): filters cleared, VPN down, threads ended.</summary>
        public void Dispose()
        {
            try
            {
                Input.Add("stop");
                Assert.True(Host.Join(30000), "the service did not stop");
                Assert.Equal(NetworkFilteringManager.EState.Uninitialized, NetworkFilteringManager.Instance.State);
                Assert.Equal(NetworkFilteringManager.EFilteringMode.None, NetworkFilteringManager.Instance.FilteringMode);
                Assert.Equal(RASManager.EConnectionState.Disconnected, RASManager.Instance.ConnectionState);
            }
            finally
            {
                Api.Kill();
                Api.WaitForExit(5000);
                Directory.Delete(StateDir, true);
            }
        }

        public static bool Wait(Func<bool> Condition, int Milliseconds = 10000)
        {
            var Watch = Stopwatch.StartNew();
            while (!Condition())
            {
                if (Watch.ElapsedMilliseconds > Milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        class LineReader : TextReader
        {
            readonly BlockingCollection<string> Lines;
            public LineReader(BlockingCollection<string> Lines) { this.Lines = Lines; }
            public override string ReadLine() => Lines.Take();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>A client of the service's WCF endpoint that records every callback.</summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class Client : ICloakIPCServiceCallback, IDisposable
    {
        public readonly List<object> Events = new List<object>();
        public readonly ICloakIPCService Service;

        public Client(int SendSeconds = 60)
        {
            var Binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(SendSeconds) };
            var Factory = new DuplexChannelFactory<ICloakIPCService>(new InstanceContext(this), Binding, ServiceFixture.Endpoint);
            Service = Factory.CreateChannel();
        }

        public bool Got(object Event, int Milliseconds = 10000) => ServiceFixture.Wait(() => { lock (Events) return Events.Contains(Event); }, Milliseconds);

        public void ServiceEventRaised(ServiceEvent Event) { lock (Events) Events.Add(Event); }
        public void CloakNetworkStatusChangedRaised(CloakNetworkStatus Status) { lock (Events) Events.Add(Status); }
        public void NetworkConnectionsChangedRaised(System.Collections.ObjectModel.ReadOnlyCollection<NetworkConnection> Connections) { lock (Events) Events.Add(Connections); }
        public void CloakNetworksChangedRaised(System.Collections.ObjectModel.ReadOnlyCollection<CloakNetwork> Networks) { lock (Events) Events.Add(Networks); }
        public void NetworkTargetSelectionChangedRaised(string TargetID) { lock (Events) Events.Add("target:" + TargetID); }

        public void Dispose() => ((ICommunicationObject)Service).Abort();
    }
}
