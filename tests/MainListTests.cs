/*
 * Exercises the main bookmark list end to end by driving the app with scripted commands through
 * `Run` and asserting on the text screen it returns. The helpers work in one order. `Three` calls
 * `Installed`, then `Saved` copies media from the bundled site folder into the app folder. `Write`
 * serializes the bookmarks to `bookmarks.json`. `Names` and `Rows` then parse the returned screen.
 * Tests that need edge cases change the stored file directly, or a legacy SQLite database, before
 * launching. They then check what the list shows and what remains on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Host;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using SkiaSharp;
using Xunit;

namespace Tests
{
    public class MainListTests : DeviceTest
    {
        const string Cdn = "https://scontent.cdninstagram.com/v/";
        static readonly string Json = Path.Combine(AppDir, "bookmarks.json");

        /// <summary>
        /// Takes the first file with this exact name found anywhere under the bundled `site`
        /// folder. It throws IndexOutOfRangeException when no file matches.
        /// </summary>
        static string Site(string name) => Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "site"), name, SearchOption.AllDirectories)[0];

        static string App(string name) => Path.Combine(AppDir, name);

        /// <summary>A saved bookmark whose media file (and video file) the app folder holds.</summary>
        static Bookmark Saved(string user, string image, string video = null)
        {
            // File.Copy throws if the target already exists, so each media name may be saved only
            // once per test unless the caller checks first.
            File.Copy(Site(image), App(image));
            // The URL is the CDN prefix plus the file name plus a query, for example `Cdn +
            // "photo1.jpg?x=1"`.
            var metadata = new ImageMetadata { UserName = user, Url = Cdn + image + "?x=1", OriginalPostUrl = "https://www.instagram.com/p/X/", Description = "user" };
            if (video != null)
            {
                File.Copy(Site(video), App(video));
                metadata.VideoUrl = Cdn + video + "?x=1";
            }
            // The thumbnail path points into `ThumbnailDir`, but no thumbnail file is created
            // here.
            return new Bookmark(metadata, App(image), Path.Combine(AppUtils.ThumbnailDir, image), video == null ? null : App(video));
        }

        static Bookmark[] Stored() => JsonConvert.DeserializeObject<Bookmark[]>(File.ReadAllText(Json));

        static void Write(params Bookmark[] bookmarks) => File.WriteAllText(Json, JsonConvert.SerializeObject(bookmarks));

        /// <summary>Three bookmarks saved oldest first: a photo, a video and a multi-item post.</summary>
        static Bookmark[] Three()
        {
            Installed();
            var photo = Saved("oldphoto", "photo1.jpg");
            var video = Saved("VideoUser", "video1_poster.jpg", "video1.mp4");
            var multi = Saved("multiuser", "multi1_a.jpg");
            // Appends the three collection items to the multi-item bookmark's metadata. Its first
            // item reuses the file that `Saved` already copied.
            foreach (var (type, name) in new[] { (MediaType.Image, "multi1_a.jpg"), (MediaType.Image, "multi1_b.png"), (MediaType.Video, "multi1_c.mp4") })
            {
                multi.ImageMetadata.MediaCollection.Add(new MediaInfo(type, Cdn + name + "?x=1"));
                // `multi1_a.jpg` is already in the app folder from the `Saved` call above, and a
                // second File.Copy onto it would throw.
                if (!File.Exists(App(name))) File.Copy(Site(name), App(name));
            }
            // Writing the bookmarks in creation order gives the order that later assertions treat
            // as oldest to newest.
            Write(photo, video, multi);
            return new[] { photo, video, multi };
        }

        /// <summary>
        /// Returns each quoted user name after the username marker, in screen order. For example,
        /// `#list_element_username "VideoUser"` yields `VideoUser`. The character class stops at
        /// the first closing quote.
        /// </summary>
        static string[] Names(string screen) => Regex.Matches(screen, "#list_element_username \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Splits the screen at each indented `row N:` line. Skip(1) drops the text before row 0,
        /// so `"top\n  row 0: A\n  row 1: B"` gives `[" A", " B"]`.
        /// </summary>
        static string[] Rows(string screen) => Regex.Split(screen, @"\n +row \d+:").Skip(1).ToArray();

        [Fact]
        public void CancelledDisclaimerClosesTheAppAndIsAskedAgainNextLaunch()
        {
            // Cancelling the disclaimer must return to the home screen without storing acceptance,
            // so the next launch shows the disclaimer again.
            Assert.Contains("(home screen", Run("launch", "button negative"));
            Assert.False(Prefs.Contains("DisclaimerAccepted"));
            Assert.Contains("\"Disclaimer\"", Run("launch"));
        }

        [Fact]
        public void DeniedStorageShowsTheErrorWhoseOkClosesTheApp()
        {
            // The steps are: accept the two dialogs, then deny storage. The error dialog must
            // block the pull-to-refresh overlay, and its OK must leave the app before any app
            // folder is created.
            Assert.Contains("\"Error\"", Run("launch", "button positive", "button positive", "deny"));
            Assert.DoesNotContain("view_disable_layout", Run("swipe down"));
            Assert.Contains("(home screen", Run("button positive"));
            Assert.False(Directory.Exists(AppDir));
        }

        [Fact]
        public void SecondLaunchAsksNoDisclaimerAgain()
        {
            // Completes the full first-run flow, then backs out, so the second launch starts from
            // stored preferences alone.
            Run("launch", "button positive", "button positive", "allow", "button positive", "back");
            var screen = Run("launch");
            Assert.DoesNotContain("Disclaimer", screen);
            Assert.Contains("TextView #empty", screen);
        }

        [Theory]
        [InlineData(22, false)]
        [InlineData(28, true)]
        public void OnlyMissingPermissionsAreAskedAndOnlyReadStorageDecides(int sdk, bool storageGranted)
        {
            // Both preferences are set beforehand so that neither the disclaimer nor the share tip
            // appears, and only the permission prompts remain to be checked.
            Prefs.Set("DisclaimerAccepted", true);
            Prefs.Set("DontDisplayShareToTipAgain", true);
            Device.SdkInt = sdk;
            if (storageGranted)
            {
                Packages.Grant(Android.Manifest.Permission.ReadExternalStorage);
                Packages.Grant(Android.Manifest.Permission.WriteExternalStorage);
            }
            var screen = Run("launch");
            Assert.DoesNotContain("Information", screen);
            // With storage already granted on API 28, only the audio-settings prompt remains.
            // Denying it must still reach the list, because only storage access decides whether
            // the app continues.
            if (storageGranted)
            {
                Assert.Contains("permission prompt: MODIFY_AUDIO_SETTINGS (", screen);
                screen = Run("deny");
            }
            Assert.Contains("TextView #empty", screen);
            Assert.True(Directory.Exists(AppUtils.ThumbnailDir));
        }

        [Fact]
        public void ListShowsNewestFirstWithMarkersAndDropsBookmarksWhoseMediaIsGone()
        {
            var saved = Three();
            // This bookmark's image file exists but its video file is never copied. Its missing
            // media should get it dropped.
            var gone = Saved("gonevideo", "private1.jpg");
            gone.ImageMetadata.VideoUrl = Cdn + "gone.mp4?x=1";
            gone.MediaVideoUrl = App("gone.mp4");
            // The file order is shuffled on purpose. The list must sort by bookmark time, not by
            // file position.
            Write(saved[1], gone, saved[2], saved[0]);

            var rows = Rows(Run("launch"));

            // The dropped bookmark is absent, and the survivors appear newest first: multi, then
            // video, then photo.
            Assert.Equal(new[] { "multiuser", "VideoUser", "oldphoto" }, rows.SelectMany(Names));
            Assert.Contains("#list_element_multiple_marker", rows[0]);
            Assert.Contains("#list_element_video_marker", rows[1]);
            Assert.DoesNotContain("multiple_marker", rows[1]);
            Assert.Contains("[40x30 photo1.jpg]", rows[2]);
            Assert.DoesNotContain("_marker", rows[2]);
            // Stored order is not asserted. Sorting the stored times must reproduce the
            // creation-order times of exactly the three surviving bookmarks.
            Assert.Equal(saved.Select(b => b.BookmarkTime), Stored().Select(b => b.BookmarkTime).OrderBy(t => t));
        }

        [Fact]
        public async Task SwipeDownReloadsTheBookmarks()
        {
            Installed();
            Assert.Contains("TextView #empty", Run("launch"));
            // The bookmark is added through the provider while the list screen is already showing,
            // so only the swipe-down reload can bring it onto the screen.
            await BookmarksProvider.Instance.AddBookmarksAsync(Saved("newuser", "photo1.jpg"));

            var screen = Run("swipe down");

            Assert.Equal(new[] { "newuser" }, Names(screen));
            Assert.DoesNotContain("#empty", screen);
            Assert.DoesNotContain("view_disable_layout", screen);
        }

        [Fact]
        public void WithoutBookmarksJsonTheLegacyDatabaseRowsAreImported()
        {
            Installed();
            var databases = Directory.CreateDirectory(Path.Combine(Device.DataDir, "databases")).FullName;
            var old = Directory.CreateDirectory(App("old")).FullName;
            // Pooling=False means disposing the connection actually closes the database file
            // before the app opens it at launch.
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(databases, "FavouritesDB") + ";Pooling=False"))
            {
                db.Open();
                new SqliteCommand("CREATE TABLE Favourites (IMAGE_METADATA_JSON TEXT, MEDIA_URL TEXT, THUMBNAIL_MEDIA_URL TEXT)", db).ExecuteNonQuery();
                // Two rows get real media files, in the app folder and in `old`. The `bad` row has
                // bare metadata and no files, and it is expected to be skipped.
                foreach (var name in new[] { "photo1.jpg", "private1.jpg", "bad" })
                {
                    var metadata = name == "bad" ? "{\"Url\":\"x\"}" : JsonConvert.SerializeObject(new { Url = Cdn + name + "?x=1", VideoUrl = "", OriginalPostUrl = "p", Description = "d", ContentType = "image", Title = "t" });
                    if (name != "bad") { File.Copy(Site(name), App(name)); File.Copy(Site(name), Path.Combine(old, name)); }
                    var insert = new SqliteCommand("INSERT INTO Favourites VALUES ($m, $u, $t)", db);
                    insert.Parameters.AddWithValue("$m", metadata);
                    insert.Parameters.AddWithValue("$u", App(name));
                    insert.Parameters.AddWithValue("$t", Path.Combine(old, name));
                    insert.ExecuteNonQuery();
                }
            }

            var screen = Run("launch");

            // Only the two rows with media are imported.
            Assert.Equal(2, Rows(screen).Length);
            Assert.Contains("[32x24 private1.jpg]", screen);
            // The old thumbnail copies are expected to be removed from `old`. The stored thumbnail
            // paths are expected to move into `ThumbnailDir`, in insertion order.
            Assert.Empty(Directory.GetFiles(old));
            Assert.Equal(new[] { "photo1.jpg", "private1.jpg" }.Select(n => Path.Combine(AppUtils.ThumbnailDir, n)), Stored().Select(b => b.MediaThumbnailUrl));
        }

        [Fact]
        public void GridShowsThumbnailsAndMakesMissingOnesFromTheMedia()
        {
            Installed();
            // Builds a real 400x300 PNG as the media file so that the size shown on screen can be
            // checked.
            using (var bitmap = new SKBitmap(400, 300))
                File.WriteAllBytes(App("big.png"), bitmap.Encode(SKEncodedImageFormat.Png, 90).ToArray());
            var big = new Bookmark(new ImageMetadata { UserName = "big", Url = Cdn + "big.png?x=1" }, App("big.png"), Path.Combine(AppUtils.ThumbnailDir, "big.png"));
            Write(big);
            Assert.Contains("[400x300 big.png]", Run("launch"));
            // Removing the thumbnail forces the grid view to rebuild it from the media.
            File.Delete(big.MediaThumbnailUrl);

            var grid = Run("menu action_grid_view");

            // The grid shows the rebuilt thumbnail at 200x150, half of each side. The menu now
            // offers the list view in place of the grid view.
            Assert.Contains("[200x150 big.png]", grid);
            Assert.Contains("options menu: search, action_list_view", grid);
            Assert.True(File.Exists(big.MediaThumbnailUrl));
            Assert.Contains("[400x300 big.png]", Run("menu action_list_view"));
        }

        [Fact]
        public void SearchFiltersByUserNameIgnoringCaseAndClearingRestoresTheList()
        {
            Three();
            Run("launch", "menu search");

            // `USER` matches case-insensitively. The brackets mark the matched span, and
            // `oldphoto` is filtered out because it lacks the text.
            Assert.Equal(new[] { "multi[user]", "Video[User]" }, Names(Run("type search USER")));
            Assert.Contains("TextView #empty", Run("type search zzz"));
            Assert.Equal(new[] { "multiuser", "VideoUser", "oldphoto" }, Names(Run("type search ")));
            // A filter applied in the list view must still clear correctly after switching to the
            // grid view.
            Assert.Equal(3, Rows(Run("type search USER", "menu action_grid_view", "type search ")).Length);
        }

        [Fact]
        public void SearchStaysThroughAResumeAndTypingEndsTheSelection()
        {
            Three();
            // Starts a selection on a filtered row so that the next typed query can be checked to
            // end it.
            Assert.Contains("action mode", Run("launch", "menu search", "type search user", "longtap list_element_image_layout 0"));

            // Typing ends the action mode. The trip to About and back resumes the main screen with
            // the `User` filter still applied.
            var screen = Run("type search User", "tap toolbar", "menu nav_about", "back");

            Assert.DoesNotContain("action mode", screen);
            Assert.Equal(new[] { "multi[user]", "Video[User]" }, Names(screen));
        }

        [Fact]
        public void SelectionSharesAndDeletesTheBookmarksAndTheirFiles()
        {
            var saved = Three();
            // Long-tapping row 0 selects multi, and tapping row 2 adds oldphoto. The next line
            // taps row 1 to add video and taps row 2 to remove oldphoto, leaving two items
            // selected.
            Run("launch", "longtap list_element_image_layout 0", "tap list_element_image_layout 2");
            var screen = Run("tap list_element_image_layout 1", "tap list_element_image_layout 2");
            Assert.Contains("action_items_count \"2\"", screen);

            screen = Run("menu action_share");
            const string uri = "content://com.Drabelix.ZoomFI.App.provider/external/ZoomFI/";
            Assert.Contains($"SEND_MULTIPLE data={uri}video1.mp4 type=*/* flags=GrantReadUriPermission", screen);
            Assert.Contains($"STREAM=[{uri}multi1_a.jpg, {uri}video1.mp4]", screen);

            Assert.Contains("Delete the selected items?", Run("menu action_delete"));
            screen = Run("button positive");

            Assert.Equal(new[] { "oldphoto" }, Names(screen));
            Assert.DoesNotContain("action mode", screen);
            // Deleting also removes the poster and every collection file. Ordinal sorting puts
            // `Thumbnails` before the lowercase names, and `log.txt` is ignored.
            Assert.Equal(new[] { "Thumbnails", "bookmarks.json", "photo1.jpg" }, Directory.GetFileSystemEntries(AppDir).Select(Path.GetFileName).Where(n => n != "log.txt").OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "photo1.jpg" }, Directory.GetFiles(AppUtils.ThumbnailDir).Select(Path.GetFileName));
            Assert.Single(Stored());
            Assert.Contains("type=image/*", Run("longtap list_element_image_layout 0", "menu action_share"));
            Assert.Contains("TextView #empty", Run("menu search", "type search user"));
        }

        [Fact]
        public void UnreadableBookmarkListShowsTheErrorOverAnEmptyListAndInTheViewer()
        {
            Installed();
            // An empty JSON file stands for an unreadable bookmark list.
            File.WriteAllText(Json, "");

            var screen = Run("launch");
            Assert.Contains("toast: \"Error\"", screen);
            Assert.Contains("TextView #empty", screen);

            // Sharing a post link with the list unreadable also shows the error, and the screen
            // stays on MainActivity.
            Assert.Contains("toast: \"Error\"", screen = Run("share https://www.instagram.com/p/PHOTO1/"));
            Assert.StartsWith("== MainActivity", screen);
        }

        [Fact]
        public void SelectAllTogglesAndDeletingWhileSearchingKeepsTheFilter()
        {
            Three();
            // Select all picks only the two rows the filter shows. Pressing it again clears the
            // selection and ends the action mode.
            Assert.Contains("action_items_count \"2\"", Run("launch", "menu search", "type search user", "longtap list_element_image_layout 0", "menu action_select_all"));
            Assert.DoesNotContain("action mode", Run("menu action_select_all"));

            // Row 1 of the filtered list is VideoUser, so deleting it removes `video1.mp4` while
            // the filter stays applied.
            var screen = Run("longtap list_element_image_layout 1", "menu action_delete", "button positive");

            Assert.Equal(new[] { "multi[user]" }, Names(screen));
            Assert.False(File.Exists(App("video1.mp4")));
            Assert.Equal(new[] { "multiuser", "oldphoto" }, Names(Run("type search ")));
        }
    }
}
