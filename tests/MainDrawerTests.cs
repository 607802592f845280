/*
 * Tests the main screen's list rows and its navigation drawer. Saved writes three bookmarks with
 * their media, and most tests start from it. Rows reads the user names of the list in screen
 * order, and Row turns a user into the row number that tap commands take, so tests do not rely on
 * list order. Restart closes every activity and launches again, to count launches. Drawer extracts
 * the drawer's item list from a screen print. Purchase state, prefs and the dbg.on file decide
 * which drawer items and dialogs appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Drabelix.Xamarin.Common.IAP;
using Host;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class MainDrawerTests : DeviceTest
    {
        const string Cdn = "https://scontent.cdninstagram.com/v/";

        /// <summary>Installed, with three saved posts: a photo with a profile picture, a post of three items, a video.</summary>
        static void Saved()
        {
            Installed();
            string Media(string name)
            {
                // Takes the first file of that name anywhere under the site tree and copies it
                // into AppDir.
                File.Copy(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "site"), name, SearchOption.AllDirectories)[0], Path.Combine(AppDir, name));
                return Path.Combine(AppDir, name);
            }
            // Builds the metadata each row shows: user, post page and image URL.
            ImageMetadata Post(string user, string post, string image) => new ImageMetadata { UserName = user, OriginalPostUrl = $"https://www.instagram.com/p/{post}/", Url = Cdn + image + "?x=1" };
            var photo = Post("someuser", "PHOTO1", "photo1.jpg");
            // Only the photo's post has a profile picture, so tapping the profile of the other
            // rows leaves the main screen in place.
            photo.ProfileUrl = Cdn + "t51.2885-19/s150x150/someuser_profile.jpg?x=1";
            var multi = Post("otheruser", "MULTI1", "multi1_a.jpg");
            // The post's second and third items are copied here. Its first item is copied as the
            // bookmark's own file below.
            foreach (var item in new[] { "multi1_b.png", "multi1_c.mp4" }) Media(item);
            foreach (var item in new[] { "multi1_a.jpg", "multi1_b.png", "multi1_c.mp4" })
                multi.MediaCollection.Add(new MediaInfo(item.EndsWith(".mp4") ? MediaType.Video : MediaType.Image, Cdn + item + "?x=1"));
            var video = Post("videouser", "VIDEO1", "video1_poster.jpg");
            video.VideoUrl = Cdn + "video1.mp4?x=1";
            var bookmarks = new[] { new Bookmark(photo, Media("photo1.jpg")), new Bookmark(multi, Media("multi1_a.jpg")), new Bookmark(video, Media("video1_poster.jpg"), null, Media("video1.mp4")) };
            File.WriteAllText(Path.Combine(AppDir, "bookmarks.json"), JsonConvert.SerializeObject(bookmarks));
        }

        /// <summary>
        /// Drops brackets from the print, then takes each `#list_element_username "name"` in order.
        /// For example `#list_element_username "someuser"` yields "someuser".
        /// </summary>
        static string[] Rows(string screen) => Regex.Matches(screen.Replace("[", "").Replace("]", ""), "#list_element_username \"(\\w+)\"").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Gives the row index as text for tap commands, or "-1" when the user is not shown.
        /// </summary>
        static string Row(string screen, string user) => Array.IndexOf(Rows(screen), user).ToString();

        /// <summary>
        /// Backs out until no activity is on top, so each launch is a fresh one.
        /// </summary>
        static string Restart() { while (Device.Top != null) Run("back"); return Run("launch"); }

        /// <summary>
        /// Returns the text after "drawer: ", or an empty string when the drawer is closed.
        /// </summary>
        static string Drawer(string screen) => Regex.Match(screen, "drawer: (.*)").Groups[1].Value;

        [Fact]
        public void DeleteButtonAsksFirstThenRemovesTheRowItsFileAndItsEntry()
        {
            Saved();
            var photo = Path.Combine(AppDir, "photo1.jpg");
            var row = Row(Run("launch"), "someuser");

            // The delete button first asks for confirmation. The negative answer keeps the file.
            Assert.Contains("\"Delete this item?\"", Run("tap list_element_delete_button " + row));
            Run("button negative");
            Assert.True(File.Exists(photo));
            Run("tap list_element_delete_button " + row);
            var screen = Run("button positive");

            // Only the other two users remain, sorted here because the test does not rely on row
            // order.
            Assert.Equal(new[] { "otheruser", "videouser" }, Rows(screen).OrderBy(u => u));
            Assert.False(File.Exists(photo));
            Assert.DoesNotContain("PHOTO1", File.ReadAllText(Path.Combine(AppDir, "bookmarks.json")));
        }

        [Theory]
        [InlineData("share_button", "someuser", "action.SEND type=image/* flags=GrantReadUriPermission STREAM=*/photo1.jpg SUBJECT=Check out ZoomFI")]
        [InlineData("share_button", "videouser", "action.SEND type=video/* flags=GrantReadUriPermission STREAM=*/video1.mp4 SUBJECT=Check out ZoomFI")]
        [InlineData("instagram_button", "someuser", "action.VIEW data=https://www.instagram.com/p/PHOTO1/\n")]
        [InlineData("profile_layout", "someuser", "== ProfileActivity (AppThemeTransparentNoActionBar) \"\"\n  FrameLayout #content\n    PhotoView #ProfileImageView [16x16 someuser_profile.jpg]")]
        [InlineData("profile_layout", "otheruser", "== MainActivity")]
        public void RowButtonsShareOpenThePostAsAWebPageOrOpenTheProfile(string button, string user, string expected)
        {
            Saved();
            var screen = Run($"tap list_element_{button} " + Row(Run("launch"), user));

            Assert.Contains(expected.Replace("*/", AppDir + "/"), screen);
        }

        [Theory]
        [InlineData("someuser", null)]
        [InlineData("videouser", "video")]
        public void TappingARowOpensTheShownListAtThatRow(string user, string search)
        {
            Saved();
            var screen = Run("launch");
            // Searching "video" narrows the list, so the row index is taken from the filtered
            // screen.
            if (search != null) { Run("menu search"); screen = Run("type search " + search); }
            var row = Row(screen, user);

            Assert.StartsWith("== BookmarksActivity", Run("tap list_element_image_layout " + row));
            var intent = Device.Top.Intent;
            // The pager receives the tapped index and the list as shown, in the same order,
            // flagged as a plain list rather than a post's items.
            Assert.Equal(int.Parse(row), intent.GetIntExtra("BookmarkIndexParameter", -1));
            Assert.False(intent.GetBooleanExtra("IsMultipleBookmarkListParameter", true));
            Assert.Equal(Rows(screen), JsonConvert.DeserializeObject<Bookmark[]>(intent.GetStringExtra("BookmarksListParameter")).Select(b => b.ImageMetadata.UserName));
        }

        [Fact]
        public void TappingAPostOfManyItemsOpensItsOwnItemsAndItsRoot()
        {
            Saved();
            // A multi-item row opens a pager of that post's three items instead of the whole list.
            var screen = Run("tap list_element_image_layout " + Row(Run("launch"), "otheruser"));

            Assert.Contains("page 1/3", screen);
            var intent = Device.Top.Intent;
            Assert.True(intent.GetBooleanExtra("IsMultipleBookmarkListParameter", false));
            Assert.Equal("otheruser", JsonConvert.DeserializeObject<Bookmark>(intent.GetStringExtra("RootBookmark")).ImageMetadata.UserName);
            var items = JsonConvert.DeserializeObject<Bookmark[]>(intent.GetStringExtra("BookmarksListParameter"));
            // Each item carries its local file. The video item keeps it as MediaVideoUrl and the
            // images as MediaUrl.
            Assert.Equal(new[] { "multi1_a.jpg", "multi1_b.png", "multi1_c.mp4" }.Select(n => Path.Combine(AppDir, n)), items.Select(b => b.MediaVideoUrl ?? b.MediaUrl));
        }

        [Theory]
        [InlineData("nav_share", "SEND type=text/plain TEXT=Zoom into photos and videos from posts and keep them with ZoomFI.\nhttps://play.google.com/store/apps/details?id=com.Drabelix.ZoomFI.App")]
        [InlineData("nav_rate_us", "VIEW data=market://details?id=com.Drabelix.ZoomFI.App")]
        [InlineData("nav_about", "== AboutActivity")]
        [InlineData("nav_settings", "== SettingsActivity")]
        public void DrawerItemsShareRateOrOpenTheirScreen(string item, string expected)
        {
            Saved();
            Run("launch", "tap toolbar");

            // Share and rate send intents. About and settings open their screens.
            Assert.Contains(expected, Run("menu " + item));
        }

        [Fact]
        public void BuyingAndThePremiumDialogTryToBuyAndTheUnpaidStoreKeepsTheItem()
        {
            Saved();
            var attempts = InAppPurchaseManager.PurchaseAttempts;
            // Buying from the drawer counts one attempt. The store stays unpaid, so the buy item
            // is still there.
            Run("launch", "tap toolbar", "menu nav_premium_version");

            Assert.Equal(attempts + 1, InAppPurchaseManager.PurchaseAttempts);
            Assert.Contains("nav_premium_version", Drawer(Run("tap toolbar")));
            // While unpaid, the download item shows the premium dialog, and its positive button
            // counts a second attempt.
            Assert.Contains("\"Premium feature\"", Run("menu nav_download_media"));
            Run("button positive");
            Assert.Equal(attempts + 2, InAppPurchaseManager.PurchaseAttempts);
            // The same stored value is asserted after a consume below.
            Assert.Equal(-127002, Prefs.Get("drabelixip", 0));
        }

        [Theory]
        [InlineData("samsung", null, true)]
        [InlineData("samsung", "com.Drabelix.CallRecordingUI.App", false)]
        [InlineData("Google", null, false)]
        public void OtherViewerItemShowsOnlyOnSamsungWithoutIt(string manufacturer, string installed, bool shown)
        {
            Saved();
            Device.Manufacturer = manufacturer;
            // The item appears only for the first manufacturer and only when the named package is
            // not installed.
            if (installed != null) Packages.Install(installed);
            var drawer = Drawer(Run("launch", "tap toolbar"));

            Assert.Equal(shown, drawer.Contains("nav_try_drabelix_viewer"));
            if (shown) Assert.Contains("data=market://details?id=com.Drabelix.CallRecordingUI.App", Run("menu nav_try_drabelix_viewer"));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void ConsumeShowsOnlyWhenPaidWithTheDebugFile(bool paid, bool debug, bool shown)
        {
            Saved();
            InAppPurchaseManager.SetPurchasedForTest(paid);
            // The consume item needs both a paid state and a dbg.on file in AppDir.
            if (debug) File.WriteAllText(Path.Combine(AppDir, "dbg.on"), "");
            var drawer = Drawer(Run("launch", "tap toolbar"));

            Assert.Equal(shown, drawer.Contains("nav_premium_version_consume"));
            // The trailing comma matches the buy item alone, since the consume item's id starts
            // with the same text. The buy item shows only while unpaid.
            Assert.Equal(!paid, drawer.Contains("nav_premium_version,"));
        }

        [Fact]
        public void RateUsDialogComesAtTheSixthLaunch()
        {
            Saved();
            // Five fresh launches show no dialog, and the sixth shows the rate dialog.
            for (var launch = 1; launch <= 5; launch++) Assert.DoesNotContain("-- dialog", Restart());

            Assert.Contains("\"Rate ZoomFI\"", Restart());
        }

        /// <summary>
        /// Stored 4 gives no dialog and leaves 5. Stored 5 shows the dialog: positive or negative
        /// store -1, with only positive opening the store, and neutral resets to 0. Stored -1 shows
        /// nothing and stays -1.
        /// </summary>
        [Theory]
        [InlineData(5, "positive", -1, true)]
        [InlineData(5, "negative", -1, false)]
        [InlineData(5, "neutral", 0, false)]
        [InlineData(4, null, 5, false)]
        [InlineData(-1, null, -1, false)]
        public void RateUsButtonsStoreTheCounter(int stored, string button, int counter, bool rated)
        {
            Saved();
            Prefs.Set("RateUsCounter", stored);
            var screen = Run("launch");
            Assert.Equal(button != null, screen.Contains("\"Rate ZoomFI\""));
            if (button != null) screen = Run("button " + button);

            Assert.Equal(counter, Prefs.Get("RateUsCounter", 99));
            Assert.Equal(rated, screen.Contains("data=market://details?id=com.Drabelix.ZoomFI.App"));
        }

        [Theory]
        [InlineData("com.Drabelix.ZoomFI", "DontDisplayDeprecatedAppWarningAgain", "\"Old version installed\"")]
        [InlineData(null, "DontDisplayShareToTipAgain", "\"Share to ZoomFI\"")]
        public void WarningAndTipComeBackUntilTheirBoxIsChecked(string installed, string key, string title)
        {
            Saved();
            // For the warning case the share tip is marked done, so only the warning can appear.
            // For the tip case it is left to show.
            Prefs.Set("DontDisplayShareToTipAgain", installed != null);
            if (installed != null) Run("install " + installed);

            Assert.Contains(title, Run("launch"));
            Run("button positive");
            // A plain positive answer does not stop it coming back on the next launch.
            Assert.Contains(title, Restart());
            // Ticking the box before confirming stores the key and ends the dialog for later
            // launches.
            Run("check reprocess_all_items_dialog_checkBox", "button positive");
            Assert.True(Prefs.Get(key, false));
            Assert.DoesNotContain(title, Restart());
        }

        [Fact]
        public void BackClosesTheOpenDrawerBeforeLeaving()
        {
            Saved();
            Assert.Contains("drawer:", Run("launch", "tap toolbar"));

            // The first back only closes the drawer. The second leaves to the home screen.
            var screen = Run("back");
            Assert.StartsWith("== MainActivity", screen);
            Assert.DoesNotContain("drawer:", screen);
            Assert.Contains("home screen", Run("back"));
        }

        /// <summary>
        /// An empty link leaves the main screen without a toast. A link to another site shows the
        /// invalid-link toast. A post link opens ZoomActivity with the link as its text extra.
        /// </summary>
        [Theory]
        [InlineData("", "== MainActivity", false)]
        [InlineData("https://example.com/p/PHOTO1/", "== MainActivity", true)]
        [InlineData("https://www.instagram.com/p/PHOTO1/", "== ZoomActivity", false)]
        public void PaidDownloadMediaOpensTheLinkOfThePasteDialog(string link, string top, bool invalid)
        {
            Saved();
            InAppPurchaseManager.SetPurchasedForTest(true);
            Assert.Contains("#edit", Run("launch", "tap toolbar", "menu nav_download_media"));
            Run("type edit " + link);
            var screen = Run("button positive");

            Assert.StartsWith(top, screen);
            Assert.Equal(invalid, screen.Contains("toast: \"This is not a link to a post or a profile.\""));
            if (top == "== ZoomActivity") Assert.Equal(link, Device.Top.Intent.GetStringExtra(Android.Content.Intent.ExtraText));
        }

        [Fact]
        public void ConsumeTurnsThePurchaseBackAndReloads()
        {
            Saved();
            InAppPurchaseManager.SetPurchasedForTest(true);
            File.WriteAllText(Path.Combine(AppDir, "dbg.on"), "");
            Run("launch", "tap toolbar");
            // Consuming shows the result toast, reloads the list with all three rows and stores
            // the value seen after buying.
            var screen = Run("menu nav_premium_version_consume");

            Assert.Contains("toast: \"Consumed True\"", screen);
            Assert.Equal(3, Rows(screen).Length);
            Assert.Equal(-127002, Prefs.Get("drabelixip", 0));
            // After consuming, the drawer offers buying again and no longer offers consume.
            var drawer = Drawer(Run("tap toolbar"));
            Assert.Contains("nav_premium_version", drawer);
            Assert.DoesNotContain("nav_premium_version_consume", drawer);
        }
    }
}
