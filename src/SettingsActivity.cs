/*
 * Runs the app's settings screen. The activity applies the stored theme, sets up a toolbar with an
 * up button, and adds a preference fragment only on first creation. The nested fragment loads
 * preferences from XML and wires handlers that start or stop the zoom foreground service, create
 * or delete no-media marker files, recreate the activity when the theme changes and start a
 * purchase flow. Purchase checks report back through RefreshPreferences, which hides the purchase
 * entry once the app is bought. A purchase click sets a flag, so OnResume checks again when the
 * user comes back.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Preferences;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using IAP;
using Drabelix.Xamarin.Common.UI;
using Xamarin.Essentials;
using AlertDialog = Android.App.AlertDialog;
using Color = Android.Graphics.Color;
using Preference = Android.Support.V7.Preferences.Preference;
using Task = System.Threading.Tasks.Task;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace com.Drabelix.ZoomFI.App
{
    /// <summary>
    /// Listing orientation and screen size in ConfigurationChanges means a rotation does not
    /// recreate the activity, so OnCreate does not run again on rotation.
    /// </summary>
    [Activity(
        Label = "@string/settings",
        Theme = "@style/AppThemeDefaultNoActionBar",
        ParentActivity = typeof(MainActivity),
        LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    [MetaData("android.support.PARENT_ACTIVITY", Value = ".MainActivity")]
    public class SettingsActivity : AppCompatActivity, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        private ViewGroup _rootView;

        /// <summary>
        /// Read once in OnCreate. A theme change reaches this screen through Activity.Recreate,
        /// which runs OnCreate again.
        /// </summary>
        private bool _displayDarkTheme;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The theme has to be set before base.OnCreate and SetContentView, or the views would
            // be inflated with the manifest theme.
            SetTheme(LocalUtils.GetAppTheme());

            base.OnCreate(savedInstanceState);
            // The fade plays only on a fresh start, not when the activity is rebuilt from saved
            // state.
            if (savedInstanceState == null) OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
            // Xamarin.Essentials needs this activity registered before any of its APIs or
            // permission results are used.
            Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.activity_settings);
            _rootView = FindViewById<ViewGroup>(Android.Resource.Id.Content);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.SetBackgroundResource(LocalUtils.GetToolbarThemeColor());

            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // On restore the fragment manager brings back the earlier fragment on its own, so
            // adding one again here would stack a second copy.
            if (savedInstanceState == null)
            {
                var ft = SupportFragmentManager.BeginTransaction();
                var fragment = new PreferencesFragment();
                ft.Add(Resource.Id.fragment, fragment);
                ft.Commit();
            }

            _displayDarkTheme = LocalUtils.DisplayDarkTheme();
            // The light theme is applied only when the dark theme is off. Otherwise the dark theme
            // set earlier stays as it is.
            if (!_displayDarkTheme)
            {
                CommonUtils.SetLightTheme(this);
            }
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        { }

        protected override void OnPause()
        {
            base.OnPause();

            // The fade also plays when the activity leaves, matching the fade it used on entry.
            OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // After the base handling, each result is passed on to the IAP helper.
            IAPAndroidAppHelper.OnActivityResult(requestCode, resultCode, data);
        }

        public class PreferencesFragment : PreferenceFragmentCompat
        {
            private const int RequestAppPermissions = 1;

            private Preference _purchaseAppPreferencePreference;

            private Preference _darkThemePreference;

            private Preference _isAppEnabledPreference;

            private Preference _showMediaInGalleryPreference;

            /// <summary>
            /// Set when the purchase entry is clicked. OnResume checks the purchase again and then
            /// clears it.
            /// </summary>
            private bool _refreshNeeded;

            private bool _isPurchased;

            /// <summary>
            /// Stays true while the tip dialog is open, so switching the service off again does not
            /// stack a second dialog. Only the dialog's OK button clears it.
            /// </summary>
            private bool _tipDialogDisplayed;

            public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
            {
                AddPreferencesFromResource(Resource.Xml.preference);

                _isAppEnabledPreference = FindPreference(PreferencesNames.IsAppEnabled);
                // NewValue is the boxed bool the switch is changing to. Turning it off shows the
                // tip if no tip dialog is open and stops the service. Turning it on starts the
                // service only below Android 10 (API 29). On newer versions this handler starts
                // nothing.
                _isAppEnabledPreference.PreferenceChange += (s, e) =>
                {                  
                    if (!(bool) e.NewValue)
                    {
                        if (!_tipDialogDisplayed)
                        {
                            DisplayShareToTip();
                        }

                        Services.ZoomForegroundService.Stop(global::Android.App.Application.Context);
                    }
                    else
                    {
                        if (global::Android.OS.Build.VERSION.SdkInt < global::Android.OS.BuildVersionCodes.Q)
                        {
                            Services.ZoomForegroundService.Start(Android.App.Application.Context);
                        }
                    }
                };

                // Purchase app
                _purchaseAppPreferencePreference = FindPreference("PurchaseApp");
                // Hidden from the start. RefreshPreferences shows it only after a purchase check
                // reports the app as not bought.
                _purchaseAppPreferencePreference.Visible = false;
                _purchaseAppPreferencePreference.PreferenceClick += (sender, args) =>
                {
                    _refreshNeeded = true;
                    AppUtils.Purchase(OnIsPurchaseResult);
                };

                _darkThemePreference = FindPreference(PreferencesNames.DisplayDarkTheme);
                _darkThemePreference.PreferenceClick += (sender, args) =>
                {
                    // Recreating the activity runs OnCreate again, which reads the theme setting
                    // and applies it.
                    Activity.Recreate();
                };

                _showMediaInGalleryPreference = FindPreference(PreferencesNames.ShowMediaInGallery);
                _showMediaInGalleryPreference.PreferenceChange += (sender, args) =>
                {
                    // True means media should show in the gallery, so the no-media markers are
                    // removed from both the app folder and the thumbnail folder. False creates
                    // them in both folders.
                    if ((bool)args.NewValue)
                    {
                        CommonUtils.DeleteNoMediaFile(AppUtils.AppDir);
                        CommonUtils.DeleteNoMediaFile(AppUtils.ThumbnailDir);
                    }
                    else
                    {
                        CommonUtils.CreateNoMediaFile(AppUtils.AppDir);
                        CommonUtils.CreateNoMediaFile(AppUtils.ThumbnailDir);
                    }
                };

                // The first purchase check runs when the preferences are created. Its result goes
                // to RefreshPreferences.
                AppUtils.CheckPurchase(Activity, RefreshPreferences);
            }

            public override void OnResume()
            {
                base.OnResume();

                if (_refreshNeeded)
                {
                    AppUtils.CheckPurchase(Activity, RefreshPreferences);
                    // The flag is cleared right after the check is started, so each purchase click
                    // leads to only one extra check.
                    _refreshNeeded = false;
                }
            }

            private void OnIsPurchaseResult(bool isPurchased)
            {
                LogUtil.Log($"{nameof(SettingsActivity)} {nameof(OnIsPurchaseResult)}: {isPurchased}");
                RefreshPreferences(isPurchased);
            }

            /// <summary>
            /// Example: a result of false stores false, calls TurnOffPremiumFeatures and makes the
            /// purchase entry visible. A result of true leaves the premium features alone and hides
            /// the entry.
            /// </summary>
            private void RefreshPreferences(bool isPurchased)
            {
                _isPurchased = isPurchased;
                if (!_isPurchased)
                {
                    TurnOffPremiumFeatures();
                }

                _purchaseAppPreferencePreference.Visible = !isPurchased;
            }

            private void TurnOffPremiumFeatures()
            {

            }

            /// <summary>
            /// Builds the tip from the checkbox_dialog layout with its checkbox hidden, so the
            /// dialog shows only the gallery tip text and an OK button.
            /// </summary>
            private void DisplayShareToTip()
            {
                _tipDialogDisplayed = true;

                var frame = new FrameLayout(Activity);
                // The layout is inflated into a new FrameLayout parent and then handed to the
                // builder as the dialog view.
                var dialogView = LayoutInflater.Inflate(Resource.Layout.checkbox_dialog, frame);
                var builder = new AlertDialog.Builder(Activity, Resource.Style.DialogTipTheme);

                // Message label
                var labelMessage = (TextView)dialogView.FindViewById(Android.Resource.Id.Text1);
                labelMessage.SetText(Resource.String.save_to_gallery_tip_text);
                labelMessage.SetTextColor(Color.Black);

                // Hide do not show field
                var dontShowAgain = (CheckBox)dialogView.FindViewById(Resource.Id.dontShowCheckbox);
                dontShowAgain.Visibility = ViewStates.Gone;

                builder.SetView(dialogView);
                builder.SetIcon(Resource.Drawable.ic_launcher);
                builder.SetTitle(Resource.String.tip_message_caption);
                // Because the dialog can't be cancelled, OK is the only way to close it. OK is
                // also the only place that resets _tipDialogDisplayed, so the flag can't stay
                // stuck at true.
                builder.SetCancelable(false);

                builder.SetPositiveButton(
                    Android.Resource.String.Ok,
                    (senderDialog, args) =>
                    {
                        _tipDialogDisplayed = false;
                        ((Dialog)senderDialog).Dismiss();
                    });

                var alert = builder.Show();

                // Transparent background for alert
                var colorDrawable = new ColorDrawable(Color.Transparent);
                // The window only exists once Show has run, so the transparent background is set
                // afterwards. This lets the layout's own background show through.
                alert.Window.SetBackgroundDrawable(colorDrawable);
            }

            private static void OnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
            {
                UpdatePreferenceSummary(e.Preference, e.NewValue);
            }

            private static void UpdatePreferenceSummary(Preference preference, object newValue)
            {
                // Any new value becomes the summary through ToString. A null value would throw
                // here.
                preference.Summary = newValue.ToString();
            }

            private static void OnListPreferenceChange(object sender, Preference.PreferenceChangeEventArgs e)
            {
                UpdateListPreferenceSummary(e.Preference, e.NewValue);
            }

            private static void UpdateListPreferenceSummary(Preference preference, object newValue)
            {
                var listPreference = (ListPreference)preference;
                // FindIndexOfValue returns -1 when the value is not among the entry values.
                var index = listPreference.FindIndexOfValue(newValue.ToString());

                // Example: with entry values "a","b" and a new value "b", the index is 1 and the
                // summary becomes the second entry label. A value of "c" gives -1, which clears
                // the summary to null.
                listPreference.Summary = index >= 0 ? listPreference.GetEntries()[index] : null;
            }

            public override void OnRequestPermissionsResult(int requestCode, string[] permissions,
                [GeneratedEnum] Permission[] grantResults)
            {
                // Xamarin.Essentials gets the permission result first, then the base fragment
                // handles it.
                Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }
    }
}
