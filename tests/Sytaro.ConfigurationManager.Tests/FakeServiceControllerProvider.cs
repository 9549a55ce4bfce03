/*
 * Implements IServiceControllerProvider with plain settable properties and no logic. View models
 * can then be built in tests with whatever server configuration values a test assigns, and nothing
 * reads the real service or its files.
 */
using System.Reactive;
using System.ServiceProcess;
using ReactiveUI;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.Core.Common;

namespace Sytaro.ConfigurationManager.Tests
{
    /// <summary>
    /// Stands in for ServiceControllerProvider, which cannot be built under Mono.
    /// </summary>
    public class FakeServiceControllerProvider : ReactiveObject, IServiceControllerProvider
    {
        /// <summary>
        /// Stays null unless a test assigns a command; nothing here creates one.
        /// </summary>
        public ReactiveCommand<Unit, ServiceControllerStatus> UpdateServerStatus { get; set; }
        /// <summary>
        /// Nullable, so a test can leave the service status unknown.
        /// </summary>
        public ServiceControllerStatus? CurrentServiceControllerStatus { get; set; }
        public string ConfigurationFilePath { get; set; }
        public string ServicePath { get; set; }
        public string ServerVersion { get; set; }
        public string DatabaseServer { get; set; }
        public string DatabaseName { get; set; }
        public string ConfiguredHostName { get; set; }
        public int ConfiguredServiceSecuredPort { get; set; }
        public int ConfiguredServiceUnsecuredPort { get; set; }
        public string ConfiguredIdentityAuthorityUrl { get; set; }
        public string ConfiguredIdentityClientSecret { get; set; }
        public string ConfiguredLogFilePath { get; set; }
        public int ConfiguredLogFileLimit { get; set; }
        public int ConfiguredLogLevel { get; set; }
        public string FullWebAPIUrl { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int TimeToRefresh { get; set; }
        public ActiveDirectoryDisableBehavior DisableBehave { get; set; }
        public ActiveDirectoryCredentialBehavior CredentialBehavior { get; set; }
        /// <summary>
        /// The queries the Active Directory view model copies when it is constructed.
        /// </summary>
        public string UserQuery { get; set; }
        public string OpsQuery { get; set; }

        /// <summary>
        /// Always reports failure and leaves ConfiguredHostName unchanged.
        /// </summary>
        public bool SetHostName(string newHostName) => false;
    }
}
