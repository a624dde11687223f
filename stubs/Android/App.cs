// Stand-in for Android.App, AndroidX, Google Play services and Firebase Messaging: activities run
// their lifecycle on the stand-in's main thread, notifications are kept, and a tapped
// notification starts its intent.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using StandIn;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Context
    {
        public const string NotificationService = "notification";
        public static Context Context { get; } = new Application();
        public override Context ApplicationContext => this;
    }

    public class Activity : Context
    {
        /// <summary>The activity on screen, as Android runs one at a time here.</summary>
        public static Activity Current { get; private set; }

        public Intent Intent { get; set; }
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        public bool IsResumed { get; private set; }

        /// <summary>Requests started for a result, as (intent, request code), oldest first.</summary>
        public List<(Intent intent, int requestCode)> StartedForResult { get; } = new List<(Intent, int)>();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        /// <summary>With nothing left to go back to, the app leaves the screen until it is resumed.</summary>
        public virtual void OnBackPressed()
        {
            Console.WriteLine("[phone] back leaves the app");
            // Only pauses; unlike Android, no stop follows and the activity is neither finished
            // nor moved back, so Resume brings it straight back.
            Pause();
        }

        // The phone's side: the launcher and tests drive the lifecycle through these.
        public void Create(Intent intent)
        {
            MainThread.Invoke(() =>
            {
                Current = this;
                Intent = intent;
                OnCreate(null);
                OnStart();
                Resume();
            });
        }

        public void Pause() => MainThread.Invoke(() => { if (IsResumed) { IsResumed = false; OnPause(); } });
        public void Resume() => MainThread.Invoke(() => { if (!IsResumed) { IsResumed = true; OnResume(); } });

        /// <summary>A new intent for the running activity: paused, handed the intent, resumed.</summary>
        public void Deliver(Intent intent) => MainThread.Invoke(() => { Pause(); Intent = intent; OnNewIntent(intent); Resume(); });

        /// <summary>Hands back the result of an activity started with StartActivityForResult.</summary>
        public void SendActivityResult(int requestCode, Result resultCode, Intent data) =>
            MainThread.Invoke(() => OnActivityResult(requestCode, resultCode, data));

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            // Only records and logs the request; unlike Android no other activity starts, so a
            // result comes back only when SendActivityResult is called.
            lock (StartedForResult) StartedForResult.Add((intent, requestCode));
            Console.WriteLine("[phone] started for result " + requestCode + ": " + intent.Action);
        }

        /// <summary>Runs the action at once on the main thread, else queues it there.</summary>
        public void RunOnUiThread(Action action)
        {
            if (MainThread.IsMain) action();
            else MainThread.Post(action);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    public enum NotificationImportance { High = 4 }
    public enum NotificationPriority { High = 1 }
    [Flags] public enum NotificationDefaults { All = -1 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, Java.Lang.String name, NotificationImportance importance)
        {
            Id = id;
        }

        public string Id { get; }
        public string Description { get; set; }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public int SmallIcon { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
    }

    /// <summary>Keeps the channels made and the notifications posted, by id.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        public static Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();
        public static SortedDictionary<int, Notification> Posted { get; } = new SortedDictionary<int, Notification>();

        public void CreateNotificationChannel(NotificationChannel channel) { lock (Channels) Channels[channel.Id] = channel; }

        public void Notify(int id, Notification notification)
        {
            // Throws for a channel that was never created; Android instead drops such a
            // notification without an exception.
            if (!Channels.ContainsKey(notification.ChannelId ?? ""))
                throw new InvalidOperationException("No notification channel " + notification.ChannelId);
            lock (Posted) Posted[id] = notification;
            Console.WriteLine($"[phone] notification {id}: {notification.Title} - {notification.Text}");
        }
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Context context, Intent intent) { this.context = context; Intent = intent; }
        readonly Context context;
        public Intent Intent { get; }

        /// <summary>
        /// Request code and flags are ignored and each call builds a new object; Android matches an
        /// existing PendingIntent by intent and request code and applies the flags.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(context, intent);

        /// <summary>What a tap on the notification does: starts its intent.</summary>
        public void Send() => context.StartActivity(Intent);
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public static class NotificationCompat
    {
        public class Builder
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId) { notification.ChannelId = channelId; }

            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetPriority(int priority) => this;
            public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
            public Builder SetDefaults(int defaults) => this;
            /// <summary>
            /// Hands out the builder's one Notification, so later setters still change it; AndroidX
            /// builds a new Notification on each call.
            /// </summary>
            public Notification Build() => notification;
        }
    }
}

namespace AndroidX.Core.Content
{
    using System.IO;

    public static class FileProvider
    {
        /// <summary>
        /// A content:// address for a file under one of the paths the manifest's provider with
        /// that authority shares; any other authority or file is refused.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var full = file.AbsolutePath;
            foreach (var (name, path) in Manifest.ProviderPaths(authority))
            {
                // Every configured path is resolved under the external files directory alone;
                // Android's FileProvider resolves files-path, cache-path and other kinds against
                // their own roots.
                var root = Path.GetFullPath(Path.Combine(context.GetExternalFilesDir(null).ToString(), path)).TrimEnd('/') + "/";
                if (full.StartsWith(root, StringComparison.Ordinal))
                    return Android.Net.Uri.Parse($"content://{authority}/{name}/{full.Substring(root.Length)}");
            }
            throw new ArgumentException("Failed to find configured root that contains " + full);
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    /// <summary>Google Play services on this phone: present unless the launcher or a test says otherwise.</summary>
    public class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        public static int Availability { get; set; } = ConnectionResult.Success;

        public int IsGooglePlayServicesAvailable(Context context) => Availability;
        public bool IsUserResolvableError(int errorCode) => errorCode == ConnectionResult.ServiceMissing;
        /// <summary>
        /// Only SERVICE_MISSING has a name; every other code, Success included, gives
        /// UNKNOWN_ERROR_CODE, where Play services names each code it defines.
        /// </summary>
        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.ServiceMissing ? "SERVICE_MISSING" : "UNKNOWN_ERROR_CODE";
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage
    {
        public RemoteMessage(IDictionary<string, string> data) { Data = data; }
        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Context
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnNewToken(string token) { }
    }
}

namespace Android.Media { class Placeholder { } }
namespace Android.Graphics { class Placeholder { } }

namespace Xamarin.Essentials
{
    using Android.App;

    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            // Only stores the activity and ignores the bundle; Xamarin.Essentials also listens to
            // activity lifecycle callbacks, so its CurrentActivity follows later activities.
            CurrentActivity = activity;
        }
    }
}
