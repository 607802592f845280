/*
 * Covers the settings switches, the About screen and the profile picture viewer by driving the app
 * with `Run` commands and reading the returned screen. `Bookmarks` prepares a photo bookmark and a
 * video bookmark from the bundled site copy of the CDN paths, and `OpenSettings` navigates from
 * launch to the settings screen. Tests then read preferences through `Prefs`, and device state
 * through `Device`, to confirm what each action changed.
 */
using System.IO;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Drabelix.Xamarin.Common.IAP;
using Host;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class SettingsAboutProfileTests : DeviceTest
    {
        const string Cdn = "https://scontent.cdninstagram.com/v/";
        /// <summary>
        /// Text the tests treat as the watcher being active when it appears on the screen.
        /// </summary>
        const string Watcher = "notification 32832";

        /// <summary>
        /// Maps a CDN path onto the bundled site folder, mirroring the URL layout after the `v/`
        /// prefix.
        /// </summary>
        static string Site(string path) => Path.Combine(System.AppContext.BaseDirectory, "site", "scontent.cdninstagram.com", "v", path);

        /// <summary>A photo bookmark with a profile picture on the site and a video bookmark (the newer, row 0).</summary>
        static void Bookmarks()
        {
            // The photo carries both a low-resolution and an HD profile URL. The low-resolution
            // one is what the profile share later sends as text.
            var photo = new Bookmark(new ImageMetadata { UserName = "someuser", ContentType = "image", Url = Cdn + "t51.2885-15/e35/photo1.jpg?x=1", OriginalPostUrl = "https://www.instagram.com/p/PHOTO1/", ProfileUrl = Cdn + "t51.2885-19/s150x150/someuser_profile.jpg?x=1", ProfileUrlHD = Cdn + "t51.2885-19/someuser_profile_hd.jpg?x=2" }, Path.Combine(AppDir, "photo1.jpg"));
            // The video bookmark has a poster image and a separate video file, and no thumbnail
            // path.
            var video = new Bookmark(new ImageMetadata { UserName = "someuser", ContentType = "video", PostType = ImageMetadata.InstagramPostType.Video, Url = Cdn + "t51.2885-15/e35/video1_poster.jpg?x=1", VideoUrl = Cdn + "t50.2886-16/video1.mp4?x=1", OriginalPostUrl = "https://www.instagram.com/p/VIDEO1/" }, Path.Combine(AppDir, "video1_poster.jpg"), null, Path.Combine(AppDir, "video1.mp4"));
            File.Copy(Site("t51.2885-15/e35/photo1.jpg"), photo.MediaUrl);
            File.Copy(Site("t51.2885-15/e35/video1_poster.jpg"), video.MediaUrl);
            File.Copy(Site("t50.2886-16/video1.mp4"), video.MediaVideoUrl);
            // Only these two bookmarks are stored, so row 0 is the video and row 1 is the photo.
            File.WriteAllText(Path.Combine(AppDir, "bookmarks.json"), JsonConvert.SerializeObject(new[] { photo, video }));
        }

        static string OpenSettings() => Run("launch", "tap toolbar", "menu nav_settings");

        [Fact]
        public void AppEnabledOffShowsTheTipOnceStopsTheWatcherAndTheNextLaunchKeepsItOff()
        {
            Installed();
            Assert.Contains(Watcher, OpenSettings());

            // The three toggles turn the switch off, on and off again. Only the first switch-off
            // shows the tip, which leaves exactly one dialog in total.
            var screen = Run("pref IsAppEnabled", "pref IsAppEnabled", "pref IsAppEnabled");

            Assert.Single(Device.Dialogs);
            Assert.Contains("\"Tip\"", screen);
            Assert.DoesNotContain(Watcher, screen);
            Assert.False(Prefs.Get("IsAppEnabled", true));
            // After the tip is dismissed, a copied post link must not open anything, because the
            // app is disabled.
            Assert.Contains("== SettingsActivity", Run("button positive", "clip https://www.instagram.com/p/PHOTO1/"));
            // Resets the device, and the following launch must still keep the watcher stopped,
            // based on the stored preference.
            Device.Reset();
            Assert.DoesNotContain(Watcher, Run("launch"));
        }

        [Theory]
        [InlineData(28, true)]
        [InlineData(29, false)]
        public void AppEnabledOnStartsTheWatcherOnlyBelowApi29(int sdk, bool started)
        {
            Installed();
            Prefs.Set("IsAppEnabled", false);
            Device.SdkInt = sdk;
            // Opening settings with the switch off means the single toggle below turns it on,
            // without any tip dialog.
            OpenSettings();

            var screen = Run("pref IsAppEnabled");

            Assert.Equal(started, screen.Contains(Watcher));
            Assert.Empty(Device.Dialogs);
            Assert.True(Prefs.Get("IsAppEnabled", false));
        }

        [Fact]
        public void DarkThemeRecreatesSettingsAndTheMainScreenOnResume()
        {
            Installed();
            OpenSettings();

            var screen = Run("pref DisplayDarkTheme");

            Assert.Contains("== SettingsActivity (AppThemeNightDark)", screen);
            Assert.Contains("pref DisplayDarkTheme \"Dark theme\" [on]", screen);
            Assert.Contains("== MainActivity (AppThemeNightDark)", Run("back"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShowMediaInGalleryDeletesOrCreatesTheNoMediaFiles(bool shown)
        {
            Installed();
            Prefs.Set("ShowMediaInGallery", shown);
            var files = new[] { Path.Combine(AppDir, ".nomedia"), Path.Combine(AppUtils.ThumbnailDir, ".nomedia") };
            // When the gallery is hidden, the marker files exist beforehand, so the toggle is
            // expected to delete them.
            if (!shown) foreach (var file in files) File.WriteAllText(file, "");
            OpenSettings();

            Run("pref ShowMediaInGallery");

            // After the toggle, both files exist only when the gallery was previously shown,
            // because hiding media creates them.
            Assert.Equal(new[] { shown, shown }, System.Array.ConvertAll(files, File.Exists));
            Assert.Equal(!shown, Prefs.Get("ShowMediaInGallery", shown));
        }

        [Theory]
        [InlineData(false, "tap list_element_image 0", 0)]
        [InlineData(true, "tap list_element_image 0", 7)]
        [InlineData(true, "share https://www.instagram.com/p/VIDEO1/", 7)]
        public void VideoViewersMuteTheMusicStreamUnlessStartWithSound(bool withSound, string open, int volume)
        {
            Installed();
            Bookmarks();
            // Turns sound on through the real settings switch, not by setting the preference
            // directly.
            if (withSound) Run("launch", "tap toolbar", "menu nav_settings", "pref StartVideoWithSound", "back");

            // Row 0 is the video bookmark. The third case opens the same video through a shared
            // post link.
            var screen = Run("launch", open);

            Assert.Contains("video video1.mp4", screen);
            Assert.Equal(withSound, Prefs.Get("StartVideoWithSound", false));
            // Without sound the music stream is expected at 0. With sound it is expected at the
            // level given in the case.
            Assert.Equal(volume, Device.Volumes[Android.Media.Stream.Music]);
        }

        [Fact]
        public void PurchaseEntryShowsUnpaidTriesToBuyAndIsCheckedAgainOnReturn()
        {
            Installed();
            Assert.Contains("pref PurchaseApp", OpenSettings());
            // Reads the counter first, so the assertion below does not depend on earlier tests.
            var attempts = InAppPurchaseManager.PurchaseAttempts;

            Assert.Contains("pref PurchaseApp", Run("pref PurchaseApp"));
            Assert.Equal(attempts + 1, InAppPurchaseManager.PurchaseAttempts);

            InAppPurchaseManager.SetPurchasedForTest(true);
            // Leaving settings and returning makes the screen check the purchase again. The entry
            // then disappears once the purchase is recorded.
            var screen = Run("share https://www.instagram.com/p/PHOTO1/", "back");

            Assert.Contains("== SettingsActivity", screen);
            Assert.DoesNotContain("pref PurchaseApp", screen);
        }

        [Fact]
        public void AboutShowsTheVersionAndOpensTheLinksAndTheSupportEmail()
        {
            Installed();
            Device.Manufacturer = "Samsung";
            // The shown version joins the manifest name and code with a dot, matching the mail
            // body below.
            var version = Manifest.VersionName + "." + Manifest.VersionCode;

            Assert.Contains("#version_textview \"Version " + version + "\"", Run("launch", "tap toolbar", "menu nav_about"));
            Assert.Contains("VIEW data=https://legal.example/terms-and-conditions/", Run("tap terms_conditions_button"));
            Assert.Contains("VIEW data=https://legal.example/privacy-policy/", Run("tap privacy_policy_button"));
            Assert.Contains("VIEW data=https://video.example/how-to-use", Run("tap how_to_button"));
            var mail = Run("tap feedback_button");
            Assert.Contains("SENDTO data=mailto:support@mail.example", mail);
            Assert.Contains("App version: " + version, mail);
            Assert.Contains("Device manufacturer: Samsung", mail);
        }

        [Fact]
        public void ProfilePictureLoadsFromTheSiteTurnsSavesOnceAndSharesTheSavedFile()
        {
            Installed();
            Bookmarks();
            var saved = Path.Combine(AppDir, "someuser_profile.jpg");

            // Row 1 is the photo bookmark, whose profile picture loads from the site copy.
            var screen = Run("launch", "tap list_element_profile_image 1");
            Assert.Contains("#ProfileImageView [16x16 someuser_profile.jpg]", screen);
            Assert.Contains("turned 90]", Run("tap ImageButtonRight"));
            // From 90, two left turns of 90 each give -90, which is shown as 270.
            Assert.Contains("turned 270]", Run("tap ImageButtonLeft", "tap ImageButtonLeft"));
            // Before the picture is saved, share sends the profile URL as plain text.
            Assert.Contains("type=text/plain TEXT=" + Cdn + "t51.2885-19/s150x150/someuser_profile.jpg?x=1", Run("tap ImageButtonShare"));

            Assert.Contains("toast: \"Picture saved to the gallery\"", Run("tap ImageButtonSave"));
            var written = File.GetLastWriteTimeUtc(saved);
            // A second save shows no toast and leaves the file's write time unchanged, so the file
            // is written only once.
            Assert.DoesNotContain("toast:", Run("tap ImageButtonSave"));
            Assert.Equal(written, File.GetLastWriteTimeUtc(saved));
            // After saving, share sends the saved file instead of the URL.
            Assert.Contains("STREAM=" + saved, Run("tap ImageButtonShare"));
        }

        [Fact]
        public void ProfilePictureThatFailsToLoadIsNotSaved()
        {
            Installed();
            // The profile URL points at a file the site lacks, so the picture fails to load.
            var photo = new Bookmark(new ImageMetadata { UserName = "gone", Url = Cdn + "photo1.jpg?x=1", ProfileUrl = Cdn + "gone_profile.jpg?x=1" }, Path.Combine(AppDir, "photo1.jpg"));
            File.Copy(Site("t51.2885-15/e35/photo1.jpg"), photo.MediaUrl);
            File.WriteAllText(Path.Combine(AppDir, "bookmarks.json"), JsonConvert.SerializeObject(new[] { photo }));

            var screen = Run("launch", "tap list_element_profile_image", "tap ImageButtonSave");

            // The save attempt leaves the viewer open and creates no file.
            Assert.StartsWith("== ProfileActivity", screen);
            Assert.False(File.Exists(Path.Combine(AppDir, "gone_profile.jpg")));
        }

        [Fact]
        public void ProfilePictureSavedInTheAppFolderIsLoadedFromThere()
        {
            Installed();
            Bookmarks();
            // Places a 40x30 image under the saved profile name, so the viewer must prefer it over
            // the site picture.
            File.Copy(Site("t51.2885-15/e35/photo1.jpg"), Path.Combine(AppDir, "someuser_profile.jpg"));

            var screen = Run("launch", "tap list_element_profile_image 1");

            Assert.Contains("#ProfileImageView [40x30 someuser_profile.jpg]", screen);
            // Turning it 90 degrees swaps the width and height to 30x40.
            Assert.Contains("#ProfileImageView [30x40 someuser_profile.jpg turned 90]", Run("tap ImageButtonRight"));
        }
    }
}
