/*
 * Wraps a Base64-encoded certificate, and optionally Base64 PFX data holding its private key, and
 * builds the X509Certificate2 object lazily the first time it or one of its details is read.
 * MakeCertificate decodes the certificate and merges in the private key by exporting to PFX and
 * reimporting into the machine key set. It then caches the serial number, subject, issuer and
 * expiry; on any failure it clears all of them, so the next access tries again. A manual reference
 * count starts at one, is raised by AddRef and lowered by Release. Serialization stores the source
 * strings, the cached details and the count, so a restored instance can report details without
 * rebuilding the certificate.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralmevik.Certificates {
  [Serializable]
  public class CachedCertificate : IEquatable<CachedCertificate>, ISerializable {
    /// <summary>
    /// Source certificate bytes as Base64, decoded only when the X509 object has to be built.
    /// </summary>
    protected string Base64CertData;
    /// <summary>
    /// Optional Base64 PFX data for the private key; when null or whitespace the certificate is
    /// built without a key.
    /// </summary>
    protected string Base64PrivateKeyData;

    /// <summary>
    /// Role of the certificate; StoreName maps each value to the Windows store it belongs in.
    /// </summary>
    public enum EType {
      Entity = 0,
      Anchor = 1,
      Intermediate = 2,
      Extra = 3,
    }
    public EType Type { get; private set; }
    /// <summary>
    /// When true, CertificateHelper.UninstallCertificate drops the cache entry but leaves the
    /// certificate in the store.
    /// </summary>
    public bool IsPublic { get; private set; }

    public void AddRef() => RefCount++;
    /// <summary>
    /// Decrements first and reports true only when the count lands exactly on zero: from the
    /// initial 1, one Release with no AddRef gives true, and further calls go negative and return
    /// false.
    /// </summary>
    public bool Release() => --RefCount == 0;

    public X509Certificate2 X509Certificate {
      get {
        // If MakeCertificate fails it leaves the field null, so this getter returns null and
        // retries on the next access.
        if (_X509Certificate == null) {
          MakeCertificate();
        }

        return _X509Certificate;
      }
    }
    private X509Certificate2 _X509Certificate;

    public string SerialNumber {
      get {
        // A null, empty or whitespace value triggers MakeCertificate; Subject and Issuer follow
        // the same rule.
        if (string.IsNullOrWhiteSpace(_SerialNumber)) {
          MakeCertificate();
        }

        return _SerialNumber;
      }
    }
    private string _SerialNumber;

    public string Subject {
      get {
        if (string.IsNullOrWhiteSpace(_Subject)) {
          MakeCertificate();
        }

        return _Subject;
      }
    }
    private string _Subject;

    public string Issuer {
      get {
        if (string.IsNullOrWhiteSpace(_Issuer)) {
          MakeCertificate();
        }

        return _Issuer;
      }
    }
    private string _Issuer;

    public DateTime NotAfter {
      get {
        // If the last build attempt failed, _NotAfter stays null and .Value throws
        // InvalidOperationException instead of returning a date.
        if (!_NotAfter.HasValue) {
          MakeCertificate();
        }

        return _NotAfter.Value;
      }
    }
    private DateTime? _NotAfter;

    /// <summary>
    /// Entity goes to the personal store, Anchor to the third-party root store, and Intermediate
    /// and Extra to the intermediate CA store; the default branch only fires for a value outside
    /// the four defined ones, such as a cast integer.
    /// </summary>
    public StoreName StoreName {
      get {
        switch (Type) {
          case EType.Entity: return StoreName.My;
          case EType.Anchor: return StoreName.AuthRoot;
          case EType.Intermediate:
          case EType.Extra: return StoreName.CertificateAuthority;
          default: throw new Exception("Certificate Type has no place on Windows");
        }
      }
    }

    public ILogger Logger { get; private set; }

    /// <summary>
    /// Password used to open the private-key PFX data in MakeCertificate.
    /// </summary>
    readonly string PfxPassword = "PFX_PASSWORD_PLACEHOLDER";
    /// <summary>
    /// Starts at one so the creator counts as the first reference.
    /// </summary>
    private int RefCount = 1;

    public CachedCertificate(string Base64CertData, EType Type, bool IsPublic, ILogger Logger) {
      this.Base64CertData = Base64CertData;
      this.Type = Type;
      this.IsPublic = IsPublic;
      this.Logger = Logger;
    }

    public CachedCertificate(string Base64PrivateKeyData, string Base64CertData, EType Type, bool IsPublic, ILogger Logger) : this(Base64CertData, Type, IsPublic, Logger) {
      this.Base64PrivateKeyData = Base64PrivateKeyData;
    }

    /// <summary>
    /// The X509 object is only rebuilt when it is null, so a call triggered by a missing detail on
    /// an already built certificate just copies the details again.
    /// </summary>
    private void MakeCertificate() {
      try {
        if (_X509Certificate == null) {
          // Create Certificate object
          byte[] CertData = Convert.FromBase64String(Base64CertData);
          _X509Certificate = new X509Certificate2(CertData);

          // If there's PrivateKeyData, make sure to create a self-contained PFX
          // and replace the cached X509Certificate2 object with one that is self-contained
          if (!string.IsNullOrWhiteSpace(Base64PrivateKeyData)) {
            // The inner catch logs the key-specific error and rethrows, so the outer catch also
            // logs and clears all cached state.
            try {
              // Create the certificate
              X509Certificate2 PrivateKeyCertificate = new X509Certificate2(
                Convert.FromBase64String(Base64PrivateKeyData),
                PfxPassword,
                  X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable
              );
              // A PFX without a key can still load, so a missing key is turned into an error here.
              if (PrivateKeyCertificate.PrivateKey == null) {
                throw new Exception("Expected to have a Private Key after loading Private Key Data but it was missing");
              }

              // Store the PrivateKey in the _X509Certificate object
              _X509Certificate.PrivateKey = PrivateKeyCertificate.PrivateKey;

              // Export the certificate together with its PrivateKey to a PFX
              byte[] ExportPublicBytes = _X509Certificate.Export(X509ContentType.Pfx);

              // Reimport the PFX, and this time persist the PrivateKey in the machine key set
              _X509Certificate = new X509Certificate2(
                ExportPublicBytes,
                string.Empty,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
              );
            } catch (Exception Exception) {
              Logger.Error(Exception, "Failed to create certificate with private key");
              throw;
            }
          }
        }

        // Reached for both newly built and already built objects; these are the fields the lazy
        // getters check.
        _SerialNumber = _X509Certificate.SerialNumber;
        _Subject = _X509Certificate.Subject;
        _Issuer = _X509Certificate.Issuer;
        _NotAfter = _X509Certificate.NotAfter;
      } catch (Exception Exception) {
        Logger.Error(Exception, "MakeCertificate failed to create X509Certificate2 object");

        // Resetting every field keeps the getters consistent: each calls MakeCertificate again on
        // its next access.
        _X509Certificate = null;
        _SerialNumber = null;
        _Subject = null;
        _Issuer = null;
        _NotAfter = null;
      }
    }

    /// <summary>
    /// Restores what GetObjectData wrote; _X509Certificate stays null and is rebuilt from the
    /// Base64 data when X509Certificate is first read.
    /// </summary>
    private CachedCertificate(SerializationInfo info, StreamingContext context) {
      Base64CertData = info.GetString("Base64CertData");
      Base64PrivateKeyData = info.GetString("Base64PrivateKeyData");
      Type = (EType)info.GetValue("Type", typeof(EType));
      IsPublic = info.GetBoolean("IsPublic");
      _SerialNumber = info.GetString("SerialNumber");
      _Subject = info.GetString("Subject");
      _Issuer = info.GetString("Issuer");
      _NotAfter = info.GetDateTime("NotAfter");
      RefCount = info.GetInt32("RefCount");
    }

    /// <summary>
    /// Reading SerialNumber, Subject, Issuer and NotAfter through their properties builds the
    /// certificate first if those details are not cached yet.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context) {
      // Data necessary to recreate
      info.AddValue("Base64CertData", Base64CertData);
      info.AddValue("Base64PrivateKeyData", Base64PrivateKeyData);
      info.AddValue("Type", Type);
      info.AddValue("IsPublic", IsPublic);

      // Cache of certificate data
      info.AddValue("SerialNumber", SerialNumber);
      info.AddValue("Subject", Subject);
      info.AddValue("Issuer", Issuer);
      info.AddValue("NotAfter", NotAfter);
      info.AddValue("RefCount", RefCount);
    }

    /// <summary>
    /// Compares the source data, role, public flag, serial number and expiry; Subject, Issuer and
    /// RefCount are not compared, so two holders of the same certificate match at different counts.
    /// </summary>
    public bool Equals(CachedCertificate other) {
      return
        Base64CertData == other.Base64CertData &&
        Base64PrivateKeyData == other.Base64PrivateKeyData &&
        Type == other.Type &&
        IsPublic == other.IsPublic &&
        SerialNumber == other.SerialNumber &&
        NotAfter == other.NotAfter;
    }

    public override bool Equals(object obj)
    {
      return this.Equals((CachedCertificate)obj);
    }

    /// <summary>
    /// Combines the members Equals compares, seeded with 13 and multiplied by 7 at each step inside
    /// unchecked, so overflow wraps instead of throwing.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        int hash = 13;
        hash = (hash * 7) + Base64CertData?.GetHashCode() ?? 0;
        hash = (hash * 7) + Base64PrivateKeyData?.GetHashCode() ?? 0;
        hash = (hash * 7) + IsPublic.GetHashCode();
        hash = (hash * 7) + Type.GetHashCode();
        hash = (hash * 7) + SerialNumber?.GetHashCode() ?? 0;
        hash = (hash * 7) + NotAfter.GetHashCode();
        return hash;
      }
    }

    /// <summary>
    /// Shows the reference count in brackets before the subject, for example "[2], CN=Example".
    /// </summary>
    public override string ToString() => $"[{RefCount}], {Subject}";
  }
}
