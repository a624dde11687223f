/*
 * Final step of registration: shows the applicant's details and asks for the password sent by
 * email. It then submits everything to the register-confirm endpoint and, if no error comes back,
 * logs the user in with that email and password. The layout is built once, on first appearance,
 * with logo and button colours awaited from the club settings service. Errors from validation, the
 * server reply, an exception or the login call all end up in the same bold label.
 */
using TaldeBex.App.DataObjects;
using TaldeBex.App.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TaldeBex.App
{
	public class RegisterConfirmPage : ContentPage
    {
        string firstName;
        string lastName;
        string email;
        string phone;
        string clubUrlName;
        string clubName;
        Label nameLbl;
        Label emailLbl;
        Label phoneLbl;
        Label clubNameLbl;
        Entry passwordBox;
        Label failLabel;
        Button finishBtn;
        bool drawn = false;

        /// <summary>
        /// Names, email and phone are trimmed and the email lower-cased here, so the labels, the
        /// posted form and the later login all use the same values. A null for any of these four
        /// throws. clubName is optional and only adds the "Registering with" label.
        /// </summary>
        public RegisterConfirmPage(string firstName, string lastName, string email, string phone, string clubUrlName, string clubName = null)
		{
            Title = "Confirm";
            this.firstName = firstName.Trim();
            this.lastName = lastName.Trim();
            this.email = email.Trim().ToLower();
            this.phone = phone.Trim();
            this.clubUrlName = clubUrlName;
            this.clubName = clubName;
        }

        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                var layout = new StackLayout { Padding = new Thickness(20, 20, 20, 20) };
                layout.Children.Add(Code.BaseContentPage.PaddedLayout(new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));
                nameLbl = new Label { Text = firstName + " " + lastName, FontAttributes = FontAttributes.Bold, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
                layout.Children.Add(nameLbl);
                emailLbl = new Label { Text = email, FontAttributes = FontAttributes.Bold, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
                layout.Children.Add(emailLbl);
                phoneLbl = new Label { Text = phone, FontAttributes = FontAttributes.Bold, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
                layout.Children.Add(phoneLbl);

                if (!string.IsNullOrEmpty(clubName))
                {
                    clubNameLbl = new Label { Text = "Registering with " + clubName, FontAttributes = FontAttributes.Bold, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
                    layout.Children.Add(clubNameLbl);
                }
                layout.Children.Add(new Label { Text = "A confirmation password has been sent via email, please enter it below", FontSize = 18, Margin = new Thickness(20, 20, 20, 0), HorizontalTextAlignment = TextAlignment.Center });
                passwordBox = new Entry
                {
                    Placeholder = "Emailed Password",
                    IsPassword = true,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 28,
                    Margin = new Thickness(20, 20, 5, 20),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(passwordBox);
                finishBtn = new Button { Text = "Register",  CornerRadius = 5, FontSize = 28,  Margin = new Thickness(20), Padding = new Thickness(20), BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(), TextColor = await ClubSettingsService.Settings.GetControlTextColor(), WidthRequest = 200, HorizontalOptions = LayoutOptions.Center };
                // The lambda awaits the Task-returning method so it can serve as a Clicked
                // handler.
                finishBtn.Clicked += async (sender, args) => await finishButton_Clicked(finishBtn, EventArgs.Empty);
                layout.Children.Add(finishBtn);
                // Starts empty and is filled only when finishButton_Clicked produces an error.
                failLabel = new Label { FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center };
                layout.Children.Add(failLabel);

                var content = new ScrollView { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start };
                content.Content = layout;
                Content = content;
                drawn = true;
            }
        }
        /// <summary>
        /// The error is built in steps. An empty password stops before any request; otherwise the
        /// server reply decides. Only when both pass is ApiHelper.Login called, and any text it
        /// returns is shown as the error.
        /// </summary>
        private async Task finishButton_Clicked(object sender, EventArgs e)
        {
            string error = null;
            if (string.IsNullOrEmpty(passwordBox.Text))
            {
                error = "Please enter the confirmation password sent via email.";
            }
            else
            {
                try
                {
                    var formContent = new Dictionary<string, string>
                    {
                        { "firstName", firstName },
                        { "lastName", lastName },
                        { "email", email },
                        { "password", passwordBox.Text },
                        { "phone", phone },
                        { "clubUrlName", clubUrlName }
                    };

                    // The full URL built from ApiUrl is passed rather than a path relative to the
                    // client's BaseAddress.
                    var response = await MainApp.HttpClient.PostAsync($"{Code.BaseContentPage.ApiUrl}/api/account/remoteregisterconfirm", new FormUrlEncodedContent(formContent));

                    var resultJson = await response.Content.ReadAsStringAsync();
                    JToken messages;
                    // Success is judged by the body alone: a non-empty "messages" value is shown
                    // as the error whatever the status code. For example, a body of
                    // {"messages":""} or one with no "messages" key counts as success. A body that
                    // is not a JSON object makes Parse throw, which lands in the catch.
                    var result = JObject.Parse(resultJson).TryGetValue("messages", out messages) ? messages : null;
                    if (!string.IsNullOrEmpty(result?.ToString()))
                    {
                        error = result.ToString();
                    }
                }
                catch (Exception ex)
                {
                    error = "Error: " + ex.Message;
                }
            }

            // Login uses the lower-cased email and the password just entered.
            if (error == null)
            {
                error = await Code.ApiHelper.Login(email, passwordBox.Text);
            }

            if (error != null)
            {
                failLabel.Text = error;
                failLabel.IsVisible = true;
            }
        }
    }
}
