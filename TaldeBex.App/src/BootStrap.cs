/*
 * Registers the platform-supplied device installation and brightness factories, plus a push
 * notification action factory, in ServiceContainer for later Resolve calls.
 */
using TaldeBex.App.Services;

namespace TaldeBex.App
{
	public static class Bootstrap
	{
		public static void Begin(System.Func<IDeviceInstallationService> deviceInstallationService, System.Func<Interfaces.IBrightnessService> brightnessService)
		{
			ServiceContainer.Register(deviceInstallationService);
			ServiceContainer.Register(brightnessService);
			ServiceContainer.Register<IPushNotificationActionService>(() => new PushNotificationActionService());
		}
	}
}
