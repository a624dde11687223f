// Stand-in for Android.Webkit: the web view fetches its pages over HTTP with the cookies it is
// given, asks its clients where Android would, and keeps the page's HTML, history and script
// interfaces so the launcher and tests can read the page and act as its script.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Content;
using StandIn;

namespace Android.Webkit
{
    public enum CacheModes { Normal = -1 }
    public enum ClientError { HostLookup = -2, Connect = -6, Timeout = -8 }

    [AttributeUsage(AttributeTargets.Method)]
    public class JavascriptInterfaceAttribute : Attribute { }

    public class WebSettings
    {
        public enum RenderPriority { Normal, High }

        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool BlockNetworkImage { get; set; }
        public bool AllowFileAccess { get; set; }
        /// <summary>
        /// False until set, whereas Android allows content access unless it is turned off.
        /// </summary>
        public bool AllowContentAccess { get; set; }
        /// <summary>
        /// Starts at 0, which no member here names, whereas Android starts at its default mode, the
        /// -1 of Normal.
        /// </summary>
        public CacheModes CacheMode { get; set; }
        public bool AppCacheEnabled { get; private set; }
        public RenderPriority Priority { get; private set; }
        /// <summary>
        /// True until set, whereas Android supports multiple windows only once this is turned on.
        /// </summary>
        public bool SupportMultipleWindows { get; private set; } = true;

        public void SetAppCacheEnabled(bool enabled) => AppCacheEnabled = enabled;
        public void SetRenderPriority(RenderPriority priority) => Priority = priority;
        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
    }

    /// <summary>A request for a page: the web view fetches no sub-resources.</summary>
    public class WebResourceRequest : IWebResourceRequest
    {
        public WebResourceRequest(string url) { Url = Android.Net.Uri.Parse(url); }
        public Android.Net.Uri Url { get; }
        public bool IsForMainFrame => true;
    }

    public class WebResourceResponse { }

    public class WebResourceError
    {
        public WebResourceError(ClientError errorCode, string description) { ErrorCode = errorCode; Description = description; }
        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class PermissionRequest
    {
        readonly string[] resources;
        public PermissionRequest(Android.Net.Uri origin, params string[] resources) { Origin = origin; this.resources = resources; }

        public Android.Net.Uri Origin { get; }
        /// <summary>What was granted, or null while nothing is; Denied once denied.</summary>
        public string[] Granted { get; private set; }
        public bool Denied { get; private set; }

        public string[] GetResources() => resources;
        public void Grant(string[] granted) => Granted = granted;
        public void Deny() => Denied = true;
    }

    public class WebViewClient
    {
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
    }

    public class WebChromeClient
    {
        public abstract class FileChooserParams { }

        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
        public virtual void OnPermissionRequest(PermissionRequest request) => request.Deny();
    }

    public class WebView : Java.Lang.Object
    {
        /// <summary>How long a page may take before the load counts as timed out; zero times out before sending.</summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly List<string> history = new List<string>();

        public WebView(Context context) { Context = context; }

        public Context Context { get; }
        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient WebViewClient { get; private set; } = new WebViewClient();
        public WebChromeClient WebChromeClient { get; private set; } = new WebChromeClient();
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();
        /// <summary>The cookies sent with every page request.</summary>
        public CookieContainer Cookies { get; set; } = new CookieContainer();

        public string Url { get; private set; }
        public string Html { get; private set; }

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
        public void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => JavascriptInterfaces[name] = obj;
        public void RemoveJavascriptInterface(string name) => JavascriptInterfaces.Remove(name);

        public void LoadUrl(string url)
        {
            history.Add(url);
            Fetch(url);
        }

        public bool CanGoBack() => history.Count > 1;

        public void GoBack()
        {
            if (CanGoBack())
            {
                history.RemoveAt(history.Count - 1);
                Fetch(history[history.Count - 1]);
            }
        }

        /// <summary>A link followed in the page: the client may take it over, else it loads here.</summary>
        public void FollowLink(string href)
        {
            var url = new Uri(new Uri(Url), href).OriginalString;
            MainThread.Invoke(() =>
            {
                if (!WebViewClient.ShouldOverrideUrlLoading(this, new WebResourceRequest(url)))
                    LoadUrl(url);
            });
        }

        Task Fetch(string url) => Task.Run(async () =>
        {
            // The client's answer to ShouldInterceptRequest is dropped and the page is fetched
            // anyway; Android would show a returned response instead.
            var request = new WebResourceRequest(url);
            // Android asks for each request off the main thread.
            WebViewClient.ShouldInterceptRequest(this, request);
            MainThread.Post(() => WebChromeClient.OnProgressChanged(this, 10));
            try
            {
                if (Timeout == TimeSpan.Zero) throw new TaskCanceledException();
                var message = new HttpRequestMessage(HttpMethod.Get, url);
                // Only this Cookie header goes out, and cookies a response sets are never stored;
                // Android keeps them for later requests.
                var cookies = Cookies.GetCookieHeader(new Uri(url));
                if (cookies.Length > 0) message.Headers.Add("Cookie", cookies);
                using (var cancel = new System.Threading.CancellationTokenSource(Timeout))
                {
                    // Every status, 404 included, loads as a finished page; Android also reports
                    // 400 and up to OnReceivedHttpError, which this client lacks.
                    var response = await http.SendAsync(message, cancel.Token);
                    var html = await response.Content.ReadAsStringAsync();
                    MainThread.Invoke(() =>
                    {
                        Url = url;
                        Html = html;
                        WebChromeClient.OnProgressChanged(this, 100);
                        WebViewClient.OnPageFinished(this, url);
                    });
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                var code = e is TaskCanceledException ? ClientError.Timeout
                    : e.InnerException is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.TryAgain) ? ClientError.HostLookup
                    : ClientError.Connect;
                MainThread.Invoke(() => WebViewClient.OnReceivedError(this, request, new WebResourceError(code, e.Message)));
            }
        });
    }
}
