// Stand-in for an Android device: the host that creates the app's activities, services and
// receivers and calls them, with one UI thread, storage, settings, dialogs, toasts and notifications.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;

namespace Host
{
    /// <summary>The device's one UI thread, with its SynchronizationContext.</summary>
    public sealed class UiLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread _thread;
        volatile bool _busy;
        public DateTime LastWork = DateTime.UtcNow;

        public UiLoop()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "ui" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;
        public bool Idle => _queue.Count == 0 && !_busy;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent) { d(state); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
            done.Wait();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public override SynchronizationContext CreateCopy() => this;

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (d, state) in _queue.GetConsumingEnumerable())
            {
                _busy = true;
                try { d(state); }
                catch (Exception e) { Device.Crash(e); }
                finally { _busy = false; LastWork = DateTime.UtcNow; }
            }
        }
    }

    public static class Device
    {
        public static string Root;
        public static int SdkInt = 28;
        public static string Manufacturer = "Google";
        public static SiteProxy Network;
        public static Assembly App;
        public static UiLoop Ui;
        public static Android.App.Application AppContext;
        public static bool Landscape;
        public static int Busy;

        public static readonly List<Activity> Activities = new List<Activity>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly List<string> Toasts = new List<string>();
        public static readonly List<Intent> SentIntents = new List<Intent>();
        public static readonly List<string> Crashes = new List<string>();
        public static readonly Dictionary<int, Notification> Notifications = new Dictionary<int, Notification>();
        public static readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
        public static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        public static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();
        public static readonly Dictionary<Android.Media.Stream, int> Volumes = new Dictionary<Android.Media.Stream, int> { [Android.Media.Stream.Music] = 7 };
        public static ClipboardManager Clipboard = new ClipboardManager();
        public static PermissionPrompt Prompt;
        public static Android.Support.V7.Widget.PopupMenu Popup;

        public static string ExternalStorage => Path.Combine(Root, "sdcard");
        public static string DataDir => Path.Combine(Root, "data");
        public static string ResDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

        /// <summary>Starts the device on a storage root, with the app's assembly loaded.</summary>
        public static void Start(string root, Assembly app, int sdk = 28, string manufacturer = "Google", SiteProxy network = null)
        {
            Root = Path.GetFullPath(root);
            App = app;
            SdkInt = sdk;
            Manufacturer = manufacturer;
            Directory.CreateDirectory(ExternalStorage);
            Directory.CreateDirectory(DataDir);
            Network = network;
            network?.Apply();
            Ui ??= new UiLoop();
            Res.Load();
            AppContext = new Android.App.Application();
        }

        /// <summary>Forgets what runs on the device (activities, services, dialogs...), as a reboot would.</summary>
        public static void Reset()
        {
            Ui.Send(_ =>
            {
                foreach (var service in Services.Values.ToList()) { service.OnDestroy(); service.Dispose(); }
                Activities.Clear(); Dialogs.Clear(); Toasts.Clear(); SentIntents.Clear(); Crashes.Clear();
                Notifications.Clear(); Channels.Clear(); Services.Clear(); Receivers.Clear();
                Clipboard = new ClipboardManager(); Prompt = null; Popup = null; Landscape = false;
                Runner._toastsShown = Runner._intentsShown = Runner._crashesShown = 0;
                Volumes.Clear(); Volumes[Android.Media.Stream.Music] = 7;
                Prefs.Reload();
            }, null);
        }

        public static void Crash(Exception e)
        {
            lock (Crashes) Crashes.Add(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
        }

        public static void Post(Action action) => Ui.Post(_ => action(), null);

        public static void Run(Action action) => Ui.Send(_ => action(), null);

        /// <summary>Waits until the UI thread and the thread pool have been quiet for a while, bounded.</summary>
        public static void WaitIdle(double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            var quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
                bool quiet = Ui.Idle && Busy == 0 && ThreadPool.PendingWorkItemCount == 0;
                if (!quiet) { quietSince = DateTime.UtcNow; continue; }
                var since = Ui.LastWork > quietSince ? Ui.LastWork : quietSince;
                if (DateTime.UtcNow - since > TimeSpan.FromMilliseconds(400)) return;
            }
        }

        public static Activity Top => Activities.LastOrDefault();

        // ---- activities ----

        public static void StartActivity(Context from, Intent intent)
        {
            var type = intent.Component ?? Resolve(intent);
            if (type == null)
            {
                if (intent.Package != null && !Packages.IsInstalled(intent.Package))
                {
                    throw new ActivityNotFoundException("No Activity found to handle " + intent);
                }
                lock (SentIntents) SentIntents.Add(intent);
                return;
            }
            Post(() => Launch(type, intent, null));
        }

        static Type Resolve(Intent intent)
        {
            if (intent.Package != null && intent.Package != Manifest.Package) return null;
            foreach (var type in App.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t)))
            {
                foreach (var filter in type.GetCustomAttributes<IntentFilterAttribute>())
                {
                    if (Matches(filter, intent)) return type;
                }
            }
            return null;
        }

        static bool Matches(IntentFilterAttribute filter, Intent intent)
        {
            // Only the action, the categories and the MIME type are checked. A filter without the
            // DEFAULT category still matches an implicit intent here, and so does a filter with no
            // data type when the intent carries a type; Android rejects both. The intent's data
            // URI is never checked.
            if (!filter.Actions.Contains(intent.Action)) return false;
            if (filter.DataMimeType != null && !MimeMatches(filter.DataMimeType, intent.Type)) return false;
            var categories = filter.Categories ?? new string[0];
            return intent.Categories.All(categories.Contains);
        }

        static bool MimeMatches(string pattern, string type)
        {
            if (type == null) return false;
            if (pattern.EndsWith("/*")) return type.StartsWith(pattern.Substring(0, pattern.Length - 1));
            return pattern == type;
        }

        public static Activity Launch(Type type, Intent intent, Bundle state)
        {
            var below = Top;
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            Activities.Add(activity);
            below?.PerformPause();
            activity.PerformCreate(state);
            if (activity.IsFinishing)
            {
                Activities.Remove(activity);
                Top?.PerformResume();
                return activity;
            }
            activity.PerformResume();
            activity.PerformCreateOptionsMenu();
            return activity;
        }

        public static void Finish(Activity activity)
        {
            if (!Activities.Contains(activity)) return;
            bool wasTop = Top == activity;
            if (activity.Resumed) activity.PerformPause();
            Activities.Remove(activity);
            Dialogs.RemoveAll(d => d.Owner == activity);
            activity.PerformDestroy();
            if (wasTop) Top?.PerformResume();
        }

        public static void Recreate(Activity activity)
        {
            int index = Activities.IndexOf(activity);
            if (index < 0) return;
            var state = new Bundle();
            // The state is saved here before the pause. Android saves it after onPause, and from
            // API 28 after onStop.
            activity.PerformSaveInstanceState(state);
            if (activity.Resumed) activity.PerformPause();
            Dialogs.RemoveAll(d => d.Owner == activity);
            activity.PerformDestroy();
            var fresh = (Activity)Activator.CreateInstance(activity.GetType());
            fresh.Intent = activity.Intent;
            Activities[index] = fresh;
            fresh.PerformCreate(state);
            if (fresh.IsFinishing) { Finish(fresh); return; }
            if (Top == fresh) fresh.PerformResume();
            fresh.PerformCreateOptionsMenu();
        }

        public static void Rotate()
        {
            Landscape = !Landscape;
            foreach (var activity in Activities.ToList())
            {
                var attribute = activity.GetType().GetCustomAttribute<ActivityAttribute>();
                // Here the Orientation flag alone keeps the activity alive. On Android, apps
                // targeting API 13 or later must also declare ScreenSize, or the activity is still
                // recreated.
                if (attribute != null && attribute.ConfigurationChanges.HasFlag(Android.Content.PM.ConfigChanges.Orientation))
                    activity.OnConfigurationChanged(activity.Resources.Configuration);
                else
                    Recreate(activity);
            }
        }

        // ---- services and broadcasts ----

        public static void StartService(Intent intent)
        {
            Post(() =>
            {
                if (!Services.TryGetValue(intent.Component, out var service))
                {
                    service = (Service)Activator.CreateInstance(intent.Component);
                    Services[intent.Component] = service;
                    service.OnCreate();
                }
                // The flags are always 0 and the start id is always 1. Android gives each start
                // request its own, increasing start id.
                service.OnStartCommand(intent, 0, 1);
            });
        }

        public static bool StopService(Intent intent)
        {
            if (!Services.TryGetValue(intent.Component, out var running)) return false;
            Post(() =>
            {
                if (!Services.Remove(intent.Component, out var service)) return;
                // As on Android, onDestroy ends the service; nothing disposes its managed peer.
                service.OnDestroy();
                service.StopForeground(true);
            });
            return true;
        }

        public static void SendBroadcast(Intent intent)
        {
            Post(() =>
            {
                foreach (var (receiver, filter) in Receivers.ToList())
                {
                    if (filter.Action == intent.Action) receiver.OnReceive(Top ?? (Context)AppContext, intent);
                }
                foreach (var type in App.GetTypes().Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    if (type.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
                    {
                        ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(AppContext, intent);
                    }
                }
            });
        }

        // ---- dialogs, toasts, notifications ----

        public static void Toast(string text)
        {
            lock (Toasts) Toasts.Add(text);
        }

        /// <summary>Shows a notification as NotificationManager does: from API 26 (O) on, not when its channel was never created.</summary>
        public static bool Notify(int id, Notification notification)
        {
            if (SdkInt >= 26 && !Channels.ContainsKey(notification.ChannelId ?? "")) return false;
            Notifications[id] = notification;
            return true;
        }
    }

    /// <summary>The device's own permission dialog.</summary>
    public sealed class PermissionPrompt
    {
        public Activity Activity;
        public string[] Permissions;
        public int RequestCode;

        public void Answer(bool allow)
        {
            Device.Prompt = null;
            if (allow) foreach (var permission in Permissions) Packages.Grant(permission);
            var results = Permissions.Select(_ => allow ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied).ToArray();
            Activity.OnRequestPermissionsResult(RequestCode, Permissions, results);
            Activity.PerformResume();
        }
    }
}
