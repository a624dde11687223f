using Xamarin.Forms;

namespace TaldeBex.App.Controls
{
    /// <summary>
    /// The member area's web view. The page's script reaches these methods through the platform's
    /// bridge, off the main thread, so each one moves to the main thread first.
    /// </summary>
    public class CookieWebView : WebView
    {
        public void Logout()
        {
            Device.BeginInvokeOnMainThread(async () => await Application.Current.MainPage.Navigation.PushAsync(new LogoutPage()));
        }

        public void LocateMember()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var code = await Application.Current.MainPage.DisplayPromptAsync("Locate Member", "Please scan or type the membership code");
                if (!string.IsNullOrEmpty(code))
                {
                    ((MainApp)Application.Current).SearchMember(code);
                }
            });
        }

        public void SwitchClub()
        {
            Device.BeginInvokeOnMainThread(async () => await Application.Current.MainPage.Navigation.PushAsync(new SelectClubPage()));
        }
    }
}
