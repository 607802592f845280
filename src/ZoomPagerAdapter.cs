/*
 * Shows a list of bookmarks as ViewPager pages, each holding either a photo or a video.
 * InstantiateItem inflates a page and fills it. A photo comes from a local file if one exists, and
 * otherwise is downloaded on a background task and set on the creating thread. A video gets a
 * VideoViewPlayer, and the music stream may be muted for it. The pages share FirstPage,
 * _videoPrepared and _isVolumeMuted, which decide which page autostarts or reports loading and
 * whether RestoreSystemVolume acts. Further members queue downloads, share the current item and
 * rotate its bitmap in 90-degree steps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using ImageViews.Photo;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using Drabelix.Xamarin.Common.UI;
using Drabelix.Xamarin.Common.UI.Media;
using Byte = Java.Lang.Byte;
using File = System.IO.File;
using String = System.String;
using Uri = Android.Net.Uri;

namespace com.Drabelix.ZoomFI.App
{
    public class ZoomPagerAdapter : PagerAdapter
    {
        /// <summary>
        /// Raised with true when the zoom scale factor goes above 1, and with false otherwise.
        /// </summary>
        public event Action<bool> ScaleChanged;

        public List<BookmarkExtended> Bookmarks { get; }
        public AudioManager AudioManager { get; }
        /// <summary>
        /// The position of the first page ever instantiated, set once and -1 before that; load
        /// events are reported to the listener only for this page.
        /// </summary>
        public int FirstPage { get; private set; } = -1;
        
        /// <summary>
        /// Set when this adapter mutes the music stream; it stops a second mute and tells
        /// RestoreSystemVolume whether to act.
        /// </summary>
        private bool _isVolumeMuted;
        private readonly Activity _context;
        private readonly IVideoPlayerListener _videoPlayerListener;
        private readonly ViewPager _viewPager;
        /// <summary>
        /// Makes the first page's autostart or first-frame step run only once, even if Prepared
        /// fires again.
        /// </summary>
        private bool _videoPrepared;
        /// <summary>
        /// The music volume read at construction, before any page can mute it; RestoreSystemVolume
        /// puts it back.
        /// </summary>
        private readonly int _systemVolume;

        public ZoomPagerAdapter(Activity context, ViewPager viewPager, List<BookmarkExtended> bookmarks)
        {
            _context = context;
            // The activity must implement IVideoPlayerListener, or this cast throws
            // InvalidCastException.
            _videoPlayerListener = (IVideoPlayerListener)context;
            _viewPager = viewPager;

            Bookmarks = bookmarks;

            AudioManager = (AudioManager)_context.GetSystemService(Context.AudioService);
            _systemVolume = AudioManager.GetStreamVolume(Stream.Music);
        }

        /// <summary>
        /// Captures the synchronization context of the thread reading the property, so
        /// continuations scheduled from InstantiateItem run on the thread that built the page.
        /// </summary>
        private TaskScheduler UiThread => TaskScheduler.FromCurrentSynchronizationContext();

        public override int Count => Bookmarks.Count;

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            View v = LayoutInflater.From(_context).Inflate(Resource.Layout.layout_item, container, false);
            v.Tag = position;

            if (FirstPage == -1)
            {
                FirstPage = position;
            }

            var loadingView = v.FindViewById<LinearLayout>(Resource.Id.ItemLoadingView);

            var bookmarkExtended = Bookmarks[position];
            // Rotation restarts at zero whenever a page view is rebuilt, so the stored angle
            // matches the fresh, unrotated image.
            bookmarkExtended.RotationDegreeInternal = 0;

            var path = LocalUtils.GetMediaFullFileName(bookmarkExtended.Bookmark);
            var imageView = v.FindViewById<PhotoView>(Resource.Id.image_view);
            var videoView = v.FindViewById<VideoView>(Resource.Id.VideoView);

            videoView.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo ? ViewStates.Visible : ViewStates.Gone;
            videoView.Click += (s, e) => _videoPlayerListener.OnMediaViewClick();

            if (bookmarkExtended.Bookmark.ImageMetadata.IsVideo)
            {
                imageView.Visibility = ViewStates.Gone;
                videoView.Visibility = ViewStates.Visible;

                // Mutes at most once, and only when the app setting says videos should not start
                // with sound; a volume of 0 with flags 0 shows no volume UI.
                if (!_isVolumeMuted && !LocalUtils.StartVideoWithSound())
                {
                    _isVolumeMuted = true;
                    AudioManager.SetStreamVolume(Stream.Music, 0, 0);
                }

                // Example with FirstPage 0: page 0 autostarts if purchased, or else shows its
                // first frame, but only on its first preparation. Every other page shows its first
                // frame. If FirstPage is 3, page 3 matches neither branch and only reports
                // OnMediaLoaded.
                videoView.Prepared += (s, e) =>
                {
                    // Posts the view change to the application's UI synchronization context.
                    Application.SynchronizationContext.Post(_ =>
                    {
                        loadingView.Visibility = ViewStates.Gone;

                    }, null);

                    //Control start video
                    if (position == 0 && FirstPage == position && !_videoPrepared)
                    {
                        _videoPrepared = true;

                        if (ZoomActivity.IsPurchased)
                        {
                            Bookmarks[FirstPage].VideoViewPlayer.ToggleStart();
                        }
                        else
                        {
                            Bookmarks[FirstPage].VideoViewPlayer.DisplayFirstFrame();
                        }
                    }
                    else if (FirstPage != position)
                    {
                        Bookmarks[position].VideoViewPlayer.DisplayFirstFrame();
                    }

                    //Fire event controls setup
                    if (FirstPage == position)
                    {
                        _videoPlayerListener.OnMediaLoaded(MediaType.Video);
                    }
                };

                loadingView.Visibility = ViewStates.Visible;

                // Prepared fires after the VideoViewPlayer below is assigned; the handler reads it
                // through Bookmarks.
                Uri uri = Uri.Parse(bookmarkExtended.Bookmark.ImageMetadata.VideoUrl);
                videoView.SetVideoURI(uri);

                // The player forwards start, pause and duration changes to the listener's
                // callbacks and drives the listener's seek bar.
                bookmarkExtended.VideoViewPlayer = new VideoViewPlayer(_context, videoView, _videoPlayerListener.OnStarted, _videoPlayerListener.OnPaused,
                            _videoPlayerListener.OnTotalDurationUpdated, _videoPlayerListener.OnCurrentDurationUpdated, _videoPlayerListener.VideoSeekBar);
            }
            else
            {
                videoView.Visibility = ViewStates.Gone;
                imageView.Visibility = ViewStates.Visible;

                // A cached file is used directly, and MediaUrl is pointed at it. Unlike the
                // download branch, this reports the image as loaded for every page, not only for
                // FirstPage.
                if (File.Exists(path))
                {
                    bookmarkExtended.Bookmark.MediaUrl = path;
                    var bitmap = BitmapFactory.DecodeFile(path);
                    imageView.SetImageBitmap(bitmap);
                    imageView.Visibility = ViewStates.Visible;

                    _videoPlayerListener.OnMediaLoaded(MediaType.Image);
                }
                else
                {
                    loadingView.Visibility = ViewStates.Visible;
                    var url = LocalUtils.GetMediaUrl(bookmarkExtended.Bookmark);
                    // The download runs on the thread pool, and the continuation runs on UiThread.
                    // The bitmap is kept on the bookmark so that Rotate can use it later.
                    Task.Run(async () => bookmarkExtended.Bitmap = await CommonUtils.GetImageBitmapFromUrlAsync(url)).ContinueWith(t =>
                    {
                        loadingView.Visibility = ViewStates.Gone;

                        // A failed download shows the error and reports nothing as loaded.
                        if (t.IsFaulted || bookmarkExtended.Bitmap == null)
                        {
                            Toast.MakeText(_context, Resource.String.message_title_error, ToastLength.Long).Show();
                            return;
                        }

                        imageView.SetImageBitmap(bookmarkExtended.Bitmap);

                        if (FirstPage == position)
                        {
                            _videoPlayerListener.OnMediaLoaded(MediaType.Image);
                        }
                    }, UiThread);
                }
            }

            // The view itself is the key object that is returned, so IsViewFromObject can compare
            // by identity.
            container.AddView(v);
            return v;
        }

        /// <summary>
        /// Does nothing unless this adapter muted the stream, so the user's own volume changes are
        /// left alone.
        /// </summary>
        public void RestoreSystemVolume()
        {
            if (_isVolumeMuted)
            {
                AudioManager.SetStreamVolume(Stream.Music, _systemVolume, 0);
            }
        }

        /// <summary>
        /// Indexes Bookmarks by the pager's current item.
        /// </summary>
        public BookmarkExtended GetCurrentBookmarkExtended()
            => Bookmarks[_viewPager.CurrentItem];

        /// <summary>
        /// A video bookmark whose files are both missing starts two downloads, one for the video
        /// URL and one for the image URL.
        /// </summary>
        public void Download(BookmarkExtended bookmarkExtended)
        {
            if (bookmarkExtended.Bookmark.ImageMetadata.IsVideo &&
                !File.Exists(LocalUtils.GetVideoFullFileName(bookmarkExtended.Bookmark)))
            {
                Services.DownloadService.Start(_context, bookmarkExtended.Bookmark.ImageMetadata.VideoUrl, false);
            }

            if (!File.Exists(LocalUtils.GetImageFullFileName(bookmarkExtended.Bookmark)))
            {
                var url = LocalUtils.GetImageUrl(bookmarkExtended.Bookmark);
                Services.DownloadService.Start(_context, url, false);
            }
        }

        /// <summary>
        /// Calls Download once per bookmark, so files already on disk are skipped.
        /// </summary>
        public void DownloadMultiple()
        {
            foreach (var bookmarkExtended in Bookmarks)
            {
                Download(bookmarkExtended);
            }
        }

        /// <summary>
        /// The object is the view returned by InstantiateItem.
        /// </summary>
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object view)
        {
            container.RemoveView(view as View);
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object obj) => view == obj;

        /// <summary>
        /// Turns the scale into a flag: a factor of 1.5 gives true, and 1.0 gives false.
        /// </summary>
        private void OnScaleChanged(ScaleChangedEventArgs e)
            => ScaleChanged?.Invoke(e.ScaleFactor > 1);

        /// <summary>
        /// Prefers sharing the local file, with true marking a video. It falls back to sharing the
        /// bookmark's URL when the file is not on disk.
        /// </summary>
        public void Share()
        {
            var bookmark = GetCurrentBookmarkExtended().Bookmark;
            var path = LocalUtils.GetMediaFullFileName(bookmark);

            if (bookmark.ImageMetadata.IsVideo)
            {
                if (File.Exists(path))
                {
                    LocalUtils.ShareMedia(_context, path, true);
                    return;
                }
            }
            else if (File.Exists(path))
            {
                LocalUtils.ShareMedia(_context, path, false);
                return;
            }

            LocalUtils.ShareUrl(_context, bookmark);
        }

        public void RotateLeft(PhotoView imageView)
        {
            var itemBookmark = GetCurrentBookmarkExtended();
            // The angle accumulates without wrapping: three left turns give -270, which rotates
            // the same as 90.
            itemBookmark.RotationDegreeInternal -= 90;

            Rotate(imageView, itemBookmark.Bitmap);
        }

        public void RotateRight(PhotoView imageView)
        {
            var itemBookmark = GetCurrentBookmarkExtended();
            itemBookmark.RotationDegreeInternal += 90;

            Rotate(imageView, itemBookmark.Bitmap);
        }

        /// <summary>
        /// Rotates the stored original bitmap by the item's total angle each time, so repeated
        /// turns never compound resampling. It returns early if the view or bitmap is missing, and
        /// if creating the bitmap throws, the previous image stays.
        /// </summary>
        private void Rotate(PhotoView imageView, Bitmap bitmap)
        {
            if (imageView == null || bitmap == null)
            {
                return;
            }

            try
            {
                Matrix matrix = new Matrix();
                matrix.PostRotate(Bookmarks[_viewPager.CurrentItem].RotationDegreeInternal);
                // The filter flag smooths pixels for rotations that are not multiples of 90.
                Bitmap rotatedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
                imageView.SetImageBitmap(rotatedBitmap);
            }
            catch
            {
            }
        }
    }
}
