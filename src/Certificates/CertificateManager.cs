/*
 * Creates the program's self-signed root certificate and the server certificates it signs, and
 * finds them in the local machine's personal store. A key that CertificateRequest makes lives
 * only in memory, so each certificate is stored as a copy imported from PFX with a persisted
 * machine key, which the HTTPS bindings can then use.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sytaro.Certificates
{
    public static class CertificateManager
    {
        private const string RootSubjectName = "Sytaro Root Certificate";
        private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

        public static X509Certificate2 CreateRootCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest($"CN={RootSubjectName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                {
                    var root = Persist(created);
                    CertificateStoreHelper.Add(StoreName.My, root);
                    CertificateStoreHelper.Add(StoreName.Root, new X509Certificate2(root.Export(X509ContentType.Cert)));
                    return root;
                }
            }
        }

        /// <summary>
        /// The root certificate with its private key from the personal store, or null when there is
        /// none. validOnly and excludeExpired filter as in FindCertificatesBySubjectName.
        /// </summary>
        public static X509Certificate2 GetSytaroRootCertificate(bool validOnly, bool excludeExpired)
        {
            return CertificateStoreHelper.FindCertificatesBySubjectName(RootSubjectName, validOnly, excludeExpired)
                .Cast<X509Certificate2>()
                .FirstOrDefault(cert => cert.HasPrivateKey && cert.Subject == cert.Issuer);
        }

        public static X509Certificate2 CreateServerCertificate(string host, X509Certificate2 root)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest($"CN={host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var alternativeNames = new SubjectAlternativeNameBuilder();
                alternativeNames.AddDnsName(host);
                request.CertificateExtensions.Add(alternativeNames.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(ServerAuthenticationOid) }, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));

                // The certificate must lie inside the root's validity.
                var now = DateTimeOffset.UtcNow;
                var notBefore = new DateTimeOffset(root.NotBefore) > now.AddDays(-1) ? new DateTimeOffset(root.NotBefore) : now.AddDays(-1);
                var notAfter = new DateTimeOffset(root.NotAfter) < now.AddYears(5) ? new DateTimeOffset(root.NotAfter) : now.AddYears(5);
                var serialNumber = new byte[16];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(serialNumber);
                }
                serialNumber[0] &= 0x7F;

                using (var signed = request.Create(root, notBefore, notAfter, serialNumber))
                using (var created = signed.CopyWithPrivateKey(rsa))
                {
                    var server = Persist(created);
                    CertificateStoreHelper.Add(StoreName.My, server);
                    return server;
                }
            }
        }

        /// <summary>
        /// The personal store's certificates that the root issued, the root left out.
        /// </summary>
        public static X509Certificate2Collection GetServerCertificates()
        {
            var servers = new X509Certificate2Collection();
            var root = GetSytaroRootCertificate(false, false);
            if (root == null)
            {
                return servers;
            }

            foreach (var cert in CertificateStoreHelper.Find(X509FindType.FindByIssuerDistinguishedName, root.Subject, false))
            {
                if (cert.Thumbprint != root.Thumbprint)
                {
                    servers.Add(cert);
                }
            }

            return servers;
        }

        private static X509Certificate2 Persist(X509Certificate2 certificate)
        {
            return new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string)null,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        }
    }
}
