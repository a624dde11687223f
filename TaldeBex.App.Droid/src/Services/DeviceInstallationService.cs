/*
 * Supplies the values used to register this Android device for push notifications through Firebase
 * Cloud Messaging. Token is written from outside, by the messaging service when Firebase issues a
 * new one. GetDeviceInstallation reads the token together with the Android ID and Play services
 * availability.
 */
using Android.App;
using Android.Gms.Common;
using Android.Graphics;

using TaldeBex.App.Droid.Services;
using TaldeBex.App.Models;
using TaldeBex.App.Services;
using TaldeBex.App.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

using Application = Android.App.Application;

namespace TaldeBex.App.Droid.Services
{
    public class DeviceInstallationService : IDeviceInstallationService
    {
        public string Token { get; set; }
        public bool NotificationsSupported => GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Application.Context) ==
               ConnectionResult.Success;

        public string GetDeviceId()
        {
            return Android.Provider.Settings.Secure.GetString(Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
        }

        public DeviceInstallation GetDeviceInstallation(params string[] tags)
        {
            DeviceInstallation result = null;
            // Returns null when Google Play services are unavailable or no token has arrived yet
            // (null, empty or whitespace), so callers must handle a missing installation.
            if (NotificationsSupported)
            {
                if (!string.IsNullOrWhiteSpace(Token))
                {
                    // The installation ID is the device's ANDROID_ID, the platform is fcm and the
                    // push channel is the token; the given tags are appended to the installation's
                    // tag list.
                    result = new DeviceInstallation
                    {
                        InstallationId = GetDeviceId(),
                        Platform = "fcm",
                        PushChannel = Token,
                    };

                    result.Tags.AddRange(tags);
                }
            }
            return result;
        }

        private string GetPlayServicesError()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Application.Context);

            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))

                    return GoogleApiAvailability.Instance.GetErrorString(resultCode);
                else
                    return "This device is not supported";
            }
            else
                return "An error occurred preventing the use of push notifications";
        }
    }
}
