/*
 * Builds, on its first appearance, a page that lists the member's clubs fetched from
 * /member/clubs, with a Select button for each one and colours taken from ClubSettingsService.
 * Picking a club first stores its id in the cache. Unless the app is branded, it then reloads the
 * cached club settings for that club using the stored auth token. Finally it asks MainApp to show
 * the member area. When either the fetch or the selection fails, the exception message appears in
 * failLabel below the grid.
 */
using TaldeBex.App.Code;
using TaldeBex.App.DataObjects;
using TaldeBex.App.Services;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace TaldeBex.App
{
    /// <summary>
    /// Page where a logged in member picks one of their clubs; choosing a club makes it the cached
    /// club, with its settings, and opens the member area again.
    /// </summary>
    public class SelectClubPage : ContentPage
    {
        Label headingLbl;
        Label failLabel; // Display label when something fails

        public SelectClubPage()
        {
            Title = "Select Club";
        }

        /// <summary>
        /// OnAppearing runs again each time the page comes back into view. This flag keeps the
        /// layout and the club fetch to a single run, so returning here does not query the server
        /// again.
        /// </summary>
        bool drawn;
        protected override async void OnAppearing()
        {
            if (!drawn)
            {
                var layout = new StackLayout { Padding = new Thickness(20, 20, 20, 20) };
                // The logo comes from the cached club settings, or is logo.png when none is
                // cached.
                layout.Children.Add(BaseContentPage.PaddedLayout(
                    new Image { Source = await ClubSettingsService.Settings.GetLogo() }, 20));
                headingLbl = new Label
                {
                    Text = "Please select your club from the list below.",
                    FontAttributes = FontAttributes.None,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(20, 20, 20, 0)
                };
                layout.Children.Add(headingLbl);
                failLabel = new Label
                {
                    IsVisible = false,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };

                // Starts out empty so that a failed request, or a reply without a "clubs" entry,
                // draws no rows and leaves only the error label.
                var clubs = new List<SelectableClub>();
                try
                {
                    var result = await ApiHelper.Get("/member/clubs");
                    clubs = result["clubs"]?.ToObject<List<SelectableClub>>() ?? clubs;
                }
                catch (Exception ex)
                {
                    failLabel.Text = "Error: " + ex.Message;
                    failLabel.IsVisible = true;
                }

                // Row i of the grid holds club i: its captions in column 0 and its Select button
                // in column 1.
                var grid = new Grid { Margin = new Thickness(20) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                // Each Select button awaits both colours. After the first call these come from the
                // settings held in memory, not from the cache.
                for (var i = 0; i < clubs.Count; i++)
                {
                    var club = clubs[i];
                    var captions = new StackLayout { VerticalOptions = LayoutOptions.Center };
                    captions.Children.Add(new Label { Text = club.ClubName, FontSize = 18, FontAttributes = FontAttributes.Bold });
                    captions.Children.Add(new Label { Text = club.FullName, FontSize = 14 });
                    captions.Children.Add(new Label { Text = club.MemberNumberCaption, FontSize = 14 });
                    captions.Children.Add(new Label { Text = club.MembershipCaption, FontSize = 14 });
                    grid.Children.Add(captions, 0, 1, i, i + 1);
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
                    // club is declared inside the loop, so each lambda captures its own club
                    // rather than the last one in the list.
                    button.Clicked += (sender, args) => { selectButton_Clicked(club); };
                    grid.Children.Add(button, 1, 2, i, i + 1);
                }
                layout.Children.Add(grid);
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
        /// This is async void, so an exception would go nowhere once the click handler returned.
        /// Every failure is therefore caught here and shown in failLabel, which already exists
        /// because the buttons are made in the same pass.
        /// </summary>
        private async void selectButton_Clicked(SelectableClub club)
        {
            try
            {
                // The id is cached before anything else. A branded app skips the settings reload,
                // so for it only this id changes.
                await BaseContentPage.SetInCache("clubId", club.ClubId);
                if (BaseContentPage.BrandedApp == null)
                {
                    // Fetches and stores the chosen club's logo and colours, using the token from
                    // the current login.
                    await ApiHelper.UpdateClubSettingsCache(club.ClubId, await BaseContentPage.GetFromCache("authtoken"));
                }
                ((MainApp)Application.Current).MemberArea();
            }
            catch (Exception ex)
            {
                failLabel.Text = "Error: " + ex.Message;
                failLabel.IsVisible = true;
            }
        }
    }
}
