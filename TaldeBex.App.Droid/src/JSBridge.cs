using Android.Webkit;
using TaldeBex.App.Controls;
using TaldeBex.App.Droid.Renderers;
using Java.Interop;
using System;

namespace TaldeBex.App.Droid
{
    /// <summary>JavaScript message bridge accessible from the WebViewClient on the Android platform.</summary>
    public class JSBridge : Java.Lang.Object
    {
        #region Private and Protected Members

        /// <summary>
        /// Held weakly so the bridge, which the WebView keeps alive on the Java side, does not keep
        /// the renderer and its Forms element from being collected.
        /// </summary>
        private readonly WeakReference<CookieWebViewRenderer> hybridWebViewRenderer;

        #endregion 

        #region Constructors

        /// <summary>
        /// The renderer is not kept alive by this bridge; callers must hold their own reference.
        /// </summary>
        public JSBridge(CookieWebViewRenderer hybridRenderer)
        {
            hybridWebViewRenderer = new WeakReference<CookieWebViewRenderer>(hybridRenderer);
        }

        #endregion 

        #region Callback Methods

        /// <summary>Callback method: locate member.</summary>
        [JavascriptInterface]
        [Export("locateMember")]
        public void LocateMember()
        {
            // Does nothing if the renderer has already been collected. The cast assumes the
            // renderer's element is always a CookieWebView.
            if (hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out var hybridRenderer))
            {
                ((CookieWebView)hybridRenderer.Element).LocateMember();
            }
        }

        /// <summary>Callback method: Logs the currently logged in user out.</summary>
        [JavascriptInterface]
        [Export("logout")]
        public void Logout()
        {
            // Same guard as LocateMember: a call arriving after the renderer is gone is silently
            // dropped.
            if (hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out var hybridRenderer))
            {
                ((CookieWebView)hybridRenderer.Element).Logout();
            }
        }

        /// <summary>Callback method: switch the club.</summary>
        [JavascriptInterface]
        [Export("switchClub")]
        public void SwitchClub()
        {
            if (hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out var hybridRenderer))
            {
                ((CookieWebView)hybridRenderer.Element).SwitchClub();
            }
        }

        /// <summary>Callback method: set the screen brightness to maximum.</summary>
        [JavascriptInterface]
        [Export("setMaxBrightness")]
        public void SetMaxBrightness()
        {
            // Does not go through the renderer, so it works even after the page's renderer has
            // been collected.
            MainApp.BrightnessService.SetMax();
        }

        /// <summary>Callback method: resets the screen brightness to default.</summary>
        [JavascriptInterface]
        [Export("resetBrightness")]
        public void ResetBrightness()
        {
            MainApp.BrightnessService.Reset();
        }

        #endregion
    }
}
