/*
 * Tests the login side run from MainActivity against the club server: start-up with or without a
 * cached login, password and one-time-password login, password reset, what login caches,
 * member-area link handling, token refresh and its failures, offline and logout handling, debug
 * logging and ApiHelper.Get. Most tests build a Phone, log in, then change server data, cache or
 * connectivity and check the page shown and the cache. App lets tests call MainApp's navigation
 * directly on the main thread.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using StandIn;
using TaldeBex.App;
using TaldeBex.App.Code;
using TaldeBex.App.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace TaldeBex.Tests
{
    /// <summary>The login side's jobs, each run from MainActivity against the club server's replacement.</summary>
    public class LoginSideTests
    {
        static MainApp App => (MainApp)Xamarin.Forms.Application.Current;

        [Fact]
        public void StartFillsTheCachedEmailOrGoesStraightToTheMemberAreaWithACachedToken()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // A second Start with the cached token goes straight to the member area, without the
            // login page.
            phone.Start().Shows("Welcome Ms Ann Oar");

            // Clearing the login cache keeps the email and the last club's logo, and both show on
            // the login page.
            BaseContentPage.ClearLoginCache();
            phone.Start().Shows("[1] Email: ann@example.com_");
            Assert.Contains("(image riverside.png)", phone.Screen.Render());
        }

        [Fact]
        public void AMemberWithNoPasswordIsToldOfTheEmailedOneTimePasswordWhichLogsIn()
        {
            // The leading space and capitals are dropped: the one-time password is mailed to the
            // lower-cased, trimmed address.
            using var phone = new Phone().Start().ToPasswordPage(" Bob@Example.com");
            phone.Shows("An email has been sent to you with a one-time password");
            phone.Screen.Type("Password", phone.LastMail("bob@example.com"));
            phone.Screen.Tap("Login");
            phone.Shows("Welcome Mr Bob Cox");
        }

        [Fact]
        public void AnEmptyEmailOnTheLoginPageDoesNothing()
        {
            using var phone = new Phone().Start();
            phone.Shows("<Login>");
            phone.Screen.Tap("Login");
            // The fixed wait gives any navigation time to happen before checking that the page
            // stayed.
            Task.Delay(300).Wait();
            phone.ShowsPage<LoginPage>();
        }

        [Fact]
        public void ResetPasswordFromTheLoginPageRefusesAnEmptyEmailThenEmailsAOneTimePasswordThatLogsIn()
        {
            using var phone = new Phone().Start();
            phone.Shows("<Login>");
            phone.Screen.Tap("Reset Password");
            phone.ShowsPage<ResetPasswordPage>();
            phone.Shows("<Reset Password>");
            phone.Screen.Tap("Reset Password");
            phone.Shows("Please enter your email address.");
            // An empty email is refused before anything reaches the server.
            Assert.Empty(phone.Server.Outbox);

            phone.Screen.Type("Email", " ANN@example.com ");
            phone.Screen.Tap("Reset Password");
            phone.Shows("An email has been sent to you with a one-time password");
            // Sending a one-time password leaves the member's stored password null.
            Assert.Null(phone.Server.Data.Members[0].Password);
            // Exactly one mail was sent; its last word is the one-time password.
            phone.Screen.Type("Password", Assert.Single(phone.Server.Outbox).Body.Split(' ').Last());
            phone.Screen.Tap("Login");
            phone.Shows("Welcome Ms Ann Oar");
        }

        [Fact]
        public void ResetPasswordFromThePasswordPageKeepsTheEmailAndShowsServerFailures()
        {
            using var phone = new Phone().Start().ToPasswordPage("nobody@example.com");
            phone.Screen.Tap("Reset Password");
            // The reset page is filled with the email from the password page.
            phone.Shows("[1] Email: nobody@example.com_");
            phone.Screen.Tap("Reset Password");
            // The server's 404 for an unknown email is shown with its status.
            phone.Shows("Error: 404 Not Found");
        }

        [Fact]
        public void AfterLoginTheTokensClubAndWhitelistAreCachedAndTheClubsBrandingIsUsed()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var token = phone.Server.Tokens.Single();
            // The cache keys here are the ones the app reads on start and on token checks.
            Assert.Equal(token.Access, phone.Cache("authtoken"));
            Assert.Equal(token.Refresh, phone.Cache("refreshtoken"));
            Assert.Equal("ann@example.com", phone.Cache("username"));
            Assert.Equal("1", phone.Cache("clubId"));
            // This club's whitelist holds a single API URL.
            Assert.Equal(phone.Server.ApiUrl + "/payments", phone.Cache("LinkWhitelist"));
            // The access token is also sent as the CRAuth cookie.
            Assert.Equal(token.Access, Helper.CRAuth.Value);

            MainThread.Invoke(() => App.Retry());
            phone.Shows("(image riverside.png)");
            var retry = (Button)phone.Screen.Find("Retry");
            // The Retry button takes the club's colour, with white text.
            Assert.Equal(Color.FromHex("#0B6E4F"), retry.BackgroundColor);
            Assert.Equal(Color.White, retry.TextColor);
        }

        [Fact]
        public void MemberAreaLinksLoadUnderBaseUrlOrWhitelistOthersOpenTheBrowserAndBackGoesBack()
        {
            using (var phone = new Phone().Start().LoginToMemberArea())
            {
                // The member area is loaded with a query that marks the app as the source.
                Assert.EndsWith("/MemberArea?TALDEBEX-SOURCE=mobileapp", phone.Screen.Web.Url);

                phone.Screen.Web.FollowLink("https://www.example.org/");
                Assert.True(MainThread.WaitFor(() => Browser.Opened.Contains("https://www.example.org/")));
                // A whitelisted API link loads inside the web view.
                phone.Screen.Web.FollowLink(phone.Server.ApiUrl + "/payments");
                phone.Shows("Amount due: 12.50");
                phone.Screen.Web.FollowLink(phone.Server.BaseUrl + "/c/riverside/terms");
                phone.Shows("The terms of Riverside Rowing Club.");
                phone.Screen.Back();
                phone.Shows("Amount due: 12.50");
                // Only the outside link went to the browser; BaseUrl and whitelist links did not.
                Assert.Single(Browser.Opened);
            }
            // Hillview whitelists no links, so an outside link opens the browser there too.
            using var hillview = new Phone(branded: "hillview").Start().LoginToMemberArea();
            // An empty string, not null, is cached when a club whitelists nothing.
            Assert.Equal("", hillview.Cache("LinkWhitelist"));
            hillview.Screen.Web.FollowLink("https://www.example.org/");
            Assert.True(MainThread.WaitFor(() => Browser.Opened.Contains("https://www.example.org/")));
        }

        [Fact]
        public void AnExpiredTokenIsRefreshedAndTheNewOneCachedAndSent()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            var old = phone.Server.Tokens.Single();
            // The default leaves the cached expiry a minute in the past.
            phone.ExpireToken();
            MainThread.Invoke(() => App.MemberArea());
            // Waits for the refresh token to change in the cache, which proves that the refresh
            // completed.
            Assert.True(MainThread.WaitFor(() => phone.Cache("refreshtoken") != old.Refresh));
            phone.Shows("Welcome Ms Ann Oar");
            var token = phone.Server.Tokens.Single();
            Assert.Equal(token.Access, phone.Cache("authtoken"));
            Assert.Equal(token.Refresh, phone.Cache("refreshtoken"));
            Assert.Equal(token.Access, Helper.CRAuth.Value);
        }

        [Fact]
        public void ARefusedRefreshShowsThePleaseWaitPageAndOneWithoutATokenReturnsToLogin()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            phone.ExpireToken();
            // The server's refresh token no longer matches the app's, so the refresh is refused.
            phone.Server.Tokens[0] = phone.Server.Tokens[0] with { Refresh = "forgotten" };
            MainThread.Invoke(() => App.MemberArea());
            phone.ShowsPage<PleaseWaitPage>();
            // A refused refresh keeps the cached token and shows the please-wait page instead of
            // logging out.
            Assert.NotNull(phone.Cache("authtoken"));

            BaseContentPage.ClearLoginCache();
            phone.Start().LoginToMemberArea();
            phone.ExpireToken();
            // With the member gone, the refresh fails in a way that clears the cache and returns
            // to login.
            phone.Server.Data.Members.RemoveAt(0);
            MainThread.Invoke(() => App.MemberArea());
            phone.ShowsPage<LoginPage>();
            Assert.Null(phone.Cache("authtoken"));
        }

        [Fact]
        public void OfflineShowsThePleaseWaitPageUntilRetryIsOnlineAndItsLogoutGoesToLogin()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // Pausing and resuming runs the app's resume check against the new connectivity.
            phone.Activity.Pause();
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Activity.Resume();
            phone.ShowsPage<PleaseWaitPage>();
            phone.Shows("<Retry>");
            phone.Screen.Tap("Retry");
            Task.Delay(300).Wait();
            // A Retry while still offline stays on the please-wait page.
            phone.ShowsPage<PleaseWaitPage>();

            Connectivity.NetworkAccess = NetworkAccess.Internet;
            phone.Screen.Tap("Retry");
            phone.Shows("Welcome");
            // Retry is called again only to reach the page that offers Logout.
            MainThread.Invoke(() => App.Retry());
            phone.Shows("<Logout>");
            phone.Screen.Tap("Logout");
            phone.ShowsPage<LoginPage>();
            // Logout revokes the token on the server and clears it from the cache.
            Assert.Empty(phone.Server.Tokens);
            Assert.Null(phone.Cache("authtoken"));
        }

        [Fact]
        public void StartingOfflineShowsThePleaseWaitPage()
        {
            using var phone = new Phone();
            // Connectivity is set before Start, so the first page shown already sees it offline.
            Connectivity.NetworkAccess = NetworkAccess.None;
            phone.Start().ShowsPage<PleaseWaitPage>();
        }

        [Fact]
        public void LogoutWithTheServerUnreachableKeepsTheCacheAndShowsTheError()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // Stopping the server makes the logout's request fail.
            phone.Server.DisposeAsync().AsTask().Wait();
            MainThread.Invoke(() => App.MainPage.Navigation.PushAsync(new LogoutPage()));
            phone.Shows("Error: Connection refused");
            // A failed logout keeps the cached token.
            Assert.NotNull(phone.Cache("authtoken"));
        }

        [Fact]
        public void DebugLogLinesGoToTheServerWithTheClubIdAndEmptyOnesAreNotSent()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // An empty line must not reach the server.
            BaseContentPage.WriteDebugLogLine("").Wait();
            BaseContentPage.WriteDebugLogLine("scanner opened").Wait();
            var line = Assert.Single(phone.Server.DebugLog);
            // Lines are sent with the cached club id and code "App", and the text is wrapped in
            // brackets.
            Assert.Equal(("1", "App", "[scanner opened]"), (line.ClubId, line.Code, line.Message));
        }

        [Fact]
        public async Task ApiHelperGetPrefixesApiAndTurnsEmptyNonJsonAndErrorStatusBodiesIntoErrors()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            // The path is appended to ApiUrl, and the JSON body is returned parsed.
            var settings = await ApiHelper.Get("/club/settings?clubId=1", phone.Cache("authtoken"));
            Assert.Equal("riverside.png", (string)settings["data"]["ClubLogo"]);

            // An error status with a JSON body throws an Exception carrying the server's message.
            var unauthorized = await Assert.ThrowsAsync<Exception>(() => ApiHelper.Get("/member/clubs", "not-a-token"));
            Assert.Equal("Not authorized", unauthorized.Message);
            // The "/../" leaves the API path and reaches an HTML page; a body that is not JSON is
            // thrown as the body text.
            var html = await Assert.ThrowsAsync<Exception>(() => ApiHelper.Get("/../c/riverside/terms"));
            Assert.StartsWith("<html>", html.Message);
            // A 404 throws HttpRequestException instead of a plain Exception.
            var notFound = await Assert.ThrowsAsync<HttpRequestException>(() => ApiHelper.Get("/club/settings?clubId=99", phone.Cache("authtoken")));
            Assert.Contains("404", notFound.Message);
        }
    }
}
