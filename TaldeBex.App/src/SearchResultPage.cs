/*
 * A web view page opened at "/Member/MobileIndex" with the given code as its query value.
 */
using TaldeBex.App.Code;
using Xamarin.Forms;

namespace TaldeBex.App
{
	public class SearchResultPage : WebViewPage
	{
		public SearchResultPage(string code) : base("/Member/MobileIndex?code=" + code)
		{
		}
	}
}
