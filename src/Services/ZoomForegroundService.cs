/*
 * Keeps the clipboard listener alive in a foreground service. Each start command enters foreground
 * with an ongoing notification and, on the first command only, creates and starts a
 * ClipboardProcessor that lives as long as the service instance. Start chooses
 * StartForegroundService or StartService by API level, Stop ends the service, and OnDestroy
 * disposes the processor, unhooking the listener, and removes the notification.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace com.Drabelix.ZoomFI.App.Services
{
    [Service(Name = "com.Drabelix.ZoomFI.App.Services.ZoomForegroundService")]
    public class ZoomForegroundService : Service
    {
        /// <summary>
        /// Differs from DownloadService's notification ID so both notifications can be shown
        /// together.
        /// </summary>
        public const int ServiceRunningNotificationID = 32832;

        ClipboardProcessor _clipboardProcessor;

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Runs first on every command, so a start through StartForegroundService is answered
            // with a notification.
            StartForeground(ServiceRunningNotificationID, CreateServiceNotification());

            // Later starts reuse the processor, so the clipboard handler is never hooked twice.
            if (_clipboardProcessor == null)
            {
                _clipboardProcessor = new ClipboardProcessor(this);
                _clipboardProcessor.Start();
            }

            // A sticky restart may pass a null intent; the intent is never read here, so that
            // needs no check.
            return StartCommandResult.Sticky;
        }

        private Android.App.Notification CreateServiceNotification()
        {
            var notificationHelper = new NotificationHelper(this);
            var notificationBuilder = notificationHelper.CreateNotification(Resource.Drawable.ic_notification, GetString(Resource.String.notification_service_text));
            return notificationHelper.Notify(ServiceRunningNotificationID, notificationBuilder);
        }

        public static void Start(Context context)
        {
            try
            {
                // StartForegroundService is used from API 26 up; a failure to start is logged.
                if (Build.VERSION.SdkInt > BuildVersionCodes.NMr1)
                {
                    context.StartForegroundService(GetServiceIntent(context));
                }
                else
                {
                    context.StartService(GetServiceIntent(context));
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Log("ZoomForegroundService Error starting: " + ex.Message);
            }
        }
        
        public static void Stop(Context context)
        {
            // Stopping runs OnDestroy, which unhooks the clipboard listener.
            context.StopService(GetServiceIntent(context));
        }

        public static Intent GetServiceIntent(Context context)
        {
            return new Intent(context, typeof(ZoomForegroundService));
        }

        /// <summary>
        /// Android calls OnDestroy when the service stops, without disposing it, so the processor
        /// is disposed here to unhook the clipboard listener before foreground is dropped.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            if (_clipboardProcessor != null)
            {
                _clipboardProcessor.Dispose();
                _clipboardProcessor = null;
            }

            StopForeground(true);
        }
    }
}
