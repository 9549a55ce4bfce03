/*
 * Drives a screen that shows the state of one Windows service and offers actions on it: start,
 * stop, export a client configuration file, trigger a database backup, zip the service's config
 * file, open the log folder and zip the logs. The constructor mirrors the provider's status, path,
 * version and database properties into read-only reactive properties. The mirrored status gates
 * the start and stop commands and feeds the ServerStatus text and the IsRunning, IsStopped and
 * IsInTransition flags. Each command reports its result or error in a message box subscribed to
 * its output or ThrownExceptions, and several open folder or save dialogs from inside the command
 * body.
 */
using Microsoft.Win32;
using Sytaro.Certificates;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.Core.Helpers;
using Sytaro.Core.UI;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

namespace Sytaro.ConfigurationManager.ViewModels
{
    public class ServerStatusViewModel : TabReactiveObject, IRoutableViewModel
    {
   

        /// <summary>
        /// Appended to ServicePath to locate the server executable, whose .config file holds the
        /// settings read here, and removed from the service's registered path to get its install
        /// folder.
        /// </summary>
        private static string SERVEREXENAME = "Sytaro.ServiceHost.Console.exe";
        /// <summary>
        /// Service name used both to check that the service is installed and to open a
        /// ServiceController on it.
        /// </summary>
        public const string SYTARO_SERVICE_NAME = "SytaroService";
        private string _serverStatus;
        private readonly ObservableAsPropertyHelper<string> _servicePath;
        private readonly ObservableAsPropertyHelper<string> _serverVersion;
        private readonly ObservableAsPropertyHelper<string> _databaseServer;
        private readonly ObservableAsPropertyHelper<string> _databaseName;
        /// <summary>
        /// Null stands for a service that was not found; the status subscription turns it into the
        /// not-found text and the derived flags treat it as neither running nor stopped.
        /// </summary>
        private readonly ObservableAsPropertyHelper<ServiceControllerStatus?> _currentServiceControllerStatus;
        private ObservableAsPropertyHelper<bool> _isRunning;
        private ObservableAsPropertyHelper<bool> _isStopped;
        private ObservableAsPropertyHelper<bool> _isInTransition;


        private string _logFilePath;
        private readonly ReactiveCommand<Unit, Unit> _startServiceCommand;
        private readonly ReactiveCommand<Unit, Unit> _stopServiceCommand;
        private readonly ReactiveCommand<Unit, Unit> _exportClientConfigurationCommand;
        private readonly ReactiveCommand<Unit, Unit> _backupDatabaseCommand;
        private readonly ReactiveCommand<Unit, string> _backupConfigCommand;
        private readonly ReactiveCommand<Unit, string> _viewLogsCommand;
        private readonly ReactiveCommand<Unit, string> _exportLogsCommand;
        /// <summary>
        /// Source of every mirrored value below; it is either passed in or resolved from Splat's
        /// Locator.
        /// </summary>
        private IServiceControllerProvider _serviceControllerProvider;

        public string ServerStatus
        {
            get => _serverStatus;
            set => this.RaiseAndSetIfChanged(ref _serverStatus, value);
        }

        /// <summary>
        /// Joined to SERVEREXENAME by plain string concatenation, so the value has to end with a
        /// directory separator for the executable path to be correct.
        /// </summary>
        public string ServicePath => _servicePath.Value;
        public string ServerVersion => _serverVersion.Value;
        public string DatabaseServer => _databaseServer.Value;
        public string DatabaseName => _databaseName.Value;
        public ServiceControllerStatus? CurrentServiceControllerStatus => _currentServiceControllerStatus.Value;
        /// <summary>
        /// Read only when the export command runs, so changing it affects the next export and not
        /// one already written.
        /// </summary>
        private bool _includeRootCertificateExport = false;
        public bool IncludeRootCertificateExport
        {
            get => _includeRootCertificateExport;
            set => this.RaiseAndSetIfChanged(ref _includeRootCertificateExport, value);
        }

        public bool IsRunning => _isRunning.Value;
        public bool IsStopped => _isStopped.Value;
        public bool IsInTransition => _isInTransition.Value;
        public string LogFilePath
        {
            get => _logFilePath;
            set => this.RaiseAndSetIfChanged(ref _logFilePath, value);
        }

        public ReactiveCommand<Unit, Unit> StartServiceCommand => _startServiceCommand;
        public ReactiveCommand<Unit, Unit> StopServiceCommand => _stopServiceCommand;
        public ReactiveCommand<Unit, Unit> ExportClientConfigurationCommand => _exportClientConfigurationCommand;
        public ReactiveCommand<Unit, Unit> BackupDatabaseCommand => _backupDatabaseCommand;
        public ReactiveCommand<Unit, string> BackupConfigCommand => _backupConfigCommand;
        public ReactiveCommand<Unit, string> ViewLogsCommand => _viewLogsCommand;
        public ReactiveCommand<Unit, string> ExportLogsCommand => _exportLogsCommand;


        /// <summary>
        /// The provider must raise property-change notifications for the WhenAnyValue chains on its
        /// members to pick up later changes.
        /// </summary>
        public ServerStatusViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
        {
            HostScreen = hostScreen;
            _serviceControllerProvider = serviceControllerProvider ?? Locator.Current.GetService<IServiceControllerProvider>();

            Title = "Server Status";

            this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredHostName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Subscribe(x =>
                {
                });


            // Each of these chains observes a property on the provider and exposes its latest
            // value through a read-only property on this class.
            this.WhenAnyValue(x => x._serviceControllerProvider.CurrentServiceControllerStatus)
              .ToProperty(this, x => x.CurrentServiceControllerStatus, out _currentServiceControllerStatus, scheduler: null);
            this.WhenAnyValue(x => x._serviceControllerProvider.ServicePath)
                .ToProperty(this, x => x.ServicePath, out _servicePath, scheduler: null);
            this.WhenAnyValue(x => x._serviceControllerProvider.ServerVersion)
                .ToProperty(this, x => x.ServerVersion, out _serverVersion, scheduler: null);
            this.WhenAnyValue(x => x._serviceControllerProvider.DatabaseServer)
                .ToProperty(this, x => x.DatabaseServer, out _databaseServer, scheduler: null);
            this.WhenAnyValue(x => x._serviceControllerProvider.DatabaseName)
                .ToProperty(this, x => x.DatabaseName, out _databaseName, scheduler: null);


            // Start is enabled only for Stopped; a null (not found) or any pending status keeps it
            // disabled.
            var canStartService = this.WhenAnyValue(x => x.CurrentServiceControllerStatus, (x => x == ServiceControllerStatus.Stopped));

            _startServiceCommand = ReactiveCommand.Create(() =>
            {
                // Reading Status on a ServiceController for a service that does not exist throws,
                // so this check turns a missing service into a silent no-op.
                if (ServiceController.GetServices().Any(s => s.ServiceName == SYTARO_SERVICE_NAME))

                {
                    using (ServiceController sc = new ServiceController(SYTARO_SERVICE_NAME))
                    {
                        // Paused is accepted here even though canStartService only allows Stopped,
                        // because the real status is read again at run time and may differ from
                        // the mirrored one. Start returns without waiting for the service to reach
                        // Running.
                        if (sc.Status == ServiceControllerStatus.Stopped ||
                            sc.Status == ServiceControllerStatus.Paused)
                            sc.Start();
                    }
                }
            }, canStartService);

            // Errors such as lacking rights to control the service arrive here instead of escaping
            // the command.
            _startServiceCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error Starting Service", MessageBoxButton.OK); });

            // Stop is enabled only while the mirrored status is Running.
            var canStopService = this.WhenAnyValue(x => x.CurrentServiceControllerStatus, x => x == ServiceControllerStatus.Running);

            _stopServiceCommand = ReactiveCommand.Create(() =>
            {
                if (ServiceController.GetServices().Any(s => s.ServiceName == SYTARO_SERVICE_NAME))
                {
                    using (ServiceController sc = new ServiceController(SYTARO_SERVICE_NAME))
                    {
                        // The live status is checked again, so a service that changed state after
                        // the button was enabled is left alone.
                        if (sc.Status == ServiceControllerStatus.Running)
                            sc.Stop();
                    }
                }
            }, canStopService);

            _stopServiceCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error Stopping Service", MessageBoxButton.OK); });

            // No canExecute is given, so the export is always enabled and reports a missing server
            // config through the exception handler below.
            _exportClientConfigurationCommand = ReactiveCommand.Create(() =>
            {
                LoadServerConfiguration(IncludeRootCertificateExport);
            });

            _exportClientConfigurationCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error Creating Server Configuration", MessageBoxButton.OK); });


            // Unlike start and stop there is no installed-service check, so a missing service
            // makes the ServiceController call throw and ends in the backup error handler.
            _backupDatabaseCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                using (ServiceController sc = new ServiceController(SYTARO_SERVICE_NAME))
                {
                    // Sends the custom command code to the service; the backup itself is done by
                    // the service's own handler for that code.
                    sc.ExecuteCommand(200);
                }
            });

            // Runs once the command body returns and opens the backup folder in the shell by
            // starting the folder path directly.
            _backupDatabaseCommand.Subscribe(_ =>
            {
                MessageBox.Show($"Database Backup Completed\n\n\nDatabase backup files can be found in: \n{FileStorageHelper.QuaviViaServerBackupPath}", "Backup Result", MessageBoxButton.OK);
                Process.Start(FileStorageHelper.QuaviViaServerBackupPath);
            });

            _backupDatabaseCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error Creating Backup", MessageBoxButton.OK); });

            // Every path returns a message string, which the subscriber below shows; only
            // unexpected exceptions, such as file access errors, go to ThrownExceptions.
            _backupConfigCommand = ReactiveCommand.CreateFromTask<string>(async () =>
            {
                string configFilePath = _serviceControllerProvider.ConfigurationFilePath;
                if (!string.IsNullOrEmpty(configFilePath))
                {
                    string folderPath = GetFolderPath();
                    if (!string.IsNullOrWhiteSpace(folderPath))
                    {
                        // The name keeps the config file's own name and adds a 14-digit local
                        // timestamp, so "app.config" becomes "app.config_" plus the digits plus
                        // ".zip".
                        string zipFileName = $"{Path.GetFileName(configFilePath)}_{DateTime.Now:yyyyMMddHHmmss}.zip";
                        string zipFilePath = $"{folderPath}\\{zipFileName}";
                        // FileMode.Create overwrites a zip of the same name, which can only happen
                        // for two backups in the same second to the same folder.
                        using (FileStream fs = new FileStream(zipFilePath, FileMode.Create))
                        using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
                        {
                            // The entry name is the bare file name, so the archive holds one file
                            // at its root.
                            zip.CreateEntryFromFile(configFilePath, Path.GetFileName(configFilePath));
                        }
                    }
                    else
                    {
                        this.Log().Error($"No file path was provided to save config.");
                        return "No file path was provided.";
                    }
                }
                else
                {
                    this.Log().Error($"Unable to find config file path");
                    return "Unable to find config file path";
                }
                return "Config successfully backed up to selected location.";
            });

            _backupConfigCommand.Subscribe(result => { MessageBox.Show(result); });
            _backupConfigCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error backing up config", MessageBoxButton.OK); });

            // Exceptions inside the body are caught and returned as the message, so the
            // ThrownExceptions handler below only sees failures outside this try block.
            _viewLogsCommand = ReactiveCommand.CreateFromTask<string>(async () =>
            {
                try
                {
                    // Stored in LogFilePath, which raises a change notification before the folder
                    // is opened.
                    LogFilePath = _serviceControllerProvider.ConfiguredLogFilePath;
                    string logDirectory = Path.GetDirectoryName(LogFilePath);
                    string cmd = "explorer.exe";
                    string arg = "";

                    // A missing log directory ends the command with a message and starts no
                    // process.
                    if (!Directory.Exists(logDirectory))
                    {
                        return "Unable to find log file path";
                    }

                    DirectoryInfo directory = new DirectoryInfo(logDirectory);
                    // Picks the most recently written file whose name contains "ServerLog";
                    // Contains is case-sensitive, so a file named "serverlog.txt" would not match.
                    FileInfo latestFile = directory.GetFiles().Where(x => x.Name.Contains("ServerLog")).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                    if (latestFile != null)
                    {
                        // The explorer switches open a window with the chosen file selected inside
                        // the log folder.
                        arg = $"/e, /select, \"{logDirectory}\\{latestFile}";
                    }
                    else
                    {
                        // With no matching log file the folder itself is selected instead.
                        arg = $"/e, /select, \"{logDirectory}";
                    }
                    Process.Start(cmd, arg);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
                // An empty string means success; the subscriber skips the message box for it and
                // only logs completion.
                return string.Empty;
            });

            _viewLogsCommand.Subscribe(result =>
            {
                if (result != string.Empty)
                {
                    MessageBox.Show(result);
                }
                this.Log().Debug("View Logs Complete");
            });
            _viewLogsCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error Opening Log path", MessageBoxButton.OK); });

            // Follows the same flow as the config backup but zips the whole directory that
            // contains the configured log file.
            _exportLogsCommand = ReactiveCommand.CreateFromTask<string>(async () =>
            {
                LogFilePath = _serviceControllerProvider.ConfiguredLogFilePath;
                if (!string.IsNullOrEmpty(LogFilePath))
                {
                    string folderPath = GetFolderPath();
                    if (!string.IsNullOrWhiteSpace(folderPath))
                    {
                        // Fixed prefix plus the same 14-digit local timestamp format as the config
                        // backup.
                        string zipFileName = $"QuaviViaServerLogs_{DateTime.Now:yyyyMMddHHmmss}.zip";
                        string zipFilePath = $"{folderPath}\\{zipFileName}";
                        // Zips every file under the log directory, including subfolders, using the
                        // shared-read helper below.
                        SafelyCreateZipFromDirectory(Path.GetDirectoryName(LogFilePath), zipFilePath);
                    }
                    else
                    {
                        this.Log().Error($"No file path was provided to save logs.");
                        return "No file path was provided.";
                    }
                }
                else
                {
                    this.Log().Error($"Unable to find log file path");
                    return "Unable to find log file path";
                }

                return "Logs successfully backed up to selected location.";
            });

            _exportLogsCommand.Subscribe(result =>
            {
                MessageBox.Show(result);
                this.Log().Debug("Export Logs Complete");
            });
            _exportLogsCommand.ThrownExceptions.Subscribe(ex => { MessageBox.Show(ex.Message, "Error Saving Logs", MessageBoxButton.OK); });

            // Translates each status into display text; the default branch covers the remaining
            // states, ContinuePending and PausePending.
            this.WhenAnyValue(x => x.CurrentServiceControllerStatus).Subscribe(status =>
            {
                if (!status.HasValue)
                    ServerStatus = "Sytaro Service Not Found";
                else
                {
                    switch (status.Value)
                    {
                        case ServiceControllerStatus.Running:
                            ServerStatus = "Running";
                            break;
                        case ServiceControllerStatus.Stopped:
                            ServerStatus = "Stopped";
                            break;
                        case ServiceControllerStatus.Paused:
                            ServerStatus = "Paused";
                            break;
                        case ServiceControllerStatus.StopPending:
                            ServerStatus = "Stopping";
                            break;
                        case ServiceControllerStatus.StartPending:
                            ServerStatus = "Starting";
                            break;
                        default:
                            ServerStatus = "Status Changing";
                            break;
                    }
                    // Writes the status back to the provider only when a status exists; a null
                    // status leaves the provider untouched.
                    _serviceControllerProvider.CurrentServiceControllerStatus = status;
                }
            });

            // Comparing the nullable status with an enum value gives false for null, so a missing
            // service yields IsRunning false.
            this.WhenAnyValue(x => x.CurrentServiceControllerStatus, s => s == ServiceControllerStatus.Running)
                .ToProperty(this, x => x.IsRunning, out _isRunning, deferSubscription: false, scheduler: null);

            this.WhenAnyValue(x => x.CurrentServiceControllerStatus, s => s == ServiceControllerStatus.Stopped)
                .ToProperty(this, x => x.IsStopped, out _isStopped, deferSubscription: false, scheduler: null);

            // A null status passes both inequality tests, so a missing service counts as in
            // transition, as do Paused and every pending state.
            this.WhenAnyValue(x => x.CurrentServiceControllerStatus, s => s != ServiceControllerStatus.Running && s != ServiceControllerStatus.Stopped)
                .ToProperty(this, x => x.IsInTransition, out _isInTransition, deferSubscription: false, scheduler: null);
        }

        /// <summary>
        /// Queries WMI for all Win32_Service instances on a worker thread and returns the folder of
        /// the first one whose Name matches, or an empty string when none does.
        /// </summary>
        private Task<string> GetServiceInstallPathAsync()
        {
            return Task.Run(() =>
            {
                ManagementClass managementClass = new ManagementClass("Win32_Service");
                foreach (ManagementObject service in managementClass.GetInstances())
                {
                    if (service.GetPropertyValue("Name").ToString() == SYTARO_SERVICE_NAME)
                    {
                        // Surrounding quotes are trimmed and SERVEREXENAME removed, so a quoted
                        // path ending in that file name becomes its folder with the trailing
                        // separator kept.
                        return service.GetPropertyValue("PathName").ToString().Trim('"').Replace(SERVEREXENAME, "");
                    }
                }
                return string.Empty;
            });
        }

        /// <summary>
        /// Builds the archive by hand instead of using ZipFile.CreateFromDirectory so that each
        /// source file can be opened with FileShare.ReadWrite and read while another process still
        /// has it open for writing.
        /// </summary>
        private void SafelyCreateZipFromDirectory(string sourceDirectoryName, string zipFilePath)
        {
            using (FileStream zipToOpen = new FileStream(zipFilePath, FileMode.Create))
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(sourceDirectoryName, "*", SearchOption.AllDirectories))
                {
                    // Entry names are made relative to the source folder, so with source "C:\Logs"
                    // the file "C:\Logs\old\a.txt" becomes the entry "old\a.txt".
                    var relative = file.Substring(sourceDirectoryName.Length)
                                       .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var entry = archive.CreateEntry(relative);
                    // Copies the file's last write time onto the entry so the archive keeps the
                    // original timestamps.
                    entry.LastWriteTime = File.GetLastWriteTime(file);

                    using (var src = new FileStream(file,
                                                    FileMode.Open,
                                                    FileAccess.Read,
                                                    FileShare.ReadWrite))
                    using (var dst = entry.Open())
                        src.CopyTo(dst);
                }
            }
        }

        /// <summary>
        /// Reads five appSettings from the server executable's config, writes them as child
        /// elements of one root element in a new XML document, optionally adds the root
        /// certificate, and saves the document where the user chooses.
        /// </summary>
        private void LoadServerConfiguration(bool includeRootCert)
        {
            // OpenExeConfiguration appends ".config" to the executable path it is given, so this
            // reads the config file next to the server executable.
            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(ServicePath + SERVEREXENAME);
            // HasFile is false when no config file exists at that location, which is reported as
            // an exception and shown by the export command's error handler.
            if (configuration == null || !configuration.HasFile)
            {
                throw new Exception(
                $"Server configuration file cannot be found at {ServicePath + SERVEREXENAME}. Please ensure QuaviVia is properly installed");
            }
            // The settings indexer returns null for a missing key, and the .Value reads below then
            // throw, which also ends in the export error handler.
            KeyValueConfigurationElement castleServiceHost = configuration.AppSettings.Settings["ServiceHost"];
            KeyValueConfigurationElement castleServiceAuthorityUrl = configuration.AppSettings.Settings["IdentityAuthorityUrl"];
            KeyValueConfigurationElement castleServiceAuthorityClientSecret = configuration.AppSettings.Settings["IdentityClientSecret"];
            KeyValueConfigurationElement serviceSecurePort = configuration.AppSettings.Settings["ServiceSecurePort"];
            KeyValueConfigurationElement serviceUnsecuredPort = configuration.AppSettings.Settings["ServiceUnsecuredPort"];

            // Elements are appended in a fixed order: host, authority URL, client secret, secure
            // port, unsecured port, then the optional certificate.
            XmlDocument configurationDoc = new XmlDocument();
            XmlNode docNode = configurationDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            configurationDoc.AppendChild(docNode);
            XmlNode rootNode = configurationDoc.CreateElement("SytaroClientConfiguration");
            configurationDoc.AppendChild(rootNode);

            XmlNode hostNode = configurationDoc.CreateElement("Host");
            hostNode.InnerText = castleServiceHost.Value;
            rootNode.AppendChild(hostNode);

            XmlNode identityAuthorityUrlNode = configurationDoc.CreateElement("IdentityAuthorityUrl");
            identityAuthorityUrlNode.InnerText = castleServiceAuthorityUrl.Value;
            rootNode.AppendChild(identityAuthorityUrlNode);

            XmlNode identityClientSecretNode = configurationDoc.CreateElement("IdentityClientSecret");
            identityClientSecretNode.InnerText = castleServiceAuthorityClientSecret.Value;
            rootNode.AppendChild(identityClientSecretNode);

            XmlNode serviceSecurePortNode = configurationDoc.CreateElement("ServiceSecurePort");
            serviceSecurePortNode.InnerText = serviceSecurePort.Value;
            rootNode.AppendChild(serviceSecurePortNode);

            XmlNode serviceUnsecuredPortNode = configurationDoc.CreateElement("ServiceUnsecuredPort");
            serviceUnsecuredPortNode.InnerText = serviceUnsecuredPort.Value;
            rootNode.AppendChild(serviceUnsecuredPortNode);

            // The certificate element, when requested, is added after the five settings.
            if (includeRootCert)
            {
                string certString = GetBase64EncodedRootCertificate();
                if (certString != null)
                {
                    XmlNode base64EncodedRootCertNode = configurationDoc.CreateElement("Base64EncodedRootCertificate");
                    base64EncodedRootCertNode.InnerText = certString;
                    rootNode.AppendChild(base64EncodedRootCertNode);
                }
            }

            // The WPF SaveFileDialog returns a nullable bool; only an explicit true saves, so
            // cancelling writes nothing and shows no message.
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = "QuaviViaClientConfig";
            dlg.DefaultExt = ".proxml";
            dlg.Filter = "Sytaro Config(.proxml)|*.proxml";
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                configurationDoc.Save(dlg.FileName);
            }
        }

        /// <summary>
        /// Looks up the root certificate through CertificateManager and returns its PEM text, or an
        /// empty string when no certificate is returned.
        /// </summary>
        private string GetBase64EncodedRootCertificate()
        {
            var cert = CertificateManager.GetSytaroRootCertificate(false, false);
            if (cert != null)
            {
                return ExportToBase64String(cert);
            }
            return string.Empty;
        }


        /// <summary>
        /// Convert a certificate to a string in PEM format.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static string ExportToBase64String(X509Certificate cert)
        {
            // Builds the PEM text line by line, each line ending with Environment.NewLine.
            var builder = new StringBuilder();

            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            // InsertLineBreaks wraps the Base64 of the DER bytes every 76 characters.
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");
            return builder.ToString();
        }

        /// <summary>
        /// Runs the synchronous backup on a thread-pool thread so the caller can await it.
        /// </summary>
        private Task BackupDatabaseAsync(SqlConnectionStringBuilder connectionString, string backupFileName)
        {
            return Task.Run(() =>
            {
                BackupDatabase(connectionString, backupFileName);
            });
        }
        /// <summary>
        /// Backs up the database named by the builder's InitialCatalog; both names are passed as
        /// parameters, and the disk path is resolved on the database server's machine.
        /// </summary>
        private void BackupDatabase(SqlConnectionStringBuilder connectionString, string backupFileName)
        {
            using (SqlConnection connection = new SqlConnection(connectionString.ConnectionString))
            {
                string commandText = "BACKUP DATABASE @databaseName TO DISK = @backupFileName";
                using (SqlCommand command = new SqlCommand(commandText, connection))
                {
                    command.Parameters.AddWithValue("@databaseName", connectionString.InitialCatalog);
                    command.Parameters.AddWithValue("@backupFileName", backupFileName);
                    // The connection is opened only after the command is built and is closed when
                    // the using block disposes it.
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Returns the "CommonModelContext" connection string from the server executable's config;
        /// a missing entry makes the ConnectionString read throw.
        /// </summary>
        private string GetServersConnectionString()
        {
            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(ServicePath + SERVEREXENAME);
            ConnectionStringSettings commonDatabaseSetting = configuration.ConnectionStrings.CurrentConfiguration.ConnectionStrings.ConnectionStrings["CommonModelContext"];
            return commonDatabaseSetting.ConnectionString;
        }

        /// <summary>
        /// Uses the Windows Forms folder browser and returns an empty string when the user cancels
        /// or selects nothing, which callers treat as no destination chosen.
        /// </summary>
        private string GetFolderPath()
        {
            string filePath = "";
            using (System.Windows.Forms.FolderBrowserDialog browse = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = browse.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(browse.SelectedPath))
                {
                    filePath = browse.SelectedPath;
                }
            }
            return filePath;
        }

        /// <summary>
        /// Screen that hosts this view model for routing, set once in the constructor.
        /// </summary>
        public IScreen HostScreen { get; private set; }
        /// <summary>
        /// Route segment that identifies this view model to the router.
        /// </summary>
        public string UrlPathSegment => "ServerStatusViewModelConfiguration";
    }
}
