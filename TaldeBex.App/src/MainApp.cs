/*
 * Hosts the shared HttpClient and chooses the app's main page, always wrapped in a MasterPage.
 * MemberArea, SearchMember and OnResume call EnsureValidToken and branch on the expiry it returns.
 * A future time shows the requested page, an earlier time other than DateTime.MinValue shows the
 * please-wait page, and MinValue goes to login. Start and resume re-apply brightness and version
 * cookies, refresh the whitelist and show the wait page without internet.
 */
using TaldeBex.App.Code;
using TaldeBex.App.Interfaces;
using TaldeBex.App.Services;
using TaldeBex.App.Views;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TaldeBex.App
{
	public class MainApp : Xamarin.Forms.Application
	{
		public MainApp()
		{
			var nativeHttpHandler = new HttpClientHandler();
			HttpClient = new HttpClient(nativeHttpHandler);
			HttpClient.BaseAddress = new Uri(BaseContentPage.ApiUrl);
			HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			// The login page is the first page set; OnStart replaces it with the wait page when
			// there is no internet.
			Login();
		}

		public static HttpClient HttpClient { get; private set; }

		public void Login()
		{
			Login(null);
		}

		public void Login(string message)
		{
			MainPage = new MasterPage(new LoginPage(message));
		}

		public void Retry()
		{
			MainPage = new MasterPage(new PleaseWaitPage());
		}

		public async void MemberArea()
		{
			var tokenExpiry = await BaseContentPage.EnsureValidToken(false);

			if (tokenExpiry > DateTime.UtcNow)
			{
				MainPage = new MasterPage(new MemberAreaPage());
			}
			else if (tokenExpiry > DateTime.MinValue)
			{
				Retry();
			}
			else
			{
				Login();
			}
		}

		public async void SearchMember(string code)
		{
			var tokenExpiry = await BaseContentPage.EnsureValidToken(false);

			if (tokenExpiry > DateTime.UtcNow)
			{
				MainPage = new MasterPage(new SearchResultPage(code));
			}
			else if (tokenExpiry > DateTime.MinValue)
			{
				Retry();
			}
			else
			{
				Login();
			}
		}

		protected override async void OnStart()
		{
			BrightnessService.Init();
			Helper.SetVersionCookies();
			await BaseContentPage.InitialiseWhitelist();
			if (Connectivity.NetworkAccess != NetworkAccess.Internet)
			{
				Retry();
			}
			base.OnStart();
		}

		protected override void OnSleep()
		{
			BrightnessService.Reset();
		}

		protected override async void OnResume()
		{
			BrightnessService.Init();
			Helper.SetVersionCookies();

			await BaseContentPage.InitialiseWhitelist();
			if (Connectivity.NetworkAccess != NetworkAccess.Internet)
			{
				Retry();
			}

			var redirectUrl = BaseContentPage.RedirectPath;
			if (redirectUrl != null)
			{
				var tokenExpiry = await BaseContentPage.EnsureValidToken(false);

				if (tokenExpiry > DateTime.UtcNow)
				{
					// The path is cleared before it is used, so it is followed once; when the
					// token is not valid it is kept for a later resume.
					BaseContentPage.RedirectPath = null;
					var memberArea = new MemberAreaPage();
					memberArea.SetUrl(redirectUrl, null);
					MainPage = new MasterPage(memberArea);
				}
				else if (tokenExpiry > DateTime.MinValue)
				{
					Retry();
				}
				else
				{
					Login();
				}
			}
			base.OnResume();
		}

		/// <summary>
		/// Resolved when MainApp's static fields are initialised, so Bootstrap.Begin must have
		/// registered the brightness factory before MainApp is first used.
		/// </summary>
		public static IBrightnessService BrightnessService = ServiceContainer.Resolve<Interfaces.IBrightnessService>();
	}
}
