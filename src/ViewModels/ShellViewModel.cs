/*
 * Acts as the root routed screen: it takes a service-controller provider from the constructor or,
 * when none is passed, from the Splat locator, navigates the host router to a new
 * MasterTabViewModel, and mirrors the provider's service status into a read-only property. A timer
 * fires at once and then every three seconds, invoking the provider's UpdateServerStatus command
 * so the mirrored status keeps refreshing.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.ServiceProcess;
using Sytaro.ConfigurationManager.Providers;
using ReactiveUI;
using Splat;

namespace Sytaro.ConfigurationManager.ViewModels
{
	public class ShellViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
	{
		private IServiceControllerProvider _serviceControllerProvider;

		public IScreen HostScreen { get; protected set; }
		public string UrlPathSegment { get { return "Shell"; } }

		private readonly ObservableAsPropertyHelper<ServiceControllerStatus?> _currentServiceControllerStatus;
		public ServiceControllerStatus? CurrentServiceControllerStatus
		{
			get { return _currentServiceControllerStatus.Value; }
		}

		public ShellViewModel(IScreen screen, IServiceControllerProvider serviceControllerProvider = null)
		{
			_serviceControllerProvider = serviceControllerProvider ?? Locator.Current.GetService<IServiceControllerProvider>();
			HostScreen = screen;

			var masterTabViewModel = new MasterTabViewModel(HostScreen);

			HostScreen.Router.Navigate.Execute(masterTabViewModel).Subscribe();

			// WhenAnyValue follows the provider's property through change notification, so the
			// provider must raise PropertyChanged for the status to update here.
			_currentServiceControllerStatus = this.WhenAnyValue(x => x._serviceControllerProvider.CurrentServiceControllerStatus)
				.ToProperty(this, x => x.CurrentServiceControllerStatus);

			Observable
				.Timer(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(3))
				.Select(x => Unit.Default)
				.InvokeCommand(_serviceControllerProvider, x => x.UpdateServerStatus);
		}
	}
}
