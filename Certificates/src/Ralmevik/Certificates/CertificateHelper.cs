/*
 * Tracks which certificates each network uses and which certificates are installed on the machine,
 * persists that state as JSON, and uninstalls certificates when their last reference goes.
 * LoadCachedCertificates must run first: it records the cache path and creates both dictionaries,
 * either from the file or empty. The network map keys network IDs to sets of cached certificates,
 * and the installed map keys thumbprints to one reference-counted CachedCertificate each. Removal
 * runs from UninstallAllCertificates through UninstallNetworkCertificates to UninstallCertificate.
 * That last step drops the network entry and releases the installed reference; on the last release
 * of a non-public certificate it removes the certificate and its private key from the Windows
 * store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Ralmevik.Certificates {
  /// <summary>
  /// Shape of the JSON cache file: the two CertificateHelper dictionaries, written and read
  /// together as one object.
  /// </summary>
  [JsonObject]
  internal class CertificatesCacheModel {
    [JsonProperty]
    public Dictionary<string, HashSet<CachedCertificate>> NetworkCertificates { get; set; }

    [JsonProperty]
    public Dictionary<string, CachedCertificate> InstalledCertificates { get; set; }
  }

  public class CertificateHelper {
    /// <summary>
    /// Throws if read before LoadCachedCertificates has created the dictionary.
    /// </summary>
    public IEnumerable<string> Networks => NetworkCertificates.Keys;

    protected Dictionary<string, HashSet<CachedCertificate>> NetworkCertificates { get; set; }
    protected Dictionary<string, CachedCertificate> InstalledCertificates { get; set; }
    /// <summary>
    /// Set by LoadCachedCertificates; SaveCachedCertificates and UninstallAllCertificates use it as
    /// the cache file location.
    /// </summary>
    private string CertificateCachePath;
    protected ILogger Logger;

    public CertificateHelper(ILogger Logger) {
      this.Logger = Logger;
    }

    /// <summary>
    /// Debug dump: each network with its certificates indented, then every installed certificate,
    /// each shown through CachedCertificate.ToString.
    /// </summary>
    public override string ToString() {
      int Indent = 0;

      // Build Debug String
      StringBuilder DebugString = new StringBuilder();
      DebugString.AppendLine("--- Networks ---");

      // List Networks
      foreach (string Network in Networks) {
        DebugString.AppendFormat("Network: {0}\n", Network);
        // Indent returns to zero after each network, so certificate lines always carry exactly one
        // tab.
        Indent++;

        // List Certificates
        if (NetworkCertificates.TryGetValue(Network, out HashSet<CachedCertificate> CachedCertificates)) {
          foreach (CachedCertificate CachedCertificate in CachedCertificates) {
            DebugString.Append(new string('\t', Indent));
            DebugString.AppendFormat("Certificate: {0}\n", CachedCertificate);
          }
        }

        Indent--;
      }

      // List Certificates
      DebugString.AppendLine("--- Certificates ---");
      foreach (CachedCertificate CachedCertificate in InstalledCertificates.Values) {
        DebugString.AppendFormat("Certificate: {0}\n", CachedCertificate);
      }

      return DebugString.ToString();
    }

    /// <summary>
    /// Writes the JSON to a fresh temporary file, then copies it over the cache path, overwriting
    /// it. A failed serialization therefore leaves the existing cache file untouched. Every error
    /// is logged and swallowed, and the in-memory state stays as it was.
    /// </summary>
    protected void SaveCachedCertificates() {
      try {
        // Open Temporary File
        string LocalCertificateCachePath = Path.GetTempFileName();

        Logger.Debug("Saving cached certificate state to temporary path: {Path}", LocalCertificateCachePath);
        JsonSerializer JsonSerializer = JsonSerializer.Create();
        using (FileStream CertificateCache = File.Open(LocalCertificateCachePath, FileMode.Create)) {
          using (StreamWriter Stream = new StreamWriter(CertificateCache))
          using (JsonWriter Writer = new JsonTextWriter(Stream)) {
            JsonSerializer.Serialize(Writer, new CertificatesCacheModel {
              NetworkCertificates = NetworkCertificates,
              InstalledCertificates = InstalledCertificates
            });
          }
        }

        Logger.Information("Saving cached certificate state to path: {Path}", CertificateCachePath);
        File.Copy(LocalCertificateCachePath, CertificateCachePath, true);

        // A failure to delete the temporary file is ignored, because the cache itself has already
        // been written.
        try {
          // Delete the temporary cached certificates
          File.Delete(LocalCertificateCachePath);
        } catch (Exception) { }
      } catch (Exception Exception) {
        Logger.Error(Exception, "Unable to save cached certificate state");
      }
    }

    /// <summary>
    /// Records the path even when the file is missing, so later saves create the file there. A
    /// missing file, or any read or parse error, gives empty dictionaries; a broken file is not
    /// removed here and is replaced only by the next save.
    /// </summary>
    public void LoadCachedCertificates(string CertificateCachePath) {
      this.CertificateCachePath = CertificateCachePath;

      if (File.Exists(this.CertificateCachePath)) {
        Logger.Information("Loading cached certificate state from path: {Path}", CertificateCachePath);
        try {
          JsonSerializer JsonSerializer = new JsonSerializer();

          CertificatesCacheModel Cache;
          using (FileStream CertificateCache = File.OpenRead(this.CertificateCachePath))
          using (StreamReader Stream = new StreamReader(CertificateCache))
          {
            Cache = (CertificatesCacheModel)JsonSerializer.Deserialize(Stream, typeof(CertificatesCacheModel));
          }

          // Set from cache
          NetworkCertificates = Cache.NetworkCertificates;
          InstalledCertificates = Cache.InstalledCertificates;
        } catch (Exception Exception) {
          // Reset to no cache
          Logger.Error(Exception, "Failed to load existing certificate cache. State presumed corrupted - resetting.");

          NetworkCertificates = new Dictionary<string, HashSet<CachedCertificate>>();
          InstalledCertificates = new Dictionary<string, CachedCertificate>();
        }
      } else {
        Logger.Information("Certificate cached not found. Creating new cached certificate state.");
        NetworkCertificates = new Dictionary<string, HashSet<CachedCertificate>>();
        InstalledCertificates = new Dictionary<string, CachedCertificate>();
      }
    }

    /// <summary>
    /// Throws for an unknown network ID before any installed reference is touched. A network whose
    /// set becomes empty is dropped. The installed entry is then found by the certificate's
    /// thumbprint.
    /// </summary>
    protected void UninstallCertificate(string NetworkID, CachedCertificate Certificate) {
      Logger.Information("Uninstalling network certificate: {NetworkID}, {Subject}",
        NetworkID,
        Certificate.Subject
      );

      // Decrement Network Reference
      if (NetworkCertificates.TryGetValue(NetworkID, out HashSet<CachedCertificate> Certificates)) {
        // HashSet removal matches by CachedCertificate.Equals and GetHashCode, so an equal
        // instance is removed even if it is a different object, and an absent one is ignored.
        Certificates.Remove(Certificate);

        // If no certificates, remove the network
        if (Certificates.Count == 0) {
          Logger.Debug("Removing Network with ID {NetworkID} from certificate references", NetworkID);
          NetworkCertificates.Remove(NetworkID);
        }

        // Saving here persists the network change even if the thumbprint lookup below then throws.
        SaveCachedCertificates();
      } else {
        throw new Exception("Invalid NetworkID while removing certificate reference: " + NetworkID);
      }

      // Decrement Certificate Reference
      if (InstalledCertificates.TryGetValue(Certificate.X509Certificate.Thumbprint, out CachedCertificate CachedCertificate)) {
        // Derefernce the certificate in the network
        Logger.Information("-Ref - Network Certificate: {NetworkID}, {Subject}",
          NetworkID,
          CachedCertificate.Subject
        );

        // Only the release that brings the count to zero removes anything; for example, at count 2
        // after one AddRef, the certificate stays installed after the first network is
        // uninstalled.
        if (CachedCertificate.Release()) {
          // Only delete certificates that aren't on the public list
          if (!CachedCertificate.IsPublic) {
            // Uninstall the certificate if all references are gone
            Logger.Information("Removing Network Certificate: {NetworkID}, {Subject}",
              NetworkID,
              CachedCertificate.Subject
            );

            // Uninstall certificate
            try {
              // With OpenExistingOnly, a missing store raises an exception, which is caught below
              // and logged; the cache entry is still removed afterwards.
              using (X509Store CAStore = new X509Store(CachedCertificate.StoreName, StoreLocation.LocalMachine)) {
                Logger.Debug("Opening certificate store: {StoreName}", CachedCertificate.StoreName);
                CAStore.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

                // NOTE: only way to remove is to iterate collection, map, and visit
                bool Found = false;
                // Candidates are found by subject and then matched on issuer and serial number, so
                // another certificate with the same subject is left alone; passing false also
                // includes certificates that fail validation, and only the first match is removed.
                foreach (X509Certificate2 x509Certificate2 in CAStore.Certificates.Find(
                  X509FindType.FindBySubjectDistinguishedName,
                  CachedCertificate.Subject,
                  false)) {

                  // Compare details
                  if (x509Certificate2.Issuer == CachedCertificate.Issuer &&
                    x509Certificate2.SerialNumber == CachedCertificate.SerialNumber) {

                    // Attempt to remove
                    Logger.Information("Uninstalling certificate from store: {Subject}", x509Certificate2.Subject);
                    CAStore.Remove(x509Certificate2);

                    // Delete Private Key if necessary
                    if (x509Certificate2.HasPrivateKey && x509Certificate2.PrivateKey is RSACryptoServiceProvider PrivateKey) {
                      Logger.Information("Deleting private key");

                      IntPtr DeleteContext = IntPtr.Zero;
                      if (!NativeCrypt.CryptAcquireContext(ref DeleteContext, PrivateKey.CspKeyContainerInfo.KeyContainerName,
                        PrivateKey.CspKeyContainerInfo.ProviderName, PrivateKey.CspKeyContainerInfo.ProviderType,
                        (uint)(NativeCrypt.AcquireContextFlags.CRYPT_DELETEKEYSET | NativeCrypt.AcquireContextFlags.CRYPT_MACHINE_KEYSET))) {
                        // A failed deletion is only logged, since the certificate has already left
                        // the store.
                        Logger.Warning("Failed to delete private key");
                      }
                    }

                    Found = true;
                    break;
                  }
                }

                if (!Found) {
                  Logger.Debug("Certificate not found in store during uninstall: {Subject}", CachedCertificate.Subject);
                }
              }
            } catch (Exception CertificateMapException) {
              Logger.Error(CertificateMapException, "Unable to uninstall certificate from store: {Subject}", Certificate.Subject);
            }
          } else {
            Logger.Debug("Leaving Public certificate: {Subject}", CachedCertificate.Subject);
          }

          // Actually remove it
          InstalledCertificates.Remove(CachedCertificate.X509Certificate.Thumbprint);
          // Runs only after the last reference was released, whether or not the certificate was
          // public.
          SaveCachedCertificates();
        }
      } else {
        throw new Exception("Cached Network Certificate not found while uninstalling certificate: " + NetworkID + ", " + Certificate.Subject);
      }
    }

    /// <summary>
    /// Returns false instead of throwing when any single uninstall fails; certificates handled
    /// before the failure stay removed, and the network entry may remain. An unknown network ID
    /// does nothing and returns true.
    /// </summary>
    public bool UninstallNetworkCertificates(string NetworkID) {
      Logger.Information("Removing all certificates for Network: {NetworkID}", NetworkID);
      try {
        if (NetworkCertificates.TryGetValue(NetworkID, out HashSet<CachedCertificate> Certificates)) {
          // Iterates over a copy because UninstallCertificate removes from this set and may remove
          // the network entry itself, so the Remove below can find nothing.
          foreach (CachedCertificate Certificate in Certificates.ToArray()) {
            UninstallCertificate(NetworkID, Certificate);
          }

          NetworkCertificates.Remove(NetworkID);
        }

        return true;
      } catch (Exception Exception) {
        Logger.Error(Exception, "Failed to remove certificates for network: {NetworkID}", NetworkID);
        return false;
      }
    }

    /// <summary>
    /// Keys are copied because each network call removes its own key. The result is true only if
    /// every network succeeded. The cache file is then deleted, ignoring errors, and a later save
    /// recreates it from whatever is still in memory.
    /// </summary>
    public bool UninstallAllCertificates() {
      Logger.Information("Removing all installed certificates");
      bool ReturnValue = true;
      foreach (string NetworkID in NetworkCertificates.Keys.ToArray()) {
        if (!UninstallNetworkCertificates(NetworkID)) {
          ReturnValue = false;
        }
      }

      try {
        File.Delete(CertificateCachePath);
      } catch (Exception) { }

      return ReturnValue;
    }
  }
}
