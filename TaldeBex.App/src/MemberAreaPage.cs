/*
 * A web view page opened at the "/MemberArea" path.
 */
using TaldeBex.App.Code;
using Xamarin.Forms;

namespace TaldeBex.App
{
	public class MemberAreaPage : WebViewPage
	{
		public MemberAreaPage() : base("/MemberArea")
		{
		}
	}
}
