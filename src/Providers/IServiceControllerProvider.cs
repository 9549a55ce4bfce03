/*
 * What the shell and the tab view models use of ServiceControllerProvider: the service's status
 * and the settings read from its configuration file. Its properties raise PropertyChanged, so the
 * view models' WhenAnyValue chains follow them.
 */
using System.ComponentModel;
using System.Reactive;
using System.ServiceProcess;
using ReactiveUI;
using Sytaro.Core.Common;

namespace Sytaro.ConfigurationManager.Providers
{
    public interface IServiceControllerProvider : INotifyPropertyChanged
    {
        ReactiveCommand<Unit, ServiceControllerStatus> UpdateServerStatus { get; }
        ServiceControllerStatus? CurrentServiceControllerStatus { get; set; }
        string ConfigurationFilePath { get; }
        string ServicePath { get; }
        string ServerVersion { get; }
        string DatabaseServer { get; }
        string DatabaseName { get; }
        string ConfiguredHostName { get; }
        int ConfiguredServiceSecuredPort { get; }
        int ConfiguredServiceUnsecuredPort { get; }
        string ConfiguredIdentityAuthorityUrl { get; }
        string ConfiguredIdentityClientSecret { get; }
        string ConfiguredLogFilePath { get; }
        int ConfiguredLogFileLimit { get; }
        int ConfiguredLogLevel { get; }
        string FullWebAPIUrl { get; }
        string Domain { get; }
        string Username { get; }
        string Password { get; }
        int TimeToRefresh { get; }
        ActiveDirectoryDisableBehavior DisableBehave { get; }
        ActiveDirectoryCredentialBehavior CredentialBehavior { get; }
        string UserQuery { get; }
        string OpsQuery { get; }

        bool SetHostName(string newHostName);
    }
}
