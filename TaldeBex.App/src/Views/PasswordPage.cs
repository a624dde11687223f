/*
 * Asks for the password of a given username and hands the attempt to the API login helper. On
 * first appearance it asks the server whether the user exists and already has a password, then
 * builds the layout: the username, a one-time-password notice, the password field, Login and Reset
 * Password buttons, and a label for any lookup error. A failed login is passed to the application
 * object, and Reset Password pushes a reset page for the same username. The lookup must finish
 * before the layout is built, since both the notice and the error label read its results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

using TaldeBex.App.Code;
using TaldeBex.App.Services;
using Newtonsoft.Json.Linq;


namespace TaldeBex.App.Views
{
    /*
     *  Shows a page asking for the user's password
     */
    public class PasswordPage : ContentPage
    {
        Label usernameLbl, otpLbl;
        Entry passwordBox;
        Label failLabel;
        /// <summary>
        /// failureText is written only by loadApplicationUser and read once when failLabel is
        /// built; it stays null when the lookup raises no exception.
        /// </summary>
        string username, failureText;
        /// <summary>
        /// Guards OnAppearing so the server lookup and the layout happen only on the first
        /// appearance, not again when the page reappears after a pushed page returns.
        /// </summary>
        bool drawn = false;
        
        public PasswordPage(string username)
        {
            Title = "Log in";
            // Normalised before any use, so " User1 " becomes "user1" for display and for every
            // API call; a null username throws here.
            this.username = username.Trim().ToLower(); // clean the username
        }

        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                // Check if the user exists and get ID. Also checks if the user already has a password
                UserWrapper user = await loadApplicationUser(username);

                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(20, 20, 20, 20)
                };
                layout.Children.Add(BaseContentPage.PaddedLayout(new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));
                usernameLbl = new Label
                {
                    Text = username,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(usernameLbl);

                // The notice appears only when the lookup found an ID and reported no password; an
                // unknown user, a failed lookup or a user who already has a password all hide it.
                otpLbl = new Label
                {
                    Text = "An email has been sent to you with a one-time password",
                    Margin = new Thickness(20, 20, 20, 0),
                    IsVisible = user.UserId != null && !user.HasPassword,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(otpLbl);

                passwordBox = new Entry
                {
                    Placeholder = "Password",
                    IsPassword = true,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 28,
                    Margin = new Thickness(20, 20, 5, 20),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(passwordBox);
                
                Button loginButton = new Button
                {
                    Text = "Login",
                    CornerRadius = 5,
                    FontSize = 28,
                    Margin = new Thickness(20),
                    Padding = new Thickness(20),
                    BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 200,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(ActionButton(loginButton, loginButton_Clicked));

                Button resetButton = new Button
                {
                    Text = "Reset Password",
                    CornerRadius = 5,
                    FontSize = 14,
                    Margin = new Thickness(5),
                    Padding = new Thickness(5),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.RoyalBlue,
                    WidthRequest = 140,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(ActionButton(resetButton, resetButton_Clicked));
                // Built after the lookup so it can pick up failureText; with no error it is hidden
                // and empty, and nothing later in this class updates it.
                failLabel = new Label
                {
                    Text = failureText,
                    FontAttributes = FontAttributes.Bold,
                    IsVisible = failureText != null,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(failLabel);

                ScrollView scroller = new ScrollView
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Content = layout
                };

                this.Content = scroller;
                drawn = true;
            }
        }

        // Attempt to login with given password
        private async void loginButton_Clicked(object sender, EventArgs e)
        {
            // The username sent is the trimmed, lower-cased form set in the constructor.
            string error = await ApiHelper.Login(username, passwordBox.Text);
            // Null means ApiHelper.Login succeeded and opened the member area; an error goes to
            // app.Login, which shows it on a new login page.
            if (error != null)
            {
                MainApp app = (MainApp)Application.Current; // Get main Application object
                app.Login(error);
            }
        }

        // Show the reset password page
        private async void resetButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ResetPasswordPage(username));
        }

        // Add click event to a control
        protected View ActionButton(Button button, EventHandler buttonClicked)
        {
            // A null handler leaves the button unwired; the button is still returned for the
            // layout.
            if (buttonClicked != null)
                button.Clicked += buttonClicked;
            return button;
        }

        // Load the application user
        private async Task<UserWrapper> loadApplicationUser(string username)
        {
            // Defaults for a missing user or a failed call: no ID and no password, which hides the
            // one-time-password notice.
            string userId = null;
            bool hasPassword = false;
            try // Get user's ID from API
            {
                HttpResponseMessage response = await ApiHelper.Post("/Account/GetUser", new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "username", username }}), null);

                // A non-success status falls through with the defaults and sets no failureText, so
                // the page shows no error; only exceptions reach the catch.
                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    if (responseString != null)
                    {
                        // A body that is not a JSON object makes Parse throw, which lands in the
                        // catch and becomes the page's error text.
                        JObject values = JObject.Parse(responseString);
                        JToken vUserId, vHasPassword;
                        values.TryGetValue("userId", out vUserId);
                        values.TryGetValue("hasPassword", out vHasPassword);
                        // A missing or empty userId becomes null; any other token is kept as its
                        // string form, so a numeric 42 becomes "42".
                        userId = vUserId == null || vUserId.ToString() == String.Empty ? null : vUserId.ToString();
                        // True only when hasPassword is present, non-empty and converts to true; a
                        // value that cannot convert to bool throws and is handled by the catch
                        // below.
                        hasPassword = vHasPassword != null && vHasPassword.ToString() != String.Empty && (Boolean)vHasPassword;
                    }
                }
            }
            catch (Exception ex)
            {
                // Show network error
                failureText = "Error: " + ex.Message;
            }
            // A wrapper is returned even after an exception, so OnAppearing can read its fields
            // without a null check.
            return new UserWrapper(username, userId, hasPassword);
        }

        // Helper class to access user information
        internal class UserWrapper
        {
            public string Username;
            public string UserId;
            public bool HasPassword;

            public UserWrapper(string username, string userId, bool hasPassword)
            {
                Username = username;
                UserId = userId;
                HasPassword = hasPassword;
            }
        }
    }
}
