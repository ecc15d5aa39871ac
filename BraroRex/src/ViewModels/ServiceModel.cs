/*
 * Mirrors the state reported by the app's IPC service as bindable properties for the UI. The
 * constructor subscribes seven handlers on App.Current.IPCService, and Dispose detaches them; each
 * handler casts its EventArgs to the matching type and writes the related properties. A client
 * registration copies a whole ConnectionStatus into the model through ObjectPropertyMapper and,
 * the first time, sets the private IsInitialized flag, which gates every change notice and the
 * IsServiceConnected setter. A service disconnect clears that flag and resets several properties,
 * so the next registration repeats the silent mapping and the full refresh. Most setters raise a
 * notice only when the value actually changes.
 */
using Ralmevik.Shared;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using IPCServiceLibrary;

namespace BraroRex.ViewModels
{
    /// <summary>
    /// ViewModel for exposing a view of the current state of the service
    /// </summary>
    public class ServiceModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Subscribes to the shared IPC service at construction, so the model starts receiving
        /// events at once but raises no notices until a client registration initializes it.
        /// </summary>
        public ServiceModel()
        {
            App.Current.IPCService.ClientRegisteredEvent += IPCService_ClientRegisteredEvent;
            App.Current.IPCService.ServiceConnectionStateChanged += IPCService_ServiceConnectionStateChanged;
            App.Current.IPCService.ServiceEvent += IPCService_ServiceEvent;
            App.Current.IPCService.NetworkConnectionsChanged += IPCService_NetworkConnectionsChanged;
            App.Current.IPCService.CloakNetworkStatusChanged += IPCService_CloakNetworkStatusChanged;
            App.Current.IPCService.CloakNetworksChanged += IPCService_CloakNetworksChanged;
            App.Current.IPCService.NetworkTargetSelectionChanged += IPCService_NetworkTargetSelectionChanged;
        }

        /// <summary>
        /// Standard dispose pattern: detaches the handlers and suppresses the finalizer, so a
        /// properly disposed instance never reaches the error log in the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Disposed flag makes repeated calls no-ops. Handlers are detached only on the
        /// explicit path (Disposing true); the finalizer path just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (!Disposed)
            {
                if (Disposing)
                {
                    App.Current.IPCService.ClientRegisteredEvent -= IPCService_ClientRegisteredEvent;
                    App.Current.IPCService.ServiceConnectionStateChanged -= IPCService_ServiceConnectionStateChanged;
                    App.Current.IPCService.ServiceEvent -= IPCService_ServiceEvent;
                    App.Current.IPCService.NetworkConnectionsChanged -= IPCService_NetworkConnectionsChanged;
                    App.Current.IPCService.CloakNetworkStatusChanged -= IPCService_CloakNetworkStatusChanged;
                    App.Current.IPCService.CloakNetworksChanged -= IPCService_CloakNetworksChanged;
                    App.Current.IPCService.NetworkTargetSelectionChanged -= IPCService_NetworkTargetSelectionChanged;
                }

                // Note disposing has been done.
                Disposed = true;
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization; it
        /// logs the missed call and then takes the non-disposing path.
        /// </summary>
        ~ServiceModel()
        {
            if (!Disposed)
            {
                Log.Error("ServiceModel was finalized without being disposed. This is a programming error.");
            }
            Dispose(false);
        }

        /// <summary>
        /// Each registration hands over a full ConnectionStatus snapshot, which is mapped onto this
        /// model in one pass rather than event by event.
        /// </summary>
        private void IPCService_ClientRegisteredEvent(object sender, EventArgs e)
        {
            Log.Information("Received Client Registered event - updating ServiceModel");
            UpdateFromConnectionStatus(((CloakIPCService.ClientRegisteredArgs)e).Status);
        }

        /// <summary>
        /// Only Connected and Disconnected are handled; any other state value is logged and
        /// otherwise ignored.
        /// </summary>
        private void IPCService_ServiceConnectionStateChanged(object sender, EventArgs e)
        {
            CloakIPCService.ServiceConnectionStateChangedEventArgs Args = (CloakIPCService.ServiceConnectionStateChangedEventArgs)e;

            Log.Information("ServiceConnectionState is now: {State}", Args.State);
            switch (Args.State)
            {
                case CloakIPCService.EServiceConnectionState.Connected:
                    IsServiceConnected = true;
                    break;
                // Order matters here: the resets run while IsInitialized is still true, so
                // IsServiceConnected accepts the write and each change raises its notice. Setting
                // CloakNetworks to null always passes its setter's check.
                case CloakIPCService.EServiceConnectionState.Disconnected:
                    IsServiceConnected = false;
                    CloakNetworkStatus = CloakNetworkStatus.Indeterminate;
                    CloakNetworks = null;
                    // Once cleared, notices are suppressed and the next client registration
                    // re-runs the first-time initialization branch.
                    IsInitialized = false;
                    // Runs after the flag is cleared, so this reset raises no notice.
                    IsAccountExpired = false;
                    break;
            }
        }

        /// <summary>
        /// Translates one service event into one or more flag updates; events not listed in the
        /// switch leave the model unchanged.
        /// </summary>
        private void IPCService_ServiceEvent(object sender, EventArgs e)
        {
            CloakIPCService.ServiceEventArgs Args = (CloakIPCService.ServiceEventArgs)e;

            Log.Information("Received ServiceEvent: {Event}", Args.Event);

            switch (Args.Event)
            {
                // Unregistering also clears the expired flag, so a later sign-in starts without a
                // stale expiry shown.
                case ServiceEvent.Registered:
                    IsLoggedIn = true;
                    break;
                case ServiceEvent.Unregistered:
                    IsLoggedIn = false;
                    IsAccountExpired = false;
                    break;
                case ServiceEvent.InternetConnected:
                    IsInternetConnected = true;
                    break;
                case ServiceEvent.NotInternetConnected:
                    IsInternetConnected = false;
                    break;
                case ServiceEvent.PriorityNetworkConnected:
                    IsPriorityNetworkConnected = true;
                    break;
                case ServiceEvent.NotPriorityNetworkConnected:
                    IsPriorityNetworkConnected = false;
                    break;
                // IsSecuring, IsConnectionSecured and IsVPNUnreachable together track the VPN:
                // dialing or redialing sets only IsSecuring, connected sets only
                // IsConnectionSecured, unreachable sets only IsVPNUnreachable. Example: Dialing
                // then VPNConnected leaves IsSecuring false, IsConnectionSecured true,
                // IsVPNUnreachable false.
                case ServiceEvent.VPNConnected:
                    IsSecuring = false;
                    IsConnectionSecured = true;
                    IsVPNUnreachable = false;
                    break;
                // Disconnect leaves IsVPNUnreachable as it was, so an earlier unreachable state
                // stays visible.
                case ServiceEvent.VPNDisconnected:
                    IsConnectionSecured = false;
                    IsSecuring = false;
                    break;
                case ServiceEvent.VPNDialing:
                case ServiceEvent.VPNRedialing:
                    IsSecuring = true;
                    IsVPNUnreachable = false;
                    break;
                case ServiceEvent.VPNUnreachable:
                    IsVPNUnreachable = true;
                    IsConnectionSecured = false;
                    IsSecuring = false;
                    break;
                case ServiceEvent.NetworkTrusted:
                    IsConnectionTrusted = true;
                    break;
                case ServiceEvent.NetworkUntrusted:
                    IsConnectionTrusted = false;
                    break;
                case ServiceEvent.ServiceFaulted:
                    IsServiceFaulted = true;
                    break;
                // No case in this switch clears IsAccountDisabled; it returns to false only
                // through a status mapping.
                case ServiceEvent.AccountDisabled:
                    IsAccountDisabled = true;
                    break;
                case ServiceEvent.AccountExpired:
                    IsAccountExpired = true;
                    break;
                case ServiceEvent.AccountActive:
                    IsAccountExpired = false;
                    break;
            }
        }

        /// <summary>
        /// Replaces the whole list; the setter compares it with the current one and also recomputes
        /// PrimaryNetworkConnection.
        /// </summary>
        private void IPCService_NetworkConnectionsChanged(object sender, EventArgs e)
        {
            CloakIPCService.NetworkConnectionsChangedArgs Args = (CloakIPCService.NetworkConnectionsChangedArgs)e;

            Log.Information("Received NetworkConnectionsChanged: {NetworkConnections}", Args.NetworkConnections.CollectionToString());
            NetworkConnections = Args.NetworkConnections;
        }

        private void IPCService_CloakNetworkStatusChanged(object sender, EventArgs e)
        {
            CloakIPCService.CloakNetworkStatusChangedArgs Args = (CloakIPCService.CloakNetworkStatusChangedArgs)e;

            Log.Information("Received CloakNetworkStatusChanged: {CloakNetworkStatus}", Args.CloakNetworkStatus);
            CloakNetworkStatus = Args.CloakNetworkStatus;
        }

        /// <summary>
        /// Like the connections handler, this passes the full list to a setter that skips the
        /// notice when the new list is equivalent to the current one.
        /// </summary>
        private void IPCService_CloakNetworksChanged(object sender, EventArgs e)
        {
            CloakIPCService.CloakNetworksChangedArgs Args = (CloakIPCService.CloakNetworksChangedArgs)e;

            Log.Information("Received CloakNetworksChanged: {CloakNetworks}", Args.CloakNetworks.CollectionToString());
            CloakNetworks = Args.CloakNetworks;
        }

        /// <summary>
        /// The string setter compares by value, so re-sending the same ID raises no notice.
        /// </summary>
        private void IPCService_NetworkTargetSelectionChanged(object sender, EventArgs e)
        {
            CloakIPCService.NetworkTargetSelectionChangedArgs Args = (CloakIPCService.NetworkTargetSelectionChangedArgs)e;

            Log.Information("Received NetworkTargetSelectionChanged: {TargetID}", Args.TargetID);
            SelectedNetworkTargetID = Args.TargetID;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only into DEBUG
        /// builds; other builds skip the check entirely.
        /// </summary>
        [Conditional("DEBUG")]
        private void ThrowIfNotInitialized()
        {
            if (!IsInitialized)
            {
                Log.Fatal("Attempted to use ServiceModel before it was initialized");
                throw new InvalidOperationException("Attempted to use ServiceModel before it was initialized");
            }
        }

        /// <summary>
        /// An empty property name follows the INotifyPropertyChanged convention for all properties
        /// changed, and is also filtered by this gate.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string PropertyName = null)
        {
            // Note: PropertyMapping will only update the properties in here while we're initialized,
            // so we need to supress property change notifications while being mapped, otherwise we'd
            // get a ton of them when the IPC service is first constructed.
            if (IsInitialized)
            {
                base.OnPropertyChanged(PropertyName);
            }
        }

        /// <summary>
        /// False from construction until the first client registration, and again after each
        /// service disconnect; it gates every notice and the IsServiceConnected setter.
        /// </summary>
        private bool IsInitialized;

        /// <summary>
        /// Set once by Dispose(bool) and never cleared; the finalizer reads it to decide whether to
        /// log.
        /// </summary>
        private bool Disposed;

        /// <summary>
        /// No PropertyMapping attribute: its value comes only from the connection-state handler and
        /// the initialization branch of UpdateFromConnectionStatus.
        /// </summary>
        public bool IsServiceConnected
        {
            get
            {
                return _IsServiceConnected;
            }

            // Writes are dropped entirely, not just silenced, while uninitialized, and there is no
            // equality check, so each accepted write raises a notice.
            private set
            {
                // Only allow updating if we're initialized
                if (IsInitialized)
                {
                    _IsServiceConnected = value;
                    OnPropertyChanged(nameof(IsServiceConnected));
                }
            }
        }
        private bool _IsServiceConnected;

        /// <summary>
        /// One of two properties here with a public setter; the others can be written only from
        /// inside this class.
        /// </summary>
        [PropertyMapping(nameof(ConnectionStatus.IsServiceFaulted))]
        public bool IsServiceFaulted
        {
            get
            {
                return _IsServiceFaulted;
            }

            set
            {
                if (_IsServiceFaulted != value)
                {
                    _IsServiceFaulted = value;
                    OnPropertyChanged(nameof(IsServiceFaulted));
                }
            }
        }
        private bool _IsServiceFaulted;

        [PropertyMapping(nameof(ConnectionStatus.IsAccountDisabled))]
        public bool IsAccountDisabled
        {
            get
            {
                return _IsAccountDisabled;
            }

            private set
            {
                if (_IsAccountDisabled != value)
                {
                    _IsAccountDisabled = value;
                    OnPropertyChanged(nameof(IsAccountDisabled));
                }
            }
        }
        private bool _IsAccountDisabled;

        [PropertyMapping(nameof(ConnectionStatus.IsAccountExpired))]
        public bool IsAccountExpired
        {
            get
            {
                return _IsAccountExpired;
            }

            // Unlike the neighbouring setters this has no equality check, so writing the same
            // value again still raises a notice while initialized.
            private set
            {
                _IsAccountExpired = value;
                OnPropertyChanged(nameof(IsAccountExpired));
            }
        }
        private bool _IsAccountExpired;

        [PropertyMapping(nameof(ConnectionStatus.IsLoggedIn))]
        public bool IsLoggedIn
        {
            get
            {
                return _IsLoggedIn;
            }

            private set
            {
                if (_IsLoggedIn != value)
                {
                    _IsLoggedIn = value;
                    OnPropertyChanged(nameof(IsLoggedIn));
                }
            }
        }
        private bool _IsLoggedIn;

        [PropertyMapping(nameof(ConnectionStatus.IsInternetConnected))]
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
                    _IsInternetConnected = value;
                    OnPropertyChanged(nameof(IsInternetConnected));
                }
            }
        }
        private bool _IsInternetConnected;

        [PropertyMapping(nameof(ConnectionStatus.IsPriorityNetworkConnected))]
        public bool IsPriorityNetworkConnected
        {
            get
            {
                return _IsPriorityNetworkConnected;
            }

            private set
            {
                if (_IsPriorityNetworkConnected != value)
                {
                    _IsPriorityNetworkConnected = value;
                    OnPropertyChanged(nameof(IsPriorityNetworkConnected));
                }
            }
        }
        private bool _IsPriorityNetworkConnected;

        [PropertyMapping(nameof(ConnectionStatus.IsConnectionTrusted))]
        public bool IsConnectionTrusted
        {
            get
            {
                return _IsConnectionTrusted;
            }

            private set
            {
                if (_IsConnectionTrusted != value)
                {
                    _IsConnectionTrusted = value;
                    OnPropertyChanged(nameof(IsConnectionTrusted));
                }
            }
        }
        private bool _IsConnectionTrusted;

        [PropertyMapping(nameof(ConnectionStatus.IsConnectionSecured))]
        public bool IsConnectionSecured
        {
            get
            {
                return _IsConnectionSecured;
            }

            private set
            {
                if (_IsConnectionSecured != value)
                {
                    _IsConnectionSecured = value;
                    OnPropertyChanged(nameof(IsConnectionSecured));
                }
            }
        }
        private bool _IsConnectionSecured;

        [PropertyMapping(nameof(ConnectionStatus.CloakNetworkStatus))]
        public CloakNetworkStatus CloakNetworkStatus
        {
            get
            {
                return _CloakNetworkStatus;
            }

            private set
            {
                if (_CloakNetworkStatus != value)
                {
                    _CloakNetworkStatus = value;
                    OnPropertyChanged(nameof(CloakNetworkStatus));
                }
            }
        }
        private CloakNetworkStatus _CloakNetworkStatus;

        [PropertyMapping(nameof(ConnectionStatus.NetworkConnections))]
        public ReadOnlyCollection<NetworkConnection> NetworkConnections
        {
            get
            {
                return _NetworkConnections;
            }

            private set
            {
                // Enters the branch when the old list is null and the new is not, when the new
                // value is null, or when AreListsEquivalent reports a difference. The first test
                // also keeps AreListsEquivalent from being called on a null old list. Example: old
                // [A, B] and an equivalent new [A, B] skip it, while null always enters.
                if ((_NetworkConnections == null && value != null) || (value == null || !_NetworkConnections.AreListsEquivalent(value)))
                {
                    _NetworkConnections = value;
                    OnPropertyChanged(nameof(NetworkConnections));

                    // Derived from the list just stored: the first connection whose IsPrimary is
                    // true, or null when the list is null or has no primary entry.
                    PrimaryNetworkConnection = _NetworkConnections?.Where(Connection => Connection.IsPrimary).FirstOrDefault();
                }
            }
        }
        private ReadOnlyCollection<NetworkConnection> _NetworkConnections;

        /// <summary>
        /// Has no mapping of its own and is set only by the NetworkConnections setter, so it
        /// changes whenever a non-equivalent connection list arrives.
        /// </summary>
        public NetworkConnection PrimaryNetworkConnection
        {
            get
            {
                return _PrimaryNetworkConnection;
            }

            private set
            {
                if (_PrimaryNetworkConnection != value)
                {
                    _PrimaryNetworkConnection = value;
                    Log.Information("Primary Network Connection is now: {NetworkConnection}", _PrimaryNetworkConnection?.Name);
                    OnPropertyChanged(nameof(PrimaryNetworkConnection));
                }
            }
        }
        private NetworkConnection _PrimaryNetworkConnection;

        /// <summary>
        /// Set only by the VPN cases of the ServiceEvent handler; true while dialing or redialing.
        /// </summary>
        public bool IsSecuring
        {
            get
            {
                return _IsSecuring;
            }

            private set
            {
                if (_IsSecuring != value)
                {
                    _IsSecuring = value;
                    OnPropertyChanged(nameof(IsSecuring));
                }
            }
        }
        private bool _IsSecuring;

        /// <summary>
        /// Cleared by VPNConnected, VPNDialing and VPNRedialing; set only by VPNUnreachable.
        /// </summary>
        public bool IsVPNUnreachable
        {
            get
            {
                return _IsVPNUnreachable;
            }

            private set
            {
                if (_IsVPNUnreachable != value)
                {
                    _IsVPNUnreachable = value;
                    OnPropertyChanged(nameof(IsVPNUnreachable));
                }
            }
        }
        private bool _IsVPNUnreachable;

        /// <summary>
        /// Set to null on service disconnect; the setter check always passes for null, so that
        /// reset always stores it and raises a notice.
        /// </summary>
        [PropertyMapping(nameof(ConnectionStatus.CloakNetworks))]
        public ReadOnlyCollection<CloakNetwork> CloakNetworks
        {
            get
            {
                return _CloakNetworks;
            }

            private set
            {
                // Same three-way test as NetworkConnections: null old and non-null new, a null new
                // value, or a non-equivalent list enters the branch.
                if((_CloakNetworks == null && value != null) || (value == null || !_CloakNetworks.AreListsEquivalent(value)))
                {
                    _CloakNetworks = value;
                    OnPropertyChanged(nameof(CloakNetworks));
                }
            }
        }
        private ReadOnlyCollection<CloakNetwork> _CloakNetworks;

        [PropertyMapping(nameof(ConnectionStatus.SelectedNetworkTargetID))]
        public string SelectedNetworkTargetID
        {
            get
            {
                return _SelectedNetworkTargetID;
            }

            private set
            {
                if(_SelectedNetworkTargetID != value)
                {
                    _SelectedNetworkTargetID = value;
                    OnPropertyChanged(nameof(SelectedNetworkTargetID));
                }
            }
        }
        private string _SelectedNetworkTargetID;

        /// <summary>
        /// Called on each client registration with the status the service sent.
        /// </summary>
        private void UpdateFromConnectionStatus(ConnectionStatus Status)
        {
            // While uninitialized, every mapped setter runs but OnPropertyChanged drops its
            // notice, so the snapshot lands silently.
            ObjectPropertyMapper.MapValues(Status, this);

            if (!IsInitialized)
            {
                IsInitialized = true;
                // Order matters: the mapping runs while the flag is still false, so it raises no
                // change notices. The flag must be set before IsServiceConnected, whose setter
                // ignores writes until initialized. The first registration, and the first after a
                // disconnect, take this branch; later ones re-map values with notices.
                IsServiceConnected = true;
                // The sign-in and status panels bind to IsLoggedIn, which the mapping set silently,
                // and every binding to this model is refreshed.
                OnPropertyChanged(nameof(IsLoggedIn));
                // A single all-properties notice makes bound views re-read every value the silent
                // mapping set.
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// Has a public setter, so code outside this class can change it directly as well as
        /// through mapping.
        /// </summary>
        [PropertyMapping(nameof(ConnectionStatus.IsSendingMail))]
        public bool IsSendingMail
        {
            get
            {
                return _IsSendingMail;
            }

            set
            {
                if (_IsSendingMail != value)
                {
                    _IsSendingMail = value;
                    OnPropertyChanged(nameof(IsSendingMail));
                }
            }
        }
        private bool _IsSendingMail;

        /// <summary>
        /// Static Serilog logger tagged with this type as its source context; it is shared by all
        /// instances and used by the finalizer too.
        /// </summary>
        private static Serilog.ILogger Log = Serilog.Log.ForContext<ServiceModel>();
    }
}
