/*
 * Runs the about screen: it applies the app theme before the layout is inflated, adds the version
 * to the version label and wires four buttons. Three buttons open web pages through a view intent,
 * and the fourth opens an email with device and app details filled in. A fade animation is applied
 * on first creation and on every pause.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Text.Method;
using Android.Widget;
using Java.Lang;
using Plugin.CurrentActivity;
using Drabelix.Xamarin.Common.IAP;
using Drabelix.Xamarin.Common.UI;
using Xamarin.Essentials;

namespace com.Drabelix.ZoomFI.App
{
        /// <summary>
        /// Orientation and screen size changes are handled by the activity itself, so rotating does
        /// not recreate it or run OnCreate again; SingleTop reuses the instance when it is already
        /// on top.
        /// </summary>
        [Activity(Theme = "@style/AppThemeDefaultNoActionBar",
            ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize,
            ParentActivity = typeof(MainActivity),
            LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
            Label = "")
    ]
    [MetaData("android.support.PARENT_ACTIVITY", Value = ".MainActivity")]
    public class AboutActivity : AppCompatActivity
    {
        /// <summary>
        /// Read from the app settings at the end of OnCreate; false switches the screen to the
        /// light styling.
        /// </summary>
        bool _displayDarkTheme;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The theme must be set before base.OnCreate and SetContentView, or the inflated views
            // keep the manifest theme.
            SetTheme(LocalUtils.GetAppTheme());

            base.OnCreate(savedInstanceState);

            // Animates only on a fresh start; when restored from saved state the activity is being
            // recreated and should not fade in again.
            if (savedInstanceState == null)
            {
                OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
            }

            // Xamarin.Essentials needs this init before its Email API is used in ContactUs.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.about);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            toolbar.SetBackgroundResource(LocalUtils.GetToolbarThemeColor());
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var versionTextView = FindViewById<TextView>(Resource.Id.version_textview);
            // Appends name and code to the layout's label text, e.g. label "Version", version name
            // 2.3 and code 41 give "Version 2.3.41".
            versionTextView.Text = string.Format("{0} {1}.{2}", versionTextView.Text, Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionName, Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionCode);

            var termsButton = FindViewById<Button>(Resource.Id.terms_conditions_button);
            // Clearing the transformation drops the default all-caps styling of buttons, so the
            // label shows as written in resources.
            termsButton.TransformationMethod = null;
            termsButton.Click += (s, e) =>
            {
                var uri = Android.Net.Uri.Parse("https://legal.example/terms-and-conditions/");
                var intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);
            };

            var privacyButton = FindViewById<Button>(Resource.Id.privacy_policy_button);
            privacyButton.TransformationMethod = null;
            privacyButton.Click += (s, e) =>
            {
                var uri = Android.Net.Uri.Parse("https://legal.example/privacy-policy/");
                var intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);
            };

            var contactUsButton = FindViewById<Button>(Resource.Id.feedback_button);
            contactUsButton.TransformationMethod = null;
            contactUsButton.Click += (s, e) =>
            {
                ContactUs();
            };

            var howToButton = FindViewById<Button>(Resource.Id.how_to_button);
            howToButton.TransformationMethod = null;
            howToButton.Click += (s, e) =>
            {
                var uri = Android.Net.Uri.Parse("https://video.example/how-to-use");
                var intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);
            };

            _displayDarkTheme = LocalUtils.DisplayDarkTheme();
            if (!_displayDarkTheme)
            {
                // Only light mode calls the shared helper on this activity; dark mode keeps the
                // styling from the theme set above.
                CommonUtils.SetLightTheme(this);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Gives the same fade when the screen is left or covered, matching the entry fade.
            OverridePendingTransition(Android.Resource.Animation.FadeIn, Android.Resource.Animation.FadeOut);
        }

        void ContactUs()
        {
            // Runs on a thread-pool task so the click handler returns at once; nothing awaits this
            // task.
            Task.Run(async () =>
            {
                var deviceDetails = string.Empty;
                // If reading package info or a resource throws, the error is dropped and the mail
                // still opens, with an empty body or, if the failure came after the first
                // assignment, only the version string.
                try
                {
                    deviceDetails = string.Format("{0}.{1}", Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionName, Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionCode);

                    // Puts the details below two blank lines so the user types above them, e.g.
                    // "\n App version: 2.3.41".
                    deviceDetails = "\n\n--------------------------------------" +
                                    "\nPlease don't remove this information" +
                                    "\n " + GetString(Resource.String.app_name) +
                                    "\n Android version: " + Android.OS.Build.VERSION.Release +
                                    "\n App version: " + deviceDetails +
                                    "\n Device brand: " + Android.OS.Build.Brand +
                                    "\n Device manufacturer: " + Android.OS.Build.Manufacturer +
                                    "\n Model number: " + Android.OS.Build.Model;
                }
                catch (System.Exception) { }

                var message = new EmailMessage
                {
                    To = new List<string> { "support@mail.example" },
                    Body = deviceDetails
                };

                await Xamarin.Essentials.Email.ComposeAsync(message);
            });
        }
    }
}
