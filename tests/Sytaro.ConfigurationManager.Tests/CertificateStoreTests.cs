/*
 * Exercises certificate lookup and removal against the LocalMachine stores. The constructor first
 * counts existing roots by subject name. It then creates a fresh root, a server certificate that
 * the root issues and an expired one, adds the root to both My and Root and the other two to My.
 * TestCertificates removes what was added, both in Dispose and when the constructor fails. The
 * Thumbprints helpers turn certificates into sorted arrays, so collections compare regardless of
 * the order the store returns them in.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Sytaro.Certificates;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    /// <summary>
    /// CertificateStoreHelper and CertificateManager on the local machine's stores, each test with a
    /// new root (in My with its key, and in Root), a server certificate it issued and an expired one.
    /// </summary>
    public class CertificateStoreTests : IDisposable
    {
        private const string RootSubjectName = "Sytaro Root Certificate";
        private readonly TestCertificates _certificates = new TestCertificates();
        private readonly string _host = $"store-{Guid.NewGuid():N}.test";
        private readonly int _rootsBefore;
        private readonly X509Certificate2 _root;
        private readonly X509Certificate2 _server;
        private readonly X509Certificate2 _expired;

        public CertificateStoreTests()
        {
            // The count is taken before the new root is added, so the first test can report a
            // leftover root that would make the root lookup ambiguous.
            _rootsBefore = CertificateStoreHelper.FindCertificatesBySubjectName(RootSubjectName, false, false).Count;
            try
            {
                // The GUID in the organization keeps each run's root distinct, while the common
                // name stays the one the lookup searches for.
                _root = _certificates.Create($"CN={RootSubjectName}/O=Tests {Guid.NewGuid():N}");
                _server = _certificates.Create($"CN={_host}", _root);
                // Issued by the same root but already expired, so a lookup by subject finds it
                // only when expired certificates are not filtered out.
                _expired = _certificates.Create($"CN=old.{_host}", _root, -1);
                _certificates.Add(StoreName.My, _root);
                _certificates.Add(StoreName.Root, _root);
                _certificates.Add(StoreName.My, _server);
                _certificates.Add(StoreName.My, _expired);
            }
            catch
            {
                // xunit calls Dispose only for a test class it could construct.
                _certificates.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _certificates.Dispose();
        }

        [Fact]
        public void Lookups_FindTheRootWithItsKey_TheCertificatesItIssued_AndByThumbprintOrSubject()
        {
            // A second root with the same subject would make the next lookup ambiguous, so the
            // test fails early with a readable message.
            Assert.True(_rootsBefore == 0, "LocalMachine\\My held a Sytaro Root Certificate before the test.");
            var root = CertificateManager.GetSytaroRootCertificate(false, false);
            Assert.Equal(_root.Thumbprint, root?.Thumbprint);
            Assert.True(root.HasPrivateKey);
            Assert.Equal(Thumbprints(_server, _expired), Thumbprints(CertificateManager.GetServerCertificates()));

            // A lowercase thumbprint still finds the certificate, while a thumbprint of forty
            // zeros finds nothing and gives null.
            Assert.Equal(_server.Thumbprint, CertificateStoreHelper.LoadCertificateByThumbprint(_server.Thumbprint.ToLowerInvariant())?.Thumbprint);
            Assert.Null(CertificateStoreHelper.LoadCertificateByThumbprint(new string('0', 40)));
            Assert.Equal(Thumbprints(_server, _expired), Thumbprints(CertificateStoreHelper.FindCertificatesBySubjectName(_host, false, false)));
            // With the last argument true, the expired certificate drops out and only _server is
            // left.
            Assert.Equal(Thumbprints(_server), Thumbprints(CertificateStoreHelper.FindCertificatesBySubjectName(_host, false, true)));
        }

        [Fact]
        public void RemoveCertificate_TakesTheRootCopyOutOnlyWhenAsked()
        {
            // With false the certificate leaves My but its copy in Root stays; with true both
            // copies go.
            CertificateStoreHelper.RemoveCertificate(_root, false);
            Assert.Equal(new[] { false, true }, new[] { IsIn(StoreName.My, _root), IsIn(StoreName.Root, _root) });

            CertificateStoreHelper.RemoveCertificate(_root, true);
            Assert.Equal(new[] { false, false }, new[] { IsIn(StoreName.My, _root), IsIn(StoreName.Root, _root) });
        }

        private static string[] Thumbprints(params X509Certificate2[] certificates)
        {
            // Sorting makes the comparison independent of the order in which a store lists its
            // certificates.
            return certificates.Select(cert => cert.Thumbprint).OrderBy(thumbprint => thumbprint).ToArray();
        }

        private static string[] Thumbprints(X509Certificate2Collection certificates)
        {
            return Thumbprints(certificates.Cast<X509Certificate2>().ToArray());
        }

        private static bool IsIn(StoreName storeName, X509Certificate2 certificate)
        {
            using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // With validOnly false, an expired or untrusted copy still counts as present.
                return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0;
            }
        }
    }
}
