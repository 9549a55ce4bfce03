/*
 * Stand-in for the IdentityServer3 client models, which no registry here serves, so that the
 * program builds and its Web API client list runs off Windows (see README). Only the members the
 * program uses: a Client with its id, name, secrets, flow, token type, scopes and Enabled, and a
 * Secret that holds its value. Windows builds use the real package instead.
 */
using System.Collections.Generic;

namespace IdentityServer3.Core.Models
{
    public enum Flows
    {
        ClientCredentials
    }

    public enum AccessTokenType
    {
        Jwt
    }

    public class Secret
    {
        public Secret()
        {
        }

        public Secret(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }

    public class Client
    {
        public bool Enabled { get; set; } = true;
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public List<Secret> ClientSecrets { get; set; } = new List<Secret>();
        public Flows Flow { get; set; }
        public AccessTokenType AccessTokenType { get; set; }
        public List<string> AllowedScopes { get; set; } = new List<string>();
        public bool PrefixClientClaims { get; set; }
    }
}
