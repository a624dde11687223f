using System.Collections.Generic;
using TaldeBex.App;
using TaldeBex.App.Models;
using TaldeBex.App.Services;
using Xunit;

namespace TaldeBex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainActivityShowsTheLoginPageWithItsEmailBoxAndLoginButton()
        {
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
            phone.ShowsPage<TaldeBex.App.Views.LoginPage>();
        }

        [Fact]
        public void BootstrapsPushActionServiceRaisesOnlyTheActionsItKnows()
        {
            Bootstrap.Begin(() => null, () => null);
            var service = ServiceContainer.Resolve<IPushNotificationActionService>();
            var raised = new List<PushAction>();
            service.ActionTriggered += (sender, action) => raised.Add(action);
            service.TriggerAction("Unknown");
            service.TriggerAction("0");
            service.TriggerAction("None");
            Assert.Equal(new[] { PushAction.None }, raised);
            Assert.Same(service, ServiceContainer.Resolve<IPushNotificationActionService>());
        }
    }
}
