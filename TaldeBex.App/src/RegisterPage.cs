/*
 * First step of registration: collects first name, last name, email (prefilled with the passed
 * username) and phone, and checks that none is empty. It then asks the server for the child clubs
 * of BaseContentPage.BrandedApp. With at least one child club the user goes on to choose one;
 * otherwise straight to the terms and privacy page. The failure label also signals between
 * getChildClubs and the Next handler: a request error makes it visible, which stops navigation.
 */
using TaldeBex.App.DataObjects;
using TaldeBex.App.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TaldeBex.App
{
	public class RegisterPage : ContentPage
    {
        string username;
        Label headingLbl;
        Entry firstNameBox;
        Entry lastNameBox;
        Entry emailBox;
        Entry phoneBox;
        Label failLabel;
        /// <summary>
        /// Set once the layout is built, so returning to this page keeps what the user typed.
        /// </summary>
        bool drawn = false;

        public RegisterPage(string username)
		{
            Title = "Register";
            this.username = username;
        }

        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                var layout = new StackLayout { Padding = new Thickness(20, 20, 20, 20) };
                layout.Children.Add(Code.BaseContentPage.PaddedLayout(new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));
                headingLbl = new Label { Text = "To register with your club please enter your details below.", FontAttributes = FontAttributes.None, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(20, 0, 20, 20) };
                layout.Children.Add(headingLbl);
                firstNameBox = new Entry
                {
                    Placeholder = "First name",
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 18,
                    Margin = new Thickness(2),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(firstNameBox);
                lastNameBox = new Entry
                {
                    Placeholder = "Last name",
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 18,
                    Margin = new Thickness(2),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center
                };
                layout.Children.Add(lastNameBox);
                // Prefilled with the constructor's username, which the user may edit.
                emailBox = new Entry
                {
                    Placeholder = "Email address",
                    Text = username,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 18,
                    Margin = new Thickness(2),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center,
					Keyboard = Keyboard.Email
                };
                layout.Children.Add(emailBox);
                phoneBox = new Entry
                {
                    Placeholder = "Telephone Number",
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = 18,
                    Margin = new Thickness(2),
                    MinimumHeightRequest = 30,
                    WidthRequest = 400,
                    HorizontalOptions = LayoutOptions.Center,
					Keyboard = Keyboard.Numeric
				};
                layout.Children.Add(phoneBox);
                // ActionButton attaches nextButton_Clicked before the button is added.
                layout.Children.Add(ActionButton(new Button { Text = "Next", CornerRadius = 5, FontSize = 28, Margin = new Thickness(20), Padding = new Thickness(20), BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(), TextColor = await ClubSettingsService.Settings.GetControlTextColor(), WidthRequest = 200, HorizontalOptions = LayoutOptions.Center }, nextButton_Clicked));
                failLabel = new Label { FontAttributes = FontAttributes.Bold, IsVisible = false, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center };
                layout.Children.Add(failLabel);

                var content = new ScrollView { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start};
                content.Content = layout;
                Content = content;
                drawn = true;
            }
        }
        /// <summary>
        /// Fields are only checked for empty text; whitespace counts as filled, and values are
        /// passed on untrimmed.
        /// </summary>
        private async void nextButton_Clicked(object sender, EventArgs e)
        {
            var missingData = new List<string>();
            if (string.IsNullOrEmpty(firstNameBox.Text))
            {
                missingData.Add("First name");
            }
            if (string.IsNullOrEmpty(lastNameBox.Text))
            {
                missingData.Add("Last name");
            }
            if (string.IsNullOrEmpty(emailBox.Text))
            {
                missingData.Add("email address");
            }
            if (string.IsNullOrEmpty(phoneBox.Text))
            {
                missingData.Add("telephone number");
            }

            if (missingData.Count > 0)
            {
                // Each item becomes " item," and the last comma is cut off. For example, missing
                // first name and phone gives " First name, telephone number,", shown as "Please
                // enter First name, telephone number".
                var missingDataText = new StringBuilder();
                foreach(string item in missingData)
                {
                    missingDataText.Append(" " + item + ",");
                }
                failLabel.Text = "Please enter" + missingDataText.ToString().Substring(0, missingDataText.Length - 1);
                failLabel.IsVisible = true;
            }
            else
            {
                // The label is hidden before the request so that, after the await, a visible label
                // can only mean getChildClubs hit an exception.
                failLabel.Text = null;
                failLabel.IsVisible = false;
                var childClubs = await getChildClubs();
                if (!failLabel.IsVisible)
                {
                    // getChildClubs never returns null. An empty list, from a non-success status
                    // or a missing "clubs" key, leads to the terms page.
                    if (childClubs.Count > 0)
                    {
                        await Navigation.PushAsync(new SelectChildClubPage(firstNameBox.Text, lastNameBox.Text, emailBox.Text, phoneBox.Text, childClubs));
                    }
                    else
                    {
                        await Navigation.PushAsync(new TermsPrivacyPage(firstNameBox.Text, lastNameBox.Text, emailBox.Text, phoneBox.Text, Code.BaseContentPage.BrandedApp));
                    }
                }
            }            
        }
        /// <summary>
        /// Returns the same button with the handler attached when one is given; with a null handler
        /// the button gets no click action.
        /// </summary>
        protected View ActionButton(Button button, EventHandler buttonClicked)
        {
            if (buttonClicked != null)
            {
                button.Clicked += buttonClicked;
            }
            return button;
        }
        /// <summary>
        /// Posts the branded app's club URL name and reads the "clubs" array into ChildClub
        /// objects. A non-success status or a body without "clubs" yields an empty list; an
        /// exception also yields an empty list but shows the error on the page.
        /// </summary>
        private async Task<List<ChildClub>> getChildClubs()
        {
            var childClubs = new List<ChildClub>();

            try
            {
                var formContent = new Dictionary<string, string>
                {
                    { "clubUrlName", Code.BaseContentPage.BrandedApp }
                };

                var response = await Code.ApiHelper.Post("/api/club/childclubs", new FormUrlEncodedContent(formContent));
                if (response.IsSuccessStatusCode)
                {
                    var resultJson = await response.Content.ReadAsStringAsync();
                    if (resultJson != null)
                    {
                        JToken clubs;
                        var result = JObject.Parse(resultJson).TryGetValue("clubs", out clubs) ? clubs : null;
                        // A "clubs" value of JSON null converts to null and is replaced by an
                        // empty list.
                        childClubs = result?.ToObject<List<ChildClub>>() ?? new List<ChildClub>();
                    }
                }
            }
            catch (Exception ex)
            {
                failLabel.Text = "Error: " + ex.Message;
                failLabel.IsVisible = true;
            }

            return childClubs;
        }
    }
}
