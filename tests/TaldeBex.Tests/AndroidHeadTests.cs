/*
 * Tests the Android side of the app with a Phone that logs in and loads the member area in a web
 * view. They cover the renderer's settings, token refresh before a page load, link handling, load
 * errors, the file chooser, permission requests, the script bridge's exported methods, push
 * notifications and links that open the app. Bridge calls an exported bridge method by its export
 * name, as page script would. Callback records what the file chooser hands back. Each test owns a
 * Phone in a using block, and calls into app pages go through MainThread.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Views;
using Android.Webkit;
using Firebase.Messaging;
using Java.Interop;
using StandIn;
using TaldeBex.App;
using TaldeBex.App.Code;
using TaldeBex.App.Droid;
using TaldeBex.App.Droid.Services;
using TaldeBex.App.Views;
using Xamarin.Forms;
using Xunit;

namespace TaldeBex.Tests
{
    /// <summary>The Android head's jobs, with the member area loaded in CookieWebView through its renderer.</summary>
    public class AndroidHeadTests
    {
        /// <summary>
        /// Gives tests the running MainApp, so they can call its MemberArea and Retry navigation
        /// directly instead of tapping through pages.
        /// </summary>
        static MainApp App => (MainApp)Xamarin.Forms.Application.Current;

        /// <summary>The page's script calling droidBridge.NAME, off the main thread as a web view's script runs.</summary>
        static void Bridge(Phone phone, string name)
        {
            // The renderer registers the bridge under "droidBridge"; the first renderer test
            // checks that this name maps to a JSBridge.
            var bridge = phone.Screen.Web.JavascriptInterfaces["droidBridge"];
            // Single fails unless exactly one public method has an ExportAttribute with this name,
            // so a renamed or duplicated export breaks the test. Methods without the attribute
            // yield null and never match. Because the arguments are null, only parameterless
            // exports can be driven this way.
            bridge.GetType().GetMethods().Single(m => m.GetCustomAttribute<ExportAttribute>()?.Name == name).Invoke(bridge, null);
        }

        /// <summary>
        /// Passed to OnShowFileChooser as its value callback; it derives from Java.Lang.Object
        /// because Java-facing interfaces need a Java peer.
        /// </summary>
        class Callback : Java.Lang.Object, IValueCallback
        {
            /// <summary>
            /// Keeps every value received, in arrival order; Choose reads only the last one.
            /// </summary>
            public List<Java.Lang.Object> Values { get; } = new List<Java.Lang.Object>();
            public void OnReceiveValue(Java.Lang.Object value) => Values.Add(value);
        }

        [Fact]
        public void TheRendererEnablesScriptsAndFilesSetsItsClientsAndBridgeAndUnblocksImagesOnceLoaded()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // Single also asserts that logging in created exactly one renderer.
            var web = phone.Activity.Renderers.Single().Control;
            var settings = web.Settings;
            Assert.True(settings.JavaScriptEnabled && settings.DomStorageEnabled && settings.AllowFileAccess && settings.AllowContentAccess);
            // Network images start blocked and must be unblocked once the page has loaded.
            Assert.False(settings.BlockNetworkImage);
            // Only the class names of the two clients are compared, not their behaviour.
            Assert.Equal(("MyWebChromeClient", "MyWebViewClient"), (web.WebChromeClient.GetType().Name, web.WebViewClient.GetType().Name));
            Assert.IsType<JSBridge>(web.JavascriptInterfaces["droidBridge"]);
        }

        [Fact]
        public void EachPageRequestFirstRefreshesATokenThatIsDueAndSetsItInTheCookie()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // The cached expiry still has five minutes to run. The member area must still refresh,
            // which shows that a token this close to expiry counts as due.
            phone.ExpireToken(cachedMinutesLeft: 5);
            MainThread.Invoke(() => App.MemberArea());
            phone.Shows("Welcome Ms Ann Oar");
            // After the refresh the server holds one token, and the cookie must carry its access
            // value.
            Assert.Equal(phone.Server.Tokens.Single().Access, Helper.CRAuth.Value);
        }

        [Fact]
        public void MailtoAndWhatsappLinksStartTheirAppsWithTheLinkInsteadOfLoading()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var page = phone.Screen.Web.Url;
            phone.Screen.Web.FollowLink("mailto:secretary@example.org");
            phone.Screen.Web.FollowLink("whatsapp://send?text=hello");
            // A mailto link goes out as ActionSendto and a whatsapp link as ActionView, each with
            // the link as its data, in the order they were followed.
            Assert.Equal(new[] { (Intent.ActionSendto, "mailto:secretary@example.org"), (Intent.ActionView, "whatsapp://send?text=hello") },
                Context.StartedIntents.Select(i => (i.Action, i.Data?.ToString())));
            // The web view stays on the same page and the browser is not opened, so neither link
            // is loaded anywhere.
            Assert.Equal(page, phone.Screen.Web.Url);
            Assert.Empty(Xamarin.Essentials.Browser.Opened);
        }

        [Fact]
        public void ATimeoutOrBaseUrlsHostFailingLookupShowsThePleaseWaitPageAnotherHostDoesNot()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var web = phone.Screen.Web;
            // Reports a load error for url through the web view client on the main thread, the way
            // the web view would.
            void Error(string url, ClientError code) => MainThread.Invoke(() => web.WebViewClient.OnReceivedError(web, new WebResourceRequest(url), new WebResourceError(code, "")));

            // A failed host lookup on another host and a connect error on BaseUrl's host must both
            // leave the member area in place.
            Error("http://elsewhere.example/", ClientError.HostLookup);
            Error(phone.Server.BaseUrl + "/x", ClientError.Connect);
            Assert.IsType<MemberAreaPage>(phone.Screen.Page);
            // Only a host lookup failure on BaseUrl's host switches to the please-wait page.
            Error(phone.Server.BaseUrl + "/x", ClientError.HostLookup);
            phone.ShowsPage<PleaseWaitPage>();

            // Returns to the member area first, so that the timeout case starts from a loaded
            // page.
            MainThread.Invoke(() => App.MemberArea());
            phone.Shows("Welcome");
            // A zero timeout makes the next load time out, and that must also lead to the
            // please-wait page.
            Android.Webkit.WebView.Timeout = TimeSpan.Zero;
            phone.Screen.Web.FollowLink("/MemberArea");
            phone.ShowsPage<PleaseWaitPage>();
        }

        [Fact]
        public void TheFileChooserOffersGalleryAndCameraAndHandsBackThePickOrCaptureOrNothing()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var web = phone.Screen.Web;
            var callback = new Callback();
            // Opens the chooser, answers it with FILECHOOSER_RESULTCODE, and returns the Uri array
            // from the last callback value. It returns null when that value is not a JavaArray.
            Android.Net.Uri[] Choose(Result result, Intent data)
            {
                // OnShowFileChooser must return true to take ownership of the callback.
                Assert.True(MainThread.Invoke(() => web.WebChromeClient.OnShowFileChooser(web, callback, null)));
                phone.Activity.SendActivityResult(MainActivity.FILECHOOSER_RESULTCODE, result, data);
                return (Android.Net.Uri[])(callback.Values.Last() as Java.Lang.JavaArray)?.Items;
            }

            // Ok with no data means the camera was used, so the uri handed back is the output file
            // prepared for the camera.
            var captured = Choose(Result.Ok, null).Single().ToString();
            Assert.Matches("^content://com.taldebex.app.provider/app_images/IMG_[0-9]+\\.jpg$", captured);
            var (chooser, code) = phone.Activity.StartedForResult.Last();
            // The chooser is the last activity started for a result, under the same request code
            // that the result is sent back with.
            Assert.Equal((Intent.ActionChooser, MainActivity.FILECHOOSER_RESULTCODE), (chooser.Action, code));
            Assert.Equal("image/*", ((Intent)chooser.Extras[Intent.ExtraIntent]).Type);
            var camera = ((Intent[])chooser.Extras[Intent.ExtraInitialIntents]).Single();
            // There is exactly one extra intent, the camera. Its output uri must equal the one
            // returned, so the capture is read from the file the camera wrote.
            Assert.Equal((MediaStore.ActionImageCapture, captured), (camera.Action, camera.Extras[MediaStore.ExtraOutput].ToString()));

            // Ok with data hands back the picked item's uri unchanged.
            Assert.Equal("content://media/1", Choose(Result.Ok, new Intent(null, Android.Net.Uri.Parse("content://media/1"))).Single().ToString());
            Assert.Null(Choose(Result.Canceled, null));
            // Once a result or a cancel has been handed back, the stored callback is cleared.
            Assert.Null(MainActivity.UploadMessage);
        }

        [Fact]
        public void PermissionsAreGrantedToBaseUrlsHostOnly()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var ours = new PermissionRequest(Android.Net.Uri.Parse(phone.Server.BaseUrl), "VIDEO_CAPTURE");
            var theirs = new PermissionRequest(Android.Net.Uri.Parse("https://elsewhere.example"), "VIDEO_CAPTURE");
            MainThread.Invoke(() => { phone.Screen.Web.WebChromeClient.OnPermissionRequest(ours); phone.Screen.Web.WebChromeClient.OnPermissionRequest(theirs); });
            // Granting and denying may happen after the calls return, so the test waits for both.
            Assert.True(MainThread.WaitFor(() => ours.Granted != null && theirs.Denied));
            // The foreign origin must only be denied, never granted.
            Assert.Null(theirs.Granted);
        }

        [Fact]
        public void BridgeLogoutGoesThroughLogoutPageToTheLoginPage()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // Server tokens empty afterwards shows that logging out revokes the token on the
            // server as well.
            Bridge(phone, "logout");
            phone.ShowsPage<LoginPage>();
            Assert.Empty(phone.Server.Tokens);
        }

        [Fact]
        public void BridgeLocateMemberAsksForTheCodeAndSearchesForAnAnswerOnly()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            Bridge(phone, "locateMember");
            // The bridge call shows a prompt asking for a member code.
            phone.Shows("?? Locate Member:");
            // A cancelled prompt (null) and an empty answer must both leave the member area
            // without a search.
            phone.Activity.Answer(null);
            Bridge(phone, "locateMember");
            phone.Shows("?? Locate Member:");
            phone.Activity.Answer("");
            Assert.IsType<MemberAreaPage>(phone.Screen.Page);
            Bridge(phone, "locateMember");
            phone.Shows("?? Locate Member:");
            phone.Activity.Answer("R-1001");
            // A real code searches and shows the matching member with their code.
            phone.Shows("Ms Ann Oar (R-1001)");
        }

        [Fact]
        public void BridgeSwitchClubListsTheMembersClubsAndSelectSwitchesTheClubAndItsColours()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            Bridge(phone, "switchClub");
            // The list shows each of the member's clubs with its membership number and the amount
            // due.
            phone.Shows("Hillview Tennis Club");
            Assert.Contains("Membership number: H-2001", phone.Screen.Render());
            Assert.Contains("12.5 Due", phone.Screen.Render());
            // Tapping "2" picks the second listed club, which the cache then holds as club id 2.
            phone.Screen.Tap("2");
            phone.Shows("Welcome");
            Assert.Equal("2", phone.Cache("clubId"));
            // Retry brings up the page with the Retry button, which is drawn with the current
            // club's logo and colour, so the switch shows there.
            MainThread.Invoke(() => App.Retry());
            phone.Shows("(image hillview.png)");
            Assert.Equal(Color.FromHex("#7A1F5C"), ((Button)phone.Screen.Find("Retry")).BackgroundColor);
        }

        [Fact]
        public void BridgeBrightnessGoesToFullAndBackAndSleepResetsIt()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var window = phone.Activity.Window;
            // Full brightness means both ScreenBrightness 1 and KeepScreenOn.
            bool Full() => window.Attributes.ScreenBrightness == 1f && window.Attributes.Flags.HasFlag(WindowManagerFlags.KeepScreenOn);
            Bridge(phone, "setMaxBrightness");
            Assert.True(MainThread.WaitFor(Full));
            Bridge(phone, "resetBrightness");
            // Reset means the fixed 128/255 level with every window flag cleared.
            Assert.True(MainThread.WaitFor(() => window.Attributes.ScreenBrightness == 128 / 255f && window.Attributes.Flags == 0));
            Bridge(phone, "setMaxBrightness");
            Assert.True(MainThread.WaitFor(Full));
            // Opened by a link: paused and resumed in one step, the sleep's reset runs before Init reads the window.
            phone.Activity.Deliver(new Intent(Intent.ActionView, Android.Net.Uri.Parse(phone.Server.BaseUrl + "/c/riverside/terms")));
            // Full brightness was set just before the link arrived, so this reset can only come
            // from the pause that delivering the link causes.
            Assert.True(MainThread.WaitFor(() => window.Attributes.ScreenBrightness == 128 / 255f && window.Attributes.Flags == 0));
        }

        [Fact]
        public void APushTokenMakesLoginSendTheDeviceAndMessagesPostNotificationsThatOpenTheApp()
        {
            using var phone = new Phone().Start();
            var push = new PushNotificationFirebaseMessagingService();
            // The push token arrives before login, so login must pick it up from wherever the
            // service stored it.
            push.OnNewToken("fcm-1");
            phone.LoginToMemberArea();
            // The installation is keyed by the Android id that Phone sets, and it records the
            // email that logged in.
            var (email, device) = phone.Server.Installations["device-1"];
            Assert.Equal(("ann@example.com", "fcm", "fcm-1"), (email, device.GetProperty("Platform").GetString(), device.GetProperty("PushChannel").GetString()));

            push.OnMessageReceived(new RemoteMessage(new Dictionary<string, string> { ["title"] = "Training", ["message"] = "Tonight" }));
            // A message with only a title still posts a notification.
            push.OnMessageReceived(new RemoteMessage(new Dictionary<string, string> { ["title"] = "Match" }));
            Assert.Equal(new[] { "Training", "Match" }, NotificationManager.Posted.Values.Select(n => n.Title));
            // Every posted notification uses the "taldebex" channel.
            Assert.All(NotificationManager.Posted.Values, n => Assert.Equal("taldebex", n.ChannelId));
            NotificationManager.Posted[0].ContentIntent.Send();
            // The notification's content intent starts MainActivity.
            Assert.Equal(typeof(MainActivity), Context.StartedIntents.Last().Component);
        }

        [Fact]
        public void WithoutPlayServicesNoDeviceIsSent()
        {
            using var phone = new Phone().Start();
            // With Play Services reported missing, the push token is ignored and login registers
            // no installation.
            Android.Gms.Common.GoogleApiAvailability.Availability = Android.Gms.Common.ConnectionResult.ServiceMissing;
            new PushNotificationFirebaseMessagingService().OnNewToken("fcm-1");
            phone.LoginToMemberArea();
            Assert.Empty(phone.Server.Installations);
        }

        [Fact]
        public void ANewDeviceIdMakesTheTokenCheckRefreshAndCachesTheId()
        {
            using var phone = new Phone().Start();
            new PushNotificationFirebaseMessagingService().OnNewToken("fcm-1");
            phone.LoginToMemberArea();
            Assert.Equal("device-1", phone.Cache("DeviceInstallationId"));
            var token = phone.Server.Tokens.Single().Access;

            // Sixty minutes left means the expiry alone does not force a refresh, so the unchanged
            // token shows that nothing else forced one.
            phone.ExpireToken(cachedMinutesLeft: 60);
            BaseContentPage.CheckAuthenticationToken().Wait();
            Assert.Equal(token, phone.Cache("authtoken"));

            // Changing the Android id is the only difference before the second check.
            Settings.Secure.PutString(null, Settings.Secure.AndroidId, "device-2");
            phone.ExpireToken(cachedMinutesLeft: 60);
            BaseContentPage.CheckAuthenticationToken().Wait();
            Assert.Equal("device-2", phone.Cache("DeviceInstallationId"));
            Assert.Equal(phone.Server.Tokens.Single().Access, phone.Cache("authtoken"));
            // A new id must trigger a refresh, cache the id, and register an installation under
            // it.
            Assert.Contains("device-2", phone.Server.Installations.Keys);
        }

        [Fact]
        public void AnOpeningLinkShowsInTheMemberAreaOnceTheTokenIsValid()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // Starting with a link shows the linked page inside the member area straight away,
            // because a valid token is cached.
            phone.Start(phone.Server.BaseUrl + "/c/riverside/privacy");
            phone.Shows("How Riverside Rowing Club keeps your data.");

            Bridge(phone, "logout");
            phone.ShowsPage<LoginPage>();
            phone.Activity.Deliver(new Intent(Intent.ActionView, Android.Net.Uri.Parse(phone.Server.BaseUrl + "/Member/MobileIndex?code=R-1002")));
            // While logged out, a delivered link leaves the login page in place.
            phone.ShowsPage<LoginPage>();
            // After login, the held link is opened, here a member page selected by the code in its
            // query.
            phone.Login().Shows("Mr Bob Cox (R-1002)");
        }
    }
}
