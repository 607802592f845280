/*
 * Static helpers for bookmarks of Instagram posts: splitting multi-media posts into one bookmark
 * per item, choosing remote URLs and local file paths by post type, opening or sharing a post
 * through Android intents, and reading or writing flags kept in Xamarin.Essentials Preferences.
 * Local paths are the last URL segment without its query string, placed under AppUtils.AppDir or
 * AppUtils.ThumbnailDir, so callers that build paths through these methods find the same file.
 * Theme lookups read the dark-theme flag on every call, so a changed preference applies on the
 * next lookup.
 */
using Android.Content;
using Android.Net;
using com.Drabelix.ZoomFI.App.Services;
using Plugin.CurrentActivity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using global::Drabelix.Xamarin.Common.UI;
using Xamarin.Essentials;

namespace com.Drabelix.ZoomFI.App
{
    public class LocalUtils
    {
        public static bool IsMultiple(Bookmark bookmark)
        {
            return bookmark.ImageMetadata.MediaCollection.Count > 1;
        }

        /// <summary>
        /// With zero or one media item the root bookmark itself is returned in a one-element list;
        /// otherwise each item gets a new bookmark carrying only image URL, video URL, content type
        /// and original post URL. For example, an image plus a video yields two bookmarks: the
        /// first uses the image item's URL, the second keeps the root's URL as its image, takes the
        /// item's URL as VideoUrl and gets content type "video".
        /// </summary>
        public static List<Bookmark> GetMultipleBookmarks(Bookmark rootBookmark, bool isBookmarked = false)
        {
            var list = new List<Bookmark>();

            if (rootBookmark.ImageMetadata.MediaCollection.Count <= 1)
            {
                list.Add(rootBookmark);
            }
            else
            {
                foreach (var mediaInfo in rootBookmark.ImageMetadata.MediaCollection)
                {
                    var newBkmrk = new Bookmark(new ImageMetadata()
                    {
                        Url = mediaInfo.MediaType == MediaType.Image ? mediaInfo.Url : rootBookmark.ImageMetadata.Url,
                        VideoUrl = mediaInfo.MediaType == MediaType.Video ? mediaInfo.Url : string.Empty,
                        ContentType = mediaInfo.MediaType == MediaType.Video ? "video" : string.Empty,
                        OriginalPostUrl = rootBookmark.ImageMetadata.OriginalPostUrl
                    });

                    // For bookmarked posts the new items point at the local paths the file-name
                    // helpers derive from their URLs instead of remote addresses.
                    if (isBookmarked)
                    {
                        newBkmrk.MediaUrl = GetImageFullFileName(newBkmrk);
                        if (newBkmrk.ImageMetadata.IsVideo)
                        {
                            newBkmrk.MediaVideoUrl = GetVideoFullFileName(newBkmrk);
                        }
                    }

                    list.Add(newBkmrk);
                }
            }

            return list;
        }

        public static bool IsInstagramTargetUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // The comparison runs on lower-cased text, so letter case does not matter, while the
            // http scheme or any other host prefix fails.
            var lowerCaseUrl = url.ToLower();

            return lowerCaseUrl.StartsWith("https://instagram.com/") || lowerCaseUrl.StartsWith("https://www.instagram.com/");
        }

        public static int GetRateUsCounter()
        {
            return Preferences.Get(PreferencesNames.RateUsCounter, 0);
        }

        public static void SetRateUsCounter(int value)
        {
            Preferences.Set(PreferencesNames.RateUsCounter, value);
        }

        /// <summary>
        /// Each DontDisplay flag defaults to false when never stored, and its setter can only write
        /// true, so a dismissed tip stays hidden unless the preference is cleared.
        /// </summary>
        public static bool GetDontDisplayUseExternalMediaPlayerTipAgain()
        {
            return Preferences.Get(PreferencesNames.DontDisplayUseExternalMediaPlayerTipAgain, false);
        }

        public static void SetDontDisplayUseExternalMediaPlayerTipAgain()
        {
            Preferences.Set(PreferencesNames.DontDisplayUseExternalMediaPlayerTipAgain, true);
        }

        public static bool GetDontDisplayProfileInfoAgain()
        {
            return Preferences.Get(PreferencesNames.DontDisplayProfileInfoAgain, false);
        }

        public static void SetDontDisplayProfileInfoAgain()
        {
            Preferences.Set(PreferencesNames.DontDisplayProfileInfoAgain, true);
        }

        public static bool GetDontDisplayDeprecatedAppWarningAgain()
        {
            return Preferences.Get(PreferencesNames.DontDisplayDeprecatedAppWarningAgain, false);
        }

        public static void SetDontDisplayDeprecatedAppWarningAgain()
        {
            Preferences.Set(PreferencesNames.DontDisplayDeprecatedAppWarningAgain, true);
        }

        public static bool GetDontDisplayShareToTipAgain()
        {
            return Preferences.Get(PreferencesNames.DontDisplayShareToTipAgain, false);
        }

        public static void SetDontDisplayShareToTipAgain()
        {
            Preferences.Set(PreferencesNames.DontDisplayShareToTipAgain, true);
        }

        public static bool StartVideoWithSound()
        {
            return Preferences.Get(PreferencesNames.StartVideoWithSound, false);
        }

        public static bool IsAppEnabled()
        {
            // Unlike the other flags, the app counts as enabled when this preference was never
            // stored.
            return Preferences.Get(PreferencesNames.IsAppEnabled, true);
        }

        public static bool DisplayDarkTheme()
        {
            return Preferences.Get(PreferencesNames.DisplayDarkTheme, false);
        }

        public static int GetAppTheme()
        {
            return DisplayDarkTheme() ? Resource.Style.AppThemeNightDark : Resource.Style.AppTheme;
        }

        public static int GetToolbarThemeColor()
        {
            return DisplayDarkTheme() ? Resource.Color.colorPrimaryDark : Resource.Color.colorPrimary;
        }

        public static int GetRoundDialogTheme()
        {
            return DisplayDarkTheme() ? Resource.Style.Theme_AppCompat_Dialog_Alert_Round_Night : Resource.Style.Theme_AppCompat_Dialog_Alert_Round;
        }

        public static string GetFormattedDateHeader(DateTime dateTime)
        {
            string format = "MMM d ";

            // The year is added only for dates outside the current year; "today" and "yesterday"
            // override either format, and all checks compare against local DateTime.Now.
            if (DateTime.Now.Year != dateTime.Year)
            {
                format = "MMM d, yyyy";
            }

            if (DateTime.Now.Date.Equals(dateTime.Date))
            {
                return Android.App.Application.Context.GetString(Resource.String.today);
            }

            // Subtracting midnight values gives whole days, so this matches only the calendar day
            // directly before today; a future date gives a negative count and falls through to the
            // format.
            if ((DateTime.Now.Date - dateTime.Date).TotalDays.Equals(1))
            {
                return Android.App.Application.Context.GetString(Resource.String.yesterday);
            }

            return dateTime.Date.ToString(format);
        }

        public static string GetFileName(string url)
        {
            string fileName = null;

            try
            {
                // For example "a/b.jpg?s=1" becomes "b.jpg?s=1" here and "b.jpg" once the query is
                // cut.
                fileName = url.Substring(url.LastIndexOf("/") + 1);
                // A URL without '?' makes LastIndexOf return -1 and Substring throw, so such URLs
                // keep the text after the last '/'; null ones return null.
                fileName = fileName.Substring(0, fileName.LastIndexOf("?"));
            }
            catch (Exception)
            {
                LogUtil.Log("LocalUtils Error getting file name from url " + url);
            }

            return fileName;
        }

        public static void ViewOnInstagram(Context context, Bookmark bookmark)
        {
            var uri = Android.Net.Uri.Parse(bookmark.ImageMetadata.OriginalPostUrl);
            var intent = new Intent(Intent.ActionView, uri);

            // Pinning the package makes Android open the post in the Instagram app; if that app is
            // not installed, ActivityNotFoundException sends the same URL through ViewPhotoPage
            // without a package, leaving the handler to the system.
            intent.SetPackage("com.instagram.android");
            try
            {
                context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                ViewPhotoPage(context, bookmark);
            }
        }

        public static void ViewPhotoPage(Context context, Bookmark bookmark)
        {
            var intent = new Intent(Intent.ActionView);
            var uri = Android.Net.Uri.Parse(bookmark.ImageMetadata.OriginalPostUrl);
            intent.SetData(uri);
            context.StartActivity(intent);
        }

        public static void ShareMedia(Context context, Bookmark bookmark)
        {
            // IsVideo decides whether the local video path or the image path is shared, each with
            // the checkout_app text attached.
            if (bookmark.ImageMetadata.IsVideo)
            {
                CommonUtils.ShareVideo(context, Android.Net.Uri.Parse(bookmark.MediaVideoUrl), context.GetString(Resource.String.checkout_app));
            }
            else
            {
                CommonUtils.ShareImage(context, Android.Net.Uri.Parse(bookmark.MediaUrl), context.GetString(Resource.String.checkout_app));
            }
        }

        public static void ShareMedia(Context context, string fileName, bool isVideo)
        {
            if (isVideo)
            {
                CommonUtils.ShareVideo(context, Android.Net.Uri.Parse(fileName), context.GetString(Resource.String.checkout_app));
            }
            else
            {
                CommonUtils.ShareImage(context, Android.Net.Uri.Parse(fileName), context.GetString(Resource.String.checkout_app));
            }
        }

        public static void ShareUrl(Context context, Bookmark bookmark)
        {
            CommonUtils.ShareText(context, bookmark.ImageMetadata.OriginalPostUrl, context.GetString(Resource.String.checkout_app));
        }

        public static string GetMediaUrl(Bookmark bookmark)
        {
            // Remote address of the main media: image URL for images, video URL for videos, and
            // for any other type the HD profile URL when present, else the plain profile URL.
            switch (bookmark.ImageMetadata.PostType)
            {
                case ImageMetadata.InstagramPostType.Image:
                    return bookmark.ImageMetadata.Url;
                case ImageMetadata.InstagramPostType.Video:
                    return bookmark.ImageMetadata.VideoUrl;
                default:
                    return string.IsNullOrEmpty(bookmark.ImageMetadata.ProfileUrlHD) ? bookmark.ImageMetadata.ProfileUrl : bookmark.ImageMetadata.ProfileUrlHD;
            }
        }

        public static string GetImageUrl(Bookmark bookmark)
        {
            // Only profile posts use profile URLs here; every other type, videos included, returns
            // Url, so a video yields its Url rather than its VideoUrl.
            switch (bookmark.ImageMetadata.PostType)
            {
                case ImageMetadata.InstagramPostType.Profile:
                    return string.IsNullOrEmpty(bookmark.ImageMetadata.ProfileUrlHD) ? bookmark.ImageMetadata.ProfileUrl : bookmark.ImageMetadata.ProfileUrlHD;
                default:
                    return bookmark.ImageMetadata.Url;
            }
        }

        public static string GetMediaFullFileName(Bookmark bookmark)
        {
            switch (bookmark.ImageMetadata.PostType)
            {
                case ImageMetadata.InstagramPostType.Image:
                    return GetImageFullFileName(bookmark);
                case ImageMetadata.InstagramPostType.Profile:
                    return GetProfileFullFileName(bookmark);
                case ImageMetadata.InstagramPostType.Video:
                    return GetVideoFullFileName(bookmark);
                default:
                    return GetImageFullFileName(bookmark);
            }
        }

        public static string GetProfileFullFileName(Bookmark bookmark)
        {
            // Prefers the HD profile URL when present, the same choice GetMediaUrl makes, so the
            // path and the chosen remote URL share one file name.
            return Path.Combine(AppUtils.AppDir, string.IsNullOrEmpty(bookmark.ImageMetadata.ProfileUrlHD) ? GetFileName(bookmark.ImageMetadata.ProfileUrl) : GetFileName(bookmark.ImageMetadata.ProfileUrlHD));
        }

        public static string GetImageFullFileName(Bookmark bookmark)
        {
            // Profile posts redirect to the profile path, so image and media lookups on the same
            // profile bookmark give one file.
            return bookmark.ImageMetadata.PostType == ImageMetadata.InstagramPostType.Profile ? GetProfileFullFileName(bookmark) : Path.Combine(AppUtils.AppDir, GetFileName(bookmark.ImageMetadata.Url));
        }

        public static string GetThumbnailFullFileName(Bookmark bookmark)
        {
            // Same name as the full image but under ThumbnailDir, so a thumbnail and its image
            // differ only by folder.
            return Path.Combine(AppUtils.ThumbnailDir, GetFileName(bookmark.ImageMetadata.Url));
        }

        public static string GetVideoFullFileName(Bookmark bookmark)
        {
            return Path.Combine(AppUtils.AppDir, GetFileName(bookmark.ImageMetadata.VideoUrl));
        }

        public static bool IsMediaFileExists(Bookmark bookmark)
        {
            // Checks only the path picked by post type, so a video bookmark is found by its video
            // file, not its image or thumbnail.
            return File.Exists(GetMediaFullFileName(bookmark));
        }
    }
}
