/*
 * Keeps the account state in step with the remote service and applies account changes the user
 * requests. Properties is a CloakAccount backed by the application's default settings. SyncTask
 * fetches the account status for the current device and merges it in with UpdatePropertiesFrom.
 * UpdateAccount sends only the changed fields and maps the service's errors to IPC results. Both
 * paths take the device ID and auth token from the device provider held by SettingsManager and
 * wait synchronously on the web calls; an authorization failure from either one unregisters the
 * device through CloakDeviceProvider.UnregisterHelper.
 */
using System;
using System.Net.Mail;
using PropertyProviders;

namespace BeltaLio
{
    public class CloakAccountProvider : PropertyProvider<CloakAccount>
    {
        public override CloakAccount Properties { get; } = new CloakAccount(new AppSettingPropertyPersistenceProvider(BeltaLio.Properties.Settings.Default));

        /// <summary>
        /// One logger is shared by all instances and tagged with this class as its source context.
        /// </summary>
        static private Serilog.ILogger Log = Serilog.Log.ForContext<CloakAccountProvider>();

        public CloakAccountProvider(ISyncHost Host) : base(Host) { }

        public override void SyncTask()
        {
            Log.Information("Syncing account");
            GetAccountUpdates();
        }

        public override void Reset()
        {
            Properties.Reset();
        }

        void GetAccountUpdates()
        {
            Log.Information("Getting account updates");
            var DeviceProvider = SettingsManager.Instance.CloakDeviceProvider;
            // Blocks on .Result until the status call finishes; Match takes one handler for a
            // web-service error and one for a successful result.
            ValriVia.CloakAPIServiceClient.GetAccountStatus(DeviceProvider.Properties.DeviceID, DeviceProvider.Properties.AuthToken).Result.Match(
                WebServiceError =>
                {
                    // Only an HTTP error flagged as an authorization failure unregisters the
                    // device; any other error is just logged and leaves the stored account
                    // unchanged.
                    if (WebServiceError is ValriVia.WebServiceHttpError && ((ValriVia.WebServiceHttpError)WebServiceError).IsAuthorizationFailure)
                    {
                        Log.Warning("Device detected as unauthorized");
                        CloakDeviceProvider.UnregisterHelper(Host);
                    }
                    else
                    {
                        Log.Warning("Failed to get account status - will try again later");
                    }
                },
                Result =>
                {
                    // Captured before the merge so the disable handling below fires only on a
                    // change from enabled to disabled; a later sync that still reports disabled
                    // does nothing more.
                    var WasDisabled = Properties.IsDisabled;
                    UpdatePropertiesFrom(Result, UpdateSource.Remote);
                    if (Properties.IsDisabled && WasDisabled != Properties.IsDisabled)
                    {
                        Log.Warning("Account is disabled. Notifying clients and logging out.");
                        // Clients are notified before the device is unregistered.
                        CloakIPCService.Instance.RaiseServiceEvent(IPCServiceLibrary.ServiceEvent.AccountDisabled);
                        SettingsManager.Instance.CloakDeviceProvider.UnregisterDevice();
                    }
                }
            );
        }

        /// <summary>
        /// Service-side failures come back as a ServiceResult, but bad input throws
        /// ArgumentException before any request is sent.
        /// </summary>
        public IPCServiceLibrary.ServiceResult UpdateAccount(IPCServiceLibrary.UpdatedAccountSettings AccountSettings)
        {
            Log.Information("Updating account settings");

            var AccountUpdates = new RalmevikAPIDataTypes.AccountUpdate();
            
            // Email is sent only when it is non-blank and differs from the stored value, so
            // resubmitting the current address does not count as a change.
            if (!String.IsNullOrWhiteSpace(AccountSettings.Email) && AccountSettings.Email != Properties.Email)
            {
                // do a quick syntax email address check
                if (!IsValidEmail(AccountSettings.Email))
                {
                    Log.Error("Call to UpdateAccount has an malformed email address");
                    throw new ArgumentException("Call to UpdateAccount has an malformed email address");
                }
                AccountUpdates.email = AccountSettings.Email;
            }
            
            // The opt-in flag is sent only when it differs from the stored one.
            if (AccountSettings.EmailOptIn != Properties.EmailOptIn)
            {
                AccountUpdates.email_opt_in = AccountSettings.EmailOptIn;
            }
            
            if (!String.IsNullOrWhiteSpace(AccountSettings.Password))
            {
                AccountUpdates.password = AccountSettings.Password;
            }

            // If password or email has been provided, verify we have a current password
            if (!String.IsNullOrWhiteSpace(AccountUpdates.email) || !String.IsNullOrWhiteSpace(AccountUpdates.password))
            {
                // Example: toggling only the opt-in leaves email and password unset, so this block
                // is skipped and no current password is needed.
                AccountUpdates.current_password = AccountSettings.CurrentPassword;
                if (String.IsNullOrWhiteSpace(AccountUpdates.current_password))
                {
                    Log.Error("Call to UpdateAccount to change email/password is missing current password");
                    throw new ArgumentException("Call to UpdateAccount to change email/password is missing current password");
                }
            }

            // Uses the same device credentials as the sync path and blocks until the service
            // answers.
            var Result = ValriVia.CloakAPIServiceClient.UpdateAccount(AccountUpdates, SettingsManager.Instance.CloakDeviceProvider.Properties.DeviceID, SettingsManager.Instance.CloakDeviceProvider.Properties.AuthToken).Result;

            return Result.Match<IPCServiceLibrary.ServiceResult>(
                WebServiceError =>
                {
                    Log.Error("Account update failed: {WebServiceError}", WebServiceError);
                    // Service-reported field errors are checked first, and only the first keyed
                    // error decides the result, even when several fields failed.
                    if (WebServiceError is ValriVia.WebServiceCloakErrors)
                    {
                        var FirstError = ((ValriVia.WebServiceCloakErrors)WebServiceError).Errors.GetFirstError();
                        switch (FirstError.Key)
                        {
                            case RalmevikAPIDataTypes.KeyedErrorCollection.EKey.CurrentPassord:
                                return IPCServiceLibrary.ServiceResult.PasswordInvalid;
                            case RalmevikAPIDataTypes.KeyedErrorCollection.EKey.Password:
                                return IPCServiceLibrary.ServiceResult.NewPasswordInvalid;
                            case RalmevikAPIDataTypes.KeyedErrorCollection.EKey.Email:
                                // An email error with code Exists is reported as EmailInUse; any
                                // other email error code is reported as EmailInvalid.
                                if (FirstError.KeyError.Code == RalmevikAPIDataTypes.KeyError.ECode.Exists)
                                {
                                    return IPCServiceLibrary.ServiceResult.EmailInUse;
                                }
                                return IPCServiceLibrary.ServiceResult.EmailInvalid;
                            default:
                                return IPCServiceLibrary.ServiceResult.Failure;
                        }
                    } else if (WebServiceError is ValriVia.WebServiceHttpError && ((ValriVia.WebServiceHttpError)(WebServiceError)).IsTransient)
                    {
                        // Transient HTTP errors are tested before authorization failures, so an
                        // error flagged as both yields Unavailable without unregistering.
                        return IPCServiceLibrary.ServiceResult.Unavailable;
                    } else if (WebServiceError is ValriVia.WebServiceHttpError && ((ValriVia.WebServiceHttpError)(WebServiceError)).IsAuthorizationFailure)
                    {
                        Log.Warning("Device detected as unauthorized");
                        // Unregisters the same way the sync path does and tells the caller the
                        // device is no longer registered.
                        CloakDeviceProvider.UnregisterHelper(Host);
                        return IPCServiceLibrary.ServiceResult.Unregistered;
                    }
                    else
                    {
                        return IPCServiceLibrary.ServiceResult.Failure;
                    }
                },
                Result =>
                {
                    // Only a successful update merges the response into Properties; on any error
                    // the local values stay as they were.
                    UpdatePropertiesFrom(Result, UpdateSource.Remote);
                    return IPCServiceLibrary.ServiceResult.Success;
                }
            );
        }

        /// <summary>
        /// Returns true only when MailAddress parses the string and the bare address equals the
        /// whole input.
        /// </summary>
        private bool IsValidEmail(string Email)
        {
            try
            {
                var Addr = new MailAddress(Email);
                return Addr.Address == Email;
            }
            catch
            {
                // Any parse failure, such as a FormatException for a string without an @ or an
                // ArgumentException for an empty one, counts as invalid.
                return false;
            }
        }
    }
}
