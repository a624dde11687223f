using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Webkit;
using TaldeBex.App.Code;
using TaldeBex.App.Controls;
using TaldeBex.App.Droid.Renderers;
using TaldeBex.App.Droid.Services;
using Xamarin.Forms;

[assembly: ExportRenderer(typeof(CookieWebView), typeof(CookieWebViewRenderer))]

namespace TaldeBex.App.Droid
{
    [Activity(Label = "TaldeBex", Icon = "@drawable/icon", MainLauncher = true, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "https", DataHost = "mapp.sportsclub.example")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>The page's file chooser callback, waiting for the chooser's result.</summary>
        public static IValueCallback UploadMessage;
        /// <summary>Where the camera writes a captured image.</summary>
        public static Android.Net.Uri CapturedImageURI;
        public const int FILECHOOSER_RESULTCODE = 1;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            // Before anything touches MainApp, whose static BrightnessService field resolves it.
            Bootstrap.Begin(() => new DeviceInstallationService(), () => new BrightnessService());

            SetRedirectPath(Intent);
            LoadApplication(new MainApp());
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            SetRedirectPath(intent);
        }

        /// <summary>
        /// A link under BaseUrl that opens the app is shown in the member area once the token is valid.
        /// </summary>
        private static void SetRedirectPath(Intent intent)
        {
            var link = intent?.Data?.ToString();
            if (intent?.Action == Intent.ActionView && link != null && link.StartsWith(BaseContentPage.BaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                BaseContentPage.RedirectPath = link.Substring(BaseContentPage.BaseUrl.Length);
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == FILECHOOSER_RESULTCODE && UploadMessage != null)
            {
                // The picked file, or the camera's image when the result carries no data; null when cancelled.
                Android.Net.Uri[] result = null;
                if (resultCode == Result.Ok)
                {
                    result = new[] { data?.Data ?? CapturedImageURI };
                }
                UploadMessage.OnReceiveValue(result);
                UploadMessage = null;
            }
        }
    }
}
