/*
 * Checks two start-up paths. The first is a first launch through the disclaimer, the tip and the
 * storage grant, which must create the app and thumbnail folders. The second is the bookmark
 * provider dropping entries whose media file is missing and rewriting the stored list.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class StartTests : DeviceTest
    {
        [Fact]
        public void FirstLaunchAcceptedAndAllowedCreatesTheFoldersAndShowsTheEmptyList()
        {
            var screen = Run("launch", "button positive", "button positive", "allow");

            // Passes the screen text as the failure message, so a failed assertion shows what the
            // app displayed.
            Assert.True(Directory.Exists(AppDir), screen);
            Assert.True(Directory.Exists(AppUtils.ThumbnailDir));
            Assert.Contains("TextView #empty", screen);
            Assert.Contains("\"Share to ZoomFI\"", screen);
        }

        [Fact]
        public async Task BookmarksLoadDropsTheEntriesWhoseMediaFileIsGone()
        {
            Directory.CreateDirectory(AppDir);
            var kept = new Bookmark(new ImageMetadata { Url = "https://cdn.example/a.jpg?x=1" }, Path.Combine(AppDir, "a.jpg"));
            var gone = new Bookmark(new ImageMetadata { Url = "https://cdn.example/b.jpg?x=1" }, Path.Combine(AppDir, "b.jpg"));
            // Only the kept bookmark gets a media file, and its content is irrelevant.
            File.WriteAllText(kept.MediaUrl, "jpg");
            File.WriteAllText(Path.Combine(AppDir, "bookmarks.json"), JsonConvert.SerializeObject(new[] { kept, gone }));

            var bookmarks = (await BookmarksProvider.Instance.GetBookmarksAsync()).ToList();

            Assert.Equal(new[] { kept.MediaUrl }, bookmarks.Select(b => b.MediaUrl));
            // Loading also rewrites the JSON, leaving only the surviving entry.
            Assert.Single(JsonConvert.DeserializeObject<Bookmark[]>(File.ReadAllText(Path.Combine(AppDir, "bookmarks.json"))));
        }
    }
}
