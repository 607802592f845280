using Android.App;
using Android.Content;
using Android.OS;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace com.Drabelix.ZoomFI.App.Services
{
    [Service(Name = "com.Drabelix.ZoomFI.App.Services.DownloadService")]
    public class DownloadService : Service
    {
        public const string DownloadUrlParameter = "DownloadUrlParameter";
        public const string IsThumbnailParameter = "IsThumbnailParameter";
        public const int ServiceRunningNotificationID = 32139;

        private static readonly ConcurrentDictionary<string, bool> DownloadDic = new ConcurrentDictionary<string, bool>();

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // A sticky restart after the process was killed brings a null intent and no download.
            if (intent == null)
            {
                Stop(this);
                return StartCommandResult.NotSticky;
            }

            string downloadUrl = intent.GetStringExtra(DownloadUrlParameter);
            bool isThumbnail = intent.GetBooleanExtra(IsThumbnailParameter, false);

            // The path callback is shared by every download, so each file's folder comes from the
            // thumbnail flag kept with its URL. The file name is the last segment of the URL path,
            // the name the app looks the file up by, so two URLs ending in the same name write to
            // the same file.
            CrossDownloadManager.Current.PathNameForDownloadedFile = file =>
            {
                string name = Android.Net.Uri.Parse(file.Url).Path.Split('/').Last();
                return Path.Combine(DownloadDic[file.Url] ? AppUtils.ThumbnailDir : AppUtils.AppDir, name);
            };

            // Foreground is entered for every delivered intent so that a start through
            // StartForegroundService is always answered with a notification.
            StartForeground(ServiceRunningNotificationID, CreateServiceNotification());

            // The static dictionary keeps a URL from being fetched twice while an earlier copy is
            // still running; the key is removed when polling ends or the download fails.
            if (!DownloadDic.ContainsKey(downloadUrl))
            {
                DownloadDic[downloadUrl] = isThumbnail;
                Task.Run(() => DownloadAsync(downloadUrl)).ContinueWith(t =>
                {
                    LogUtil.Log("DownloadService Error " + downloadUrl + ": " + t.Exception.GetBaseException().Message);
                    DownloadDic.TryRemove(downloadUrl, out _);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            // Sticky means the system may restart the service with a null intent, handled above.
            return StartCommandResult.Sticky;
        }

        private Android.App.Notification CreateServiceNotification()
        {
            var notificationHelper = new NotificationHelper(this);
            var notificationBuilder = notificationHelper.CreateNotification(Resource.Drawable.ic_notification, GetString(Resource.String.notification_download_manager_text));
            return notificationHelper.Notify(ServiceRunningNotificationID, notificationBuilder);
        }

        public static void Start(Context context, string downloadUrl, bool isThumbnail = false)
        {
            Task.Run(() => context.StartService(GetServiceIntent(context, downloadUrl, isThumbnail)));
        }

        public static void Stop(Context context)
        {
            context.StopService(GetServiceIntent(context));
        }

        public static Intent GetServiceIntent(Context context)
        {
            return new Intent(context, typeof(DownloadService));
        }

        public static Intent GetServiceIntent(Context context, string downloadUrl, bool isThumbnail)
        {
            var intent = new Intent(context, typeof(DownloadService));
            intent.PutExtra(DownloadUrlParameter, downloadUrl);
            intent.PutExtra(IsThumbnailParameter, isThumbnail);
            return intent;
        }

        public async Task DownloadAsync(string downloadUrl)
        {
            // Yield makes the caller return before any download work runs.
            await Task.Yield();

            bool downloadInProgress = true;
            await Task.Run(async () =>
            {
                var downloadManager = CrossDownloadManager.Current;
                var file = downloadManager.CreateDownloadFile(downloadUrl);

                // start downloading and wait for finished
                downloadManager.Start(file, true);

                // The flag is per call and starts true, so every call polls once a second
                // until its own file leaves the in-progress states.
                while (downloadInProgress)
                {
                    await Task.Delay(1000);

                    downloadInProgress = IsDownloading(file);
                }
            });

            // The service stops itself once no other URL is still listed.
            if (!downloadInProgress)
            {
                DownloadDic.TryRemove(downloadUrl, out _);
                if (DownloadDic.IsEmpty)
                {
                    Stop(this);
                }
            }
        }

        /// <summary>
        /// Paused and initialized count as in progress, so a paused file keeps the polling loop and
        /// the service alive; an unknown status throws.
        /// </summary>
        public bool IsDownloading(IDownloadFile file)
        {
            switch (file?.Status)
            {
                case null:
                    return false;
                case DownloadFileStatus.INITIALIZED:
                case DownloadFileStatus.PAUSED:
                case DownloadFileStatus.PENDING:
                case DownloadFileStatus.RUNNING:
                    return true;
                case DownloadFileStatus.CANCELED:
                case DownloadFileStatus.COMPLETED:
                case DownloadFileStatus.FAILED:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void AbortDownloading(IDownloadFile file)
        {
            CrossDownloadManager.Current.Abort(file);
        }

        protected override void Dispose(bool disposing)
        {
            // Foreground is dropped, removing the notification, before base disposal.
            StopForeground(true);
            base.Dispose(disposing);
        }
    }
}
