/*
 * Receives Firebase Cloud Messaging events and turns each incoming data message into a
 * high-priority system notification that opens MainActivity when tapped. OnNewToken passes fresh
 * tokens to the device installation service, which is resolved lazily from ServiceContainer on
 * first use. The notification manager and channel are set up on the first notification, so
 * createNotification depends on that step having run on this service instance.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using TaldeBex.App.Services;
using TaldeBex.App.Views;
using Firebase.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using PackageManager = Android.Content.PM.PackageManager;
using static Android.Provider.Telephony;
using AndroidX.Core.App;

namespace TaldeBex.App.Droid.Services
{
    [Service(Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class PushNotificationFirebaseMessagingService : FirebaseMessagingService
    {
        IPushNotificationActionService _notificationActionService;
        IDeviceInstallationService _deviceInstallationService;

        IPushNotificationActionService NotificationActionService =>
            _notificationActionService
            ?? (_notificationActionService = ServiceContainer.Resolve<IPushNotificationActionService>());

        IDeviceInstallationService DeviceInstallationService =>
             _deviceInstallationService
            ?? (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());

        const string channelId = "taldebex";
        const string channelName = "TaldeBex";
        const string channelDescription = "The TaldeBex channel for notifications.";

        NotificationManager manager;
        bool channelInitialized = false;
        // Both counters belong to the instance and start at 0, giving each notification its own ID
        // and pending-intent request code.
        int messageId = 0;
        int pendingIntentId = 0;

        public override void OnMessageReceived(RemoteMessage msg)
        {
            string title = null;
            string action = null;
            string message = null;

            // A missing key leaves its variable null, and the notification is still shown with
            // whatever values were found.
            msg.Data.TryGetValue("title", out title);
            msg.Data.TryGetValue("action", out action);
            msg.Data.TryGetValue("message", out message);

            createNotification(title, action, message);
        }

        public override void OnNewToken(string newToken)
        {
            DeviceInstallationService.Token = newToken;
            base.OnNewToken(newToken);
        }

        private void createNotification(string title, string action, string message)
        {
            if (!channelInitialized)
            {
                createNotificationChannel();
            }

            Intent intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
            intent.PutExtra("title", title);
            intent.PutExtra("message", message);

            // A new request code per call keeps UpdateCurrent from overwriting the extras of an
            // earlier notification's intent; Immutable is required for pending intents from
            // Android 12 on.
            PendingIntent pendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, pendingIntentId++, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            var notificationBuilder = new NotificationCompat.Builder(Android.App.Application.Context, channelId)
                .SetContentIntent(pendingIntent)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetPriority((int)NotificationPriority.High)
                .SetSmallIcon(Resource.Drawable.icon)
                .SetDefaults((int)NotificationDefaults.All);

            var notification = notificationBuilder.Build();

            // Incrementing messageId means each message posts a separate notification instead of
            // replacing the previous one.
            manager.Notify(messageId++, notification);
        }

        void createNotificationChannel()
        {
            manager = (NotificationManager)Android.App.Application.Context.GetSystemService(Android.App.Application.NotificationService);

            // Channels exist only from Android 8.0 (O); on older versions only the manager is
            // fetched, and the builder's priority and defaults take effect.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var channelNameJava = new Java.Lang.String(channelName);
                var channel = new NotificationChannel(channelId, channelNameJava, NotificationImportance.High)
                {
                    Description = channelDescription
                };
                manager.CreateNotificationChannel(channel);
            }

            channelInitialized = true;
        }
    }
}
