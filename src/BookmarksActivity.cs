/*
 * Shows a full-screen, swipeable viewer over a list of bookmarks passed in the launching intent as
 * JSON, with controls for video playback, rotation, sharing, removal and opening in other apps.
 * OnCreate reads the intent extras and wraps each bookmark in a BookmarkExtended. It then hands
 * that same list to BookmarksPagerAdapter, which builds the pages and attaches a VideoViewPlayer
 * to single video bookmarks. The buttons act on the wrapper at the pager's current item, and the
 * adapter reports playback state back through the IVideoPlayerListener methods here. Tapping a
 * page whose bookmark is a multiple opens a nested instance of this activity over its parts,
 * flagged as new and multiple.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Support.V4.View;
using Android.Support.V4.Content;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Views;
using Android.Widget;
using Android.Media;
using Android.OS;
using Xamarin.Essentials;
using Android.Provider;
using Drabelix.Xamarin.Common.UI;
using Drabelix.Xamarin.Common.UI.Media;
using Android.Net;
using Android.Graphics;
using Bitmap = Android.Graphics.Bitmap;
using Matrix = Android.Graphics.Matrix;
using Android.Support.V7.App;
using static ImageViews.Photo.PhotoView;
using ImageViews.Photo;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;
using File = Java.IO.File;

namespace com.Drabelix.ZoomFI.App
{
    [Activity(Label = "", Theme = "@style/AppThemeTransparentNoActionBar", ParentActivity = typeof(MainActivity), ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    [MetaData("android.support.PARENT_ACTIVITY", Value = ".MainActivity")]
    public class BookmarksActivity : AppCompatActivity, IVideoPlayerListener, ViewPager.IOnPageChangeListener
    {
        #region Parameters
        /// <summary>
        /// Intent extra keys. Each value equals its member name, so OnClick (the sender) and
        /// OnCreate (the reader) use the same strings.
        /// </summary>
        public const string BookmarkIndexParameter = nameof(BookmarkIndexParameter);
        public const string BookmarksListParameter = nameof(BookmarksListParameter);
        public const string RootBookmark = nameof(RootBookmark);
        public const string IsNewInstance = nameof(IsNewInstance);
        public const string IsMultipleBookmarkListParameter = nameof(IsMultipleBookmarkListParameter);
        #endregion

        #region Fields
        /// <summary>
        /// The adapter holds this same list, so its RemoveBookmark removals show up here too. A
        /// list index always equals a pager position.
        /// </summary>
        private List<BookmarkExtended> _bookmarks;
        private LinearLayout _buttonsView;
        private LinearLayout _mediaPlayerLayout;
        private SeekBar _videoProgressBar;
        private TextView _multiplePositionView;
        private TextView _currentDurationLabel;
        private TextView _totalDurationLabel;
        private ImageButton _removeBookmarkButton;
        private ImageButton _togglePlayButton;
        private ImageButton _rotateLeftButton;
        private ImageButton _rotateRightButton;
        private ImageButton _externalMediaPlayerButton;
        private ViewPager _viewPager;
        private BookmarksPagerAdapter _bookmarksPagerAdapter;
        /// <summary>
        /// Position of the last selected page. OnPageSelected uses it to stop the video on the page
        /// being left.
        /// </summary>
        private int _pageIndex;
        /// <summary>
        /// True when this viewer was opened from OnClick as a nested view of a multiple. It hides
        /// the remove button.
        /// </summary>
        private bool _isNewInstance;
        /// <summary>
        /// When true, the list holds the parts of _rootBookmark, and removal deletes that root
        /// bookmark as a whole.
        /// </summary>
        private bool _isMultipleBookmark;
        private Bookmark _rootBookmark;
        #endregion

        #region Properties
        /// <summary>
        /// Read by the adapter through IVideoPlayerListener so each VideoViewPlayer it creates
        /// drives this seek bar.
        /// </summary>
        public SeekBar VideoSeekBar => _videoProgressBar;
        #endregion

        #region Overrides
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Lets the layout extend under the system bars. RefreshButtonsLocation pads the
            // controls by the navigation bar height to keep them reachable.
            Window.SetFlags(WindowManagerFlags.LayoutNoLimits, WindowManagerFlags.LayoutNoLimits);

            base.OnCreate(savedInstanceState);

            // The fade transition is applied only on a first creation, not when the activity is
            // restored from saved state.
            if (savedInstanceState == null)
            {
                OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
            }

            Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.activity_bookmarks);

            _isNewInstance = Intent.GetBooleanExtra(IsNewInstance, false);
            _isMultipleBookmark = Intent.GetBooleanExtra(IsMultipleBookmarkListParameter, false);

            if (_isMultipleBookmark)
            {
                // The root bookmark extra is read only in multiple mode, where removal needs it.
                _rootBookmark = JsonConvert.DeserializeObject<Bookmark>(Intent.GetStringExtra(RootBookmark));
            }

            // The list extra is required. Each bookmark is wrapped so that a player and a rotation
            // can be kept per page.
            List<Bookmark> receivedBookmarks = JsonConvert.DeserializeObject<List<Bookmark>>(Intent.GetStringExtra(BookmarksListParameter));
            _bookmarks = receivedBookmarks.Select(b => new BookmarkExtended(b)).ToList();

            _viewPager = FindViewById<ViewPager>(Resource.Id.pager);
            // OnClick is passed in so that a tap on a multiple's preview image opens a nested
            // viewer.
            _bookmarksPagerAdapter = new BookmarksPagerAdapter(this, _viewPager, _bookmarks, OnClick);
            _viewPager.Adapter = _bookmarksPagerAdapter;

            // Starting page. It also seeds _pageIndex so that the first OnPageSelected stops the
            // right video.
            _pageIndex = Intent.GetIntExtra(BookmarkIndexParameter, 0);
            _viewPager.CurrentItem = _pageIndex;
            // PageScrolled refreshes the position label and which controls are shown. The listener
            // registration below drives OnPageSelected, which stops and prepares videos.
            _viewPager.PageScrolled += OnViewPagerPageScrolled;
            _viewPager.AddOnPageChangeListener(this);

            _multiplePositionView = FindViewById<TextView>(Resource.Id.multiple_position);
            _multiplePositionView.Visibility = _isMultipleBookmark ? ViewStates.Visible : ViewStates.Gone;
            // The label shows 1/N whatever the starting index until the first PageScrolled event
            // corrects it.
            UpdatePositionInCollectionView(0);

            _mediaPlayerLayout = FindViewById<LinearLayout>(Resource.Id.media_player_layout);
            _videoProgressBar = FindViewById<SeekBar>(Resource.Id.video_seek_bar);
            _currentDurationLabel = FindViewById<TextView>(Resource.Id.current_duration_label);
            _totalDurationLabel = FindViewById<TextView>(Resource.Id.total_duration_label);

            _togglePlayButton = FindViewById<ImageButton>(Resource.Id.toggle_play);
            _togglePlayButton.Click += (s, e) => TogglePlay();

            ImageButton fastRewindButton = FindViewById<ImageButton>(Resource.Id.fast_rewind);
            fastRewindButton.Click += (s, e) => FastRewind();

            ImageButton fastForwardButton = FindViewById<ImageButton>(Resource.Id.fast_forward);
            fastForwardButton.Click += (s, e) => FastForward();

            _externalMediaPlayerButton = FindViewById<ImageButton>(Resource.Id.external_media_player);
            _externalMediaPlayerButton.Click += (s, e) => OpenInExternalMediaPlayer();

            _removeBookmarkButton = FindViewById<ImageButton>(Resource.Id.remove_bookmark);

            // Nested viewers opened from a multiple cannot remove bookmarks.
            _removeBookmarkButton.Visibility = _isNewInstance ? ViewStates.Gone : ViewStates.Visible;
            _removeBookmarkButton.Click += (s, e) =>
            {
                var builder = new Android.App.AlertDialog.Builder(this);
                builder.SetMessage(Resource.String.remove_bookmark_confirmation);
                builder.SetCancelable(true);
                builder.SetPositiveButton(Android.Resource.String.Ok, (senderDialog, args) =>
                {
                    // In a multiple view the whole root bookmark is deleted, not just the part on
                    // screen. The deletion runs unawaited in the background, and the viewer closes
                    // at once.
                    if (_isMultipleBookmark)
                    {
                        Task.Run(() => BookmarksProvider.Instance.DeleteBookmarksAsync(new[] { _rootBookmark }));
                        Finish();
                    }
                    else
                    {
                        // The adapter removes the item from the shared list and from storage. If
                        // nothing is left to show, the activity closes.
                        _bookmarksPagerAdapter.RemoveBookmark(_viewPager.CurrentItem);
                        if (!_bookmarks.Any())
                        {
                            Finish();
                        }
                    }
                });
                builder.SetNegativeButton(Android.Resource.String.Cancel, (senderDialog, args) =>
                {
                    ((Dialog)senderDialog).Dismiss();
                });
                builder.Show();
            };

            ImageButton shareButton = FindViewById<ImageButton>(Resource.Id.share);
            shareButton.Click += (s, e) => Share();

            ImageButton viewOnInstagram = FindViewById<ImageButton>(Resource.Id.view_on_instagram);
            viewOnInstagram.Click += (s, e) => ViewOnInstagram();

            _rotateLeftButton = FindViewById<ImageButton>(Resource.Id.rotate_left);
            // Rotation finds the current page's PhotoView through the position tag that the
            // adapter sets on each page.
            _rotateLeftButton.Click += (s, e) =>
            {
                PhotoView photoView = GetViewByPosition(_viewPager.CurrentItem).FindViewById<PhotoView>(Resource.Id.photo);
                _bookmarksPagerAdapter.RotateLeft(photoView);
            };
            _rotateRightButton = FindViewById<ImageButton>(Resource.Id.rotate_right);
            _rotateRightButton.Click += (s, e) =>
            {
                PhotoView photoView = GetViewByPosition(_viewPager.CurrentItem).FindViewById<PhotoView>(Resource.Id.photo);
                _bookmarksPagerAdapter.RotateRight(photoView);
            };
            _buttonsView = FindViewById<LinearLayout>(Resource.Id.buttons_view);
            // Places the controls for the current orientation. OnConfigurationChanged repeats this
            // because the declared ConfigChanges keep the activity alive across rotation.
            RefreshButtonsLocation();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Switches the toggle to its play icon. The player itself is not stopped here.
            OnPaused();
            OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
        }

        protected override void OnDestroy()
        {
            // Puts the music stream back to its earlier volume if the adapter muted it to start
            // videos silently.
            _bookmarksPagerAdapter.RestoreSystemVolume();
            base.OnDestroy();
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Orientation and screen-size changes do not recreate this activity, so the layout
            // must be redone by hand.
            RefreshButtonsLocation();
        }
        #endregion

        #region Private Methods
        private void UpdatePositionInCollectionView(int position)
        {
            // Position is zero-based; for example, position 2 of 5 bookmarks shows "3/5".
            _multiplePositionView.Text = $"{position + 1}/{_bookmarks.Count}";
        }

        /// <summary>
        /// In landscape, the buttons form a column on the end edge and the media bar sits at the
        /// bottom with side padding. In portrait, the buttons form a row at the bottom with the
        /// media bar stacked above it.
        /// </summary>
        private void RefreshButtonsLocation()
        {
            RelativeLayout.LayoutParams buttonsViewLayoutParams;
            RelativeLayout.LayoutParams mediaPlayerLayoutParams;

            if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                buttonsViewLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
                buttonsViewLayoutParams.AddRule(LayoutRules.AlignParentEnd);
                _buttonsView.Orientation = Android.Widget.Orientation.Vertical;
                mediaPlayerLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                mediaPlayerLayoutParams.RemoveRule(LayoutRules.Above);
                mediaPlayerLayoutParams.AddRule(LayoutRules.AlignParentBottom);
                // Bottom padding keeps the seek bar clear of the soft-key navigation bar, because
                // the window draws under it.
                _mediaPlayerLayout.SetPaddingRelative(200, 0, 200, CommonUtils.GetSoftKeyNavigationBarHeight(this));
                _multiplePositionView.SetPaddingRelative(0, 100, 250, 0);
            }
            else
            {
                buttonsViewLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                buttonsViewLayoutParams.AddRule(LayoutRules.AlignParentBottom);
                _buttonsView.Orientation = Android.Widget.Orientation.Horizontal;

                mediaPlayerLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                mediaPlayerLayoutParams.AddRule(LayoutRules.Above, Resource.Id.buttons_view);
                _mediaPlayerLayout.SetPaddingRelative(0, 0, 0, 0);
                _multiplePositionView.SetPaddingRelative(0, 200, 100, 0);
            }

            // In both orientations the buttons are padded by the navigation bar height for the
            // same reason.
            _buttonsView.SetPaddingRelative(0, 0, 0, CommonUtils.GetSoftKeyNavigationBarHeight(this));
            _buttonsView.LayoutParameters = buttonsViewLayoutParams;
            _mediaPlayerLayout.LayoutParameters = mediaPlayerLayoutParams;
        }

        private View GetViewByPosition(int position)
        {
            // Pages are tagged with their position when instantiated. The result is null if that
            // page is not currently built.
            return _viewPager.RootView.FindViewWithTag(position);
        }

        private void ViewOnInstagram()
        {
            LocalUtils.ViewOnInstagram(this, GetCurrentBookmarkExtended().Bookmark);
        }

        private void Share()
        {
            LocalUtils.ShareMedia(this, GetCurrentBookmarkExtended().Bookmark);
        }

        /// <summary>
        /// Raised repeatedly during a swipe, with the position of the leftmost visible page.
        /// </summary>
        private void OnViewPagerPageScrolled(object sender, ViewPager.PageScrolledEventArgs e)
        {
            UpdatePositionInCollectionView(e.Position);

            BookmarkExtended bookmarkExtended = _bookmarks[e.Position];
            var isMultiple = LocalUtils.IsMultiple(bookmarkExtended.Bookmark);
            // Video controls show only for single videos. Rotation buttons are made Invisible, not
            // Gone, for videos and multiples so the button row keeps its spacing.
            _mediaPlayerLayout.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo && !isMultiple ? ViewStates.Visible : ViewStates.Gone;
            _rotateLeftButton.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo | isMultiple ? ViewStates.Invisible : ViewStates.Visible;
            _rotateRightButton.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo | isMultiple ? ViewStates.Invisible : ViewStates.Visible;
        }
        #endregion

        #region VideoPlayer
        public void OnStarted()
        {
            _togglePlayButton.SetImageResource(Resource.Drawable.baseline_pause_24);
        }

        public void OnPaused()
        {
            _togglePlayButton.SetImageResource(Resource.Drawable.baseline_play_arrow_24);
        }

        public void OnTotalDurationUpdated(string duration)
        {
            _totalDurationLabel.Text = duration;
        }

        public void OnCurrentDurationUpdated(string duration)
        {
            _currentDurationLabel.Text = duration;
        }

        public void OnMediaLoaded(MediaType mediaType)
        {
        }

        /// <summary>
        /// Tapping the video shows or hides the media bar. Invisible keeps its layout space.
        /// </summary>
        public void OnMediaViewClick()
        {
            _mediaPlayerLayout.Visibility = _mediaPlayerLayout.Visibility == ViewStates.Visible ? ViewStates.Invisible : ViewStates.Visible;
        }
        #endregion

        #region ViewPager
        /// <summary>
        /// Taps on single bookmarks are ignored. A multiple opens a nested viewer over its parts,
        /// and the root is passed along so the nested viewer can delete it as a unit.
        /// </summary>
        public void OnClick(int position)
        {
            Bookmark bookmark = _bookmarks[position].Bookmark;
            if (!LocalUtils.IsMultiple(bookmark))
            {
                return;
            }

            var bookmarkListActivity = new Intent(this, typeof(BookmarksActivity));
            List<Bookmark> multipleBookmarks = LocalUtils.GetMultipleBookmarks(bookmark, isBookmarked: true);
            bookmarkListActivity.PutExtra(IsMultipleBookmarkListParameter, true);
            bookmarkListActivity.PutExtra(IsNewInstance, true);
            bookmarkListActivity.PutExtra(RootBookmark, JsonConvert.SerializeObject(bookmark));
            bookmarkListActivity.PutExtra(BookmarksListParameter, JsonConvert.SerializeObject(multipleBookmarks));
            StartActivity(bookmarkListActivity);
        }

        /// <summary>
        /// The pager position is used directly as the list index.
        /// </summary>
        private BookmarkExtended GetCurrentBookmarkExtended()
        {
            return _bookmarks[_viewPager.CurrentItem];
        }

        private void TogglePlay()
        {
            // The null-conditional calls make this a no-op on pages without a player; the adapter
            // attaches one only to single videos.
            GetCurrentBookmarkExtended()?.VideoViewPlayer?.ToggleStart();
        }

        private void FastForward()
        {
            GetCurrentBookmarkExtended()?.VideoViewPlayer?.Forward();
        }

        private void OpenInExternalMediaPlayer()
        {
            var newIntent = new Intent();
            newIntent.SetAction(Intent.ActionView);

            var videoFile = new File(GetCurrentBookmarkExtended().Bookmark.MediaVideoUrl);
            // Shares the local video file through a FileProvider whose authority is the package
            // name plus ".provider". The read-permission flag lets the receiving app open it.
            var providerUri = FileProvider.GetUriForFile(ApplicationContext, $"{Application.PackageName}.provider", videoFile);

            newIntent.SetDataAndType(providerUri, "video/*");

            // NewTask is needed to start the viewer app in its own task.
            newIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
            newIntent.AddFlags(ActivityFlags.GrantReadUriPermission);

            StartActivity(newIntent);
        }

        private void FastRewind()
        {
            GetCurrentBookmarkExtended()?.VideoViewPlayer?.Backward();
        }

        public void OnPageScrollStateChanged(int state)
        {
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
        }

        public void OnPageSelected(int position)
        {
            // ElementAtOrDefault tolerates a stale _pageIndex past the end of the list, for
            // example after a removal shortened it.
            _bookmarks.ElementAtOrDefault(_pageIndex)?.VideoViewPlayer?.Stop();
            _pageIndex = position;
            // Shows the first frame of the newly selected video, if the page has a player, so the
            // page is not blank before play is pressed.
            _bookmarks[position]?.VideoViewPlayer?.DisplayFirstFrame();
        }
        #endregion
    }
}
