/*
 * Keeps the local CloakDevice record in step with the server through CloakAPIServiceClient. The
 * PropertyChanged handler turns changes to the machine name, OS version or client version into
 * DeviceUpdateFlags, but only while the device is registered. SyncTask then either sends the
 * flagged fields or, when nothing is flagged, fetches the server's device status. RegisterDevice
 * holds SettingsManager's SyncLock while it posts the credentials and stores the device,
 * preferences and account that come back. An authorization failure on a sync call, and every
 * UnregisterDevice call, ends in UnregisterHelper.
 */
using Ralmevik.Shared;
using RalmevikAPIDataTypes;
using ValriVia;
using IPCServiceLibrary;
using PropertyProviders;
using BeltaLio.Properties;
using Serilog;
using System;
using System.Linq;
using System.Management;
using System.Threading;

namespace BeltaLio
{
    public class CloakDeviceProvider : PropertyProvider<CloakDevice>
    {
        private static ILogger Log = Serilog.Log.ForContext<CloakDeviceProvider>();

        public override CloakDevice Properties { get; } = new CloakDevice(
                            new AppSettingPropertyPersistenceProvider(Settings.Default));

        public CloakDeviceProvider(ISyncHost Host) : base(Host)
        {
            // The property initializer has already built Properties when this body runs, so the
            // handler can attach here.
            Properties.PropertyChanged += PropertyChanged;
        }

        public override void SyncTask()
        {
            CloakDeviceProvider.Log.Information("Syncing device");

            // Refreshing first lets a changed machine name, OS version or client version set its
            // flag during this pass, so the change is sent now rather than on the next sync.
            RefreshEnvironmentData();

            // One pass either sends or fetches, never both; a successful send clears the flags, so
            // the following sync fetches. The NewClient bit becomes the client-version argument:
            // flags OSVersion|NewClient send os_version and pass true.
            if (this.Properties.DeviceUpdateFlags != CloakDevice.EUpdateFlags.None)
            {
                SendDeviceUpdates(this.Properties.DeviceUpdateFlags.HasFlag(CloakDevice.EUpdateFlags.NewClient));
            } else
            {
                GetDeviceUpdates();
            }

        }

        public override void Reset()
        {
            Properties.Reset();
        }

        /// <summary>
        /// Static because the preferences provider calls it too; the host is reset before the
        /// Unregistered event is raised.
        /// </summary>
        public static void UnregisterHelper(ISyncHost Host)
        {
            CloakDeviceProvider.Log.Information("Transitioning to unregistered device state");
            Host.Reset();
            CloakIPCService.Instance.RaiseServiceEvent(IPCServiceLibrary.ServiceEvent.Unregistered);
        }

        /// <summary>
        /// Falls back step by step: the CSName of the first Win32_OperatingSystem WMI object, then
        /// Environment.MachineName if non-empty, then the first processor's ProcessorId, then the
        /// literal "Unknown". First() throws on an empty result, which also lands in the catch.
        /// </summary>
        private string GetComputerName()
        {
            try
            {
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
                using (ManagementObjectCollection Results = Searcher.Get())
                using (ManagementObject mo = Results.Cast<ManagementObject>().First())
                {
                    return (string)mo["CSName"];
                }
            }
            catch
            {
                if (!string.IsNullOrEmpty(Environment.MachineName))
                {
                    return Environment.MachineName;
                }

                try
                {
                    using (ManagementObject mo = new ManagementObjectSearcher("Select * FROM WIN32_Processor").Get().Cast<ManagementObject>().First())
                    {
                        return (string)mo["ProcessorId"];
                    }
                }
                catch
                {
                    return "Unknown";
                }
            }
        }

        private void RefreshEnvironmentData()
        {
            Properties.DeviceName = GetComputerName();
            Properties.OSVersion = Environment.OSVersion.Version.ToString();
            Properties.RegisteredClientVersion = ApplicationSettings.AppVersion;
        }

        private void PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes made while unregistered set no flags. Flags are ORed together, so several
            // changes before a sync build up until a successful send clears them. Other property
            // names are ignored.
            if (this.Properties.IsRegistered)
            {
                switch (e.PropertyName)
                {
                    case "DeviceName":
                        Properties.DeviceUpdateFlags |= CloakDevice.EUpdateFlags.DeviceName;
                        break;
                    case "OSVersion":
                        Properties.DeviceUpdateFlags |= CloakDevice.EUpdateFlags.OSVersion;
                        break;
                    case "RegisteredClientVersion":
                        Properties.DeviceUpdateFlags |= CloakDevice.EUpdateFlags.NewClient;
                        break;
                }
            }
        }

        /// <summary>
        /// Only flagged fields are filled in, so the request carries the name or OS version only
        /// when it changed; an update flagged only NewClient sends neither and relies on
        /// UpdateClientVersion.
        /// </summary>
        private void SendDeviceUpdates(bool UpdateClientVersion)
        {
            CloakDeviceProvider.Log.Information("Sending device updates");

            BaseDevice Params = new BaseDevice();

            if (this.Properties.DeviceUpdateFlags.HasFlag(CloakDevice.EUpdateFlags.DeviceName))
            {
                Params.name = Properties.DeviceName;
            }

            if (this.Properties.DeviceUpdateFlags.HasFlag(CloakDevice.EUpdateFlags.OSVersion))
            {
                Params.os_version = Properties.OSVersion;
            }

            // .Result blocks the sync thread until the call finishes; Match passes either the
            // error or the returned Device to the lambda typed for it.
            CloakAPIServiceClient.UpdateDevice(Params, Properties.DeviceID, Properties.AuthToken, UpdateClientVersion).Result
                .Match((WebServiceError WebServiceError) =>
                {
                    // Only an HTTP authorization failure unregisters the device; any other error
                    // leaves the flags set, so the same fields are sent again on the next sync.
                    if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsAuthorizationFailure)
                    {
                        CloakDeviceProvider.Log.Warning("Device detected as unauthorized");
                        CloakDeviceProvider.UnregisterHelper(Host);
                    }
                    else
                    {
                        CloakDeviceProvider.Log.Warning("Failed to update device registration - will try again later");
                    }
                },
                (Device Result) =>
                {
                    // Only a successful response clears the flags; the server's copy of the device
                    // is then applied as a remote update.
                    Properties.DeviceUpdateFlags = CloakDevice.EUpdateFlags.None;
                    UpdatePropertiesFrom(Result, UpdateSource.Remote);
                });
        }

        private void GetDeviceUpdates()
        {
            CloakDeviceProvider.Log.Information("Getting device updates");

            CloakAPIServiceClient.GetDeviceStatus(Properties.DeviceID, Properties.AuthToken).Result
                .Match((WebServiceError WebServiceError) =>
                {
                    if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsAuthorizationFailure)
                    {
                        CloakDeviceProvider.Log.Warning("Device detected as unauthorized");
                        CloakDeviceProvider.UnregisterHelper(Host);
                    }
                    else
                    {
                        CloakDeviceProvider.Log.Warning("Failed to get device status - will try again later");
                    }
                },
                (Device Result) =>
                {
                    UpdatePropertiesFrom(Result, UpdateSource.Remote);
                });
        }

        /// <summary>
        /// Holds SettingsManager's SyncLock for the whole call, including the blocking API request,
        /// so registration cannot overlap other work that takes the same lock.
        /// </summary>
        public ServiceResult RegisterDevice(string Email, string Password)
        {
            CloakDeviceProvider.Log.Information("Registering device");

            try
            {
                CloakDeviceProvider.Log.Debug("Acquiring SyncLock");
                // If the previous owner abandoned the mutex, WaitOne throws
                // AbandonedMutexException but this thread still owns it, so the release in the
                // finally block stays balanced on that path too.
                SettingsManager.Instance.SyncLock.WaitOne();
                CloakDeviceProvider.Log.Debug("Acquired SyncLock");

                RefreshEnvironmentData();

                var Params = GetPropertiesAs<DeviceToRegister>();

                Params.email = Email;
                Params.password = Password;

                return CloakAPIServiceClient.RegisterDevice(Params).Result
                    .Match((WebServiceError WebServiceError) =>
                    {
                        CloakDeviceProvider.Log.Error("Device registration failed: {WebServiceError}", WebServiceError);

                        // Field errors from the API are judged by their first entry only: a key of
                        // Email, Username or Password means bad credentials (LoginFailure), and
                        // any other key is a plain Failure. A transient HTTP error maps to
                        // Unavailable.
                        if (WebServiceError is WebServiceCloakErrors)
                        {
                            switch (((WebServiceCloakErrors)WebServiceError).Errors.GetFirstError().Key)
                            {
                                case KeyedErrorCollection.EKey.Email:
                                case KeyedErrorCollection.EKey.Username:
                                case KeyedErrorCollection.EKey.Password:
                                    return ServiceResult.LoginFailure;
                                default:
                                    return ServiceResult.Failure;
                            }

                        }
                        else if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsTransient)
                        {
                            return ServiceResult.Unavailable;
                        }
                        else
                        {
                            return ServiceResult.Failure;
                        }
                    },
                    (RegistrationResponse Result) =>
                    {                        
                        // A disabled account returns before anything is stored, so the device
                        // stays unregistered.
                        if (Result.account.is_disabled)
                        {
                            return ServiceResult.AccountDisabled;
                        }

                        UpdatePropertiesFrom(Result, UpdateSource.Remote);
                        Host.UpdatePropertyGroup<CloakPreferences>(Result.prefs);
                        Host.UpdatePropertyGroup<CloakAccount>(Result.account);
                        // Set only after the returned device, preferences and account are stored;
                        // PropertyChanged flags changes only once this is true.
                        Properties.IsRegistered = true;                        
                        CloakIPCService.Instance.RaiseServiceEvent(IPCServiceLibrary.ServiceEvent.Registered);
                        return ServiceResult.Success;
                    });
            }
            catch (AbandonedMutexException e)
            {
                CloakDeviceProvider.Log.Error(e, "SyncLock was abandoned - cannot register device");
                return ServiceResult.Unavailable;
            }
            finally
            {
                CloakDeviceProvider.Log.Debug("Releasing SyncLock");
                SettingsManager.Instance.SyncLock.ReleaseMutex();
            }

        }

        public bool UnregisterDevice()
        {
            CloakDeviceProvider.Log.Information("Unregistering device");

            // Local state is reset whether or not the server accepts the request; the return value
            // reports only the server's answer.
            return CloakAPIServiceClient.UnregisterDevice(Properties.DeviceID, Properties.AuthToken).Result
                .Match((WebServiceError WebServiceError) =>
                {
                    CloakDeviceProvider.Log.Warning("Device unregistration failed: {WebServiceError}", WebServiceError);
                    CloakDeviceProvider.UnregisterHelper(Host);
                    return false;
                },
                (UnregisterResponse Result) =>
                {
                    CloakDeviceProvider.UnregisterHelper(Host);
                    return true;
                });
        }
    }
}
