/*
 * Shows the sign-in screen, unless an auth token is already cached, in which case appearing sends
 * the app straight to its member area. Otherwise it builds the page once: the club logo, an email
 * entry filled from the cached username, Login and Reset Password buttons, a Join Now button for
 * branded apps, and a failure message passed in by the caller. Each button pushes a further page
 * and passes the typed email to it, but Login does this only when the entry is not empty. For
 * branded apps, the constructor seeds the club settings and sets the app cookie before OnAppearing
 * looks up the logo and colours.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using TaldeBex.App.Services;
using TaldeBex.App.DataObjects;
using TaldeBex.App.Code;
using Xamarin.Essentials;

namespace TaldeBex.App.Views
{
    public class LoginPage : ContentPage
    {
        Entry usernameBox;
        Label failLabel;
        /// <summary>
        /// The message shown under the buttons, where null keeps the label hidden, and it is read
        /// only when the layout is first built.
        /// </summary>
        string failureText;
        /// <summary>
        /// Set once the layout is built, so that when the page appears again (for example on coming
        /// back from PasswordPage) the existing controls and the typed email are kept rather than
        /// rebuilt.
        /// </summary>
        bool drawn;

        /// <summary>
        /// Chains to the other constructor with no failure message, so the failure label starts
        /// hidden.
        /// </summary>
        public LoginPage()
            : this(null)
        { }

        public LoginPage(string failureText)
        {
            Title = "Log in";
            this.failureText = failureText;

            // if we are a branded app, pre-seed the controls to the correct branding
            if (BaseContentPage.BrandedApp != null)
            {
                // Done in the constructor so that the settings update comes before the logo and
                // colour lookups in OnAppearing.
                ClubSettingsService.UpdateCache(new ClubSettings()
                {
                    ClubLogo = "logo.png",
                    ClubBackColour = BaseContentPage.BrandedBackColour,
                    ClubTextColour = BaseContentPage.BrandedTextColour
                });
                Helper.SetAppCookie(BaseContentPage.BrandedApp);
            }
        }

        /// <summary>
        /// This is async void because it overrides a void method, and since Content is assigned
        /// only at the end, the page has no content until the cache and settings lookups have
        /// finished.
        /// </summary>
        protected async override void OnAppearing()
        {
            // Check if we are currently logged in
            if (!string.IsNullOrEmpty(await BaseContentPage.GetFromCache("authtoken")))
            {
                // If we have an auth token then we shouldn't be here
                ((MainApp)Application.Current).MemberArea();
            }
            else if(!drawn)
            {
                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(20, 60, 20, 20)
                };
                string logo = await ClubSettingsService.Settings.GetLogo();
                layout.Children.Add(BaseContentPage.PaddedLayout(new Image { Source = logo }, 20));

                // A null cached username becomes an empty string, so the entry never starts out
                // holding null.
                var username = await BaseContentPage.GetFromCache("username");
                usernameBox = new Entry
                {
                    Placeholder = "Email",
                    Text = username == null ? "" : username,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 28,
                    Margin = new Thickness(20),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center,
                    Keyboard = Keyboard.Email
                };
                layout.Children.Add(usernameBox);

                var loginButton = new Button
                {
                    Text = "Login",
                    CornerRadius = 5,
                    FontSize = 28,
                    Margin = new Thickness(20, 20, 20, 5),
                    Padding = new Thickness(20),
                    BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 200,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(ActionButton(loginButton, loginButton_Clicked));

                var resetButton = new Button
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

                // are we a branded app? Then offer registration as well
                if (BaseContentPage.BrandedApp != null)
                {
                    var orLabel = new Label
                    {
                        Text = "or",
                        FontSize = 24,
                        HorizontalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.Center
                    };
                    layout.Children.Add(orLabel);

                    var registerButton = new Button
                    {
                        Text = "Join Now",
                        CornerRadius = 5,
                        FontSize = 28,
                        Margin = new Thickness(20, 5, 20, 20),
                        Padding = new Thickness(20),
                        BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                        TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                        WidthRequest = 200,
                        HorizontalOptions = LayoutOptions.Center
                    };
                    layout.Children.Add(ActionButton(registerButton, registerButton_Clicked));
                }

                // Visible only when the caller passed a message: new LoginPage("...") shows it,
                // while new LoginPage() hides it.
                failLabel = new Label
                {
                    Text = failureText,
                    FontAttributes = FontAttributes.Bold,
                    IsVisible = failureText != null,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(failLabel);

                ScrollView scrollView = new ScrollView
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Content = layout
                };

                Content = scrollView;
                drawn = true;
            }
        }

        async void loginButton_Clicked(object sender, EventArgs e)
        {
            // An empty or null email makes the Login button do nothing, and no message is shown.
            if (!string.IsNullOrEmpty(usernameBox.Text))
            {
                await Navigation.PushAsync(new PasswordPage(usernameBox.Text));
            }
        }

        async void resetButton_Clicked(object sender, EventArgs e)
        {
            // Unlike Login, the reset and register buttons push their pages even when the entry is
            // empty, passing its text as it stands.
            await Navigation.PushAsync(new ResetPasswordPage(usernameBox.Text));
        }

        async void registerButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RegisterPage(usernameBox.Text));
        }

        /// <summary>
        /// Attaches the handler only when one is given, then returns the same button typed as View
        /// so it can be added to the layout directly.
        /// </summary>
        protected View ActionButton(Button button, EventHandler buttonClicked)
        {
            if (buttonClicked != null)
                button.Clicked += buttonClicked;
            return button;
        }
    }
}
