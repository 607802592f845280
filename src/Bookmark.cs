/*
 * Holds a saved image entry with its media paths and creation time, and converts entries from an
 * older JSON layout, moving their thumbnail files into the thumbnail folder on the way. A nested
 * comparer treats two bookmarks as equal when their image URLs match ignoring case. A wrapper
 * pairs a bookmark with state for showing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using com.Drabelix.ZoomFI.App.Services;
using Newtonsoft.Json.Linq;

namespace com.Drabelix.ZoomFI.App
{
    public class Bookmark
    {
        public ImageMetadata ImageMetadata { get; }
        public bool IsSaved { get; set; }
        public string MediaUrl { get; set; }
        public string MediaThumbnailUrl { get; set; }
        public string MediaVideoUrl { get; set; }
        /// <summary>
        /// The attribute lets Json.NET write through the private setter, so a loaded bookmark keeps
        /// its stored time instead of the DateTime.Now from the constructor.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        public DateTime BookmarkTime { get; private set; }

        public Bookmark(ImageMetadata imageMetadata, string mediaUrl = null, string mediaThumbnailUrl = null, string mediaVideoUrl = null)
        {
            ImageMetadata = imageMetadata;
            MediaUrl = mediaUrl;
            MediaThumbnailUrl = mediaThumbnailUrl;
            MediaVideoUrl = mediaVideoUrl;
            BookmarkTime = DateTime.Now;
        }

        public static Bookmark FromLegacy(JObject json)
        {
            try
            {
                // The legacy metadata is itself a JSON string under this key, so it is parsed a
                // second time; if the key is missing, ToString on null throws.
                var imageMetaDataJson = JObject.Parse(json[ImageMetadata.IMAGE_METADATA_JSON].ToString());
                var imageMetadata = new ImageMetadata
                {
                    Url = GetValueFromJson(imageMetaDataJson, nameof(ImageMetadata.Url)),
                    VideoUrl = GetValueFromJson(imageMetaDataJson, nameof(ImageMetadata.VideoUrl)),
                    OriginalPostUrl = GetValueFromJson(imageMetaDataJson, nameof(ImageMetadata.OriginalPostUrl)),
                    Description = GetValueFromJson(imageMetaDataJson, nameof(ImageMetadata.Description)),
                    ContentType = GetValueFromJson(imageMetaDataJson, nameof(ImageMetadata.ContentType)),
                    Title = GetValueFromJson(imageMetaDataJson, nameof(ImageMetadata.Title))
                };
                var mediaUrl = GetValueFromJson(json, ImageMetadata.MEDIA_URL);
                var mediaThumbnailUrl = GetValueFromJson(json, ImageMetadata.THUMBNAIL_MEDIA_URL);
                // The thumbnail is renamed after the media file name; two legacy bookmarks whose
                // media share a file name map to the same thumbnail path.
                var newUrl = Path.Combine(AppUtils.ThumbnailDir, LocalUtils.GetFileName(mediaUrl));

                // Only thumbnails still on disk are moved, and only where no other thumbnail took
                // that name; otherwise the old path is kept as is.
                if (File.Exists(mediaThumbnailUrl) && !File.Exists(newUrl))
                {
                    File.Move(mediaThumbnailUrl, newUrl);
                    mediaThumbnailUrl = newUrl;
                }

                // MediaVideoUrl is never filled from legacy data and stays null.
                return new Bookmark(imageMetadata, mediaUrl, mediaThumbnailUrl);
            }
            catch (Exception ex)
            {
                LogUtil.Log($"{nameof(Bookmark)}.{nameof(FromLegacy)}(), Exception:{ex}");
                // Callers get null for any entry that cannot be converted, including one whose
                // file move failed.
                return null;
            }
        }

        /// <summary>
        /// For a missing property the indexer returns null and the Value call throws, so any absent
        /// field sends FromLegacy to its catch.
        /// </summary>
        static string GetValueFromJson(JObject json, string propertyName)
        {
            return json[propertyName].Value<string>();
        }

        public class BookmarkComparer : IEqualityComparer<Bookmark>
        {
            public bool Equals(Bookmark x, Bookmark y)
            {
                // Covers the same instance and both null; one null against a bookmark is unequal.
                if (x == y) return true;
                if (x == null || y == null) return false;
                return x.ImageMetadata.Url.Equals(y.ImageMetadata.Url, StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Uses the same invariant ignore-case rule as Equals, so "A.JPG" and "a.jpg" compare
            /// equal and hash alike; a null Url throws in both.
            /// </summary>
            public int GetHashCode(Bookmark bookmark) => StringComparer.InvariantCultureIgnoreCase.GetHashCode(bookmark.ImageMetadata.Url);
        }
    }

    public class BookmarkExtended
    {
        public Bookmark Bookmark { get; }
        public Android.Graphics.Bitmap Bitmap { get; set; }
        public int RotationDegreeInternal { get; set; }
        public global::Drabelix.Xamarin.Common.UI.Media.VideoViewPlayer VideoViewPlayer { get; set; }

        public BookmarkExtended(Bookmark bookmark)
        {
            Bookmark = bookmark;
        }
    }
}
