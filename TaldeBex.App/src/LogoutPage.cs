/*
 * Logs the user out each time the page appears. It posts the cached username and device
 * installation id to the remote logout endpoint, clears the login cache and sends the app back to
 * the login page. Any failure is shown as bold text on this page, and the app stays here.
 */
using TaldeBex.App.Code;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;

namespace TaldeBex.App
{
	public class LogoutPage : ContentPage
	{
        Label failLabel;
        string failureText;
        bool drawn = false;

        public LogoutPage()
        {
        }
        protected override async void OnAppearing()
        {
            // The layout is built on the first appearance only; later appearances reuse it and
            // just repeat the logout.
            if (!drawn)
            {
                var layout = new StackLayout { Padding = new Thickness(20, 20, 20, 20) };
                failLabel = new Label { Text = failureText, FontAttributes = FontAttributes.Bold, IsVisible = failureText != null, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center };
                layout.Children.Add(failLabel);

                Content = layout;
                drawn = true;
            }

            // do logout
            try
            {
                var username = await BaseContentPage.GetFromCache("username");
                var deviceInstallationId = await BaseContentPage.GetFromCache("DeviceInstallationId");

                var formContent = new Dictionary<string, string>
                {
                    { "username", username },
                    { "deviceInstallationId", deviceInstallationId }
                };

                await ApiHelper.Post("/api/token/remotelogout", new FormUrlEncodedContent(formContent));

                // The cache is cleared only after the post returns without throwing, so a failed
                // post leaves the cached username and id in place.
                BaseContentPage.ClearLoginCache();
                ((MainApp)Application.Current).Login();
            }
            catch (Exception ex)
            {
                failLabel.Text = "Error: " + ex.Message;
                failLabel.IsVisible = true;
            }
        }
	}
}
