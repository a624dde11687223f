/*
 * Shows a no-connection page with the club logo, a message, a Retry button and a Logout button.
 * The layout is built once on first appearance because the logo and colours come from awaited
 * settings calls. Retry checks the device's network state through Xamarin.Essentials and, only
 * with full internet access, asks the application object to open the member area; otherwise the
 * page stays as it is. Logout pushes a logout page on top of this one.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

using TaldeBex.App.Code;
using TaldeBex.App.Services;

namespace TaldeBex.App.Views
{
    /*
     * Show a page to say there isn't an internet connection
     */
    public class PleaseWaitPage : ContentPage
    {
        /// <summary>
        /// Stops OnAppearing from building the layout again each time the page reappears, for
        /// example after the logout page is popped.
        /// </summary>
        bool drawn = false;
        // Constructor - Set up the view
        public PleaseWaitPage()
        {
            Title = "";
        }
        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(20, 60, 20, 20)
                };

                layout.Children.Add(BaseContentPage.PaddedLayout(new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));

                Label header = new Label
                {
                    Text = "A connection is currently unavailable, please try again later.",
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(header);

                Button retryButton = new Button
                {
                    Text = "Retry",
                    CornerRadius = 5,
                    FontSize = 14,
                    Margin = new Thickness(20),
                    Padding = new Thickness(5),
                    BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 140,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(ActionButton(retryButton, retryButton_Clicked));

                Label description = new Label
                {
                    Text = "Please ensure you have an active internet connection.",
                    FontSize = 14,
                    FontAttributes = FontAttributes.None,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(description);

                Button logoutButton = new Button
                {
                    Text = "Logout",
                    CornerRadius = 5,
                    FontSize = 14,
                    Margin = new Thickness(20),
                    Padding = new Thickness(5),
                    BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 140,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(ActionButton(logoutButton, LogoutButton_Clicked));

                this.Content = layout;
                drawn = true;
            }
        }

        // If retry is clicked and the internet is reachable; go to the member area
        private void retryButton_Clicked(object sender, EventArgs e)
        {
            // Only NetworkAccess.Internet counts; None, Local, ConstrainedInternet or Unknown
            // leave the click with no effect and no message, so the user can tap again later.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                MainApp app = (MainApp)Application.Current; // Get main Application object
                // Navigation is handed to the application object rather than done by pushing a
                // page from here.
                app.MemberArea();
            }
        }

        // if logout clicked
        private async void LogoutButton_Clicked(object sender, EventArgs e)
        {
            // Pushed on top of this page, so this page remains beneath it on the navigation stack.
            await Navigation.PushAsync(new LogoutPage());
        }

        // Add click event to a control
        protected View ActionButton(Button button, EventHandler buttonClicked)
        {
            // A null handler leaves the button unwired; the button is still returned so it can be
            // added to the layout.
            if (buttonClicked != null)
                button.Clicked += buttonClicked;
            return button;
        }
    }
}
