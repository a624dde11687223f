/*
 * Shows a fixed page telling the user their device cannot be used, with the club logo, a bold
 * message and a Back button that leads to a new login page. The layout is built on the first
 * appearance rather than in the constructor, because the logo and button colours come from awaited
 * club settings calls.
 */
using System;
using Xamarin.Forms;

using TaldeBex.App.Code;
using TaldeBex.App.Services;

namespace TaldeBex.App.Views
{
    /*
     * Show a page to say the device is unsupported
     */
    public class NotSupportedPage : ContentPage
    {
        /// <summary>
        /// Set once the layout is in place, so later appearances, such as returning after a pushed
        /// page is popped, keep the existing content instead of building it again.
        /// </summary>
        bool drawn = false;
        // Constructor - Set up the view
        public NotSupportedPage()
        {
            Title = "Log in";
        }
        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(20, 20, 20, 20)
                };

                layout.Children.Add(BaseContentPage.PaddedLayout(new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));

                Label header = new Label
                {
                    Text = "Sorry, your device is not supported.",
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(header);

                Button backButton = new Button
                {
                    Text = "Back",
                    CornerRadius = 5,
                    FontSize = 14,
                    Margin = new Thickness(20),
                    Padding = new Thickness(5),
                    BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 140,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(ActionButton(backButton, backButton_Clicked));

                this.Content = layout;
                drawn = true;
            }
        }

        // If button is clicked; go back to login page
        private async void backButton_Clicked(object sender, EventArgs e)
        {
            // Pushes a new LoginPage on top of this one rather than popping back, so this page
            // stays beneath it on the navigation stack.
            await Navigation.PushAsync(new LoginPage());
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
