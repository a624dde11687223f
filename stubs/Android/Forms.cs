// Stand-in for Xamarin.Forms' Android platform: sets up Xamarin.Forms to run off a device, shows
// the application's pages (sending Appearing and Disappearing as a platform does), answers
// prompts through the launcher or a test, maps the activity's lifecycle onto the application and
// creates the registered renderer for each web view shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using StandIn;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
        public Type Handler { get; }
        public Type Target { get; }
    }

    public static class Forms
    {
        internal static readonly Dictionary<Type, Type> Renderers = new Dictionary<Type, Type>();

        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            // Renderers are read only from the activity's own assembly; Xamarin.Forms registers
            // those exported by the other assemblies it scans as well.
            foreach (var attribute in activity.GetType().Assembly.GetCustomAttributes<ExportRendererAttribute>())
                Renderers[attribute.Handler] = attribute.Target;
        }

        internal static Type RendererFor(Type elementType)
        {
            for (var type = elementType; type != null; type = type.BaseType)
                if (Renderers.TryGetValue(type, out var renderer)) return renderer;
            return null;
        }
    }

    public class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PlatformServices : IPlatformServices
    {
        static readonly Dictionary<NamedSize, double> sizes = new Dictionary<NamedSize, double>
        {
            { NamedSize.Default, 14 }, { NamedSize.Micro, 10 }, { NamedSize.Small, 12 }, { NamedSize.Medium, 16 }, { NamedSize.Large, 20 },
            { NamedSize.Body, 14 }, { NamedSize.Header, 24 }, { NamedSize.Title, 22 }, { NamedSize.Subtitle, 18 }, { NamedSize.Caption, 12 },
        };

        public bool IsInvokeRequired => !MainThread.IsMain;
        /// <summary>
        /// Always Light here; on Android the requested theme follows the system's dark mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => sizes[size];

        // Neither the app's pages nor the launcher reach these.
        public string RuntimePlatform => throw new NotSupportedException();
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        Page shown;
        bool started, sleeping;
        readonly List<WebViewRenderer> renderers = new List<WebViewRenderer>();

        /// <summary>The prompt waiting for an answer, if any.</summary>
        public PromptArguments Prompt { get; private set; }

        public IEnumerable<WebViewRenderer> Renderers => renderers;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, prompt) =>
            {
                // Only stores the prompt; unlike Android no dialog opens, and the prompt's task
                // waits until Answer is called.
                Prompt = prompt;
                Console.WriteLine($"[phone] prompt: {prompt.Title} - {prompt.Message}");
            });
            application.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) Show(application.MainPage); };
            Show(application.MainPage);
        }

        /// <summary>Answers the waiting prompt; null cancels it.</summary>
        public void Answer(string text) => MainThread.Invoke(() =>
        {
            var prompt = Prompt;
            Prompt = null;
            prompt?.SetResult(text);
        });

        protected override void OnStart()
        {
            if (!started)
            {
                started = true;
                application?.SendStart();
            }
        }

        protected override void OnPause()
        {
            sleeping = true;
            application?.SendSleep();
        }

        protected override void OnResume()
        {
            if (sleeping)
            {
                sleeping = false;
                application?.SendResume();
            }
        }

        public override void OnBackPressed()
        {
            if (application?.MainPage?.SendBackButtonPressed() != true) base.OnBackPressed();
        }

        /// <summary>The page the member sees: the top of the navigation stack.</summary>
        public Page TopPage => shown is NavigationPage navigation ? navigation.CurrentPage : shown;

        void Show(Page page)
        {
            if (shown is NavigationPage old)
            {
                old.Pushed -= Pushed;
                old.Popped -= Popped;
            }
            if (shown != null) Disappear(TopPage);
            shown = page;
            if (page is NavigationPage navigation)
            {
                navigation.IsPlatformEnabled = true;
                navigation.Pushed += Pushed;
                navigation.Popped += Popped;
            }
            if (page != null) Appear(TopPage);
        }

        void Pushed(object sender, NavigationEventArgs e)
        {
            var stack = e.Page.Navigation.NavigationStack;
            if (stack.Count > 1) Disappear(stack[stack.Count - 2]);
            Appear(e.Page);
        }

        void Popped(object sender, NavigationEventArgs e)
        {
            Disappear(e.Page);
            Appear(TopPage);
        }

        void Disappear(Page page) => ((IPageController)page).SendDisappearing();

        void Appear(Page page)
        {
            page.IsPlatformEnabled = true;
            ((IPageController)page).SendAppearing();
            // Only web views get a renderer, made when their page first appears and kept for the
            // activity's life; Xamarin.Forms renders every element and disposes renderers when
            // their page goes away.
            foreach (var webView in Descendants(page).OfType<WebView>())
            {
                if (renderers.Any(r => r.Element == webView)) continue;
                var type = Forms.RendererFor(webView.GetType()) ?? typeof(WebViewRenderer);
                var renderer = (WebViewRenderer)Activator.CreateInstance(type, this);
                renderer.SetElement(webView);
                renderers.Add(renderer);
            }
        }

        internal static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }

    public class WebViewRenderer
    {
        public WebViewRenderer(Context context) { Context = context; }

        protected Context Context { get; }
        public WebView Element { get; private set; }
        public global::Android.Webkit.WebView Control { get; private set; }

        public void SetElement(WebView element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<WebView>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null)
            {
                Control = new global::Android.Webkit.WebView(Context);
                Control.SetWebViewClient(new FormsWebViewClient(this));
            }
            if (e.OldElement != null)
            {
                e.OldElement.PropertyChanged -= ElementPropertyChanged;
                ((IWebViewController)e.OldElement).GoBackRequested -= GoBackRequested;
            }
            if (e.NewElement != null)
            {
                e.NewElement.PropertyChanged += ElementPropertyChanged;
                ((IWebViewController)e.NewElement).GoBackRequested += GoBackRequested;
                // Loads once the renderer has set up its control, as a platform does after layout.
                MainThread.Post(LoadSource);
            }
        }

        void ElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName) LoadSource();
        }

        void GoBackRequested(object sender, EventArgs e) => Control.GoBack();

        void LoadSource()
        {
            // Only a UrlWebViewSource is loaded; an HtmlWebViewSource shows nothing here, whereas
            // Xamarin.Forms loads its HTML against its base URL.
            if (Element?.Source is UrlWebViewSource source && !SendNavigating(source.Url))
            {
                Control.Cookies = Element.Cookies ?? Control.Cookies;
                Control.LoadUrl(source.Url);
            }
        }

        /// <summary>Tells the element a page is about to load; true when the element cancels it.</summary>
        internal bool SendNavigating(string url)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ((IWebViewController)Element).SendNavigating(args);
            return args.Cancel;
        }

        internal void SendNavigated(string url, WebNavigationResult result)
        {
            if (!(Element is IWebViewController element)) return;
            element.CanGoBack = Control.CanGoBack();
            element.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, result));
        }
    }

    public class FormsWebViewClient : global::Android.Webkit.WebViewClient
    {
        readonly WebViewRenderer renderer;
        public FormsWebViewClient(WebViewRenderer renderer) { this.renderer = renderer; }

        public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, global::Android.Webkit.IWebResourceRequest request) =>
            renderer.SendNavigating(request.Url.ToString());

        public override void OnPageFinished(global::Android.Webkit.WebView view, string url) => renderer.SendNavigated(url, WebNavigationResult.Success);

        public override void OnReceivedError(global::Android.Webkit.WebView view, global::Android.Webkit.IWebResourceRequest request, global::Android.Webkit.WebResourceError error) =>
            renderer.SendNavigated(request.Url.ToString(), error.ErrorCode == global::Android.Webkit.ClientError.Timeout ? WebNavigationResult.Timeout : WebNavigationResult.Failure);
    }
}
