/*
 * Shows one profile picture full screen, with buttons to rotate, share and save it. OnCreate reads
 * the URL from the intent and derives a local file path from it. OnResume then loads the picture
 * once, from that file if it exists or else from the network, on a background task. Rotation only
 * changes what the view displays. Save writes the unrotated bitmap to the derived path, and Share
 * prefers that file over the plain URL.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using ImageViews.Photo;
using Plugin.CurrentActivity;
using System;
using System.IO;
using System.Threading.Tasks;
using Drabelix.Xamarin.Common.UI;

namespace com.Drabelix.ZoomFI.App
{
    /// <summary>
    /// Because the activity handles ScreenSize and Orientation changes itself, a rotation does not
    /// recreate it, so _bitmap and _rotation keep their values.
    /// </summary>
    [Activity(Label = "", Theme = "@style/AppThemeTransparentNoActionBar", ParentActivity = typeof(MainActivity), Exported = true, LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    [MetaData("android.support.PARENT_ACTIVITY", Value = ".MainActivity")]
    public class ProfileActivity : Android.Support.V7.App.AppCompatActivity
    {
        /// <summary>
        /// The intent extra key that OnCreate reads the profile URL from.
        /// </summary>
        public const string ProfileUrlParameter = "ProfileUrlParameter";

        /// <summary>
        /// The picture as loaded, never rotated, and null until loading succeeds; every rotation is
        /// built from it.
        /// </summary>
        Bitmap _bitmap;
        PhotoView _imageView;
        LinearLayout _loadingView;
        LinearLayout _buttonsView;
        ImageButton _rotateLeftButton;
        ImageButton _rotateRightButton;
        string _fileName;
        string _profileUrl;
        /// <summary>
        /// The total rotation in degrees, never wrapped. For example, two right taps give 180, and
        /// one left tap from 0 gives -90.
        /// </summary>
        int _rotation;

        /// <summary>
        /// Built anew on each read from the current synchronization context, so it must be read on
        /// the UI thread, as OnResume does.
        /// </summary>
        TaskScheduler UIThread => TaskScheduler.FromCurrentSynchronizationContext();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Set before base.OnCreate so the window can extend under the system bars; the padding
            // in RefreshButtonsLocation keeps the buttons clear of the navigation bar.
            Window.SetFlags(WindowManagerFlags.LayoutNoLimits, WindowManagerFlags.LayoutNoLimits);
            base.OnCreate(savedInstanceState);
            // The fade runs only on a fresh launch, not when state is being restored.
            if (savedInstanceState == null)
            {
                OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
            }
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.Profile);
            _profileUrl = Intent.GetStringExtra(ProfileUrlParameter);
            // The same URL always maps to the same file, so a saved copy is found again by
            // OnResume and Share.
            _fileName = Path.Combine(AppUtils.AppDir, LocalUtils.GetFileName(_profileUrl));
            _imageView = FindViewById<PhotoView>(Resource.Id.ProfileImageView);
            _loadingView = FindViewById<LinearLayout>(Resource.Id.LoadingView);
            _rotateLeftButton = FindViewById<ImageButton>(Resource.Id.ImageButtonLeft);
            _rotateLeftButton.Click += (s, e) =>
            {
                RotateLeft();
            };
            _rotateRightButton = FindViewById<ImageButton>(Resource.Id.ImageButtonRight);
            _rotateRightButton.Click += (s, e) =>
            {
                RotateRight();
            };
            ImageButton imageButtonShare = FindViewById<ImageButton>(Resource.Id.ImageButtonShare);
            imageButtonShare.Click += (s, e) =>
            {
                Share();
            };
            ImageButton imageButtonSave = FindViewById<ImageButton>(Resource.Id.ImageButtonSave);
            imageButtonSave.Click += (s, e) =>
            {
                // Saving is skipped until the picture has loaded, and when the file already exists,
                // so a second tap neither rewrites it nor shows the toast.
                if (_bitmap != null && !File.Exists(_fileName))
                {
                    CommonUtils.SaveImage(_bitmap, _fileName);
                    Toast.MakeText(this, Resource.String.PictureSavedToGallery, ToastLength.Long).Show();
                }
            };
            _buttonsView = FindViewById<LinearLayout>(Resource.Id.ButtonsView);
            RefreshButtonsLocation();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Once the picture has loaded, later resumes skip loading.
            if (_bitmap == null)
            {
                DisplayLoadingView();
                if (_bitmap == null)
                {
                    // Decoding and downloading run off the UI thread, and the continuation returns
                    // to it to touch views. ContinueWith runs even if the task faulted, so _bitmap
                    // then stays null and the error toast appears.
                    Task.Run(async () =>
                    {
                        if (File.Exists(_fileName))
                        {
                            _bitmap = BitmapFactory.DecodeFile(_fileName);
                        }
                        else
                        {
                            // A failed download leaves _bitmap null: the view stays empty, an
                            // error is shown, and Rotate and Save do nothing.
                            _bitmap = await CommonUtils.GetImageBitmapFromUrlAsync(_profileUrl);
                        }
                    }).ContinueWith(t =>
                    {
                        // A null bitmap here clears the view.
                        _imageView.SetImageBitmap(_bitmap);
                        HideLoadingView();
                        if (_bitmap == null)
                        {
                            Toast.MakeText(this, Resource.String.message_title_error, ToastLength.Long).Show();
                        }
                    }, UIThread);
                }
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
        }

        /// <summary>
        /// In landscape the buttons form a full-height column on the right edge; in portrait they
        /// form a full-width row along the bottom.
        /// </summary>
        void RefreshButtonsLocation()
        {
            RelativeLayout.LayoutParams buttonsParams;
            if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                buttonsParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
                buttonsParams.AddRule(LayoutRules.AlignParentEnd);
                _buttonsView.Orientation = Android.Widget.Orientation.Vertical;
            }
            else
            {
                buttonsParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                buttonsParams.AddRule(LayoutRules.AlignParentBottom);
                _buttonsView.Orientation = Android.Widget.Orientation.Horizontal;
            }
            // Bottom padding equal to the soft-key navigation bar height stops the bar from
            // covering the buttons.
            _buttonsView.SetPadding(0, 0, 0, CommonUtils.GetSoftKeyNavigationBarHeight(this));
            _buttonsView.LayoutParameters = buttonsParams;
        }

        void DisplayLoadingView()
        {
            _loadingView.Visibility = ViewStates.Visible;
        }

        void HideLoadingView()
        {
            _loadingView.Visibility = ViewStates.Gone;
        }

        void Share()
        {
            // The saved file is shared when present; otherwise only the URL is shared as text.
            if (File.Exists(_fileName))
            {
                LocalUtils.ShareMedia(this, _fileName, false);
            }
            else
            {
                CommonUtils.ShareText(this, _profileUrl, GetString(Resource.String.SharePictureSubject));
            }
        }

        void RotateLeft()
        {
            _rotation -= 90;
            Rotate();
        }

        void RotateRight()
        {
            _rotation += 90;
            Rotate();
        }

        /// <summary>
        /// Each call rotates the original _bitmap by the whole accumulated angle rather than
        /// rotating the last result. The displayed image changes but _bitmap does not, so Save
        /// still writes the unrotated picture. If creating the bitmap throws, the previous image
        /// stays on screen, while _rotation keeps its new value.
        /// </summary>
        void Rotate()
        {
            if (_bitmap == null)
            {
                return;
            }
            try
            {
                Matrix matrix = new Matrix();
                matrix.PostRotate(_rotation);
                // The final true applies filtering, which smooths the rotated pixels.
                Bitmap rotateBitmap = Bitmap.CreateBitmap(_bitmap, 0, 0, _bitmap.Width, _bitmap.Height, matrix, true);
                _imageView.SetImageBitmap(rotateBitmap);
            }
            catch { }
        }
    }
}
