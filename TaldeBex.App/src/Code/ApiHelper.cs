/*
 * Sends requests to the backend through the shared MainApp.HttpClient and parses the JSON replies
 * with Newtonsoft. Get adds "/api" to the path and parses the body as a JObject, and the generic
 * Get maps that object to a type. Login posts the credentials and device details and stores the
 * returned tokens and club id through BaseContentPage. It may then refresh the club settings
 * through Get before it switches the app to its member area. Register posts sign-up fields and
 * returns any message text. A bearer token passed to Get or Post is set on the client's default
 * headers, so later requests that pass none still carry it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TaldeBex.App.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace TaldeBex.App.Code
{
    public static class ApiHelper
    {
        /// <summary>
        /// Maps the parsed object to T with ToObject, so every exception from the untyped Get
        /// reaches the caller unchanged.
        /// </summary>
        public static async Task<T> Get<T>(string url, string token = null)
        {
            return (await Get(url, token)).ToObject<T>();
        }

        public static async Task<JObject> Get(string url, string token = null)
        {
            if (token != null)
            {
                // The header is set on the shared client, not on this request, so it stays for
                // every later call.
                MainApp.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // "/api" is added here, so callers pass paths such as "/club/settings?clubId=7". Post
            // adds nothing, so its callers include "/api" themselves.
            var response = await MainApp.HttpClient.GetAsync("/api" + url);
            var requestString = await response.Content.ReadAsStringAsync();
            // An empty body is reported as "Not authorized" before the status is checked, even
            // when the reply is an empty 500.
            if (string.IsNullOrEmpty(requestString)) throw new Exception("Not authorized");
            // Any other error status fails too, whatever its body holds.
            response.EnsureSuccessStatusCode();

            try
            {
                // Parse accepts only a JSON object, so a top-level array fails here too.
                return JObject.Parse(requestString);
            }
            catch (Exception ex)
            {
                // A body that looks like JSON but fails to parse is wrapped with a "Response:"
                // prefix, and the parse error is kept as the inner exception. A plain-text body
                // becomes the message itself.
                if (requestString.Contains("{"))
                {
                    throw new Exception("Response: " + requestString, ex);
                }

                throw new Exception(requestString);
            }
        }

        public static async Task<HttpResponseMessage> Post(string url, HttpContent content, string token = null)
        {
            if (token != null)
            {
                MainApp.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // The status is not checked here, so the caller must inspect the response.
            return await MainApp.HttpClient.PostAsync(url, content);
        }

        /// <summary>
        /// Returns null on success, or a user-facing error text. A null password skips all work and
        /// also returns null.
        /// </summary>
        public static async Task<string> Login(string username, string password)
        {
            string errorText = null;
            if (password != null)
            {
                string authToken = null;
                string clubId = null;

                try
                {
                    await BaseContentPage.SetInCache("username", username);
                    var deviceService = ServiceContainer.Resolve<IDeviceInstallationService>();
                    BaseContentPage.DeviceInstallation = deviceService?.GetDeviceInstallation();

                    // The device entry holds the installation serialised as JSON. It is null when
                    // no device service resolves or the service returns none.
                    var postData = new Dictionary<string, string>
                    {
                        {"username", username},
                        {"password", password},
                        {"device", BaseContentPage.DeviceInstallation != null ? JsonConvert.SerializeObject(BaseContentPage.DeviceInstallation) : null},
                        {"brandedAppUrl", BaseContentPage.BrandedApp}
                    };

                    const string failMsg = "Sorry that username and password cannot be found, please try again.";
                    var response = await Post("/api/token/remotelogin", new FormUrlEncodedContent(postData));
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content != null)
                        {
                            var obj = JObject.Parse(content);
                            obj.TryGetValue("access_token", out var token);
                            obj.TryGetValue("valid_to", out var expiry);
                            obj.TryGetValue("refresh_token", out var refresh);
                            obj.TryGetValue("clubId", out var club);

                            // A success reply without access_token counts as bad credentials: the
                            // login cache is cleared and the fixed failure message is returned.
                            if (token == null)
                            {
                                BaseContentPage.ClearLoginCache();
                                errorText = failMsg;
                            }
                            else
                            {
                                obj.TryGetValue("link_whitelist", out var whitelist);
                                await BaseContentPage.CacheWhitelist(whitelist);
                                await BaseContentPage.InitialiseWhitelist();
                                // The token is non-null here, so authToken is set, and this alone
                                // leads to the club settings update and the navigation below.
                                authToken = token?.ToString();
                                clubId = club?.ToString();
                                await BaseContentPage.SetInCache("authtoken", authToken);
                                await BaseContentPage.SetInCache("authexpiry", expiry?.ToString());
                                await BaseContentPage.SetInCache("refreshtoken", refresh?.ToString());
                                await BaseContentPage.SetInCache("clubId", clubId);
                                Helper.SetAuthCookie(authToken);
                            }
                        }
                        else
                        {
                            BaseContentPage.ClearLoginCache();
                            errorText = $"Error: {(int) response.StatusCode} {response.ReasonPhrase}";
                        }
                    }
                    else
                    {
                        BaseContentPage.ClearLoginCache();
                        errorText = $"Error: {(int) response.StatusCode} {response.ReasonPhrase}";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from caching, the request or parsing, including a success body
                    // that is not JSON, clears the login cache and returns the exception message.
                    BaseContentPage.ClearLoginCache();
                    errorText = "Error: " + ex.Message;
                }

                if (authToken != null)
                {
                    // Update club settings cache
                    if (clubId != null && BaseContentPage.BrandedApp == null)
                    {
                        // Runs only when the reply held a clubId and BrandedApp is null. This call
                        // is outside the try, so if it fails the exception leaves Login and
                        // MemberArea is never reached.
                        await UpdateClubSettingsCache(clubId, authToken);
                    }

                    ((MainApp) Application.Current).MemberArea();
                }
            }

            return errorText;
        }

        public static async Task UpdateClubSettingsCache(string clubId, string authToken)
        {
            // Get adds "/api", so this requests "/api/club/settings?clubId=..." with the token set
            // as the bearer header.
            var club = await Get("/club/settings?clubId=" + clubId, authToken);
            club.TryGetValue("data", out var value);
            if (value != null)
            {
                // The "data" token is turned back into text and then deserialised into
                // ClubSettings.
                var clubSettings = JsonConvert.DeserializeObject<DataObjects.ClubSettings>(value.ToString());
                // The cache is updated only when the returned settings belong to the
                // club just logged in to or selected.
                if (clubSettings?.ClubId == clubId)
                {
                    ClubSettingsService.UpdateCache(clubSettings);
                }
            }
        }

        public static async Task<string> Register(string firstName, string lastName, string email, string phone, string clubUrlName)
        {
            string error = null;
            try
            {
                var postData = new Dictionary<string, string>
                {
                    {"firstName", firstName},
                    {"lastName", lastName},
                    {"email", email},
                    {"phone", phone},
                    {"clubUrlName", clubUrlName}
                };

                var content = new FormUrlEncodedContent(postData);
                // This builds the full URL from ApiUrl and calls the client directly. Any bearer
                // header set earlier is still sent with it.
                var response = await MainApp.HttpClient.PostAsync(BaseContentPage.ApiUrl + "/api/account/remoteregister", content);
                var result = await response.Content.ReadAsStringAsync();
                // A body that is not JSON throws here, and the catch below returns it as "Error:
                // ..." text.
                var obj = JObject.Parse(result);

                obj.TryGetValue("messages", out var messages);
                // Without "messages", an error status fails like a network failure below.
                if (messages == null) response.EnsureSuccessStatusCode();
                // The raw "messages" token text is returned as the error. A success response
                // without it returns null, which callers read as success.
                error = messages != null ? messages.ToString() : null;
            }
            catch (Exception ex)
            {
                error = "Error: " + ex.Message;
            }

            return error;
        }
    }
}
