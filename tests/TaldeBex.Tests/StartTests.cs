using Android.Content;
using StandIn;
using TaldeBex.App.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeBex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainActivityShowsTheLoginPage()
        {
            var activity = new MainActivity();
            activity.Create(new Intent(Intent.ActionMain));
            var screen = new Screen(activity);
            Assert.True(screen.WaitFor("<Login>"), screen.Render());
            Assert.Contains("Email:", screen.Render());
        }
    }
}
