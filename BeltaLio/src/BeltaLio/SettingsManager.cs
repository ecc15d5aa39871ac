using PropertyProviders;
using Serilog;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BeltaLio
{
    /// <summary>
    /// Hosts the device, preference and account providers. While the device is registered, a
    /// background thread syncs them with the server every SyncPeriod and whenever Sync is called,
    /// holding SyncLock for the whole pass.
    /// </summary>
    public sealed class SettingsManager : ISyncHost
    {
        /// <summary>
        /// Settings manager states.
        /// </summary>
        public enum EState : int
        {
            Uninitialized = 0,
            Ok = 1,
            Error = 2,
        }

        private static ILogger Log = Serilog.Log.ForContext<SettingsManager>();

        /// <summary>
        /// Singleton settings manager instance.
        /// </summary>
        public static SettingsManager Instance { get; } = new SettingsManager();

        public EState State { get; private set; } = EState.Uninitialized;

        public CloakDeviceProvider CloakDeviceProvider { get; }
        public CloakPreferencesProvider CloakPreferencesProvider { get; }
        public CloakAccountProvider CloakAccountProvider { get; }

        /// <summary>
        /// Machine-wide named lock shared with the clients. Whoever holds it keeps the sync passes
        /// out; it exists once Init has run.
        /// </summary>
        public Mutex SyncLock { get; private set; }

        /// <summary>
        /// True when any thread or process holds SyncLock. Trying it without waiting takes it when
        /// it is free, so it is handed back at once.
        /// </summary>
        public bool IsSyncLockHeld
        {
            get
            {
                try
                {
                    if (!SyncLock.WaitOne(0))
                    {
                        return true;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The lock was taken over from a holder that ended without releasing it
                }
                SyncLock.ReleaseMutex();
                return false;
            }
        }

        /// <summary>
        /// Time in seconds to wait between sync passes.
        /// </summary>
        private const int SyncPeriod = 60;

        private Thread SyncThread;

        /// <summary>
        /// Signals the sync thread to run a pass now.
        /// </summary>
        private AutoResetEvent SyncRequested = new AutoResetEvent(false);

        /// <summary>
        /// Signals the sync thread to terminate.
        /// </summary>
        private ManualResetEvent SyncTerminate = new ManualResetEvent(false);

        private SettingsManager()
        {
            CloakDeviceProvider = new CloakDeviceProvider(this);
            CloakPreferencesProvider = new CloakPreferencesProvider(this);
            CloakAccountProvider = new CloakAccountProvider(this);
        }

        /// <summary>
        /// Opens (or creates) SyncLock and starts the sync thread.
        /// </summary>
        public void Init()
        {
            try
            {
                // The service runs as LocalSystem and the clients as users, so everyone may wait on
                // and release the lock.
                MutexSecurity MutexSecurity = new MutexSecurity();
                MutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
                SyncLock = new Mutex(false, ApplicationSettings.SyncLockName, out bool CreatedNew, MutexSecurity);

                SyncThread = new Thread(SyncThreadProc);
                SyncThread.IsBackground = true;
                SyncThread.Start();

                State = EState.Ok;
            }
            catch (Exception Ex)
            {
                Log.Error(Ex, "Unable to initialize settings manager");
                State = EState.Error;
            }
        }

        public void Stop()
        {
            SyncTerminate.Set();
            SyncThread?.Join();
        }

        /// <summary>
        /// Asks the sync thread for a pass; it runs once SyncLock is free.
        /// </summary>
        public void Sync()
        {
            SyncRequested.Set();
        }

        public void Reset()
        {
            CloakDeviceProvider.Reset();
            CloakPreferencesProvider.Reset();
            CloakAccountProvider.Reset();
        }

        /// <summary>
        /// Applies server data to the provider whose group is P.
        /// </summary>
        public void UpdatePropertyGroup<P>(object TransferObject) where P : PropertyGroup
        {
            if (typeof(P) == typeof(CloakDevice))
            {
                CloakDeviceProvider.UpdatePropertiesFrom(TransferObject, PropertyProvider<CloakDevice>.UpdateSource.Remote);
            }
            else if (typeof(P) == typeof(CloakPreferences))
            {
                CloakPreferencesProvider.UpdatePropertiesFrom(TransferObject, PropertyProvider<CloakPreferences>.UpdateSource.Remote);
            }
            else if (typeof(P) == typeof(CloakAccount))
            {
                CloakAccountProvider.UpdatePropertiesFrom(TransferObject, PropertyProvider<CloakAccount>.UpdateSource.Remote);
            }
        }

        private void SyncThreadProc()
        {
            WaitHandle[] Handles = { SyncTerminate, SyncRequested };

            // Index 0 is the terminate signal; a request or the period running out starts a pass
            while (WaitHandle.WaitAny(Handles, SyncPeriod * 1000) != 0)
            {
                if (CloakDeviceProvider.Properties.IsRegistered)
                {
                    SyncProviders();
                }
            }
        }

        private void SyncProviders()
        {
            try
            {
                SyncLock.WaitOne();
            }
            catch (AbandonedMutexException e)
            {
                Log.Warning(e, "SyncLock was abandoned - syncing");
            }

            try
            {
                foreach (ISyncProvider Provider in new ISyncProvider[] { CloakDeviceProvider, CloakPreferencesProvider, CloakAccountProvider })
                {
                    // A provider that finds the device unauthorized unregisters it, which ends the pass
                    if (CloakDeviceProvider.Properties.IsRegistered)
                    {
                        Provider.SyncTask();
                    }
                }
            }
            catch (Exception Ex)
            {
                // The next pass tries again
                Log.Error(Ex, "Sync pass failed");
            }
            finally
            {
                SyncLock.ReleaseMutex();
            }
        }
    }
}
