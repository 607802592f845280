/*
 * Shows one shared or bookmarked post as swipeable image and video pages, with rotate, download,
 * bookmark, share and playback controls. OnCreate reads the launch intent, which carries either
 * shared text or a JSON Bookmark. It also wires the buttons and registers a download-complete
 * receiver. OnResume then resolves the bookmark and loads saved bookmarks on a background task,
 * and builds the ZoomPagerAdapter on the UI thread. The fields _bookmark, _bookmarks and
 * _savedBookmarks are shared by those steps and by the bookmark handlers. Most actions are gated
 * by the static IsPurchased flag, which every resume refreshes through AppUtils.CheckPurchase.
 */
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Support.V7.App;
using Android.Content.PM;
using Android.Content;
using Plugin.CurrentActivity;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Plugin.DownloadManager;
using System.Collections.Generic;
using Android.Provider;
using ImageViews.Photo;
using System.IO;
using Android.Graphics;
using com.Drabelix.ZoomFI.App.Services;
using Xamarin.Essentials;
using Android.Support.V4.View;
using Java.Lang;
using Drabelix.Xamarin.Common.UI.Media;
using Exception = System.Exception;
using Android.Net;
using System;
using Android.Content.Res;
using Android.Runtime;
using Android.Views;
using Android.Support.V4.Content;
using Android.Graphics.Drawables;
using Drabelix.Xamarin.Common.UI;
using Android.Support.Design.Widget;
using IAP;

namespace com.Drabelix.ZoomFI.App
{
	/// <summary>
	/// Orientation and screen-size changes are handled in OnConfigurationChanged instead of
	/// recreating the activity. SingleTask keeps a single instance, and the intent filter lets
	/// other apps send plain text to it.
	/// </summary>
	[Activity(
		Label = "ZoomFI",
		ConfigurationChanges = ConfigChanges.Orientation |
			ConfigChanges.ScreenSize,
		LaunchMode = LaunchMode.SingleTask,
		Exported = true,
		ParentActivity = typeof(MainActivity),
		Theme = "@style/AppThemeTransparentNoActionBar")]
	[IntentFilter(new[] { "android.intent.action.SEND" }, 
		Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
		DataMimeType = "text/plain")]
	[MetaData("android.support.PARENT_ACTIVITY", Value = ".MainActivity")]
	public class ZoomActivity : AppCompatActivity, IVideoPlayerListener, ViewPager.IOnPageChangeListener
	{
		private readonly List<string> _openedFileNames = new List<string>();

		// Intent extra key under which Launch stores a JSON-serialized Bookmark and OnCreate reads
		// it back.
		public const string BookmarksParameter = "BookmarksParameter";

		// Static, so the value is shared by all instances. It stays false until a purchase check
		// or purchase reports success.
		public static bool IsPurchased;

		private DownloadCompletedBroadcastReceiver _downloadCompletedBroadcastReceiver;

		private CoordinatorLayout _rootView;

		private LinearLayout _buttonsView;

		private RelativeLayout _layoutFab;

		private ImageButton _addBookmarkButton;

		private ImageButton _togglePlayButton;

		private ImageButton _rotateLeftButton;

		private ImageButton _rotateRightButton;

		private ImageButton _externalMediaPlayerButton;

		private LinearLayout _mediaPlayerLayout;

		private TextView _multiplePositionView;

		private SeekBar _videoProgressBar;

		private TextView _currentDurationLabel;

		private TextView _totalDurationLabel;

		private ViewPager _viewPager;

		private ZoomPagerAdapter _zoomPagerAdapter;

		private FloatingActionButton _purchaseFab;

		// One entry per pager page, so an index here is the same as a ViewPager position.
		private List<BookmarkExtended> _bookmarks;

		// Bookmarks last read from or returned by BookmarksProvider; UpdateBookmarkIsSaved matches
		// _bookmark against them.
		private List<Bookmark> _savedBookmarks;
		
		// Bookmark for the opened post; UpdateBookmarkIsSaved replaces it with the saved copy when
		// one matches.
		private Bookmark _bookmark;

		// Page selected before the current one, so OnPageSelected can stop its video.
		private int _pageIndex;

		// Stays false until the first OnMediaLoaded callback; until then scroll events are
		// ignored.
		private bool _firstMediaLoaded;

		// Text received through Intent.ExtraText; it is null or empty when the activity was opened
		// with a bookmark.
		private string _sharedToData;

		// Evaluated where ContinueWith is called, which is on the UI thread here, so the
		// continuations run on the UI thread.
		private TaskScheduler UIThread => TaskScheduler.FromCurrentSynchronizationContext();

		public SeekBar VideoSeekBar => _videoProgressBar;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			// Set before base.OnCreate so the window can draw behind the system bars.
			Window.SetFlags(WindowManagerFlags.LayoutNoLimits, WindowManagerFlags.LayoutNoLimits);
			base.OnCreate(savedInstanceState);

			if (savedInstanceState == null)
			{
				// The fade transition runs only on a fresh start, not when state is being
				// restored.
				OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
			}

			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			SetContentView(Resource.Layout.activity_zoom);
			CrossCurrentActivity.Current.Activity = this;

			_rootView = FindViewById<CoordinatorLayout>(Resource.Id.rootView);
			_layoutFab = FindViewById<RelativeLayout>(Resource.Id.layoutFab);
			_purchaseFab = FindViewById<FloatingActionButton>(Resource.Id.fabPurchase);
			_purchaseFab.Click += (s, e) => GetPremiumVersion();

			_sharedToData = Intent.GetStringExtra(Intent.ExtraText);

			if (!string.IsNullOrEmpty(_sharedToData))
			{
				// Text that fails the LocalUtils URL check ends the task, yet the rest of OnCreate
				// still runs.
				if (!LocalUtils.IsInstagramTargetUrl(_sharedToData))
				{
					FinishAffinity();
				}
			}
			else
			{
				// Without shared text, the bookmark must arrive as JSON under BookmarksParameter.
				_bookmark = JsonConvert.DeserializeObject<Bookmark>(Intent.GetStringExtra(BookmarksParameter));
			}

			_viewPager = FindViewById<ViewPager>(Resource.Id.mediaViewPager);
			_viewPager.PageScrolled += OnViewPagerPageScrolled;
			_viewPager.AddOnPageChangeListener(this);

			_multiplePositionView = FindViewById<TextView>(Resource.Id.multiplePositionView);

			_mediaPlayerLayout = FindViewById<LinearLayout>(Resource.Id.mediaPlayer);
			_mediaPlayerLayout.Visibility = ViewStates.Gone;
			
			_videoProgressBar = FindViewById<SeekBar>(Resource.Id.seekBar);
			_currentDurationLabel = FindViewById<TextView>(Resource.Id.duration);
			_totalDurationLabel = FindViewById<TextView>(Resource.Id.total);
			_togglePlayButton = FindViewById<ImageButton>(Resource.Id.itemTogglePlay);
			_togglePlayButton.Click += (s, e) =>  TogglePlay();
			var fastRewindButton = FindViewById<ImageButton>(Resource.Id.itemFastRewind);
			fastRewindButton.Click += (s, e) => FastRewind();
			var fastForwardButton = FindViewById<ImageButton>(Resource.Id.itemFastForward);
			fastForwardButton.Click += (s, e) => FastForward();
			_externalMediaPlayerButton = FindViewById<ImageButton>(Resource.Id.itemExternalMediaPlayer);
			_externalMediaPlayerButton.Click += (s, e) => OpenInExternalMediaPlayer();
		
			_rotateLeftButton = FindViewById<ImageButton>(Resource.Id.rotateLeftButton);
			_rotateLeftButton.Click += (s, e) =>
			{
				// Uses the page view tagged with the current position and passes its PhotoView to
				// the adapter to rotate.
				var zoomView = GetViewByPosition(_viewPager.CurrentItem);
				var photoView = zoomView.FindViewById<PhotoView>(Resource.Id.image_view);
				_zoomPagerAdapter.RotateLeft(photoView);
			};
			_rotateRightButton = FindViewById<ImageButton>(Resource.Id.rotateRightButton);
			_rotateRightButton.Click += (s, e) =>
			{
				var zoomView = GetViewByPosition(_viewPager.CurrentItem);
				var photoView = zoomView.FindViewById<PhotoView>(Resource.Id.image_view);
				_zoomPagerAdapter.RotateRight(photoView);
			};
			_downloadCompletedBroadcastReceiver = new DownloadCompletedBroadcastReceiver();
			// Runs for any completed download and uses the page shown when the broadcast arrives.
			// It writes a thumbnail only when the image file exists and no thumbnail has been made
			// yet.
			_downloadCompletedBroadcastReceiver.DownloadCompleted += () =>
			{
				var bookmarkExtended = GetCurrentBookmarkExtended();
				var sourceFile = LocalUtils.GetImageFullFileName(bookmarkExtended.Bookmark);
				var targetFile = LocalUtils.GetThumbnailFullFileName(bookmarkExtended.Bookmark);

				if (File.Exists(sourceFile) && !File.Exists(targetFile))
				{
					var loadedBitmap = BitmapFactory.DecodeFile(sourceFile);
					CommonUtils.SaveThumbnail(loadedBitmap, targetFile);
				}
			};
			// Paired with UnregisterReceiver in OnDestroy.
			RegisterReceiver(_downloadCompletedBroadcastReceiver, new IntentFilter(DownloadManager.ActionDownloadComplete));

			var downloadButton = FindViewById<ImageButton>(Resource.Id.itemDownload);
			downloadButton.Click += (s, e) =>
			{
				if (!IsPurchased)
				{
					DisplayPremiumFeatureDialog(GetString(Resource.String.premiumDownload));
				}
				else
				{
					var bookmarkExtended = GetCurrentBookmarkExtended();

					// Downloads the current page only when its media file is not already stored
					// locally.
					if (!LocalUtils.IsMediaFileExists(bookmarkExtended.Bookmark))
					{
						_zoomPagerAdapter.Download(bookmarkExtended);
					}
				}
			};
			_addBookmarkButton = FindViewById<ImageButton>(Resource.Id.itemAddBookmark);
			_addBookmarkButton.Click += (s, e) =>
			{
				if (!IsPurchased)
				{
					DisplayPremiumFeatureDialog(GetString(Resource.String.premiumBookmark));
				}
				else 
				{
					DisplayLoadingView();

					// The add or delete call blocks this worker thread instead of the UI; the
					// loading view is posted so it can be shown and hidden from any thread.
					Task.Run(() =>
					{
						_savedBookmarks = new List<Bookmark>(AddRemoveFromBookmarksAsync().Result);
					}).ContinueWith(t =>
					{
						HideLoadingView();
						// On failure _savedBookmarks keeps its old value and only an error toast
						// is shown.
						if (t.IsFaulted)
						{
							Android.Widget.Toast.MakeText(this, Resource.String.message_title_error, ToastLength.Long).Show();
							return;
						}

						// Syncs _bookmark with the returned list, which flips the icon, before the
						// toast reads IsSaved.
						UpdateBookmarkIsSaved();
						OnAfterAddRemoveBookmark();
					}, UIThread);
				}
			};
			var shareButton = FindViewById<ImageButton>(Resource.Id.itemShare);
			shareButton.Click += (s, e) =>
			{
				if (!IsPurchased)
				{
					DisplayPremiumFeatureDialog(GetString(Resource.String.premiumShare));
				}
				else
				{
					Share();
				}
			};

			_buttonsView = FindViewById<LinearLayout>(Resource.Id.buttonsLayout);
			// Sets the first layout for the current orientation; OnConfigurationChanged calls it
			// again on rotation.
			RefreshButtonsLocation();
		}

		protected override void OnResume()
		{
			base.OnResume();

			// The adapter is built only once per instance, so later resumes only repeat the
			// purchase check.
			if (_zoomPagerAdapter == null)
			{
				Task.Run(async () =>
				{
					if (_bookmark == null)
					{
						// A post opened from shared text gets a new Bookmark built from its
						// fetched metadata, with no local media paths yet.
						var imageMetadata = ImageMetadata.GetImageMetadata(_sharedToData).Result;

						_bookmark = new Bookmark(imageMetadata, null, null, null);
					}

					var savedBookmarks = await BookmarksProvider.Instance.GetBookmarksAsync();
					_savedBookmarks = new List<Bookmark>(savedBookmarks);
				}).ContinueWith(t =>
				{
					// If the metadata or the saved bookmarks cannot be loaded, the activity closes
					// after an error toast.
					if (t.IsFaulted)
					{
						Android.Widget.Toast.MakeText(this, Resource.String.message_title_error, ToastLength.Long).Show();
						Finish();
						return;
					}

					UpdateBookmarkIsSaved();

					// Expands the bookmark into one BookmarkExtended per item, so a multi-item
					// post gets several pages.
					_bookmarks = LocalUtils.GetMultipleBookmarks(_bookmark, false).Select(b => new BookmarkExtended(b)).ToList();
					_zoomPagerAdapter = new ZoomPagerAdapter(this, _viewPager, _bookmarks);
					_viewPager.Adapter = _zoomPagerAdapter;

					// The "n/total" label is shown only when there is more than one page.
					_multiplePositionView.Visibility = _bookmarks.Count > 1 ? ViewStates.Visible : ViewStates.Gone;
					UpdatePositionInCollectionView(0);

					// The private-profile notice appears unless the user earlier ticked its "don't
					// show again" box.
					if (_bookmark.ImageMetadata.IsPrivate && !LocalUtils.GetDontDisplayProfileInfoAgain())
					{
						DisplayPrivateProfileDialog();
					}
				}, UIThread);
			}

			// Runs on every resume so that IsPurchased and the purchase button follow the current
			// purchase state.
			AppUtils.CheckPurchase(this, OnIsPurchaseResult);
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Passes activity results on to the purchase helper so that a purchase flow started
			// here can finish.
			IAPAndroidAppHelper.OnActivityResult(requestCode, resultCode, data);
		}

		private void OnIsPurchaseResult(bool isPurchased)
		{
			LogUtil.Log($"{nameof(MainActivity)} {nameof(OnIsPurchaseResult)}: {isPurchased}");
			// Stores one of two fixed preference values depending on the result.
			Preferences.Set("drabelixip", isPurchased ? 127003 : -127002);
			// The purchase button is hidden once the app is purchased.
			_layoutFab.Visibility = isPurchased ? ViewStates.Gone : ViewStates.Visible;

			IsPurchased = isPurchased;
		}

		protected override void OnPause()
		{
			base.OnPause();

			// Resets the toggle icon to "play" when the activity leaves the foreground.
			OnPaused();
			OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
		}

		protected override void OnDestroy()
		{
			// The adapter may still be null if OnResume's setup never finished.
			_zoomPagerAdapter?.RestoreSystemVolume();
			UnregisterReceiver(_downloadCompletedBroadcastReceiver);

			base.OnDestroy();
		}

		public void OnReceive(Context ctxt, Intent intent)
		{
		}

		public void DisplayLoadingView()
		{
			// Posted to the application's synchronization context so that background tasks can
			// call it. GetLoadingView runs later on the UI thread.
			Android.App.Application.SynchronizationContext.Post(_ => GetLoadingView().Visibility = ViewStates.Visible, null);
		}

		public void HideLoadingView()
		{
			Android.App.Application.SynchronizationContext.Post(_ => GetLoadingView().Visibility = ViewStates.Gone, null);
		}

		private LinearLayout GetLoadingView()
		{
			// Returns the loading view inside the current page.
			return GetViewByPosition(_viewPager.CurrentItem).FindViewById<LinearLayout>(Resource.Id.ItemLoadingView);
		}

		private void UpdatePositionInCollectionView(int position)
		{
			// Turns the zero-based position into a one-based label; position 0 of 3 pages shows
			// "1/3".
			_multiplePositionView.Text = $"{position + 1}/{_bookmarks.Count}";
		}

		private View GetViewByPosition(int position)
		{
			// Finds the page view whose tag equals the position, and returns null if no view
			// carries that tag.
			return _viewPager.RootView.FindViewWithTag(position);
		}

		private void ToggleMediaPlayerVisibility()
		{
			_mediaPlayerLayout.Visibility = _mediaPlayerLayout.Visibility == ViewStates.Visible ? ViewStates.Invisible : ViewStates.Visible;
		}

		private void UpdateBookmarkIsSaved()
		{
			// Matches by metadata URL, ignoring case.
			var existingBookmark = _savedBookmarks.FirstOrDefault(b => 
				b.ImageMetadata.Url.Equals(_bookmark.ImageMetadata.Url, System.StringComparison.InvariantCultureIgnoreCase));
			if (existingBookmark == null)
			{
				// No saved match means the current bookmark is treated as unsaved.
				_bookmark.IsSaved = false;
			}
			else
			{
				// The saved copy, with its stored media paths, replaces the working bookmark.
				_bookmark = existingBookmark;
			}

			UpdateAddBookmarkIcon();
		}

		private void UpdateAddBookmarkIcon()
		{
			// An outline icon means not saved and a filled icon means saved.
			_addBookmarkButton.SetImageResource(!_bookmark.IsSaved
				? Resource.Drawable.BookmarkBorder
				: Resource.Drawable.Bookmark);
		}

		private void OnAfterAddRemoveBookmark()
		{
			if (_bookmark.IsSaved)
			{
				Android.Widget.Toast.MakeText(this, Resource.String.successSavedBookmark, ToastLength.Long).Show();
			}
			else
			{
				// After removal the local media paths are cleared. Adding again then goes through
				// the download branch of AddRemoveFromBookmarksAsync.
				_bookmark.MediaUrl = null;
				_bookmark.MediaThumbnailUrl = null;
				_bookmark.MediaVideoUrl = null;
				Android.Widget.Toast.MakeText(this, Resource.String.successRemovedBookmark, ToastLength.Long).Show();
			}
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);

			RefreshButtonsLocation();
		}

		private void RefreshButtonsLocation()
		{
			RelativeLayout.LayoutParams buttonsLayoutParams;
			var mediaPlayerLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

			// In landscape the buttons form a vertical column at the end edge, and the player sits
			// at the bottom with 200 px side padding and bottom padding equal to the navigation
			// bar height.
			if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
			{
				buttonsLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
				buttonsLayoutParams.AddRule(LayoutRules.AlignParentEnd);

				_buttonsView.Orientation = Android.Widget.Orientation.Vertical;

				mediaPlayerLayoutParams.RemoveRule(LayoutRules.Above);
				mediaPlayerLayoutParams.AddRule(LayoutRules.AlignParentBottom);
				
				_mediaPlayerLayout.SetPadding(200, 0, 200, CommonUtils.GetSoftKeyNavigationBarHeight(this));
				
				_multiplePositionView.SetPaddingRelative(0, 100, 250, 0);
				
				var purchaseFabParams = (RelativeLayout.LayoutParams)_purchaseFab.LayoutParameters;
				purchaseFabParams.TopMargin = 0;
				purchaseFabParams.MarginEnd = 250;
			}
			else
			{
				// In portrait the buttons form a horizontal row at the bottom and the player sits
				// above them.
				buttonsLayoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
				buttonsLayoutParams.AddRule(LayoutRules.AlignParentBottom);

				_buttonsView.Orientation = Android.Widget.Orientation.Horizontal;

				mediaPlayerLayoutParams.AddRule(LayoutRules.Above, Resource.Id.buttonsLayout);
				_mediaPlayerLayout.SetPadding(0, 0, 0, 0);
				
				_multiplePositionView.SetPaddingRelative(0, 200, 100, 0);
				
				var purchaseFabParams = (RelativeLayout.LayoutParams)_purchaseFab.LayoutParameters;
				purchaseFabParams.TopMargin = 76;
				purchaseFabParams.MarginEnd = 0;
			}

			// Both orientations keep the buttons clear of the soft navigation bar.
			_buttonsView.SetPadding(0, 0, 0, CommonUtils.GetSoftKeyNavigationBarHeight(this));
			_buttonsView.LayoutParameters = buttonsLayoutParams;
			_mediaPlayerLayout.LayoutParameters = mediaPlayerLayoutParams;
		}

		private void OpenDownloadedImage(string imageUrl)
		{
			if (File.Exists(imageUrl) && !_openedFileNames.Contains(imageUrl))
			{
				_openedFileNames.Add(imageUrl);

				var intent = new Intent();
				intent.SetAction(Intent.ActionView);
				var data = new Java.IO.File(imageUrl);
				var uri = FileProvider.GetUriForFile(ApplicationContext, $"{Application.PackageName}.provider", data);

				intent.SetDataAndType(uri, "image/*");
				intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
				intent.AddFlags(ActivityFlags.GrantReadUriPermission);
				
				StartActivity(intent);
			}
		}

		private void Share()
		{
			_zoomPagerAdapter.Share();
		}

		// Saving starts the downloads when no local media is recorded and points the bookmark at
		// the expected local files. It then stores a new Bookmark built from those paths.
		// Otherwise it deletes the saved bookmark.
		private async Task<IEnumerable<Bookmark>> AddRemoveFromBookmarksAsync()
		{
			if (!_bookmark.IsSaved)
			{
				if (_bookmark.MediaUrl == null)
				{
					_zoomPagerAdapter.DownloadMultiple();
				}

				// These paths are where the files are expected, whether or not the downloads have
				// finished.
				_bookmark.MediaUrl = LocalUtils.GetImageFullFileName(_bookmark);
				_bookmark.MediaThumbnailUrl = LocalUtils.GetThumbnailFullFileName(_bookmark);

				// A video path is added only for video items; images keep MediaVideoUrl unset.
				if (_bookmark.ImageMetadata.IsVideo)
				{
					_bookmark.MediaVideoUrl = LocalUtils.GetVideoFullFileName(_bookmark);
				}

				var newBookmark = new Bookmark(_bookmark.ImageMetadata, _bookmark.MediaUrl, _bookmark.MediaThumbnailUrl, _bookmark.MediaVideoUrl);
				// The provider returns the updated bookmark list, which the caller assigns to
				// _savedBookmarks.
				return BookmarksProvider.Instance.AddBookmarksAsync(newBookmark).Result;
			}

			return BookmarksProvider.Instance.DeleteBookmarksAsync(new List<Bookmark> {_bookmark}, true).Result;
		}

		// Player callback: the toggle button shows "pause" while playback runs.
		public void OnStarted()
		{
			_togglePlayButton.SetImageResource(Resource.Drawable.PauseCircle);
		}

		public void OnPaused()
		{
			_togglePlayButton.SetImageResource(Resource.Drawable.PlayCircle);
		}

		public void OnMediaViewClick()
		{
			// Tapping the media switches the player controls between Visible and Invisible;
			// Invisible keeps the space they take in the layout.
			_mediaPlayerLayout.Visibility = _mediaPlayerLayout.Visibility == ViewStates.Visible ? ViewStates.Invisible : ViewStates.Visible;
		}

		public void OnTotalDurationUpdated(string duration)
		{
			_totalDurationLabel.Text = duration;
		}

		public void OnCurrentDurationUpdated(string duration)
		{
			_currentDurationLabel.Text = duration;
		}

		// Images get the rotate buttons, while videos hide them and show the player controls. This
		// first callback also enables the scroll handler.
		public void OnMediaLoaded(MediaType mediaType)
		{
			_buttonsView.Visibility = ViewStates.Visible;
			_rotateLeftButton.Visibility = mediaType == MediaType.Video ? ViewStates.Invisible : ViewStates.Visible;
			_rotateRightButton.Visibility = mediaType == MediaType.Video ? ViewStates.Invisible : ViewStates.Visible;
			_mediaPlayerLayout.Visibility = mediaType == MediaType.Video ? ViewStates.Visible : ViewStates.Gone;
			_firstMediaLoaded = true;
		}

		private void OnViewPagerPageScrolled(object sender, ViewPager.PageScrolledEventArgs e)
		{
			if (!_firstMediaLoaded)
			{
				return;
			}

			// During a drag, e.Position is the left of the two visible pages, so the label and
			// controls follow that page.
			UpdatePositionInCollectionView(e.Position);

			var bookmarkExtended = _bookmarks[e.Position];
			_mediaPlayerLayout.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo ? ViewStates.Visible : ViewStates.Gone;

			_rotateLeftButton.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo ? ViewStates.Invisible : ViewStates.Visible;
			_rotateRightButton.Visibility = bookmarkExtended.Bookmark.ImageMetadata.IsVideo ? ViewStates.Invisible : ViewStates.Visible;
		}

		private BookmarkExtended GetCurrentBookmarkExtended()
		{
			// Assumes the pager position is a valid index into _bookmarks.
			return _bookmarks[_viewPager.CurrentItem];
		}

		private void OpenInExternalMediaPlayer()
		{
			// Non-purchasers see the premium dialog and no player is opened.
			if (!IsPurchased)
			{
				DisplayPremiumFeatureDialog(GetString(Resource.String.premiumExternalVideoPlayer));
				return;
			}

			var bookmark = GetCurrentBookmarkExtended().Bookmark;

			var intent = new Intent();
			intent.SetAction(Intent.ActionView);
			// The local file is shared through the FileProvider only when the recorded path equals
			// the expected download path and LocalUtils reports the file exists. Otherwise the
			// remote video URL is opened.
			if (!string.IsNullOrEmpty(bookmark.MediaVideoUrl) && IsDownloadedVideoPath(bookmark) && LocalUtils.IsMediaFileExists(bookmark))
			{
				var data = new Java.IO.File(bookmark.MediaVideoUrl);
				var uri = FileProvider.GetUriForFile(ApplicationContext, $"{Application.PackageName}.provider", data);

				intent.SetDataAndType(uri, "video/*");
				intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
				// Lets the receiving player read the content URI.
				intent.AddFlags(ActivityFlags.GrantReadUriPermission);
			}
			else
			{
				intent.SetDataAndType(Android.Net.Uri.Parse(bookmark.ImageMetadata.VideoUrl), "video/*");
			}
			StartActivity(intent);
		}

		private static bool IsDownloadedVideoPath(Bookmark bookmark)
		{
			try
			{
				var expectedPath = LocalUtils.GetVideoFullFileName(bookmark);
				return !string.IsNullOrEmpty(expectedPath) &&
					string.Equals(System.IO.Path.GetFullPath(bookmark.MediaVideoUrl), System.IO.Path.GetFullPath(expectedPath), System.StringComparison.Ordinal);
			}
			catch (Exception)
			{
				// Any failure while building or normalising a path counts as "not downloaded".
				return false;
			}
		}

		private void DisplayPremiumFeatureDialog(string text)
		{
			var alertDialog = new Android.App.AlertDialog.Builder(this, Resource.Style.AlertDialogCustom);
			alertDialog.SetIcon(Resource.Drawable.PremiumStar);
			alertDialog.SetTitle(Resource.String.getPremium);
			alertDialog.SetMessage(text);
			alertDialog.SetCancelable(true);
			// Pay closes the dialog and starts the purchase flow; Cancel only closes it.
			alertDialog.SetPositiveButton(Resource.String.pay,
				delegate(object senderDialog, DialogClickEventArgs args)
				{
					((Dialog) senderDialog).Dismiss();
					GetPremiumVersion();
				});
			alertDialog.SetNegativeButton(Android.Resource.String.Cancel, 
				delegate(object senderDialog, DialogClickEventArgs args)
				{
					((Dialog) senderDialog).Dismiss();
				});
			alertDialog.Show();
		}

		private void DisplayPrivateProfileDialog()
		{
			var frame = new FrameLayout(ApplicationContext);
			var view = LayoutInflater.Inflate(Resource.Layout.privateProfileDialog, frame);
			var alertDialog = new Android.App.AlertDialog.Builder(this, Resource.Style.AlertDialogCustomWithRoundedCorners);

			var messageTextView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
			messageTextView.SetText(Resource.String.privateProfileMessage);
			messageTextView.SetTextColor(Color.Black);

			var checkBox = view.FindViewById<Android.Widget.CheckBox>(Resource.Id.dontSayAgain);
			checkBox.SetTextColor(Color.Black);

			alertDialog.SetView(view);
			alertDialog.SetIcon(Resource.Drawable.ShieldLock);
			alertDialog.SetTitle(Resource.String.privateProfile);
			// Not cancelable, so the dialog closes only through OK, which is where the checkbox
			// choice is saved.
			alertDialog.SetCancelable(false);
			alertDialog.SetPositiveButton(Android.Resource.String.Ok,
				delegate (object senderDialog, DialogClickEventArgs args)
				{
					if (checkBox.Checked)
					{
						LocalUtils.SetDontDisplayProfileInfoAgain();
					}

					((Dialog)senderDialog).Dismiss();
				});

			var dialog = alertDialog.Show();
			// A transparent window background lets the rounded-corner style show through.
			dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
		}

		private void GetPremiumVersion()
		{
			// The purchase result goes to the same handler as the resume check, so success updates
			// IsPurchased and hides the purchase button.
			AppUtils.Purchase(OnIsPurchaseResult);
		}

		private void TogglePlay()
		{
			if (!IsPurchased)
			{
				DisplayPremiumFeatureDialog(GetString(Resource.String.premiumVideoPlayer));
			}
			else
			{
				// Null-conditional calls make this do nothing on a page without a video player.
				GetCurrentBookmarkExtended()?.VideoViewPlayer?.ToggleStart();
			}
		}

		private void FastForward()
		{
			if (!IsPurchased)
			{
				DisplayPremiumFeatureDialog(GetString(Resource.String.premiumVideoPlayer));
			}
			else
			{
				GetCurrentBookmarkExtended()?.VideoViewPlayer?.Forward();
			}
		}

		private void FastRewind()
		{
			if (!IsPurchased)
			{
				DisplayPremiumFeatureDialog(GetString(Resource.String.premiumVideoPlayer));
			}
			else
			{
				GetCurrentBookmarkExtended()?.VideoViewPlayer?.Backward();
			}
		}

		public void OnPageScrollStateChanged(int state)
		{
		}

		public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
		{
		}

		public void OnPageSelected(int position)
		{
			// Stops the video on the page being left and records the new page. For example, a
			// swipe from 0 to 2 stops page 0, stores 2, and shows page 2's first frame.
			_bookmarks[_pageIndex]?.VideoViewPlayer?.Stop();
			_pageIndex = position;
			_bookmarks[position]?.VideoViewPlayer?.DisplayFirstFrame();
		}

		// Opens the viewer for shared text such as a profile URL; NewTask allows a context that is
		// not an activity.
		public static void Launch(Context context, string profileUrl)
		{
			var intent = new Intent(context, typeof(ZoomActivity));
			intent.PutExtra(Intent.ExtraText, profileUrl);
			intent.AddFlags(ActivityFlags.NewTask);
			context.StartActivity(intent);
		}

		public static void Launch(Context context, Bookmark bookmark)
		{
			// Bookmarks with invalid metadata are dropped silently, and no activity starts.
			if (bookmark.ImageMetadata.IsValid)
			{
				var intent = new Intent(context, typeof(ZoomActivity));
				intent.PutExtra(BookmarksParameter, JsonConvert.SerializeObject(bookmark));
				intent.AddFlags(ActivityFlags.NewTask);
				context.StartActivity(intent);
			}
		}
	}
}
