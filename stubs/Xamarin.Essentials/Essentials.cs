// Stand-in for Xamarin.Essentials: only the device APIs the app calls, working off a device.
// SecureStorage keeps its values in memory; Browser records the addresses it is asked to open.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public static Task<string> GetAsync(string key) => Task.FromResult(values.TryGetValue(key, out var value) ? value : null);

        public static Task SetAsync(string key, string value)
        {
            values[key] = value ?? throw new ArgumentNullException(nameof(value));
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => values.TryRemove(key, out _);

        public static void RemoveAll() => values.Clear();
    }

    public static class AppInfo
    {
        public static string VersionString { get; } = "1.0";
        public static string BuildString { get; } = "1";
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        /// <summary>The launcher and tests switch this to play the phone going offline and online.</summary>
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    }

    public enum BrowserLaunchMode { SystemPreferred }

    public static class Browser
    {
        /// <summary>Every address opened in the system browser, oldest first.</summary>
        public static List<string> Opened { get; } = new List<string>();

        public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode) => OpenAsync(new Uri(uri), launchMode);

        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            lock (Opened) Opened.Add(uri.ToString());
            Console.WriteLine("[browser] " + uri);
            return Task.FromResult(true);
        }
    }
}
