using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Android.App;
using Android.Content;
using ApiServer;
using StandIn;
using TaldeBex.App;
using TaldeBex.App.Code;
using TaldeBex.App.DataObjects;
using TaldeBex.App.Droid;
using TaldeBex.App.Services;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeBex.Tests
{
    /// <summary>
    /// A fresh phone for one test: the club server's replacement with the seed data, the app's
    /// state cleared as on a new install, and MainActivity started as the launcher starts it.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public ClubServer Server { get; }
        public MainActivity Activity { get; private set; }
        public Screen Screen { get; private set; }

        public Phone(TimeSpan? tokenLifetime = null, string branded = null)
        {
            Server = ClubServer.StartAsync(Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")), tokenLifetime ?? TimeSpan.FromHours(1)).Result;
            SecureStorage.RemoveAll();
            BaseContentPage.ClearLoginCache();
            BaseContentPage.ApiUrl = Server.ApiUrl;
            BaseContentPage.BaseUrl = Server.BaseUrl;
            BaseContentPage.BrandedApp = branded;
            BaseContentPage.BrandedBackColour = branded == null ? null : "#112233";
            BaseContentPage.BrandedTextColour = branded == null ? null : "#FFEEDD";
            BaseContentPage.RedirectPath = null;
            BaseContentPage.DeviceInstallation = null;
            ClubSettingsService.UpdateCache(new ClubSettings());
            Helper.CookieJar = new CookieContainer();
            Connectivity.NetworkAccess = NetworkAccess.Internet;
            Android.Gms.Common.GoogleApiAvailability.Availability = Android.Gms.Common.ConnectionResult.Success;
            Browser.Opened.Clear();
            Android.Webkit.WebView.Timeout = TimeSpan.FromSeconds(30);
            Android.Provider.Settings.Secure.PutString(null, Android.Provider.Settings.Secure.AndroidId, "device-1");
            Context.StartedIntents.Clear();
            NotificationManager.Posted.Clear();
            MainThread.Errors.Clear();
        }

        /// <summary>Starts the app as Android does: with the launcher's intent, or the link that opens it.</summary>
        public Phone Start(string link = null)
        {
            Activity = new MainActivity();
            Activity.Create(link == null ? new Intent(Intent.ActionMain) : new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
            Screen = new Screen(Activity);
            return this;
        }

        public void Shows(string text) => Assert.True(Screen.WaitFor(text), "Waited for \"" + text + "\" on:\n" + Screen.Render());

        public void ShowsPage<T>() => Assert.True(MainThread.WaitFor(() => Screen.Page is T), "Waited for " + typeof(T).Name + " on:\n" + Screen.Render());

        /// <summary>Types the email on the login page and taps Login, as the member would.</summary>
        public Phone ToPasswordPage(string email)
        {
            Shows("<Login>");
            Screen.Type("Email", email);
            Screen.Tap("Login");
            Shows("Password:");
            return this;
        }

        /// <summary>Logs in through the login and password pages.</summary>
        public Phone Login(string email = "ann@example.com", string password = "rowing1")
        {
            ToPasswordPage(email);
            Screen.Type("Password", password);
            Screen.Tap("Login");
            return this;
        }

        /// <summary>
        /// Lets the access token run out, on the server and in the app's cache, with the app's
        /// ten-minute interval between token checks passed too.
        /// </summary>
        public void ExpireToken(double cachedMinutesLeft = -1)
        {
            typeof(BaseContentPage).GetField("nextAuthenticationCheckDue", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            var past = DateTime.UtcNow.AddMinutes(-1);
            Server.Tokens[0] = Server.Tokens[0] with { ValidTo = past };
            SecureStorage.SetAsync("authexpiry", DateTime.UtcNow.AddMinutes(cachedMinutesLeft).ToString()).Wait();
        }

        /// <summary>Logs in and waits for the member area page to be loaded from the server.</summary>
        public Phone LoginToMemberArea(string email = "ann@example.com", string password = "rowing1")
        {
            Login(email, password);
            Shows("Welcome");
            return this;
        }

        public string Cache(string key) => SecureStorage.GetAsync(key).Result;

        public string LastMail(string to) => Server.Outbox.Last(m => m.To == to).Body.Split(' ').Last();

        public void Dispose()
        {
            Activity?.Pause();
            Server.DisposeAsync().AsTask().Wait();
            Assert.Empty(MainThread.Errors);
        }
    }
}
