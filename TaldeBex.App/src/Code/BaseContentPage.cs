/*
 * Holds app-wide static state and the sign-in token lifecycle for pages. CheckAuthenticationToken
 * reads cached credentials from SecureStorage and compares the device installation id. It then
 * either keeps a token that outlives the next check, or posts the refresh token to the API and
 * caches the new access token, expiry, refresh token and link whitelist. EnsureValidToken calls it
 * when the cached token is missing or expired, then sets the auth cookie and the shared HttpClient
 * bearer header. CacheWhitelist stores the whitelist as a comma-joined string, InitialiseWhitelist
 * splits it back into LinkWhitelist, and InWhitelist reads that list.
 */
using TaldeBex.App.Controls;
using TaldeBex.App.Models;
using TaldeBex.App.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TaldeBex.App.Code
{
    /// <summary>
    /// The static members are shared process-wide, so state such as LinkWhitelist, RedirectPath and
    /// the check throttle is the same for all instances and for callers that never create a page.
    /// </summary>
    public class BaseContentPage : ContentPage
    {
        public static string ApiUrl = "https://api.sportsclub.example";
        public static string BaseUrl = "https://mapp.sportsclub.example";
        /// <summary>
        /// Sent as the brandedAppUrl field of the refresh request.
        /// </summary>
        public static string BrandedApp = null;
        public static string BrandedBackColour = null;
        public static string BrandedTextColour = null;

        /// <summary>
        /// Last installation read during CheckAuthenticationToken; it is serialised to JSON as the
        /// device field of the refresh request, or sent as null.
        /// </summary>
        public static DeviceInstallation DeviceInstallation = null;
        /// <summary>
        /// URL substrings that may load inside the web view besides the base site;
        /// InitialiseWhitelist replaces the whole list rather than changing it.
        /// </summary>
        public static List<string> LinkWhitelist = new List<string>();

        /// <summary>
        /// Throttle for CheckAuthenticationToken: MinValue or a past time lets the next call run
        /// the check, while a future time makes calls return null without doing any work.
        /// </summary>
        private static DateTime nextAuthenticationCheckDue = DateTime.MinValue;
        private static double authenticationCheckInterval = 10;   // in minutes
        /// <summary>
        /// One-shot path, read and cleared by the next WebViewPage constructor.
        /// </summary>
        public static string RedirectPath = null;

        protected BaseContentPage() : base()
        {

        }

        /// <summary>
        /// Wraps the view in a StackLayout with the same padding on all four sides, e.g. 20 units
        /// each by default.
        /// </summary>
        public static View PaddedLayout(View view, int padding=20)
        {
            StackLayout layout = new StackLayout();
            layout.Padding = padding;
            layout.Children.Add(view);
            return layout;
        }

        protected View ActionButton(Button button, EventHandler buttonClicked)
        {
            if (buttonClicked != null)
            {
                button.Clicked += buttonClicked;
            }
            return button;
        }

        /// <summary>
        /// A Label has no Clicked event, so a single-tap recognizer invokes the handler with this
        /// page as the sender.
        /// </summary>
        protected View ActionButton(Label labelButton, EventHandler buttonClicked)
        {
            if (buttonClicked != null)
            {
                labelButton.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => buttonClicked(this, new EventArgs())),
                    NumberOfTapsRequired = 1
                });
            }
            return labelButton;
        }

        [Obsolete]
        protected View ActionButton(ImageCommand image , Action<View, object> actionButton)
        {
            image.GestureRecognizers.Add(new TapGestureRecognizer(actionButton));
            return image;
        }

        /// <summary>
        /// Returns the new expiry string only when a refresh succeeded. Null means the check was
        /// throttled, the cached token is still good, or no refresh was possible, so callers must
        /// re-read the cache rather than treat null as failure.
        /// </summary>
        public static async Task<string> CheckAuthenticationToken()
        {
            // Max frequency of check
            if (nextAuthenticationCheckDue < DateTime.UtcNow)
            {
                // The due time moves forward before the first await, so calls that overlap within
                // the interval skip the check; the failure paths below reset it to now so the next
                // call retries.
                nextAuthenticationCheckDue = DateTime.UtcNow.AddMinutes(authenticationCheckInterval);
                string username = await GetFromCache("username");
                string authToken = await GetFromCache("authtoken");
                string authExpiry = await GetFromCache("authexpiry");

                if (username != null)
                {
                    // Check device installation. If a new device id has been issued this will force a login
                    bool deviceInstallationChanged = false;
                    try
                    {
                        IDeviceInstallationService installationService = ServiceContainer.Resolve<IDeviceInstallationService>();
                        DeviceInstallation deviceInstallation = installationService?.GetDeviceInstallation();
                        // A null installation or a matching cached id leaves the flag false; when
                        // no id has been cached yet, a non-null installation id also counts as a
                        // change and forces a refresh.
                        if (deviceInstallation != null && deviceInstallation.InstallationId != await GetFromCache("DeviceInstallationId"))
                        {
                            // Device installation is different from last cached store. This indicates the Device Id has changed (probably because the app was uninstalled
                            // since the last login) So force a re-login when device id changes.
                            deviceInstallationChanged = true;
                            await SetInCache("DeviceInstallationId", deviceInstallation.InstallationId);
                        }
                        DeviceInstallation = deviceInstallation;
                    }
                    catch (Exception)
                    {
                        // Ignore device installation failures
                    }

                    // Check auth token validity
                    if (!deviceInstallationChanged && authToken != null && authExpiry != null)
                    {
                        DateTime.TryParse(authExpiry, out var authExpiryDate);
                        // The token is kept only if it outlives the next scheduled check. E.g.
                        // when checked at 12:00 with a 10-minute interval, an expiry of 12:05 is
                        // refreshed now, while 12:30 is kept. An unparseable expiry gives MinValue
                        // and forces a refresh.
                        if (authExpiryDate > nextAuthenticationCheckDue)
                        {
                            await InitialiseWhitelist();

                            // Null here means no refresh happened and the cached token stays in
                            // force.
                            return null;
                        }
                    }

                    // Refresh auth token
                    string refreshToken = await GetFromCache("refreshtoken");
                    if (refreshToken != null)
                    {
                        try
                        {
                            Dictionary<string, string> formContent = new Dictionary<string, string>();
                            formContent.Add("username", username);
                            formContent.Add("device", DeviceInstallation != null ? JsonConvert.SerializeObject(DeviceInstallation) : null);
                            formContent.Add("brandedAppUrl", BrandedApp);

                            HttpResponseMessage response = await ApiHelper.Post("/api/token/refreshloginsecure", new FormUrlEncodedContent(formContent), refreshToken);
                            if (response.IsSuccessStatusCode)
                            {
                                string json = await response.Content.ReadAsStringAsync();
                                if (json != null)
                                {
                                    JObject results = JObject.Parse(json);

                                    results.TryGetValue("access_token", out JToken newauthToken);
                                    authToken = newauthToken != null ? newauthToken.ToString() : null;
                                    results.TryGetValue("valid_to", out JToken newauthExpiry);
                                    authExpiry = newauthExpiry != null ? newauthExpiry.ToString() : null;
                                    results.TryGetValue("refresh_token", out JToken refresh);
                                    // Both the access token and the expiry are required; a
                                    // response missing either one falls through to
                                    // ClearLoginCache.
                                    if (authToken != null && authExpiry != null)
                                    {
                                        results.TryGetValue("link_whitelist", out JToken linkWhitelist);
                                        // The whitelist is cached and reloaded before the tokens
                                        // are stored, so LinkWhitelist already matches the new
                                        // login when the method returns.
                                        await CacheWhitelist(linkWhitelist);
                                        await InitialiseWhitelist();

                                        await SetInCache("authtoken", authToken);
                                        await SetInCache("authexpiry", authExpiry);
                                        // A response without refresh_token removes the cached one,
                                        // because SetInCache treats null as removal.
                                        await SetInCache("refreshtoken", refresh?.ToString());
                                        Helper.SetAuthCookie(authToken);
                                        MainApp.HttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
                                        return authExpiry;
                                    }
                                }
                                // Reached on a success status whose body lacked the token fields;
                                // clearing also resets the throttle, so the next call checks
                                // again.
                                ClearLoginCache();
                            }
                            else
                            {
                                // A failed status or an exception keeps the cached credentials and
                                // only resets the throttle, so a transient network error does not
                                // drop the login.
                                nextAuthenticationCheckDue = DateTime.UtcNow;
                            }
                        }
                        catch (Exception)
                        {
                            nextAuthenticationCheckDue = DateTime.UtcNow;
                        }
                    }
                }
                else
                {
                    // With no cached username there is no login, so any leftover token or expiry
                    // is discarded.
                    nextAuthenticationCheckDue = DateTime.UtcNow;
                    if (authExpiry != null || authToken != null)
                    {
                        ClearLoginCache();
                    }
                }
            }
            return null;
        }

        public static async Task CacheWhitelist(JToken linkWhitelist)
        {
            // A null token caches an empty string, which InitialiseWhitelist reads back as an
            // empty list; otherwise entries are joined with commas, e.g. ["a.com","b.org"] is
            // stored as a.com,b.org.
            List<JToken> whitelist = linkWhitelist != null ? linkWhitelist.ToList() : new List<JToken>();
            StringBuilder whitelistBuilder = new StringBuilder();
            int count = 0;
            foreach (JToken specialLink in whitelist)
            {
                if (count > 0)
                {
                    whitelistBuilder.Append(",");
                }
                whitelistBuilder.Append(specialLink.ToString());
                count++;
            }
            await SetInCache("LinkWhitelist", whitelistBuilder.ToString());
        }

        public static async Task InitialiseWhitelist()
        {
            List<string> linkWhitelist = new List<string>();
            string strWhitelist = await GetFromCache("LinkWhitelist");
            // A missing or empty string yields an empty list, so InWhitelist then matches nothing.
            if (!string.IsNullOrEmpty(strWhitelist))
            {
                linkWhitelist = strWhitelist.Split(",").ToList();
            }
            LinkWhitelist = linkWhitelist;
        }

        public static bool InWhitelist(string url)
        {
            foreach (string specialLink in LinkWhitelist)
            {
                // Matching is a plain substring test anywhere in the url, and the first hit
                // returns true.
                if (url.Contains(specialLink))
                {
                    return true;
                }
            }
            return false;
        }

        public static void ClearLoginCache()
        {
            // Resetting to MinValue makes the next CheckAuthenticationToken run at once; the
            // username and device installation id stay cached.
            nextAuthenticationCheckDue = DateTime.MinValue;
            RemoveFromCache(new string[] { "authtoken", "authexpiry", "refreshtoken" } );
        }

        /// <summary>
        /// Any SecureStorage exception is swallowed and returned as null, the same as a missing
        /// key, so callers cannot tell the two apart.
        /// </summary>
        public static async Task<string> GetFromCache(string key)
        {
            string result = null;
            try
            {
                result = await SecureStorage.GetAsync(key);
            }
            catch (Exception)
            {
                // This fails on some devices, ignore it
            }
            return result;
        }

        public static async Task SetInCache(string key, string value)
        {
            try
            {
                // Null deletes the key instead of storing a value.
                if (value == null)
                {
                    RemoveFromCache(key);
                    return;
                }
                await SecureStorage.SetAsync(key, value);
            }
            catch (Exception)
            {
                // This fails on some devices, simply don't cache for now
            }
        }

        /// <summary>
        /// Unlike the reads and writes, removal is not wrapped in a try block, so a storage
        /// exception here reaches the caller.
        /// </summary>
        public static void RemoveFromCache(string key)
        {
            SecureStorage.Remove(key);
        }

        public static void RemoveFromCache(string[] keys)
        {
            foreach (string key in keys)
            {
                RemoveFromCache(key);
            }
        }

        /// <summary>
        /// Returns the expiry of the token now in force, or MinValue when there is none; a result
        /// in the past means no valid token. The cookie and bearer header are set only when the
        /// expiry is in the future.
        /// </summary>
        public static async Task<DateTime> EnsureValidToken(bool retrying = false)
        {
            string authToken = await GetFromCache("authtoken");
            string authExpiry = await GetFromCache("authexpiry");
            DateTime authExpiryDate = DateTime.MinValue;
            DateTime.TryParse(authExpiry, out authExpiryDate);

            if (String.IsNullOrEmpty(authToken) || authExpiryDate < DateTime.UtcNow)
            {
                // A non-null result means new values were just cached, so they are re-read;
                // otherwise the earlier values are used.
                if (await BaseContentPage.CheckAuthenticationToken() != null)
                {
                    authToken = await GetFromCache("authtoken");
                    authExpiry = await GetFromCache("authexpiry");
                }                
                DateTime.TryParse(authExpiry, out authExpiryDate);

                // Retries at most once, because the recursive call passes true; the retry performs
                // a fresh check only if the throttle was reset by a failure or by ClearLoginCache.
                if (authExpiryDate < DateTime.UtcNow && !retrying)
                {
                    return await EnsureValidToken(true);       // Retry on failure - eg. when app resuming and network has not yet restored
                }
            }

            if (authExpiryDate > DateTime.UtcNow)
            {
                Helper.SetAuthCookie(authToken);
                MainApp.HttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
            }

            return authExpiryDate;
        }

        public static async Task WriteDebugLogLine(string logLine)
        {
            // Null or empty lines send nothing, and any failure, including fetching the club id,
            // is swallowed.
            if (!String.IsNullOrEmpty(logLine))
            {
                try
                {
                    // The message is wrapped in square brackets, e.g. started is sent as
                    // [started].
                    Dictionary<string, string> formContent = new Dictionary<string, string>
                    {
                        { "clubId", await ClubSettingsService.Settings.GetClubId() },
                        { "code", "App" },
                        { "message", $"[{logLine}]" }
                    };

                    await ApiHelper.Post("/api/club/debuglog", new FormUrlEncodedContent(formContent));
                }
                catch (Exception)
                {
                    // Ignore all failures
                }
            }
        }
    }
}
