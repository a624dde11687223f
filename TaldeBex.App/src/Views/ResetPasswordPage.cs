/*
 * Shows an email entry, prefilled with the username passed in, and a Reset Password button. The
 * button posts the trimmed, lower-cased email as the "username" form field to
 * /Account/ResetPassword. On a success status it pushes PasswordPage for that email. An empty box,
 * a failing status or an exception instead puts a message in failLabel, and the next click clears
 * it again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;

using TaldeBex.App.Code;
using TaldeBex.App.Services;

namespace TaldeBex.App.Views
{
    /*
     *  Shows a page asking for the email whose password is to be reset
     */
    public class ResetPasswordPage : ContentPage
    {
        Entry emailBox;
        Label failLabel;
        string username;
        /// <summary>
        /// Keeps the page built once, so coming back from PasswordPage keeps what was typed in the
        /// box.
        /// </summary>
        bool drawn = false;

        public ResetPasswordPage(string username)
        {
            Title = "Reset Password";
            this.username = username;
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

                // A null username simply leaves the box empty, showing the placeholder.
                emailBox = new Entry
                {
                    Placeholder = "Email",
                    Text = username,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 28,
                    Margin = new Thickness(20),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center,
                    Keyboard = Keyboard.Email
                };
                layout.Children.Add(emailBox);

                Button resetButton = new Button
                {
                    Text = "Reset Password",
                    CornerRadius = 5,
                    FontSize = 28,
                    Margin = new Thickness(20),
                    Padding = new Thickness(20),
                    BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 200,
                    HorizontalOptions = LayoutOptions.Center
                };
                // Wires resetButton_Clicked to the button before it is added to the layout.
                layout.Children.Add(ActionButton(resetButton, resetButton_Clicked));

                failLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    IsVisible = false,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(failLabel);

                this.Content = new ScrollView
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Content = layout
                };
                drawn = true;
            }
        }

        // Ask the server to reset the password, then go on to the password page
        private async void resetButton_Clicked(object sender, EventArgs e)
        {
            string error = null;
            // Only a null or empty box counts as missing. A box of spaces passes this check, is
            // trimmed to an empty string and is still posted.
            if (string.IsNullOrEmpty(emailBox.Text))
            {
                error = "Please enter your email address.";
            }
            else
            {
                var email = emailBox.Text.Trim().ToLower();
                try
                {
                    HttpResponseMessage response = await ApiHelper.Post("/Account/ResetPassword", new FormUrlEncodedContent(new Dictionary<string, string> {
                        { "username", email }}));
                    if (response.IsSuccessStatusCode)
                    {
                        // The server has cleared the password and emailed a one-time password
                        await Navigation.PushAsync(new PasswordPage(email));
                    }
                    else
                    {
                        // For example, a 404 reply with reason "Not Found" shows "Error: 404 Not
                        // Found".
                        error = $"Error: {(int)response.StatusCode} {response.ReasonPhrase}";
                    }
                }
                catch (Exception ex)
                {
                    error = "Error: " + ex.Message;
                }
            }

            // A null error hides the label, removing a message left from an earlier failed
            // attempt.
            failLabel.Text = error;
            failLabel.IsVisible = error != null;
        }

        // Add click event to a control
        protected View ActionButton(Button button, EventHandler buttonClicked)
        {
            // A null handler returns the button unchanged, so it does nothing when tapped.
            if (buttonClicked != null)
                button.Clicked += buttonClicked;
            return button;
        }
    }
}
