/*
 * Turns the service model's network and service state into what the network status popup shows: a
 * UI state value, a connection message written to the shared ConnectionMessageService, and a menu
 * of network targets. The constructor reads the current state once and then subscribes to
 * ServiceModel.PropertyChanged. The handler sends each changed property name to just the refresh
 * it needs, so service connect or fault changes redo everything while a new target selection only
 * moves checkmarks. Picking a menu entry sends the target ID to the IPC service. Commands forward
 * secure, unsecure and settings requests to App.Current, and Dispose drops the event subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;

using Serilog;

using IPCServiceLibrary;

namespace BraroRex.ViewModels
{
    /// <summary>
    /// ViewModel for the NetworkStatusPopup view
    /// 
    /// This ViewModel exposes the Network Status data provided by the ServiceModel
    /// for use by the NetworkStatusPopup view.
    /// </summary>
    internal class NetworkStatusPopupViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Shared singleton that receives the connection message and the VPN-unreachable flag, so
        /// whatever reads those values sees what this view model last wrote.
        /// </summary>
        public ConnectionMessageService ConnectionMessageService { get; } = BraroRex.ConnectionMessageService.Instance;
        static ILogger Log = Serilog.Log.ForContext<NetworkStatusPopupViewModel>();
        /// <summary>
        /// Guards Dispose(bool) so the unsubscribe runs at most once, and tells the finalizer
        /// whether Dispose was skipped.
        /// </summary>
        private bool Disposed = false;

        /// <summary>
        /// Mirrors CloakNetworkStatus one to one; SetState copies each status to the member with
        /// the same name.
        /// </summary>
        public enum EPopupUIState
        {
            NoInternet,
            UnsafeDisconnected,
            SafeConnected,
            SafeDisconnected,
            VPNDialing,
            PriorityNetworkConnected
        } 

        /// <summary>
        /// Summary of the service link that is kept only inside this class; BuildTransporterMenu
        /// shows a menu only when it is Ok.
        /// </summary>
        private enum EState
        {
            Ok,
            Disconnected,
            Faulted
        }
        /// <summary>
        /// Changed through the ServiceState property so that every change is logged; it raises no
        /// change notification because nothing outside reads it.
        /// </summary>
        private EState _ServiceState;
        private EPopupUIState _PopupUIState;

        /// <summary>
        /// A plain auto-property with no change notification, so the view reads whatever value
        /// BuildTransporterMenu last set when it next binds.
        /// </summary>
        public bool IsTransporterMenuEnabled { get; set; } = true;
        public ObservableCollection<MenuItemViewModel> _TransporterMenuItems;

        //
        // Construction
        //

        public NetworkStatusPopupViewModel()
        {
            Log.Debug("Initializing NetworkStatusPopupViewModel");

            // Both states are read before the message and the menu are built, because
            // BuildTransporterMenu checks ServiceState.
            SetState();
            SetServiceState();
            ConnectionMessageService.ConnectionMessage = GetConnectionMessage();
            // Subscribes only after the first read, so later changes arrive through
            // ServiceModel_PropertyChanged; Dispose undoes this.
            ViewModelLocator.ServiceModel.PropertyChanged += ServiceModel_PropertyChanged;

            // The collection must exist before BuildTransporterMenu runs, because that method
            // clears and fills this same instance instead of replacing it.
            TransporterMenuItems = new ObservableCollection<MenuItemViewModel>();
            BuildTransporterMenu();
        }

        //
        // IDisposable implementation
        //

        public void Dispose()
        {
            // After a normal Dispose the finalizer is suppressed, so the finalizer's error log
            // appears only when Dispose was never called.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the Disposing path touches ViewModelLocator.ServiceModel; from the finalizer it
        /// just sets the flag, because other managed objects should not be used during
        /// finalization.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (!Disposed)
            {
                if (Disposing)
                {
                    // Until this runs, the service model's event holds a reference to this
                    // instance and keeps calling the handler.
                    ViewModelLocator.ServiceModel.PropertyChanged -= ServiceModel_PropertyChanged;
                }
                Disposed = true;
            }
        }

        /// <summary>
        /// Reaching this without Dispose is logged as an error and still marks the object disposed
        /// through Dispose(false).
        /// </summary>
        ~NetworkStatusPopupViewModel()
        {
            if (!Disposed)
            {
                Log.Error("NetworkStatusPopupViewModel was finalized without being disposed. This is a programming error.");
            }
            Dispose(false);
        }

        // 
        // Helpers
        // 

        private void SetState()
        {
            // A status that matches no case leaves PopupUIState unchanged, and no change
            // notification is raised for it.
            switch (ViewModelLocator.ServiceModel.CloakNetworkStatus)
            {
                case CloakNetworkStatus.NoInternet:
                    PopupUIState = EPopupUIState.NoInternet;
                    break;
                case CloakNetworkStatus.UnsafeDisconnected:
                    PopupUIState = EPopupUIState.UnsafeDisconnected;
                    break;
                case CloakNetworkStatus.SafeConnected:
                    PopupUIState = EPopupUIState.SafeConnected;
                    break;
                case CloakNetworkStatus.SafeDisconnected:
                    PopupUIState = EPopupUIState.SafeDisconnected;
                    break;
                case CloakNetworkStatus.VPNDialing:
                    PopupUIState = EPopupUIState.VPNDialing;
                    break;
                case CloakNetworkStatus.PriorityNetworkConnected:
                    PopupUIState = EPopupUIState.PriorityNetworkConnected;
                    break;
            }
        }

        /// <summary>
        /// Disconnected takes precedence: a disconnected service reads as Disconnected even if
        /// IsServiceFaulted is also true, and Faulted is possible only while connected.
        /// </summary>
        private void SetServiceState()
        {
            if (ViewModelLocator.ServiceModel.IsServiceConnected)
            {
                if (ViewModelLocator.ServiceModel.IsServiceFaulted)
                {
                    ServiceState = EState.Faulted;
                }
                else
                {
                    ServiceState = EState.Ok;
                }
            }
            else
            {
                ServiceState = EState.Disconnected;
            }
        }

        /// <summary>
        /// Written only through SetServiceState; each assignment is logged, even when the value is
        /// the same.
        /// </summary>
        private EState ServiceState
        {
            get { return _ServiceState; }
            set
            {
                _ServiceState = value;
                Log.Information("NetworkStatusPopupViewModel.ServiceState has changed to: {State}", _ServiceState);
            }
        }

        /// <summary>
        /// Picks the label for the primary connection. Example: a Wi-Fi connection with Name
        /// "Office" and SSID "Office-Guest" gives "Office (Office-Guest)" if its trust level is
        /// TrustedDomain, otherwise just "Office-Guest". A blank SSID, an SSID equal to Name, or a
        /// non-Wi-Fi connection gives Name.
        /// </summary>
        private string GetBestNetworkName()
        {
            if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection != null)
            {
                Log.Debug("Best Network Name is type: {ConnectionType}", ViewModelLocator.ServiceModel.PrimaryNetworkConnection.ConnectionType);

                if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.ConnectionType == NetworkConnection.EConnectionType.WiFi)
                {
                    if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.Name != ViewModelLocator.ServiceModel.PrimaryNetworkConnection.SSID)
                    {
                        if (!string.IsNullOrWhiteSpace(ViewModelLocator.ServiceModel.PrimaryNetworkConnection.SSID))
                        {
                            //
                            // This network is a Wi-Fi network with a different inner SSID.
                            // This is likely a captive portal network requiring user authentication.
                            //

                            Log.Debug("Best Network Name Wi-Fi SSID does not match Network Connection name");

                            if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.TrustLevel == NetworkConnection.ETrustLevel.TrustedDomain)
                            {
                                return $"{ViewModelLocator.ServiceModel.PrimaryNetworkConnection.Name} ({ViewModelLocator.ServiceModel.PrimaryNetworkConnection.SSID})";
                            }
                            else
                            {
                                return ViewModelLocator.ServiceModel.PrimaryNetworkConnection.SSID;
                            }
                        }
                    }
                }

                // Reached for non-Wi-Fi connections, for Wi-Fi where Name equals SSID, and for a
                // blank SSID.
                return ViewModelLocator.ServiceModel.PrimaryNetworkConnection.Name;
            }
            else
            {
                Log.Information("GetBestNetworkName: There is no primary network");
                // A null primary connection gives the localized unknown-network name instead of
                // null, so the callers' string.Format calls always get a value.
                return Properties.Resources.UnknownNetworkConnectionName;
            }
        }

        /// <summary>
        /// Checks the conditions in a fixed order (no internet, missing primary connection,
        /// priority network, securing, connected), so an earlier match hides the later ones. The
        /// formatted messages take the network name, a trusted or untrusted word, an optional
        /// network type name, and the selected target's name; the Securing messages leave the
        /// target name out.
        /// </summary>
        private string GetConnectionMessage()
        {
            string NetworkName = GetBestNetworkName();
            string TargetName = "";

            // TargetName stays empty when CloakNetworks is null or no target's ID matches the
            // selected ID.
            string SelectedTargetID = ViewModelLocator.ServiceModel.SelectedNetworkTargetID;
            if (ViewModelLocator.ServiceModel.CloakNetworks != null)
            {
                foreach (CloakNetwork Network in ViewModelLocator.ServiceModel.CloakNetworks)
                {
                    foreach (CloakNetworkTarget Target in Network.Targets)
                    {
                        if (Target.ID.Equals(SelectedTargetID))
                        {
                            TargetName = Target.Name;
                            break;
                        }
                    }
                }
            }

            //
            // NoInternet state
            //
            if (!ViewModelLocator.ServiceModel.IsInternetConnected)
            {
                return BraroRex.Properties.Resources.NoInternetNetworkMessage;
            }

            //
            // This should only be observed in short interims while connections are changing.
            //
            if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection == null)
            {
                Log.Information("Network Connection state appears to be in transition");
                return BraroRex.Properties.Resources.UnknownConnectionStateMessage;
            }

            //
            // Priority Network Connected state
            //
            if (ViewModelLocator.ServiceModel.IsPriorityNetworkConnected)
            {
                // The type word comes from the primary connection's trust level; anything other
                // than TrustedVPN or TrustedDomain is logged as an error and falls back to the
                // unknown type name.
                string PriorityNetworkType;

                if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.TrustLevel == NetworkConnection.ETrustLevel.TrustedVPN)
                {
                    PriorityNetworkType = BraroRex.Properties.Resources.VPNNetworkTypeName;
                }
                else if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.TrustLevel == NetworkConnection.ETrustLevel.TrustedDomain)
                {
                    PriorityNetworkType = BraroRex.Properties.Resources.DomainNetworkTypeName;
                }
                else
                {
                    Log.Error("Unknown priority network type");
                    PriorityNetworkType = BraroRex.Properties.Resources.UnknownNetworkTypeName;
                }

                // Priority networks always pass the trusted word, whatever IsConnectionTrusted
                // says.
                if (ViewModelLocator.ServiceModel.IsConnectionSecured)
                {
                    return string.Format(BraroRex.Properties.Resources.SecuredAugmentedNetworkMessage, NetworkName, BraroRex.Properties.Resources.TrustedMessage, PriorityNetworkType, TargetName);
                }
                else
                {
                    return string.Format(BraroRex.Properties.Resources.ConnectedToAugmentedNetworkMessage, NetworkName, BraroRex.Properties.Resources.TrustedMessage, PriorityNetworkType, TargetName);
                }
            }
            //
            // Securing state
            //
            else if (ViewModelLocator.ServiceModel.IsSecuring)
            {
                // Domain connections are always reported as trusted; for other connections the
                // trusted or untrusted word follows IsConnectionTrusted.
                if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.TrustLevel == NetworkConnection.ETrustLevel.TrustedDomain)
                {
                    // Internet connection is via known Domain connection (likely Ethernet)
                    return string.Format(BraroRex.Properties.Resources.SecuringAugmentedNetworkMessage, NetworkName, BraroRex.Properties.Resources.TrustedMessage, BraroRex.Properties.Resources.DomainNetworkTypeName);
                }
                else
                {
                    // The Wi-Fi type name has its ASCII hyphens replaced by non-breaking hyphens,
                    // so the wrapped message text does not break the word apart.
                    if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.ConnectionType == NetworkConnection.EConnectionType.WiFi)
                    {
                        // This connection is via a Wi-Fi connection
                        return string.Format(BraroRex.Properties.Resources.SecuringAugmentedNetworkMessage, NetworkName, ViewModelLocator.ServiceModel.IsConnectionTrusted ? BraroRex.Properties.Resources.TrustedMessage : BraroRex.Properties.Resources.UntrustedMessage, BraroRex.Properties.Resources.WiFiNetworkTypeName.Replace('-', '‑'));
                    }
                    else
                    {
                        // This is a standard network connection
                        return string.Format(BraroRex.Properties.Resources.SecuringNetworkMessage, NetworkName, ViewModelLocator.ServiceModel.IsConnectionTrusted ? BraroRex.Properties.Resources.TrustedMessage : BraroRex.Properties.Resources.UntrustedMessage);
                    }
                }
            }
            //
            // Connected state
            //
            else if (ViewModelLocator.ServiceModel.IsInternetConnected)
            {
                // Secured and merely connected states use different resource formats but the same
                // argument order, with the domain, Wi-Fi and other branches in each.
                if (ViewModelLocator.ServiceModel.IsConnectionSecured)
                {
                    if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.TrustLevel == NetworkConnection.ETrustLevel.TrustedDomain)
                    {
                        // Internet connection is via known Domain connection (likely Ethernet)
                        return string.Format(BraroRex.Properties.Resources.SecuredAugmentedNetworkMessage, NetworkName, BraroRex.Properties.Resources.TrustedMessage, BraroRex.Properties.Resources.DomainNetworkTypeName, TargetName);
                    }
                    else
                    {
                        if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.ConnectionType == NetworkConnection.EConnectionType.WiFi)
                        {
                            // This connection is via a Wi-Fi connection
                            return string.Format(BraroRex.Properties.Resources.SecuredAugmentedNetworkMessage, NetworkName, ViewModelLocator.ServiceModel.IsConnectionTrusted ? BraroRex.Properties.Resources.TrustedMessage : BraroRex.Properties.Resources.UntrustedMessage, BraroRex.Properties.Resources.WiFiNetworkTypeName.Replace('-', '‑'), TargetName);
                        }
                        else
                        {
                            // This is a standard network connection
                            return string.Format(BraroRex.Properties.Resources.SecuredNetworkMessage, NetworkName, ViewModelLocator.ServiceModel.IsConnectionTrusted ? BraroRex.Properties.Resources.TrustedMessage : BraroRex.Properties.Resources.UntrustedMessage, TargetName);
                        }
                    }
                }
                else
                {
                    if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.TrustLevel == NetworkConnection.ETrustLevel.TrustedDomain)
                    {
                        // Internet connection is via known Domain connection (likely Ethernet)
                        return string.Format(BraroRex.Properties.Resources.ConnectedToAugmentedNetworkMessage, NetworkName, BraroRex.Properties.Resources.TrustedMessage, BraroRex.Properties.Resources.DomainNetworkTypeName, TargetName);
                    }
                    else
                    {
                        if (ViewModelLocator.ServiceModel.PrimaryNetworkConnection.ConnectionType == NetworkConnection.EConnectionType.WiFi)
                        {
                            // This connection is via a Wi-Fi connection
                            return string.Format(BraroRex.Properties.Resources.ConnectedToAugmentedNetworkMessage, NetworkName, ViewModelLocator.ServiceModel.IsConnectionTrusted ? BraroRex.Properties.Resources.TrustedMessage : BraroRex.Properties.Resources.UntrustedMessage, BraroRex.Properties.Resources.WiFiNetworkTypeName.Replace('-', '‑'), TargetName);
                        }
                        else
                        {
                            return string.Format(BraroRex.Properties.Resources.ConnectedToNetworkMessage, NetworkName, ViewModelLocator.ServiceModel.IsConnectionTrusted ? BraroRex.Properties.Resources.TrustedMessage : BraroRex.Properties.Resources.UntrustedMessage, TargetName);
                        }
                    }
                }
            }
            else
            {
                // 
                // This should never occur because there are no other states other than the above.
                //
                throw new Exception("GetConnectionMessage: unknown network state encountered");
            }
        }

        /// <summary>
        /// Property names not listed here are ignored. Only the menu rebuilds go through
        /// App.Current.RunUIAction; the message and state updates run on the thread that raised the
        /// event.
        /// </summary>
        private void ServiceModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {            
            switch (e.PropertyName)
            {
                case "IsServiceConnected": // intentional fall through
                case "IsServiceFaulted":
                    // The service state is refreshed first because BuildTransporterMenu, queued
                    // just below, checks it to decide whether the menu is enabled.
                    SetServiceState();
                    // A registration maps its status silently, so the state and message are read here.
                    SetState();
                    this.ConnectionMessageService.ConnectionMessage = GetConnectionMessage();
                    // Rebuilding clears and refills the bound collection, so the work is handed to
                    // RunUIAction rather than done on the thread that raised the event.
                    App.Current.RunUIAction(() =>
                    {
                        BuildTransporterMenu();
                    });
                    return;
                case "SelectedNetworkTargetID":
                    // A new selection only moves checkmarks in the existing items; the menu is not
                    // rebuilt.
                    UpdateTransporterSelection(TransporterMenuItems, ViewModelLocator.ServiceModel.SelectedNetworkTargetID);
                    return;
                case "CloakNetworkStatus":
                    // A status change updates only PopupUIState; the message is refreshed by the
                    // other property names below.
                    SetState();
                    return;
                case "NetworkConnections": // intentional fall through
                case "IsInternetConnected":
                case "IsPriorityNetworkConnected":
                case "IsSecuring":
                case "IsConnectionTrusted":
                case "IsConnectionSecured":
                case "PrimaryNetworkConnection":
                    // Any of these properties can change which branch of GetConnectionMessage
                    // applies, so the whole message is recomputed.
                    this.ConnectionMessageService.ConnectionMessage = GetConnectionMessage();
                    if (e.PropertyName == "NetworkConnections")
                    {
                        // A change in the connection list also clears the VPN-unreachable notice;
                        // IsVPNUnreachable sets it again when it changes.
                        this.ConnectionMessageService.ShowVPNUnreachableMessage = false;
                    }
                    return;
                case "IsVPNUnreachable":
                    // Copies the service model's current value rather than toggling, so repeated
                    // events leave the flag unchanged.
                    this.ConnectionMessageService.ShowVPNUnreachableMessage = ViewModelLocator.ServiceModel.IsVPNUnreachable;
                    break;
                case "IsAccountExpired":
                    // An account expiry change rebuilds the menu, again through RunUIAction.
                    App.Current.RunUIAction(() =>
                    {
                        BuildTransporterMenu();
                    });
                    break;
            }                      
        }

        /// <summary>
        /// Walks the menu tree depth first; an item is checked exactly when its ID equals TargetID,
        /// so every other item is unchecked in the same pass.
        /// </summary>
        private void UpdateTransporterSelection(ObservableCollection<MenuItemViewModel> MenuItems, string TargetID)
        {
            foreach (MenuItemViewModel menuItem in MenuItems)
            {
                menuItem.IsChecked = menuItem.ID == TargetID;

                if (menuItem.MenuItems != null)
                {
                    UpdateTransporterSelection(menuItem.MenuItems, TargetID);
                }
            }
        }

        /// <summary>
        /// The menu checkmarks are not changed here; they follow the SelectedNetworkTargetID change
        /// that ServiceModel_PropertyChanged handles.
        /// </summary>
        public void SelectTransporter(CloakNetworkTarget Target)
        {
            Log.Information("Changing transporter selection: {TargetID}", Target.ID);

            // A result other than Success is only logged, so the current selection and menu stay
            // as they were.
            if (App.Current.IPCService.SelectNetworkTarget(Target.ID) != ServiceResult.Success)
            {
                Log.Error("SelectNetworkTarget has failed to set a new transporter selection");
            }
        }

        /// <summary>
        /// Fills TransporterMenuItems in place. With one network its targets go straight to the top
        /// level; with several, each network becomes a submenu. In both cases a target whose name
        /// contains the UIMenuTransporterFastestAvailable text is moved to the front.
        /// </summary>
        private void BuildTransporterMenu()
        {
            Log.Debug("Building new transporter menu");

            ObservableCollection<MenuItemViewModel> menuItems = TransporterMenuItems;
            // Clearing first means every early return below leaves an empty menu rather than stale
            // entries.
            menuItems.Clear();


            // A service that is faulted or disconnected, or a missing network list, leaves an
            // empty and disabled menu.
            if (ServiceState != EState.Ok || ViewModelLocator.ServiceModel.CloakNetworks == null)
            {
                IsTransporterMenuEnabled = false;
                return;
            }

            // Targets are sorted by name, and each item's check state is read from
            // SelectedNetworkTargetID now. The query is lazy, so new item objects are made when a
            // branch below enumerates it.
            IEnumerable<MenuItemViewModel> networks = ViewModelLocator.ServiceModel.CloakNetworks
                .Select(network => new MenuItemViewModel
                {
                    Header = network.Name,
                    IsEnabled = network.IsAuthorized,
                    MenuItems = new ObservableCollection<MenuItemViewModel>(network.Targets.OrderBy(Target => Target.Name).Select(
                        Target => new MenuItemViewModel
                        {
                            ID = Target.ID,
                            Header = Target.Name,
                            IsChecked = Target.ID == ViewModelLocator.ServiceModel.SelectedNetworkTargetID,
                            Command = new DelegateCommand(() =>
                            {
                                SelectTransporter(Target);
                            })
                        }))
                });

            // The count comes from CloakNetworks itself, so the switch does not enumerate the lazy
            // query.
            int networksCount = ViewModelLocator.ServiceModel.CloakNetworks.Count;

            switch (networksCount)
            {
                case 0:
                    IsTransporterMenuEnabled = false;
                    break;

                case 1:
                    // With a single network its header and IsEnabled are not used. Example: sorted
                    // targets "A", "Fastest", "Z", where only "Fastest" contains the resource
                    // text, end up as "Fastest", "A", "Z". If several match, the last one inserted
                    // ends up first.
                    foreach (MenuItemViewModel target in networks.First().MenuItems)
                    {
                        if (target.Header.Contains(Properties.Resources.UIMenuTransporterFastestAvailable))
                        {
                            menuItems.Insert(0, target);
                        }
                        else
                        {
                            menuItems.Add(target);
                        }
                    }
                    IsTransporterMenuEnabled = true;
                    break;

                default:
                    foreach (MenuItemViewModel network in networks)
                    {
                        menuItems.Add(network);

                        // Only the first match in each network moves to the top; the other targets
                        // keep their name order.
                        MenuItemViewModel fastestTarget = network.MenuItems
                            .Where(x => x.Header.Contains(Properties.Resources.UIMenuTransporterFastestAvailable))
                            .FirstOrDefault();

                        if (fastestTarget != null)
                        {
                            network.MenuItems.Remove(fastestTarget);
                            network.MenuItems.Insert(0, fastestTarget);
                        }
                    }
                    IsTransporterMenuEnabled = true;
                    break;
            }
        }

        //
        // Public properties
        //
        public EPopupUIState PopupUIState
        {
            get
            {
                return (_PopupUIState);
            }
            set
            {
                // Notifies on every assignment, even when the value has not changed.
                _PopupUIState = value;
                Log.Information("NetworkStatusPopupViewModel.PopupUIState has changed to: {PopupUIState}", PopupUIState);
                OnPropertyChanged("PopupUIState");
            }
        }

        //
        // Commands
        //

        public ICommand SecureConnectionCommand => new DelegateCommand
        (
            () =>
            {
                // When the account has expired, an AccountExpired event is raised instead of a
                // secure request.
                if (ViewModelLocator.ServiceModel.IsAccountExpired)
                {
                    App.Current?.IPCService.ServiceEventRaised(ServiceEvent.AccountExpired);
                    return;
                }

                App.Current?.IPCService.SecureConnection();
            }
        );

        public ICommand StopSecuringConnectionCommand => new DelegateCommand
        (
            () => 
            {
                // Stopping an active secure request and canceling a VPN dial both send the same
                // UnsecureConnection request.
                App.Current?.IPCService.UnsecureConnection();
            }
        );

        public ICommand CancelDialingCommand => new DelegateCommand
        (
            () =>
            {
                App.Current?.IPCService.UnsecureConnection();
            }        
        );

        public ICommand ShowSettingsCommand => new DelegateCommand
        (            
            () =>
            {
                // 
                // Setting open via the NetworkStatusPopup 
                // is currently permitted only when in an ok state
                // and connected.
                //

                Log.Information("User has requested to show the settings UI via the Network Status Popup.");
                App.Current.ShowSettings();
            },
            () => 
            {
                // Settings can be opened only while the service is connected and not faulted. Each
                // read of these command properties makes a new DelegateCommand, so this check
                // belongs to the instance the view bound.
                return !ViewModelLocator.ServiceModel.IsServiceFaulted &&
                       ViewModelLocator.ServiceModel.IsServiceConnected;
            }
        );

        public ObservableCollection<MenuItemViewModel> TransporterMenuItems
        {
            get { return _TransporterMenuItems; }
            set
            {
                // Replacing the collection notifies the view, but BuildTransporterMenu fills the
                // existing instance and does not use this setter after the constructor.
                _TransporterMenuItems = value;
                OnPropertyChanged("TransporterMenuItems");
            }
        }
    }
}
