/*
 * Runs AppBootstrapper inside a new application domain whose configuration file sets LogPath and
 * LogLevel. In that domain it writes one line at each Splat level through the ILogger the
 * bootstrapper left in the locator. The test then reads the log file back and checks which lines
 * appear and at which NLog level. RunBootstrapper builds the configuration, WriteEveryLevel runs
 * in the new domain and shuts NLog down so the file is flushed before it is read, and Dispose
 * deletes the log that each test instance owns.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NLog;
using ReactiveUI;
using Splat;
using Sytaro.ConfigurationManager.Bootstrapper;
using Xunit;
using ILogger = Splat.ILogger;

namespace Sytaro.ConfigurationManager.Tests
{
    /// <summary>
    /// Mono reads a process's app settings once, so each case runs the bootstrapper in an
    /// application domain of its own, with its own configuration file.
    /// </summary>
    public class BootstrapperTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test instance's log, and the .config file named after it, apart from
        /// every other run.
        /// </summary>
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), $"bootstrapper-{Guid.NewGuid():N}.log");

        [Fact]
        public void AppBootstrapper_LogsEverySplatLevelAtItsNLogLevel_ToLogPath()
        {
            var log = RunBootstrapper("Debug");

            Assert.Contains("|Debug|debug line", log);
            Assert.Contains("|Info|info line", log);
            // Warn and Error lines carry the exception after the message, as type and message.
            Assert.Contains("|Warn|warn line System.InvalidOperationException: boom", log);
            Assert.Contains("|Error|error line System.InvalidOperationException: boom", log);
            Assert.Contains("|Fatal|fatal line", log);
        }

        [Fact]
        public void AppBootstrapper_FallsBackToInfo_OnAnUnknownLogLevel()
        {
            var log = RunBootstrapper("Chatty");

            // An unrecognised level gives a minimum of Info, so the Debug write is dropped while
            // Info still gets through.
            Assert.DoesNotContain("debug line", log);
            Assert.Contains("|Info|info line", log);
        }

        private string RunBootstrapper(string logLevel)
        {
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Any existing appSettings is removed, so only the two keys added below apply in the
            // new domain.
            config.Root.Elements("appSettings").Remove();
            config.Root.AddFirst(new XElement("appSettings",
                new XElement("add", new XAttribute("key", "LogPath"), new XAttribute("value", _logPath)),
                new XElement("add", new XAttribute("key", "LogLevel"), new XAttribute("value", logLevel))));
            var configPath = Path.ChangeExtension(_logPath, ".config");
            config.Save(configPath);

            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configPath };
            var domain = AppDomain.CreateDomain("bootstrapper", null, setup);
            try
            {
                // DoCallBack takes a method with no captured state, so WriteEveryLevel gets its
                // settings only from the domain's configuration file.
                domain.DoCallBack(WriteEveryLevel);
            }
            finally
            {
                // Unloading a domain can crash Mono, so it is left to the end of the run.
                File.Delete(configPath);
            }

            // This is read only after the callback has returned, when LogManager.Shutdown in the
            // other domain has already flushed and closed the file.
            return File.ReadAllText(_logPath);
        }

        private static void WriteEveryLevel()
        {
            // The bootstrapper is built only for what it registers; the ILogger is then resolved
            // from Splat's current locator.
            new AppBootstrapper(new ModernDependencyResolver(), new RoutingState());
            var logger = Locator.Current.GetService<ILogger>();

            // Each call uses a different Write overload (with or without a type and with or
            // without an exception), so every level's mapping is exercised.
            logger.Write("debug line", Splat.LogLevel.Debug);
            logger.Write("info line", typeof(BootstrapperTests), Splat.LogLevel.Info);
            logger.Write(new InvalidOperationException("boom"), "warn line", Splat.LogLevel.Warn);
            logger.Write(new InvalidOperationException("boom"), "error line", typeof(BootstrapperTests), Splat.LogLevel.Error);
            logger.Write("fatal line", Splat.LogLevel.Fatal);
            LogManager.Shutdown();
        }

        public void Dispose()
        {
            File.Delete(_logPath);
        }
    }
}
