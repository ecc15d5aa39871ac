/*
 * Keeps one IKEv2 VPN phone book entry in step with the configured server name, dials and hangs it
 * up through DotRas, and reports progress through a single StateChanged event. The constructor
 * subscribes a RasConnectionWatcher and builds the dialer, and ConfigureVPN loads or creates the
 * entry, records its id, points the dialer at it and adjusts a machine registry value. Connect
 * marks the connection as wanted and dials. Dial results arrive in Dialer_DialCompleted, which
 * either hands success to the same path the watcher's Connected event uses or repairs the entry
 * for certain error codes and retries with a growing delay. A dropped connection that is still
 * wanted is redialed, and while connected a background thread pings the server every minute.
 * ConnectionState, InternalConnectionState, RetryCount, Cancel and _hangingUp are shared between
 * caller threads, delayed event continuations, thread-pool tasks and the monitor thread.
 */
using BeltaLio.Properties;
using DotRas;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaLio
{
    public sealed class RASManager
    {
        #region Public Enumerations

        /// <summary>
        /// Public state carried by StateChanged. Unreachable is set when retries run out or when
        /// dialing from the busy-dialer task faults.
        /// </summary>
        public enum EConnectionState
        {
            Disconnected,
            Dialing,
            Connected,
            Redialing,
            Unreachable
        }

        /// <summary>
        /// Intent rather than observed state. RemainConnected makes a dropped connection or a
        /// failed dial lead to a redial. Disconnected means the user asked to disconnect or the
        /// retries gave up.
        /// </summary>
        private enum EInternalConnectionState
        {
            Disconnected,
            RemainConnected
        }

        /// <summary>
        /// Outcome of setup. Error is set when ConfigureVPN fails, when a server name change fails,
        /// or when the monitor thread dies. It also limits how long StopConnectionMonitor waits.
        /// </summary>
        public enum EState
        {
            Uninitialized,
            Ok,
            Error
        }

        #endregion

        #region Private Fields

        static readonly Serilog.ILogger Log = Serilog.Log.ForContext<RASManager>();

        /// <summary>
        /// Stored as the entry's phone number and pinged by the monitor. ConfigureVPN loads it from
        /// an existing entry. The ServerFQDN setter changes it only after the entry itself has been
        /// updated.
        /// </summary>
        private string _ServerFQDN = string.Empty;

        /// <summary>
        /// Serializes starting and stopping the monitor thread. MonitorTerminate wakes the thread's
        /// 60-second wait at once when it is set.
        /// </summary>
        private readonly object MonitorThreadLock = new object();
        private readonly ManualResetEvent MonitorTerminate = new ManualResetEvent(false);
        private EConnectionState _ConnectionState;

        /// <summary>
        /// Replaced by ConfigureRasDialer(true). Its handlers are detached first so that a disposed
        /// dialer raises nothing into this class.
        /// </summary>
        private RasDialer Dialer;
        private readonly RasConnectionWatcher Watcher;
        /// <summary>
        /// Set when a connection for this entry is seen and cleared on disconnect. HangUp acts only
        /// when it is non-null.
        /// </summary>
        private RasConnection Connection;

        private Thread MonitorThread;
        /// <summary>
        /// The monitor waits this long between checks. The ping times out after ServerTimeout, 500
        /// ms, and the wait for its task is capped at 12 times that, 6000 ms.
        /// </summary>
        private const int MonitorPeriod = 60; // in seconds
        private const int ServerTimeout = 500; // in ms

        /// <summary>
        /// Reset by Connect and by a successful dial. Each retry waits RetryDelay times the count:
        /// 500, 1000, 1500 ms and so on.
        /// </summary>
        private int RetryCount;
        private const int RetryDelay = 500; // ms

        #endregion

        private EInternalConnectionState InternalConnectionState = EInternalConnectionState.Disconnected;

        public event EventHandler StateChanged;

        public EState State { get; private set; }

        public Guid EntryID { get; private set; }

        /// <summary>
        /// Every assignment raises StateChanged, even when the value does not change. The event
        /// carries LastConnectionError, so callers set the error before they set the state.
        /// </summary>
        public EConnectionState ConnectionState
        {
            get => _ConnectionState;
            private set
            {
                _ConnectionState = value;
                OnStateChanged(_ConnectionState, LastConnectionError);
            }
        }

        public Exception LastConnectionError { get; private set; }

        #region Constructors

        /// <summary>
        /// The constructor runs on first access. That opens or creates the phone book entry and
        /// touches the registry before any caller has done anything.
        /// </summary>
        public static RASManager Instance { get; } = new RASManager();

        /// <summary>
        /// Handlers are attached before EnableRaisingEvents is turned on, so no watcher event can
        /// be missed. The dialer is created after the watcher.
        /// </summary>
        private RASManager()
        {
            Log.Information("Creating VPN connection monitoring");

            // Configure the RasDialer
            Watcher = new RasConnectionWatcher();
            Watcher.Connected += Watcher_Connected_Wrapper;
            Watcher.Disconnected += Watcher_Disconnected_Wrapper;
            Watcher.EnableRaisingEvents = true;

            ConfigureRasDialer();
        }

        /// <summary>
        /// Configures the RasDialer instance.
        /// Requires Administrative privileges as it creates a system wide phone book entry.
        /// </summary>
        public void ConfigureRasDialer(bool forceRecreate = false)
        {

            // The dialer is rebuilt only when forced and not Connected. A forced call while
            // connected leaves the existing dialer in place and does nothing else.
            if (Dialer != null && ConnectionState != EConnectionState.Connected && forceRecreate)
            {
                Dialer.StateChanged -= Dialer_StateChanged;
                Dialer.DialCompleted -= Dialer_DialCompleted_Wrapper;
                Dialer?.Dispose();
                Dialer = null;
            }

            if (Dialer == null)
            {
                Log.Information("Creating VPN dialer");
                Dialer = new RasDialer();
                Dialer.StateChanged += Dialer_StateChanged;
                Dialer.DialCompleted += Dialer_DialCompleted_Wrapper;

                // Runs only for a newly created dialer, because ConfigureVPN sets the dialer's
                // EntryName and PhoneBookPath.
                ConfigureVPN();
            }
        }

        /// <summary>
        /// Adopts a connection that is already active for this entry, for example one from an
        /// earlier run. Marking it RemainConnected means a later drop is redialed. It relies on
        /// EntryID having been set by ConfigureVPN in the constructor.
        /// </summary>
        public void Init()
        {
            RasConnection CurrentConnection = GetCurrentConnection();
            if (CurrentConnection != null)
            {
                Log.Information("Detected Dortemex VPN as already connected");

                ConnectionState = EConnectionState.Connected;
                InternalConnectionState = EInternalConnectionState.RemainConnected;

                Connection = CurrentConnection;

                StartConnectionMonitor();
            }
        }

        /// <summary>
        /// Both the entry id and the entry name must match. Returns null when no active connection
        /// matches.
        /// </summary>
        private RasConnection GetCurrentConnection()
        {
            return RasConnection.GetActiveConnections().FirstOrDefault(x => x.EntryId == this.EntryID && x.EntryName == Resources.VPNName);
        }

        /// <summary>
        /// Handlers run on whichever thread changed the state. That can be a caller, a delayed
        /// event continuation, or a thread-pool task.
        /// </summary>
        private void OnStateChanged(EConnectionState State, Exception Error)
        {
            StateChanged?.Invoke(this, new StateChangedEventArgs(State, Error));
        }
        #endregion

        #region RasConnectionWatcher events

        /// <summary>
        /// The one-second delay makes the handler run later as a continuation instead of inside the
        /// watcher's callback. This gives the dial-completion path time to act first.
        /// </summary>
        private async void Watcher_Connected_Wrapper(object sender, RasConnectionEventArgs e)
        {
            await Task.Delay(1000);
            Watcher_Connected(sender, e);
        }

        private void Watcher_Connected(object sender, RasConnectionEventArgs e)
        {
            // The Connected guard makes a duplicate notification a no-op. Both the watcher and
            // Dialer_DialCompleted call this method, and the guard means only one monitor thread
            // is started per connection.
            if (this.ConnectionState != EConnectionState.Connected && e.Connection.EntryId == this.EntryID && e.Connection.EntryName == Resources.VPNName)
            {
                Connection = e.Connection;

                ConnectionState = EConnectionState.Connected;
                Log.Information("VPN Connected");
                StartConnectionMonitor();
            }
        }

        private async void Watcher_Disconnected_Wrapper(object sender, RasConnectionEventArgs e)
        {
            await Task.Delay(1000);
            Watcher_Disconnected(sender, e);
        }

        private void Watcher_Disconnected(object sender, RasConnectionEventArgs e)
        {
            // Events for other entries are ignored, and so is a second notice after the state is
            // already Disconnected. Disconnect calls this method directly with the current
            // Connection.
            if (this.ConnectionState != EConnectionState.Disconnected && e.Connection.EntryId == this.EntryID && e.Connection.EntryName == Resources.VPNName)
            {
                ConnectionState = EConnectionState.Disconnected;
                Connection = null;

                Log.Information("VPN Disconnected");
                // The monitor is stopped before any redial, so its pings do not run against a
                // connection that is gone.
                StopConnectionMonitor();

                // connection was dropped but it was expected to remain connected
                if (InternalConnectionState == EInternalConnectionState.RemainConnected)
                {
                    Redial();
                }
            }
        }

        #endregion

        #region RasDialer events

        /// <summary>
        /// Logged only; progress steps do not change ConnectionState.
        /// </summary>
        private void Dialer_StateChanged(object sender, DotRas.StateChangedEventArgs e)
        {
            Log.Debug("Dialer state changed to: {State}", e.State);
        }

        private async void Dialer_DialCompleted_Wrapper(object sender, DialCompletedEventArgs e)
        {
            await Task.Delay(1000);
            await Dialer_DialCompleted(sender, e);
        }

        /// <summary>
        /// The branches are: success, a genuine failure (not cancelled by the dialer or by
        /// Disconnect's Cancel flag), then the two kinds of cancellation, which end in
        /// Disconnected.
        /// </summary>
        private async Task Dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            Log.Debug("Dialer completed with state {State}", e.Connected ? "Connected" : "Not connected");

            if (e.Connected)
            {
                // The live connection is looked up by entry id and name. If none is found yet,
                // nothing changes here and the watcher's Connected event is left to report it.
                Connection = GetCurrentConnection();
                if (Connection != null)
                {
                    Watcher_Connected(this, new RasConnectionEventArgs(Connection));
                    RetryCount = 0;
                }
            }
            else if (!e.Connected && !e.Cancelled && !Cancel)
            {
                Log.Warning("VPN unable to connect - HResult: {HResult}, {Message}", "0x" + e.Error.HResult.ToString("X8"), e.Error.Message);

                if (e.Error is RasDialException Ex)
                {
                    Log.Warning($"VPN connect failure details - ErrorCode: {Ex.ErrorCode}, ExtendedErrorCode: {Ex.ExtendedErrorCode}");
                }

                // Stored before any ConnectionState change below, so the raised event carries this
                // error.
                LastConnectionError = e.Error;

                RasDialException DialEx = e.Error as RasDialException;

                // For error code 809, the PolicyAgent registry value is switched on if it is not
                // already on, and the retry logic below dials again with it in place. If it was
                // already on, the failure is only logged.
                if (DialEx?.ErrorCode == 809)
                {
                    //enable NAT-T for this attempt.
                    if (AssumeUDPEncapsulationContextOnSendRule)
                    {
                        Log.Warning("NAT-T traversal is allowed but UDP traffic can't seem to pass through.");
                    } else
                    {
                        Log.Information("NAT-T traversal for IKEv2 UDP traffic has been enabled.");
                        AssumeUDPEncapsulationContextOnSendRule = true;
                    }
                }
                else if (DialEx?.ErrorCode == 13801)
                {
                    // Need to change the entry
                    ConfigureRasDialer(true);
                }
                else if (DialEx?.ErrorCode == 87)
                {
                    // For error code 87, the entry is removed, with one more attempt after a
                    // second. Then ConfigureVPN recreates it, which gives it a new EntryID. If
                    // both removals fail, the entry is left alone.
                    Log.Warning("RAS is an invalid state. Clearing old entry.");
                    bool isFailed = false;
                    using (RasPhoneBook PhoneBook = GetPhoneBook())
                    {
                        try
                        {
                            PhoneBook.Entries.Remove(Resources.VPNName);
                        }
                        catch
                        {
                            await Task.Delay(1000);
                            try
                            {
                                PhoneBook.Entries.Remove(Resources.VPNName);
                            }
                            catch (Exception ex)
                            {
                                isFailed = true;
                                Log.Warning(ex, "Unable to clear old RAS entry");
                            }
                        }
                    }
                    if (!isFailed)
                    {
                        await Task.Delay(250);
                        ConfigureVPN();
                    }
                }

                // connection attempt failed but it was expected to remain connected
                if (InternalConnectionState == EInternalConnectionState.RemainConnected)
                {
                    // With VPNRetries at 3, failures wait 500, 1000 and 1500 ms before redialing.
                    // The fourth failure gives up and sets Unreachable.
                    if (RetryCount < Properties.Settings.Default.VPNRetries)
                    {
                        RetryCount++;
                        await Task.Delay(RetryDelay * RetryCount).ContinueWith((_) =>
                        {
                            // Checked again after the delay, because Disconnect may have run
                            // meanwhile and set the intent or the state to Disconnected.
                            if (InternalConnectionState == EInternalConnectionState.RemainConnected && ConnectionState != EConnectionState.Disconnected)
                            {
                                Redial();
                            }
                        });
                    }
                    else
                    {
                        // The intent is cleared first, so a later drop event does not start
                        // redialing again.
                        InternalConnectionState = EInternalConnectionState.Disconnected;

                        ConnectionState = EConnectionState.Unreachable;
                    }
                }
                else // connection attempt was expected to fail
                {
                    // A failure when the connection was not wanted just reports Disconnected, with
                    // the error attached.
                    ConnectionState = EConnectionState.Disconnected;
                }
            }
            else if (e.Cancelled)
            {
                ConnectionState = EConnectionState.Disconnected;
            }
            else if (Cancel)
            {
                ConnectionState = EConnectionState.Disconnected;
            }
            else
            {
                RetryCount = 0;
            }
        }

        #endregion

        #region VPN Management

        /// <summary>
        /// Creating an entry needs a VPN device whose name contains "IKEv2". First throws when
        /// there is none, and the outer catch turns that into State Error.
        /// </summary>
        private void ConfigureVPN()
        {
            Log.Information("Configuring VPN");

            string Name = string.Empty;
            string Path = string.Empty;

            try
            {
                // Try to load the entry first
                Log.Debug("Loading VPN configuration");

                RasEntry Entry = null;

                using (RasPhoneBook PhoneBook = GetPhoneBook())
                {
                    Entry = PhoneBook.Entries.FirstOrDefault(x => x.Name == Resources.VPNName);
                    if (Entry == null)
                    {
                        Log.Debug("Not found - creating new VPN configuration");
                        RasDevice device = RasDevice.GetDevices().First(x => x.DeviceType == RasDeviceType.Vpn && x.Name.Contains("IKEv2"));
                        Entry = RasEntry.CreateVpnEntry(Resources.VPNName, "(placeholder)", RasVpnStrategy.IkeV2Only, device);
                        // Left empty until a server name is known. The ServerFQDN setter fills it
                        // in later.
                        Entry.PhoneNumber = string.IsNullOrWhiteSpace(_ServerFQDN) ? string.Empty : _ServerFQDN; // gets set after we register/refresh

                        ConfigureDefaultEntrySettings(Entry);

                        Log.Debug("Saving VPN configuration");
                        PhoneBook.Entries.Add(Entry);
                    }
                    else
                    {
                        // The field is written directly rather than through the setter, so loading
                        // an existing entry never triggers a hang-up and redial.
                        _ServerFQDN = Entry.PhoneNumber; // set but don't send to server
                        ConfigureDefaultEntrySettings(Entry);
                    }

                    Name = Entry.Name;
                    Path = PhoneBook.Path;
                }

                // hold onto id
                EntryID = Entry.Id;

                // Make sure we're alway up to date
                try
                {
                    // A failed update is only logged. Setup goes on and can still end with State
                    // Ok.
                    Entry.Update();
                }
                catch
                {
                    Log.Warning("Could not update VPN entry.");
                }

                // save off the properties
                Dialer.EntryName = Name;
                Dialer.PhoneBookPath = Path;

                // make sure we allow the diffie-hellman 2048 AES256 on this machine
                Log.Debug("Checking NegotiateDH2048_AES256 registry setting");
                try
                {
                    // A missing value or 0 is set to 1. Any other value is left alone and then
                    // fails the check below with NotSupportedException, which is rethrown so the
                    // outer catch sets State Error. Other failures are swallowed, including access
                    // denied or a non-integer value whose cast throws.
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\RasMan\Parameters", true))
                    {
                        var val = key.GetValue("NegotiateDH2048_AES256");
                        if (val == null)
                        {
                            key.SetValue("NegotiateDH2048_AES256", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                        else if ((int)val == 0) // 0 is the only state that fails.
                        {
                            // set it to 1 because this is the allowed setting
                            key.SetValue("NegotiateDH2048_AES256", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        }

                        val = key.GetValue("NegotiateDH2048_AES256");
                        if ((int)val != 1)
                        {
                            throw new NotSupportedException("NegotiateDH2048_AES256 was found to be 0. Dortemex will be unable to make VPN connections.");
                        }
                    }
                }
                catch (NotSupportedException)
                {
                    // just in case it is strange to query.
                    throw;
                }
                catch
                {
                    // can't set (as we're most likely not running as administrator).
                }

                // Reached only when the entry was loaded or created without an exception escaping.
                State = EState.Ok;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error configuring VPN");
                State = EState.Error;
            }
        }

        /// <summary>
        /// Applied to new and existing entries alike. A new entry is saved by Entries.Add, and an
        /// existing one by the Entry.Update call in ConfigureVPN.
        /// </summary>
        private void ConfigureDefaultEntrySettings(RasEntry Entry)
        {
            Entry.NetworkOutageTime = 5; // minutes

            // (Re)configure properties
            Entry.NetworkProtocols.IPv6 = false;
            Entry.Options.ShowDialingProgress = false;
            Entry.Options.RequireEap = false;
            Entry.Options.RequireMachineCertificates = true;
            Entry.Options.SecureClientForMSNet = true;
            Entry.Options.SecureFileAndPrint = true;
            Entry.Options.SecureLocalFiles = true;
            Entry.Options.UseTypicalSettings = false;

            // Make sure we're not redialing forever on our own
            // Take care of it ourselves
            Entry.Options.ReconnectIfDropped = false;
            // Together with ReconnectIfDropped being false, this leaves every reconnect to Redial
            // and the retry counter here.
            Entry.RedialCount = 0;

            // Settings for faster connection and customization
            Entry.IPv4InterfaceMetric = 5;
            Entry.IPv6InterfaceMetric = 5;
            Entry.DisableIKEv2Fragmentation = false;
        }

        /// <summary>
        /// Acts only when the value differs. The field changes only when an entry exists and its
        /// number differed, so with no entry the field keeps its old value and the next identical
        /// set repeats the work. A missing device is restored before saving.
        /// </summary>
        public string ServerFQDN
        {
            get => _ServerFQDN;
            set
            {
                if (_ServerFQDN != value)
                {
                    Log.Information("Updating RASManager ServerFQDN to: {FQDN}", value);
                    try
                    {
                        RasEntry Entry = null;

                        using (RasPhoneBook PhoneBook = GetPhoneBook())
                        {
                            Entry = PhoneBook.Entries.FirstOrDefault(x => x.Name == Resources.VPNName);
                            if (Entry != null && Entry.PhoneNumber != value)
                            {
                                Log.Information("Updating RAS Entry to use Server FQDN: {ServerFQDN}", value);
                                Entry.PhoneNumber = value;
                                if (Entry.Device == null)
                                {
                                    Log.Warning("RAS device missing, restoring");
                                    Entry.Device = RasDevice.GetDevices().First(x => x.DeviceType == RasDeviceType.Vpn && x.Name.Contains("IKEv2"));
                                }
                                Entry.Update();

                                _ServerFQDN = value;
                            }
                        }

                        // A new number reaches an active or in-progress connection only by hanging
                        // up and dialing again. The watcher's disconnect event can also redial on
                        // its own when the intent is RemainConnected.
                        if (ConnectionState == EConnectionState.Connected || ConnectionState == EConnectionState.Dialing || ConnectionState == EConnectionState.Redialing)
                        {
                            HangUp();
                            Dial();
                        }
                    }
                    catch (Exception Ex)
                    {
                        Log.Error(Ex, "Error changing RAS Entry Server FQDN");
                        State = EState.Error;
                    }
                }
            }
        }

        /// <summary>
        /// The phone book lives under the common application data folder. Each caller must dispose
        /// the returned book, and all callers here use a using block.
        /// </summary>
        private static RasPhoneBook GetPhoneBook()
        {
            Log.Debug("Opening RAS Phone Book");
            string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.AppDataPath, Resources.PBKPath);

            Log.Debug("PBK location: {Path}", Path);

            var PhoneBook = new RasPhoneBook();
            PhoneBook.Open(Path);
            return PhoneBook;
        }
        #endregion

        #region Connection Management

        /// <summary>
        /// The event is reset before the thread starts, so a Set left over from an earlier stop
        /// does not end the new thread at once. Each call starts a fresh thread.
        /// </summary>
        private void StartConnectionMonitor()
        {
            lock (MonitorThreadLock)
            {
                MonitorTerminate.Reset();

                MonitorThread = new Thread(MonitorThreadProc);
                MonitorThread.IsBackground = true;
                MonitorThread.Start();
            }
        }

        /// <summary>
        /// Setting the event wakes the thread's wait at once. Join waits up to 5 s when State is
        /// Error and without a limit otherwise.
        /// </summary>
        private void StopConnectionMonitor()
        {
            lock (MonitorThreadLock)
            {
                Thread thread = MonitorThread;
                if (thread != null)
                {
                    MonitorTerminate.Set();

                    thread.Join(this.State == EState.Error ? 5 * 1000 : -1);
                }
            }
        }

        /// <summary>
        /// Each pass waits 60 s or until stopped, and pings only while Connected. The failure count
        /// grows with each consecutive failure, resets on success, and is only logged.
        /// </summary>
        private void MonitorThreadProc()
        {
            int ServerReachableFailureCount = 0;
            try
            {
                while (!MonitorTerminate.WaitOne(MonitorPeriod * 1000, true))
                {
                    if (ConnectionState == EConnectionState.Connected)
                    {
                        // check if internet is connected by pinging the VPN server
                        try
                        {
                            using (Ping ping = new Ping())
                            {
                                Task<PingReply> reply = ping.SendPingAsync(ServerFQDN, ServerTimeout);
                                // Waits at most 6000 ms. Reading Result still blocks if the ping
                                // has not finished, and a faulted ping throws into the catch
                                // below, where it counts as a failure.
                                reply.Wait((ServerTimeout * 12));
                                if (reply.Result.Status != IPStatus.Success)
                                {
                                    ServerReachableFailureCount++;

                                    Log.Warning("Cannot reach VPN server, failure count: {ServerReachableFailureCount}", ServerReachableFailureCount);
                                }
                                else
                                {
                                    ServerReachableFailureCount = 0;
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            ServerReachableFailureCount++;
                            Log.Warning(Ex, "Cannot reach VPN server, failure count: {ServerReachableFailureCount}", ServerReachableFailureCount);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Reached only for exceptions outside the per-ping try, such as one from the wait.
                // The error is logged, State becomes Error, and the rethrow ends the thread.
                Log.Fatal(Ex, "Exception thrown in RASManager MonitorThreadProc. Terminating service.");
                State = EState.Error;
                throw;
            }

            MonitorThread = null;
        }

        /// <summary>
        /// Set while HangUp is waiting, so that Dial does not start until the hang-up has finished.
        /// </summary>
        private bool _hangingUp;
        private void Dial()
        {
            // Waits through up to 15000 one-millisecond sleeps, which is at least about 15 s, for
            // a hang-up to finish. After that it proceeds anyway and clears the flag.
            int i = 0;
            while (_hangingUp && i < 15000)
            {
                Thread.Sleep(1);
                i++;
            }
            _hangingUp = false;
            LastConnectionError = null;
            Log.Debug("Dialing " + ServerFQDN);
            // A busy dialer is waited on from a pool task, so the caller does not block. Calling
            // DialAsync directly here would run into the dial still in progress.
            if (Dialer.IsBusy)
            {
                Task.Run(async () =>
                {
                    using (CancellationTokenSource cts = new CancellationTokenSource(2000))
                    {
                        Log.Debug("Dialer is busy. Waiting.");
                        // The wait ends when the dialer is idle, on a cancel, or through the 2000 ms
                        // token, whose cancelled delay breaks the loop, so DialAsync may still be
                        // called while the dialer reports busy.
                        while (Dialer.IsBusy && !Cancel)
                        {
                            try
                            {
                                await Task.Delay(100, cts.Token);
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }
                    if (!Cancel)
                    {
                        Dialer.DialAsync();
                    }
                }).ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                    {
                        Log.Error(t.Exception, "Unable to reconnect while dialer was busy.");
                        ConnectionState = EConnectionState.Unreachable;
                        throw t.Exception;
                    }
                });
            }
            else
            {
                Dialer.DialAsync();
            }
        }

        /// <summary>
        /// Reports Redialing before dialing. The Cancel flag is left as it is, so a pending cancel
        /// still suppresses the retry logic.
        /// </summary>
        private void Redial()
        {
            Log.Information("Redialing VPN");
            ConnectionState = EConnectionState.Redialing;

            Dial();
        }

        /// <summary>
        /// The flag makes a nested or concurrent call return at once. The calling thread blocks
        /// until the hang-up task finishes. With no Connection, nothing is hung up and the flag is
        /// simply cleared.
        /// </summary>
        private void HangUp()
        {
            if (_hangingUp)
            {
                return;
            }
            _hangingUp = true;
            Log.Debug("Hanging up VPN " + ServerFQDN);
            LastConnectionError = null;
            Connection?.HangUpAsync(250,true).Wait();
            _hangingUp = false;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Reads a DWORD under the PolicyAgent service key and returns true only when it is 2. A
        /// missing key or any read failure gives false. The setter writes 2 or 0 and ignores
        /// failures, for example when not running elevated.
        /// </summary>
        public bool AssumeUDPEncapsulationContextOnSendRule
        {
            get
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PolicyAgent", false))
                    {
                        return (int)key.GetValue("AssumeUDPEncapsulationContextOnSendRule", 0) == 2;
                    }
                } catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\PolicyAgent", true))
                    {
                        key.SetValue("AssumeUDPEncapsulationContextOnSendRule", value ? 2 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch
                {
                    //Ignored.
                }
            }
        }
        /// <summary>
        /// Set by Disconnect while dialing and cleared only by Connect. Dialer_DialCompleted and
        /// the busy-wait loop in Dial check it to stop acting on a cancelled attempt.
        /// </summary>
        bool Cancel { get; set; } = false;

        /// <summary>
        /// Only dials from Disconnected or Unreachable, so repeated calls while dialing or
        /// connected just reset RetryCount.
        /// </summary>
        public void Connect()
        {
            RetryCount = 0;

            if (ConnectionState == EConnectionState.Disconnected || ConnectionState == EConnectionState.Unreachable)
            {
                Log.Information("Connecting to VPN");
                InternalConnectionState = EInternalConnectionState.RemainConnected;
                Cancel = false;
                ConnectionState = EConnectionState.Dialing;
                Dial();
            }
        }

        /// <summary>
        /// Each part runs only for the state it applies to, and the method always ends in
        /// Disconnected. When Connected, the intent is cleared before hanging up, so the resulting
        /// disconnect is not redialed.
        /// </summary>
        public void Disconnect()
        {
            if (ConnectionState == EConnectionState.Connected)
            {
                Log.Information("Disconnecting from VPN");
                InternalConnectionState = EInternalConnectionState.Disconnected;
                HangUp();
            }

            if (ConnectionState == EConnectionState.Dialing || ConnectionState == EConnectionState.Redialing)
            {
                Log.Information("Cancel VPN connection process");
                LastConnectionError = null;
                Cancel = true;
                Dialer?.DialAsyncCancel();
            }
            
            if (Connection != null)
            {
                // Runs the disconnect cleanup at once: state, Connection and monitor. The
                // watcher's own delayed event is then ignored by its guard.
                Watcher_Disconnected(this, new RasConnectionEventArgs(Connection));
            }

            // Raises StateChanged again even if the step above already reported Disconnected.
            ConnectionState = EConnectionState.Disconnected;
        }

        #endregion

        /// <summary>
        /// Immutable snapshot of the state and error at the moment of the change. Only this
        /// assembly can create one.
        /// </summary>
        public class StateChangedEventArgs : EventArgs
        {
            internal StateChangedEventArgs(EConnectionState State, Exception Error)
            {
                this.State = State;
                this.Error = Error;
            }

            public EConnectionState State { get; }

            public Exception Error { get; }
        }
    }
}
