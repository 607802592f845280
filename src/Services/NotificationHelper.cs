/*
 * Builds the ongoing notifications the app's services show while running. Constructing a helper
 * registers the low-importance app channel first, since from Android 8 a notification on an
 * unregistered channel is not shown. CreateNotification then returns a builder on that channel
 * that reopens MainActivity, and Notify posts it and returns the built notification for
 * StartForeground.
 */
using Android.App;
using Android.Content;
using Android.Support.V4.App;
using System;

namespace com.Drabelix.ZoomFI.App.Services
{
    public class NotificationHelper : ContextWrapper
    {
        public const string PrimaryChannel = "ZoomFI";

        public NotificationHelper(Context context)
            : base(context)
        {
            CreateNotificationChannel();
        }

        private void CreateNotificationChannel()
        {
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
            {
                return;
            }

            var name = GetString(Resource.String.notification_channel_name);

            var channel = new NotificationChannel(PrimaryChannel, name, NotificationImportance.Low)
            {
                LockscreenVisibility = NotificationVisibility.Private
            };

            channel.SetShowBadge(false);

            NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        public NotificationCompat.Builder CreateNotification(int icon, string content)
        {
            var intent = new Intent(BaseContext, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);

            // The request code is the current millisecond within the second, 0 to 999, and
            // UpdateCurrent refreshes an existing matching PendingIntent instead of making a new
            // one.
            var pendingIntent = PendingIntent.GetActivity(BaseContext, DateTime.Now.Millisecond, intent, PendingIntentFlags.UpdateCurrent);

            // Ongoing and not auto-cancelled, so it stays until the service drops foreground.
            return new NotificationCompat.Builder(ApplicationContext, PrimaryChannel)
                .SetSmallIcon(icon)
                .SetAutoCancel(false)
                .SetOngoing(true)
                .SetContentText(content)
                .SetContentIntent(pendingIntent);
        }

        public Notification Notify(int id, NotificationCompat.Builder builder)
        {
            var notification = builder.Build();
            NotificationManagerCompat.From(this).Notify(id, notification);
            return notification;
        }
    }
}
