using System.Collections.Generic;
using System.Net;

namespace TaldeBex.App.Code
{
    /// <summary>
    /// Platform cookie access for shared code; cookies are exposed as System.Net Cookie objects, so
    /// callers never handle a platform's own cookie types.
    /// </summary>
    public interface IPlatformCookieStore
    {
        /// <summary>
        /// Gets the currently stored cookies as enumerable of .Net Framework <see cref="Cookie"/> instances.
        /// </summary>
        /// <returns></returns>
        IEnumerable<Cookie> CurrentCookies { get; }

        /// <summary>
        /// Dumps all cookies to the application log (if debug symbols available).
        /// </summary>
        void DumpAllCookiesToLog();

        /// <summary>
        /// Deletes all cookies for a specific site (url).
        /// </summary>
        /// <param name="url">An absolute url to a resource belonging to the site for which cookies should be deleted.</param>
        void DeleteAllCookiesForSite(string url);
    }
}
