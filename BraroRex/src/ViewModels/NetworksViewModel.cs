/*
 * Holds the network trust settings (the trust flags, auto-connect, the cloak and leak-protection
 * switches, and the trusted SSID list) for a settings view, and sends every change to the service.
 * Each mapped setter, and each add or remove on the SSID list, calls UpdateServicePreferences.
 * That method converts the whole object into a Preferences snapshot and sends it on a
 * BackgroundWorker. Reset loads values from a source object through ObjectPropertyMapper and sets
 * the Resetting flag so that loading sends nothing back. Commands drive an add-SSID mode whose
 * start and end are reported to the owner.
 */
using Ralmevik.Shared;
using IPCServiceLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace BraroRex.ViewModels
{
    public class NetworksViewModel : ObservableObject, IDataErrorInfo
    {
        /// <summary>
        /// It must implement INotifyEdit, IRunningTasks and INotifyServiceResult. Each use casts
        /// with "as" and calls straight through, so a missing interface throws a
        /// NullReferenceException.
        /// </summary>
        private object Owner;

        private bool _TrustNonWiFiNetworks = false;
        private bool _TrustPasswordProtected = false;
        private bool _TrustCellularNetworks = false;
        private ObservableCollection<string> _TrustedSSIDs;
        private bool _AutoConnectOnUntrusted = false;
        private bool _OverCloak = false;
        private bool _EnableLeakProtection = false;

        private bool _IsAddingSSIDMode = false;
        private string _NewSSID;

        private static Serilog.ILogger Log = Serilog.Log.ForContext<NetworksViewModel>();
        /// <summary>
        /// This is true only inside Reset, so the setters the mapper calls there do not send
        /// anything to the service.
        /// </summary>
        private bool Resetting = false;

        public NetworksViewModel(object Owner)
        {
            this.Owner = Owner;
        }

        [PropertyMapping("TrustNonWiFiNetworks")]
        public bool TrustNonWiFiNetworks
        {
            get { return _TrustNonWiFiNetworks; }
            // Each setter stores the value, raises the change and then sends the whole preference
            // set, so one toggle resends every mapped value. There is no equality check, so
            // assigning the same value still sends.
            set
            {
                _TrustNonWiFiNetworks = value;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        [PropertyMapping("TrustPasswordProtectedWiFi")]
        public bool TrustPasswordProtected
        {
            get { return _TrustPasswordProtected; }
            set
            {
                _TrustPasswordProtected = value;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        [PropertyMapping("TrustCellularNetworks")]
        public bool TrustCellularNetworks
        {
            get { return _TrustCellularNetworks; }
            set
            {
                _TrustCellularNetworks = value;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        [PropertyMapping("TrustedSSIDs")]
        [TypeConverter(typeof(ListConverter<string>))]
        public ObservableCollection<string> TrustedSSIDs
        {
            get { return _TrustedSSIDs; }
            // The handler is taken off the old collection before being added to the new one, so
            // edits to a replaced list stop triggering sends. A null value throws on the += line.
            set
            {
                if (_TrustedSSIDs != null)
                    _TrustedSSIDs.CollectionChanged -= TrustedSSIDs_CollectionChanged;

                _TrustedSSIDs = value;
                _TrustedSSIDs.CollectionChanged += TrustedSSIDs_CollectionChanged;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        [PropertyMapping("AutoConnectOnUntrusted")]
        public bool AutoConnectOnUntrusted
        {
            get { return _AutoConnectOnUntrusted; }
            set
            {
                _AutoConnectOnUntrusted = value;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        [PropertyMapping("OverCloak")]
        public bool OverCloak
        {
            get { return _OverCloak; }
            set
            {
                _OverCloak = value;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        [PropertyMapping("EnableLeakProtection")]
        public bool EnableLeakProtection
        {
            get { return _EnableLeakProtection; }
            set
            {
                _EnableLeakProtection = value;
                OnPropertyChanged();
                UpdateServicePreferences();
            }
        }

        public bool IsAddingSSIDMode
        {
            get { return _IsAddingSSIDMode; }
            // There is no change check, so setting false twice reports EndEditOrReset twice.
            set
            {
                _IsAddingSSIDMode = value;
                OnPropertyChanged();
                (Owner as INotifyEdit).NotifyEdit(_IsAddingSSIDMode ? NotifyEditEventType.StartEdit : NotifyEditEventType.EndEditOrReset);
            }
        }

        /// <summary>
        /// With default settings, Required rejects null, empty and whitespace-only strings, so "
        /// " can never reach the trim in AddNewSSIDCommand.
        /// </summary>
        [Required]
        public string NewSSID
        {
            get { return _NewSSID; }
            set
            {
                _NewSSID = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// ColumnName must name a public property of this class, or GetProperty returns null and
        /// GetValue throws. The result is empty when the property is valid, otherwise it is the
        /// first validation message.
        /// </summary>
        public string this[string ColumnName]
        {

            get
            {
                List<ValidationResult> Results = new List<ValidationResult>();
                ValidationContext ValidationContext = new ValidationContext(this) { MemberName = ColumnName };
                if (Validator.TryValidateProperty(GetType().GetProperty(ColumnName).GetValue(this), ValidationContext, Results))
                    return string.Empty;
                else
                    return Results.First().ErrorMessage;
            }
        }

        /// <summary>
        /// Only per-property errors are reported; this object-level error is always empty.
        /// </summary>
        public string Error
        {
            get { return string.Empty; }
        }

        private void TrustedSSIDs_CollectionChanged(System.Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only the first added or removed item is logged. Replace, Move and Reset actions are
            // not logged but still send the preferences below.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                Log.Information("Adding new SSID: {SSID}", e.NewItems.Cast<string>().First());
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                Log.Information("Removing SSID: {SSID}", e.OldItems.Cast<string>().First());

            UpdateServicePreferences();
        }

        public void Reset(object Source)
        {
            Log.Information("Setting Network Preferences UI state");

            // TrustedSSIDs may be reassigned here; its setter re-hooks the handler but sends
            // nothing while Resetting is set.
            Resetting = true;
            ObjectPropertyMapper.MapValues(Source, this);
            Resetting = false;
        }

        private void UpdateServicePreferences()
        {
            if (!Resetting)
            {
                Log.Information("Updating Network Preferences");

                try
                {
                    // The snapshot is taken before the worker starts, so later edits do not change
                    // what this worker sends. Each edit starts its own worker, so several can be
                    // running at once.
                    Preferences Settings = ObjectPropertyMapper.ConvertFrom<Preferences>(this);

                    // Call service asynchronously
                    BackgroundWorker Worker = new BackgroundWorker();
                    (Owner as IRunningTasks).Add(Worker);
                    Worker.DoWork += (Sender, DoWorkEventArgs) =>
                    {
                        Log.Information("Sending Network Preferences to service");
                        // If App.Current or IPCService is null, the result is Unavailable, which
                        // is reported like any other non-success code.
                        DoWorkEventArgs.Result = App.Current?.IPCService?.UpdatePreferences(Settings) ?? ServiceResult.Unavailable;
                    };
                    Worker.RunWorkerCompleted += (Sender, RunWorkerCompletedEventArgs) =>
                    {
                        // Error is checked first because reading Result after DoWork throws would
                        // rethrow that exception.
                        if (RunWorkerCompletedEventArgs.Error == null)
                        {
                            var Code = (ServiceResult)RunWorkerCompletedEventArgs.Result;
                            if (Code != ServiceResult.Success)
                                Log.Warning("Updating networkNetwork Preferences failed with result: {ServiceResult}", Code);
                            else
                                Log.Information("Successfully updated Network Preferences");

                            (Owner as INotifyServiceResult).NotifyServiceResult(Code);
                        }
                        else
                        {
                            Log.Error(RunWorkerCompletedEventArgs.Error, "Exception while updating Network Preferences (in BackgroundWorker)");
                            (Owner as INotifyServiceResult).NotifyServiceResult(ServiceResult.Failure);
                        }

                        (Owner as IRunningTasks).Remove(Worker);
                    };
                    Worker.RunWorkerAsync();
                }
                catch (Exception Ex)
                {
                    // This catch only sees failures in the conversion and the worker setup.
                    // Exceptions inside DoWork arrive through RunWorkerCompletedEventArgs.Error.
                    Log.Error(Ex, "Exception while updating Network Preferences");
                    (Owner as INotifyServiceResult).NotifyServiceResult(ServiceResult.Failure);
                }
            }
        }

        public ICommand AddSSIDCommand
        {
            get
            {
                // Each get builds a new command. The suggestion is the SSID of the first untrusted
                // Wi-Fi connection. When there is none, the SSID is null, Contains(null) is false
                // and NewSSID becomes null, so Required fails and AddNewSSIDCommand stays
                // disabled.
                return new DelegateCommand(() =>
                {
                    // Pre-selected suggestion
                    string SSID = ViewModelLocator.ServiceModel.NetworkConnections
                        .Where((Network) => Network.ConnectionType == NetworkConnection.EConnectionType.WiFi && Network.TrustLevel == NetworkConnection.ETrustLevel.Untrusted)
                        .Select((Network) => Network.SSID).FirstOrDefault();

                    // If the suggestion is already trusted, NewSSID keeps whatever it held before.
                    if (!TrustedSSIDs.Contains(SSID))
                        NewSSID = SSID;

                    IsAddingSSIDMode = true;
                }, null);
            }
        }

        public ICommand RemoveSSIDCommand
        {
            get
            {
                return new DelegateRelayCommand<string>((string SelectedItem) =>
                {
                    // Removing an SSID that is not in the list changes nothing, raises no event
                    // and sends nothing.
                    TrustedSSIDs.Remove(SelectedItem);
                }, null);
            }
        }

        public ICommand AddNewSSIDCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Runs only while NewSSID passes its Required check; trimming means "Home " and
                    // "Home" count as the same entry.
                    string Trimmed = NewSSID.Trim();
                    // Default string equality is case-sensitive, so "Home" and "home" are stored
                    // as two entries. The Add raises CollectionChanged, which sends the update.
                    if (!TrustedSSIDs.Contains(Trimmed))
                        TrustedSSIDs.Add(Trimmed);

                    // Clearing the text makes the Required check fail, which disables this command
                    // until new text is entered.
                    NewSSID = string.Empty;

                    IsAddingSSIDMode = false;
                }, () => string.IsNullOrEmpty(this[nameof(NewSSID)]));
            }
        }

        public ICommand CancelAddNewSSIDCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // NewSSID keeps the typed text. The next AddSSIDCommand may replace it with a
                    // suggestion or leave it as it is.
                    IsAddingSSIDMode = false;
                }, null);
            }
        }
    }
}
