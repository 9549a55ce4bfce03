/*
 * A view model for a server settings tab that edits the log file path, log file size limit, log
 * level and host name. The constructor seeds each value from the service controller provider's
 * configured values through WhenAnyValue subscriptions. It builds commands that save the changed
 * log keys to the configuration file, pick a new log folder, fill the log level list and change
 * the host name. The log level list is filled once at the end of construction by invoking its own
 * command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.ServiceProcess;
using Sytaro.ConfigurationManager.Providers;
using Sytaro.Core;
using Sytaro.Core.UI;
using ReactiveUI;
using Splat;

namespace Sytaro.ConfigurationManager.ViewModels
{
	public class ServerSettingsViewModel : TabReactiveObject, IRoutableViewModel
	{
		private string _logFilePath;
		private int _logFileLimit = 0;
		private List<KeyValuePair<int, string>> _logLevelList = new List<KeyValuePair<int, string>>();
		private int _selectedLogLevel = 0;

		public string LogFilePath
		{
			get { return _logFilePath; }
			set { this.RaiseAndSetIfChanged(ref _logFilePath, value); }
		}

		public int LogFileLimit
		{
			get { return _logFileLimit; }
			set { this.RaiseAndSetIfChanged(ref _logFileLimit, value); }
		}

		public List<KeyValuePair<int, string>> LogLevelList
		{
			get { return _logLevelList; }
			set { this.RaiseAndSetIfChanged(ref _logLevelList, value); }
		}

		public int SelectedLogLevel
		{
			get { return _selectedLogLevel; }
			set { this.RaiseAndSetIfChanged(ref _selectedLogLevel, value); }
		}

		public ServerSettingsViewModel(IScreen hostScreen, IServiceControllerProvider serviceControllerProvider = null)
		{
			HostScreen = hostScreen;
			// When no provider is passed in, it is resolved from Splat's service locator. Every
			// command and subscription below reads from it.
			_serviceControllerProvider = serviceControllerProvider ?? Splat.Locator.Current.GetService<IServiceControllerProvider>();
			this.Title = "Server Settings";

			// Re-evaluated whenever one of the three edited values changes. For example, if the
			// configured level is 2 and the user picks 3, saving becomes possible; picking 2 again
			// disables it if the path and limit also match.
			var canSaveLogPaths = this.WhenAnyValue(p => p.LogFilePath, l => l.LogFileLimit, lvl => lvl.SelectedLogLevel, (p, l, lvl) => p != _serviceControllerProvider.ConfiguredLogFilePath || l != _serviceControllerProvider.ConfiguredLogFileLimit || lvl != _serviceControllerProvider.ConfiguredLogLevel);
			// The host name command can run only while the edited host name is non-empty.
			var canChangeHostName = this.WhenAnyValue(x => x.HostName, x => !string.IsNullOrEmpty(x));

			_changeHostNameCommand = ReactiveCommand.Create(() =>
			{
				// Answering No returns false without calling the provider, so the command still
				// completes, with a false result.
				if (System.Windows.MessageBox.Show("Are you sure you want to change the host name? This operation will update your server configuration and may make your server unreachable. Ensure you have a backup before proceeding. The service will need restarted for this change to take effect.\n\n Do you wish to continue?", "Change Host Name", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.No) { return false; }
				return _serviceControllerProvider.SetHostName(HostName);
			}, canChangeHostName);

			_saveLogSettings = ReactiveCommand.Create(() =>
			{
				// Each key is written only when its edited value differs from the configured one.
				// The limit and level are stored as decimal strings under the "Sytaro" section of
				// the provider's configuration file.
				if (this.LogFilePath != _serviceControllerProvider.ConfiguredLogFilePath) { ServiceControllerProvider.SetConfigurationValue(_serviceControllerProvider.ConfigurationFilePath, "Sytaro", "serverlogpath", this.LogFilePath); }
				if (this.LogFileLimit != _serviceControllerProvider.ConfiguredLogFileLimit) { ServiceControllerProvider.SetConfigurationValue(_serviceControllerProvider.ConfigurationFilePath, "Sytaro", "serverlogfilelimit", this.LogFileLimit.ToString()); }
				if (this.SelectedLogLevel != _serviceControllerProvider.ConfiguredLogLevel) { ServiceControllerProvider.SetConfigurationValue(_serviceControllerProvider.ConfigurationFilePath, "Sytaro", "serverlogeventlevel", this.SelectedLogLevel.ToString()); }
				return true;
			}, canSaveLogPaths);

			// The save command always returns true, so this notice follows every run that
			// completes. Failures from the writes reach ThrownExceptions below instead.
			SaveLogSettings.Subscribe(x => System.Windows.MessageBox.Show($"The log setting changes have been saved. The service will need restarted for these changes to take effect. "));

			SaveLogSettings.ThrownExceptions.Subscribe(ex => System.Windows.MessageBox.Show($"Error changing log settings: {ex.Message}"));

			_changeLogPathCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				//get existing log path portion and file name.
				var configuredFilePath = _serviceControllerProvider.ConfiguredLogFilePath;
				// Takes the text after the last backslash as the file name. When nothing is
				// configured this is null, and the new path then ends with a bare backslash.
				var filename = configuredFilePath?.Split('\\').Last();
				// Create new FolderBrowserDialog   
				using (System.Windows.Forms.FolderBrowserDialog myDialog  = new System.Windows.Forms.FolderBrowserDialog())
				{
					if (!string.IsNullOrEmpty(configuredFilePath))
					{
						// Opens the dialog in the folder of the currently configured log file.
						myDialog.SelectedPath = System.IO.Path.GetDirectoryName(configuredFilePath);
					}
					if (myDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						// Set text box with selected file link   
						LogFilePath = $"{myDialog.SelectedPath}\\{filename}";
					}
				}
			});

			_changeLogPathCommand.Subscribe(_ =>
			{
			});

			_changeLogPathCommand.ThrownExceptions.Subscribe(ex => System.Windows.MessageBox.Show(ex.Message, "Error setting path:", System.Windows.MessageBoxButton.OK));

			_buildLogLevelsCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				// Clears and refills the existing list in place, so no change notification is
				// raised for LogLevelList. Keys 0–4 are the values compared with
				// ConfiguredLogLevel and written as serverlogeventlevel.
				LogLevelList.Clear();
				LogLevelList.Add(new KeyValuePair<int, string>(0, "Verbose"));
				LogLevelList.Add(new KeyValuePair<int, string>(1, "Debug"));
				LogLevelList.Add(new KeyValuePair<int, string>(2, "Info"));
				LogLevelList.Add(new KeyValuePair<int, string>(3, "Warning"));
				LogLevelList.Add(new KeyValuePair<int, string>(4, "Error"));
			});

			// Null paths are skipped, so a missing configured path never overwrites the edited
			// value.
			this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredLogFilePath).Where(path =>path != null).Subscribe(path =>
			{
				LogFilePath = path;
			});

			// A configured limit of 0 is skipped, leaving LogFileLimit at its current value.
			this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredLogFileLimit).Where(limit => limit != 0).Subscribe(limit =>
			{
				LogFileLimit = limit;
			});

			// The level is not filtered, because 0 (Verbose) is a valid configured level.
			this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredLogLevel).Subscribe(level =>
			{
				this.SelectedLogLevel = level;
			});

			this.WhenAnyValue(x => x._serviceControllerProvider.ConfiguredHostName).Subscribe(hostName => this.HostName = hostName);

			// The command property never changes, so WhenAnyValue emits once and the level list is
			// built a single time during construction.
			this.WhenAnyValue(x => x.BuildLogLevelsCommand).Select(x => { return System.Reactive.Unit.Default; }).InvokeCommand(this.BuildLogLevelsCommand);
		}

		public IScreen HostScreen { get; private set; }
		public string UrlPathSegment => "ServerStatusViewModelConfiguration"; //this is what displays in navigation bar
		private string _hostName;
		readonly ReactiveCommand<System.Reactive.Unit, bool> _saveLogSettings;
		readonly ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> _changeLogPathCommand;
		readonly ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> _buildLogLevelsCommand;
		readonly ReactiveCommand<System.Reactive.Unit, bool> _changeHostNameCommand;
		/// <summary>
		/// Set once in the constructor; every command and every seeding subscription reads through
		/// it.
		/// </summary>
		private IServiceControllerProvider _serviceControllerProvider;
		private static string SERVEREXENAME = "Sytaro.ServiceHost.Console.exe";
		public string HostName
		{
			get { return _hostName; }
			set { this.RaiseAndSetIfChanged(ref _hostName, value); }
		}

		public ReactiveCommand<System.Reactive.Unit, bool> SaveLogSettings => _saveLogSettings;
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ChangeLogPathCommand => _changeLogPathCommand;
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> BuildLogLevelsCommand => _buildLogLevelsCommand;
		public ReactiveCommand<System.Reactive.Unit, bool> ChangeHostNameCommand => _changeHostNameCommand;
	}
}
