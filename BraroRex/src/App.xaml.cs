using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using BraroRex.Properties;
using BraroRex.Utils;
using BraroRex.ViewModels;
using BraroRex.Views;
using Hardcodet.Wpf.TaskbarNotification;
using IPCServiceLibrary;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Serilog;
using Serilog.Events;
using WinSparkleDotNet;
using Settings = BraroRex.Properties.Settings;

namespace BraroRex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Trick to detect design mode
        /// </summary>
        public static bool IsInDesignMode => DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue as bool? ?? true;

        /// <summary>
        /// Helper to get the reference to the app
        /// </summary>
        public new static App Current => (App)Application.Current;

        /// <summary>
        /// Array of possible external events
        /// </summary>
        enum ExternalEvents
        {
            /// <summary>
            /// These values must match the positions of the handles in the WaitAny array in the
            /// watcher thread, because the returned index is cast to this enum.
            /// </summary>
            Activate = 0,
            Terminate
        }

        /// <summary>
        /// Version number of the app
        /// </summary>
        public static string AppVersion { get; } =
            FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;

        /// <summary>
        /// Logger
        /// </summary>
        static ILogger Log;

        /// <summary>
        /// Tray icon
        /// </summary>
        TaskbarIcon NotifyIcon;

        /// <summary>
        /// IPC server handle
        /// </summary>
        public CloakIPCService IPCService { get; private set; } = new CloakIPCService();

        /// <summary>
        /// Character used to split arguments into a string when passed to the UI via shared memory
        /// </summary>
        readonly string ArgumentsSplitCharacter = "|";

        /// <summary>
        /// Option to show the settings window
        /// </summary>
        readonly string ShowSettingsOption = "/settings";

        /// <summary>
        /// Mutex that lets us know if this application is already running
        /// </summary>
        Mutex SingleInstanceMutex;

        /// <summary>
        /// Event watcher that indicates that this instance should activate
        /// </summary>
        EventWaitHandle ActivateEventHandle;

        /// <summary>
        /// Event watcher that indicates that this instance should shut itself down
        /// </summary>
        EventWaitHandle TerminateEventHandle;

        /// <summary>
        /// Mutex controlling access to the shared arguments passing memory (one writer at a time)
        /// </summary>
        Mutex ArgumentsLock;

        /// <summary>
        /// How long to wait (in seconds) for the arguments mutex to be signaled
        /// </summary>
        const int ArgumentsLockWaitTime = 1;

        /// <summary>
        /// Shared memory used to pass arguments from command-line launchers to UI
        /// </summary>
        MemoryMappedFile SharedArgumentsData;

        /// <summary>
        /// Maximum size of argument data that can be passed through shared memory
        /// </summary>
        const int ArgumentsDataMaxLength = 1024;

        /// <summary>
        /// Timer for periodically checking if WinSparkle is in the kill-its-self state and Shutdown() has not been
        /// called, and fix this problem
        /// </summary>
        DispatcherTimer UpdateTimer = new DispatcherTimer();

        public App()
        {
            // Override localization language, if specified in user settings; a failure is logged
            // once the logger exists
            Exception LocalizationError = null;
            if (!string.IsNullOrEmpty(Settings.Default.LocalizationOverride))
            {
                try
                {
                    CultureInfo ci = new CultureInfo(Settings.Default.LocalizationOverride);
                    CultureInfo.DefaultThreadCurrentCulture = ci;
                    CultureInfo.DefaultThreadCurrentUICulture = ci;
                    XmlLanguage lang = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
                    // WPF elements default to the en-US language whatever the thread culture is.
                    // Overriding the metadata makes bindings format with the chosen culture, and
                    // OverrideMetadata may run only once per type, so it lives in the constructor.
                    FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(lang));
                    FrameworkContentElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.Documents.TextElement), new FrameworkPropertyMetadata(lang));
                }
                catch (Exception e)
                {
                    LocalizationError = e;
                }
            }

            // Parse logging level from config
            LogEventLevel MinimumLoggingLevel;
            if (!Enum.TryParse(ConfigurationManager.AppSettings["MinimumLoggingLevel"], out MinimumLoggingLevel))
            {
                MinimumLoggingLevel = LogEventLevel.Debug;
            }

            // Initialize logger
            string ProgramDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The {Date} token is filled in once, at startup, so a long-running process keeps
            // writing to the file named for its start day. Files roll at 2097152 bytes (2 × 1024 ×
            // 1024), and at most 10 are kept.
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(new Serilog.Core.LoggingLevelSwitch(MinimumLoggingLevel))
                .WriteTo.File(Path.Combine(ProgramDataFolder, BraroRex.Properties.Resources.LogPath.Replace("{Date}", DateTime.Now.ToString("yyyyMMdd"))),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] [{SourceContext}] {Message}{NewLine}{Exception}",
                    fileSizeLimitBytes: 2097152,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 10)
                .CreateLogger();
            // ForContext<App> fills {SourceContext} in the output template with this class's full
            // name.
            Log = Serilog.Log.ForContext<App>();
            if (LocalizationError != null)
            {
                Log.Warning(LocalizationError, "Localization override failure. An invalid culture was probably specified.");
            }

            // Log application version at startup to help with debugging/logfile analysis
            Log.Information("Initialize UI version: {VersionInfo}", AppVersion);

            // Add handlers to the application context
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Add event handler on connection-related parameters
            ViewModelLocator.ServiceModel.PropertyChanged += ServiceModel_PropertyChanged;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Logged only. e.Handled is not set, so WPF's default handling of the exception still
            // applies.
            Log.Error(e.Exception, "Unhandled exception");
        }

        /// <summary>
        /// ShowBalloonMessage marshals to the UI thread, so this handler works whichever thread
        /// raises the event. An expiry notice is shown only while logged in.
        /// </summary>
        private void ServiceModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsAccountDisabled" && ViewModelLocator.ServiceModel.IsAccountDisabled)
            {
                Log.Warning("Showing Account Disabled UI notification");
                ShowBalloonMessage(BraroRex.Properties.Resources.AccountDisabledAndLoggedOutMessage, BalloonIcon.Warning);
            }
            else if (e.PropertyName == "IsAccountExpired" && ViewModelLocator.ServiceModel.IsAccountExpired && ViewModelLocator.ServiceModel.IsLoggedIn)
            {
                Log.Warning("Showing Account Expired UI notification");
                ShowBalloonMessage(BraroRex.Properties.Resources.AccountExpiredMessage, BalloonIcon.Warning);
            }
            else if (e.PropertyName == "IsVPNUnreachable" && ViewModelLocator.ServiceModel.IsVPNUnreachable)
            {
                Log.Warning("Showing VPN unreachable UI notification");
                // If no target matches the selected ID, the message is formatted with an empty
                // name.
                string TargetName = "";
                string SelectedNetworkTargetID = ViewModelLocator.ServiceModel.SelectedNetworkTargetID;
                if (ViewModelLocator.ServiceModel.CloakNetworks != null)
                {
                    foreach (CloakNetwork Network in ViewModelLocator.ServiceModel.CloakNetworks)
                    {
                        foreach (CloakNetworkTarget Target in Network.Targets)
                        {
                            if (Target.ID.Equals(SelectedNetworkTargetID))
                            {
                                TargetName = Target.Name;
                                break;
                            }
                        }
                    }
                }
                string Message = string.Format(BraroRex.Properties.Resources.VPNUnreachableMessage, TargetName);
                ShowBalloonMessage(Message, BalloonIcon.Warning);
            }
            else if (e.PropertyName == "IsServiceConnected")
            {
                if (!ViewModelLocator.ServiceModel.IsServiceConnected)
                {
                    Log.Warning("Showing Service disconnected UI notification");
                    ShowBalloonMessage(BraroRex.Properties.Resources.ServiceDisconnectionMessage, BalloonIcon.Warning);
                }
                else
                {
                    // A reconnection while logged out shows the getting-started notice instead.
                    if (!ViewModelLocator.ServiceModel.IsLoggedIn)
                    {
                        ShowBalloonMessage(BraroRex.Properties.Resources.GettingStartedMessage, BalloonIcon.Info);
                    }
                }
            }
            else if (e.PropertyName == "IsServiceFaulted" && ViewModelLocator.ServiceModel.IsServiceFaulted)
            {
                Log.Error("Showing Service Faulted UI notification");
                ShowBalloonMessage(BraroRex.Properties.Resources.ServiceFaultedMessage, BalloonIcon.Error);
            }
        }

        /// <summary>
        /// Extension method to make sure the action is run on the UI thread
        /// </summary>
        /// <param name="Action"></param>
        public void RunUIAction(System.Action Action)
        {
            // BeginInvoke queues the action and returns without waiting. When App.Current is null,
            // as during shutdown, the action is dropped.
            App.Current?.Dispatcher.BeginInvoke(Action);
        }

        /// <summary>
        /// Start the external event watcher. If there is already another instance running, the existing
        /// instance is activated and this instance should exit
        /// </summary>
        private bool StartProcessingExternalEvents()
        {
            Log.Information("Creating external event objects");

            // See if this process is already running
            SingleInstanceMutex = new Mutex(true, BraroRex.Properties.Resources.UIExistsName, out bool CreatedNew);

            // Create events to signal this instance should do something
            ActivateEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, BraroRex.Properties.Resources.UIActivateName);
            // Both events are auto-reset and named, so a Set from another process wakes the
            // watcher once and the event clears itself.
            TerminateEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, BraroRex.Properties.Resources.UITerminateName);

            // Create the shared memory block and a lock to restrict access to it to one writer at a time
            ArgumentsLock = new Mutex(false, BraroRex.Properties.Resources.UIArgumentsLockName);

            // If we're the first instance, start the external event watcher thread. Otherwise, return false
            // to let the caller know we're not the first instance, so it should tell us to activate and shut down
            if (CreatedNew)
            {
                // Create background thread
                Log.Information("Creating external event watcher thread");
                // This thread blocks in WaitAny forever. It does no UI work itself and posts every
                // action to the dispatcher through RunUIAction.
                Thread ExternalEventThread = new Thread(new ThreadStart(() =>
                {
                    // Keep the handles in this order, Activate then Terminate. WaitAny returns the
                    // index of the signaled handle, and that index is cast straight to
                    // ExternalEvents.
                    WaitHandle[] EventHandles = new WaitHandle[] { ActivateEventHandle, TerminateEventHandle };

                    // Create shared memory object
                    try
                    {
                        // Only the first instance creates the shared block. If creation fails,
                        // SharedArgumentsData stays null and every activation shows the popup
                        // without reading arguments.
                        SharedArgumentsData = MemoryMappedFile.CreateNew(BraroRex.Properties.Resources.UIArgumentsDataName,
                            ArgumentsDataMaxLength, MemoryMappedFileAccess.ReadWrite);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error opening argument passing shared object - cannot pass arguments");
                    }

                    while (true)
                    {
                        // Wait for signals from other instances
                        ExternalEvents Event = (ExternalEvents)WaitHandle.WaitAny(EventHandles);
                        switch (Event)
                        {
                            case ExternalEvents.Activate:
                                Log.Information("Received UI activation signal from another instance");

                                // Read the arguments passed (if any) to see if we need to switch tabs
                                string[] Arguments = null;
                                if (SharedArgumentsData != null)
                                {
                                    Log.Debug("Checking for passed arguments");
                                    bool LockAcquired = false;
                                    try
                                    {
                                        // The lock wait is ArgumentsLockWaitTime * 1000 = 1000 ms.
                                        // On timeout the arguments are skipped, but the instance
                                        // is still activated.
                                        using (MemoryMappedViewAccessor Accessor = SharedArgumentsData.CreateViewAccessor())
                                        {
                                            // Acquire mutex protecting the shared data
                                            LockAcquired = ArgumentsLock.WaitOne(ArgumentsLockWaitTime * 1000);
                                            if (LockAcquired)
                                            {
                                                // The first 4 bytes are an integer indicating the length of additional data
                                                int Length = Math.Min(Accessor.ReadInt32(0), ArgumentsDataMaxLength);
                                                // The first four bytes hold the payload length,
                                                // clamped to ArgumentsDataMaxLength. Zero means
                                                // nothing is pending, because the length is reset to
                                                // zero after each read and a new block starts
                                                // zeroed.
                                                Log.Debug("Arguments data length: {Length}", Length);
                                                if (Length > 0)
                                                {
                                                    // After that is the data. Decode it using ASCII since when it is passed from other
                                                    // processes it will only have ASCII characters in it. Split it into an arguments list
                                                    byte[] Data = new byte[Length];
                                                    // The payload starts at offset 4, right after the
                                                    // length prefix. The length is then reset so the
                                                    // same arguments are not replayed on the next
                                                    // activation.
                                                    Accessor.ReadArray(4, Data, 0, Length);

                                                    // We only support one instance running, so reset the length to indicate no additional
                                                    // data is in this shared memory
                                                    Accessor.Write(0, 0);

                                                    string ArgumentsString = Encoding.ASCII.GetString(Data);
                                                    // RemoveEmptyEntries drops empty pieces, so
                                                    // "/settings||x" becomes ["/settings", "x"].
                                                    Arguments = ArgumentsString.Split(new string[] { ArgumentsSplitCharacter }, StringSplitOptions.RemoveEmptyEntries);
                                                    Log.Debug("Retrieved arguments: {Arguments}", Arguments);
                                                }
                                            }
                                            else
                                            {
                                                Log.Warning("Cannot acquire arguments lock - cannot read arguments");
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error(e, "Error reading passed arguments - ignoring");
                                    }
                                    finally
                                    {
                                        // Release only when WaitOne succeeded. Mutexes are owned
                                        // by a thread, and releasing one this thread does not own
                                        // throws.
                                        if (LockAcquired)
                                        {
                                            ArgumentsLock.ReleaseMutex();
                                        }
                                    }
                                }

                                // Activate this instance
                                RunUIAction(() =>
                                {
                                    // Only the first argument is checked, compared in lower case.
                                    // "/SETTINGS" opens settings, and anything else, or no
                                    // arguments, shows the popup.
                                    if (Arguments != null && Arguments.Length > 0 && Arguments[0].ToLower() == ShowSettingsOption)
                                    {
                                        ShowSettings();
                                    }
                                    else
                                    {
                                        ShowPopup();
                                    }
                                });
                                break;

                            case ExternalEvents.Terminate:
                                Log.Information("Received external signal to stop UI");

                                RunUIAction(() =>
                                {
                                    // Shutdown has to run on the UI thread, so it is posted there
                                    // rather than called from the watcher thread.
                                    App.Current.Shutdown();
                                });
                                break;
                        }
                    }
                }))
                {
                    // Background, so the endless loop does not keep the process alive after
                    // Shutdown.
                    IsBackground = true
                };
                ExternalEventThread.Start();
            }

            // True when this process created SingleInstanceMutex and is therefore the running
            // instance.
            return CreatedNew;
        }

        /// <summary>
        /// A second instance writes its arguments, signals activation and shuts down without
        /// creating the tray icon, IPC service or WinSparkle.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            Log.Information("UI app start up");

            // Run everything now, or if an existing instance is detected, signal to that one to show itself and
            // then exit this one
            if (!StartProcessingExternalEvents())
            {
                Log.Information("Existing instance detected. Signaling to activating the existing UI instance");

                // Pass arguments, if present
                if (e.Args.Length > 0)
                {
                    Log.Debug("Passing arguments: {Arguments}", e.Args);
                    bool LockAcquired = false;
                    try
                    {
                        // OpenExisting throws when the running instance could not create the
                        // block. The exception is logged and the activate signal is still sent.
                        using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting(BraroRex.Properties.Resources.UIArgumentsDataName, MemoryMappedFileRights.ReadWrite))
                        {
                            using (MemoryMappedViewAccessor Accessor = mmf.CreateViewAccessor())
                            {
                                // Acquire mutex protecting the shared data
                                LockAcquired = ArgumentsLock.WaitOne(ArgumentsLockWaitTime * 1000);
                                // Same 1000 ms lock wait as the reader. On timeout the arguments
                                // are dropped, and activation still follows.
                                if (LockAcquired)
                                {
                                    Log.Debug("Writing arguments to shared data buffer");
                                    // Arguments are joined with "|" and split on it again by the
                                    // reader. An argument that itself contains "|" therefore
                                    // arrives as two.
                                    string ArgumentsString = string.Join(ArgumentsSplitCharacter, e.Args);
                                    // Encoding.ASCII replaces any non-ASCII character with '?', so
                                    // such characters do not survive the trip.
                                    byte[] Data = Encoding.ASCII.GetBytes(ArgumentsString);
                                    // Argument strings of 1024 bytes or more are not written at
                                    // all. The running instance then finds a zero length and shows
                                    // the popup instead of honoring the arguments.
                                    if (Data.Length < ArgumentsDataMaxLength)
                                    {
                                        // Write the length followed by the actual data
                                        Accessor.Write(0, Data.Length);
                                        Accessor.WriteArray(4, Data, 0, Data.Length);
                                    }
                                }
                                else
                                {
                                    Log.Warning("Cannot acquire arguments lock - cannot write arguments");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error opening argument passing shared object - cannot pass arguments");
                    }
                    finally
                    {
                        if (LockAcquired)
                        {
                            ArgumentsLock.ReleaseMutex();
                        }
                    }
                }

                // The activate signal is raised only after the finally block has released the
                // lock. The running instance can then take the lock at once when it wakes and find
                // the arguments already written.
                ActivateEventHandle.Set();
                App.Current.Shutdown();
            }
            else
            {
                base.OnStartup(e);

                // Start AppCenter as early as possible
                try
                {
                    // Any AppCenter setup failure is swallowed so the tray still starts.
                    ConfigureAppcenter();
                }
                catch
                {
                    // Ignore errors - app will just run w/o AppCenter functionality
                }

                // Create tray icon
                Log.Information("Creating TaskbarNotifyIcon");
                // ShowBalloonMessage and ShowPopup both dereference NotifyIcon, so they need this
                // assignment to have run.
                NotifyIcon = (TaskbarIcon)FindResource("NotifyIcon");

                // Start IPC Service
                IPCService.Start();

                InitializeSparkle();
            }
        }

        /// <summary>
        /// Always run AppCenter on startup
        /// </summary>
        void ConfigureAppcenter()
        {
            // The country code comes from the current Windows region, a two-letter code such as
            // "US".
            AppCenter.SetCountryCode(RegionInfo.CurrentRegion.TwoLetterISORegionName);
            // Confirming with AlwaysSend and returning true sends every crash report without
            // prompting the user.
            Crashes.ShouldAwaitUserConfirmation = () =>
            {
                // Crashes as always submitted automatically because asking for which logs to submit
                // does not really fit this app
                Crashes.NotifyUserConfirmation(UserConfirmation.AlwaysSend);
                return true;
            };
            Crashes.ShouldProcessErrorReport = delegate (ErrorReport report)
            {
                return true;
            };
            AppCenter.Start("YOUR_APPCENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));
        }

        /// <summary>
        /// The timer is stopped before WinSparkle cleanup, so no tick calls into WinSparkle
        /// afterwards. The icon's DataContext is disposed before the icon itself.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("UI app exit");

            IPCService.Stop();
            UpdateTimer.Stop();
            WinSparkle.Current?.Cleanup();
            ViewModelLocator.ServiceModel?.Dispose();

            (NotifyIcon?.DataContext as IDisposable)?.Dispose();
            NotifyIcon?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// There is only ever one Settings window. An existing one is activated, and a new one
        /// becomes MainWindow. This must run on the UI thread, because it enumerates Windows.
        /// </summary>
        public void ShowSettings()
        {
            foreach (Window window in App.Current.Windows)
            {
                if (window is Views.Settings)
                {
                    Log.Information("Activating existing Settings UI");
                    window.Activate();
                    return;
                }
            }

            Log.Information("Creating new Settings UI");
            App.Current.MainWindow = new Views.Settings();
            App.Current.MainWindow.Show();
        }

        /// <summary>
        /// Display balloon in notification area
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="Icon"></param>
        public void ShowBalloonMessage(string Message, BalloonIcon Icon)
        {
            // Make sure access is on the UI thread
            if (!Current.Dispatcher.CheckAccess())
            {
                // Off the UI thread the balloon is queued, so it may appear after this call
                // returns.
                RunUIAction(() =>
                {
                    ShowBalloonMessageInternal(Message, Icon);
                });
            }
            else
            {
                ShowBalloonMessageInternal(Message, Icon);
            }
        }
        private void ShowBalloonMessageInternal(string Message, BalloonIcon Icon)
        {
            NotifyIcon.ShowBalloonTip("Encrypt.me", Message, Icon);
        }


        /// <summary>
        /// Display popup window
        /// </summary>
        public void ShowPopup()
        {
            // The DPI factor scales the popup size: at 1.5, a PopupWidth of 300 becomes 450
            // pixels.
            double DPIFactor = DPIHelper.GetDpiFactor();

            // Get the popup width and height, scaled by the DPI factor
            int PopupWidth = (int)((double)Application.Current.FindResource("PopupWidth") * DPIFactor);
            // The (double) casts require these resources to be defined as doubles. An integer
            // resource throws InvalidCastException.
            int PopupHeight = (int)((double)Application.Current.FindResource("PopupHeight") * DPIFactor);

            // Position the popup directly above the Notify icon
            Point pos = WindowPosition.GetWindowPosition(NotifyIcon, PopupWidth, PopupHeight, DPIFactor);

            // Get method to show the popup and run it on the UI thread
            MethodInfo ShowTrayPopup = NotifyIcon.GetType().GetMethod("ShowTrayPopup", BindingFlags.NonPublic | BindingFlags.Instance);
            // ShowTrayPopup is a non-public member of TaskbarIcon and is found by reflection, so
            // GetMethod returns null if no such method exists. The position is divided back down:
            // (900, 600) at 1.5 becomes (600, 400).
            RunUIAction(() =>
            {
                // Scale down the point based on the DPI factor, because the method will scale it back up again
                Hardcodet.Wpf.TaskbarNotification.Interop.Point pt = new Hardcodet.Wpf.TaskbarNotification.Interop.Point
                {
                    X = (int)(pos.X / DPIFactor),
                    Y = (int)(pos.Y / DPIFactor)
                };
                ShowTrayPopup.Invoke(NotifyIcon, new object[] { pt });
            });
        }

        /// <summary>
        /// Create the WinSparkle interface
        /// </summary>
        public void InitializeSparkle()
        {
            // Load the right version of the unmanaged DLL
            try
            {
                Log.Information("Initializing WinSparkle");
                // The x64 or x86 copy is chosen by process bitness and loaded from that subfolder
                // before WinSparkle.Current is first used.
                Utilities.LoadUnmanagedLibrary(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), Environment.Is64BitProcess ? "x64" : "x86", "WinSparkle.dll"));

                WinSparkle Sparkle = WinSparkle.Current;
                if (Sparkle != null)
                {
                    // Configure the URL to the appcast, depending on whether we're using the stable or beta updater
                    SetSparkleAppcastUrl(Sparkle);

                    // Configure WinSparkle to check for updates according to user settings and to never raise UI
                    // unless there is an update
                    SetSparkleUpdateSettings(
                        Settings.Default.CheckForUpdates,
                        TimeSpan.FromMinutes(Settings.Default.UpdateCheckIntervalInMinutes));
                    // The appcast URL and check settings are applied before Init.
                    Sparkle.Init();

                    // The tick handler is attached once, here. SetUpdateSettings only changes the
                    // interval and starts or stops the timer.
                    UpdateTimer.Tick += UpdateTimer_Tick;

                    // Check if the last update time was too long ago - if so, check for updates now
                    TimeSpan CheckTime = Sparkle.LastCheckTime + TimeSpan.FromMinutes(Settings.Default.UpdateCheckIntervalInMinutes) - DateTime.Now;
                    if (CheckTime.TotalMilliseconds > int.MaxValue)
                    {
                        // DispatcherTimer rejects intervals longer than int.MaxValue milliseconds
                        // (about 24.8 days), so the remaining time is capped there.
                        CheckTime = TimeSpan.FromMilliseconds(int.MaxValue);
                    }
                    // If the last check plus the interval already lies in the past, the first tick
                    // comes after 300 s (5 minutes).
                    UpdateTimer.Interval = CheckTime.Ticks > 0 ? CheckTime : TimeSpan.FromSeconds(300);
                    // The timer is configured either way, but runs only while automatic checks are
                    // on, so SetUpdateSettings can start it later.
                    if (Settings.Default.CheckForUpdates)
                    {
                        UpdateTimer.Start();
                    }
                }
                else
                {
                    // Thrown only to reach the catch below. The app keeps running without update
                    // checks.
                    throw new Exception("Failed to load WinSparkle");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error initializing WinSparkle - cannot check for updates");
            }
        }

        /// <summary>
        /// Applies the appcast URL matching UseSparkleBetaURL to the current WinSparkle instance,
        /// if there is one.
        /// </summary>
        public void SetSparkleURL()
        {
            SetSparkleAppcastUrl(WinSparkle.Current);
        }
        private void SetSparkleAppcastUrl(WinSparkle Sparkle)
        {
            if (Sparkle != null)
            {
                Sparkle.SetAppcastUrl(Settings.Default.UseSparkleBetaURL ? BraroRex.Properties.Resources.SparkleBetaURL : BraroRex.Properties.Resources.SparkleURL);
            }
        }

        /// <summary>
        /// If CloakTray has been running too long, WinSparkle can get into a "kill itself" state where cleanup crashes
        /// and may hang shutdown of the program. This watches to see if WinSparkle has passed the "last update check
        /// time" indicated by the settings plus some margin and if so, will de-init and then re-init WinSparkle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            if (Settings.Default.CheckForUpdates)
            {
                CheckForUpdates(false);

                // Restore the correct interval in case it was set too big due to an overflow problem
                if (UpdateTimer.Interval != TimeSpan.FromMinutes(Settings.Default.UpdateCheckIntervalInMinutes))
                {
                    // After the first tick the interval returns to the configured value, so the
                    // shortened catch-up interval from startup applies only once.
                    UpdateTimer.Interval = TimeSpan.FromMinutes(Settings.Default.UpdateCheckIntervalInMinutes);
                }
            }
        }

        /// <summary>
        /// Set the update polling interval for WinSparkle
        /// </summary>
        /// <param name="CheckForUpdates"></param>
        /// <param name="Interval"></param>
        private void SetSparkleUpdateSettings(bool CheckForUpdates, TimeSpan Interval)
        {
            WinSparkle Sparkle = WinSparkle.Current;
            if (Sparkle != null)
            {
                Log.Debug("Updating WinSparkles settings to : {Check}, {Interval}", CheckForUpdates, Interval);
                Sparkle.AutomaticCheckForUpdates = CheckForUpdates;
                Sparkle.UpdateCheckInterval = Interval;
            }
        }

        /// <summary>
        /// Trigger WinSparkle to check for updates
        /// </summary>
        /// <param name="ForceCheck"></param>
        public void CheckForUpdates(bool ForceCheck)
        {
            // A forced check uses WinSparkle's UI. The timer path uses the silent check.
            if (ForceCheck)
            {
                WinSparkle.Current?.CheckUpdateWithUI();
            }
            else
            {
                WinSparkle.Current?.CheckUpdateWithoutUI();
            }
        }

        /// <summary>
        /// Called from ViewModel when the user changes any auto-update settings. Saves all update-related
        /// settings and re-configures WinSparkle to use them
        /// </summary>
        /// <param name="CheckForUpdates"></param>
        /// <param name="IntervalInMinutes"></param>
        public void SetUpdateSettings(bool CheckForUpdates, int IntervalInMinutes)
        {
            // Update WinSparkle settings only if something changed
            if (CheckForUpdates != Settings.Default.CheckForUpdates ||
                IntervalInMinutes != Settings.Default.UpdateCheckIntervalInMinutes)
            {
                // Unchanged values skip everything, including Save and the timer restart, so
                // calling with the current values does not reset the countdown.
                Log.Information("Updating auto update settings to: {CheckForUpdates}, {Interval}", CheckForUpdates, IntervalInMinutes);

                // Save current user settings
                Settings.Default.CheckForUpdates = CheckForUpdates;
                Settings.Default.UpdateCheckIntervalInMinutes = IntervalInMinutes;
                Settings.Default.Save();

                SetSparkleUpdateSettings(
                    Settings.Default.CheckForUpdates,
                    TimeSpan.FromMinutes(Settings.Default.UpdateCheckIntervalInMinutes));

                // The timer restarts with the new interval, or stays stopped when checks are
                // turned off.
                UpdateTimer.Stop();
                UpdateTimer.Interval = TimeSpan.FromMinutes(Settings.Default.UpdateCheckIntervalInMinutes);
                if (Settings.Default.CheckForUpdates)
                {
                    UpdateTimer.Start();
                }
            }
        }
    }
}
