/*
 * Tests the Web API client list file and the view model that loads it. The provider writes one
 * default client when the file is missing, blank or holds an empty list, and returns stored
 * clients unchanged otherwise. xUnit builds a new instance for each test and calls Dispose after
 * it, so every test gets its own ServerConfigFolderBackup and its own temporary server config
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IdentityServer3.Core.Models;
using Newtonsoft.Json;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.ConfigurationManager.ViewModels;
using Sytaro.Core.Helpers;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class WebAPIConfigTests : IDisposable
    {
        private const string ClientsFile = "WebAPIClients.json";
        /// <summary>
        /// Every character a generated secret may contain. The digits 0 and 1 and the letters I, O,
        /// i, l and o are left out.
        /// </summary>
        private const string AllowedSecretChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz!#_@";

        private readonly ServerConfigFolderBackup _folder = new ServerConfigFolderBackup(ClientsFile);
        /// <summary>
        /// A GUID in the name keeps each test instance's server config file separate.
        /// </summary>
        private readonly string _serverConfig = Path.Combine(Path.GetTempPath(), $"webapi-{Guid.NewGuid():N}.config");

        public void Dispose()
        {
            _folder.Dispose();
            // File.Delete does nothing when the file was never written, as in the tests that don't
            // create it.
            File.Delete(_serverConfig);
        }

        /// <summary>
        /// Reads back what the provider saved, so a returned secret can be compared with the
        /// persisted one.
        /// </summary>
        private List<Client> ClientsInFile() =>
            JsonConvert.DeserializeObject<List<Client>>(File.ReadAllText(_folder.PathOf(ClientsFile)));

        [Fact]
        public void ViewModel_LoadsClientList_WhenWebAPIEnabledTurnsOn()
        {
            // Turning the switch on also writes it to the server's file (on Windows; under Mono the
            // writer cannot load), so the fake points at a file of its own.
            File.WriteAllText(_serverConfig, "<configuration><appSettings /></configuration>");
            var fake = new FakeServiceControllerProvider { ConfigurationFilePath = _serverConfig };
            var vm = new WebAPIConfigurationViewModel(null, fake);
            // The list starts empty; setting WebAPIEnabled is what loads it.
            Assert.Null(vm.ClientList);

            vm.WebAPIEnabled = true;

            Assert.Equal("quavivia_api", Assert.Single(vm.ClientList).ClientId);
            // The secret in memory must equal the stored one, which shows the generated client was
            // saved rather than made again.
            Assert.Equal(vm.ClientList.Single().ClientSecrets.Single().Value, ClientsInFile().Single().ClientSecrets.Single().Value);
        }

        [Fact]
        public void MissingFile_GetsOneDefaultClient_WithSecretOf25To34AllowedCharacters()
        {
            var client = Assert.Single(new WebAPIConfigProvider().GetWebAPIClientListConfig());

            Assert.Equal("quavivia_api", client.ClientId);
            Assert.Equal(Flows.ClientCredentials, client.Flow);
            Assert.Equal(new[] { "scope_api_full" }, client.AllowedScopes);
            Assert.Equal(client.ClientSecrets.Single().Value, ClientsInFile().Single().ClientSecrets.Single().Value);

            var provider = new WebAPIConfigProvider();
            // From 300 samples, the lengths seen must be exactly 25 to 34, each at least once and
            // none outside. No two secrets may be equal.
            var secrets = Enumerable.Range(0, 300)
                .Select(_ => provider.CreateDefaultClient().Single().ClientSecrets.Single().Value).ToList();
            Assert.All(secrets, s => Assert.True(s.All(AllowedSecretChars.Contains), s));
            Assert.Equal(Enumerable.Range(25, 10), secrets.Select(s => s.Length).Distinct().OrderBy(n => n));
            Assert.Equal(secrets.Count, secrets.Distinct().Count());
        }

        [Fact]
        public void ExistingClientsAreReturnedUnchanged_ButBlankFileOrEmptyListIsRewritten()
        {
            FileStorageHelper.EnsurePathsExist();
            var path = _folder.PathOf(ClientsFile);
            var stored = JsonConvert.SerializeObject(new[]
            {
                new Client { ClientId = "one", ClientSecrets = { new Secret("s1") } },
                new Client { ClientId = "two", Enabled = false }
            });
            // The exact JSON text is kept, so the check further down shows that reading the file
            // did not rewrite it.
            File.WriteAllText(path, stored);

            var clients = new WebAPIConfigProvider().GetWebAPIClientListConfig().ToList();
            Assert.Equal(new[] { "one", "two" }, clients.Select(c => c.ClientId));
            Assert.Equal("s1", clients[0].ClientSecrets.Single().Value);
            // Enabled false survives, so stored values are not replaced by defaults.
            Assert.False(clients[1].Enabled);
            Assert.Equal(stored, File.ReadAllText(path));

            // A whitespace-only file and an empty JSON array both get one freshly generated
            // default client, which is saved.
            foreach (var content in new[] { " \r\n", "[]" })
            {
                File.WriteAllText(path, content);
                var client = Assert.Single(new WebAPIConfigProvider().GetWebAPIClientListConfig());
                Assert.Equal("quavivia_api", client.ClientId);
                Assert.Equal(client.ClientSecrets.Single().Value, ClientsInFile().Single().ClientSecrets.Single().Value);
            }
        }
    }
}
