/*
 * Backs an Active Directory settings tab. It mirrors the domain, credentials, sync interval,
 * behavior choices and user and ops queries from a service controller provider into bindable
 * properties, and it offers two commands. Saving first checks the credentials against the domain.
 * It then writes each value into an ActiveDirectory section of the provider's configuration file
 * and resets the last-sync entry. Syncing sends a custom command to the service by name and, on
 * success, opens a backup folder; both commands report success and failure through message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Splat;
using ReactiveUI;
using Sytaro.Core.UI;
using Sytaro.Core.Common;
using Sytaro.ActiveDirectory;
using Sytaro.Core.Helpers;
using Sytaro.ConfigurationManager.Providers;
using System.Windows;
using System.Reactive;
using System.ServiceProcess;
using System.Diagnostics;

namespace Sytaro.ConfigurationManager.ViewModels
{
    /// <summary>
    /// A routable tab view model whose property values come from the provider through subscriptions
    /// set up in the constructor. Of the mirrored properties, only Password can be set from outside
    /// this class.
    /// </summary>
    public class ActiveDirectoryConfigurationViewModel : TabReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Supplies the displayed values and the configuration file path used on save; it is
        /// assigned once, in the constructor.
        /// </summary>
        private IServiceControllerProvider _serviceControllerProvider;
        private string _domain;
        private string _username;
        private string _password;
        private int _timeToRefresh;
        private ActiveDirectoryDisableBehavior _disableBehave;
        private ActiveDirectoryCredentialBehavior _credBehave;
        private string _loadUserQuery;
        private string _loadOpsQuery;

        /// <summary>
        /// Yields true on success; any failure, including a rejected credential check, arrives
        /// through ThrownExceptions rather than as a false result.
        /// </summary>
        private readonly ReactiveCommand<Unit, bool> _saveSettings;
        private readonly ReactiveCommand<Unit, Unit> _syncActiveDirectoryCommand;

        #region Properties
        public string Domain
        {
            get { return _domain; }
            private set { this.RaiseAndSetIfChanged(ref _domain, value); }
        }
        public string Username
        {
            get { return _username; }
            private set { this.RaiseAndSetIfChanged(ref _username, value); }
        }
        public string Password
        {
            get { return _password; }
            set { this.RaiseAndSetIfChanged(ref _password, value); }
        }
        public int TimeToRefresh
        {
            get { return _timeToRefresh; }
            private set { this.RaiseAndSetIfChanged(ref _timeToRefresh, value); }
        }
        public ActiveDirectoryDisableBehavior DisableBehavior
        {
            get { return _disableBehave; }
            private set { this.RaiseAndSetIfChanged(ref _disableBehave, value); }
        }
        public ActiveDirectoryCredentialBehavior CredentialBehavior
        {
            get { return _credBehave; }
            private set { this.RaiseAndSetIfChanged(ref _credBehave, value); }
        }
        /// <summary>
        /// Rebuilt from the enum on each get, so selection lists see every defined value of
        /// ActiveDirectoryDisableBehavior.
        /// </summary>
        public IEnumerable<ActiveDirectoryDisableBehavior> DisableBehaveValues
        {
            get
            {
                return Enum.GetValues(typeof(ActiveDirectoryDisableBehavior)).Cast<ActiveDirectoryDisableBehavior>();
            }
        }
        public IEnumerable<ActiveDirectoryCredentialBehavior> CredBehaveValues
        {
            get
            {
                return Enum.GetValues(typeof(ActiveDirectoryCredentialBehavior)).Cast<ActiveDirectoryCredentialBehavior>();
            }
        }
        public string LoadUserQuery
        {
            get { return _loadUserQuery; }
            private set { this.RaiseAndSetIfChanged(ref _loadUserQuery, value); }
        }
        public string LoadOpsQuery
        {
            get { return _loadOpsQuery; }
            private set { this.RaiseAndSetIfChanged(ref _loadOpsQuery, value); }
        }
        public ReactiveCommand<Unit, bool> SaveSettings
        {
            get => _saveSettings;
        }
        public ReactiveCommand<Unit, Unit> SyncActiveDirectoryCommand
        {
            get => _syncActiveDirectoryCommand;
        }
        #endregion

        public ActiveDirectoryConfigurationViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
        {
            HostScreen = hostScreen;
            // A provider passed in explicitly wins; otherwise one is resolved from the Splat
            // service locator.
            _serviceControllerProvider = serviceControllerProvider ?? Locator.Current.GetService<IServiceControllerProvider>();

            Title = "Active Directory Config";

            //watch for host changes
            this.WhenAnyValue(x => x._serviceControllerProvider.Domain).Subscribe(domain => { Domain = domain;});
            // Each subscription copies the provider's current value, and each later change, into
            // the matching property, so the tab shows the host's settings. No value flows back to
            // the provider this way.
            this.WhenAnyValue(x => x._serviceControllerProvider.Username).Subscribe(username => { Username = username; });
            this.WhenAnyValue(x => x._serviceControllerProvider.Password).Subscribe(password => { Password = password; });
            this.WhenAnyValue(x => x._serviceControllerProvider.TimeToRefresh).Subscribe(ttr => { TimeToRefresh = ttr; });
            this.WhenAnyValue(x => x._serviceControllerProvider.DisableBehave).Subscribe(disablebehavior => { DisableBehavior = disablebehavior; });
            this.WhenAnyValue(x => x._serviceControllerProvider.CredentialBehavior).Subscribe(credbehavior => { CredentialBehavior = credbehavior; });
            this.WhenAnyValue(x => x._serviceControllerProvider.UserQuery).Subscribe(userquery => { LoadUserQuery = userquery; });
            this.WhenAnyValue(x => x._serviceControllerProvider.OpsQuery).Subscribe(opsquery => { LoadOpsQuery = opsquery; });

            //Operations
            _saveSettings = ReactiveCommand.Create(() => {
                //check for valid information
                var validateVal = ADIntegration.ValidateCredentials(Username, DPAPIEncryption.ToSecureString(Password), Domain);
                // Any nonzero result from ValidateCredentials counts as failure and is put in the
                // message as the LDAP error code. Throwing here stops the command before anything
                // is written to the configuration file.
                if (validateVal != 0)
                {
                    throw new Exception("Cannot verify credentials! Check Domain, Username, and Password. LDAP ERR: " + validateVal);
                }

                //create/update section
                ServiceControllerProvider.AddUpdateSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory");
                //update domain
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "domain", Domain);
                //update username
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "username", Username);
                //update password
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "password", DPAPIEncryption.EncryptString(DPAPIEncryption.ToSecureString(Password)));
                //update ttr
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "timetosync", TimeToRefresh.ToString());
                //update disablebehavior
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "disablebehavior", DisableBehavior.ToString());
                //update credentialbehavior
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "credentialbehavior", CredentialBehavior.ToString());
                //update userquery
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "userquery", LoadUserQuery);
                //update opsquery
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "opquery", LoadOpsQuery);
                //reset last sync
                ServiceControllerProvider.SetConfigurationValueAppSettingsSection(_serviceControllerProvider.ConfigurationFilePath, "ActiveDirectory", "lastsync", "19700101000000.0Z");
                // By this point every value is under the ActiveDirectory section: the password in
                // DPAPI-encrypted form, the number and enums as strings, and lastsync reset to a
                // fixed value.
                return true;
            });
            // Runs only after a save completes; as the message says, the settings take effect once
            // the service restarts.
            _saveSettings.Subscribe(x => {
                MessageBox.Show($"The Active Directory setting changes have been saved. The service will need restarted for these changes to take effect. ");
            });
            // Receives the credential failure thrown above and any error from the configuration
            // writes. A write that fails partway leaves the values written before it in the file.
            _saveSettings.ThrownExceptions.Subscribe(ex => {
                MessageBox.Show($"Error changing Active Directory settings: {ex.Message}");
            });

            // Opens a controller for the service by its configured name, sends custom command 201
            // and disposes the controller. Errors, such as a missing or stopped service, go to
            // ThrownExceptions.
            _syncActiveDirectoryCommand = ReactiveCommand.CreateFromTask(async () => {
                //have service sync Active directory
                using (var sc = new ServiceController(ServiceControllerProvider.SYTARO_SERVICE_NAME))
                {
                    sc.ExecuteCommand(201);
                }

            });
            // Runs once the command has been sent without error; it then starts a process on the
            // backup path.
            _syncActiveDirectoryCommand.Subscribe(_ =>
            {
                MessageBox.Show("Active Directory Sync Attempt Completed", "Sync Result", MessageBoxButton.OK);
                //backup folder
                Process.Start(FileStorageHelper.QuaviViaServerBackupPath);
            });
            // Shows the exception text when the service cannot be reached or cannot take the
            // command.
            _syncActiveDirectoryCommand.ThrownExceptions.Subscribe(ex =>
            {
                MessageBox.Show(ex.Message, "Error Syncing Active Directory", MessageBoxButton.OK);
            });

        }
        /// <summary>
        /// The screen that hosts this view model for routing, set once in the constructor.
        /// </summary>
        public IScreen HostScreen { get; private set; }
        /// <summary>
        /// Fixed route segment that identifies this tab when the router navigates to it.
        /// </summary>
        public string UrlPathSegment
        {
            get { return "ActiveDirectoryConfiguration"; }
        }
    }
}
