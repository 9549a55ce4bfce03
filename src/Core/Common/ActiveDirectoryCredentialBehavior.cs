/*
 * Where operators synchronised from Active Directory have their passwords checked. The names are
 * the text of the credentialbehavior setting.
 */
namespace Sytaro.Core.Common
{
    public enum ActiveDirectoryCredentialBehavior
    {
        ActiveDirectory,
        Local
    }
}
