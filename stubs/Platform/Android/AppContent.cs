// Stand-in for the Android platform: Android.App and Android.Content, run by the device in Host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Host;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string ClipboardService = "clipboard";
        public const string SearchService = "search";

        public int ThemeResId;

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AudioService: return new Android.Media.AudioManager();
                case NotificationService: return new Android.App.NotificationManager();
                case ClipboardService: return Device.Clipboard;
                case SearchService: return new Android.App.SearchManager();
                default: return null;
            }
        }

        public string GetString(int resId) => Host.Res.GetString(resId);
        public virtual void StartActivity(Intent intent) => Device.StartActivity(this, intent);
        /// <summary>
        /// Returns an empty ComponentName here, while Android gives the started service's
        /// component, or null when no such service exists.
        /// </summary>
        public ComponentName StartService(Intent intent) { Device.StartService(intent); return new ComponentName(); }
        /// <summary>
        /// Only starts the service here; Android also expects the service to call StartForeground
        /// soon after, which this stub does not check.
        /// </summary>
        public ComponentName StartForegroundService(Intent intent) => StartService(intent);
        public bool StopService(Intent intent) => Device.StopService(intent);
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Run(() => Device.Receivers.Add((receiver, filter)));
            // Always returns null here, while Android returns the first sticky broadcast that
            // matches the filter, if there is one.
            return null;
        }
        public void UnregisterReceiver(BroadcastReceiver receiver) => Device.Run(() => Device.Receivers.RemoveAll(r => r.Receiver == receiver));
        public void SendBroadcast(Intent intent) => Device.SendBroadcast(intent);
        public virtual void SetTheme(int resId) { ThemeResId = resId; }
        public PackageManager PackageManager => new PackageManager();
        public string PackageName => Host.Manifest.Package;
        public Context ApplicationContext => Device.AppContext;
        public Android.Content.Res.Resources Resources => new Android.Content.Res.Resources();
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper(Context context) { BaseContext = context; }
        public Context BaseContext { get; }
    }

    public class ComponentName : Java.Lang.Object { }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraStream = "android.intent.extra.STREAM";

        public string Action;
        public Android.Net.Uri Data;
        public string Type;
        public string Package;
        public Type Component;
        public ActivityFlags Flags;
        public readonly List<string> Categories = new List<string>();
        public readonly Dictionary<string, object> Extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        /// <summary>
        /// The context argument is ignored and only the class is kept, while Android builds the
        /// component from the context's package and the class.
        /// </summary>
        public Intent(Context context, Type type) { Component = type; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri uri) { Data = uri; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri uri, string type) { Data = uri; Type = type; return this; }
        public Intent SetPackage(string package) { Package = package; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, IParcelable value) { Extras[name] = value; return this; }
        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) { Extras[name] = value.ToList(); return this; }
        public string GetStringExtra(string name) => Extras.TryGetValue(name, out var v) ? v as string : null;
        public bool GetBooleanExtra(string name, bool fallback) => Extras.TryGetValue(name, out var v) && v is bool b ? b : fallback;
        public int GetIntExtra(string name, int fallback) => Extras.TryGetValue(name, out var v) && v is int i ? i : fallback;

        /// <summary>
        /// Formats differently from Android's Intent.ToString. For example, an ActionSend intent
        /// with ExtraText "hi" prints as "action=android.intent.action.SEND text=hi". Extra names
        /// lose their android.intent.extra. prefix, and list extras appear in square brackets.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string> { "action=" + Action };
            if (Data != null) parts.Add("data=" + Data);
            if (Type != null) parts.Add("type=" + Type);
            if (Package != null) parts.Add("package=" + Package);
            if (Flags != 0) parts.Add("flags=" + Flags);
            foreach (var extra in Extras)
                parts.Add(extra.Key.Replace("android.intent.extra.", "") + "=" + (extra.Value is System.Collections.IEnumerable list && !(extra.Value is string) ? "[" + string.Join(", ", list.Cast<object>()) + "]" : extra.Value));
            return string.Join(" ", parts);
        }
    }

    [Flags]
    public enum ActivityFlags { SingleTop = 0x20000000, ClearTop = 0x4000000, NewTask = 0x10000000, GrantReadUriPermission = 1 }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Action = action; }
        public string Action { get; }
    }

    public class ClipboardManager : Java.Lang.Object
    {
        ClipData _clip;
        public event EventHandler PrimaryClipChanged;

        public ClipData PrimaryClip
        {
            get => _clip;
            set { _clip = value; PrimaryClipChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> _items = new List<Item>();
        public ClipData(string text) { _items.Add(new Item(text)); }
        public int ItemCount => _items.Count;
        public Item GetItemAt(int index) => _items[index];

        public class Item : Java.Lang.Object
        {
            public Item(string text) { Text = text; }
            public string Text { get; }
        }
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface ISharedPreferences { }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
    public enum Permission { Denied = -1, Granted = 0 }
    public enum SignatureResult { NoMatch = -3, Match = 0 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, Sensor = 4, Locked = 14 }
    [Flags] public enum PackageInfoFlags { None = 0 }

    public class PackageManager : Java.Lang.Object
    {
        public SignatureResult CheckSignatures(string package1, string package2)
        {
            // Compares package names instead of signing certificates. Two different installed
            // packages never match here, while on Android packages signed with the same key do.
            if (!Packages.IsInstalled(package1) || !Packages.IsInstalled(package2)) return SignatureResult.NoMatch;
            return package1 == package2 ? SignatureResult.Match : SignatureResult.NoMatch;
        }

        /// <summary>
        /// The package argument is ignored and only whether the permission has been granted counts,
        /// whereas Android checks the named package.
        /// </summary>
        public Permission CheckPermission(string permission, string package) => Packages.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public PackageInfo GetPackageInfo(string package, PackageInfoFlags flags)
        {
            if (package == Host.Manifest.Package) return new PackageInfo { VersionName = Host.Manifest.VersionName, VersionCode = Host.Manifest.VersionCode };
            // Any other installed package reports a fixed version name 1.0 and version code 1
            // here, not its real version as on Android.
            if (Packages.IsInstalled(package)) return new PackageInfo { VersionName = "1.0", VersionCode = 1 };
            throw new NameNotFoundException(package);
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined, Portrait, Landscape }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation => Device.Landscape ? Orientation.Landscape : Orientation.Portrait;
    }

    public class Resources : Java.Lang.Object
    {
        public Configuration Configuration => new Configuration();

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.App
{
    using Android.Content;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public Type ParentActivity { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Value { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application() : base(null) { }
        public static Context Context => Device.AppContext;
        public static System.Threading.SynchronizationContext SynchronizationContext => Device.Ui;
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Activity : ContextWrapper
    {
        Intent _intent;
        public Activity() : base(null) { }

        public bool IsFinishing { get; private set; }
        public bool Resumed { get; private set; }
        public View ContentView { get; private set; }
        public Host.Menu OptionsMenu { get; private set; }
        public Android.Support.V7.View.ActionMode ActionMode { get; internal set; }
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public Intent Intent { get => _intent; set => _intent = value; }
        public Window Window { get; } = new Window();
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public ComponentName ComponentName => new ComponentName();
        public Application Application => (Application)Device.AppContext;

        public string Title
        {
            get
            {
                var label = GetType().GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().FirstOrDefault()?.Label;
                return string.IsNullOrEmpty(label) ? "" : Res.Text(label);
            }
        }

        internal virtual void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformResume() { if (!Resumed && !IsFinishing) { Resumed = true; OnResume(); } }
        internal void PerformPause() { if (Resumed) { Resumed = false; OnPause(); } }
        internal void PerformDestroy() { IsFinishing = true; OnDestroy(); }
        internal void PerformSaveInstanceState(Bundle state) => OnSaveInstanceState(state);

        internal void PerformCreateOptionsMenu()
        {
            var menu = new Host.Menu(this);
            if (OnCreateOptionsMenu(menu)) OptionsMenu = menu;
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        public virtual void OnBackPressed() => Finish();
        public virtual bool OnCreateOptionsMenu(IMenu menu) => false;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

        public void SetContentView(int layoutResId)
        {
            ContentView = new Android.Widget.FrameLayout(this) { Id = Android.Resource.Id.Content };
            ((ViewGroup)ContentView).AddView(Res.Inflate(this, layoutResId, (ViewGroup)ContentView));
        }

        public T FindViewById<T>(int id) where T : View => ContentView?.FindViewById<T>(id);
        public View FindViewById(int id) => ContentView?.FindViewById(id);
        /// <summary>
        /// Empty here, so no transition animation is played, unlike Android.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }

        public void Finish()
        {
            IsFinishing = true;
            Device.Post(() => Device.Finish(this));
        }

        public void FinishAffinity()
        {
            // Finishes every activity on the device here, whatever its task or affinity. Android
            // finishes only the activities below this one in its task that share its affinity.
            Device.Post(() => { foreach (var activity in Device.Activities.ToList()) { activity.IsFinishing = true; Device.Finish(activity); } });
        }

        public void Recreate() => Device.Post(() => Device.Recreate(this));

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Device.Post(() =>
            {
                PerformPause();
                Device.Prompt = new PermissionPrompt { Activity = this, Permissions = permissions, RequestCode = requestCode };
            });
        }
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() : base(null) { }
        public int ForegroundId;

        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public abstract IBinder OnBind(Intent intent);
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public void StartForeground(int id, Notification notification)
        {
            ForegroundId = id;
            // Android stops the app when a foreground service's notification has no channel (API 26 on).
            Device.Run(() => { if (!Device.Notify(id, notification)) throw new Java.Lang.RuntimeException("Bad notification for startForeground: invalid channel for service notification"); });
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundId != 0) Device.Run(() => Device.Notifications.Remove(ForegroundId));
            ForegroundId = 0;
        }
    }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }
    [Flags] public enum StartCommandFlags { None = 0 }

    public class Dialog : Java.Lang.Object
    {
        public Activity Owner;
        public string Title;
        public string Message;
        public string Icon;
        public View View;
        public bool Cancelable = true;
        public readonly Dictionary<string, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new Dictionary<string, (string, EventHandler<DialogClickEventArgs>)>();

        public Window Window { get; } = new Window();

        public void Show()
        {
            Device.Run(() =>
            {
                Owner = Device.Top;
                if (!Device.Dialogs.Contains(this)) Device.Dialogs.Add(this);
            });
        }

        public void Dismiss() => Device.Run(() => Device.Dialogs.Remove(this));

        /// <summary>A press on one of its buttons: the handler runs on the UI thread, then the dialog closes.</summary>
        public void Press(string which)
        {
            var button = Buttons[which];
            button.Handler?.Invoke(this, new DialogClickEventArgs(which == "positive" ? -1 : which == "negative" ? -2 : -3));
            Dismiss();
        }

        internal void SetButton(string which, int textId, EventHandler<DialogClickEventArgs> handler) => Buttons[which] = (Res.GetString(textId), handler);
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            readonly Context _context;
            protected readonly AlertDialog Dialog = new AlertDialog();

            public Builder(Context context) { _context = context; }
            /// <summary>
            /// The theme is ignored here, unlike Android, which styles the dialog with it.
            /// </summary>
            public Builder(Context context, int themeResId) { _context = context; }

            public Builder SetIcon(int iconId) { Dialog.Icon = Res.Name(iconId); return this; }
            public Builder SetTitle(int titleId) { Dialog.Title = Res.GetString(titleId); return this; }
            public Builder SetMessage(int messageId) { Dialog.Message = Res.GetString(messageId); return this; }
            public Builder SetMessage(string message) { Dialog.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { Dialog.Cancelable = cancelable; return this; }
            public Builder SetView(View view) { Dialog.View = view; return this; }
            public Builder SetView(int layoutResId) { Dialog.View = Res.Inflate(_context, layoutResId, null); return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) { Dialog.SetButton("positive", textId, handler); return this; }
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) { Dialog.SetButton("negative", textId, handler); return this; }
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) { Dialog.SetButton("neutral", textId, handler); return this; }
            /// <summary>
            /// Returns the same dialog on every call here, while Android builds a new dialog each
            /// time Create is called.
            /// </summary>
            public AlertDialog Create() => Dialog;
            public AlertDialog Show() { Dialog.Show(); return Dialog; }
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId;
        public string SmallIcon;
        public string ContentText;
        public bool Ongoing;
        public bool AutoCancel;
        public PendingIntent ContentIntent;
    }

    public enum NotificationImportance { Low = 2, Default = 3 }
    public enum NotificationVisibility { Private = 0, Public = 1 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public bool ShowBadge { get; private set; } = true;
        public void SetShowBadge(bool show) { ShowBadge = show; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Replaces any channel with the same id here. Android keeps an existing channel and its
        /// importance, and updates only fields such as its name.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) => Device.Run(() => Device.Channels[channel.Id] = channel);
    }

    [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x8000000 }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent;
        /// <summary>
        /// The request code and flags are ignored, and each call gives a new PendingIntent. Android
        /// can hand back an existing matching one and applies UpdateCurrent to its extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { Intent = intent };
    }

    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
    }

    public class SearchManager : Java.Lang.Object
    {
        /// <summary>
        /// Always gives an empty SearchableInfo here, while Android returns null for an activity
        /// without searchable metadata.
        /// </summary>
        public SearchableInfo GetSearchableInfo(ComponentName componentName) => new SearchableInfo();
    }

    public class SearchableInfo : Java.Lang.Object { }
}
