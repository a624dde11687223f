/*
 * Raises the current activity's window to full brightness with the screen kept on, and later
 * restores the values captured beforehand. Init must run before Reset to record the system
 * brightness and the window's keep-screen-on flag. Without Init, Reset writes -1, which leaves the
 * window following the system brightness, and it clears keep-screen-on.
 */
using Android.OS;
using Android.Provider;
using Android.Views;
using TaldeBex.App.Interfaces;
using Xamarin.Essentials;

namespace TaldeBex.App.Droid.Services
{
    public class BrightnessService : IBrightnessService
    {
        private float systemBrightness = -1;
        private bool systemKeepScreenOn;

        public void Init()
        {
            var bval = Settings.System.GetInt(Platform.CurrentActivity.ContentResolver, Settings.System.ScreenBrightness);

            // The system setting ranges from 0 to 255 and is scaled to the window's 0 to 1 range,
            // e.g. 128 becomes about 0.502; a reading of 0 keeps the -1 default.
            if (bval > 0 && bval <= 255)
                systemBrightness = bval / 255f;

            var window = Platform.CurrentActivity.Window;
            var attributes = new WindowManagerLayoutParams();
            attributes.CopyFrom(window.Attributes);

            systemKeepScreenOn = (attributes.Flags & WindowManagerFlags.KeepScreenOn) != 0;
        }

        public void SetMax()
        {
            Platform.CurrentActivity.RunOnUiThread(() =>
            {
                var window = Platform.CurrentActivity.Window;

                var attributes = new WindowManagerLayoutParams();
                attributes.CopyFrom(window.Attributes);

                attributes.ScreenBrightness = 1.0f;
                // The copy must be assigned back for the new brightness to take effect.
                window.Attributes = attributes;
                window.AddFlags(WindowManagerFlags.KeepScreenOn);
            });
        }

        public void Reset()
        {
            Platform.CurrentActivity.RunOnUiThread(() =>
            {
                var window = Platform.CurrentActivity.Window;
                var attributes = new WindowManagerLayoutParams();
                attributes.CopyFrom(window.Attributes);

                attributes.ScreenBrightness = systemBrightness;

                window.Attributes = attributes;

                if (systemKeepScreenOn)
                {
                    window.AddFlags(WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                }
            });
        }
    }
}
