// Stand-in for CERTENROLLLib, the interop assembly of Windows' certificate enrollment COM
// library (there is no COM here). Keys and PKCS#10 requests are made with BouncyCastle; a
// machine-context request is placed, as Windows does, as a self-signed certificate with its
// private key in the LocalMachine REQUEST store. Only the members the service calls.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    public enum X509KeySpec { XCN_AT_SIGNATURE = 2 }

    public enum X509PrivateKeyUsageFlags { XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff }

    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }

    public enum X509CertificateEnrollmentContext { ContextMachine = 2 }

    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }

    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }

    public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }

    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }

    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }

    public interface CCspInformation
    {
        void InitializeFromName(string name);
    }

    // The provider choice is Windows' own; the key is always made with BouncyCastle.
    public class CCspInformationClass : CCspInformation
    {
        public void InitializeFromName(string name)
        {
        }
    }

    public interface CCspInformations
    {
        void Add(CCspInformation value);
    }

    public class CCspInformationsClass : CCspInformations
    {
        public void Add(CCspInformation value)
        {
        }
    }

    public interface CObjectId
    {
        void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algFlags, string algorithmName);
    }

    public class CObjectIdClass : CObjectId
    {
        internal DerObjectIdentifier Oid;

        /// <summary>Looks up the hash algorithm's object identifier by its name.</summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algFlags, string algorithmName)
        {
            Oid = DigestUtilities.GetObjectIdentifier(algorithmName) ?? throw new ArgumentException("Unknown hash algorithm: " + algorithmName, nameof(algorithmName));
        }
    }

    public interface CX500DistinguishedName
    {
        void Encode(string name, X500NameFlags flags);
    }

    public class CX500DistinguishedNameClass : CX500DistinguishedName
    {
        internal X509Name Name;

        public void Encode(string name, X500NameFlags flags) => Name = new X509Name(name);
    }

    public interface IX509PrivateKey
    {
        int Length { get; set; }
        X509KeySpec KeySpec { set; }
        X509PrivateKeyUsageFlags KeyUsage { set; }
        bool MachineContext { set; }
        CCspInformations CspInformations { set; }
        X509PrivateKeyExportFlags ExportPolicy { set; }
        void Create();
    }

    public class CX509PrivateKeyClass : IX509PrivateKey
    {
        internal AsymmetricCipherKeyPair KeyPair;

        public int Length { get; set; }

        // A signing, exportable, machine-context RSA key is the only kind made here.
        public X509KeySpec KeySpec { set { } }
        public X509PrivateKeyUsageFlags KeyUsage { set { } }
        public bool MachineContext { set { } }
        public CCspInformations CspInformations { set { } }
        public X509PrivateKeyExportFlags ExportPolicy { set { } }

        /// <summary>Generates an RSA key pair of Length bits.</summary>
        public void Create()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), Length));
            KeyPair = generator.GenerateKeyPair();
        }
    }

    public interface IX509CertificateRequestPkcs10
    {
        void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, IX509PrivateKey privateKey, string templateName);
        CObjectId HashAlgorithm { get; set; }
        CX500DistinguishedName Subject { get; set; }
    }

    public class CX509CertificateRequestPkcs10Class : IX509CertificateRequestPkcs10
    {
        internal CX509PrivateKeyClass PrivateKey;

        // The machine context is the only one the service uses.
        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, IX509PrivateKey privateKey, string templateName) =>
            PrivateKey = (CX509PrivateKeyClass)privateKey;

        public CObjectId HashAlgorithm { get; set; }

        public CX500DistinguishedName Subject { get; set; }
    }

    public class CX509EnrollmentClass
    {
        private CX509CertificateRequestPkcs10Class Request;

        public void InitializeFromRequest(IX509CertificateRequestPkcs10 request) => Request = (CX509CertificateRequestPkcs10Class)request;

        /// <summary>
        /// Signs the PKCS#10 request and returns it in base64 with line breaks; the (machine-context)
        /// request is also placed in the LocalMachine REQUEST store.
        /// </summary>
        public string CreateRequest(EncodingType encoding)
        {
            AsymmetricCipherKeyPair keyPair = Request.PrivateKey.KeyPair;
            X509Name subject = ((CX500DistinguishedNameClass)Request.Subject).Name;
            string signature = DigestUtilities.GetAlgorithmName(((CObjectIdClass)Request.HashAlgorithm).Oid) + "WITHRSA";
            Pkcs10CertificationRequest csr = new Pkcs10CertificationRequest(new Asn1SignatureFactory(signature, keyPair.Private), subject, keyPair.Public, new DerSet());

            StorePending(keyPair, subject, signature);

            return Convert.ToBase64String(csr.GetDerEncoded(), Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", Environment.NewLine) + Environment.NewLine;
        }

        // Adds the pending request to the REQUEST store as a self-signed certificate with its key.
        private static void StorePending(AsymmetricCipherKeyPair keyPair, X509Name subject, string signature)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, new SecureRandom()));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-10));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(keyPair.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory(signature, keyPair.Private));

            Pkcs12Store pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry("request", new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                pkcs12.Save(stream, new char[0], new SecureRandom());
                X509Certificate2 pending = new X509Certificate2(stream.ToArray(), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                using (X509Store store = new X509Store("REQUEST", StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(pending);
                }
            }
        }
    }
}
