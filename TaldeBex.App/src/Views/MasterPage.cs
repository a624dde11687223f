/*
 * Wraps a start page in a navigation stack while hiding that page's navigation bar.
 */
using Newtonsoft.Json;
using Xamarin.Forms;
using TaldeBex.App.Code;

namespace TaldeBex.App.Views
{
    public class MasterPage : NavigationPage
    {
        public MasterPage(Page page)
            : base(page)
        {
            SetHasNavigationBar(page, false);
        }
    }
}
