/*
 * Keeps one shared CookieContainer and adds named cookies to it, each scoped to the host of
 * BaseContentPage.BaseUrl with path "/". The auth cookie is also kept in CRAuth.
 */
using System;
using System.Net;
using Xamarin.Essentials;
using TaldeBex.App.Code;

public class Helper
{
	public static Cookie CRAuth
	{
		get; set;
	}
	public static void SetAuthCookie(string value)
	{
		CRAuth = setCookie("CRAuth", value);
	}
	public static void SetAppCookie(string value)
	{
		setCookie("CRAppType", value);
	}
	public static void SetVersionCookies()
	{
		setCookie("CRAppVersion", AppInfo.VersionString);
		setCookie("CRAppBuild", AppInfo.BuildString);
	}

	/// <summary>
	/// Both Domain and the Uri passed to Add come from BaseUrl, so the cookie matches requests to
	/// that host.
	/// </summary>
	private static Cookie setCookie(string name, string value)
	{
		var cookie = new Cookie()
		{
			Name = name,
			Value = value,
			Domain = new Uri(BaseContentPage.BaseUrl).Host,
			Path = "/"
		};
		CookieJar.Add(new Uri(BaseContentPage.BaseUrl), cookie);
		return cookie;
	}

	public static CookieContainer CookieJar = new CookieContainer();
}
