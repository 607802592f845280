// Stand-ins for the outside libraries the app calls: Xamarin.Essentials, Plugin.CurrentActivity,
// Plugin.DownloadManager, ImageViews (PhotoView, RoundedImageView), the vendor library
// Drabelix.Xamarin.Common (with its billing, a store that answers unpaid) and IAP.IAPAndroidAppHelper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Host;
using SkiaSharp;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) { }
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }

    /// <summary>Over the device's default shared preferences.</summary>
    public static class Preferences
    {
        public static bool Get(string key, bool defaultValue) => Prefs.Get(key, defaultValue);
        public static int Get(string key, int defaultValue) => Prefs.Get(key, defaultValue);
        public static void Set(string key, bool value) => Prefs.Set(key, value);
        public static void Set(string key, int value) => Prefs.Set(key, value);
    }

    public class ShareTextRequest
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string Uri { get; set; }
    }

    /// <summary>Starts the send-text intent Android would, through the system's chooser.</summary>
    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            var text = string.Join(System.Environment.NewLine, new[] { request.Text, request.Uri }.Where(t => !string.IsNullOrEmpty(t)));
            var intent = new Intent(Intent.ActionSend).SetType("text/plain").PutExtra(Intent.ExtraText, text).PutExtra("android.intent.extra.TITLE", request.Title);
            lock (Device.SentIntents) Device.SentIntents.Add(intent);
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; }
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            var intent = new Intent(Intent.ActionSendto, Android.Net.Uri.Parse("mailto:" + string.Join(",", message.To ?? new List<string>())));
            if (message.Subject != null) intent.PutExtra(Intent.ExtraSubject, message.Subject);
            if (message.Body != null) intent.PutExtra(Intent.ExtraText, message.Body);
            Device.StartActivity(Device.AppContext, intent);
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new Holder();

        sealed class Holder : ICurrentActivity
        {
            public Activity Activity { get; set; }
        }
    }
}

namespace Plugin.DownloadManager.Abstractions
{
    public enum DownloadFileStatus { INITIALIZED, PENDING, RUNNING, PAUSED, COMPLETED, CANCELED, FAILED }

    public interface IDownloadFile
    {
        string Url { get; }
        DownloadFileStatus Status { get; }
    }

    public interface IDownloadManager
    {
        Func<IDownloadFile, string> PathNameForDownloadedFile { get; set; }
        IDownloadFile CreateDownloadFile(string url);
        void Start(IDownloadFile file, bool mobileNetworkAllowed);
        void Abort(IDownloadFile file);
    }
}

namespace Plugin.DownloadManager
{
    using Plugin.DownloadManager.Abstractions;

    public static class CrossDownloadManager
    {
        public static IDownloadManager Current { get; } = new Downloads();

        /// <summary>Fetches each file over the device's network; on completion the device broadcasts ACTION_DOWNLOAD_COMPLETE.</summary>
        sealed class Downloads : IDownloadManager
        {
            public Func<IDownloadFile, string> PathNameForDownloadedFile { get; set; }

            public IDownloadFile CreateDownloadFile(string url) => new File { Url = url };

            public void Start(IDownloadFile file, bool mobileNetworkAllowed)
            {
                var download = (File)file;
                var path = PathNameForDownloadedFile(file);
                download.Status = DownloadFileStatus.PENDING;
                Interlocked.Increment(ref Device.Busy);
                Task.Run(async () =>
                {
                    try
                    {
                        download.Status = DownloadFileStatus.RUNNING;
                        using var client = Device.Network?.CreateClient() ?? new System.Net.Http.HttpClient();
                        var bytes = await client.GetByteArrayAsync(download.Url, download.Cancel.Token);
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                        await System.IO.File.WriteAllBytesAsync(path, bytes);
                        download.Status = DownloadFileStatus.COMPLETED;
                        Device.SendBroadcast(new Intent(Android.App.DownloadManager.ActionDownloadComplete));
                    }
                    catch (Exception)
                    {
                        if (download.Status != DownloadFileStatus.CANCELED) download.Status = DownloadFileStatus.FAILED;
                    }
                    finally
                    {
                        Interlocked.Decrement(ref Device.Busy);
                    }
                });
            }

            public void Abort(IDownloadFile file)
            {
                var download = (File)file;
                download.Status = DownloadFileStatus.CANCELED;
                download.Cancel.Cancel();
            }
        }

        sealed class File : IDownloadFile
        {
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            public string Url { get; set; }
            public DownloadFileStatus Status { get; set; } = DownloadFileStatus.INITIALIZED;
        }
    }
}

namespace ImageViews.Photo
{
    public class PhotoView : ImageView
    {
        public PhotoView(Context context) : base(context) { }
        public PhotoView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
    }

    public class ScaleChangedEventArgs : EventArgs
    {
        public float ScaleFactor { get; set; }
    }
}

namespace ImageViews.Rounded
{
    public class RoundedImageView : ImageView
    {
        public RoundedImageView(Context context) : base(context) { }
        public RoundedImageView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
    }
}

namespace Drabelix.Xamarin.Common.UI
{
    public static class CommonUtils
    {
        public static bool IsPackageInstalled(Context context, string packageName)
        {
            try
            {
                context.PackageManager.GetPackageInfo(packageName, 0);
                return true;
            }
            catch (Android.Content.PM.PackageManager.NameNotFoundException)
            {
                return false;
            }
        }

        public static int GetSoftKeyNavigationBarHeight(Activity activity) => 48;

        public static async Task<Bitmap> GetImageBitmapFromUrlAsync(string url)
        {
            try
            {
                using var client = Host.Device.Network?.CreateClient() ?? new System.Net.Http.HttpClient();
                var pixels = SKBitmap.Decode(await client.GetByteArrayAsync(url));
                return pixels == null ? null : new Bitmap(pixels) { Source = url.Split('?')[0] };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsFileExistsAndValid(string path) => !string.IsNullOrEmpty(path) && System.IO.File.Exists(path) && new FileInfo(path).Length > 0;

        /// <summary>Android's own light status bar; nothing the app reads back.</summary>
        public static void SetLightTheme(Activity activity) { }

        public static void ShareText(Context context, string text, string subject) =>
            Send(new Intent(Intent.ActionSend).SetType("text/plain").PutExtra(Intent.ExtraText, text).PutExtra(Intent.ExtraSubject, subject));

        public static void ShareImage(Context context, Android.Net.Uri uri, string subject) =>
            Send(new Intent(Intent.ActionSend).SetType("image/*").PutExtra(Intent.ExtraStream, uri).PutExtra(Intent.ExtraSubject, subject).AddFlags(ActivityFlags.GrantReadUriPermission));

        public static void ShareVideo(Context context, Android.Net.Uri uri, string subject) =>
            Send(new Intent(Intent.ActionSend).SetType("video/*").PutExtra(Intent.ExtraStream, uri).PutExtra(Intent.ExtraSubject, subject).AddFlags(ActivityFlags.GrantReadUriPermission));

        /// <summary>Shares go through the system's chooser, another app.</summary>
        static void Send(Intent intent)
        {
            lock (Host.Device.SentIntents) Host.Device.SentIntents.Add(intent);
        }

        public static void SaveImage(Bitmap bitmap, string path)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var format = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
            using var data = bitmap.Pixels.Encode(format, 90);
            using var stream = System.IO.File.Create(path);
            data.SaveTo(stream);
        }

        /// <summary>Saves a copy scaled down to at most 200 pixels a side.</summary>
        public static void SaveThumbnail(Bitmap bitmap, string path)
        {
            float scale = Math.Min(1f, 200f / Math.Max(bitmap.Width, bitmap.Height));
            var size = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
            SaveImage(new Bitmap(bitmap.Pixels.Resize(size, new SKSamplingOptions(SKFilterMode.Linear))), path);
        }

        public static void CreateNoMediaFile(string folder)
        {
            Directory.CreateDirectory(folder);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, ".nomedia"), new byte[0]);
        }

        public static void DeleteNoMediaFile(string folder) => System.IO.File.Delete(System.IO.Path.Combine(folder, ".nomedia"));

        public static void RateApp(Context context, string packageName)
        {
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + packageName));
            intent.AddFlags(ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
    }
}

namespace Drabelix.Xamarin.Common.UI.Device
{
    public static class DeviceUtils
    {
        public static bool IsScreenRotationOn(Context context) => true;

        /// <summary>Locks the current activity to its present orientation.</summary>
        public static void LockOrientation()
        {
            var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            if (activity != null) activity.RequestedOrientation = Host.Device.Landscape ? Android.Content.PM.ScreenOrientation.Landscape : Android.Content.PM.ScreenOrientation.Portrait;
        }
    }

    public static class SdkUtils
    {
        public static bool HasIceCreamSandwich() => Host.Device.SdkInt >= 14;
    }
}

namespace Drabelix.Xamarin.Common.UI.Media
{
    /// <summary>Drives a VideoView: start/pause, seek by 5 seconds, and reports the times as mm:ss.</summary>
    public class VideoViewPlayer
    {
        const int Step = 5000;
        readonly VideoView _videoView;
        readonly Action _onStarted;
        readonly Action _onPaused;
        readonly Action<string> _onTotal;
        readonly Action<string> _onCurrent;
        readonly SeekBar _seekBar;

        public VideoViewPlayer(Activity activity, VideoView videoView, Action onStarted, Action onPaused, Action<string> onTotal, Action<string> onCurrent, SeekBar seekBar)
        {
            _videoView = videoView;
            _onStarted = onStarted;
            _onPaused = onPaused;
            _onTotal = onTotal;
            _onCurrent = onCurrent;
            _seekBar = seekBar;
        }

        static string Time(int ms) => TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString(@"mm\:ss");

        void Report()
        {
            _onTotal?.Invoke(Time(_videoView.Duration));
            _onCurrent?.Invoke(Time(_videoView.CurrentPosition));
            if (_seekBar != null)
            {
                _seekBar.Max = Math.Max(0, _videoView.Duration);
                _seekBar.Progress = _videoView.CurrentPosition;
            }
        }

        public void ToggleStart()
        {
            if (_videoView.IsPlaying)
            {
                _videoView.Pause();
                _onPaused?.Invoke();
            }
            else
            {
                _videoView.Start();
                _onStarted?.Invoke();
            }
            Report();
        }

        public void DisplayFirstFrame()
        {
            _videoView.SeekTo(1);
            Report();
        }

        public void Forward()
        {
            _videoView.SeekTo(_videoView.CurrentPosition + Step);
            Report();
        }

        public void Backward()
        {
            _videoView.SeekTo(_videoView.CurrentPosition - Step);
            Report();
        }

        public void Stop()
        {
            _videoView.StopPlayback();
            _onPaused?.Invoke();
            Report();
        }
    }
}

namespace Drabelix.Xamarin.Common.IAP
{
    public enum InAppPurchaseResult { NotPurchased, Purchased, Canceled, Failed, ConsumedSuccessfully, NothingToConsume }

    /// <summary>The billing stand-in: a store that answers unpaid. Only a test's own call sets it to purchased.</summary>
    public class InAppPurchaseManager
    {
        static bool _purchased;
        public static int PurchaseAttempts;

        public static InAppPurchaseManager Instance { get; } = new InAppPurchaseManager();

        internal static void SetPurchasedForTest(bool purchased) { _purchased = purchased; }

        public Task<InAppPurchaseResult> IsPurchasedAsync(string productId, bool log) =>
            Task.FromResult(_purchased ? InAppPurchaseResult.Purchased : InAppPurchaseResult.NotPurchased);

        public Task<InAppPurchaseResult> PurchaseAsync(string productId, bool log)
        {
            Interlocked.Increment(ref PurchaseAttempts);
            return Task.FromResult(_purchased ? InAppPurchaseResult.Purchased : InAppPurchaseResult.Canceled);
        }

        public Task<InAppPurchaseResult> ConsumeAsync(string productId, bool log)
        {
            if (!_purchased) return Task.FromResult(InAppPurchaseResult.NothingToConsume);
            _purchased = false;
            return Task.FromResult(InAppPurchaseResult.ConsumedSuccessfully);
        }
    }
}

namespace IAP
{
    public static class IAPAndroidAppHelper
    {
        /// <summary>Hands a store activity's result to the billing client; the stand-in store has none pending.</summary>
        public static void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
    }
}
