/*
 * Tests ZoomActivity opened by a shared or pasted post link. Every test starts from Installed and
 * an unpaid purchase state, and Paid turns on premium where a feature needs it. Share sends the
 * post URL as a share intent and returns the screen. Downloaded blocks until the named files are
 * in AppDir and no service runs, so later file checks do not race the downloads. Other checks read
 * the bookmarks.json written by the app, the intents it sends and the purchase attempt counter.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Drabelix.Xamarin.Common.IAP;
using Host;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>ZoomActivity opened by a shared or pasted post link, through the web stand-in (tests/site).</summary>
    public class LinkViewerTests : DeviceTest
    {
        const string Post = "https://www.instagram.com/p/";
        const string Cdn = "https://scontent.cdninstagram.com/v/";

        public LinkViewerTests()
        {
            Installed();
        }

        /// <summary>
        /// Only tests that call this run paid. Elsewhere the premium buttons open the premium
        /// dialog instead of acting.
        /// </summary>
        static void Paid() => InAppPurchaseManager.SetPurchasedForTest(true);

        /// <summary>
        /// Builds the post link with its trailing slash, as the site fixtures expect.
        /// </summary>
        static string Share(string code) => Run("share " + Post + code + "/");

        static string InApp(string name) => Path.Combine(AppDir, name);

        /// <summary>Waits, bounded, until the downloads are done and DownloadService has stopped.</summary>
        static void Downloaded(params string[] names)
        {
            // Polls every 100 ms for at most 150 rounds (15 s). It stops early once no service is
            // running and every named file exists. WaitIdle then lets the app finish what the last
            // download started.
            for (int i = 0; i < 150 && (Device.Services.Count > 0 || !names.All(n => File.Exists(InApp(n)))); i++) Thread.Sleep(100);
            Device.WaitIdle();
        }

        /// <summary>
        /// The posts show a photo with rotate buttons, a video with its play control, and a
        /// multi-item post as pages with a counter. MINI1 shows the same photo page as PHOTO1.
        /// </summary>
        [Theory]
        [InlineData("PHOTO1", "PhotoView #image_view [40x30 photo1.jpg]", "ImageButton #rotateLeftButton")]
        [InlineData("VIDEO1", "VideoView #VideoView video video1.mp4 ", "ImageButton #itemTogglePlay")]
        [InlineData("MULTI1", "page 1/3", "TextView #multiplePositionView \"1/3\"")]
        [InlineData("MINI1", "PhotoView #image_view [40x30 photo1.jpg]", "ImageButton #rotateLeftButton")]
        public void SharedLinkShowsThePostsMediaAsPages(string code, string media, string control)
        {
            var screen = Share(code);

            Assert.StartsWith("== ZoomActivity", screen);
            Assert.Contains(media, screen);
            Assert.Contains(control, screen);
            // The purchase button shows because the tests here are unpaid.
            Assert.Contains("FloatingActionButton #fabPurchase", screen);
            Assert.DoesNotContain("Loading", screen);
            Run("back");
            // After back, no broadcast receiver stays registered.
            Assert.Empty(Device.Receivers);
        }

        [Theory]
        [InlineData("NOPE1")]
        [InlineData("BROKEN1")]
        public void PageThatCannotBeFetchedOrParsedShowsNoMedia(string code)
        {
            var screen = Share(code);

            // A page that fails to load or parse still shows one empty photo page and an "Error"
            // toast, with no player or counter.
            Assert.Contains("page 1/1\n        PhotoView #image_view\n", screen);
            Assert.Contains("toast: \"Error\"", screen);
            Assert.DoesNotContain("VideoView", screen);
            Assert.DoesNotContain("multiplePositionView", screen);
        }

        [Fact]
        public void LinkOfAnotherSiteClosesTheScreen()
        {
            // A link to any other host closes the screen at once, leaving the home screen.
            Assert.StartsWith("(home screen", Run("share https://example.com/p/PHOTO1/"));
        }

        [Fact]
        public void PrivateAccountsPostShowsTheNoticeUntilItsBoxIsChecked()
        {
            var screen = Share("PRIVATE1");
            Assert.Contains("-- dialog [ShieldLock] \"Private profile\"", screen);

            // Ticking the box and confirming stores DontDisplayProfileInfoAgain, so the second
            // share of the same post shows no dialog.
            Run("check dontSayAgain", "button positive", "back");

            Assert.True(Prefs.Get("DontDisplayProfileInfoAgain", false));
            Assert.DoesNotContain("-- dialog", Share("PRIVATE1"));
        }

        [Fact]
        public void SavedPostShowsTheFilledBookmarkAndItsLocalPhoto()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "site/scontent.cdninstagram.com/v/t51.2885-15/e35/photo1.jpg"), InApp("photo1.jpg"));
            // A bookmark already saved for PHOTO1 with its local file makes the viewer show the
            // filled bookmark icon and the local photo without loading.
            var saved = new Bookmark(new ImageMetadata { Url = Cdn + "t51.2885-15/e35/photo1.jpg?_nc_ht=scontent.cdninstagram.com", OriginalPostUrl = Post + "PHOTO1/" }, InApp("photo1.jpg")) { IsSaved = true };
            File.WriteAllText(InApp("bookmarks.json"), JsonConvert.SerializeObject(new[] { saved }));

            var screen = Share("PHOTO1");

            Assert.Contains("ImageButton #itemAddBookmark [Bookmark]", screen);
            Assert.Contains("[40x30 photo1.jpg]", screen);
            Assert.DoesNotContain("Loading", screen);
        }

        /// <summary>
        /// Each premium button names its feature in the dialog text. The three player controls
        /// share one text.
        /// </summary>
        [Theory]
        [InlineData("itemDownload", "Downloading media is")]
        [InlineData("itemAddBookmark", "Saving bookmarks is")]
        [InlineData("itemShare", "Sharing media is")]
        [InlineData("itemTogglePlay", "The video player controls are")]
        [InlineData("itemFastForward", "The video player controls are")]
        [InlineData("itemFastRewind", "The video player controls are")]
        [InlineData("itemExternalMediaPlayer", "Opening videos in another player is")]
        public void UnpaidFeatureShowsThePremiumDialogWhosePayButtonTriesToBuy(string button, string text)
        {
            Share("VIDEO1");
            var attempts = InAppPurchaseManager.PurchaseAttempts;

            var screen = Run("tap " + button);
            Assert.Contains("-- dialog [PremiumStar] \"Get premium\"\n   \"" + text + " a premium feature.\"", screen);
            // The dialog's positive button and the purchase button each count one purchase
            // attempt, so the count rises by 2. The purchase stays unpaid, which is why the button
            // remains.
            screen = Run("button positive", "tap fabPurchase");

            Assert.Equal(attempts + 2, InAppPurchaseManager.PurchaseAttempts);
            Assert.Contains("FloatingActionButton #fabPurchase", screen);
            // No intent was sent and no file other than the log was written, so none of the
            // blocked features acted.
            Assert.Empty(Device.SentIntents);
            Assert.DoesNotContain(Directory.EnumerateFiles(AppDir), f => !f.EndsWith("log.txt"));
        }

        [Fact]
        public void RotateTurnsTheFetchedPhotoWithoutPurchase()
        {
            Share("PHOTO1");

            // Rotating left from 0 gives 270 with the size swapped to 30x40. Two right taps from
            // 270 give 90, again 30x40.
            Assert.Contains("[30x40 photo1.jpg turned 270]", Run("tap rotateLeftButton"));
            Assert.Contains("[30x40 photo1.jpg turned 90]", Run("tap rotateRightButton", "tap rotateRightButton"));
        }

        [Fact]
        public void DownloadFetchesTheVideoAndItsImageThenStopsAndMakesTheThumbnail()
        {
            Paid();
            Share("VIDEO1");

            // Download shows the "Downloading media" notification while running and fetches the
            // clip and its poster.
            var screen = Run("tap itemDownload");
            Assert.Contains("\"Downloading media\"", screen);
            Downloaded("video1.mp4", "video1_poster.jpg");

            // Once done, a thumbnail of the poster exists in ThumbnailDir and the notification is
            // gone.
            Assert.True(File.Exists(Path.Combine(AppUtils.ThumbnailDir, "video1_poster.jpg")));
            Assert.DoesNotContain("\"Downloading media\"", Run("screen"));
        }

        [Fact]
        public void DownloadServiceKeepsEachFilesFolderAndRunsUntilItsLastDownloadEnds()
        {
            // DownloadDic is the service's private static table of running downloads, read by
            // reflection to see when the clip is listed.
            var listed = (System.Collections.IDictionary)typeof(DownloadService).GetField("DownloadDic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            var video = Cdn + "t50.2886-16/video1.mp4?a";
            // Only the photo is started with the extra true argument, and it is the one whose
            // thumbnail the test checks.
            DownloadService.Start(Device.AppContext, Cdn + "t51.2885-15/e35/photo1.jpg?a", true);
            DownloadService.Start(Device.AppContext, Cdn + "t51.2885-15/e35/private1.jpg?a");
            Thread.Sleep(500);
            // The clip starts 500 ms after the first two, so the service may still be running when
            // it joins.
            DownloadService.Start(Device.AppContext, video);
            // Waits up to 3 s (300 × 10 ms) for the clip to be listed while a service runs, then
            // up to 15 s (300 × 50 ms) for the service to stop.
            for (int i = 0; i < 300 && (!listed.Contains(video) || Device.Services.Count == 0); i++) Thread.Sleep(10);
            for (int i = 0; i < 300 && Device.Services.Count > 0; i++) Thread.Sleep(50);

            // The finished clip has left the table. The files were saved under their bare names,
            // without the query string.
            Assert.False(listed.Contains(video));
            Assert.True(File.Exists(Path.Combine(AppUtils.ThumbnailDir, "photo1.jpg")));
            Assert.True(File.Exists(InApp("private1.jpg")));
        }

        [Fact]
        public void BookmarkSavesThePostWithItsFilesAndRemovingDeletesThem()
        {
            Paid();
            Share("PHOTO1");

            // Saving shows a toast and fills the icon at once, while the photo downloads in the
            // background.
            var screen = Run("tap itemAddBookmark");
            Assert.Contains("toast: \"Bookmark saved\"", screen);
            Assert.Contains("#itemAddBookmark [Bookmark]", screen);
            Downloaded("photo1.jpg");
            var saved = JsonConvert.DeserializeObject<Bookmark[]>(File.ReadAllText(InApp("bookmarks.json"))).Single();
            // The stored bookmark points to the downloaded photo in AppDir and to its thumbnail.
            Assert.Equal((InApp("photo1.jpg"), Path.Combine(AppUtils.ThumbnailDir, "photo1.jpg")), (saved.MediaUrl, saved.MediaThumbnailUrl));
            // The main list then shows the post's user name.
            Assert.Contains("#list_element_username \"someuser\"", Run("back", "launch"));

            // Sharing the same link again shows the post as saved, so the same button now removes
            // it.
            screen = Run("back", "share " + Post + "PHOTO1/", "tap itemAddBookmark");
            Assert.Contains("toast: \"Bookmark removed\"", screen);
            Assert.Contains("#itemAddBookmark [BookmarkBorder]", screen);
            Assert.False(File.Exists(InApp("photo1.jpg")));
            // Removing deletes the photo and leaves an empty JSON array.
            Assert.Equal("[]", File.ReadAllText(InApp("bookmarks.json")));
            Assert.Contains("TextView #empty", Run("back", "launch"));
        }

        [Fact]
        public void RemovingABookmarkThatCannotBeWrittenShowsTheError()
        {
            Paid();
            Run("share " + Post + "PHOTO1/", "tap itemAddBookmark");
            Downloaded("photo1.jpg");
            // With AppDir deleted the bookmarks file cannot be written, so removal reports "Error"
            // instead of the removed toast.
            Directory.Delete(AppDir, true);

            var screen = Run("tap itemAddBookmark");

            Assert.Contains("toast: \"Error\"", screen);
            Assert.DoesNotContain("Bookmark removed", screen);
        }

        [Fact]
        public void ShareSendsTheLinkUntilTheFileIsOnDisk()
        {
            Paid();
            Share("PHOTO1");

            // Before the file exists, share sends the post link as plain text. After the download
            // it sends the local image.
            Assert.Contains("type=text/plain TEXT=" + Post + "PHOTO1/ ", Run("tap itemShare"));
            Run("tap itemDownload");
            Downloaded("photo1.jpg");
            Assert.Contains("type=image/* flags=GrantReadUriPermission STREAM=" + InApp("photo1.jpg"), Run("tap itemShare"));
        }

        [Fact]
        public void VideoStartsWhenPreparedAndItsControlsPlaySeekAndOpenTheExternalPlayer()
        {
            Paid();
            // The video starts playing as soon as it is prepared.
            Assert.Contains("VideoView #VideoView video video1.mp4 playing", Share("VIDEO1"));

            Assert.Contains("paused at 0s", Run("tap itemTogglePlay"));
            // Fast forward moves 5 seconds and rewind goes back to 00:00.
            Assert.Contains("#duration \"00:05\"", Run("tap itemFastForward"));
            Assert.Contains("#duration \"00:00\"", Run("tap itemFastRewind"));
            // With no local clip, the external player gets the remote video URL.
            Assert.Contains("data=" + Cdn + "t50.2886-16/video1.mp4?_nc_ht=scontent.cdninstagram.com type=video/*", Run("tap itemExternalMediaPlayer"));
        }

        [Theory]
        [InlineData("video1.mp4", "data=content://com.Drabelix.ZoomFI.App.provider/external/ZoomFI/video1.mp4 type=video/*")]
        [InlineData("other.mp4", "data=" + Cdn + "t50.2886-16/video1.mp4?_nc_ht=scontent.cdninstagram.com type=video/*")]
        public void ExternalPlayerOpensTheDownloadedFileOnlyWhenItIsTheExpectedOne(string savedVideo, string opened)
        {
            Paid();
            // Empty files are enough, since only their names and paths matter here.
            foreach (var name in new[] { "video1.mp4", "other.mp4", "video1_poster.jpg" }) File.WriteAllText(InApp(name), "");
            var metadata = new ImageMetadata { Url = Cdn + "t51.2885-15/e35/video1_poster.jpg?_nc_ht=scontent.cdninstagram.com", VideoUrl = Cdn + "t50.2886-16/video1.mp4?_nc_ht=scontent.cdninstagram.com", ContentType = "video", PostType = ImageMetadata.InstagramPostType.Video };
            // The saved bookmark's clip path is either the file named like the video URL or
            // another file.
            File.WriteAllText(InApp("bookmarks.json"), JsonConvert.SerializeObject(new[] { new Bookmark(metadata, InApp("video1_poster.jpg"), null, InApp(savedVideo)) { IsSaved = true } }));

            Share("VIDEO1");

            // Only a file whose name matches the video URL is opened through the content provider.
            // Otherwise the remote URL is used.
            Assert.Contains("sent to another app: action=android.intent.action.VIEW " + opened, Run("tap itemExternalMediaPlayer"));
        }

        [Fact]
        public void PastedLinkFromTheDrawerOpensTheViewer()
        {
            Paid();
            // The drawer's download item opens a paste dialog when paid. The typed post link then
            // opens the viewer.
            Run("launch", "tap toolbar", "menu nav_download_media", "type edit " + Post + "PHOTO1/");

            var screen = Run("button positive");

            Assert.StartsWith("== ZoomActivity", screen);
            Assert.Contains("[40x30 photo1.jpg]", screen);
        }
    }
}
