/*
 * Loads and edits the configuration file of an installed Windows service and exposes its values as
 * observable properties for a configuration UI. At construction a command finds the service's
 * install directory through WMI. Setting ServicePath, or an AlternateConfigPath taken from this
 * application's own settings, opens the service executable's .config file. Chained WhenAnyValue
 * subscriptions then copy the loaded Configuration, its custom name/value section and its
 * ActiveDirectory section into individual properties. Static helpers read and write single keys,
 * either through the System.Configuration API or by editing the XML directly, and SetHostName uses
 * them to rewrite the host in three places.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Xml;
using System.Windows;
using Sytaro.Core.Common;
using ReactiveUI;
using Splat;
using System.Reflection;

namespace Sytaro.ConfigurationManager.Providers
{
    /// <summary>
    /// Every public setter goes through RaiseAndSetIfChanged, so assigning a property is what moves
    /// data along: the WhenAnyValue subscriptions in the constructor react only to these
    /// notifications, and only when the value actually changes.
    /// </summary>
    public class ServiceControllerProvider : ReactiveObject, IServiceControllerProvider, IEnableLogger
    {
        /// <summary>
        /// Reads the current status of the Windows service; the command is created with a
        /// can-execute signal taken from ServiceExists.
        /// </summary>
        private readonly ReactiveCommand<Unit, ServiceControllerStatus> _updateServerStatus;
        private readonly ReactiveCommand<Unit, string> _getServicePathCommand;
        private readonly ReactiveCommand<Unit, string> _getServerVersionCommand;
        /// <summary>
        /// Runs SetHostName with the current ConfiguredHostName and yields whether all three writes
        /// succeeded.
        /// </summary>
        private readonly ReactiveCommand<Unit, bool> _changeHostName;
        /// <summary>
        /// Used both to build the config file path (directory + this name + ".config") and to strip
        /// the executable from the WMI service path, so both uses must agree on the file name.
        /// </summary>
        private static string SERVEREXENAME = "Sytaro.ServiceHost.Console.exe";
        public const string SYTARO_SERVICE_NAME = "SytaroService";
        public ReactiveCommand<Unit, ServiceControllerStatus> UpdateServerStatus => _updateServerStatus;
        public ReactiveCommand<Unit, string> GetServicePathCommand => _getServicePathCommand;
        public ReactiveCommand<Unit, string> GetServerVersionCommand => _getServerVersionCommand;
        public ReactiveCommand<Unit, bool> ChangeHostName => _changeHostName;

        /// <summary>
        /// Stays null until UpdateServerStatus has run successfully at least once.
        /// </summary>
        private ServiceControllerStatus? _currentServiceControllerStatus = null;
        public ServiceControllerStatus? CurrentServiceControllerStatus
        {
            get => _currentServiceControllerStatus;
            set => this.RaiseAndSetIfChanged(ref _currentServiceControllerStatus, value);
        }

        private string _configuredHostName;
        public string ConfiguredHostName
        {
            get => _configuredHostName;
            set => this.RaiseAndSetIfChanged(ref _configuredHostName, value);
        }

        private int _configuredServiceSecurePort = 0;
        public int ConfiguredServiceSecuredPort
        {
            get => _configuredServiceSecurePort;
            set => this.RaiseAndSetIfChanged(ref _configuredServiceSecurePort, value);
        }

        private int _configuredServiceUnsecuredPort = 0;
        public int ConfiguredServiceUnsecuredPort
        {
            get => _configuredServiceUnsecuredPort;
            set => this.RaiseAndSetIfChanged(ref _configuredServiceUnsecuredPort, value);
        }

        private string _configuredIdentityAuthorityUrl;
        public string ConfiguredIdentityAuthorityUrl
        {
            get => _configuredIdentityAuthorityUrl;
            set => this.RaiseAndSetIfChanged(ref _configuredIdentityAuthorityUrl, value);
        }

        private string _configuredIdentityClientSecret;
        public string ConfiguredIdentityClientSecret
        {
            get => _configuredIdentityClientSecret;
            set => this.RaiseAndSetIfChanged(ref _configuredIdentityClientSecret, value);
        }

        private string _configuredIdentityScopeSecret;
        public string ConfiguredIdentityScopeSecret
        {
            get => _configuredIdentityScopeSecret;
            set => this.RaiseAndSetIfChanged(ref _configuredIdentityScopeSecret, value);
        }

        private string _configuredLogFilePath;
        public string ConfiguredLogFilePath
        {
            get => _configuredLogFilePath;
            set => this.RaiseAndSetIfChanged(ref _configuredLogFilePath, value);
        }

        private int _configuredLogFileLimit = 0;
        public int ConfiguredLogFileLimit
        {
            get => _configuredLogFileLimit;
            set => this.RaiseAndSetIfChanged(ref _configuredLogFileLimit, value);
        }

        private int _configuredLogLevel = 0;
        public int ConfiguredLogLevel
        {
            get => _configuredLogLevel;
            set => this.RaiseAndSetIfChanged(ref _configuredLogLevel, value);
        }

        /// <summary>
        /// The opened Configuration of the service executable; a non-null value here triggers the
        /// subscription that fills the host, port, identity, web API and database properties.
        /// </summary>
        private System.Configuration.Configuration _currentConfiguration;
        public System.Configuration.Configuration CurrentConfiguration
        {
            get
            {
                return _currentConfiguration;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _currentConfiguration, value);
            }
        }

        /// <summary>
        /// Full path of the .config file currently loaded; it is assigned before
        /// CurrentConfiguration in both load branches, so the WebAPIPort write-back and SetHostName
        /// always target the same file that was read.
        /// </summary>
        private string _configurationFilePath;
        public string ConfigurationFilePath
        {
            get => _configurationFilePath;
            set => this.RaiseAndSetIfChanged(ref _configurationFilePath, value);
        }

        /// <summary>
        /// Result of GetConfigurationValues for the custom section, cast to NameValueCollection;
        /// assigning it feeds the log path, file limit and level properties.
        /// </summary>
        private NameValueCollection _sytaroConfiguration;
        public NameValueCollection SytaroConfiguration
        {
            get
            {
                return _sytaroConfiguration;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _sytaroConfiguration, value);
            }
        }

        private string _servicePath;
        /// <summary>
        /// Install directory of the service, ending in a path separator, because the config path is
        /// formed by plain concatenation; for example "C:\Svc\" gives "C:\Svc\" + exe name +
        /// ".config".
        /// </summary>
        public string ServicePath
        {
            get => _servicePath;
            set => this.RaiseAndSetIfChanged(ref _servicePath, value);
        }

        private string _serverVersion;
        public string ServerVersion
        {
            get => _serverVersion;
            set => this.RaiseAndSetIfChanged(ref _serverVersion, value);
        }
        private string _alternateConfigPath;
        /// <summary>
        /// When non-empty, this directory takes precedence over ServicePath for locating the config
        /// file, and the ServicePath branch ignores later changes.
        /// </summary>
        public string AlternateConfigPath
        {
            get => _alternateConfigPath;
            set => this.RaiseAndSetIfChanged(ref _alternateConfigPath, value);
        }

        /// <summary>
        /// The ActiveDirectory appSettings-style section; assigning a non-null collection fills
        /// Domain, Username, Password, TimeToRefresh, both behaviors and both queries.
        /// </summary>
        private KeyValueConfigurationCollection _activeDirectoryConfiguration = null;
        public KeyValueConfigurationCollection ActiveDirectoryConfiguration
        {
            get => _activeDirectoryConfiguration;
            set => this.RaiseAndSetIfChanged(ref _activeDirectoryConfiguration, value);
        }

        private string _domain = null;
        public string Domain
        {
            get => _domain;
            private set => this.RaiseAndSetIfChanged(ref _domain, value);
        }


        private string _username = null;
        public string Username
        {
            get => _username;
            private set => this.RaiseAndSetIfChanged(ref _username, value);
        }

        private string _password = null;
        public string Password
        {
            get => _password;
            private set => this.RaiseAndSetIfChanged(ref _password, value);
        }

        /// <summary>
        /// Parsed from the "timetosync" key; a value that is not an integer becomes 0.
        /// </summary>
        private int _timeToRefresh = 0;
        public int TimeToRefresh
        {
            get => _timeToRefresh;
            private set => this.RaiseAndSetIfChanged(ref _timeToRefresh, value);
        }

        /// <summary>
        /// Parsed case-insensitively from "disablebehavior"; an unrecognized name leaves the enum's
        /// zero value.
        /// </summary>
        private ActiveDirectoryDisableBehavior _disableBehave;
        public ActiveDirectoryDisableBehavior DisableBehave
        {
            get => _disableBehave;
            private set => this.RaiseAndSetIfChanged(ref _disableBehave, value);
        }

        private ActiveDirectoryCredentialBehavior _credBehave;
        public ActiveDirectoryCredentialBehavior CredentialBehavior
        {
            get => _credBehave;
            private set => this.RaiseAndSetIfChanged(ref _credBehave, value);
        }

        private string _userQuery;
        public string UserQuery
        {
            get => _userQuery;
            private set => this.RaiseAndSetIfChanged(ref _userQuery, value);
        }

        private string _opQuery;
        public string OpsQuery
        {
            get => _opQuery;
            private set => this.RaiseAndSetIfChanged(ref _opQuery, value);
        }

        private bool _webAPIEnabled = false;
        public bool WebAPIEnabled
        {
            get => _webAPIEnabled;
            private set => this.RaiseAndSetIfChanged(ref _webAPIEnabled, value);
        }

        private bool _webAPIUseHttps = false;
        public bool WebAPIUseHttps
        {
            get => _webAPIUseHttps;
            private set => this.RaiseAndSetIfChanged(ref _webAPIUseHttps, value);
        }

        /// <summary>
        /// Always ends up non-zero after a config is loaded, because a missing, unparsable or zero
        /// value is replaced with 8015 and written back to the file.
        /// </summary>
        private int _webAPIPort = 0;
        public int WebAPIPort
        {
            get => _webAPIPort;
            private set => this.RaiseAndSetIfChanged(ref _webAPIPort, value);
        }

        private string _fullWebAPIUrl;
        public string FullWebAPIUrl
        {
            get => _fullWebAPIUrl;
            set => this.RaiseAndSetIfChanged(ref _fullWebAPIUrl, value);
        }


        private string _databaseServer;
        public string DatabaseServer
        {
            get => _databaseServer;
            set => this.RaiseAndSetIfChanged(ref _databaseServer, value);
        }

        private string _databaseName;
        public string DatabaseName
        {
            get => _databaseName;
            set => this.RaiseAndSetIfChanged(ref _databaseName, value);
        }

        /// <summary>
        /// Set only once, in the constructor, so the status command's can-execute reflects whether
        /// the service existed when this object was created.
        /// </summary>
        private bool ServiceExists { get; set; }
        public ServiceControllerProvider()
        {
            // Emits the current pair of paths immediately on each subscription and again whenever
            // either changes; the three filters below split the pairs into service path only,
            // alternate path present, and neither set.
            var canRefresh = this.WhenAnyValue(x => x.ServicePath, y => y.AlternateConfigPath, (servicePath, altPath) => new Tuple<string, string>(servicePath, altPath));
            // Default LDAP filters, kept unless the ActiveDirectory section supplies "userquery"
            // or "opquery".
            UserQuery = "(&(objectClass=user)(objectCategory=person)(whenChanged>=$ACSLastSync$))";
            OpsQuery = "(&(objectClass=user)(objectCategory=person)(whenChanged>=$ACSLastSync$))";

            var altConfigPathRef = "AlternateServerConfigPath";
            // AlternateConfigPath is read from this application's own appSettings before the
            // subscriptions below exist, so a configured alternate path is loaded as soon as its
            // subscription is attached.
            if (System.Configuration.ConfigurationManager.AppSettings[altConfigPathRef] != null)
                AlternateConfigPath = System.Configuration.ConfigurationManager.AppSettings[altConfigPathRef];

            // Runs only when ServicePath is set and no alternate path is configured; any failure
            // opening or parsing the file is logged, and the properties keep their previous
            // values.
            canRefresh.Where(paths => !string.IsNullOrEmpty(paths.Item1) && string.IsNullOrEmpty(paths.Item2))
                .Subscribe(paths =>
                {
                    try
                    {
                        ConfigurationFilePath = $"{paths.Item1}{SERVEREXENAME}.config";
                        // OpenExeConfiguration is given the executable path and resolves the
                        // ".config" file next to it, matching ConfigurationFilePath set just
                        // above.
                        CurrentConfiguration = System.Configuration.ConfigurationManager.OpenExeConfiguration(paths.Item1 + SERVEREXENAME);
                        var acfg = GetConfigurationValuesAppSettingsSection(ConfigurationFilePath, "ActiveDirectory");
                        if (acfg != null)
                        {
                            ActiveDirectoryConfiguration = acfg.Settings;
                        }

                        // The cast assumes the custom section's handler produces a
                        // NameValueCollection; a null return, when the section is absent, passes
                        // through the cast and is filtered out by the log-settings subscription.
                        SytaroConfiguration = (NameValueCollection)GetConfigurationValues(ConfigurationFilePath, "Sytaro");
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error($"Unable to load the service's config. Please check the path. \n Details: {ex.Message}");
                    }
                });

            // Any non-empty alternate path wins regardless of ServicePath, loading the custom
            // section before the ActiveDirectory section.
            canRefresh.Where(paths => !string.IsNullOrEmpty(paths.Item2))
                .Subscribe(paths =>
                {
                    try
                    {
                        ConfigurationFilePath = $"{paths.Item2}{SERVEREXENAME}.config";
                        CurrentConfiguration = System.Configuration.ConfigurationManager.OpenExeConfiguration(paths.Item2 + SERVEREXENAME);
                        SytaroConfiguration = (NameValueCollection)GetConfigurationValues(ConfigurationFilePath, "Sytaro");

                        var acfg = GetConfigurationValuesAppSettingsSection(ConfigurationFilePath, "ActiveDirectory");
                        if (acfg != null)
                        {
                            ActiveDirectoryConfiguration = acfg.Settings;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error($"Unable to load alternate config. Please check the path. \n Details: {ex.Message}");
                    }
                });

            // Fires when both paths are empty, including the first emission at construction when
            // no alternate path is configured, before the WMI lookup has finished.
            canRefresh.Where(paths => string.IsNullOrEmpty(paths.Item1) && string.IsNullOrEmpty(paths.Item2))
                .Subscribe(paths =>
                {
                    this.Log().Error("Service isn't installed and no alternate path was provided");
                });

            

            // Because WhenAnyValue replays the current value, this subscription still sees a
            // configuration that the alternate-path branch loaded earlier in the constructor.
            var canSetConfigValues = this.WhenAnyValue(x => x.CurrentConfiguration)
                                         .Where(config => config != null);
            canSetConfigValues.Subscribe((config) =>
            {
                var sytaroConfig = config.GetSection("Sytaro");
                var serviceHost = config.AppSettings.Settings["ServiceHost"];
                var authUrl = config.AppSettings.Settings["IdentityAuthorityUrl"];
                var identityClientSecret = config.AppSettings.Settings["IdentityClientSecret"];
                var identityScopeSecret = config.AppSettings.Settings["IdentityScopeSecret"];
                var secPort = config.AppSettings.Settings["ServiceSecurePort"];
                var unSecPort = config.AppSettings.Settings["ServiceUnsecuredPort"];
                KeyValueConfigurationElement webApiEnabled = null;
                try
                {
                    var apiPort = 0;
                    var webApiPortConfig = config.AppSettings.Settings["WebAPIPort"];
                    var apiPortOk = false;
                    // A missing key and a non-numeric value both leave apiPortOk false; for
                    // example "abc" fails to parse and leads to the default below.
                    if (webApiPortConfig != null) apiPortOk = int.TryParse(webApiPortConfig.Value, out apiPort);
                    else apiPortOk = false;

                    if (!apiPortOk || apiPort == 0)
                    {
                        this.Log().Warn($"WebAPIPort was not set. Setting to default port 8015");
                        apiPort = 8015;
                        // Writes the default into the file on disk through a separate
                        // Configuration instance, so the in-memory config object being read here
                        // does not change.
                        SetConfigurationValueAppSettingsSection(ConfigurationFilePath, "appSettings", "WebAPIPort", "8015");
                    }
                    WebAPIPort = apiPort;
                }
                catch (Exception ex)
                {
                    this.Log().ErrorException("Error getting api port", ex);
                }

                // Must be set before FullWebAPIUrl is built; if the key is missing, the previous
                // host name is used, and null renders as empty text.
                if (serviceHost != null) ConfiguredHostName = serviceHost.Value;

                webApiEnabled = config.AppSettings.Settings["WebAPIEnabled"];
                if (webApiEnabled != null)
                {
                    bool apiEnabled = false;
                    // A value that bool.TryParse rejects, such as "yes", leaves apiEnabled false.
                    bool.TryParse(webApiEnabled.Value, out apiEnabled);
                    WebAPIEnabled = apiEnabled;
                }
                else
                {
                    WebAPIEnabled = false;
                }

                FullWebAPIUrl = $"https://{ConfiguredHostName}:{WebAPIPort}";

                if (secPort != null)
                {
                    int port = 0;
                    // A non-numeric value becomes port 0, because TryParse sets its out argument
                    // to 0 on failure.
                    int.TryParse(secPort.Value, out port);
                    ConfiguredServiceSecuredPort = port;
                }

                if (unSecPort != null)
                {
                    int port = 0;
                    int.TryParse(unSecPort.Value, out port);
                    ConfiguredServiceUnsecuredPort = port;
                }

                if (authUrl != null)
                {
                    ConfiguredIdentityAuthorityUrl = authUrl.Value;
                }

                if (identityClientSecret != null)
                {
                    ConfiguredIdentityClientSecret = identityClientSecret.Value;
                }

                if (identityScopeSecret != null)
                {
                    ConfiguredIdentityScopeSecret = identityScopeSecret.Value;
                }

                try
                {
                    // A missing "CommonModelContext" entry throws on the property access, and a
                    // malformed string throws from the builder; both are swallowed, leaving
                    // DatabaseServer and DatabaseName unchanged.
                    var connString = config.ConnectionStrings.ConnectionStrings["CommonModelContext"].ConnectionString;
                    SqlConnectionStringBuilder connStringBuilder = new SqlConnectionStringBuilder(connString);
                    if (connStringBuilder != null)
                    {
                        DatabaseServer = connStringBuilder.DataSource;
                        DatabaseName = connStringBuilder.InitialCatalog;
                    }
                }
                catch (Exception) { }
            });

            var canLoadSytaroConfig = this.WhenAnyValue(x => x.SytaroConfiguration)
                                         .Where(config => config != null);

            // Keys are read by lowercase names; a missing key leaves the matching property
            // untouched, while a present but non-numeric limit or level becomes 0.
            canLoadSytaroConfig.Subscribe(config =>
            {
                if (SytaroConfiguration != null)
                {
                    string logPath = config["serverlogpath"];
                    string logFileLimit = config["serverlogfilelimit"];
                    string logEventLevel = config["serverlogeventlevel"];

                    if (logPath != null)
                    {
                        ConfiguredLogFilePath = logPath;
                    }

                    if (logFileLimit != null)
                    {
                        int limit = 0;
                        int.TryParse(logFileLimit, out limit);
                        ConfiguredLogFileLimit = limit;
                    }

                    if (logEventLevel != null)
                    {
                        int level = 0;
                        int.TryParse(logEventLevel, out level);
                        ConfiguredLogLevel = level;
                    }
                }
            });

            var canLoadActiveDirectoryConfig = this.WhenAnyValue(x => x.ActiveDirectoryConfiguration)
                                         .Where(config => config != null);

            // The indexer on KeyValueConfigurationCollection returns the element or null, so each
            // key is applied only when present, and absent keys keep earlier values or the query
            // defaults.
            canLoadActiveDirectoryConfig.Subscribe(config =>
            {
                if (ActiveDirectoryConfiguration != null)
                {
                    var domain = config["domain"];
                    var username = config["username"];
                    var password = config["password"];
                    var timeToSync = config["timetosync"];
                    var disableBehavior = config["disablebehavior"];
                    var credBehavior = config["credentialbehavior"];
                    var userQuery = config["userquery"];
                    var opsQuery = config["opquery"];

                    if (domain != null)
                    {
                        Domain = domain.Value;
                    }

                    if (username != null)
                    {
                        Username = username.Value;
                    }

                    if (password != null)
                    {
                        Password = password.Value;
                    }

                    if (timeToSync != null)
                    {
                        int time = 0;
                        int.TryParse(timeToSync.Value, out time);
                        TimeToRefresh = time;
                    }

                    if (disableBehavior != null)
                    {
                        ActiveDirectoryDisableBehavior behavior;
                        // With ignoreCase true, "Disable" and "disable" parse alike; on failure
                        // the out value is the enum's zero member, which is then assigned.
                        Enum.TryParse(disableBehavior.Value, true, out behavior);
                        DisableBehave = behavior;
                    }

                    if (credBehavior != null)
                    {
                        ActiveDirectoryCredentialBehavior behavior;
                        Enum.TryParse(credBehavior.Value, true, out behavior);
                        CredentialBehavior = behavior;
                    }

                    if (userQuery != null)
                    {
                        UserQuery = userQuery.Value;
                    }

                    if (opsQuery != null)
                    {
                        OpsQuery = opsQuery.Value;
                    }


                }
            });

            // Enumerates every installed service once to decide whether the status command can
            // ever run.
            ServiceExists = ServiceController.GetServices().Any(s => s.ServiceName == SYTARO_SERVICE_NAME);
            var canUpdate = this.WhenAnyValue(x => x.ServiceExists, (bool x) => x);
            // A new ServiceController is created and disposed on each execution, so Status is read
            // fresh from the service control manager every time.
            _updateServerStatus = ReactiveCommand.Create(() =>
            {
                using (var sc = new ServiceController(SYTARO_SERVICE_NAME))
                {
                    return sc.Status;
                }
            }, canUpdate);

            UpdateServerStatus.Subscribe((ServiceControllerStatus status) =>
            {
                CurrentServiceControllerStatus = status;
            });

            // Subscribing to ThrownExceptions routes failures, such as the service having been
            // removed since construction, to a message box instead of ReactiveUI's default
            // exception handler.
            UpdateServerStatus.ThrownExceptions.Subscribe(
                (Exception ex) =>
                {
                    MessageBox.Show($"Error Updating service status: {ex.Message}");
                });


            // Enabled only while ConfiguredHostName is non-empty; the UI edits that property
            // first, and execution then pushes the same value into the file.
            var canChangeHostName = this.WhenAnyValue(x => x.ConfiguredHostName, (x) => !string.IsNullOrEmpty(x));
            _changeHostName = ReactiveCommand.Create(() =>
            {
                return SetHostName(ConfiguredHostName);
            }, canChangeHostName);

            ChangeHostName.Subscribe((bool status) =>
            {

            });

            ChangeHostName.ThrownExceptions.Subscribe(
                (Exception ex) =>
                {
                    MessageBox.Show($"Error Updating service status: {ex.Message}");
                });


            // Runs the WMI lookup off the UI thread; the subscriber below substitutes a fixed
            // default install directory when nothing is found.
            _getServicePathCommand = ReactiveCommand.CreateFromTask(() => GetServiceInstallPathAsync());
            GetServicePathCommand.Subscribe((result) =>
            {
                this.Log().Debug("Service Path = " + result);
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = "C:\\Program Files (x86)\\Sytaro\\Server\\";
                }
                // Assigning ServicePath starts the config-loading chain through canRefresh.
                ServicePath = result;
            });

            GetServicePathCommand.ThrownExceptions.Subscribe(ex =>
            {
                this.Log().Error($"Unable to get service path. Please check the path. \n Details: {ex.Message}");
            });


            _getServerVersionCommand = ReactiveCommand.CreateFromTask(() => GetServerVersionAsync());
            GetServerVersionCommand.Subscribe((result) =>
            {
                ServerVersion = result;
            });

            // WhenAnyValue emits the command once immediately, so this runs the install-path
            // lookup exactly once at construction; the command property never changes afterwards.
            this.WhenAnyValue(x => x.GetServicePathCommand)
                .Select(x => Unit.Default)
                .InvokeCommand(GetServicePathCommand);

            // Likewise fills ServerVersion once at construction.
            this.WhenAnyValue(x => x.GetServerVersionCommand)
                .Select(x => Unit.Default)
                .InvokeCommand(GetServerVersionCommand);
        }

        /// <summary>
        /// Returns null when no service with the expected name is installed; otherwise it returns a
        /// new ServiceController that the caller must dispose.
        /// </summary>
        public ServiceController GetSytaroServiceController()
        {
            var hasSytaroService = ServiceController.GetServices().Any(s => s.ServiceName == SYTARO_SERVICE_NAME);
            if (!hasSytaroService)
            {
                return null;
            }

            return new ServiceController(SYTARO_SERVICE_NAME);
        }

        /// <summary>
        /// Opens the file through a file map, so any path works, not just the running executable's.
        /// The section's raw XML is reparsed, and an instance of the handler type declared for the
        /// section is created by name, looked up in the assembly that defines
        /// IConfigurationSectionHandler. Its Create result is returned as an object. It returns
        /// null when the section is absent or no handle is produced.
        /// </summary>
        public static object GetConfigurationValues(string configFileName, string sectionName)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFileName;
            var configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            ConfigurationSection configSection = configFile.GetSection(sectionName);
            if (configSection == null)
                return null;

            string rawXml = configSection.SectionInformation.GetRawXml();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(rawXml);

            string sectionType = configSection.SectionInformation.Type;
            string sectionAssembly = typeof(IConfigurationSectionHandler).Assembly.GetName().FullName;

            // Activator.CreateInstance with assembly and type names returns an ObjectHandle, hence
            // the Unwrap below.
            var handle = Activator.CreateInstance(sectionAssembly, configSection.SectionInformation.Type);
            if (handle != null)
            {
                IConfigurationSectionHandler handler = handle.Unwrap() as IConfigurationSectionHandler;
                // Parent and context are passed as null, so the handler builds its result from the
                // section XML alone.
                return handler.Create(null, null, doc.DocumentElement);
            }

            return null;
        }

        /// <summary>
        /// A missing section gives null; a section of any type other than AppSettingsSection makes
        /// the cast throw InvalidCastException.
        /// </summary>
        public static AppSettingsSection GetConfigurationValuesAppSettingsSection(string configFileName, string sectionName)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFileName;
            var configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            return (AppSettingsSection)configFile.GetSection(sectionName);
        }

        public static string GetConfigurationValue(string configFileName, string sectionName, string keyName, bool suppressErrorDialog = false)
        {

            string result = string.Empty;
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFileName;
                var configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                XmlDocument doc = new XmlDocument();
                doc.Load(configFileName);
                XmlNode root = doc.DocumentElement;
                XmlNode valueNode = root.SelectSingleNode(string.Format("{0}/add[@key='{1}']", sectionName, keyName));
                if (suppressErrorDialog && valueNode == null)
                {
                    return string.Empty;
                }

                XmlAttribute valueAttribute = valueNode.Attributes["value"];
                result = valueAttribute.Value;
            }
            catch (Exception ex)
            {
                if (!suppressErrorDialog)
                    MessageBox.Show($"Error updating configuration: {ex.Message}");
                return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Edits the file as raw XML and saves the whole document. It only updates an existing
        /// &lt;add&gt; element's value: a missing section, key or value attribute throws, shows a
        /// message box and returns false without writing.
        /// </summary>
        public static bool SetConfigurationValue(string configFileName, string sectionName, string keyName, string newKeyValue)
        {
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFileName;
                var configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                XmlDocument doc = new XmlDocument();
                doc.Load(configFileName);
                XmlNode root = doc.DocumentElement;
                XmlNode valueNode = root.SelectSingleNode(string.Format("{0}/add[@key='{1}']", sectionName, keyName));
                XmlAttribute value = valueNode.Attributes["value"];
                value.Value = newKeyValue;
                doc.Save(configFileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating configuration: {ex.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Goes through the Configuration API rather than raw XML, so unlike SetConfigurationValue
        /// it adds the key when absent. The named section must be an AppSettingsSection. Failures,
        /// including a missing section, show a message box naming the key and return false.
        /// </summary>
        public static bool SetConfigurationValueAppSettingsSection(string configFileName, string sectionName, string keyName, string newKeyValue)
        {
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFileName;
                var configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                var settings = ((AppSettingsSection)configFile.GetSection(sectionName)).Settings;

                if (settings[keyName] == null)
                {
                    settings.Add(keyName, newKeyValue);
                }
                else
                {
                    settings[keyName].Value = newKeyValue;
                }

                // ConfigurationSaveMode.Modified writes back only the changed settings to the
                // mapped file.
                configFile.Save(ConfigurationSaveMode.Modified);

            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error setting configuration value {keyName}  : {ex.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates an empty AppSettingsSection under the given name and saves it only when no
        /// section of that name exists; an existing section is left as it is.
        /// </summary>
        public static void AddUpdateSection(string configFileName, string sectionName)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFileName;
            var configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            ConfigurationSection configSection = configFile.GetSection(sectionName);
            if (configSection == null)
            {
                configFile.Sections.Add(sectionName, new AppSettingsSection());
                configFile.Save(ConfigurationSaveMode.Modified);
            }
        }

        /// <summary>
        /// The old host is read from ServiceHost in the file, not from ConfiguredHostName, which
        /// the UI has usually already set to the new name. Each write reloads the file from disk,
        /// so later writes keep earlier ones. All three writes are attempted even after a failure;
        /// the properties are updated only if all of them succeed, while any writes that did
        /// succeed stay on disk.
        /// </summary>
        public bool SetHostName(string newHostName)
        {
            var configFile = ConfigurationFilePath;
            var hostNameChanged = true;
            var serverHost = GetConfigurationValue(configFile, "appSettings", "ServiceHost");
            var authorityUrl = GetConfigurationValue(configFile, "appSettings", "IdentityAuthorityUrl");
            if (!string.IsNullOrWhiteSpace(serverHost))
            {
                authorityUrl = authorityUrl.Replace(serverHost, newHostName);
                if (!SetConfigurationValueAppSettingsSection(configFile, "appSettings", "IdentityAuthorityUrl", authorityUrl))
                {
                    hostNameChanged = false;
                }
            }
            // Writes the custom section's "host" key through raw XML, which requires that key to
            // exist already; a missing key makes the result false.
            if (!SetConfigurationValue(configFile, "Sytaro", "host", newHostName))
            {
                hostNameChanged = false;
            }

            if (!SetConfigurationValueAppSettingsSection(configFile, "appSettings", "ServiceHost", newHostName))
            {
                hostNameChanged = false;
            }

            if (hostNameChanged)
            {
                ConfiguredHostName = newHostName;
                // If ServiceHost was empty, no replacement happened, and this stores the authority
                // URL as read, possibly an empty string.
                ConfiguredIdentityAuthorityUrl = authorityUrl;
            }

            return hostNameChanged;
        }

        /// <summary>
        /// Queries all Win32_Service instances and matches on Name. PathName is the quoted command
        /// line, so the surrounding quotes are trimmed and the executable name removed, leaving the
        /// directory with its trailing separator; for example, "C:\Svc\name.exe" in quotes becomes
        /// C:\Svc\. Errors are logged, and an empty string is returned when nothing matches.
        /// </summary>
        private Task<string> GetServiceInstallPathAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    using (System.Management.ManagementClass wmi = new System.Management.ManagementClass("Win32_Service"))
                    using (var instances = wmi.GetInstances())
                    {
                        foreach (var current in instances)
                        {
                            if (current.GetPropertyValue("Name").ToString() == SYTARO_SERVICE_NAME)
                            {
                                return current.GetPropertyValue("PathName").ToString().Trim('"').Replace(SERVEREXENAME, "");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Log().ErrorException($"Unable to get service install path. \n Details: {ex.Message}", ex);
                }

                return string.Empty;
            });
        }

        private Task<string> GetServerVersionAsync()
        {
            return Task.Run(() =>
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            });
        }


    }
}
