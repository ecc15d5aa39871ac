/*
 * Adapts Serilog to the ILogger interface that CertificateHelper takes, and extends that helper to
 * turn a certificate response into CachedCertificate objects and put them into LocalMachine
 * certificate stores. SerilogLogger forwards every call unchanged to one static Serilog logger.
 * CertificateHelperEx works on two collections held by its base class: NetworkCertificates maps a
 * network ID to its set of certificates, and InstalledCertificates maps a thumbprint to the single
 * cached copy shared by all networks that use it. InstallCertificate fills both and calls
 * SaveCachedCertificates after each change. VerifyCertificates walks InstalledCertificates and
 * adds back any certificate no longer found in its store.
 */
using Ralmevik.Certificates;
using Log = Serilog.Log;
using Serilog;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Ralmevik.Certificates
{
    /// <summary>
    /// Each method passes its template and values straight to the Serilog method of the same level,
    /// so templates keep Serilog's named-placeholder syntax and values are captured as event
    /// properties rather than pasted into the text.
    /// </summary>
    public class SerilogLogger : ILogger
    {
        /// <summary>
        /// Log context is CertificateHelperEx so that messages from the base helper are grouped
        /// with the rest of the certificate logging.
        /// </summary>
        private static Serilog.ILogger Log = Serilog.Log.ForContext<CertificateHelperEx>();

        public void Debug(string MessageTemplate) { Log.Debug(MessageTemplate); }
        public void Debug<T>(string MessageTemplate, T PropertyValue) { Log.Debug(MessageTemplate, PropertyValue); }
        public void Debug<T0, T1>(string MessageTemplate, T0 PropertyValue0, T1 PropertyValue1) { Log.Debug(MessageTemplate, PropertyValue0, PropertyValue1); }

        public void Error(string MessageTemplate) { Log.Error(MessageTemplate); }
        /// <summary>
        /// The exception goes to Serilog as its own argument, so it is attached to the event with
        /// its stack trace instead of being formatted into the message.
        /// </summary>
        public void Error(Exception exception, string MessageTemplate) { Log.Error(exception, MessageTemplate); }
        public void Error<T>(Exception exception, string MessageTemplate, T PropertyValue) { Log.Error(exception, MessageTemplate, PropertyValue); }

        public void Information(string MessageTemplate) { Log.Information(MessageTemplate); }
        public void Information<T>(string MessageTemplate, T PropertyValue) { Log.Information(MessageTemplate, PropertyValue); }
        public void Information<T0, T1>(string MessageTemplate, T0 PropertyValue0, T1 PropertyValue1) { Log.Information(MessageTemplate, PropertyValue0, PropertyValue1); }

        public void Warning(string MessageTemplate) { Log.Warning(MessageTemplate); }
        public void Warning<T>(string MessageTemplate, T PropertyValue) { Log.Warning(MessageTemplate, PropertyValue); }
        public void Warning<T0, T1>(string MessageTemplate, T0 PropertyValue0, T1 PropertyValue1) { Log.Warning(MessageTemplate, PropertyValue0, PropertyValue1); }
    }

    /// <summary>
    /// Relies on the base class for Logger, NetworkCertificates, InstalledCertificates and
    /// SaveCachedCertificates; this subclass adds response parsing and the store work.
    /// </summary>
    public class CertificateHelperEx : CertificateHelper
    {
        /// <summary>
        /// The logger given here is kept by the base, and GetNetworkCertificates also hands it to
        /// every CachedCertificate it builds.
        /// </summary>
        public CertificateHelperEx(ILogger Logger) : base(Logger) { }

        /// <summary>
        /// Order is entity first, then anchors, intermediates and extras; the entity alone is built
        /// with the settings key. Returns null on any failure.
        /// </summary>
        public List<CachedCertificate> GetNetworkCertificates(RalmevikAPIDataTypes.CertificateResponse Response)
        {
            Logger.Debug("Parsing CertificateResponse and building CachedCertificates");
            // A null Response, entity, or anchors, intermediates or extras list throws inside this
            // try and turns the whole call into null, so a caller never receives a partly built
            // list.
            try
            {
                var CertificatesFromResponse = new List<CachedCertificate>();

                // The is_public flag is interpolated into the text, so it appears in the message
                // rather than as a separate template property.
                Logger.Debug($"Building CachedCertificate for an Entity, isPublic={Response.entity.is_public}");
                CertificatesFromResponse.Add(new CachedCertificate(BeltaLio.Properties.Settings.Default.Key, Response.entity.data, CachedCertificate.EType.Entity, Response.entity.is_public, Logger));

                // Entries are appended in response order; for one entity, two anchors, one
                // intermediate and no extras the list holds four items, with the entity at index 0
                // and the intermediate at index 3.
                foreach (var Anchor in Response.anchors)
                { 
                    Logger.Debug($"Building CachedCertificate for an Anchor, isPublic={Anchor.is_public}");
                    CertificatesFromResponse.Add(new CachedCertificate(Anchor.data, CachedCertificate.EType.Anchor, Anchor.is_public, Logger));
                }
                foreach (var Intermediate in Response.intermediates)
                { 
                    Logger.Debug($"Building CachedCertificate for an Intermediate, isPublic={Intermediate.is_public}");
                    CertificatesFromResponse.Add(new CachedCertificate(Intermediate.data, CachedCertificate.EType.Intermediate, Intermediate.is_public, Logger));
                }
                foreach (var Extra in Response.extras)
                { 
                    Logger.Debug($"Building CachedCertificate for an Extra, isPublic={Extra.is_public}");
                    CertificatesFromResponse.Add(new CachedCertificate(Extra.data, CachedCertificate.EType.Extra, Extra.is_public, Logger));
                }
                return CertificatesFromResponse;
            }
            catch (Exception E)
            {
                Logger.Error(E, "Unable to create list of CachedCertificates from CertificateResponse");
                return null;
            }
        }

        /// <summary>
        /// Installs at most once per thumbprint across networks; later networks only add a
        /// reference. Returns false on any failure.
        /// </summary>
        public bool InstallCertificate(string NetworkID, CachedCertificate Certificate)
        {
            // Certificate.Subject is read here, before the try, so a null Certificate throws to
            // the caller instead of returning false.
            Logger.Information("Installing network certificate: {NetworkID}, {Subject}", NetworkID, Certificate.Subject);
            try
            {
                HashSet<CachedCertificate> NetCertificates;
                // A network seen for the first time gets an empty set registered before anything
                // is installed.
                if (!NetworkCertificates.TryGetValue(NetworkID, out NetCertificates))
                {
                    Logger.Debug("Adding Network with ID {NetworkID} to certificate references", NetworkID);
                    NetCertificates = new HashSet<CachedCertificate>();
                    NetworkCertificates.Add(NetworkID, NetCertificates);
                    // Persisted immediately so the network entry exists even if the install below
                    // throws.
                    SaveCachedCertificates();
                }

                CachedCertificate InstalledCertificate;
                // Thumbprint is read here before the null check below, so an incomplete
                // certificate throws here and ends in the catch, returning false.
                if (!InstalledCertificates.TryGetValue(Certificate.X509Certificate.Thumbprint, out InstalledCertificate))
                {
                    if (Certificate.X509Certificate == null)
                    {
                        Logger.Error("Error trying to install certificate that is not in a fully formed state");
                        return false;
                    }

                    Logger.Information("Adding new Network Certificate: {NetworkID}, {Subject}", NetworkID, Certificate.X509Certificate.Subject);

                    // The using block disposes the store even when Open, Find or Add throws.
                    using (var store = new X509Store(Certificate.StoreName, StoreLocation.LocalMachine))
                    {
                        Logger.Debug("Opening certificate store: {StoreName}", Certificate.StoreName);
                        // OpenExistingOnly makes a missing store an error rather than creating it.
                        store.Open(OpenFlags.ReadWrite|OpenFlags.OpenExistingOnly);
                        bool AlreadyInstalled = false;
                        // Find with validOnly false returns every subject match, whether or not it
                        // is expired or chains to a trusted root.
                        var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Certificate.Subject, false);
                        foreach (var ExistingCertificate in found)
                        {
                            // Presence is decided by issuer and serial number within subject
                            // matches, not by thumbprint.
                            if(ExistingCertificate.Issuer == Certificate.Issuer && ExistingCertificate.SerialNumber == Certificate.SerialNumber)
                            {
                                AlreadyInstalled = true;
                                break;
                            }
                        }
                        // Only a certificate not found in the store is added; one already present
                        // is left as it is, and the log level records whether that was expected
                        // for a public certificate or not.
                        if (!AlreadyInstalled)
                        {
                            Logger.Information("Installing certificate to store: {Subject}", Certificate.Subject);
                            store.Add(Certificate.X509Certificate);
                        }
                        else if (Certificate.IsPublic)
                        {
                            Logger.Information("Public certificate already present: {Subject}", Certificate.Subject);
                        }
                        else
                        {
                            Logger.Warning("Non-Public certificate already present: {NetworkID}, {Subject}", NetworkID, Certificate.X509Certificate.Subject);
                        }
                    }

                    // A certificate found already present is still recorded as installed, so this
                    // cache takes a reference on it.
                    InstalledCertificates.Add(Certificate.X509Certificate.Thumbprint, Certificate);
                    // Saving here writes the new thumbprint entry before the network set changes
                    // below.
                    SaveCachedCertificates();

                    // Both branches leave InstalledCertificate pointing at the object held in the
                    // thumbprint map, so a network set shares that instance rather than the
                    // caller's copy whenever one was already cached.
                    InstalledCertificate = Certificate;
                }
                else
                {
                    Logger.Information("+Ref - Network Certificate: {NetworkID}, {Subject}", NetworkID, Certificate.Subject);
                    // AddRef runs once for every install request that finds the thumbprint cached,
                    // including a repeat request from the same network.
                    InstalledCertificate.AddRef();
                }

                // HashSet membership depends on how CachedCertificate defines equality, so adding
                // the same one again to a network may be a no-op.
                NetCertificates.Add(InstalledCertificate);

                // Covers the network set change; a first install on a new network therefore saves
                // three times: after the new network, after the new thumbprint, and here.
                SaveCachedCertificates();

                return true;
            }
            catch (Exception E)
            {
                Logger.Error(E, "Unable to install a certificate");
                return false;
            }
        }

        /// <summary>
        /// Reinstalls any cached certificate missing from its LocalMachine store; the first store
        /// error stops the loop and returns false.
        /// </summary>
        public bool VerifyCertificates(bool quietlyVerify = false)
        {
            // quietlyVerify hides the opening message and the per-certificate debug lines, but
            // reinstall messages and errors are still logged.
            if(!quietlyVerify)
            {
                Logger.Information("Verifying that all cached certificates are installed");
            }
            try
            {
                // Only InstalledCertificates is read; network sets and reference counts are
                // neither read nor changed, and nothing is saved.
                foreach(CachedCertificate Certificate in InstalledCertificates.Values)
                {
                    if(!quietlyVerify)
                    {
                        Logger.Debug("Verifying cached certificate: {Subject}", Certificate.Subject);
                    }
                    using (var store = new X509Store(Certificate.StoreName, StoreLocation.LocalMachine))
                    {
                        // Store-open debug messages are logged even when quietlyVerify is set.
                        Logger.Debug("Opening certificate store: {StoreName}", Certificate.StoreName);
                        store.Open(OpenFlags.ReadWrite|OpenFlags.OpenExistingOnly);
                        bool AlreadyInstalled = false;
                        // Uses the same subject, issuer and serial number test as
                        // InstallCertificate, so both methods agree on what counts as present.
                        var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Certificate.Subject, false);
                        foreach (var ExistingCertificate in found)
                        {
                            if(ExistingCertificate.Issuer == Certificate.Issuer && ExistingCertificate.SerialNumber == Certificate.SerialNumber)
                            {
                                if (!quietlyVerify)
                                {
                                    Logger.Debug("Cached Certificate is installed: {Subject}", Certificate.Subject);
                                }
                                AlreadyInstalled = true;
                                break;
                            }
                        }
                        // A missing certificate is added back from the cached X509Certificate;
                        // with three cached certificates and one missing, one store add happens
                        // and the call returns true.
                        if (!AlreadyInstalled)
                        {
                            Logger.Information("Re-Installing cached certificate to store: {Subject}", Certificate.Subject);
                            store.Add(Certificate.X509Certificate);
                        }
                    }
                }
                // True means every cached certificate was found or added back; an empty cache also
                // returns true without opening any store.
                return true;
            }
            catch (Exception E)
            {
                Logger.Error(E, "Cannot verify a cached certificate as installed");
                return false;
            }
        }
    }
}
