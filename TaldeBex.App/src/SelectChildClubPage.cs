/*
 * Lists the clubs passed in, each with a Select button. Choosing one pushes TermsPrivacyPage with
 * the member's trimmed details and that club's URL name. The constructor normalises the details,
 * then OnAppearing builds the whole layout on its first call, awaiting club settings for the logo
 * and button colours. The drawn flag keeps later appearances from rebuilding it. Each button's
 * handler reads only the data captured when its row was built.
 */
using TaldeBex.App.Code;
using TaldeBex.App.DataObjects;
using TaldeBex.App.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace TaldeBex.App
{
    public class SelectChildClubPage : ContentPage
    {
        string firstName;
        string lastName;
        string email;
        string phone;
        /// <summary>
        /// Never null after construction, because a null argument becomes an empty list, which
        /// gives a grid with no rows.
        /// </summary>
        List<ChildClub> childClubs;

        Label headingLbl;
        Label nameLbl; // Full name of member
        Label emailLbl; // Email address
        Label phoneLbl; // Phone number
        Label failLabel; // Display label when something fails

        /// <summary>
        /// Trim is called on every string argument, so a null name, email or phone throws here. The
        /// email is also lower-cased using the current culture.
        /// </summary>
        public SelectChildClubPage(string firstName, string lastName, string email,
            string phone, List<ChildClub> childClubs)
        {
            Title = "Select Club";
            this.firstName = firstName.Trim();
            this.lastName = lastName.Trim();
            this.email = email.Trim().ToLower();
            this.phone = phone.Trim();
            this.childClubs = childClubs ?? new List<ChildClub>();
        }

        /// <summary>
        /// Set only after the first build finishes. Later appearances, such as popping back from
        /// TermsPrivacyPage, keep the existing content.
        /// </summary>
        bool drawn;
        /// <summary>
        /// Declared async void so it can await club settings inside a lifecycle override. Content
        /// is assigned only after every await has completed, so the page stays empty until then.
        /// </summary>
        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                var layout = new StackLayout { Padding = new Thickness(20, 20, 20, 20) };
                layout.Children.Add(BaseContentPage.PaddedLayout(
                    new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));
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
                headingLbl = new Label
                {
                    Text = "Please select your club from the list below.",
                    FontAttributes = FontAttributes.None,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(20, 20, 20, 0)
                };
                layout.Children.Add(headingLbl);
                var grid = new Grid { Margin = new Thickness(20) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                // Builds one grid row per club: row i holds the name in column 0 and its button in
                // column 1. The four-index Add(view, left, right, top, bottom) fills exactly one
                // cell, so three clubs fill rows 0 to 2.
                for (var i = 0; i < childClubs.Count; i++)
                {
                    var club = childClubs[i];
                    grid.Children.Add(new Label
                    {
                        Text = club.Name,
                        FontSize = 18,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }, 0, 1, i, i + 1);
                    // Declared inside the loop, so each button's lambda captures its own club's
                    // values rather than the last club's.
                    var eventArgs = new SelectButtonClickedEventArgs
                    {
                        ClubName = club.Name,
                        ClubUrlName = club.UrlName
                    };
                    var button = new Button
                    {
                        Text = "Select",
                        CornerRadius = 5,
                        FontSize = 18,
                        Margin = new Thickness(3),
                        Padding = new Thickness(5),
                        BackgroundColor = await ClubSettingsService.Settings.GetControlBackColor(),
                        TextColor = await ClubSettingsService.Settings.GetControlTextColor(),
                        WidthRequest = 120,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    };
                    // The lambda discards the framework's sender and args and passes the captured
                    // button and club data instead.
                    button.Clicked += (sender, args) => { selectButton_Clicked(button, eventArgs); };
                    grid.Children.Add(button, 1, 2, i, i + 1);
                }
                layout.Children.Add(grid);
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
        /// Carries the chosen club's names from the loop to the click handler; only ClubUrlName is
        /// read there.
        /// </summary>
        private class SelectButtonClickedEventArgs : EventArgs
        {
            public string ClubUrlName { get; set; }
            public string ClubName { get; set; }
        }

        /// <summary>
        /// A club with a null or empty UrlName does nothing on click, and no message is shown.
        /// </summary>
        private async void selectButton_Clicked(Button sender, SelectButtonClickedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.ClubUrlName))
            {
                await Navigation.PushAsync(new TermsPrivacyPage(firstName, lastName, email, phone, e.ClubUrlName));
            }
        }
    }
}
