/*
 * Tests joining a club from a branded build, from the login page's Join Now through registration,
 * terms and the emailed confirmation password. ToRegisterPage starts a Phone branded for the given
 * club, enters an email, taps Join Now and waits for the register page's Next button. EnterDetails
 * then fills the remaining required fields and taps Next. Phone's constructor gives branded builds
 * fixed back and text colours, which the branding test compares against.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using StandIn;
using TaldeBex.App;
using TaldeBex.App.Code;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace TaldeBex.Tests
{
    /// <summary>Joining a club from a branded build, run from MainActivity against the club server's replacement.</summary>
    public class JoinClubTests
    {
        /// <summary>
        /// Returns an undisposed Phone; callers must dispose it in their own using declaration.
        /// </summary>
        static Phone ToRegisterPage(string club)
        {
            var phone = new Phone(branded: club).Start();
            phone.Shows("<Join Now>");
            phone.Screen.Type("Email", "carol@example.com");
            phone.Screen.Tap("Join Now");
            phone.Shows("<Next>");
            return phone;
        }

        /// <summary>
        /// The three names are the field labels that the missing-field message refers to.
        /// </summary>
        static void EnterDetails(Phone phone)
        {
            phone.Screen.Type("First name", "Carol");
            phone.Screen.Type("Last name", "Diaz");
            phone.Screen.Type("Telephone Number", "0123456");
            phone.Screen.Tap("Next");
        }

        [Fact]
        public void TheBrandedLoginPageUsesTheBrandingSetsTheAppCookieAndOffersJoinNow()
        {
            using (var plain = new Phone().Start())
            {
                plain.Shows("<Login>");
                // An unbranded build offers no Join Now.
                Assert.DoesNotContain("Join Now", plain.Screen.Render());
            }
            using var phone = new Phone(branded: "hillview").Start();
            phone.Shows("<Join Now>");
            Assert.Contains("(image logo.png)", phone.Screen.Render());
            var join = (Button)phone.Screen.Find("Join Now");
            // These colours are the ones Phone sets for any branded build.
            Assert.Equal((Color.FromHex("#112233"), Color.FromHex("#FFEEDD")), (join.BackgroundColor, join.TextColor));
            // The branded name is sent to the server in the CRAppType cookie for BaseUrl.
            Assert.Equal("hillview", Helper.CookieJar.GetCookies(new Uri(phone.Server.BaseUrl))["CRAppType"].Value);
        }

        [Fact]
        public void RegisterPageFillsTheEmailAndNamesEachMissingField()
        {
            using var phone = ToRegisterPage("hillview");
            // The email typed on the login page carries over into the register page.
            Assert.Contains("Email address: carol@example.com_", phone.Screen.Render());
            phone.Screen.Type("First name", "Carol");
            phone.Screen.Tap("Next");
            // Only the first name was given, so the message names both of the missing fields.
            phone.Shows("Please enter Last name, telephone number");
        }

        [Fact]
        public void AClubWithChildClubsListsThemAndSelectOpensTheTermsForThatClub()
        {
            using var phone = ToRegisterPage("hillview");
            EnterDetails(phone);
            phone.Shows("Hillview Seniors");
            // hillview has child clubs, and each one gets its own Select button; two are expected.
            Assert.Equal(2, phone.Screen.Controls.Count(c => c is Button b && b.Text == "Select"));
            phone.Screen.Tap("2");
            phone.ShowsPage<TermsPrivacyPage>();
            phone.Shows("<View>");
            // On the terms page, tapping "2" opens the chosen child club's terms in the browser,
            // not the parent's.
            phone.Screen.Tap("2");
            Assert.True(MainThread.WaitFor(() => Browser.Opened.Contains(phone.Server.BaseUrl + "/c/hillview-seniors/terms")));
        }

        [Fact]
        public void TermsNeedBothBoxesThenRegisterEmailsAPasswordThatConfirmsAndLogsTheNewMemberIn()
        {
            using var phone = ToRegisterPage("riverside");
            EnterDetails(phone);
            phone.ShowsPage<TermsPrivacyPage>();
            phone.Shows("<View>");
            phone.Screen.Check("1");
            phone.Screen.Tap("Next");
            // Checking only the first box is refused with a message naming the privacy policy.
            phone.Shows("Please confirm Privacy policy");
            // Tapping "4" opens the privacy policy in the browser.
            phone.Screen.Tap("4");
            Assert.True(MainThread.WaitFor(() => Browser.Opened.Contains(phone.Server.BaseUrl + "/c/riverside/privacy")));
            phone.Screen.Check("3");
            phone.Screen.Tap("Next");
            phone.ShowsPage<RegisterConfirmPage>();

            phone.Shows("<Register>");
            phone.Screen.Tap("Register");
            // The first Register tap, with no password, only asks for the emailed one.
            phone.Shows("Please enter the confirmation password sent via email.");
            phone.Screen.Type("Emailed Password", "wrong");
            phone.Screen.Tap("Register");
            phone.Shows("Sorry, the confirmation password is not correct.");
            // LastMail takes the last word of the newest mail to that address as the password.
            phone.Screen.Type("Emailed Password", phone.LastMail("carol@example.com"));
            phone.Screen.Tap("Register");
            phone.Shows("Welcome Carol Diaz");
            Assert.Contains("Riverside Rowing Club", phone.Screen.Render());
        }

        [Fact]
        public void RegisteringAnEmailAlreadyInTheClubShowsTheServersMessage()
        {
            using var phone = ToRegisterPage("riverside");
            // Retyping the email on the register page replaces the one carried over from the login
            // page.
            phone.Screen.Type("Email address", "ann@example.com");
            EnterDetails(phone);
            phone.ShowsPage<TermsPrivacyPage>();
            phone.Shows("<View>");
            phone.Screen.Check("1");
            phone.Screen.Check("3");
            phone.Screen.Tap("Next");
            phone.Shows("This email address is already registered with Riverside Rowing Club.");
            // The server refuses the registration, so no confirmation mail is sent.
            Assert.Empty(phone.Server.Outbox);
        }
    }
}
