// Stand-in for the user and the screen of the device: runs one command a line (launch, tap, menu,
// button...) on the UI thread, waits until the app is idle, and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.Preferences;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Host
{
    public static class Runner
    {
        internal static int _toastsShown, _intentsShown, _crashesShown;

        /// <summary>Runs one command, waits until the app is idle, and returns the screen print.</summary>
        public static string Execute(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Print();
            var command = words[0];
            var rest = words.Length > 1 ? words[1] : "";
            string error = null;
            try
            {
                if (command == "wait") Thread.Sleep(TimeSpan.FromSeconds(rest == "" ? 1 : double.Parse(rest)));
                else if (command != "screen") Device.Run(() => Do(command, rest));
            }
            catch (Exception e)
            {
                error = (e is TargetInvocationException t ? t.InnerException : e).Message;
            }
            Device.WaitIdle();
            return (error == null ? "" : "! " + error + "\n") + Print();
        }

        static void Do(string command, string rest)
        {
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "launch":
                    if (Device.Activities.Count == 0)
                    {
                        var main = Device.App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                        Device.StartActivity(Device.AppContext, new Intent(Device.AppContext, main) { Action = "android.intent.action.MAIN" }.AddCategory("android.intent.category.LAUNCHER"));
                    }
                    break;
                case "share":
                    Device.StartActivity(Device.AppContext, new Intent(Intent.ActionSend).SetType("text/plain").PutExtra(Intent.ExtraText, rest));
                    break;
                case "clip": Device.Clipboard.PrimaryClip = new ClipData(rest); break;
                // On a device only the system may send ACTION_BOOT_COMPLETED, and only after a
                // restart; here the command delivers it whenever it is run.
                case "boot": Device.SendBroadcast(new Intent(Intent.ActionBootCompleted)); break;
                case "install": Packages.Install(rest); break;
                case "tap": Tap(Find(args), false); break;
                case "longtap": Tap(Find(args), true); break;
                case "type": Type(args[0], rest.Length > args[0].Length ? rest.Substring(args[0].Length + 1) : ""); break;
                case "menu": Menu(args[0]); break;
                case "pref":
                    var fragments = ((Android.Support.V4.App.FragmentActivity)Device.Top).Fragments.OfType<PreferenceFragmentCompat>();
                    (fragments.Select(f => f.FindPreference(rest)).FirstOrDefault(p => p != null && p.Visible) ?? throw new Exception("no preference " + rest)).PerformClick();
                    break;
                case "button": (TopDialog ?? throw new Exception("no dialog")).Press(rest); break;
                case "check":
                    var box = (CompoundButton)(TopDialog?.View?.Tree.FirstOrDefault(v => v.Shown && Res.Name(v.Id) == rest) ?? throw new Exception("no checkbox " + rest));
                    box.Checked = !box.Checked;
                    break;
                case "allow": (Device.Prompt ?? throw new Exception("no permission prompt")).Answer(true); break;
                case "deny": (Device.Prompt ?? throw new Exception("no permission prompt")).Answer(false); break;
                case "swipe": Swipe(rest); break;
                case "back": Back(); break;
                case "rotate": Device.Rotate(); break;
                default: throw new Exception("unknown command " + command);
            }
        }

        static Dialog TopDialog => Device.Dialogs.LastOrDefault();

        /// <summary>What the user can touch: the top dialog when one is open, else the top activity.</summary>
        static IEnumerable<View> Touchable => TopDialog != null ? TopDialog.View?.Tree ?? Enumerable.Empty<View>() : Visible(Device.Top?.ContentView);

        static IEnumerable<View> Visible(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible) yield break;
            yield return view;
            var children = view is ViewPager pager ? new[] { pager.CurrentPage } : view.Children;
            if (view is DrawerLayout drawer && !drawer.Open) children = children.Where(c => !(c is Android.Support.Design.Widget.NavigationView));
            foreach (var child in children.SelectMany(Visible)) yield return child;
        }

        static View Find(string[] args)
        {
            var index = args.Length > 1 ? int.Parse(args[1]) : 0;
            return Touchable.Where(v => v.Shown && Res.Name(v.Id) == args[0]).ElementAtOrDefault(index) ?? throw new Exception("no view " + string.Join(" ", args));
        }

        static void Tap(View view, bool longTap)
        {
            if (!view.Enabled) return;
            if (longTap) { view.PerformLongClick(); return; }
            if (view is CompoundButton button) button.Checked = !button.Checked;
            // As Android's touch dispatch: a view that takes no clicks (no listener, not a button) leaves the touch to its parent.
            if (!view.PerformClick() && !(view is Button) && !(view is ImageButton) && view.Parent != null) Tap(view.Parent, false);
        }

        static void Type(string id, string text)
        {
            var search = Device.Top?.OptionsMenu?.Items.FirstOrDefault(i => Res.Name(i.ItemId) == id)?.ActionView as Android.Support.V7.Widget.SearchView;
            if (search != null) { search.SetQuery(text, false); return; }
            ((TextView)Find(new[] { id })).Text = text;
        }

        static void Menu(string id)
        {
            var top = Device.Top;
            bool Is(IMenuItem item) => Res.Name(item.ItemId) == id && ((MenuItem)item).Visible;
            var mode = top?.ActionMode?.Menu.Items.FirstOrDefault(Is);
            if (mode != null) { top.ActionMode.Select(mode); return; }
            var popup = ((Host.Menu)Device.Popup?.Menu)?.Items.FirstOrDefault(Is);
            if (popup != null) { Device.Popup.Select(popup); return; }
            foreach (var navigation in Visible(top?.ContentView).OfType<Android.Support.Design.Widget.NavigationView>())
            {
                var item = ((Host.Menu)navigation.Menu).Items.FirstOrDefault(Is);
                if (item != null) { navigation.Select(item); return; }
            }
            var option = top?.OptionsMenu?.Items.FirstOrDefault(Is) ?? throw new Exception("no menu item " + id);
            if (option.ActionView != null) option.ExpandActionView();
            else top.OnOptionsItemSelected(option);
        }

        static void Swipe(string direction)
        {
            if (direction == "down")
            {
                Visible(Device.Top?.ContentView).OfType<SwipeRefreshLayout>().First().Pull();
                return;
            }
            var pager = Visible(Device.Top?.ContentView).OfType<ViewPager>().FirstOrDefault() ?? throw new Exception("no pager");
            pager.CurrentItem += direction == "left" ? 1 : -1;
        }

        static void Back()
        {
            if (Device.Prompt != null) { Device.Prompt.Answer(false); return; }
            if (TopDialog != null) { if (TopDialog.Cancelable) TopDialog.Dismiss(); return; }
            if (Device.Popup != null) { Device.Popup = null; return; }
            if (Device.Top?.ActionMode != null) { Device.Top.ActionMode.Finish(); return; }
            Device.Top?.OnBackPressed();
        }

        // ---- the screen print ----

        public static string Print()
        {
            var text = new StringBuilder();
            Device.Run(() =>
            {
                var top = Device.Top;
                if (top == null) text.AppendLine("(home screen: no activity of the app)");
                else
                {
                    var theme = top.ThemeResId != 0 ? Res.Name(top.ThemeResId) : top.GetType().GetCustomAttribute<ActivityAttribute>()?.Theme?.Split('/').Last();
                    text.AppendLine($"== {top.GetType().Name} ({theme}) \"{top.Title}\"" + (top.RequestedOrientation != Android.Content.PM.ScreenOrientation.Unspecified ? " orientation " + top.RequestedOrientation : "") + (Device.Landscape ? " landscape" : ""));
                    if (top.OptionsMenu != null) text.AppendLine("options menu: " + Items(top.OptionsMenu));
                    if (top.ActionMode != null) text.AppendLine("action mode: " + Items(top.ActionMode.Menu));
                    Tree(text, top.ContentView, 1);
                }
                if (Device.Popup != null) text.AppendLine("popup menu: " + Items((Host.Menu)Device.Popup.Menu));
                foreach (var dialog in Device.Dialogs)
                {
                    text.AppendLine("-- dialog" + (dialog.Icon != null ? $" [{dialog.Icon}]" : "") + (dialog.Title != null ? $" \"{dialog.Title}\"" : ""));
                    if (dialog.Message != null) text.AppendLine($"   \"{dialog.Message}\"");
                    Tree(text, dialog.View, 2);
                    text.AppendLine("   buttons: " + string.Join(", ", dialog.Buttons.Select(b => $"{b.Key} \"{b.Value.Text}\"")));
                }
                if (Device.Prompt != null) text.AppendLine("-- permission prompt: " + string.Join(", ", Device.Prompt.Permissions.Select(p => p.Split('.').Last())) + " (allow / deny)");
                lock (Device.Toasts) foreach (var toast in Device.Toasts.Skip(_toastsShown)) text.AppendLine($"toast: \"{toast}\"");
                _toastsShown = Device.Toasts.Count;
                foreach (var notification in Device.Notifications)
                    text.AppendLine($"notification {notification.Key} [{notification.Value.SmallIcon}] channel {notification.Value.ChannelId}" + (Device.Channels.TryGetValue(notification.Value.ChannelId ?? "", out var channel) ? $" \"{channel.Name}\" {channel.Importance}" : "") + $": \"{notification.Value.ContentText}\"" + (notification.Value.ContentIntent != null ? " opens " + notification.Value.ContentIntent.Intent.Component?.Name : ""));
                lock (Device.SentIntents) foreach (var intent in Device.SentIntents.Skip(_intentsShown)) text.AppendLine("sent to another app: " + intent);
                _intentsShown = Device.SentIntents.Count;
                lock (Device.Crashes) foreach (var crash in Device.Crashes.Skip(_crashesShown)) text.AppendLine("CRASH " + crash);
                _crashesShown = Device.Crashes.Count;
            });
            return text.ToString();
        }

        static string Items(Host.Menu menu) => string.Join(", ", menu.Items.Where(i => i.Visible).Select(i => Res.Name(i.ItemId) + (i.TitleCondensed != null ? $" \"{i.TitleCondensed}\"" : "") + (i.Expanded && i.ActionView is Android.Support.V7.Widget.SearchView s ? $" (open: \"{s.Query}\")" : "")));

        static void Tree(StringBuilder text, View view, int depth)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return;
            var line = Describe(view);
            if (line != null) text.Append(' ', depth * 2).AppendLine(line);
            int inner = line == null ? depth : depth + 1;
            switch (view)
            {
                case ViewPager pager:
                    text.Append(' ', inner * 2).AppendLine($"page {pager.CurrentItem + 1}/{pager.Adapter?.Count ?? 0}");
                    Tree(text, pager.CurrentPage, inner);
                    return;
                case RecyclerView recycler:
                    int row = 0;
                    foreach (var child in recycler.Children)
                    {
                        text.Append(' ', inner * 2).AppendLine($"row {row++}:");
                        Tree(text, child, inner + 1);
                    }
                    return;
                case DrawerLayout drawer:
                    foreach (var child in drawer.Children.Where(c => drawer.Open || !(c is Android.Support.Design.Widget.NavigationView))) Tree(text, child, inner);
                    return;
                case Android.Support.Design.Widget.NavigationView navigation:
                    text.Append(' ', inner * 2).AppendLine("drawer: " + Items((Host.Menu)navigation.Menu));
                    return;
            }
            if (view.GetType().Name == "PreferenceList")
            {
                var fragment = (PreferenceFragmentCompat)view.GetType().GetField("Fragment").GetValue(view);
                foreach (var preference in fragment.Preferences.Where(p => p.Visible))
                    text.Append(' ', inner * 2).AppendLine($"pref {preference.Key} \"{preference.Title}\"" + (preference.TwoState ? (preference.Checked ? " [on]" : " [off]") : "") + (preference.Summary != null ? $" \"{preference.Summary}\"" : ""));
            }
            foreach (var child in view.Children) Tree(text, child, inner);
        }

        static string Describe(View view)
        {
            var parts = new List<string>();
            if (view.Id != -1) parts.Add("#" + Res.Name(view.Id));
            if (view is TextView text && !string.IsNullOrEmpty(text.Text)) parts.Add($"\"{text.Text}\"");
            if (view is ImageView image && (image.Bitmap != null || image.ImageName != null)) parts.Add("[" + (image.Bitmap?.ToString() ?? image.ImageName) + "]");
            if (view is Android.Widget.VideoView video && video.Source != null) parts.Add($"video {System.IO.Path.GetFileName(video.Source.Split('?')[0])} {(video.IsPlaying ? "playing" : "paused")} at {video.CurrentPosition / 1000}s");
            if (view is SeekBar seek) parts.Add($"{seek.Progress}/{seek.Max}");
            if (view is CompoundButton check) parts.Add(check.Checked ? "checked" : "unchecked");
            if (!view.Enabled) parts.Add("disabled");
            if (parts.Count == 0 && view is ViewGroup && !(view is ViewPager) && !(view is RecyclerView) && !(view is DrawerLayout)) return null;
            return view.GetType().Name + (parts.Count > 0 ? " " + string.Join(" ", parts) : "");
        }
    }
}
