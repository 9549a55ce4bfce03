/*
 * Finds and removes certificates in the local machine's stores: the personal store (My) holds the
 * certificates with their private keys, the trusted root store (Root) the root's public copy.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Sytaro.Certificates
{
    public static class CertificateStoreHelper
    {
        public static X509Certificate2 LoadCertificateByThumbprint(string thumbprint)
        {
            var found = Find(X509FindType.FindByThumbprint, thumbprint, false);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The personal store's certificates whose subject name contains subjectName.
        /// </summary>
        public static X509Certificate2Collection FindCertificatesBySubjectName(string subjectName, bool validOnly, bool excludeExpired)
        {
            var found = Find(X509FindType.FindBySubjectName, subjectName, validOnly);
            if (excludeExpired)
            {
                var now = DateTime.Now;
                var current = new X509Certificate2Collection();
                foreach (var cert in found)
                {
                    if (cert.NotAfter > now)
                    {
                        current.Add(cert);
                    }
                }

                return current;
            }

            return found;
        }

        public static void RemoveCertificate(X509Certificate2 certificate, bool root)
        {
            Remove(StoreName.My, certificate);
            if (root)
            {
                Remove(StoreName.Root, certificate);
            }
        }

        internal static X509Certificate2Collection Find(X509FindType findType, object findValue, bool validOnly)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(findType, findValue, validOnly);
            }
            finally
            {
                store.Close();
            }
        }

        internal static void Add(StoreName storeName, X509Certificate2 certificate)
        {
            Change(storeName, store => store.Add(certificate));
        }

        private static void Remove(StoreName storeName, X509Certificate2 certificate)
        {
            Change(storeName, store => store.Remove(certificate));
        }

        private static void Change(StoreName storeName, Action<X509Store> change)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                change(store);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
