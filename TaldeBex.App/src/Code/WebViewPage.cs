/*
 * Hosts a cookie-aware web view of the club site. The constructor builds the page URL from
 * BaseUrl, tags it with a source query parameter, and shares Helper.CookieJar with the view.
 * Navigation within the base site or the link whitelist stays in the view behind a spinner, while
 * any other link is cancelled and opened in the system browser. The back button steps back through
 * the view's history before leaving the page.
 */
using TaldeBex.App.Code;
using TaldeBex.App.Controls;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TaldeBex.App.Code
{
    public class WebViewPage : BaseContentPage 
    {

#pragma warning disable IDE0069 // Disposable fields should be disposed
        private CookieWebView webview;
        private ActivityIndicator activityIndicator;
#pragma warning restore IDE0069 // Disposable fields should be disposed

        protected WebViewPage(string url) : base()
        {
            Grid grid = new Grid();

            activityIndicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

            // A pending RedirectPath overrides the requested url once and is then cleared, so only
            // the first page built afterwards uses it.
            string path = RedirectPath;
            if (path != null)
            {
                RedirectPath = null;
                url = path;
            }

            webview = new CookieWebView
            {
                Source = urlBuilder(url),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Cookies = Helper.CookieJar
            };
            webview.Navigated += Webview_Navigated;
            webview.Navigating += Webview_Navigating;

            grid.Children.Add(webview);
            grid.Children.Add(activityIndicator);

            Content = grid;
        }

        public void SetUrl(string url, string title)
        {
            webview.Source = urlBuilder(url);
            Title = title;
        }

        /// <summary>
        /// Expects a path relative to BaseUrl and appends the marker with &amp; when a query
        /// already exists, else with ?. E.g. /events?id=5 becomes BaseUrl +
        /// /events?id=5&amp;TALDEBEX-SOURCE=mobileapp.
        /// </summary>
        private static string urlBuilder(string url)
        {
            if (url.Contains("?"))
            {
                url = BaseUrl + url + "&TALDEBEX-SOURCE=mobileapp";
            }
            else
            {
                url = BaseUrl + url + "?TALDEBEX-SOURCE=mobileapp";
            }
            return url;
        }

        private void Webview_Navigated(object sender, WebNavigatedEventArgs e)
        {
            activityIndicator.IsRunning = false;
            webview.IsVisible = true;
            activityIndicator.IsVisible = false;
        }

        private void Webview_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // Allowed navigations hide the view until Navigated fires; all others are cancelled
            // and handed to the system browser.
            if (IsUnderBaseUrl(e.Url) || InWhitelist(e.Url))
            {
                activityIndicator.IsRunning = true;
                webview.IsVisible = false;
                activityIndicator.IsVisible = true;
            }
            else
            {
                e.Cancel = true;
                Browser.OpenAsync(new Uri(e.Url), BrowserLaunchMode.SystemPreferred);
            }
        }

        private static bool IsUnderBaseUrl(string url)
        {
            if (string.IsNullOrEmpty(BaseUrl) || url == null || !url.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Requiring /, ? or # after the prefix stops a url like the base followed by
            // .other.com from matching; a BaseUrl ending in / already bounds the prefix.
            if (url.Length == BaseUrl.Length || BaseUrl.EndsWith("/"))
            {
                return true;
            }
            char next = url[BaseUrl.Length];
            return next == '/' || next == '?' || next == '#';
        }

        protected override bool OnBackButtonPressed()
        {
            // Without an earlier page the press goes on to the default handling, which leaves the page.
            if (!webview.CanGoBack) return base.OnBackButtonPressed();
            webview.GoBack();
            return true;
        }
    }
}
