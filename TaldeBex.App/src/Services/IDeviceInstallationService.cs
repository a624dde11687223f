/*
 * Platform contract exposing the push token, notification support, device id and installation,
 * optionally tagged.
 */
using TaldeBex.App.Models;

namespace TaldeBex.App.Services
{
    public interface IDeviceInstallationService
    {
        string Token { get; set; }

        bool NotificationsSupported { get; }

        string GetDeviceId();

        DeviceInstallation GetDeviceInstallation(params string[] tags);
    }
}
