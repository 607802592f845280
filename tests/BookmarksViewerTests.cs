/*
 * Tests the bookmark pager (BookmarksActivity) opened from the main list. The constructor writes
 * three saved bookmarks and copies their media into AppDir, so each test starts from the same
 * list. Open launches the app and taps a row of the main list. Run sends further commands and
 * returns the screen print, which the tests search for pages, controls and player state. The Music
 * volume, the prefs and the files left in AppDir show the side effects of muting, the tip box and
 * removal.
 */
using System;
using System.IO;
using System.Linq;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Host;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class BookmarksViewerTests : DeviceTest
    {
        const string Cdn = "https://scontent.cdninstagram.com/v/";

        /// <summary>
        /// Saves a multi-item post (two photos and a video), a photo and a video with their files, in
        /// that order, so the main list shows them newest first: video (row 0), photo (1), post (2).
        /// </summary>
        public BookmarksViewerTests()
        {
            // Installed must run before the files are copied, since it sets the first-start prefs
            // and permissions that let the app reach its list without dialogs.
            Installed();
            // Copies one fixture from the output folder's site tree into AppDir under its bare
            // file name and returns that path, which is the local path the bookmark records.
            string Copy(string path)
            {
                var file = Path.Combine(AppDir, Path.GetFileName(path));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "site/scontent.cdninstagram.com/v", path), file);
                return file;
            }
            // The multi-item bookmark's own file is the first item's photo. Its other two items
            // are copied on their own below, so the removal test can check that all three files go
            // with the post.
            var multi = new Bookmark(new ImageMetadata { Url = Cdn + "multi1_a.jpg?x=1", OriginalPostUrl = "https://www.instagram.com/p/MULTI1/" }, Copy("t51.2885-15/e35/multi1_a.jpg"));
            multi.ImageMetadata.MediaCollection.Add(new MediaInfo(MediaType.Image, Cdn + "multi1_a.jpg?x=1"));
            multi.ImageMetadata.MediaCollection.Add(new MediaInfo(MediaType.Image, Cdn + "multi1_b.png?x=1"));
            multi.ImageMetadata.MediaCollection.Add(new MediaInfo(MediaType.Video, Cdn + "multi1_c.mp4?x=1"));
            Copy("t51.2885-15/e35/multi1_b.png");
            Copy("t50.2886-16/multi1_c.mp4");
            var photo = new Bookmark(new ImageMetadata { Url = Cdn + "photo1.jpg?x=1", OriginalPostUrl = "https://www.instagram.com/p/PHOTO1/" }, Copy("t51.2885-15/e35/photo1.jpg"));
            // The video bookmark keeps the poster as its image and the downloaded clip as its
            // fourth constructor argument. The third argument is left null.
            var video = new Bookmark(new ImageMetadata { Url = Cdn + "video1_poster.jpg?x=1", VideoUrl = Cdn + "video1.mp4?x=1", ContentType = "video", OriginalPostUrl = "https://www.instagram.com/p/VIDEO1/" },
                Copy("t51.2885-15/e35/video1_poster.jpg"), null, Copy("t50.2886-16/video1.mp4"));
            // The array order written here, multi, photo, video, is what gives the newest-first
            // rows 0 = video, 1 = photo, 2 = multi.
            File.WriteAllText(Path.Combine(AppDir, "bookmarks.json"), JsonConvert.SerializeObject(new[] { multi, photo, video }));
        }

        /// <summary>
        /// Music-stream volume on the device. The tests expect 0 while a first-page video plays
        /// muted and 7 once the pager is closed.
        /// </summary>
        static int Music => Device.Volumes[Android.Media.Stream.Music];

        /// <summary>
        /// Row numbers index the newest-first main list, so Open(1) opens the pager on the photo.
        /// </summary>
        static string Open(int row) => Run("launch", "tap list_element_image_layout " + row);

        /// <summary>
        /// Sorting is ordinal so the expected array stays fixed. For example "video1.mp4" sorts
        /// before "video1_poster.jpg" because '.' (0x2E) comes before '_' (0x5F).
        /// </summary>
        static string[] MediaFiles => Directory.GetFiles(AppDir).Select(Path.GetFileName).Where(f => f != "bookmarks.json" && f != "log.txt").OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void PagerShowsTheTappedBookmarkFirstAndPagesThroughTheListWithItsControls()
        {
            // Row 1 opens on page 2 of 3. One swipe right reaches page 1 (the video), and two
            // swipes left from there reach page 3 (the post).
            var photo = Open(1);
            var video = Run("swipe right");
            var multi = Run("swipe left", "swipe left");

            // A photo page carries the rotate controls but neither the player nor the item
            // counter, which belongs only to multi-item lists.
            Assert.True(photo.Contains("page 2/3") && photo.Contains("PhotoView #photo [40x30 photo1.jpg]") && photo.Contains("#rotate_right"), photo);
            Assert.DoesNotContain("#media_player_layout", photo);
            Assert.DoesNotContain("#multiple_position", photo);
            Assert.True(video.Contains("page 1/3") && video.Contains("video video1.mp4") && video.Contains("#media_player_layout") && !video.Contains("#rotate_"), video);
            Assert.True(multi.Contains("page 3/3") && multi.Contains("#image_multiple [36x36 multi1_a.jpg]") && !multi.Contains("#media_player_layout") && !multi.Contains("#rotate_"), multi);
            // Swiping left on the last page keeps it at 3/3 rather than wrapping round.
            Assert.Contains("page 3/3", Run("swipe left"));
        }

        [Fact]
        public void MultiItemListCountsItsItemsAndShowsThePlayerOnItsVideo()
        {
            // Opening the multi-item row shows that post's own items as pages. So the counter
            // reads 1/3 and each swipe advances it by one.
            var first = Open(2);
            var second = Run("swipe left");
            var third = Run("swipe left");

            Assert.Contains("#multiple_position \"1/3\"", first);
            Assert.True(second.Contains("#multiple_position \"2/3\"") && second.Contains("PhotoView #photo [48x32 multi1_b.png]"), second);
            Assert.True(third.Contains("#multiple_position \"3/3\"") && third.Contains("video multi1_c.mp4") && third.Contains("#media_player_layout") && !third.Contains("#rotate_"), third);
        }

        [Fact]
        public void RotateTurnsThePhotoFromTheFileBy90DegreesEachTap()
        {
            Open(1);

            // Each tap turns the image 90 degrees and swaps the reported size: 40x30 becomes 30x40
            // at 90 and returns to 40x30 at 180. Left taps undo right taps step by step.
            Assert.Contains("[30x40 photo1.jpg turned 90]", Run("tap rotate_right"));
            Assert.Contains("[40x30 photo1.jpg turned 180]", Run("tap rotate_right"));
            Assert.Contains("[30x40 photo1.jpg turned 90]", Run("tap rotate_left"));
            Assert.Contains("[40x30 photo1.jpg]", Run("tap rotate_left"));
        }

        [Fact]
        public void FirstPageVideoPlaysMutedWithTheTipThenDrivesThePlayerAndRestoresTheVolume()
        {
            // On the first page the video starts at once and the external-player tip appears over
            // it, while the music volume reads 0.
            var opened = Open(0);
            Assert.True(opened.Contains("video video1.mp4 playing at 0s") && opened.Contains("\"External video player\""), opened);
            Assert.Equal(0, Music);
            Run("button positive");

            // Two fast-forward taps move from 0s to 10s, so each step is 5 seconds.
            Assert.Contains("#current_duration_label \"00:10\"", Run("tap fast_forward", "tap fast_forward"));
            // One rewind goes back to 5s and the toggle pauses there. The seek bar shows
            // 5000/15000, in milliseconds of the 15-second clip.
            var paused = Run("tap fast_rewind", "tap toggle_play");
            Assert.True(paused.Contains("paused at 5s") && paused.Contains("#total_duration_label \"00:15\"") && paused.Contains("SeekBar #video_seek_bar 5000/15000"), paused);
            // The external player gets the local clip through the app's content provider, with
            // read permission granted on the URI.
            Assert.Contains("sent to another app: action=android.intent.action.VIEW data=content://com.Drabelix.ZoomFI.App.provider/external/ZoomFI/video1.mp4 type=video/* flags=GrantReadUriPermission", Run("tap external_media_player"));
            // Leaving the pager brings the music volume back from 0 to 7.
            Run("back");
            Assert.Equal(7, Music);
        }

        [Theory]
        [InlineData(true, false, 7)]
        [InlineData(false, true, 0)]
        public void FirstPageVideoObeysTheSoundSettingAndTheTickedTipBox(bool withSound, bool tipTicked, int volume)
        {
            // With sound on, the video keeps volume 7. With sound off and the tip box ticked, it
            // plays muted at 0 and no tip appears.
            Prefs.Set("StartVideoWithSound", withSound);
            Prefs.Set("DontDisplayUseExternalMediaPlayerTipAgain", tipTicked);

            var opened = Open(0);

            Assert.Contains("playing at 0s", opened);
            Assert.Equal(!tipTicked, opened.Contains("External video player"));
            Assert.Equal(volume, Music);
        }

        [Fact]
        public void TickingTheTipBoxKeepsTheTipAwayNextTime()
        {
            Open(0);
            // Ticking the box before the positive button stores the preference. The second open,
            // from the main list, then shows no tip.
            Run("check check", "button positive", "back");

            Assert.DoesNotContain("External video player", Run("tap list_element_image_layout 0"));
            Assert.True(Prefs.Get("DontDisplayUseExternalMediaPlayerTipAgain", false));
        }

        [Fact]
        public void VideoOnALaterPageWaitsAndLeavingItsPageStopsIt()
        {
            // Opened on the photo, so the video sits on a later page. It waits paused at 0s and
            // shows no tip.
            Open(1);
            var video = Run("swipe right");
            Assert.True(video.Contains("video video1.mp4 paused at 0s") && !video.Contains("External video player"), video);

            // Play and one fast-forward reach 5s. Swiping away and back resets it to paused at 0s.
            Assert.Contains("playing at 5s", Run("tap toggle_play", "tap fast_forward"));
            Run("swipe left");
            Assert.Contains("video video1.mp4 paused at 0s", Run("swipe right"));
        }

        [Fact]
        public void TappingAMultiItemPageOpensItsItemsWithoutRemove()
        {
            Open(1);

            // From the photo page one swipe left reaches the multi-item post. Tapping its image
            // opens a second pager on top for that post's items.
            var nested = Run("swipe left", "tap image_multiple");

            Assert.Equal(2, Device.Activities.OfType<BookmarksActivity>().Count());
            // The nested list starts at its first item and has no remove button.
            Assert.True(nested.Contains("#multiple_position \"1/3\"") && nested.Contains("PhotoView #photo [36x36 multi1_a.jpg]") && !nested.Contains("#remove_bookmark"), nested);
        }

        [Theory]
        [InlineData(1, "image/*", "photo1.jpg", "PHOTO1")]
        [InlineData(0, "video/*", "video1.mp4", "VIDEO1")]
        public void ShareSendsTheMediaAndViewOpensThePostPage(int row, string type, string media, string post)
        {
            // The tip is suppressed so the video row opens without a dialog over the share and
            // view buttons.
            Prefs.Set("DontDisplayUseExternalMediaPlayerTipAgain", true);
            Open(row);

            // The trailing space ends the expected extras, so the stream path must match the file
            // in AppDir exactly.
            Assert.Contains($"sent to another app: action=android.intent.action.SEND type={type} flags=GrantReadUriPermission STREAM={Path.Combine(AppDir, media)} ", Run("tap share"));
            // The newline after the post URL checks that the VIEW intent carries no further data.
            Assert.Contains($"sent to another app: action=android.intent.action.VIEW data=https://www.instagram.com/p/{post}/\n", Run("tap view_on_instagram"));
        }

        [Fact]
        public void RemoveDeletesTheShownBookmarkAndItsFilesAndShowsTheNext()
        {
            Open(1);

            // Removal asks for confirmation. After the positive button the list has two entries
            // and the pager shows the post that followed the photo, now 2/2.
            var next = Run("tap remove_bookmark", "button positive");

            Assert.True(next.Contains("page 2/2") && next.Contains("#image_multiple"), next);
            Assert.DoesNotContain("photo1.jpg", MediaFiles);
            Assert.DoesNotContain("photo1.jpg", File.ReadAllText(Path.Combine(AppDir, "bookmarks.json")));
            // Going back shows the main list reloaded without the removed row.
            var main = Run("back");
            Assert.True(main.Contains("video1_poster.jpg") && !main.Contains("photo1.jpg"), main);
        }

        [Fact]
        public void RemovingTheLastPageShowsTheNewLastAndRemovingTheOnlyOneCloses()
        {
            Open(1);

            // On the last page (3/3), removing the post leaves two entries. The pager then shows
            // the new last page, the photo at 2/2, with the dialog closed.
            var shown = Run("swipe left", "tap remove_bookmark", "button positive");
            Assert.True(shown.StartsWith("== BookmarksActivity") && shown.Contains("page 2/2") && shown.Contains("photo1.jpg") && !shown.Contains("-- dialog"), shown);
            Run("tap remove_bookmark", "button positive");
            // Removing the only remaining bookmark closes the pager and shows the empty main list
            // without a crash.
            var main = Run("tap remove_bookmark", "button positive");

            Assert.True(main.StartsWith("== MainActivity") && main.Contains("TextView #empty") && !main.Contains("CRASH"), main);
            Assert.Empty(MediaFiles);
        }

        [Fact]
        public void RemoveInAMultiItemListRemovesTheWholePostAndCloses()
        {
            Open(2);

            // Remove inside a multi-item list deletes the whole post, not only the shown item, and
            // returns to the main list.
            var main = Run("tap remove_bookmark", "button positive");

            Assert.True(main.StartsWith("== MainActivity") && !main.Contains("multi1_a.jpg"), main);
            // Only the photo, the clip and its poster remain, so all three item files of the post
            // were deleted.
            Assert.Equal(new[] { "photo1.jpg", "video1.mp4", "video1_poster.jpg" }, MediaFiles);
        }
    }
}
