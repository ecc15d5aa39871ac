/*
 * Runs as a Topshelf-hosted Windows service that ties a VPN dialer, network trust monitoring,
 * leak-protection filters, certificates, settings and an IPC channel to client apps into one state
 * machine. Start hands slow setup to a thread-pool callback, which wires event handlers into each
 * singleton manager before calling its Init. After that, events from the dialer, network monitor,
 * settings and IPC clients arrive in static handlers. These handlers forward events to clients,
 * recompute one summary network status and decide whether to connect or drop the VPN
 * automatically. All state lives in static fields shared by these handlers, and logging is set up
 * in the static constructor before any of them runs.
 */
using BeltaLio.Properties;
using DotRas;
using IPCServiceLibrary;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Ralmevik.Shared;

namespace BeltaLio
{
    public sealed class Service : Topshelf.ServiceControl
    {
        /// <summary>
        /// Set once in the static constructor and tagged with this class as the source context, so
        /// every log line from here shows it.
        /// </summary>
        private static ILogger Log;
        /// <summary>
        /// Backing field for IsFaulted; it only ever goes from false to true during the process
        /// lifetime.
        /// </summary>
        private static bool _IsFaulted;
        private static CloakNetworkStatus _CloakNetworkStatus;
        /// <summary>
        /// SSID exempted from auto-secure until the primary network changes; null or blank means no
        /// exemption is active.
        /// </summary>
        private static string TemporaryTrustedSSID;
        /// <summary>
        /// Non-null only while a delayed disconnect is pending, which stops a second delayed
        /// disconnect from being queued.
        /// </summary>
        private static BackgroundWorker ClientDisconnectionWorker;
        /// <summary>
        /// Set on suspend and consumed on the next resume event.
        /// </summary>
        private static bool ReconnectOnResume;
        /// <summary>
        /// Delay in milliseconds, so 30000 means 30 seconds, before a VPN link with no clients left
        /// is dropped.
        /// </summary>
        private const int ClientDisconnectionDelay = 30000;

        /// <summary>
        /// Latching flag: assigning true logs an error and sends ServiceFaulted to clients once,
        /// while assigning false is ignored, so a faulted service stays faulted until the process
        /// restarts.
        /// </summary>
        public static bool IsFaulted
        {
            get { return _IsFaulted; }
            set
            {
                if (_IsFaulted != value)
                {
                    if (value)
                    {
                        _IsFaulted = value;
                        Log.Error("Service IsFaulted is now: {IsFaulted}", IsFaulted);

                        CloakIPCService.Instance.RaiseServiceEvent(ServiceEvent.ServiceFaulted);
                    }
                }
            }
        }
        /// <summary>
        /// Clients are only notified on a real change, so repeated DetermineCloakNetworkStatus
        /// calls that land on the same value send nothing.
        /// </summary>
        public static CloakNetworkStatus CloakNetworkStatus
        {
            get { return _CloakNetworkStatus; }
            set
            {
                if (_CloakNetworkStatus != value)
                {
                    _CloakNetworkStatus = value;
                    Log.Information("Dortemex Network Status is now: {CloakNetworkStatus}", CloakNetworkStatus);

                    CloakIPCService.Instance.RaiseCloakNetworkStatusChanged(_CloakNetworkStatus);
                }
            }
        }

        /// <summary>
        /// CodeBase is a file URI, so its path is taken from UriBuilder and unescaped to turn
        /// sequences such as %20 back into spaces; path separators stay as forward slashes.
        /// </summary>
        public static string AssemblyPath
        {
            get
            {
                UriBuilder UriBuilder = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                return Uri.UnescapeDataString(UriBuilder.Path);
            }
        }

        /// <summary>
        /// Runs before any static member is used, so Log is ready before Start, the event handlers
        /// or InitLogging can touch it; telemetry setup failures are swallowed so they cannot stop
        /// the service from loading.
        /// </summary>
        static Service()
        {
            try
            {
                ConfigureAppcenter();
            }
            catch
            {
                // Telemetry co=nfig failed, ignore for now
            }

            try
            {
                // Opening the per-user configuration forces it to be parsed now; if the file is
                // malformed, the exception names it and the file is removed, so later settings
                // reads stop hitting the same parse error.
                System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ConfigurationErrorsException)
            {
                if (ConfigurationErrorsException.Filename != null && File.Exists(ConfigurationErrorsException.Filename))
                {
                    File.Delete(ConfigurationErrorsException.Filename);
                }
            }

            // Initialize logging
            string CommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // The date is substituted into the file name once at startup, so the name keeps the
            // start day for the life of the process; files roll only on size at 2 * 1024 * 1024 =
            // 2,097,152 bytes, and at most 10 are kept.
            LoggerConfiguration LoggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(new LoggingLevelSwitch(ApplicationSettings.MinimumLoggingLevel))
                .WriteTo.File(Path.Combine(CommonApplicationData, BeltaLio.Properties.Resources.AppDataPath, BeltaLio.Properties.Resources.LogPath, BeltaLio.Properties.Resources.LogFile.Replace("{Date}", DateTime.Now.ToString("yyyyMMdd"))), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] [{SourceContext}] {Message}{NewLine}{Exception}", fileSizeLimitBytes: (2 * 1024 * 1024), retainedFileCountLimit: 10, rollingInterval: RollingInterval.Infinite, rollOnFileSizeLimit: true);

            // A console sink is added only when running interactively, for example from a command
            // prompt, not under the service control manager.
            if (Environment.UserInteractive)
            {
                LoggerConfiguration = LoggerConfiguration.WriteTo.LiterateConsole(outputTemplate: "[{Timestamp:HH:mm:ss} {Level}] [{SourceContext}] {Message}{NewLine}{Exception}");
            }

            Serilog.Log.Logger = LoggerConfiguration.CreateLogger();
            // MinimumLoggingLevel is read from application settings here, after the configuration
            // check above has had its chance to remove a broken file.
            Log = Serilog.Log.ForContext<Service>();

            Log.Information("Initialize service version: {VersionInfo}", ApplicationSettings.AppVersion);
        }
        public static void InitLogging()
        {
            // Logging is set up by the static constructor, which runs before this call
        }

        public Service()
        {
            // Dummy ctor to allow instance ctor to be called/public in code that call this
        }
        /// <summary>
        /// Returns at once so the service control manager sees a prompt start; all real setup
        /// happens in InitThreadProc on a pool thread.
        /// </summary>
        public bool Start(Topshelf.HostControl HostControl)
        {
            Log.Information("Service start");
            ThreadPool.QueueUserWorkItem(InitThreadProc);

            return true;
        }
        /// <summary>
        /// Filtering is stopped before the VPN is disconnected, and the settings and certificate
        /// managers are stopped after it; this returns true to Topshelf whatever the managers do.
        /// </summary>
        public bool Stop(Topshelf.HostControl HostControl)
        {
            Log.Information("Service stop");

            NetworkFilteringManager.Instance.Stop();

            RASManager.Instance.Disconnect();

            SettingsManager.Instance.Stop();
            CertificateManager.Instance.Stop();

            NetworkMonitor.Instance.StopNetworkLocationProfileMonitoring();
            
            return true;
        }

        /// <summary>
        /// Topshelf only calls this because ServiceHost turns on power event handling through
        /// reflection; returning true acknowledges the event.
        /// </summary>
        public bool OnPowerEvent(Topshelf.HostControl HostControl, Topshelf.PowerEventArguments PowerEventArguments)
        {
            Log.Information("Power Event: {PowerEvent}", PowerEventArguments.EventCode);

            // Check for disconnection and relax filters
            if (PowerEventArguments.EventCode == Topshelf.PowerEventCode.Suspend)
            {
                // A live or dialing connection is taken down before sleep and brought up again on
                // resume.
                if (RASManager.Instance.ConnectionState != RASManager.EConnectionState.Disconnected)
                {
                    // A tunnel marked Unreachable is still taken down but is not brought back on
                    // resume; for example, Connected or Dialing sets the flag to true, while
                    // Unreachable sets it to false.
                    ReconnectOnResume = RASManager.Instance.ConnectionState != RASManager.EConnectionState.Unreachable;
                    RASManager.Instance.Disconnect();

                    // Ensure that KillSwitch filters are RASFWRUN_LEAK_PREVENTION (relaxed)
                    if (NetworkFilteringManager.Instance.State == NetworkFilteringManager.EState.Ok
                        && NetworkFilteringManager.Instance.FilteringMode == NetworkFilteringManager.EFilteringMode.VPNConnected)
                    {
                        // Only when filtering is healthy and in VPN-connected mode are the leak
                        // preventions cleared, since the tunnel those filters depend on has just
                        // been taken down.
                        NetworkFilteringManager.Instance.ClearLeakPreventions();
                    }
                }
            }

            // Refresh the RAS configuration on a power resume sleep event. This will redetect all the certificates and credentials, in case there have been changes whild asleep
            if (PowerEventArguments.EventCode == Topshelf.PowerEventCode.ResumeSuspend || PowerEventArguments.EventCode == Topshelf.PowerEventCode.ResumeAutomatic)
            {
                // Both resume codes are handled, and the dialer is rebuilt with false on each one
                // before any reconnect.
                RASManager.Instance.ConfigureRasDialer(false);
                if (ReconnectOnResume)
                {
                    // The flag is cleared before Connect, so when both resume codes arrive for one
                    // wake-up only the first one reconnects.
                    ReconnectOnResume = false;
                    RASManager.Instance.Connect();
                }
            }

            return true;
        }

        /// <summary>
        /// Order matters: each handler is attached before its manager's Init so that events raised
        /// during Init are not lost. Settings are initialised before ServerFQDN is copied to RAS.
        /// The fault check runs only after every manager has reported its State.
        /// </summary>
        private static void InitThreadProc(object stateInfo)
        {
            Log.Information("Service initialization");

            // Do the slow-loading initialization in a background thread so that the Topshelf control thread isn't locked up.

            CertificateManager.Instance.Init();
            Log.Information("Certificate manager state is: {State}", CertificateManager.Instance.State);

            NetworkFilteringManager.Instance.Init();

            // Initialize the RAS subsystem
            RASManager.Instance.StateChanged += RASManager_StateChanged;
            RASManager.Instance.Init();
            Log.Information("RAS manager state is: {State}", RASManager.Instance.State);

            // Initialize the Network Monitor
            NetworkMonitor.Instance.TrustChanged += NetworkMonitor_TrustChanged;
            NetworkMonitor.Instance.InternetConnectivityChanged += NetworkMonitor_InternetConnectivityChanged;
            NetworkMonitor.Instance.NetworkConnectionsChanged += NetworkMonitor_NetworkConnectionsChanged;
            NetworkMonitor.Instance.PriorityNetworkConnectivityChanged += NetworkMonitor_PriorityNetworkConnectivityChanged;
            // Network monitor events can reach DetermineCloakNetworkStatus from here on, before
            // IsFaulted has been computed.
            NetworkMonitor.Instance.Init();
            Log.Information("Network monitor state is: {State}", NetworkMonitor.Instance.State);

            // Initialize the Settings Manager
            SettingsManager.Instance.CloakPreferencesProvider.Properties.PropertyChanged += Preferences_PropertyChanged;
            SettingsManager.Instance.CloakDeviceProvider.Properties.PropertyChanged += Device_PropertyChanged;
            // Preference and device property changes raised during Init already go through the
            // handlers below.
            SettingsManager.Instance.Init();
            Log.Information("Settings manager state is: {State}", SettingsManager.Instance.State);

            // Init RAS with Server FQND manually here, because there's a circular dependancy
            RASManager.Instance.ServerFQDN = SettingsManager.Instance.CloakDeviceProvider.Properties.SelectedNetworkTargetFQDNs?.FirstOrDefault() ?? string.Empty;


            // Initiize the IPC Server
            CloakIPCService.Instance.HasConnectedClientsChanged += IPCService_HasConnectedClientsChanged;
            CloakIPCService.Instance.StartHost();
            Log.Information("IPC service state is: {State}", CloakIPCService.Instance.State);


            // Determine overall service fault status
            IsFaulted = 
                SettingsManager.Instance.State != SettingsManager.EState.Ok
                || CertificateManager.Instance.State != CertificateManager.EState.Ok
                || RASManager.Instance.State != RASManager.EState.Ok
                || NetworkMonitor.Instance.State != NetworkMonitor.EState.Ok
                || CloakIPCService.Instance.State != CloakIPCService.EState.Ok
                || NetworkFilteringManager.Instance.State != NetworkFilteringManager.EState.Ok;

            // Produces the first status value for clients; IsFaulted has just been set, so a
            // failed manager yields Indeterminate.
            DetermineCloakNetworkStatus();

            Log.Information("Service initialization complete");
        }

        /// <summary>
        /// Keeps filters, location-profile monitoring and clients in step with each dialer state,
        /// then recomputes the summary status; the cast throws if the event carries any other
        /// argument type.
        /// </summary>
        private static void RASManager_StateChanged(object sender, EventArgs e)
        {
            RASManager.StateChangedEventArgs StateChangedEventArgs = (RASManager.StateChangedEventArgs)e;
            Log.Information("VPN is: {State}", StateChangedEventArgs.State);

            // States not handled in the switch below leave Invalid, and that value is still sent
            // to clients.
            ServiceEvent ServiceEvent = ServiceEvent.Invalid;

            // Update the network filters to match the new VPN state
            if (SettingsManager.Instance.CloakPreferencesProvider.Properties.EnableLeakProtection)
            {
                try
                {
                    // A filter failure is logged and swallowed so clients are still told of the
                    // VPN state change.
                    NetworkFilteringManager.Instance.HandleNetworkStackUpdate(StateChangedEventArgs.State);
                }
                catch (Exception Exception)
                {
                    Log.Error(Exception, "Unable to set network filter status.");
                }
            }

            // Location-profile monitoring starts when dialing begins and stops on Disconnected or
            // Unreachable; Connected and Redialing leave it as it is.
            switch (StateChangedEventArgs.State)
            {
                case RASManager.EConnectionState.Disconnected:
                    NetworkMonitor.Instance.StopNetworkLocationProfileMonitoring();
                    ServiceEvent = ServiceEvent.VPNDisconnected;
                    break;
                case RASManager.EConnectionState.Dialing:
                    NetworkMonitor.Instance.StartNetworkLocationProfileMonitoring();
                    ServiceEvent = ServiceEvent.VPNDialing;
                    break;
                case RASManager.EConnectionState.Connected:
                    ServiceEvent = ServiceEvent.VPNConnected;
                    break;
                case RASManager.EConnectionState.Redialing:
                    if (StateChangedEventArgs.Error is RasDialException RasDialException)
                    {
                        // Only these two dial error codes lead to a certificate check; any other
                        // dial error, or an error that is not a RasDialException, just reports
                        // redialing.
                        bool IsCertificateError = RasDialException.ErrorCode == 13801 /*ERROR_INVALID_PERSON_NAME*/ || RasDialException.ErrorCode == 13806 /*ERROR_CERT_VALIDATION_FAILED*/;
                        if (IsCertificateError == true)
                        {
                            // If dialing failed due to a personnel name (ie: Common Name) error, verify certificates
                            Log.Warning("RAS reported a certificate error while dialing - checking certificates");
                            // Passing true here, unlike the false passed on a network list change,
                            // is used for this dial-failure path.
                            CertificateManager.Instance.CheckCertificates(true);
                            CertificateManager.Instance.VerifyCertificates();
                        }
                    }
                    ServiceEvent = ServiceEvent.VPNRedialing;
                    break;
                case RASManager.EConnectionState.Unreachable:
                    NetworkMonitor.Instance.StopNetworkLocationProfileMonitoring();
                    ServiceEvent = ServiceEvent.VPNUnreachable;
                    break;
            }

            // Pass the event straight out to the clients
            CloakIPCService.Instance.RaiseServiceEvent(ServiceEvent);

            // Runs after the IPC event, so clients get the raw VPN event before any status change
            // it causes.
            DetermineCloakNetworkStatus();
        }

        /// <summary>
        /// A trust change may start or stop the VPN, because ManageAutoSecure is called with false
        /// and can disconnect an existing tunnel once the network becomes trusted.
        /// </summary>
        private static void NetworkMonitor_TrustChanged(object sender, EventArgs e)
        {
            NetworkMonitor.TrustChangedEventArgs TrustChangedEventArgs = (NetworkMonitor.TrustChangedEventArgs)e;
            Log.Information("Network Trust Level has changed to: {TrustLevel}", TrustChangedEventArgs.TrustLevel);

            // Any trust level other than Trusted is reported to clients as NetworkUntrusted.
            CloakIPCService.Instance.RaiseServiceEvent(TrustChangedEventArgs.TrustLevel == NetworkMonitor.ETrustLevel.Trusted ? ServiceEvent.NetworkTrusted : ServiceEvent.NetworkUntrusted);

            DetermineCloakNetworkStatus();
            ManageAutoSecure(false);
        }

        /// <summary>
        /// Loss of internet outranks every VPN and trust state in DetermineCloakNetworkStatus, so
        /// this event alone can move the status to NoInternet.
        /// </summary>
        private static void NetworkMonitor_InternetConnectivityChanged(object sender, EventArgs e)
        {
            NetworkMonitor.InternetConnectivityChangedEventArgs InternetConnectivityChangedEventArgs = (NetworkMonitor.InternetConnectivityChangedEventArgs)e;
            Log.Information("Internet Connectivity has changed to: {IsInternetConnected}", InternetConnectivityChangedEventArgs.IsInternetConnected);

            CloakIPCService.Instance.RaiseServiceEvent(InternetConnectivityChangedEventArgs.IsInternetConnected ? ServiceEvent.InternetConnected : ServiceEvent.NotInternetConnected);

            DetermineCloakNetworkStatus();
        }

        private static void NetworkMonitor_PriorityNetworkConnectivityChanged(object sender, EventArgs e)
        {
            NetworkMonitor.PriorityNetworkConnectivityChangedEventArgs PriorityNetworkConnectivityChangedEventArgs = (NetworkMonitor.PriorityNetworkConnectivityChangedEventArgs)e;
            Log.Information("PriorityNetwork Connectivity has changed to: {IsPriorityNetworkConnected}", PriorityNetworkConnectivityChangedEventArgs.IsPriorityNetworkConnected);

            CloakIPCService.Instance.RaiseServiceEvent(PriorityNetworkConnectivityChangedEventArgs.IsPriorityNetworkConnected ? ServiceEvent.PriorityNetworkConnected : ServiceEvent.NotPriorityNetworkConnected);

            DetermineCloakNetworkStatus();
        }

        /// <summary>
        /// After a network change the temporary SSID exemption is kept only if the primary
        /// connection still has that SSID; the status is recomputed afterwards.
        /// </summary>
        private static void NetworkMonitor_NetworkConnectionsChanged(object sender, EventArgs e)
        {
            NetworkMonitor.NetworkConnectionsChangedEventArgs NetworkConnectionsChangedEventArgs = (NetworkMonitor.NetworkConnectionsChangedEventArgs)e;
            Log.Information("Network Connections has changed to: {NetworkConnections}", (NetworkConnectionsChangedEventArgs.NetworkConnections.CollectionToString()));

            CloakIPCService.Instance.RaiseNetworkConnectionsChanged(NetworkMonitor.Instance.NetworkConnections);

            ClearTemporaryTrustedSSID(false);
            DetermineCloakNetworkStatus();
        }

        /// <summary>
        /// Property names are matched as literal strings, so a renamed preference property would
        /// silently stop triggering its branch.
        /// </summary>
        private static void Preferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Any of these trust inputs makes the monitor re-evaluate trust, and that may in
                // turn raise TrustChanged and reach ManageAutoSecure.
                case "TrustNonWiFiNetworks":
                case "TrustCellularNetworks":
                case "TrustPasswordProtectedWiFi":
                case "TrustedSSIDs":
                case "OverCloak":
                    // Re-evalutate the network trust according to the new settings
                    NetworkMonitor.Instance.ReEvaluateTrust();
                    DetermineCloakNetworkStatus();
                    break;
                // Called with false, so turning auto-connect on can connect, and turning it off
                // leaves the tunnel alone because the outer settings check fails.
                case "AutoConnectOnUntrusted":
                    ManageAutoSecure(false);
                    break;
                case "EnableLeakProtection":
                {
                        // Set or remove the Leak Protection filters if the current state doesn't match the setting
                        if (SettingsManager.Instance?.CloakPreferencesProvider?.Properties?.EnableLeakProtection == false)
                        {
                            // Filters are removed only when the setting is explicitly false; a
                            // null anywhere in the chain compares as not false and goes to the
                            // else branch.
                            NetworkFilteringManager.Instance?.ClearLeakPreventions();
                        }
                        else
                        {
                            // Reapplies filters for the current dialer state, treating a missing
                            // dialer as Disconnected.
                            NetworkFilteringManager.Instance?.HandleNetworkStackUpdate(RASManager.Instance?.ConnectionState ?? RASManager.EConnectionState.Disconnected);
                        }

                    break;
                }

            }
        }
        /// <summary>
        /// Reacts to device settings pushed from the control side: network list, selected target
        /// and registration.
        /// </summary>
        private static void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // CloakDevice settings changed on the control system
                case nameof(CloakDevice.Networks):
                    // A new network list may need different certificates, so they are rechecked
                    // and verified before clients are sent the list.
                    CertificateManager.Instance.CheckCertificates(false);
                    CertificateManager.Instance.VerifyCertificates();

                    CloakIPCService.Instance.RaiseCloakNetworksChanged(SettingsManager.Instance.CloakDeviceProvider.Properties.Networks);
                    break;
                case nameof(CloakDevice.SelectedNetworkTargetID):
                    // Only the first FQDN of the selected target is used; no target or an empty
                    // list gives an empty string.
                    RASManager.Instance.ServerFQDN = SettingsManager.Instance.CloakDeviceProvider.Properties.SelectedNetworkTargetFQDNs?.FirstOrDefault() ?? string.Empty;
                    CloakIPCService.Instance.RaiseNetworkTargetSelectionChanged(SettingsManager.Instance.CloakDeviceProvider.Properties.SelectedNetworkTargetID);
                    break;
                case nameof(CloakDevice.IsRegistered):
                    // If the device is in a pending-deregistration state, disconnect the VPN if its connected
                    if (SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered == false)
                    {
                        // Only a change to unregistered disconnects; becoming registered does
                        // nothing here.
                        RASManager.Instance.Disconnect();
                    }
                    break;
            }
        }

        /// <summary>
        /// When the last client leaves while the VPN is Connected or Dialing, a delayed disconnect
        /// is queued; when clients appear, auto-secure runs without dropping any existing tunnel.
        /// </summary>
        private static void IPCService_HasConnectedClientsChanged(object sender, EventArgs e)
        {
            CloakIPCService.HasConnectedClientsChangedEventArgs HasConnectedClientsChangedEventArgs = (CloakIPCService.HasConnectedClientsChangedEventArgs)e;

            if (HasConnectedClientsChangedEventArgs.HasConnectedClients == false)
            {
                // There are no clients connected, so if the VPN is connected, disconnect it
                if (RASManager.Instance.ConnectionState == RASManager.EConnectionState.Connected || RASManager.Instance.ConnectionState == RASManager.EConnectionState.Dialing)
                {
                    // If a delayed disconnect is already pending, a repeated no-clients event is
                    // ignored, so only one timer runs at a time.
                    if (ClientDisconnectionWorker == null)
                    {
                        // The client(s) have just disconnected - wait a little and then recheck in case another client (re)connects
                        Log.Information("No clients are connected - queuing VPN disconnection");

                        ClientDisconnectionWorker = new BackgroundWorker();

                        ClientDisconnectionWorker.DoWork += delegate (object Sender, DoWorkEventArgs DoWorkEventArgs)
                        {
                            // Blocks a worker thread for the full delay; for example, a client
                            // that reconnects after 10 s lets the check below skip the disconnect.
                            System.Threading.Thread.Sleep(ClientDisconnectionDelay);

                            // Both conditions are checked again after the delay, because clients
                            // or the dialer may have changed during the wait.
                            if (CloakIPCService.Instance.HasConnectedClients == false)
                            {
                                // Check again that no clients have (re)connected before disconnecting
                                if (RASManager.Instance.ConnectionState == RASManager.EConnectionState.Connected || RASManager.Instance.ConnectionState == RASManager.EConnectionState.Dialing)
                                {
                                    Log.Information("No clients have reconnected - disconnecting VPN");
                                    RASManager.Instance.Disconnect();
                                }
                            }
                        };

                        ClientDisconnectionWorker.RunWorkerCompleted += delegate (object Sender, RunWorkerCompletedEventArgs RunWorkerCompletedEventArgs)
                        {
                            // Clearing the field lets a later loss of all clients queue a new
                            // delayed disconnect.
                            ClientDisconnectionWorker = null;
                        };

                        ClientDisconnectionWorker.RunWorkerAsync(); // RunWorkerCompleted handles and dispees of the worker
                    }
                }
            }
            else
            {
                // A new client has connected
                Log.Information("Clients are now connected - evaluating Auto Secure");
                // Passing true means a tunnel that is already up stays up even if the network is
                // trusted.
                ManageAutoSecure(true);
            }
        }

        /// <summary>
        /// Only a primary Wi-Fi connection with a non-blank SSID can be exempted; otherwise any
        /// earlier exemption is kept and a warning is logged.
        /// </summary>
        public static void SetTemporaryTrustedSSID()
        {
            // Store the SSID of the primary connection in a non-persistent variable TemporaryTrustedSSID so auto-security will not kick in while connected to this network.
            // This does not effect the actual Trust Level

            NetworkMonitor.NetworkConnection PrimaryConnection = NetworkMonitor.Instance.NetworkConnections.Where(Connection => Connection.IsPrimary && Connection.ConnectionType == NetworkMonitor.NetworkConnection.EConnectionType.WiFi).FirstOrDefault();

            if (PrimaryConnection != null && string.IsNullOrWhiteSpace(PrimaryConnection.SSID) == false)
            {
                Log.Debug("Temporarily trusting Wi-Fi network with SSID: {SSID}", PrimaryConnection.SSID);
                Service.TemporaryTrustedSSID = PrimaryConnection.SSID;
            }
            else
            {
                Log.Warning("Cannot set temporary trusted SSID because no SSID can be determined (may not be Wi-Fi connected)");
            }
        }
        /// <summary>
        /// With AlwaysClear false, the exemption is dropped only when a primary connection exists
        /// and its SSID differs; for example, with CafeNet stored, a primary with no SSID (null)
        /// clears it, but no primary at all keeps it.
        /// </summary>
        public static void ClearTemporaryTrustedSSID(bool AlwaysClear)
        {
            if (string.IsNullOrWhiteSpace(Service.TemporaryTrustedSSID) == false)
            {
                // Check if the TemporarySSID should be cleared by finding the primary connection
                NetworkMonitor.NetworkConnection PrimaryConnection = NetworkMonitor.Instance.NetworkConnections.Where(Connection => Connection.IsPrimary).FirstOrDefault();

                // Unlike SetTemporaryTrustedSSID, this looks at the primary connection of any
                // type, not only Wi-Fi.
                if (AlwaysClear || (PrimaryConnection != null && PrimaryConnection.SSID != Service.TemporaryTrustedSSID))
                {
                    Log.Debug("Temporary trusted SSID has been cleared");
                    Service.TemporaryTrustedSSID = null;
                }
            }
        }

        /// <summary>
        /// Picks the first matching case in fixed priority: fault, no internet, dialing or
        /// redialing, connected, priority network, trusted, then untrusted. For example, a
        /// connected VPN with internet gives SafeConnected even on an untrusted network.
        /// </summary>
        private static void DetermineCloakNetworkStatus()
        {
            Log.Information("Determining Dortemex Network Status");

            // A faulted service reports Indeterminate whatever the network or VPN state is.
            if (IsFaulted == true)
            {
                CloakNetworkStatus = CloakNetworkStatus.Indeterminate;
            }
            else if (NetworkMonitor.Instance.IsInternetConnected == false)
            {
                CloakNetworkStatus = CloakNetworkStatus.NoInternet;
            }
            else if (RASManager.Instance.ConnectionState == RASManager.EConnectionState.Dialing || RASManager.Instance.ConnectionState == RASManager.EConnectionState.Redialing)
            {
                CloakNetworkStatus = CloakNetworkStatus.VPNDialing;
            }
            else if (RASManager.Instance.ConnectionState == RASManager.EConnectionState.Connected)
            {
                CloakNetworkStatus = CloakNetworkStatus.SafeConnected;
            }
            else if (NetworkMonitor.Instance.IsPriorityNetworkConnected == true)
            {
                CloakNetworkStatus = CloakNetworkStatus.PriorityNetworkConnected;
            }
            else if (NetworkMonitor.Instance.TrustLevel == NetworkMonitor.ETrustLevel.Trusted)
            {
                // The connection is 'trusted'
                CloakNetworkStatus = CloakNetworkStatus.SafeDisconnected;
            }
            else
            {
                // The connection is 'untrusted'
                CloakNetworkStatus = CloakNetworkStatus.UnsafeDisconnected;
            }
        }
        /// <summary>
        /// Acts only when not faulted, registered and auto-connect is on. On an untrusted network
        /// with clients and at least one connection, it connects unless the primary Wi-Fi SSID is
        /// exempted, then returns. In every other case, it disconnects a live tunnel unless
        /// PreservedExistingConnection is true.
        /// </summary>
        private static void ManageAutoSecure(bool PreservedExistingConnection)
        {
            // If any of these three conditions fails, nothing is connected or disconnected.
            if (Service.IsFaulted == false && SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered == true && SettingsManager.Instance.CloakPreferencesProvider.Properties.AutoConnectOnUntrusted == true)
            {
                // Auto secure is engaged - determine whether to secury or disconnect
                if (NetworkMonitor.Instance.TrustLevel == NetworkMonitor.ETrustLevel.Untrusted && CloakIPCService.Instance.HasConnectedClients == true)
                {
                    // Check that the non-trusted network has some connectivity else Windows will route client traffic outside the tunnel due to
                    // its split-traffic tunnel design.
                    if (NetworkMonitor.Instance.NetworkConnections?.Any() == true) // If the network is disconnected this will contain zero entries
                    {
                        // If the network is temporarily trusted then don't secure
                        NetworkMonitor.NetworkConnection PrimaryConnection = NetworkMonitor.Instance.NetworkConnections.Where(Connection => Connection?.IsPrimary == true && Connection.ConnectionType == NetworkMonitor.NetworkConnection.EConnectionType.WiFi).FirstOrDefault();

                        // A primary connection that is not Wi-Fi, or no exemption stored, still
                        // leads to Connect, because null never matches and SSIDs are compared by
                        // value.
                        if (PrimaryConnection == null || PrimaryConnection.SSID != Service.TemporaryTrustedSSID)
                        {
                            Log.Information("Auto Secure is securing the connection");
                            RASManager.Instance.Connect();
                        }
                        else
                        {
                            Log.Debug("Temporary trusted SSID has prevented AutoSecure");
                        }

                        return;
                    }
                }

                // Reached on trusted networks, with no clients, or with an empty connection list;
                // only a Connected tunnel is dropped, so Dialing continues.
                if (PreservedExistingConnection == false && RASManager.Instance.ConnectionState == RASManager.EConnectionState.Connected)
                {
                    Log.Information("Auto Secure is disconnecting the VPN connection");
                    RASManager.Instance.Disconnect();
                }
            }
        }

        /// <summary>
        /// Called from the static constructor inside a try block, so any exception here only
        /// disables telemetry.
        /// </summary>
        private static void ConfigureAppcenter()
        {
            AppCenter.SetCountryCode(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
            // Answers the confirmation prompt itself with AlwaysSend, so crash reports are sent
            // without asking a user, which a service has none to ask.
            Crashes.ShouldAwaitUserConfirmation = () =>
            {
                Crashes.NotifyUserConfirmation(UserConfirmation.AlwaysSend);
                return true;
            };
            // Accepts every error report with no filtering.
            Crashes.ShouldProcessErrorReport = (report) =>
            {
                return true;
            };
            // Turns on both the analytics and crash modules.
            AppCenter.Start("APP_CENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));
        }
    }
}
