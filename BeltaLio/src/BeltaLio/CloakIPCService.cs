/*
 * Hosts a single WCF service object that lets client processes log the device in and out, read and
 * write preferences and account settings, start and stop the secured connection, pick a network
 * target and handle support tickets. The service also pushes state changes back to clients through
 * duplex callback channels. A client calls RegisterClient first. That stores its callback channel
 * in ConnectedClients under its session ID and returns a snapshot of the current status. The Raise
 * methods then loop over that dictionary under the shared static lock, and Channel_Closing removes
 * an entry when its channel closes. StartHost must succeed before any client can reach the
 * service, and it records the outcome in State.
 */
using Ralmevik.Shared;
using IPCServiceLibrary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;

namespace BeltaLio
{
    /// <summary>
    /// Cloak IPC Service that anticipates being run in a different process
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)] // Only constructor will be called
    public sealed class CloakIPCService : ICloakIPCService
    {
        #region Statics
        /// <summary>
        /// Guards ConnectedClients and the HasConnectedClients update. Every add, remove and
        /// broadcast loop takes it, so a broadcast never enumerates the dictionary while another
        /// WCF thread changes it. That would make the enumerator throw InvalidOperationException.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// The logger is tagged with this class as source context, so every entry below can be
        /// filtered by it.
        /// </summary>
        static Serilog.ILogger Log = Serilog.Log.ForContext<CloakIPCService>();
        #endregion

        #region Constructor
        /// <summary>
        /// The single instance. StartHost hands it to ServiceHost, and with
        /// InstanceContextMode.Single every call from every session runs on this same object, so
        /// all instance state is shared between clients.
        /// </summary>
        public static CloakIPCService Instance { get; } = new CloakIPCService();
        private CloakIPCService()
        {
            // Keys are WCF session IDs; values are the callback channels used to push events back
            // to each client.
            ConnectedClients = new Dictionary<string, ICloakIPCServiceCallback>();
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised when client connection status is changed
        /// </summary>
        public event EventHandler HasConnectedClientsChanged;

        /// <summary>
        /// EventArgs for Event
        /// </summary>
        public class HasConnectedClientsChangedEventArgs : EventArgs
        {
            /// <summary>
            /// The constructor is internal, so only this assembly can create these args;
            /// subscribers only read them.
            /// </summary>
            internal HasConnectedClientsChangedEventArgs(bool HasConnectedClients)
            {
                this.HasConnectedClients = HasConnectedClients;
            }

            /// <summary>
            /// Will be true if there is at least 1 connected client.
            /// </summary>
            public bool HasConnectedClients { get; private set; }
        }
        #endregion

        #region Public Enumerations
        /// <summary>
        /// Uninitialized is the first member and therefore the default value, so State reads
        /// Uninitialized until StartHost assigns Ok or Error.
        /// </summary>
        public enum EState
        {
            Uninitialized,
            Ok,
            Error
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Set only by StartHost; callers check it after StartHost returns, since StartHost reports
        /// failure here instead of throwing.
        /// </summary>
        public EState State { get; private set; }

        private bool _HasConnectedClients;
        public bool HasConnectedClients
        {
            get
            {
                return _HasConnectedClients;
            }
            private set
            {
                // The event fires only on a real transition. For example, a second client
                // registering sets true over true and raises nothing; the last client closing sets
                // false over true and raises once.
                if (_HasConnectedClients != value)
                {
                    _HasConnectedClients = value;
                    // Both callers set the property inside lock(_lock), so subscribers run while
                    // the lock is held. Monitor is re-entrant, so a handler on this same thread
                    // can still call the Raise methods.
                    OnHasConnectedClientsChanged(_HasConnectedClients);
                }
            }
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Only read or changed while holding _lock.
        /// </summary>
        Dictionary<string, ICloakIPCServiceCallback> ConnectedClients;
        #endregion

        #region Private Methods
        private void OnHasConnectedClientsChanged(bool HasConnectedClients)
        {
            // With no subscribers nothing happens. The handler type is plain EventHandler, so
            // subscribers must cast the EventArgs to HasConnectedClientsChangedEventArgs to read
            // the flag.
            HasConnectedClientsChanged?.Invoke(this, new HasConnectedClientsChangedEventArgs(HasConnectedClients));
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Attached to each registered client's channel in RegisterClient. It runs when that
        /// channel starts closing, for any reason, and is the only place entries leave
        /// ConnectedClients.
        /// </summary>
        void Channel_Closing(object sender, EventArgs e)
        {
            // Remove client from dictionary, since communication object is closing for some reason
            if (sender is IClientChannel ClientChannel)
            {
                // This is the same channel that registered, so its session ID matches the key used
                // in RegisterClient.
                string SessionId = ClientChannel.SessionId;

                Log.Information("Client with ID {SessionID} has disconnected", SessionId);

                lock (_lock)
                {
                    // Dictionary.Remove returns false instead of throwing when the key is absent,
                    // so a channel closing twice or one that never registered is harmless here.
                    ConnectedClients.Remove(SessionId);

                    // Read under the lock, so a registration or closure on another channel
                    // cannot change the dictionary between the Remove above and this check.
                    HasConnectedClients = ConnectedClients.Any();
                }

                // De-register handler when it's no longer needed
                ClientChannel.Closing -= Channel_Closing;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts up the service host for the Cloak IPC Service
        /// </summary>
        public void StartHost()
        {
            // Any failure to open is caught and logged, and never rethrown; the only signal to the
            // caller is State becoming Error.
            Log.Information("Starting IPC service host");

            // Start IPC service host
            Log.Debug("Creating IPC service host");
            // Passing an object instance rather than a type requires InstanceContextMode.Single,
            // which the class attribute supplies; without it the ServiceHost constructor throws.
            // Construction sits outside the try, so an exception here reaches the caller and State
            // is left unchanged.
            System.ServiceModel.ServiceHost Host = new System.ServiceModel.ServiceHost(Instance);

            try
            {
                Log.Debug("Opening IPC service host");
                Host.Open();
                // Set only after Open returns, so State is Ok only when the host is actually
                // listening.
                State = EState.Ok;
            }
            catch (CommunicationObjectFaultedException e)
            {
                // The catch clauses run from most specific to least; each leaves State at Error.
                Log.Error(e, "Error opening IPC service host");
                State = EState.Error;
            }
            catch (TimeoutException e)
            {
                Log.Error(e, "Timeout opening IPC service host");
                State = EState.Error;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unknown error opening service host");
                State = EState.Error;
            }
        }

        /// <summary>
        /// Raises client service event
        /// </summary>
        /// <param name="Event"></param>
        public void RaiseServiceEvent(ServiceEvent Event)
        {
            // Calls each registered client in turn under _lock. A client whose callback throws is
            // logged and skipped, so the remaining clients still get the event. The failing entry
            // stays in the dictionary until its channel's Closing handler removes it.
            Log.Information("Raising event {Event} in all connected clients", Event);

            lock (_lock)
            {
                foreach (var ClientKeyValue in ConnectedClients)
                {
                    try
                    {
                        Log.Debug("Raising event {Event} in client with ID {SessionId}", Event, ClientKeyValue.Key);
                        // The lock is held during the callback, so a slow client delays every
                        // other client as well as any concurrent registration or disconnect.
                        ClientKeyValue.Value.ServiceEventRaised(Event);
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message and the inner exception's Source are logged,
                        // at Debug level, without stack traces.
                        Log.Debug("RaiseServiceEvent error (Inner Exception):" + ex.Message);
                        if (ex.InnerException != null)
                        {
                            Log.Debug("RaiseServiceEvent error (Inner Exception):" + ex.InnerException.Source);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises client of network status change
        /// </summary>
        /// <param name="CloakNetworkStatus"></param>
        public void RaiseCloakNetworkStatusChanged(CloakNetworkStatus CloakNetworkStatus)
        {
            // Same per-client pattern as RaiseServiceEvent: sequential callbacks under the lock,
            // with per-client failures logged and skipped.
            Log.Information("Raising CloakNetworkStatusChanged in all connected clients with: {CloakNetworkStatus}", CloakNetworkStatus);

            lock (_lock)
            {
                foreach (var ClientKeyValue in ConnectedClients)
                {
                    try
                    {
                        Log.Debug("Raising CloakNetworkStatusChanged in client with ID {SessionId}", ClientKeyValue.Key);
                        ClientKeyValue.Value.CloakNetworkStatusChangedRaised(CloakNetworkStatus);
                    }

                    catch (Exception ex)
                    {
                        Log.Debug("RaiseCloakNetworkStatusChanged error message:" + ex.Message);
                        if (ex.InnerException != null)
                        {
                            Log.Debug("RaiseCloakNetworkStatusChanged error (Inner Exception):" + ex.InnerException.Source);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises client of network connections change
        /// </summary>
        /// <param name="NetworkConnections"></param>
        public void RaiseNetworkConnectionsChanged(ReadOnlyCollection<NetworkMonitor.NetworkConnection> NetworkConnections)
        {
            // The argument is used for this log line only; the payload below is read again from
            // NetworkMonitor.
            Log.Information("Raising NetworkConnectionsChanged in all connected clients with: {NetworkConnections}", NetworkConnections.CollectionToString());

            lock (_lock)
            {
                foreach (var ClientKeyValue in ConnectedClients)
                {
                    try
                    {
                        Log.Debug("Raising NetworkConnectionsChanged in client with ID {SessionId}", ClientKeyValue.Key);
                        // Builds a fresh list for each client from
                        // NetworkMonitor.Instance.NetworkConnections, dropping null entries and
                        // converting each to its IPC form. If that property is null, Where throws
                        // ArgumentNullException, which the catch below logs for each client.
                        ClientKeyValue.Value.NetworkConnectionsChangedRaised(NetworkMonitor.Instance.NetworkConnections
                          .Where(x => x != null)
                          .Select(x => x.ToIpcNetworkConnection())
                          .ToList().AsReadOnly());
                    }
                    catch (Exception e)
                    {
                        Log.Debug("RaiseNetworkConnectionsChanged error message:" + e.Message);
                        if (e.InnerException != null)
                        {
                            Log.Debug("RaiseNetworkConnectionsChanged error (Inner Exception):" + e.InnerException.Source);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises client of network changes
        /// </summary>
        /// <param name="Networks"></param>
        public void RaiseCloakNetworksChanged(ReadOnlyCollection<CloakDevice.Network> Networks)
        {
            // Networks is converted to IPC types once as a query, then sent to every registered
            // client.
            Log.Information("Raising CloakNetworksChanged in all connected clients with: {Networks}", Networks.CollectionToString());

            // This LINQ query is lazy: it runs each time ToList is called inside the loop, once
            // per client. An exception thrown while mapping a network therefore surfaces inside
            // that client's try and is logged there. Networks without targets are left out. A
            // target with no Location gets an empty CloakNetworkLocation instead of null; for
            // example, a network with two targets, one lacking a location, is sent with both
            // targets, the second carrying empty location fields.
            var IpcNetworks = Networks
                .Where(Network => Network.Targets.Any())
                .Select(Network => new CloakNetwork
                {
                    ID = Network.NetworkID,
                    Name = Network.Name,
                    IsAuthorized = Network.IsAuthorized,
                    Targets = Network.Targets.Select(Target => new CloakNetworkTarget
                    {
                        ID = Target.TargetID,
                        Name = Target.Name,
                        location = (Target.Location == null) ?
                            new CloakNetworkLocation() :
                                new CloakNetworkLocation
                                {
                                    city = Target.Location.city,
                                    continent = Target.Location.continent,
                                    country = Target.Location.country,
                                    region = Target.Location.region
                                }
                    }).ToList().AsReadOnly(),
                });

            // Held while the query above is evaluated and each client is called.
            lock (_lock)
            {
                foreach (var ClientKeyValue in ConnectedClients)
                {
                    try
                    {
                        Log.Debug("Raising CloakNetworksChanged in client with ID {SessionId}", ClientKeyValue.Key);
                        // Each client receives its own newly built read-only list.
                        ClientKeyValue.Value.CloakNetworksChangedRaised(IpcNetworks.ToList().AsReadOnly());
                    }

                    catch (Exception ex)
                    {
                        Log.Debug("RaiseCloakNetworksChanged error message:" + ex.Message);
                        if (ex.InnerException != null)
                        {
                            Log.Debug("RaiseCloakNetworksChanged error (Inner Exception):" + ex.InnerException.Source);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises client of selected target change
        /// </summary>
        /// <param name="TargetID"></param>
        public void RaiseNetworkTargetSelectionChanged(string TargetID)
        {
            // TargetID is forwarded unchanged, including null, to every registered client.
            Log.Information("Raising NetworkTargetSelectionChanged in all connected clients with: {TargetID}", TargetID);

            lock (_lock)
            {
                foreach (var ClientKeyValue in ConnectedClients)
                {
                    try
                    {
                        Log.Debug("Raising NetworkTargetSelectionChanged in client with ID {SessionId}", ClientKeyValue.Key);
                        ClientKeyValue.Value.NetworkTargetSelectionChangedRaised(TargetID);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("RaiseNetworkTargetSelectionChanged error message:" + ex.Message);
                        if (ex.InnerException != null)
                        {
                            Log.Debug("RaiseNetworkTargetSelectionChanged error (Inner Exception):" + ex.InnerException.Source);
                        }
                    }
                }
            }
        }
        #endregion

        #region ICloakIPCService Implementations
        /// <summary>
        /// Ensures that client holds lock before executing method
        /// </summary>
        /// <param name="IPCMethodName"></param>
        private void EnsureSyncLockIsHeld([System.Runtime.CompilerServices.CallerMemberName] string IPCMethodName = null)
        {
            // CallerMemberName fills in the calling operation's name for the messages. The check
            // reads one flag on SettingsManager and is not tied to the calling session.
            // FaultException<T> makes WCF return a typed fault to the client instead of faulting
            // the channel.
            if (!SettingsManager.Instance.IsSyncLockHeld)
            {
                Log.Error("External caller attempted to call " + IPCMethodName + " without holding SyncLock, throwing exception to client");
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("External caller attempted to call " + IPCMethodName + " without holding SyncLock"));
            }
        }

        /// <summary>
        /// Ensures that service is not faulted before executing method
        /// </summary>
        /// <param name="IPCMethodName"></param>
        private void EnsureServiceIsNotFaulted([System.Runtime.CompilerServices.CallerMemberName] string IPCMethodName = null)
        {
            // Reads the static Service.IsFaulted flag and fails the call with a typed fault when
            // it is set.
            if (Service.IsFaulted)
            {
                Log.Error("External caller attempted to call " + IPCMethodName + " while service is in a faulted state, throwing exception to client");
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("External caller attempted to call " + IPCMethodName + " while service is in a faulted state"));
            }
        }

        /// <summary>
        /// Allow client to register itself to be notified of events that occur in the service
        /// </summary>
        /// <returns></returns>
        public Either<ServiceResult, ConnectionStatus> RegisterClient()
        {
            // Either is returned directly as a ServiceResult or a ConnectionStatus, so both
            // convert implicitly. Any exception, including a duplicate registration, becomes
            // ServiceResult.Failure instead of a fault.
            try
            {
                // OperationContext.Current belongs to the incoming call and is only valid on this
                // WCF request thread.
                string SessionId = OperationContext.Current.SessionId;

                Log.Information("Client with ID {SessionId} has requested registration", SessionId);

                // Get current callback channel
                var ClientCallbackChannel = OperationContext.Current.GetCallbackChannel<ICloakIPCServiceCallback>();

                // Success!!!
                if (ClientCallbackChannel != null)
                {
                    lock (_lock)
                    {
                        // Dictionary.Add throws ArgumentException if the same session registers
                        // twice. The outer catch then returns Failure, the original entry stays,
                        // and no second Closing handler is attached.
                        ConnectedClients.Add(SessionId, ClientCallbackChannel);

                        // Set under the lock; the setter raises HasConnectedClientsChanged only
                        // when the value flips, so the first client raises it with true and later
                        // ones raise nothing.
                        HasConnectedClients = ConnectedClients.Any();
                    }

                    // Register handler for channel closure
                    OperationContext.Current.Channel.Closing += Channel_Closing;

                    Log.Information("Client with ID {SessionId} has successfully connected", SessionId);

                    // Builds the same IPC network mapping as RaiseCloakNetworksChanged, but also
                    // skips null networks. It is evaluated once, when CloakNetworks is filled
                    // below.
                    var IpcNetworks = SettingsManager.Instance.CloakDeviceProvider.Properties.Networks
                        .Where(Network => Network != null && Network.Targets.Any())
                        .Select(Network => new CloakNetwork
                        {
                            ID = Network.NetworkID,
                            Name = Network.Name,
                            IsAuthorized = Network.IsAuthorized,
                            Targets = Network.Targets.Select(Target => new CloakNetworkTarget
                            {
                                ID = Target.TargetID,
                                Name = Target.Name,
                                location = (Target.Location == null) ?
                                    new CloakNetworkLocation() :
                                        new CloakNetworkLocation
                                        {
                                            city = Target.Location.city,
                                            continent = Target.Location.continent,
                                            country = Target.Location.country,
                                            region = Target.Location.region
                                        }
                            }).ToList().AsReadOnly(),
                        });

                    // The snapshot is built after the client is added to ConnectedClients. A
                    // broadcast from another thread can therefore reach this client before this
                    // reply does. If NetworkMonitor's list is null, the null-conditional chain
                    // leaves NetworkConnections null.
                    return new ConnectionStatus
                    {
                        IsServiceFaulted = Service.IsFaulted,
                        IsLoggedIn = SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered,
                        IsAccountDisabled = SettingsManager.Instance.CloakAccountProvider.Properties.IsDisabled,
                        IsInternetConnected = NetworkMonitor.Instance.IsInternetConnected,
                        IsPriorityNetworkConnected = NetworkMonitor.Instance.IsPriorityNetworkConnected,
                        IsConnectionTrusted = NetworkMonitor.Instance.TrustLevel == NetworkMonitor.ETrustLevel.Trusted,
                        IsConnectionSecured = RASManager.Instance.ConnectionState == RASManager.EConnectionState.Connected,
                        CloakNetworkStatus = Service.CloakNetworkStatus,
                        NetworkConnections = NetworkMonitor.Instance.NetworkConnections?
                            .Where(x => x != null)
                            .Select(x => x.ToIpcNetworkConnection())
                            .ToList().AsReadOnly(),
                        CloakNetworks = IpcNetworks.ToList().AsReadOnly(),
                        SelectedNetworkTargetID = SettingsManager.Instance.CloakDeviceProvider.Properties.SelectedNetworkTargetID
                    };
                }

                // Failure :(
                Log.Error("Failed to get callback for client with ID {SessionId}", SessionId);
                // Reached only when no callback channel was available; the client is not added and
                // no Closing handler is attached.
                return ServiceResult.Failure;
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception thrown while registering client");
                // Covers any exception above, including one thrown after the client was already
                // added. In that case the entry and Closing handler stay in place even though
                // Failure is returned.
                return ServiceResult.Failure;
            }
        }

        /// <summary>
        /// Logs the Cloak Device in with the given Email and Password
        /// </summary>
        /// <param name="Email"></param>
        /// <param name="Password"></param>
        public ServiceResult Login(string Email, string Password)
        {
            // Login requires no sync lock; it only refuses when the service is faulted or the
            // device is already registered.
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Login request from Client with ID {SessionId}", SessionId);

            if (SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                Log.Warning("Attempted to Login while being logged in, throwing exception to client");
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("Attempted to Login while being logged in"));
            }

            // The result of RegisterDevice is passed back to the client as is.
            return SettingsManager.Instance.CloakDeviceProvider.RegisterDevice(Email, Password);
        }

        /// <summary>
        /// Returns true if Cloak Device is logged in
        /// </summary>
        /// <returns></returns>
        public Either<ServiceResult, bool> IsLoggedIn()
        {
            EnsureServiceIsNotFaulted();

            // The bool converts implicitly into the Either result.
            return SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered;
        }

        /// <summary>
        /// Logs the Cloak Device out
        /// </summary>
        public ServiceResult Logout()
        {
            // The fault check runs first, so a faulted service reports that fault even when the
            // sync lock is not held.
            EnsureServiceIsNotFaulted();
            EnsureSyncLockIsHeld();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Logout request from Client with ID {SessionId}", SessionId);

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                Log.Warning("Attempted to Logout while not being logged in, throwing exception to client");
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("Attempted to Logout while not being logged in"));
            }

            SettingsManager.Instance.CloakDeviceProvider.UnregisterDevice();
            return ServiceResult.Success;
        }

        /// <summary>
        /// Returns all properties from CloakPreferencesProvider as a Preferences object
        /// </summary>
        public Either<ServiceResult, Preferences> GetPreferences()
        {
            // The request is logged before the sync lock check, so rejected requests still appear
            // in the log.
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Sending Preferences to UI Client with ID {SessionId}", SessionId);
            EnsureSyncLockIsHeld();

            // The sync runs before the registration check, so an unregistered device still
            // triggers a sync before getting Unregistered.
            SettingsManager.Instance.CloakPreferencesProvider.SyncTask();

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                return ServiceResult.Unregistered;
            }

            return SettingsManager.Instance.CloakPreferencesProvider.GetPropertiesAs<Preferences>();
        }

        /// <summary>
        /// Updates all properties in CloakPreferencesProvider from given Preferences object
        /// </summary>
        /// <param name="Preferences"></param>
        public ServiceResult UpdatePreferences(Preferences Preferences)
        {
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Updating Preferences from UI Client with ID {SessionId}", SessionId);
            EnsureSyncLockIsHeld();

            // UpdateSource.Local tags the change as coming from the local side. There is no
            // registration check here, unlike GetPreferences.
            SettingsManager.Instance.CloakPreferencesProvider.UpdatePropertiesFrom<Preferences>(Preferences, PropertyProviders.PropertyProvider<CloakPreferences>.UpdateSource.Local);
            return ServiceResult.Success;
        }

        /// <summary>
        /// Returns all properties from CloakAccountProvider as an AccountSettings object
        /// </summary>
        public Either<ServiceResult, AccountSettings> GetAccountSettings()
        {
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Sending Account settings to UI Client with ID {SessionId}", SessionId);
            EnsureSyncLockIsHeld();

            // As in GetPreferences, the sync runs before the registration check.
            SettingsManager.Instance.CloakAccountProvider.SyncTask();

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                return ServiceResult.Unregistered;
            }

            return SettingsManager.Instance.CloakAccountProvider.GetPropertiesAs<AccountSettings>();
        }

        /// <summary>
        /// Updates Account data by sending update to server, then refreshing local data with response.
        /// Throws an exception if data is invalid.
        /// </summary>
        /// <param name="AccountSettings"></param>
        public ServiceResult UpdateAccountSettings(UpdatedAccountSettings AccountSettings)
        {
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Updating Account settings from UI Client with ID {SessionId}", SessionId);
            EnsureSyncLockIsHeld();

            try
            {
                // Only ArgumentException is turned into a typed fault; any other exception from
                // UpdateAccount propagates to WCF unchanged.
                return SettingsManager.Instance.CloakAccountProvider.UpdateAccount(AccountSettings);
            }
            catch (ArgumentException e)
            {
                Log.Error(e, "UpdateAccountSettings detected invalid arguments, throwing exception to client");
                throw new FaultException<ArgumentException>(e);
            }
        }

        /// <summary>
        /// Secures connection to Cloak network
        /// </summary>
        public ServiceResult SecureConnection()
        {
            // Needs no sync lock, only a registered device. The steps run in order: clear the
            // temporary trusted SSID, verify certificates, then connect. If a later step throws,
            // earlier steps are not undone; for example, a failing Connect still leaves the SSID
            // cleared, and the call returns Failure.
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("VPN connect requested from Client with ID {SessionId}", SessionId);

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("Attempted to secure connection while not being logged in"));
            }

            try
            {
                // Allow access to priority network services
                Service.ClearTemporaryTrustedSSID(true);

                // Any exception from the certificate check stops the sequence before Connect is
                // called.
                CertificateManager.Instance.QuietlyVerifyCertificates();

                RASManager.Instance.Connect();

                return ServiceResult.Success;
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception thrown while connecting VPN");
                return ServiceResult.Failure;
            }
        }

        /// <summary>
        /// Disconnects from secured connection to Cloak network
        /// </summary>
        public ServiceResult UnsecureConnection()
        {
            // Mirrors SecureConnection: a registered device is required, and no sync lock is
            // needed.
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("VPN disconnection request from Client with ID {SessionId}", SessionId);

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("Attempted to un-secure connection while not being logged in"));
            }

            try
            {
                // The temporary trusted SSID is set before disconnecting, so if Disconnect throws,
                // it stays set and Failure is returned.
                Service.SetTemporaryTrustedSSID();
                RASManager.Instance.Disconnect();
                return ServiceResult.Success;
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception thrown while disconnecting VPN");
                return ServiceResult.Failure;
            }
        }

        /// <summary>
        /// Tells service to secure connection to a specific target
        /// </summary>
        /// <param name="TargetID"></param>
        public ServiceResult SelectNetworkTarget(string TargetID)
        {
            // There is no registration or sync lock check. Any validation happens in the
            // SelectedNetworkTargetID setter, whose ArgumentException is returned to the client as
            // a typed fault.
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Encrypt.me network selection change request from Client with ID {SessionId}", SessionId);

            try
            {
                SettingsManager.Instance.CloakDeviceProvider.Properties.SelectedNetworkTargetID = TargetID;
                return ServiceResult.Success;
            }
            catch (ArgumentException e)
            {
                Log.Error(e, "SelectedCloakNetwork detected ArgumentException, throwing exception to client");
                throw new FaultException<ArgumentException>(e);
            }
        }

        /// <summary>
        /// Syncs all settings and releases any held support ticket
        /// </summary>
        public ServiceResult SyncChanges()
        {
            // Sync runs before the ticket is released. If Sync throws, no ticket is released and
            // the exception reaches WCF unchanged.
            EnsureServiceIsNotFaulted();
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Sync changes request from Client with ID {SessionId}", SessionId);

            SettingsManager.Instance.Sync();

            // Release any held support ticket
            SupportManager.Instance.ReleaseTicket();

            return ServiceResult.Success;
        }

        /// <summary>
        /// Returns a new support ticket key
        /// </summary>
        /// <returns></returns>
        public Either<ServiceResult, SupportTicket> GetNewSupportTicket()
        {
            // There is no faulted-state check, so support tickets can still be requested while the
            // service is faulted; only registration is required.
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Get Support Ticket request from Client with ID {SessionId}", SessionId);

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                Log.Warning("Attempted to get a new support ticket while not being logged in, throwing exception to client");
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("Attempted to get a new support ticket while not being logged in"));
            }

            Log.Information("Retrieving new Support Ticket from Support Manager");
            return SupportManager.Instance.GetNewSupportTicket();
        }

        /// <summary>
        /// Submits a support ticket
        /// </summary>
        public ServiceResult SubmitSupportTicket(Guid Key, string Topic, string Notes, bool SubmitLogs)
        {
            // Like GetNewSupportTicket, this skips the faulted-state check and requires only a
            // registered device.
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Submit Support Ticket request from Client with ID {SessionId}", SessionId);

            if (!SettingsManager.Instance.CloakDeviceProvider.Properties.IsRegistered)
            {
                Log.Warning("Attempted to submit a support ticket while not being logged in, throwing exception to client");
                throw new FaultException<InvalidOperationException>(new InvalidOperationException("Attempted to submit a support ticket while not being logged in"));
            }

            Log.Information("Requesting Support Ticket submission from Support Manager");
            return SupportManager.Instance.SubmitSupportTicket(Key, Topic, Notes, SubmitLogs);
        }

        /// <summary>
        /// Used by clients to check that service is alive and responsive
        /// </summary>
        public void Ping()
        {
            // Any client may ping, registered or not. The reply goes through RaiseServiceEvent, so
            // PingReceived is sent to every registered client and never to an unregistered caller.
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Client with ID {SessionId} has pinged service", SessionId);

            // Get current callback channel
            var ClientCallbackChannel = OperationContext.Current.GetCallbackChannel<ICloakIPCServiceCallback>();

            // Success!!!
            if (ClientCallbackChannel != null)
            {
                Log.Information("Notifying client with ID {SessionId} of successful ping", SessionId);
                // Instance is this same object, so this calls the broadcast above and takes _lock.
                Instance.RaiseServiceEvent(ServiceEvent.PingReceived);
            }

            // Failure :(
            else
            {
                Log.Error("Failed to get callback for client with ID {SessionId}", SessionId);
            }
        }

        /// <summary>
        /// Used by clients to trigger a re-evaluation of Trust
        /// </summary>
        public void EvaluateTrust()
        {
            // There is no fault, registration or sync lock check; the re-evaluation is requested
            // and nothing is returned.
            string SessionId = OperationContext.Current.SessionId;
            Log.Information("Client with ID {SessionId} has requested re-evaluation of Trust", SessionId);

            NetworkMonitor.Instance.ReEvaluateTrust();
        }
        #endregion
    }
}
