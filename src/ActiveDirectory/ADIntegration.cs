/*
 * Checks Active Directory credentials with an LDAP bind to the domain.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security;

namespace Sytaro.ActiveDirectory
{
    public static class ADIntegration
    {
        /// <summary>
        /// Returns 0 when the bind succeeds, else the LDAP error code.
        /// </summary>
        public static int ValidateCredentials(string username, SecureString password, string domain)
        {
            try
            {
                using (var connection = new LdapConnection(domain))
                {
                    connection.AuthType = AuthType.Negotiate;
                    connection.Bind(new NetworkCredential(username, password, domain));
                    return 0;
                }
            }
            catch (LdapException ex)
            {
                return ex.ErrorCode;
            }
        }
    }
}
