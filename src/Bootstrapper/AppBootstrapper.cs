/*
 * Sets up the application at startup. It serves as the routing screen and registers itself, the
 * shell view model and view, the service-controller provider and each tab view with a Splat
 * resolver. It then configures NLog file logging from the LogPath and LogLevel app settings. The
 * constructor does registration first and logging second. A caller can pass its own resolver and
 * router; otherwise the global mutable locator and a new RoutingState are used.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.ConfigurationManager.Support;
using Sytaro.ConfigurationManager.ViewModels;
using Sytaro.ConfigurationManager.Views;
using Sytaro.Core.UI.Converters;
using ReactiveUI;
using Splat;
using System;
using System.Configuration;
using System.Windows;
using ILogger = Splat.ILogger;
using LogLevel = NLog.LogLevel;


namespace Sytaro.ConfigurationManager.Bootstrapper
{
    public class AppBootstrapper : ReactiveObject, IScreen
    {
        public RoutingState Router { get; private set; }

        public AppBootstrapper(IMutableDependencyResolver dependencyResolver = null, RoutingState testRouter = null)
        {
            // A router passed in is used as is; otherwise a new one is created.
            Router = testRouter ?? new RoutingState();

            // Without a resolver argument, registrations go to the global Splat locator.
            dependencyResolver = dependencyResolver ?? Locator.CurrentMutable;

            RegisterParts(dependencyResolver);
            ConfigureLogging();
        }

        private void RegisterParts(IMutableDependencyResolver dependencyResolver)
        {
            // The bootstrapper itself is the IScreen that the shell view model factory below
            // resolves.
            dependencyResolver.RegisterConstant(this, typeof(IScreen));
            dependencyResolver.RegisterConstant(new IntToDoubleBindingTypeConverter(), typeof(IBindingTypeConverter));

            // These factories run on first request and resolve through Locator.Current rather than
            // the resolver passed in, so the shell view receives the same shell view model
            // singleton.
            dependencyResolver.RegisterLazySingleton(() => new ShellViewModel(Locator.Current.GetService<IScreen>()), typeof(ShellViewModel));
            dependencyResolver.RegisterLazySingleton(() => new ShellView(Locator.Current.GetService<ShellViewModel>()), typeof(IViewFor<ShellViewModel>));

            dependencyResolver.RegisterLazySingleton(() => new ServiceControllerProvider(), typeof(IServiceControllerProvider));

            // Register, unlike the lazy singletons, builds a new view each time one is resolved.
            dependencyResolver.Register(() => new MasterTabView(), typeof(IViewFor<MasterTabViewModel>));
            dependencyResolver.Register(() => new ServerStatusView(), typeof(IViewFor<ServerStatusViewModel>));
            dependencyResolver.Register(() => new ServerSettingsView(), typeof(IViewFor<ServerSettingsViewModel>));
            dependencyResolver.Register(() => new ApplicationServicesConfigurationView(), typeof(IViewFor<ApplicationServicesConfigurationViewModel>));
            dependencyResolver.Register(() => new CertificatesView(), typeof(IViewFor<CertificatesViewModel>));
            dependencyResolver.Register(() => new IdentityServerConfigurationView(), typeof(IViewFor<IdentityServerConfigurationViewModel>));
            dependencyResolver.Register(() => new CertificateBindingsView(), typeof(IViewFor<CertificateBindingsViewModel>));
            dependencyResolver.Register(() => new ActiveDirectoryConfigurationView(), typeof(IViewFor<ActiveDirectoryConfigurationViewModel>));
            dependencyResolver.Register(() => new PasswordPolicyView(), typeof(IViewFor<PasswordPolicyViewModel>));
            dependencyResolver.Register(() => new WebAPIConfigurationView(), typeof(IViewFor<WebAPIConfigurationViewModel>));

            // WorkaroundForRouter
            dependencyResolver.Register(() => new PlatformOperations(), typeof(PlatformOperations));
        }

        private void ConfigureLogging()
        {
            var logPath = System.Configuration.ConfigurationManager.AppSettings["LogPath"];
            var logLevelStr = System.Configuration.ConfigurationManager.AppSettings["LogLevel"];

            // How verbose should the logging be?
            LogLevel minimumLogLevel = LogLevel.Info;
            if (!string.IsNullOrWhiteSpace(logLevelStr))
            {
                try
                {
                    // An unknown level name makes LogLevel.FromString throw ArgumentException,
                    // which leaves Info in place.
                    minimumLogLevel = LogLevel.FromString(logLevelStr);
                }
                catch (ArgumentException)
                {
                    // Bad value, ignore it.
                    minimumLogLevel = LogLevel.Info;
                }
            }

            // Where is our log file?
            if (string.IsNullOrWhiteSpace(logPath))
            {
                logPath = @"C:\ProgramData\Sytaro\QuaviViaServer\Logs\QuaviViaControlCenter.log";
            }

            // Enable file logging
            var logConfig = new LoggingConfiguration();

            // Past 1 MB the file is archived with date-and-sequence numbering and at most 15
            // archives are kept, so logs take about 16 MB at most.
            var logfile = new FileTarget
            {
                FileName = logPath,
                Layout = @"${longdate}|${level}|${message} ${exception:format=ToString,StackTrace}",
                ArchiveAboveSize = 1048576, // 1 MB
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                MaxArchiveFiles = 15
            };
            // The * pattern sends every logger at or above the chosen level to this one file.
            logConfig.LoggingRules.Add(new LoggingRule("*", minimumLogLevel, logfile));

            // Assigning the configuration replaces any NLog setup made earlier.
            LogManager.Configuration = logConfig;

            // This goes to Locator.CurrentMutable, not the resolver passed in, so the logger is
            // registered globally even when another resolver was supplied.
            Locator.CurrentMutable.RegisterConstant(new SytaroNLogLogger(LogManager.GetCurrentClassLogger()), typeof(ILogger));
        }
    }
}
