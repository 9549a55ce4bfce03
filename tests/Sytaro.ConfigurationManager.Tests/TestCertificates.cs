/*
 * What the certificate tests share: the stubs folder first on PATH, so that "netsh" is the stand-in,
 * and certificates made with openssl (Mono cannot create them), loaded from PFX with their private
 * keys and put into the local machine's stores; Dispose takes out all it put there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sytaro.ConfigurationManager.Tests
{
    public sealed class TestCertificates : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();
        private readonly List<(StoreName, X509Certificate2)> _added = new List<(StoreName, X509Certificate2)>();

        public static void UseStubs()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "netsh")))
            {
                directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/netsh");
            }

            var stubs = Path.Combine(directory.FullName, "stubs") + Path.PathSeparator;
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs, StringComparison.Ordinal))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + path);
            }
        }

        /// <summary>
        /// A certificate for subject ("CN=..") with its private key, signed by issuer or else a
        /// self-signed authority; days -1 gives one that expired yesterday.
        /// </summary>
        public X509Certificate2 Create(string subject, X509Certificate2 issuer = null, int days = 365)
        {
            var name = Path.Combine(_folder, _files.Count.ToString());
            if (issuer == null)
            {
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -sha256 -days {days} -subj \"/{subject}\" -keyout {name}.key -out {name}.crt " +
                    "-addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign,digitalSignature");
            }
            else
            {
                var issuerName = _files[issuer.Thumbprint];
                OpenSsl($"req -new -newkey rsa:2048 -nodes -subj \"/{subject}\" -keyout {name}.key -out {name}.csr");
                OpenSsl($"x509 -req -sha256 -days {days} -set_serial 0x{Guid.NewGuid():N} -in {name}.csr -CA {issuerName}.crt -CAkey {issuerName}.key -out {name}.crt");
            }

            // Mono reads only the older PKCS#12 encryption.
            OpenSsl($"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: -inkey {name}.key -in {name}.crt -out {name}.pfx");
            var certificate = new X509Certificate2(name + ".pfx", "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            if (!KeyStaysInStore(certificate))
            {
                return Create(subject, issuer, days);
            }

            _files[certificate.Thumbprint] = name;
            return certificate;
        }

        public void Add(StoreName storeName, X509Certificate2 certificate)
        {
            _added.Add((storeName, certificate));
            Change(storeName, certificate, true);
        }

        public void Dispose()
        {
            foreach (var (storeName, certificate) in _added)
            {
                Change(storeName, certificate, false);
            }

            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Adds or removes the certificate. Mono's X509Store.Add drops the private key, and a stored
        /// certificate gets the key in the machine key container named by Mono.Security's hash of
        /// it, so under Mono the key is put there, or taken out, too.
        /// </summary>
        private static void Change(StoreName storeName, X509Certificate2 certificate, bool add)
        {
            using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                if (add)
                {
                    store.Add(certificate);
                }
                else
                {
                    store.Remove(certificate);
                }
            }

            if (Type.GetType("Mono.Runtime") != null && storeName == StoreName.My && certificate.HasPrivateKey)
            {
                var type = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security", true);
                var hash = (byte[])type.GetProperty("Hash").GetValue(Activator.CreateInstance(type, certificate.RawData));
                using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", ""), Flags = CspProviderFlags.UseMachineKeyStore }))
                {
                    if (add)
                    {
                        key.ImportParameters(certificate.GetRSAPrivateKey().ExportParameters(true));
                    }

                    key.PersistKeyInCsp = add;
                }
            }
        }

        /// <summary>
        /// Whether LocalMachine\My hands the certificate back with its private key. Under Mono about
        /// one key in twenty does not come back, the same keys every time, so Create makes another then.
        /// </summary>
        private static bool KeyStaysInStore(X509Certificate2 certificate)
        {
            Change(StoreName.My, certificate, true);
            try
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var stored = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
                    return stored.Count > 0 && stored[0].HasPrivateKey;
                }
            }
            finally
            {
                Change(StoreName.My, certificate, false);
            }
        }

        private static void OpenSsl(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"openssl {arguments}: {error}");
                }
            }
        }
    }
}
