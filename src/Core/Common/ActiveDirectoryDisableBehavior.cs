/*
 * What the service does with an operator whose Active Directory account is disabled. The names
 * are the text of the disablebehavior setting.
 */
namespace Sytaro.Core.Common
{
    public enum ActiveDirectoryDisableBehavior
    {
        Disable,
        Delete,
        Ignore
    }
}
