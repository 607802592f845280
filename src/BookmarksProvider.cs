/*
 * Keeps a single process-wide bookmark list in memory and stores it as a JSON array in
 * bookmarks.json under the app directory. The first read loads the file, or runs the legacy import
 * when the file is absent. It then drops entries whose media file is gone and rewrites the file if
 * any were dropped. Later reads return the cached list, and every add or delete updates the cache
 * and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace com.Drabelix.ZoomFI.App
{
    public class BookmarksProvider
    {
        /// <summary>
        /// Lazy creates the single instance on first access in a thread-safe way.
        /// </summary>
        private static readonly Lazy<BookmarksProvider> _instanceHolder = new Lazy<BookmarksProvider>(() => new BookmarksProvider());
        public static BookmarksProvider Instance => _instanceHolder.Value;

        private List<Bookmark> _cache;
        public bool _isInDebug = false;

        private BookmarksProvider()
        {
        }

        /// <summary>
        /// Returns the live cache list itself, so callers see later changes to it.
        /// </summary>
        public async Task<IEnumerable<Bookmark>> GetBookmarksAsync()
        {
            if (_cache != null)
            {
                return _cache;
            }

            var bookmarks = new List<Bookmark>();
            var path = GetBookmarksJsonFilePath();

            if (!File.Exists(path))
            {
                // With no list file, the legacy import runs first. A non-empty import writes the
                // list file through AddBookmarksAsync, which is then read below.
                bookmarks = (await LegacyDbImporter.Instance.GetImportDataAsync()).ToList();
                if (!bookmarks.Any())
                {
                    return Enumerable.Empty<Bookmark>();
                }
            }

            string json = await File.ReadAllTextAsync(path);
            var cachedBookmark = JsonConvert.DeserializeObject<Bookmark[]>(json);
            // A video bookmark is kept if its video file exists; any other bookmark is kept if its
            // image file exists.
            _cache = cachedBookmark.Where(bookmark => File.Exists(bookmark.ImageMetadata.IsVideo ? bookmark.MediaVideoUrl :bookmark.MediaUrl)).ToList();

            // Pruned entries are written back so the file matches the cache.
            if (_cache.Count != cachedBookmark.Length)
            {
                await SaveBookmarks();
            }

            return _cache;
        }

        public async Task<IEnumerable<Bookmark>> AddBookmarksAsync(Bookmark bookmark)
        {
            bookmark.IsSaved = true;

            // If nothing has been loaded yet, a fresh cache is created, and the save then writes
            // the file from this cache alone.
            if (_cache == null)
            {
                _cache = new List<Bookmark>();
            }
            _cache.Add(bookmark);

            await SaveBookmarks();
            return _cache;
        }

        public async Task<IEnumerable<Bookmark>> AddBookmarksAsync(List<Bookmark> bookmarks)
        {
            foreach (Bookmark bookmark in bookmarks)
            {
                bookmark.IsSaved = true;
            }

            if (_cache == null)
            {
                _cache = new List<Bookmark>();
            }
            _cache.AddRange(bookmarks);

            await SaveBookmarks();
            return _cache;
        }

        public async Task<IEnumerable<Bookmark>> DeleteBookmarksAsync(IEnumerable<Bookmark> bookmarks, bool deleteFromStorage = true)
        {
            // Bookmarks are matched with Bookmark.BookmarkComparer, not by reference.
            _cache = _cache.Except(bookmarks, new Bookmark.BookmarkComparer()).ToList();

            // Also removes the image, thumbnail and video files, plus each collection item's copy
            // in the app directory, found by the file name of its URL.
            if (deleteFromStorage)
            {
                foreach (Bookmark bookmark in bookmarks)
                {
                    if (File.Exists(bookmark.MediaUrl))
                    {
                        File.Delete(bookmark.MediaUrl);
                    }

                    if (File.Exists(bookmark.MediaThumbnailUrl))
                    {
                        File.Delete(bookmark.MediaThumbnailUrl);
                    }

                    if (bookmark.ImageMetadata.IsVideo && File.Exists(bookmark.MediaVideoUrl))
                    {
                        File.Delete(bookmark.MediaVideoUrl);
                    }

                    foreach (MediaInfo mediaInfo in bookmark.ImageMetadata.MediaCollection)
                    {
                        var multipleMediaPath = Path.Combine(AppUtils.AppDir, LocalUtils.GetFileName(mediaInfo.Url));
                        if (File.Exists(multipleMediaPath))
                        {
                            File.Delete(multipleMediaPath);
                        }
                    }
                }
            }

            await SaveBookmarks();
            return _cache;
        }

        private string GetBookmarksJsonFilePath()
        {
            return Path.Combine(AppUtils.AppDir, "bookmarks.json");
        }

        private Task SaveBookmarks()
        {
            // Overwrites the whole file with the current cache.
            return File.WriteAllTextAsync(GetBookmarksJsonFilePath(), JsonConvert.SerializeObject(_cache.ToArray()));
        }
    }
}
