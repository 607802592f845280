// Stand-in for the Android Support libraries (v4, v7 AppCompat, RecyclerView, Preferences, Design),
// run by the device in Host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Host;

namespace Android.Support.V4.App
{
    public class FragmentActivity : Activity
    {
        public readonly List<Fragment> Fragments = new List<Fragment>();
        public FragmentManager SupportFragmentManager => new FragmentManager(this);

        protected override void OnResume()
        {
            base.OnResume();
            foreach (var fragment in Fragments.ToList()) fragment.OnResume();
        }

        /// <summary>As Android does, the added fragments go into the saved state and are made again after OnCreate of a recreated activity.</summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString("android:support:fragments", string.Join(";", Fragments.Select(f => f.ContainerId + " " + f.GetType().AssemblyQualifiedName)));
        }

        internal override void PerformCreate(Bundle state)
        {
            base.PerformCreate(state);
            foreach (var saved in (state?.GetString("android:support:fragments") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = saved.Split(' ', 2);
                SupportFragmentManager.BeginTransaction().Add(int.Parse(parts[0]), (Fragment)Activator.CreateInstance(Type.GetType(parts[1]))).Commit();
            }
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity _activity;
        public FragmentManager(FragmentActivity activity) { _activity = activity; }
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(_activity);
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentActivity _activity;
        readonly List<(int Container, Fragment Fragment)> _adds = new List<(int, Fragment)>();
        public FragmentTransaction(FragmentActivity activity) { _activity = activity; }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) { _adds.Add((containerViewId, fragment)); return this; }

        /// <summary>
        /// Adds run at once and Commit returns 0 in this stub. Android runs a commit later on the
        /// main thread and returns a back-stack id, or a negative number when the transaction is
        /// not added to the back stack.
        /// </summary>
        public int Commit()
        {
            foreach (var (container, fragment) in _adds)
            {
                fragment.Activity = _activity;
                fragment.ContainerId = container;
                _activity.Fragments.Add(fragment);
                var view = fragment.PerformCreateView();
                if (view != null) _activity.FindViewById<ViewGroup>(container)?.AddView(view);
            }
            return 0;
        }
    }

    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        internal int ContainerId;
        public LayoutInflater LayoutInflater => new LayoutInflater(Activity);
        internal virtual Android.Views.View PerformCreateView() => null;
        public virtual void OnResume() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults) { }
    }

    public class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification _notification = new Notification();
            public Builder(Context context, string channelId) { _notification.ChannelId = channelId; }
            public Builder SetSmallIcon(int icon) { _notification.SmallIcon = Res.Name(icon); return this; }
            public Builder SetAutoCancel(bool autoCancel) { _notification.AutoCancel = autoCancel; return this; }
            public Builder SetOngoing(bool ongoing) { _notification.Ongoing = ongoing; return this; }
            public Builder SetContentText(string text) { _notification.ContentText = text; return this; }
            public Builder SetContentIntent(PendingIntent intent) { _notification.ContentIntent = intent; return this; }
            public Notification Build() => _notification;
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();
        public void Notify(int id, Notification notification) => Device.Run(() => Device.Notify(id, notification));
    }
}

namespace Android.Support.V4.Content
{
    public static class FileProvider
    {
        /// <summary>A content URI for a file under external storage, for an authority the manifest declares.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            if (!Host.Manifest.ProviderAuthorities.Contains(authority)) throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var relative = System.IO.Path.GetRelativePath(Device.ExternalStorage, file.AbsolutePath);
            if (relative.StartsWith("..")) throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
            // The first path segment is fixed as external here. Android's FileProvider takes it
            // from the name in the provider's paths XML.
            return Android.Net.Uri.Parse("content://" + authority + "/external/" + string.Join("/", relative.Split(System.IO.Path.DirectorySeparatorChar).Select(System.Uri.EscapeDataString)));
        }
    }

    public static class ContextCompat
    {
        public static int GetColor(Context context, int id) => Res.GetColor(id);
    }
}

namespace Android.Support.V4.View
{
    public class ViewPager : ViewGroup
    {
        PagerAdapter _adapter;
        int _current;
        readonly Dictionary<int, Java.Lang.Object> _pages = new Dictionary<int, Java.Lang.Object>();
        readonly List<IOnPageChangeListener> _listeners = new List<IOnPageChangeListener>();
        bool _firstLayout = true, _layoutPending;

        protected ViewPager(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public ViewPager(Context context) : base(context) { RequestLayout(); }
        public ViewPager(Context context, Android.Util.IAttributeSet attrs) : base(context) { RequestLayout(); }

        public event EventHandler<PageScrolledEventArgs> PageScrolled;

        /// <summary>
        /// These results are fixed here. Android's ViewPager decides from the gesture whether to
        /// intercept and handle a touch.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e) => true;
        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

        public PagerAdapter Adapter
        {
            get => _adapter;
            set
            {
                foreach (var page in _pages.ToList()) _adapter?.DestroyItem(this, page.Key, page.Value);
                _pages.Clear();
                _adapter = value;
                _current = 0;
                if (value == null) return;
                var wasFirstLayout = _firstLayout;
                _firstLayout = true;
                if (!wasFirstLayout) Populate();
                RequestLayout();
            }
        }

        public int CurrentItem
        {
            get => _current;
            set => SetCurrentItem(value, true);
        }

        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (_adapter == null) return;
            item = Math.Max(0, Math.Min(item, _adapter.Count - 1));
            if (item == _current) return;
            _current = item;
            if (_firstLayout) RequestLayout();
            else Populate();
            foreach (var listener in _listeners.ToList()) listener.OnPageSelected(item);
        }

        public void AddOnPageChangeListener(IOnPageChangeListener listener) { _listeners.Add(listener); }

        /// <summary>The view of the current page.</summary>
        public Android.Views.View CurrentPage => _pages.TryGetValue(_current, out var page) ? Children.FirstOrDefault(c => _adapter.IsViewFromObject(c, page)) : null;

        /// <summary>
        /// As on Android, pages are made at the pager's first layout, after its activity is shown
        /// and after an adapter is set; until then an adapter or current item is only kept.
        /// </summary>
        void RequestLayout()
        {
            if (_layoutPending) return;
            _layoutPending = true;
            Device.Post(() =>
            {
                _layoutPending = false;
                _firstLayout = false;
                Populate();
            });
        }

        /// <summary>Keeps the current page (made first) and its neighbours, then lays out (raising PageScrolled) on the UI thread.</summary>
        void Populate()
        {
            if (_adapter == null) return;
            var wanted = new[] { _current, _current - 1, _current + 1 }.Where(p => p >= 0 && p < _adapter.Count).ToList();
            foreach (var page in _pages.Where(p => !wanted.Contains(p.Key)).ToList())
            {
                _adapter.DestroyItem(this, page.Key, page.Value);
                _pages.Remove(page.Key);
            }
            foreach (var position in wanted.Where(p => !_pages.ContainsKey(p)))
                _pages[position] = _adapter.InstantiateItem(this, position);
            Device.Post(() =>
            {
                if (_adapter == null || _pages.Count == 0) return;
                PageScrolled?.Invoke(this, new PageScrolledEventArgs(_current, 0, 0));
                foreach (var listener in _listeners.ToList()) listener.OnPageScrolled(_current, 0, 0);
            });
        }

        internal void Refresh()
        {
            foreach (var page in _pages.ToList()) _adapter.DestroyItem(this, page.Key, page.Value);
            _pages.Clear();
            if (_current >= _adapter.Count) _current = Math.Max(0, _adapter.Count - 1);
            Populate();
        }

        public interface IOnPageChangeListener
        {
            void OnPageScrollStateChanged(int state);
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageSelected(int position);
        }

        public class PageScrolledEventArgs : EventArgs
        {
            public PageScrolledEventArgs(int position, float offset, int offsetPixels) { Position = position; }
            public int Position { get; }
        }
    }

    public abstract class PagerAdapter : Java.Lang.Object
    {
        readonly List<ViewPager> _pagers = new List<ViewPager>();
        public abstract int Count { get; }
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => null;
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object objectValue) { }
        public abstract bool IsViewFromObject(Android.Views.View view, Java.Lang.Object objectValue);

        public void NotifyDataSetChanged()
        {
            foreach (var pager in Device.Activities.SelectMany(a => a.ContentView?.Tree ?? Enumerable.Empty<Android.Views.View>()).OfType<ViewPager>().Where(p => p.Adapter == this).ToList())
                pager.Refresh();
        }
    }

    public static class GravityCompat
    {
        public const int Start = 0x800003;
    }
}

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public DrawerLayout(Context context) : base(context) { }
        public bool Open;
        /// <summary>
        /// Listeners and gravity are ignored in this stub. Android calls drawer listeners as a
        /// drawer slides, opens and closes.
        /// </summary>
        public void AddDrawerListener(IDrawerListener listener) { }
        public bool IsDrawerOpen(int gravity) => Open;
        public void OpenDrawer(int gravity) { Open = true; }
        public void CloseDrawer(int gravity) { Open = false; }
        public interface IDrawerListener { }
    }

    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context) { }
        public event EventHandler Refresh;
        public bool Refreshing { get; set; }

        /// <summary>The user's pull-down gesture.</summary>
        public void Pull()
        {
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Android.Support.V7.App
{
    using Android.Support.V4.Widget;

    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        public V7.Widget.Toolbar Toolbar { get; private set; }
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(V7.Widget.Toolbar toolbar)
        {
            Toolbar = toolbar;
            toolbar.Text = Title;
            SupportActionBar = new ActionBar();
        }

        public V7.View.ActionMode StartSupportActionMode(V7.View.ActionMode.ICallback callback)
        {
            var mode = new V7.View.ActionMode(this, callback);
            callback.OnCreateActionMode(mode, mode.Menu);
            callback.OnPrepareActionMode(mode, mode.Menu);
            ActionMode = mode;
            return mode;
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing here. Android shows the Up button when this is enabled.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool enabled) { }
    }

    /// <summary>The toolbar's navigation button opens the drawer.</summary>
    public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, V7.Widget.Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
            // Any click on the toolbar opens the drawer and never closes it. Android's toggle
            // reacts to the navigation button and closes an open drawer.
            toolbar.Click += (s, e) => drawerLayout.OpenDrawer(V4.View.GravityCompat.Start);
        }

        /// <summary>
        /// Does nothing here. Android updates the toggle's indicator to the drawer's state.
        /// </summary>
        public void SyncState() { }
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            readonly Android.App.AlertDialog.Builder _builder;
            readonly AlertDialog _dialog = new AlertDialog();

            public Builder(Context context) { _builder = new Android.App.AlertDialog.Builder(context); }
            public Builder SetView(Android.Views.View view) { _dialog.View = view; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) { _dialog.SetButton("positive", textId, handler); return this; }
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) { _dialog.SetButton("negative", textId, handler); return this; }
            public AlertDialog Create() => _dialog;
        }
    }
}

namespace Android.Support.V7.View
{
    public class ActionMode : Java.Lang.Object
    {
        readonly Android.App.Activity _activity;
        readonly ICallback _callback;

        public ActionMode(Android.App.Activity activity, ICallback callback) { _activity = activity; _callback = callback; }

        public Host.Menu Menu { get; } = new Host.Menu();
        public MenuInflater MenuInflater => new MenuInflater(_activity);

        public void Finish()
        {
            if (_activity.ActionMode != this) return;
            _activity.ActionMode = null;
            _callback.OnDestroyActionMode(this);
        }

        /// <summary>A press on one of the mode's items.</summary>
        public void Select(IMenuItem item) => _callback.OnActionItemClicked(this, item);

        public interface ICallback
        {
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            void OnDestroyActionMode(ActionMode mode);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : TextView
    {
        public Toolbar(Context context) : base(context) { }
    }

    public class RecyclerView : ViewGroup
    {
        public RecyclerView(Context context) : base(context) { }

        public Adapter CurrentAdapter { get; private set; }
        /// <summary>
        /// The layout manager is ignored here. Android's RecyclerView shows no items until one is
        /// set.
        /// </summary>
        public void SetLayoutManager(LayoutManager layout) { }

        public void SetAdapter(Adapter adapter)
        {
            CurrentAdapter?._views.Remove(this);
            CurrentAdapter = adapter;
            adapter?._views.Add(this);
            Bind();
        }

        /// <summary>Binds every position: one child row a position.</summary>
        internal void Bind()
        {
            // Every position gets a new holder on each bind. Android makes and binds holders only
            // for visible rows and reuses them.
            RemoveAllViews();
            if (CurrentAdapter == null) return;
            for (int position = 0; position < CurrentAdapter.ItemCount; position++)
            {
                var holder = CurrentAdapter.OnCreateViewHolder(this, CurrentAdapter.GetItemViewType(position));
                holder.LayoutPosition = position;
                CurrentAdapter.OnBindViewHolder(holder, position);
                AddView(holder.ItemView);
            }
        }

        public abstract class LayoutManager : Java.Lang.Object { }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(Android.Views.View itemView) { ItemView = itemView; }
            public Android.Views.View ItemView { get; }
            public int LayoutPosition { get; internal set; }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> _views = new List<RecyclerView>();
            public abstract int ItemCount { get; }
            public virtual int GetItemViewType(int position) => 0;
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public void NotifyDataSetChanged() { foreach (var view in _views.ToList()) view.Bind(); }
            /// <summary>
            /// Rebinds every row, where Android rebinds only the given range.
            /// </summary>
            public void NotifyItemRangeChanged(int positionStart, int itemCount) => NotifyDataSetChanged();
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context) { }
    }

    public class GridLayoutManager : LinearLayoutManager
    {
        /// <summary>
        /// spanCount is ignored in this stub.
        /// </summary>
        public GridLayoutManager(Context context, int spanCount) : base(context) { }
    }

    public class PopupMenu : Java.Lang.Object
    {
        readonly Context _context;
        public PopupMenu(Context context, Android.Views.View anchor) { _context = context; }
        public MenuInflater MenuInflater => new MenuInflater(_context);
        public IMenu Menu { get; } = new Host.Menu();
        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
        public void Show() => Device.Run(() => Device.Popup = this);

        /// <summary>A press on one of its items; the popup closes.</summary>
        public void Select(IMenuItem item)
        {
            Device.Popup = null;
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(item));
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(IMenuItem item) { Item = item; }
            public IMenuItem Item { get; }
        }
    }

    public class SearchView : Android.Views.View
    {
        public SearchView(Context context) : base(context) { }
        public string Query { get; private set; } = "";
        public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
        public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

        public void SetSearchableInfo(SearchableInfo searchable) { }

        public void SetQuery(string query, bool submit)
        {
            Query = query ?? "";
            QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(Query));
            if (submit) QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(Query));
        }

        public class QueryTextChangeEventArgs : EventArgs
        {
            public QueryTextChangeEventArgs(string newText) { NewText = newText; }
            public string NewText { get; }
            public bool Handled { get; set; }
        }

        public class QueryTextSubmitEventArgs : EventArgs
        {
            public QueryTextSubmitEventArgs(string query) { Query = query; }
            public string Query { get; }
            public bool Handled { get; set; }
        }

        public interface IOnQueryTextListener
        {
            bool OnQueryTextChange(string newText);
            bool OnQueryTextSubmit(string query);
        }
    }
}

namespace Android.Support.V7.Preferences
{
    using Android.Support.V4.App;

    /// <summary>A preference screen over the device's default shared preferences.</summary>
    public abstract class PreferenceFragmentCompat : Fragment
    {
        public readonly List<Preference> Preferences = new List<Preference>();

        public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

        internal override Android.Views.View PerformCreateView()
        {
            OnCreatePreferences(null, null);
            return new PreferenceList(Activity, this);
        }

        public void AddPreferencesFromResource(int preferencesResId)
        {
            foreach (var element in Res.Xml("xml", preferencesResId).Descendants().Where(e => e.Attribute(Res.A + "key") != null))
            {
                var twoState = element.Name.LocalName.Contains("Switch") || element.Name.LocalName.Contains("CheckBox");
                var preference = element.Name.LocalName.Contains("List") ? new ListPreference() : new Preference();
                preference.Key = (string)element.Attribute(Res.A + "key");
                preference.Title = Res.Text((string)element.Attribute(Res.A + "title"));
                preference.Summary = Res.Text((string)element.Attribute(Res.A + "summary"));
                preference.TwoState = twoState;
                preference.DefaultValue = (string)element.Attribute(Res.A + "defaultValue") == "true";
                Preferences.Add(preference);
            }
        }

        public Preference FindPreference(string key) => Preferences.FirstOrDefault(p => p.Key == key);

        /// <summary>Shows the screen's preferences as rows, for the screen print.</summary>
        sealed class PreferenceList : ViewGroup
        {
            public readonly PreferenceFragmentCompat Fragment;
            public PreferenceList(Context context, PreferenceFragmentCompat fragment) : base(context) { Fragment = fragment; }
        }
    }

    public class Preference : Java.Lang.Object
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public bool Visible { get; set; } = true;
        public bool TwoState;
        public bool DefaultValue;

        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;
        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;

        public bool Checked => Prefs.Get(Key, DefaultValue);

        /// <summary>A click: a two-state preference toggles, raises PreferenceChange, stores the value; then PreferenceClick.</summary>
        public void PerformClick()
        {
            if (TwoState)
            {
                var args = new PreferenceChangeEventArgs(true, this, !Checked);
                PreferenceChange?.Invoke(this, args);
                if (args.Handled) Prefs.Set(Key, !Checked);
            }
            PreferenceClick?.Invoke(this, new PreferenceClickEventArgs(true, this));
        }

        public class PreferenceChangeEventArgs : EventArgs
        {
            public PreferenceChangeEventArgs(bool handled, Preference preference, object newValue) { Handled = handled; Preference = preference; NewValue = newValue; }
            public bool Handled { get; set; }
            public Preference Preference { get; }
            public object NewValue { get; }
        }

        public class PreferenceClickEventArgs : EventArgs
        {
            public PreferenceClickEventArgs(bool handled, Preference preference) { Handled = handled; Preference = preference; }
            public bool Handled { get; set; }
            public Preference Preference { get; }
        }
    }

    public class ListPreference : Preference
    {
        public string[] Entries = new string[0];
        public string[] EntryValues = new string[0];
        public int FindIndexOfValue(string value) => Array.IndexOf(EntryValues, value);
        public string[] GetEntries() => Entries;
    }
}

namespace Android.Support.Design.Widget
{
    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context) { }
    }

    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context) { }
    }

    public class NavigationView : FrameLayout
    {
        IOnNavigationItemSelectedListener _listener;
        public NavigationView(Context context) : base(context) { }
        public IMenu Menu { get; } = new Host.Menu();
        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) { _listener = listener; }

        /// <summary>A press on one of the drawer's items.</summary>
        public void Select(IMenuItem item) => _listener?.OnNavigationItemSelected(item);

        public interface IOnNavigationItemSelectedListener
        {
            bool OnNavigationItemSelected(IMenuItem menuItem);
        }
    }
}
