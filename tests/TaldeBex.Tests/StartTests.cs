/*
 * Xunit tests that start a Phone, check its rendered login screen, then log in and expect either
 * the member area text or, after a wrong password, the app's message on the login page.
 */
using Xunit;

namespace TaldeBex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainActivityShowsTheLoginPageWithItsEmailBoxAndLoginButton()
        {
            // The using declaration disposes the phone when the test ends, even if an assertion
            // fails.
            using var phone = new Phone().Start();
            phone.Shows("<Login>");
            Assert.Contains("[1] Email: _", phone.Screen.Render());
            Assert.Contains("(image logo.png)", phone.Screen.Render());
        }

        [Fact]
        public void LoggingInShowsTheMemberAreaFromTheServer()
        {
            using var phone = new Phone().Start().LoginToMemberArea();
            Assert.Contains("Riverside Rowing Club", phone.Screen.Render());
        }

        [Fact]
        public void AWrongPasswordComesBackToTheLoginPageWithTheAppsMessage()
        {
            using var phone = new Phone().Start().Login(password: "wrong");
            phone.Shows("Sorry that username and password cannot be found, please try again.");
            // Also checks the page type, so the message alone cannot pass the test while some
            // other page is showing.
            phone.ShowsPage<TaldeBex.App.Views.LoginPage>();
        }
    }
}
