/*
 * Shows the app's web page in an Android WebView with JavaScript, DOM storage and caching turned
 * on, and adds native handling around it. The renderer installs a chrome client and a view client.
 * The chrome client holds back network images until loading completes and answers file-chooser and
 * WebView permission requests. The view client holds each resource request behind an
 * authentication-token check, sends mailto: and whatsapp: links to other apps and asks the app to
 * retry on some load errors. A file pick stores the page's callback and the camera output URI in
 * MainActivity's static fields.
 */
using System;

using Android.App;
using Android.Content;
using Android.Provider;
using Android.Runtime;
using Android.Webkit;
using Android.OS;
using Xamarin.Forms.Platform.Android;
using Java.IO;
using AndroidX.Core.Content;
using TaldeBex.App.Code;

namespace TaldeBex.App.Droid.Renderers
{
    public class CookieWebViewRenderer : WebViewRenderer
    {
        Context context;

        public CookieWebViewRenderer(Context context) : base(context)
        {
            this.context = context;
        }


        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            Control.Settings.JavaScriptEnabled = true;
            Control.Settings.SetAppCacheEnabled(true);
            Control.Settings.CacheMode = Android.Webkit.CacheModes.Normal;
            Control.Settings.SetRenderPriority(Android.Webkit.WebSettings.RenderPriority.High);
            Control.Settings.DomStorageEnabled = true;
            // Network images stay blocked until MyWebChromeClient sees progress reach 100, so text
            // and layout load first; only this method turns the block back on.
            Control.Settings.BlockNetworkImage = true;
            Control.Settings.AllowFileAccess = true;
            Control.Settings.AllowContentAccess = true;

            Control.Settings.SetSupportMultipleWindows(false);
            Control.SetWebChromeClient(new MyWebChromeClient(context));
            Control.SetWebViewClient(new MyWebViewClient(this));

            // The bridge is removed from an old element and added for a new one under the same
            // name, so page script can keep calling droidBridge after the element is swapped.
            if (e.OldElement != null)
            {
                Control.RemoveJavascriptInterface("droidBridge");
            }

            if (e.NewElement != null)
            {
                Control.AddJavascriptInterface(new JSBridge(this), "droidBridge");
            }
        }

    }

    class MyWebChromeClient : FileChooserWebChromeClient
    {
        public MyWebChromeClient(Context context)
            : base(context)
        {
        }

        public override void OnProgressChanged(global::Android.Webkit.WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);
            if (newProgress == 100)
            {
                view.Settings.BlockNetworkImage = false; 
            }
        }
    }

    class MyWebViewClient : FormsWebViewClient
    {
        static readonly object lockObj = new object();
        public MyWebViewClient(WebViewRenderer renderer) : base(renderer)
        {
        }

        public override Android.Webkit.WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, Android.Webkit.IWebResourceRequest request)
        {

            // ShouldInterceptRequest runs off the UI thread. The static lock makes requests from
            // every MyWebViewClient wait in turn, each for at most 30 seconds (30 * 1000 ms) on
            // the token check task, and a null task skips the wait. The request goes ahead whether
            // or not the task finished.
            lock (lockObj)
            {
                BaseContentPage.CheckAuthenticationToken()?.Wait(30 * 1000);
            }

            return base.ShouldInterceptRequest(view, request);
        }

        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, Android.Webkit.IWebResourceRequest request)
        {
            // Both checks use Contains, so the scheme may appear anywhere in the URL; returning
            // true keeps the WebView from loading it.
            var url = request.Url.ToString();

            // Any URL containing mailto: goes to the mail app with its address, subject and body.
            if (url.Contains("mailto:"))
            {
                Intent intent = new Intent(Intent.ActionSendto, request.Url);
                view.Context.StartActivity(intent);
                return true;
            }

            // whatsapp: links open the app they name with the linked chat or text.
            if (url.Contains("whatsapp:"))
            {
                Intent intent = new Intent(Intent.ActionView, request.Url);
                view.Context.StartActivity(intent);
                return true;
            }

            return base.ShouldOverrideUrlLoading(view, request);
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (error != null)
            {
                // A timeout of the page itself triggers an app-level retry; one of its resources,
                // such as a third-party image, does not.
                if (error.ErrorCode == ClientError.Timeout && request.IsForMainFrame)
                {
                    ((MainApp) Xamarin.Forms.Application.Current).Retry();
                }

                if (error.ErrorCode == ClientError.HostLookup &&
                    BaseContentPage.BaseUrl.Contains(request.Url.Host))
                {
                    ((MainApp) Xamarin.Forms.Application.Current).Retry();
                }
            }
            base.OnReceivedError(view, request, error);
        }

    }

    public  class FileChooserWebChromeClient : WebChromeClient
    {
        private readonly Context context;
        private readonly Activity activity;
        public FileChooserWebChromeClient(Context context)
        {
            this.context = context;
            this.activity = context as Activity;
        }

        /// <summary>
        /// Returns true only once the chooser has been started. Any exception, such as a context
        /// that is not an Activity or a FileProvider authority that does not resolve, returns
        /// false, telling the WebView the callback will not be used.
        /// </summary>
        public override bool OnShowFileChooser(global::Android.Webkit.WebView? webView, IValueCallback? uploadMsg, WebChromeClient.FileChooserParams fileChooserParams)
        {
            try
            {
                MainActivity.UploadMessage = uploadMsg;

                 Java.IO.File imageStorageDir =
                    new Java.IO.File(
                        activity.GetExternalFilesDir(Android.OS.Environment.DirectoryPictures), "APP");

                if (!imageStorageDir.Exists())
                    imageStorageDir.Mkdirs();


                // The name uses the current UTC tick count, e.g. IMG_638000000000000000.jpg,
                // inside an APP folder under the app's external Pictures directory.
                Java.IO.File file = new Java.IO.File((imageStorageDir + File.Separator + "IMG_"
                    + DateTime.UtcNow.Ticks.ToString() + ".jpg").Replace("file://", "content://"));
                

                MainActivity.CapturedImageURI = FileProvider.GetUriForFile(activity, context.ApplicationContext.PackageName + ".provider", file);

                Intent captureIntent = new Intent(MediaStore.ActionImageCapture);

                captureIntent.PutExtra(MediaStore.ExtraOutput, MainActivity.CapturedImageURI);

                context.GrantUriPermission(context.ApplicationContext.PackageName, MainActivity.CapturedImageURI, ActivityFlags.GrantReadUriPermission);

                var galleryIntent = new Intent(Intent.ActionGetContent);
                galleryIntent.AddCategory(Intent.CategoryOpenable);
                galleryIntent.SetType("image/*");

                // The image gallery picker is the chooser's main target, and the camera capture,
                // which writes to CapturedImageURI, is offered beside it.
                Intent chooser = Intent.CreateChooser(galleryIntent, "Choose image");
                chooser.PutExtra(Intent.ExtraInitialIntents, new Intent[] { captureIntent });

                //Start Intent
                activity.StartActivityForResult(chooser, MainActivity.FILECHOOSER_RESULTCODE);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public override void OnPermissionRequest(PermissionRequest request)
        {
            // Below Lollipop the request is left neither granted nor denied.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                activity.RunOnUiThread(() =>
                {
                    if (IsAppOrigin(request.Origin))
                    {
                        request.Grant(request.GetResources());
                    }
                    else
                    {
                        request.Deny();
                    }
                });
            }
        }

        private static bool IsAppOrigin(Android.Net.Uri origin)
        {
            var baseUrl = BaseContentPage.BaseUrl;
            if (origin == null || string.IsNullOrEmpty(origin.Host) || string.IsNullOrEmpty(baseUrl))
                return false;

            var baseHost = Android.Net.Uri.Parse(baseUrl)?.Host;
            return !string.IsNullOrEmpty(baseHost) &&
                   string.Equals(origin.Host, baseHost, StringComparison.OrdinalIgnoreCase);
        }

        
    }
}
