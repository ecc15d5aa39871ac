/*
 * Tests CertificateHelper's on-disk cache of installed certificates: a missing or unreadable cache
 * loads as empty, saved network sets and per-thumbprint reference counts read back intact, and
 * uninstalling one network drops one reference per certificate. Helper fills the protected network
 * and installed maps the way the service's installer does and saves them. Each check then builds a
 * fresh Helper from the same file, so only what was saved is tested. Make issues short-lived
 * certificates over one shared RSA key pair, so they differ only in thumbprint, subject and the
 * public flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Ralmevik.Certificates;
using Xunit;
using static Ralmevik.Certificates.CachedCertificate;

namespace Tests
{
    public class CertificatesTests
    {
        /// <summary>
        /// Discards every message, so the helper and certificates can log without any output.
        /// </summary>
        class Logger : ILogger
        {
            public void Debug(string m) { }
            public void Debug<T>(string m, T p) { }
            public void Debug<T0, T1>(string m, T0 p0, T1 p1) { }
            public void Information(string m) { }
            public void Information<T>(string m, T p) { }
            public void Information<T0, T1>(string m, T0 p0, T1 p1) { }
            public void Warning(string m) { }
            public void Warning<T>(string m, T p) { }
            public void Warning<T0, T1>(string m, T0 p0, T1 p1) { }
            public void Error(string m) { }
            public void Error(Exception e, string m) { }
            public void Error<T>(Exception e, string m, T p) { }
        }

        // Holds the state the service's installer builds: one set per network, one counted entry per thumbprint.
        class Helper : CertificateHelper
        {
            /// <summary>
            /// Loads the cache at Path in the constructor, so a Helper made after another one's
            /// save sees that saved state.
            /// </summary>
            public Helper(string Path) : base(new Logger()) { LoadCachedCertificates(Path); }
            public Dictionary<string, CachedCertificate> Installed => InstalledCertificates;
            public void Add(string NetworkID, params CachedCertificate[] Certificates)
            {
                // Replaces any earlier set for the network; a certificate whose thumbprint is
                // already installed gains a reference on the stored instance rather than a second
                // entry. For example, Shared added to N1 and then to N2 is stored once and reads
                // back as "[2], " plus its subject.
                NetworkCertificates[NetworkID] = new HashSet<CachedCertificate>(Certificates);
                foreach (var C in Certificates)
                {
                    if (Installed.TryGetValue(C.X509Certificate.Thumbprint, out var Existing)) { Existing.AddRef(); }
                    else { Installed[C.X509Certificate.Thumbprint] = C; }
                }
                // Saves after every call, so the file always matches the maps once Add returns.
                SaveCachedCertificates();
            }
        }

        /// <summary>
        /// One key pair serves every certificate and is made once, so each certificate costs a
        /// signature rather than a key generation.
        /// </summary>
        static readonly AsymmetricCipherKeyPair Keys = MakeKeys();
        static AsymmetricCipherKeyPair MakeKeys()
        {
            var Generator = new RsaKeyPairGenerator();
            Generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return Generator.GenerateKeyPair();
        }

        static CachedCertificate Make(string Name, bool IsPublic)
        {
            var Generator = new X509V3CertificateGenerator();
            // A random serial and a Guid in both names make every certificate, and so its
            // thumbprint, distinct, even when Make is called twice with one Name.
            Generator.SetSerialNumber(BigInteger.ValueOf(new Random().Next(1, int.MaxValue)));
            Generator.SetIssuerDN(new X509Name("CN=" + Name + Guid.NewGuid()));
            Generator.SetSubjectDN(new X509Name("CN=" + Name + Guid.NewGuid()));
            // Valid from one day back to one day ahead, so it is current whenever the test runs.
            Generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            Generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            Generator.SetPublicKey(Keys.Public);
            var Data = Generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Keys.Private)).GetEncoded();
            return new CachedCertificate(Convert.ToBase64String(Data), EType.Intermediate, IsPublic, new Logger());
        }

        [Fact]
        public void MissingOrCorruptCacheStartsEmpty()
        {
            // null stands for a deleted file; the other two are text that is not JSON and JSON
            // that parses to null, and each must give no networks and no installed entries.
            foreach (var Content in new[] { null, "{ not json", "null" })
            {
                var Path = System.IO.Path.GetTempFileName();
                if (Content == null) { File.Delete(Path); } else { File.WriteAllText(Path, Content); }
                var Helper = new Helper(Path);
                Assert.Empty(Helper.Networks);
                Assert.Empty(Helper.Installed);
            }
        }

        [Fact]
        public void SavedCacheReadsBackWithCounts()
        {
            var Path = System.IO.Path.GetTempFileName();
            File.Delete(Path);
            CachedCertificate Shared = Make("Shared", false), Public = Make("Public", true);
            var Helper = new Helper(Path);
            Helper.Add("N1", Shared, Public);
            Helper.Add("N2", Shared);

            var Loaded = new Helper(Path);
            // Networks come back in no set order, so they are sorted before comparing.
            Assert.Equal(new[] { "N1", "N2" }, Loaded.Networks.OrderBy(N => N));
            var Entry = Loaded.Installed[Shared.X509Certificate.Thumbprint];
            Assert.Equal("[2], " + Shared.Subject, Entry.ToString());
            Assert.Equal(Shared.NotAfter, Entry.NotAfter);
            Assert.Equal(Shared.X509Certificate.Thumbprint, Entry.X509Certificate.Thumbprint);
            // Public was added to N1 only, so its count stays 1 and its public flag survives the
            // round trip.
            Assert.True(Loaded.Installed[Public.X509Certificate.Thumbprint].IsPublic);
            Assert.Equal("[1], " + Public.Subject, Loaded.Installed[Public.X509Certificate.Thumbprint].ToString());
        }

        [Fact]
        public void UninstallReleasesReferencesAndLeavesPublicCertificates()
        {
            var Path = System.IO.Path.GetTempFileName();
            File.Delete(Path);
            CachedCertificate Shared = Make("Shared", false), Own = Make("Own", false), Public = Make("Public", true);
            var Store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            Store.Open(OpenFlags.ReadWrite);
            try
            {
                // Own and Public are put in the local machine's intermediate store first, so the
                // uninstall has real entries to remove or keep; Shared is never added there.
                Store.Add(Own.X509Certificate);
                Store.Add(Public.X509Certificate);
                var Helper = new Helper(Path);
                Helper.Add("N1", Shared, Own, Public);
                Helper.Add("N2", Shared);

                // Uninstalls through a helper loaded only from the file. N1 held Shared, Own and
                // Public: Shared drops from 2 references to 1 and stays, while Own and Public lose
                // their last reference and leave the cache.
                Assert.True(new Helper(Path).UninstallNetworkCertificates("N1"));

                var Loaded = new Helper(Path);
                Assert.Equal(new[] { "N2" }, Loaded.Networks);
                Assert.Equal("[1], " + Shared.Subject, Loaded.Installed.Values.Single().ToString());
                // Reopened before listing, so the store's certificates are read afresh after the
                // uninstall.
                Store.Close();
                Store.Open(OpenFlags.ReadWrite);
                var Thumbprints = Store.Certificates.Cast<X509Certificate2>().Select(C => C.Thumbprint).ToList();
                // A public certificate stays in the store although its cache entry is gone; a
                // private one is removed.
                Assert.Contains(Public.X509Certificate.Thumbprint, Thumbprints);
                Assert.DoesNotContain(Own.X509Certificate.Thumbprint, Thumbprints);
            }
            finally
            {
                // Takes both test certificates out of the store even when an assertion failed.
                Store.Remove(Own.X509Certificate);
                Store.Remove(Public.X509Certificate);
                Store.Close();
            }
        }
    }
}
