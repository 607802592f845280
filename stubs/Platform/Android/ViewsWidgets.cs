// Stand-in for the Android platform: Android.Views and Android.Widget as plain view trees that keep
// their state (visibility, text, image, checked...) and raise their events when the device presses them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Host;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    [Flags] public enum WindowManagerFlags { LayoutNoLimits = 0x200 }

    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message) { }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public View(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
        protected View(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }

        public int Id { get; set; } = -1;
        public Context Context { get; }
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int[] Padding = new int[4];

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;

        public View RootView => Parent == null ? this : Parent.RootView;
        public bool Shown => Visibility == ViewStates.Visible && (Parent == null || Parent.Shown);

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public bool PerformLongClick()
        {
            // Returns whether a handler is attached and ignores Handled. Android returns whether
            // the listener consumed the long click.
            LongClick?.Invoke(this, new LongClickEventArgs(true));
            return LongClick != null;
        }

        public virtual IEnumerable<View> Children => Enumerable.Empty<View>();

        public IEnumerable<View> Tree => new[] { this }.Concat(Children.SelectMany(c => c.Tree));

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public View FindViewById(int id) => Tree.FirstOrDefault(v => v.Id == id);
        public View FindViewWithTag(Java.Lang.Object tag) => Tree.FirstOrDefault(v => Equals(v.Tag, tag));

        public void SetPadding(int left, int top, int right, int bottom) { Padding = new[] { left, top, right, bottom }; }
        public void SetPaddingRelative(int start, int top, int end, int bottom) => SetPadding(start, top, end, bottom);
        public void SetBackgroundResource(int resId) { }

        /// <summary>As Android's view root: a view that redraws is changed on the UI thread only.</summary>
        protected static void CheckThread()
        {
            if (!Device.Ui.IsCurrent) throw new Java.Lang.RuntimeException("Only the original thread that created a view hierarchy can touch its views.");
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> _children = new List<View>();

        protected ViewGroup(Context context) : base(context) { }
        protected ViewGroup(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        protected ViewGroup(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public override IEnumerable<View> Children => _children.ToList();

        public virtual void AddView(View child)
        {
            child.Parent?.RemoveView(child);
            child.Parent = this;
            _children.Add(child);
        }

        public virtual void RemoveView(View child)
        {
            _children.Remove(child);
            child.Parent = null;
        }

        public void RemoveAllViews()
        {
            foreach (var child in _children.ToList()) RemoveView(child);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public int MarginEnd { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    public class Window : Java.Lang.Object
    {
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { }
        public void SetBackgroundDrawable(Drawable drawable) { }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context _context;
        public LayoutInflater(Context context) { _context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Res.Inflate(_context, resource, root);
            if (root == null || !attachToRoot) return view;
            root.AddView(view);
            return root;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context _context;
        public MenuInflater(Context context) { _context = context; }

        public void Inflate(int menuRes, IMenu menu)
        {
            var target = (Host.Menu)menu;
            foreach (var item in Res.Xml("menu", menuRes).Descendants("item"))
            {
                var actionView = (string)item.Attribute(Res.A + "actionViewClass") ?? (string)item.Attribute(Res.App + "actionViewClass");
                target.Items.Add(new Host.MenuItem
                {
                    ItemId = Res.Id((string)item.Attribute(Res.A + "id")),
                    Visible = (string)item.Attribute(Res.A + "visible") != "false",
                    ActionView = actionView == null ? null : new Android.Support.V7.Widget.SearchView(_context)
                });
            }
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetTitleCondensed(string title);
        View ActionView { get; }
        bool ExpandActionView();
    }

    public class MotionEvent : Java.Lang.Object { }
}

namespace Host
{
    using Android.Views;

    public sealed class Menu : Java.Lang.Object, IMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();
        public Menu() { }
        public Menu(Context context) { }
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    public sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; set; }
        public string TitleCondensed;
        public bool Visible = true;
        public bool Expanded;
        public View ActionView { get; set; }
        public IMenuItem SetVisible(bool visible) { Visible = visible; return this; }
        public IMenuItem SetTitleCondensed(string title) { TitleCondensed = title; return this; }
        public bool ExpandActionView() { Expanded = true; return true; }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum ToastLength { Short = 0, Long = 1 }
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum LayoutRules { Above = 2, AlignParentBottom = 12, AlignParentEnd = 21 }

    public class Toast : Java.Lang.Object
    {
        readonly string _text;
        Toast(string text) { _text = text; }
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(Res.GetString(resId));
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Device.Toast(_text);
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public TextView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        /// <summary>
        /// Setting Text does not check the thread in this stub. Android throws when an attached
        /// view's text is changed off the UI thread.
        /// </summary>
        public string Text { get; set; } = "";
        public Android.Text.Method.ITransformationMethod TransformationMethod { get; set; }

        public Java.Lang.ICharSequence TextFormatted
        {
            // Always null here, while Android returns the view's text.
            get => null;
            set => Text = value?.ToString();
        }

        public void SetText(int resId) { Text = Res.GetString(resId); }
        public void SetTextColor(Color color) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context) { }
        public bool Checked { get; set; }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, Android.Util.IAttributeSet attrs) : base(context) { }

        public Bitmap Bitmap;
        public string ImageName;
        bool _bitmapSet;

        /// <summary>As on Android, null until an image is set; a bitmap set, even null, gives a drawable.</summary>
        public Drawable Drawable => !_bitmapSet && ImageName == null ? null : new ResourceDrawable(ImageName ?? "bitmap");

        public void SetImageBitmap(Bitmap bitmap) { CheckThread(); Bitmap = bitmap; ImageName = null; _bitmapSet = true; }
        public void SetImageResource(int resId) { CheckThread(); ImageName = Res.Name(resId); Bitmap = null; }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }

    public class SeekBar : View
    {
        public SeekBar(Context context) : base(context) { }
        public int Max { get; set; } = 100;
        public int Progress { get; set; }
    }

    /// <summary>Plays, pauses and seeks as plain state; Prepared is raised on the UI thread once a path or URI is set.</summary>
    public class VideoView : View
    {
        public VideoView(Context context) : base(context) { }

        public event EventHandler Prepared;
        public string Source;
        public bool IsPlaying { get; private set; }
        public int CurrentPosition { get; private set; }
        /// <summary>
        /// This is a fixed 15000 ms for any source, even before Prepared. Android gives -1 until
        /// the video is prepared.
        /// </summary>
        public int Duration => Source == null ? -1 : 15000;

        public void SetVideoPath(string path) => SetSource(path);
        public void SetVideoURI(Android.Net.Uri uri) => SetSource(uri?.ToString());

        void SetSource(string source)
        {
            CheckThread();
            Source = source;
            CurrentPosition = 0;
            Device.Post(() => Prepared?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// CurrentPosition does not advance while playing in this stub, unlike Android.
        /// </summary>
        public void Start() { IsPlaying = true; }
        public void Pause() { IsPlaying = false; }
        public void StopPlayback() { IsPlaying = false; CurrentPosition = 0; }
        public void SeekTo(int msec) { CurrentPosition = Math.Max(0, Math.Min(Duration, msec)); }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public readonly Dictionary<LayoutRules, int> Rules = new Dictionary<LayoutRules, int>();
            public LayoutParams(int width, int height) : base(width, height) { }
            public void AddRule(LayoutRules verb) { Rules[verb] = -1; }
            public void AddRule(LayoutRules verb, int subject) { Rules[verb] = subject; }
            public void RemoveRule(LayoutRules verb) { Rules.Remove(verb); }
        }
    }
}
