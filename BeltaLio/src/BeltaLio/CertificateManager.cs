using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

using Serilog;
using CERTENROLLLib;

using static BeltaLio.CloakDevice;
using BeltaLio.Properties;
using ValriVia;
using Ralmevik.Certificates;
using Ralmevik.Shared;
using static RalmevikAPIDataTypes.KeyedErrorCollection;

namespace BeltaLio
{
    /// <summary>
    /// Process-wide singleton; Init must run once before the sync thread exists, and Error is a
    /// sticky state that stops the rest of Init.
    /// </summary>
    public sealed class CertificateManager
    {
        const int PrivateKeyLength = 2048;

        /// <summary>
        /// Certificate manager states.
        /// </summary>
        public enum EState : int
        {
            Uninitialized = 0,
            Ok = 1,
            Error = 2,
        }

        /// <summary>
        /// Singleton logging instance.
        /// </summary>
        private static Serilog.ILogger Log = Serilog.Log.ForContext<CertificateManager>();

        /// <summary>
        /// Singleton certificate manager instance.
        /// </summary>
        public static CertificateManager Instance { get; } = new CertificateManager();

        /// <summary>
        /// Current state of certificate manager.
        /// </summary>
        public EState State { get; private set; } = EState.Uninitialized;

        /// <summary>
        /// Common name used in CSR cert request.
        /// </summary>
        private readonly string CSRCommonName = "Cloak CSR";

        /// <summary>
        /// Cloak cerficiate validator instance.
        /// </summary>
        private CertificateHelperEx CertificateHelper = new CertificateHelperEx(new SerilogLogger());

        private System.Threading.Thread SyncThread;

        /// <summary>
        /// Time in seconds to wait between sync operations.
        /// </summary>
        private const int SyncPeriod = 30;

        /// <summary>
        /// Number of times to try to renew certificates.
        /// </summary>
        private const int MaxDeferredNetworkRenewTries = 10;

        /// <summary>
        /// Time in milliseconds to wait for the sync thread on stop when in failure state.
        /// </summary>
        private const int ErrorStopTimeout = 5000;

        /// <summary>
        /// Queue of deferred network certificate requests.
        /// </summary>
        private System.Collections.Generic.Queue<DeferredNetwork> DeferredNetworksToRenew = new System.Collections.Generic.Queue<DeferredNetwork>();

        /// <summary>
        /// Lock controlling thread synchronization.
        /// </summary>
        private object SyncThreadLock = new object();

        /// <summary>
        /// Event handle for signalling certificate sync thread to terminate.
        /// </summary>
        private ManualResetEvent SyncTerminate = new ManualResetEvent(false);

        /// <summary>
        /// Private constructor to prevent additional instances.
        /// </summary>
        private CertificateManager()
        {
        }

        /// <summary>
        /// Initialize the certificate manager.
        /// </summary>
        public void Init()
        {
            // Set to Ok first so each later step can move it to Error and the steps after it are
            // skipped.
            State = EState.Ok;

            // Create new CSR as necessary
            if (String.IsNullOrWhiteSpace(Settings.Default.CSR) || String.IsNullOrWhiteSpace(Settings.Default.Key))
            {
                // Either value missing makes both be created again, because the stored key must
                // match the stored CSR.
                CreateCSRAndPrivateKey();
            }

            // Point helper at cache locations and load cached certificates
            string CacheRootPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.AppDataPath, Resources.CertificateCachePath);
            Log.Debug("Certificate cache location: {Path}", CacheRootPath);
            // Cached certificates must be loaded before CheckCertificates, which compares the
            // helper's known networks with the device's networks.
            CertificateHelper.LoadCachedCertificates(CacheRootPath);

            // Check to see potential new certificates available for download
            if (State != EState.Error)
            {
                CheckCertificates(ForceRenewal: false);
            }

            // Match certificates to currently available networks
            if (State != EState.Error)
            {
                VerifyCertificates();
            }

            // Start background sync thread
            if (State != EState.Error)
            {
                // A background thread, so it never keeps the process alive; Stop is the orderly
                // way to end it.
                SyncThread = new System.Threading.Thread(SyncThreadProc);
                SyncThread.IsBackground = true;
                SyncThread.Start();
            }
        }

        public void Stop()
        {
            // Taking the lock waits for any sync pass in progress to finish before the terminate
            // signal is sent. The join is outside the lock, so a pass that is just starting can
            // take it, finish and see the signal.
            lock (SyncThreadLock)
            {
                // Terminate background thread
                SyncTerminate.Set();
            }
            if (SyncThread != null)
            {
                // If failure state, don't wait too long before exiting
                SyncThread.Join(State == EState.Error ? ErrorStopTimeout : -1);
            }
        }

        /// <summary>
        /// Certificate object syncronization thread.
        /// </summary>
        private void SyncThreadProc()
        {
            try
            {
                while (true)
                {
                    // Sleep until next sync then process any updated certificates
                    if (SyncTerminate.WaitOne(SyncPeriod * 1000))
                    {
                        break;
                    }

                    lock (SyncThreadLock)
                    {
                        // Process any deferred certs (ie previous network request refused for some reason)
                        if (DeferredNetworksToRenew.Count > 0)
                        {
                            Log.Debug("Processing {Count} deferred network certificate requests", DeferredNetworksToRenew.Count);

                            // Only the items queued before this pass are tried; one that defers
                            // again is put back on the queue for the next period, until its tries
                            // reach 10.
                            for (int Pending = DeferredNetworksToRenew.Count; Pending > 0; Pending--)
                            {
                                DeferredNetwork Network = DeferredNetworksToRenew.Dequeue();
                                // False means the retry limit was reached or a hard failure
                                // happened; the rest of the queue waits for the next period.
                                if (!RequestNetworkCertificates(Network))
                                {
                                    // Likely transient error, abandon further processing
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // This is pretty bad - something we didn't expect to the thread to die
                // Need to terminate the service
                Log.Fatal(Ex, "Exception thrown in CertificateManager SyncThreadProc. Terminating service.");
                // Setting Error makes Stop wait only 5000 ms for this thread.
                State = EState.Error;

                // Kill this thread to exit the service
                throw;
            }
        }

        /// <summary>
        /// Check server for new network certificates.
        /// </summary>
        /// <param name="ForceRenewal">ForceCheck for all certificates.</param>
        /// <returns>True if any certificates were renewed, otherwise false.</returns>
        public bool CheckCertificates(bool ForceRenewal)
        {
            Log.Information("Checking network certificates");
            if (ForceRenewal)
            {
                Log.Debug("Forcing renewal of all network certificates");
            }

            bool CertificatesUpdated = false;
            try
            {
                // Runs under the same lock as the sync thread, so the deferred queue is never
                // changed by two threads at once.
                lock (SyncThreadLock)
                {
                    // Get networks from device properties
                    ReadOnlyCollection<Network> Networks = SettingsManager.Instance.CloakDeviceProvider.Properties.Networks;

                    // Reset all deferred check
                    DeferredNetworksToRenew.Clear();

                    // Loop through networks
                    foreach (Network Network in Networks)
                    {
                        Log.Information("Checking certificates for Network: {NetworkID}", Network.NetworkID);

                        // Check that we have latest cert
                        bool NeedsCert = false;
                        if (CertificateHelper.Networks.Contains(Network.NetworkID))
                        {
                            // Only networks the helper already knows are checked for renewal; a
                            // network it does not know always gets certificates.
                            if (Network.Certificate == null || Network.Certificate.NeedsRenewal)
                            {
                                Log.Information("Certificates need renewal for Network: {NetworkID}", Network.NetworkID);
                                NeedsCert = true;
                            }
                        }
                        else
                        {
                            NeedsCert = true;
                        }

                        if (NeedsCert || ForceRenewal)
                        {
                            // Request new certificates for this network
                            if (!RequestNetworkCertificates(Network.NetworkID))
                            {
                                // Serious error, better to handle it here where we stop all processing.
                                State = EState.Error;
                            }
                            // Marked updated even when the request failed or was only deferred.
                            CertificatesUpdated = true;
                        }
                    }

                    // Remove any cached network certificates for networks we no longer have
                    IEnumerable<string> NetworkIds = Networks.Select((Network) => { return Network.NetworkID; });
                    // ToArray takes a copy because uninstalling may change the helper's network
                    // set while the loop runs.
                    foreach (string NetworkId in CertificateHelper.Networks.Except(NetworkIds).ToArray())
                    {
                        Log.Information("Removing stale Network: {NetworkID}", NetworkId);

                        // Uninstall network certificates
                        if (CertificateHelper.UninstallNetworkCertificates(NetworkId))
                        {
                            CertificatesUpdated = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error(Ex, "Failure while to checking network certificates");
                // Any exception, including the one thrown for an unrecognized web error, marks the
                // manager as failed.
                State = EState.Error;
            }

            return CertificatesUpdated;
        }

        /// <summary>
        /// Double check certificate cache and remove any unnecessary certificates.
        /// </summary>
        public void VerifyCertificates()
        {
            Log.Information("Verifying cached certificates");
            // A failed check here puts the manager into Error; QuietlyVerifyCertificates ignores
            // the result.
            if (!CertificateHelper.VerifyCertificates(quietlyVerify: false))
            {
                State = EState.Error;
            }
        }

        /// <summary>
        /// Double check certificate cache and remove any unnecessary certificates. No errors logged.
        /// </summary>
        public void QuietlyVerifyCertificates()
        {
            CertificateHelper.VerifyCertificates(quietlyVerify: true);
        }

        /// <summary>
        /// Request network certificates from server and store in cache.
        /// </summary>
        /// <param name="network">Network retry struct.</param>
        /// <returns>True if CSR requested. False if unexpected error.</returns>
        private bool RequestNetworkCertificates(DeferredNetwork network)
        {
            // Request new certificates for this network
            // Expect this will usually fail if app just started and server isn't available
            if (network.RetryCounter < MaxDeferredNetworkRenewTries)
            {
                // Delay on all but the first try
                if (network.RetryCounter > 0)
                {
                    // One second between deferred retries, so a queue of n items can hold the
                    // lock for about n seconds.
                    Thread.Sleep(1000);
                }
                network.RetryCounter++;
                // The raised count goes with the request, so a deferral again stores the higher
                // number.
                return RequestNetworkCertificates(network.Id, network.RetryCounter);
            }
            Log.Warning("Unable to request network certificates for {0}, tried {1} times.", network.Id, MaxDeferredNetworkRenewTries);
            return false;
        }

        /// <summary>
        /// Request network certificates from server and store in cache.
        /// </summary>
        /// <param name="NetworkId">Network Id.</param>
        /// <param name="RetryCount">Number of tries made so far.</param>
        /// <returns>True if CSR requested. False if unexpected error.</returns>
        private bool RequestNetworkCertificates(string NetworkId, int RetryCount = 0)
        {
            Log.Information("Requesting and installing network certificates: {NetworkId}", NetworkId);

            // Null means a failure that can be retried later; unexpected errors throw instead.
            RalmevikAPIDataTypes.CertificateResponse certResponse = RequestCertificates(NetworkId);

            if (certResponse != null)
            {
                // Process returned X509 cert to partial chain for installation
                List<CachedCertificate> Certificates = CertificateHelper.GetNetworkCertificates(certResponse);
                if (Certificates != null)
                {
                    bool allCertificatesInstalled = true;

                    // Uninstall all certificates first
                    CertificateHelper.UninstallNetworkCertificates(NetworkId);

                    foreach (CachedCertificate cert in Certificates)
                    {
                        // Install cert chain
                        if (!CertificateHelper.InstallCertificate(NetworkId, cert))
                        {
                            Log.Error("Unable to install network certificate: {Network.Id}, {Subject}", NetworkId, cert.Subject);
                            allCertificatesInstalled = false;
                        }
                    }

                    return allCertificatesInstalled;
                }
                else
                {
                    Log.Error("Unable to process newly acquired certificates");
                    return false;
                }
            }
            else
            {
                // Store request for future processing
                Log.Warning("Unable to request network certificates at this time - will try again later");
                // The retry count is kept, so items requeued from the sync thread still move
                // toward the 10 try limit.
                DeferredNetworksToRenew.Enqueue(new DeferredNetwork(NetworkId, RetryCount));

                // Next try will be after next sync
                return true;
            }
        }

        /// <summary>
        /// Create new CSR and private key pair and retrieves PEM strings for server exchange.
        /// </summary>
        private void CreateCSRAndPrivateKey()
        {
            Log.Information("Creating new CSR and Key pair");

            try
            {
                // Create X509 certificate request string and private key
                Settings.Default.CSR = CreateRequest();

                // Persist CSR before potentially breaking
                Log.Debug("Saving CSR");
                // The CSR is saved before the key export, so a failure after this point leaves a
                // CSR with no key; Init then sees the key missing and builds both again.
                Settings.Default.Save();

                // Open CSR certificate store
                // Try to retrieve private key for CSR from store
                Log.Debug("Retrieving new private key certificate from CSR store");
                // CertEnroll puts the pending request, with its private key, into the machine
                // REQUEST store; that is where the key is read from.
                using (X509Store store = new X509Store("REQUEST", StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                    // Matched by subject name containing the common name; if earlier runs left
                    // entries behind, the request just made is the one whose public key the CSR
                    // holds.
                    X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectName, CSRCommonName, false);
                    string CSRHex = BitConverter.ToString(Convert.FromBase64String(Settings.Default.CSR));
                    // Export key from certificate in store
                    X509Certificate2 cert = collection.Cast<X509Certificate2>().FirstOrDefault(Request => CSRHex.Contains(BitConverter.ToString(Request.GetPublicKey())));

                    Log.Debug(String.Format("Found {0} {1} certificates", collection.Count, CSRCommonName));
                    if (cert != null)
                    {
                        Log.Debug("Exporting private key");
                        // PFX export is protected by the password CachedCertificate uses when it
                        // imports the key again.
                        byte[] privKey = cert.Export(X509ContentType.Pfx, "PFX_PASSWORD_PLACEHOLDER");

                        // Persist CSR and private key for future use
                        Log.Debug("Saving private key");
                        Settings.Default.Key = Convert.ToBase64String(privKey);
                        Settings.Default.Save();
                    }
                    else
                    {
                        throw new Exception("Cannot find newly created CSR");
                    }

                    // Remove newly create cert from the CSR store
                    store.RemoveRange(collection);
                }
            }
            catch (Exception Ex)
            {
                Log.Error(Ex, "Error creating CSR");
                // Errors are logged and stored as Error state rather than thrown, so Init skips
                // the later steps.
                State = EState.Error;
            }
        }

        /// <summary>
        /// Create X509 certificate request for CSR exchange with CloakWeb.
        /// </summary>
        /// <returns>Base64 of X509 Certificate Signing Request (Certificate part only).</returns>
        private string CreateRequest()
        {
            Log.Information("Creating CSR request and private key");

            // Initialize CSP provider
            Log.Debug("Initializing CSP");
            CCspInformation cspInfo = new CCspInformationClass();

            // This is the CSP provider that seems to work the best
            cspInfo.InitializeFromName("Microsoft Enhanced Cryptographic Provider v1.0");

            CCspInformations cspInfos = new CCspInformationsClass();
            cspInfos.Add(cspInfo);

            // Create new private key
            Log.Debug("Generating new Private Key");
            IX509PrivateKey privateKey = new CX509PrivateKeyClass();
            privateKey.Length = PrivateKeyLength;
            privateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
            privateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
            // Machine context is needed so the request goes into the LocalMachine REQUEST store
            // searched later.
            privateKey.MachineContext = true;
            privateKey.CspInformations = cspInfos;
            // The key must allow export, or the PFX export in CreateCSRAndPrivateKey fails.
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            privateKey.Create();

            // Create pkcs10 request
            Log.Debug("Creating Pkcs10 request");
            IX509CertificateRequestPkcs10 pkcs10 = new CX509CertificateRequestPkcs10Class();
            pkcs10.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, String.Empty);

            CObjectId sigOid = new CObjectIdClass();

            // Use SHA256 for signing
            sigOid.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                                                ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                                                AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

            pkcs10.HashAlgorithm = sigOid;

            CX500DistinguishedName dn = new CX500DistinguishedNameClass();

            // The CN must equal CSRCommonName, since the store search finds the request by that
            // name.
            dn.Encode("CN=" + CSRCommonName + ", O=Cloak, ST=Washington, C=US",
                        X500NameFlags.XCN_CERT_NAME_STR_NONE);

            pkcs10.Subject = dn;

            // Create request and get the PKCS10 as a request
            Log.Debug("Creating enrollment request");
            CX509EnrollmentClass enroll = new CX509EnrollmentClass();
            enroll.InitializeFromRequest(pkcs10);

            // Create base64 request string and remove new lines
            return enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64).Replace(Environment.NewLine, string.Empty);
        }

        /// <summary>
        /// Request certificates from Cloak Web.
        /// </summary>
        /// <param name="NetworkID">Cloak Web Network Id.</param>
        /// <returns>Server's response to request.</returns>
        private RalmevikAPIDataTypes.CertificateResponse RequestCertificates(string NetworkID)
        {
            Log.Information("Requesting certificates for network: " + NetworkID);

            // Request certificates for network
            Either<WebServiceError, RalmevikAPIDataTypes.CertificateResponse> resultOrError = CloakAPIServiceClient.GetNetworkCertificates(
                new RalmevikAPIDataTypes.CertificateRequest()
                {
                    csr = Settings.Default.CSR,
                    network = NetworkID,
                },
                SettingsManager.Instance.CloakDeviceProvider.Properties.DeviceID,
                SettingsManager.Instance.CloakDeviceProvider.Properties.AuthToken).Result;

            return resultOrError.Match(
                (WebServiceError) =>
                {
                    // Pull failure info from object for proper logging
                    if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsTransient == true)
                    {
                        // Don't log offline, weak signal, etc.
                        Log.Warning("Timeout requesting network certificates - will try again later");
                        return null;
                    }
                    else if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsAuthorizationFailure == true)
                    {
                        Log.Warning("Device detected as unauthorized while requesting certificates");
                        return null;
                    }
                    else if (WebServiceError is WebServiceCloakErrors)
                    {
                        // Check for specific errors from Cloak Web
                        WebServiceCloakErrors cloakErrors = (WebServiceCloakErrors)WebServiceError;
                        // Only the first error is looked at; any other Cloak error falls through
                        // to the throw.
                        KeyedError errorReason = cloakErrors.Errors.GetFirstError();
                        if (errorReason.Key == EKey.Network && errorReason.KeyError.Code == RalmevikAPIDataTypes.KeyError.ECode.Invalid)
                        {
                            Log.Warning("Device is not authorized for network: {NetworkID}", NetworkID);
                            return null;
                        }
                    }

                    // Any other error is thrown, and CheckCertificates catches it and sets Error
                    // state.
                    throw new Exception("Failed to request network certificates");
                },
                (RalmevikAPIDataTypes.CertificateResponse Result) =>
                {
                    return Result;
                });
        }
    }
}
