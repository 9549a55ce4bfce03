using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ReactiveUI;
using Sytaro.Certificates;
using Sytaro.ConfigurationManager.ViewModels;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    /// <summary>
    /// NetworkConfiguration and the Certificate Bindings tab through the netsh stand-in, each test
    /// with a fresh state folder.
    /// </summary>
    public class NetworkConfigurationTests : IDisposable
    {
        /// <summary>
        /// One address by host name and one by IP, so that both kinds of binding are covered; ports
        /// appear without the scheme once stored.
        /// </summary>
        private const string HostAddress = "https://sytaro.test:8443/";
        private const string IPAddress = "https://127.0.0.1:9443/";
        /// <summary>
        /// A fixed application id that the bindings below are registered under and later filtered
        /// by.
        /// </summary>
        private static readonly Guid ApplicationId = new Guid("f8181093-640a-4b67-8dfc-129202675d42");
        private readonly string _state = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public NetworkConfigurationTests()
        {
            TestCertificates.UseStubs();
            Environment.SetEnvironmentVariable("NETSH_STUB_STATE", _state);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NETSH_STUB_STATE", null);
            if (Directory.Exists(_state))
            {
                Directory.Delete(_state, true);
            }
        }

        [Fact]
        public void CertificateBindings_ByHostAndByIP_AreAddedReadListedForTheirApplicationAndDeleted()
        {
            var host = new Uri(HostAddress);
            var ip = new Uri(IPAddress);
            NetworkConfiguration.AddCertificateBinding(host, ApplicationId, "aa11");
            NetworkConfiguration.AddCertificateBinding(ip, ApplicationId, "bb22");
            // This binding is registered under a random application id, so
            // GetCertificateBindings(ApplicationId) must leave it out.
            NetworkConfiguration.AddCertificateBinding(new Uri("https://other.test/"), Guid.NewGuid(), "cc33");
            // A second binding on the same host and port is refused, which shows up as an abnormal
            // exit rather than an exception.
            Assert.False(NetworkConfiguration.AddCertificateBinding(host, ApplicationId, "dd44").IsNormalExit);

            var byHost = NetworkConfiguration.GetCertificateBinding(host);
            var byIP = NetworkConfiguration.GetCertificateBinding(ip);
            Assert.True(byHost.PortHasBinding && byIP.PortHasBinding);
            Assert.Equal(new[] { "aa11", "bb22" }, new[] { byHost.CertificateHash, byIP.CertificateHash });

            var bindings = NetworkConfiguration.GetCertificateBindings(ApplicationId).Bindings
                .OrderBy(binding => binding.CertificateHash)
                .Select(binding => new[] { binding.HostnamePort, binding.IPPort, binding.CertificateHash });
            // Host bindings fill HostnamePort and leave IPPort null, and IP bindings do the
            // reverse; ordering by hash puts aa11 before bb22.
            Assert.Equal(new[] { new[] { "sytaro.test:8443", null, "aa11" }, new[] { null, "127.0.0.1:9443", "bb22" } }, bindings);

            NetworkConfiguration.DeleteCertificateBinding(host);
            NetworkConfiguration.DeleteCertificateBinding(ip);
            // After deletion, a lookup reports no binding instead of failing.
            Assert.False(NetworkConfiguration.GetCertificateBinding(host).PortHasBinding);
            Assert.False(NetworkConfiguration.GetCertificateBinding(ip).PortHasBinding);
        }

        [Fact]
        public void UrlReservation_IsAddedReadWithItsUserAndDeleted()
        {
            const string url = "http://+:8080/sytaro/";
            NetworkConfiguration.AddUrlReservation(url, "Everyone");
            var reservation = NetworkConfiguration.GetUrlReservation(url);
            Assert.True(reservation.UrlIsReserved);
            // The reservation reads back with the same URL text, including the + wildcard, and the
            // user it was granted to.
            Assert.Equal(new[] { url, "Everyone" }, new[] { reservation.ReservedURL, reservation.User });

            NetworkConfiguration.DeleteUrlReservation(url);
            Assert.False(NetworkConfiguration.GetUrlReservation(url).UrlIsReserved);
        }

        [Fact]
        public async Task CertificateBindingsTab_ListsThisProgramsBindingsWithTheirCertificate_AndRemovesOne()
        {
            using (var certificates = new TestCertificates())
            {
                var certificate = certificates.Create($"CN=bindings-{Guid.NewGuid():N}.test");
                certificates.Add(StoreName.My, certificate);
                // The thumbprint is passed in lowercase here and as is below, yet both bindings
                // must be matched to the same store certificate.
                NetworkConfiguration.AddCertificateBinding(new Uri(HostAddress), ApplicationId, certificate.Thumbprint.ToLowerInvariant());
                NetworkConfiguration.AddCertificateBinding(new Uri(IPAddress), ApplicationId, certificate.Thumbprint);
                var viewModel = new CertificateBindingsViewModel(null);

                // The IP address binding has no host name and port, so its address is built from the IP and port.
                await viewModel.GetCertificateBindingsCommand.Execute();
                // Each row joins Address with its certificate's thumbprint; a binding with no
                // matching certificate would give the address alone and fail the comparison.
                Assert.Equal(new[] { HostAddress + certificate.Thumbprint, IPAddress + certificate.Thumbprint },
                    viewModel.CertificateBindings.Select(binding => binding.Address + binding.Certificate?.Thumbprint));

                // Removing the first row (the host binding) leaves only the IP binding in the
                // list.
                await viewModel.RemoveCertificateBindingCommand.Execute(viewModel.CertificateBindings[0]);
                Assert.Equal(IPAddress, Assert.Single(viewModel.CertificateBindings).Address?.ToString());
            }
        }

        [Fact]
        public async Task CertificateBindingsTab_FailedLoad_IsHandledByTheViewModel()
        {
            var unhandled = new List<Exception>();
            // The global handler and PATH are saved here and restored in finally, because later
            // tests in the run depend on both.
            var defaultHandler = RxApp.DefaultExceptionHandler;
            var path = Environment.GetEnvironmentVariable("PATH");
            // Anything ReactiveUI would route to its default handler is collected here instead of
            // ending the test run.
            RxApp.DefaultExceptionHandler = Observer.Create<Exception>(unhandled.Add);
            // With a temp folder as the only PATH entry, netsh cannot be found and starting it
            // throws.
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
            try
            {
                // netsh cannot be started, so the load throws.
                var viewModel = new CertificateBindingsViewModel(null);
                // The exception reaches the caller awaiting Execute; the check that matters is
                // that nothing reached the default handler.
                await Assert.ThrowsAnyAsync<Exception>(async () => await viewModel.GetCertificateBindingsCommand.Execute());
                Assert.Empty(unhandled);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                RxApp.DefaultExceptionHandler = defaultHandler;
            }
        }
    }
}
