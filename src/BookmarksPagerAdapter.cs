/*
 * Builds one ViewPager page per bookmark. A multiple gets a tappable preview image, a video gets a
 * VideoView driven by a new VideoViewPlayer, and any other bookmark gets a zoomable PhotoView. The
 * bookmark list is shared with the activity, which calls RemoveBookmark, RotateLeft, RotateRight
 * and RestoreSystemVolume on this adapter. Building the first video page may mute the music
 * stream; the volume read at construction is kept so RestoreSystemVolume can bring it back. When
 * the first page built is a video at position 0, it starts playing once prepared and may first
 * show a tip about external players.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Android.Support.V4.View;
using Drabelix.Xamarin.Common.UI.Media;
using View = Android.Views.View;
using static ImageViews.Photo.PhotoView;
using ImageViews.Photo;
using Task = System.Threading.Tasks.Task;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;

namespace com.Drabelix.ZoomFI.App
{
    public class BookmarksPagerAdapter : PagerAdapter
    {
        public event Action<bool> ScaleChanged;

        public List<BookmarkExtended> Bookmarks { get; }
        /// <summary>
        /// Position of the first page ever instantiated; -1 until a page has been built.
        /// </summary>
        public int FirstPage { get; private set; } = -1;
        public AudioManager AudioManager { get; }
        
        private TaskScheduler UiThread => TaskScheduler.FromCurrentSynchronizationContext();
        private readonly Action<int> _onClick;
        private bool _isVolumeMuted;
        private readonly Activity _context;
        private readonly IVideoPlayerListener _videoPlayerListener;
        private readonly ViewPager _viewPager;
        private bool _videoPrepared;
        private bool _tipExternalMediaPlayerDialogDisplayed;
        /// <summary>
        /// Music-stream volume at construction time, restored by RestoreSystemVolume.
        /// </summary>
        private readonly int _systemVolume;

        public BookmarksPagerAdapter(Activity context, ViewPager viewPager, List<BookmarkExtended> bookmarks, Action<int> onClick)
        {
            _context = context;
            // The context must implement IVideoPlayerListener; otherwise this cast throws.
            _videoPlayerListener = (IVideoPlayerListener)context;
            _viewPager = viewPager;
            Bookmarks = bookmarks;
            _onClick = onClick;
            AudioManager = (AudioManager)context.GetSystemService(Context.AudioService);
            _systemVolume = AudioManager.GetStreamVolume(Stream.Music);
        }

        public override int Count => Bookmarks.Count;

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            View contentView = LayoutInflater.From(_context).Inflate(Resource.Layout.activity_bookmarks_bookmark_view, container, false);
            // The tag lets the activity find this page later through FindViewWithTag.
            contentView.Tag = position;

            if (FirstPage == -1)
            {
                FirstPage = position;
            }

            BookmarkExtended bookmarkExtended = Bookmarks[position];
            // Rotation resets whenever a page is rebuilt, matching the freshly decoded, unrotated
            // bitmap.
            bookmarkExtended.RotationDegreeInternal = 0;

            ImageView photoButtonView = contentView.FindViewById<ImageView>(Resource.Id.image_multiple);
            PhotoView photoView = contentView.FindViewById<PhotoView>(Resource.Id.photo);
            VideoView videoView = contentView.FindViewById<VideoView>(Resource.Id.video_view);

            videoView.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo ? ViewStates.Visible : ViewStates.Gone;
            videoView.Click += (s, e) => _videoPlayerListener.OnMediaViewClick();
            var isMultiple = LocalUtils.IsMultiple(bookmarkExtended.Bookmark);

            ImageView multipleImageView = contentView.FindViewById<ImageView>(Resource.Id.image_multiple_show);
            multipleImageView.Visibility = isMultiple ? ViewStates.Visible : ViewStates.Gone;
            
            if (isMultiple)
            {
                Bitmap bitmap = BitmapFactory.DecodeFile(bookmarkExtended.Bookmark.MediaUrl);
                photoButtonView.SetImageBitmap(bitmap);
                photoButtonView.Click += (s, e) => _onClick(position);
                photoButtonView.Visibility = ViewStates.Visible;
            }
            else if (bookmarkExtended.Bookmark.ImageMetadata.IsVideo)
            {
                // Mutes at most once per adapter, on the first video page built, unless the user
                // setting asks for sound.
                if (!_isVolumeMuted && !LocalUtils.StartVideoWithSound())
                {
                    _isVolumeMuted = true;
                    AudioManager.SetStreamVolume(Stream.Music, 0, 0);
                }

                videoView.SetVideoPath(bookmarkExtended.Bookmark.MediaVideoUrl);
                bookmarkExtended.VideoViewPlayer = new VideoViewPlayer(_context,videoView,
                                                                       _videoPlayerListener.OnStarted, 
                                                                       _videoPlayerListener.OnPaused, 
                                                                       _videoPlayerListener.OnTotalDurationUpdated,
                                                                       _videoPlayerListener.OnCurrentDurationUpdated, 
                                                                       _videoPlayerListener.VideoSeekBar);
                // Auto-starts only when the first page ever built is position 0 and no video has
                // prepared yet. For example, opening the viewer at index 2 never auto-plays.
                if (position == 0 && FirstPage == position && !_videoPrepared)
                {
                    videoView.Prepared += (s, e) =>
                    {
                        _videoPrepared = true;
                        if (!_tipExternalMediaPlayerDialogDisplayed && !LocalUtils.GetDontDisplayUseExternalMediaPlayerTipAgain())
                        {
                            DisplayExternalMediaPlayerTip();
                        }

                        // FirstPage is 0 on this path, so this starts the player that was just
                        // attached.
                        Bookmarks[FirstPage].VideoViewPlayer.ToggleStart();
                    };
                }
            }
            else
            {
                Bitmap bitmap = BitmapFactory.DecodeFile(bookmarkExtended.Bookmark.MediaUrl);
                photoView.SetImageBitmap(bitmap);
                photoView.Visibility = ViewStates.Visible;
            }

            container.AddView(contentView);
            return contentView;
        }

        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object view)
        {
            container.RemoveView(view as View);
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            // InstantiateItem returns the page view itself as its key, so a page matches its key
            // only by identity.
            return view == obj;
        }

        public void RestoreSystemVolume()
        {
            if (_isVolumeMuted)
            {
                AudioManager.SetStreamVolume(Stream.Music, _systemVolume, 0);
            }
        }

        private void DisplayExternalMediaPlayerTip()
        {
            // This flag blocks a second tip while one is open. Pressing OK clears it.
            _tipExternalMediaPlayerDialogDisplayed = true;
            var frameLayout = new FrameLayout(_context);
            View view = _context.LayoutInflater.Inflate(Resource.Layout.activity_bookmarks_alert_dialog, frameLayout);

            var builder = new AlertDialog.Builder(_context, Resource.Style.AppThemeTransparentNoActionBarDialog);
            TextView textView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
            textView.SetText(Resource.String.bookmarks_external_media_player_tip);
            textView.SetTextColor(Color.Black);
            CheckBox checkBox = view.FindViewById<CheckBox>(Resource.Id.check);
            checkBox.SetTextColor(Color.Black);

            builder.SetView(view);
            builder.SetIcon(Resource.Drawable.ic_launcher_round);
            builder.SetTitle(Resource.String.external_media_player_tip);
            // Not cancelable, so the dialog closes only through OK, where the checkbox choice is
            // saved.
            builder.SetCancelable(false);
            builder.SetPositiveButton(Android.Resource.String.Ok, (senderDialog, args) =>
            {
                _tipExternalMediaPlayerDialogDisplayed = false;
                if (checkBox.Checked)
                {
                    LocalUtils.SetDontDisplayUseExternalMediaPlayerTipAgain();
                }
                ((Dialog)senderDialog).Dismiss();
            });
            AlertDialog alertDialog = builder.Show();
            // Clears the window background so the transparent dialog style shows through.
            alertDialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
        }

        public void RemoveBookmark(int position)
        {
            // Detaching and reattaching the adapter forces the pager to rebuild every page, so the
            // position tags match the shifted list.
            _viewPager.Adapter = null;

            Bookmark bookmarkToRemove = Bookmarks[position].Bookmark;
            Bookmarks.RemoveAt(position);
            // Deleting the stored bookmark and its files runs in the background and is not
            // awaited.
            Task.Run(() => BookmarksProvider.Instance.DeleteBookmarksAsync(new[] { bookmarkToRemove }));

            // Removing the last item moves the pager to the new last item. For example, removing
            // index 4 of 5 leaves Count at 4, so the position becomes 3.
            if (position == Count)
            {
                position--;
            }

            _viewPager.Adapter = this;
            _viewPager.SetCurrentItem(position, false);
        }

        private void OnScaleChanged(ScaleChangedEventArgs e)
        {
            ScaleChanged?.Invoke(e.ScaleFactor > 1);
        }

        public void RotateLeft(PhotoView imageView)
        {
            // Rotation accumulates in 90-degree steps; for example, two left taps give -180.
            Bookmarks[_viewPager.CurrentItem].RotationDegreeInternal -= 90;
            Rotate(imageView);
        }

        public void RotateRight(PhotoView imageView)
        {
            Bookmarks[_viewPager.CurrentItem].RotationDegreeInternal += 90;
            Rotate(imageView);
        }

        private void Rotate(PhotoView imageView)
        {
            if (imageView == null)
            {
                return;
            }

            // Any failure to decode or rotate is caught, and the current image stays as it was.
            try
            {
                // The original file is decoded again on each turn and the total rotation is
                // applied, so repeated turns do not compound quality loss.
                Bitmap bitmap = BitmapFactory.DecodeFile(Bookmarks[_viewPager.CurrentItem].Bookmark.MediaUrl);
                if (bitmap == null)
                {
                    return;
                }

                var matrix = new Matrix();
                matrix.PostRotate(Bookmarks[_viewPager.CurrentItem].RotationDegreeInternal);
                Bitmap rotatedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
                imageView.SetImageBitmap(rotatedBitmap);
            }
            catch
            {
            }
        }
    }
}
