/*
 * Loads the web API client list from a JSON file in the server configuration folder. When that
 * file is missing, blank or holds an empty list, it writes one default client-credentials client
 * in its place and returns it. GetWebAPIClientListConfig is the entry point and calls
 * CreateDefaultClient, whose secret comes from CreateRandomPassword, which draws each random
 * number through NextSecureInt.
 */
using IdentityServer3.Core.Models;
using Newtonsoft.Json;
using Sytaro.Core.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Sytaro.ConfigurationManager.Providers
{
    public class WebAPIConfigProvider
    {
        private readonly string _jsonFilePath;

        public WebAPIConfigProvider()
        {
            // The path is read once here, so an instance keeps the folder it saw when it was
            // built, and every call shares it.
            _jsonFilePath = Path.Combine(FileStorageHelper.QuaviViaServerConfigPath, "WebAPIClients.json");
        }

        /// <summary>
        /// Create Default Client 
        /// </summary>
        public IEnumerable<Client> CreateDefaultClient()
        {
            List<Client> webAPIClients = new List<Client>();

            // Every call builds the client with a freshly drawn secret; tokens are JWTs and only
            // the scope_api_full scope is allowed.
            var client = new Client
            {
                ClientName = "QuaviVia API client",
                ClientId = "quavivia_api",
                ClientSecrets = new List<Secret>
                {
                    new Secret(CreateRandomPassword())
                },
                Flow = Flows.ClientCredentials,
                AccessTokenType = AccessTokenType.Jwt,
                AllowedScopes =
                {
                   "scope_api_full"
                },
                PrefixClientClaims = false
            };

            webAPIClients.Add(client);
            return webAPIClients;
        }

        private static string CreateRandomPassword()
        {
            // The set has no 0, 1, I, O, i, l or o.
            string allowedChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz!#_@";

            using (RandomNumberGenerator rd = RandomNumberGenerator.Create())
            {
                // NextSecureInt(rd, 10) gives 0 to 9, so the secret is 25 to 34 characters long.
                int passwordSize = 25 + NextSecureInt(rd, 10);

                char[] chars = new char[passwordSize];
                for (int i = 0; i < passwordSize; i++)
                {
                    chars[i] = allowedChars[NextSecureInt(rd, allowedChars.Length)];
                }

                return new string(chars);
            }
        }

        private static int NextSecureInt(RandomNumberGenerator rng, int maxExclusive)
        {
            // Four random bytes become an unsigned 32-bit value reduced modulo maxExclusive,
            // giving 0 to maxExclusive - 1; maxExclusive must be above zero, since zero makes the
            // modulo throw.
            byte[] buffer = new byte[4];
            rng.GetBytes(buffer);
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxExclusive);
        }

        public IEnumerable<Client> GetWebAPIClientListConfig()
        {
            IEnumerable<Client> webClients = null;
            // When the file is missing, the folder is created if needed, the default list is
            // written, and that same list is returned.
            if (!File.Exists(_jsonFilePath))
            {
                webClients = CreateDefaultClient();
                string jsonData = JsonConvert.SerializeObject(webClients, Formatting.Indented);
                FileStorageHelper.EnsurePathsExist();
                File.WriteAllText(_jsonFilePath, jsonData);
            }
            else
            {
                string fileData = File.ReadAllText(_jsonFilePath);
                if (!string.IsNullOrWhiteSpace(fileData))
                {
                    var deserializedClients = JsonConvert.DeserializeObject<IEnumerable<Client>>(fileData);
                    // Only a list with at least one client is returned as read, and the file is
                    // left untouched.
                    if (deserializedClients.Any()) // Only return if not empty
                    {
                        return deserializedClients;
                    }
                }

                // A blank file or an empty list ends up here and is overwritten with a new default
                // client.
                webClients = CreateDefaultClient();
                fileData = JsonConvert.SerializeObject(webClients, Formatting.Indented);
                File.WriteAllText(_jsonFilePath, fileData);
            }

            return webClients;
        }
    }
}
