/*
 * Consent step before registration. It shows the member's details, two checkboxes for the terms
 * and the privacy policy with View links that open the club's pages in the system browser, and a
 * Next button. Next lists any unchecked consent in failLabel; otherwise it calls
 * ApiHelper.Register and either pushes RegisterConfirmPage or shows the returned reason. The
 * constructor normalises the inputs and chooses the club URL name, while OnAppearing creates the
 * controls once. The click handlers read the checkbox fields created there, so they rely on the
 * page having appeared.
 */
using TaldeBex.App.Code;
using System.Collections.Generic;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TaldeBex.App
{
    public class TermsPrivacyPage : ContentPage
    {
        string firstName;
        string lastName;
        string email;
        string phone;
        /// <summary>
        /// Used as the path segment in the terms and privacy URLs and as the club sent with
        /// registration and onward navigation.
        /// </summary>
        string clubUrlName;

        Label responseLabel;
        Label nameLbl; // Full name of member
        Label emailLbl; // Email address
        Label phoneLbl; // Phone number
        Label termsLbl;
        CheckBox termsChk;
        View termsBtn;
        Label privacyLbl;
        CheckBox privacyChk;
        View privacyBtn;
        Label failLabel;
        View registerBtn;

        /// <summary>
        /// When clubUrlName is null or omitted, BaseContentPage.BrandedApp is used instead. The
        /// other strings are trimmed and a null one throws; the email is lower-cased.
        /// </summary>
        public TermsPrivacyPage(string firstName, string lastName, string email, string phone, string clubUrlName = null)
        {
            Title = "Terms and Privacy";

            this.firstName = firstName.Trim();
            this.lastName = lastName.Trim();
            this.email = email.Trim().ToLower();
            this.phone = phone.Trim();
            this.clubUrlName = clubUrlName ?? BaseContentPage.BrandedApp;
        }

        /// <summary>
        /// Guards OnAppearing so the controls, and any checkbox states the user has set, survive
        /// later appearances such as returning from RegisterConfirmPage.
        /// </summary>
        bool drawn;
        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                var layout = new StackLayout { Padding = new Thickness(20, 20, 20, 20) };
                layout.Children.Add(BaseContentPage.PaddedLayout(
                    new Image { Source = await Services.ClubSettingsService.Settings.GetLogo() }, 20));
                responseLabel = new Label
                {
                    IsVisible = false,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(responseLabel);
                nameLbl = new Label
                {
                    Text = firstName + " " + lastName,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(nameLbl);
                emailLbl = new Label
                {
                    Text = email,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(emailLbl);
                phoneLbl = new Label
                {
                    Text = phone,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                layout.Children.Add(phoneLbl);
                // The grid has two rows and three fixed-width columns: 200 for the statement, 50
                // for the checkbox and 50 for the View link.
                var grid = new Grid { Margin = new Thickness(20) };
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                termsLbl = new Label
                {
                    Text = "I have read and agree to the terms and conditions",
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                termsChk = new CheckBox
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                // ActionButton wires the handler and returns the same Button typed as View.
                termsBtn = ActionButton(new Button
                {
                    Text = "View",
                    CornerRadius = 5,
                    FontSize = 14,
                    Margin = new Thickness(3),
                    Padding = new Thickness(5),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.RoyalBlue,
                    WidthRequest = 50,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }, termsButton_Clicked);
                privacyLbl = new Label
                {
                    Text = "I have read and agree to the privacy policy",
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                privacyChk = new CheckBox
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                privacyBtn = ActionButton(new Button
                {
                    Text = "View",
                    CornerRadius = 5,
                    FontSize = 14,
                    Margin = new Thickness(3),
                    Padding = new Thickness(5),
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.RoyalBlue,
                    WidthRequest = 50,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }, privacyButton_Clicked);
                // Add(view) with no position places termsLbl at column 0, row 0. The two-index
                // form takes (column, row), and the four-index form takes (left, right, top,
                // bottom), so row 1 fills columns 0 to 2 one cell each.
                grid.Children.Add(termsLbl);
                grid.Children.Add(termsChk, 1, 0);
                grid.Children.Add(termsBtn, 2, 0);
                grid.Children.Add(privacyLbl, 0, 1, 1, 2);
                grid.Children.Add(privacyChk, 1, 2, 1, 2);
                grid.Children.Add(privacyBtn, 2, 3, 1, 2);
                layout.Children.Add(grid);
                // Next uses the club's control colours, which are awaited before Content is
                // assigned, and is larger than the View links.
                registerBtn = ActionButton(new Button
                {
                    Text = "Next",
                    CornerRadius = 5,
                    FontSize = 28,
                    Margin = new Thickness(20),
                    Padding = new Thickness(20),
                    BackgroundColor = await Services.ClubSettingsService.Settings.GetControlBackColor(),
                    TextColor = await Services.ClubSettingsService.Settings.GetControlTextColor(),
                    WidthRequest = 200,
                    HorizontalOptions = LayoutOptions.Center
                }, registerButton_Clicked);
                layout.Children.Add(registerBtn);
                failLabel = new Label
                {
                    IsVisible = false,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(failLabel);
                Content = new ScrollView
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Content = layout
                };
                drawn = true;
            }
        }

        /// <summary>
        /// Checks consent before any network call. Unchecked items are listed in a fixed order,
        /// terms first.
        /// </summary>
        private async void registerButton_Clicked(object sender, System.EventArgs e)
        {
            var messageStrings = new List<string>();
            if (!termsChk.IsChecked)
            {
                messageStrings.Add("Terms and conditions");
            }
            if (!privacyChk.IsChecked)
            {
                messageStrings.Add("Privacy policy");
            }
            // Each item is appended as " item,", and the final comma is then cut off. With both
            // unchecked the text is "Please confirm Terms and conditions, Privacy policy"; with
            // only privacy unchecked it is "Please confirm Privacy policy".
            if (messageStrings.Count > 0)
            {
                var sbld = new StringBuilder();
                foreach (string statement in messageStrings)
                {
                    sbld.Append(" " + statement + ",");
                }
                failLabel.Text = "Please confirm" + sbld.ToString().Substring(0, sbld.Length - 1);
                failLabel.IsVisible = true;
            }
            else
            {
                // A null or empty result means success; any other string is shown to the user
                // unchanged.
                var failureReason = await ApiHelper.Register(firstName, lastName, email, phone, clubUrlName);
                if (string.IsNullOrEmpty(failureReason))
                {
                    // Clears any earlier message before navigating, so it is gone if the user
                    // comes back to this page.
                    failLabel.Text = string.Empty;
                    failLabel.IsVisible = false;
                    // Passes the same normalised details and club on, with null as the last
                    // argument.
                    await Navigation.PushAsync(new RegisterConfirmPage(firstName, lastName, email, phone, clubUrlName, null));
                }
                else
                {
                    failLabel.Text = failureReason;
                    failLabel.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// The URL is BaseUrl + "/c/" + club + "/terms"; for club "abc" that is BaseUrl followed by
        /// "/c/abc/terms". The privacy handler below differs only in its final segment.
        /// </summary>
        private async void termsButton_Clicked(object sender, System.EventArgs e)
        {
            await Browser.OpenAsync(BaseContentPage.BaseUrl + "/c/" + clubUrlName + "/terms", BrowserLaunchMode.SystemPreferred);
        }

        private async void privacyButton_Clicked(object sender, System.EventArgs e)
        {
            await Browser.OpenAsync(BaseContentPage.BaseUrl + "/c/" + clubUrlName + "/privacy", BrowserLaunchMode.SystemPreferred);
        }

        /// <summary>
        /// Returns the button itself typed as View. A null handler leaves the button unwired, and
        /// each call adds another subscription to the same button.
        /// </summary>
        protected View ActionButton(Button button, System.EventHandler buttonClicked)
        {
            if (buttonClicked != null)
            {
                button.Clicked += buttonClicked;
            }
            return button;
        }
    }
}
