/*
 * Downloads a post page and turns it into a metadata record. GetImageMetadata reads the og: meta
 * tags plus a name="medium" tag, keeping the first nonempty value per name, and classifies the
 * post from og:type. It then walks the window._sharedData JSON in the page to collect media
 * entries and profile fields, unescapes ampersands in every URL and, for profiles, takes Url from
 * the profile picture. Any failure clears the record, so callers see IsValid false instead of an
 * exception. One static WebClient serves every call.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace com.Drabelix.ZoomFI.App.Services;

public class ImageMetadata
{
    public static readonly string IMAGE_METADATA_JSON = "IMAGE_METADATA_JSON";
    public static readonly string MEDIA_URL = "MEDIA_URL";
    public static readonly string THUMBNAIL_MEDIA_URL = "THUMBNAIL_MEDIA_URL";

    public static readonly string META_TAG_PATTERN_PREFIX = "<meta property=\"og:";
    /// <summary>
    /// Joined around an attribute name by ParseAttributeFromMetaTag; for "title" the pattern
    /// becomes &lt;meta property="og:title" content="(.*)".* and group 1 greedily runs to the last
    /// quote on the line.
    /// </summary>
    public static readonly string META_TAG_PATTERN_POSTFIX = "\" content=\"(.*)\".*";
    public static readonly string IMAGE_URL_METADATA_KEY = "image";
    public static readonly string USER_URL_METADATA_KEY = "url";
    public static readonly string TITLE_METADATA_KEY = "title";
    public static readonly string DESCRIPTION_METADATA_KEY = "description";
    public static readonly string CONTENT_TYPE_METADATA_KEY = "type";
    public static readonly string MEDIUM_METADATA_KEY = "medium";
    public static readonly string VIDEO_URL_METADATA_KEY = "video";
    public static readonly string SECURE_VIDEO_URL_METADATA_KEY = "video:secure_url";
    public static readonly string VIDEO_TYPE_METADATA_KEY = "video:type";
    public static readonly string VIDEO_HEIGHT_METADATA_KEY = "video:height";
    public static readonly string VIDEO_WIDTH_METADATA_KEY = "video:width";
    /// <summary>
    /// Group 1 captures whatever sits between the parentheses of background-image:url( ) on the div
    /// with id iImage_0; read by ParseImageUrlFromDivStyle.
    /// </summary>
    public static readonly string IMAGE_URL_DIV_STYLE_PATTERN = "<div class=\"iImage\" id=\"iImage_0\" style=\"background-image:url\\((.*)\\).*";
    /// <summary>
    /// Shared by every GetImageMetadata call; DownloadStringAsync swaps in a new instance after a
    /// failed download.
    /// </summary>
    private static WebClient _webClient = new WebClient();

    /// <summary>
    /// Builds a new list on every read, so callers can change it freely; it names ten og attributes
    /// and leaves out medium.
    /// </summary>
    public static List<string> Attributes
    {
        get
        {
            List<string> attributes = new List<string>();
            attributes.Add(IMAGE_URL_METADATA_KEY);
            attributes.Add(TITLE_METADATA_KEY);
            attributes.Add(DESCRIPTION_METADATA_KEY);
            attributes.Add(CONTENT_TYPE_METADATA_KEY);
            attributes.Add(VIDEO_URL_METADATA_KEY);
            attributes.Add(SECURE_VIDEO_URL_METADATA_KEY);
            attributes.Add(VIDEO_TYPE_METADATA_KEY);
            attributes.Add(VIDEO_HEIGHT_METADATA_KEY);
            attributes.Add(VIDEO_WIDTH_METADATA_KEY);
            attributes.Add(USER_URL_METADATA_KEY);
            return attributes;
        }
    }

    /// <summary>
    /// UserName and FullName, like ProfileUrl, ProfileUrlHD and IsPrivate, come only from the
    /// embedded JSON and become null when the matching object lacks the key.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public string OriginalPostUrl { get; set; } = string.Empty;

    public string UserUrl { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string ProfileUrl { get; set; } = string.Empty;

    public string ProfileUrlHD { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string MediumType { get; set; } = string.Empty;

    public string VideoUrl { get; set; } = string.Empty;

    public string SecureVideoUrl { get; set; } = string.Empty;

    public string VideoType { get; set; } = string.Empty;

    public enum InstagramPostType
    {
        Image = 0,
        Video = 1,
        Profile = 2,
    }

    /// <summary>
    /// Set by GetPostType from ContentType with an exact, case-sensitive match.
    /// </summary>
    public InstagramPostType PostType { get; set; }

    public bool IsPrivate { get; set; }

    /// <summary>
    /// Stays zero when the og:video width or height tag is missing or not a whole number.
    /// </summary>
    public int VideoWidth { get; set; }

    public int VideoHeight { get; set; }

    /// <summary>
    /// OriginalPostUrl is set before any download and emptied only by Clear, so after a successful
    /// parse validity rests on Url; ClipboardProcessor opens nothing unless this holds.
    /// </summary>
    public bool IsValid => HasUrl && HasOriginalPostUrl;

    public bool HasUrl => !string.IsNullOrEmpty(Url);

    public bool HasOriginalPostUrl => !string.IsNullOrEmpty(OriginalPostUrl);

    public bool HasTitle => !string.IsNullOrEmpty(Title);

    public bool HasDescription => !string.IsNullOrEmpty(Description);

    public bool HasContentType => !string.IsNullOrEmpty(ContentType);

    public bool HasVideoUrl => !string.IsNullOrEmpty(VideoUrl);

    public bool HasSecureVideoUrl => !string.IsNullOrEmpty(SecureVideoUrl);

    public bool HasVideoType => !string.IsNullOrEmpty(VideoType);

    public bool HasVideoDimensions => VideoWidth > 0 && VideoHeight > 0;

    /// <summary>
    /// Compares ContentType ignoring case, so "Video" counts here although GetPostType classifies
    /// it as Image.
    /// </summary>
    public bool IsVideo => ContentType.Equals("video", StringComparison.OrdinalIgnoreCase) || HasVideoUrl || HasSecureVideoUrl;

    /// <summary>
    /// Filled by ExtractConfigData in the breadth-first order of the JSON walk; the list object
    /// itself never changes and is only emptied by Clear.
    /// </summary>
    public List<MediaInfo> MediaCollection { get; } = new List<MediaInfo>();

    /// <summary>
    /// Video URLs, type and positive dimensions are required only when IsVideo holds; for an image
    /// the first five checks suffice.
    /// </summary>
    public bool HasAllProperties => HasOriginalPostUrl
        && HasUrl
        && HasDescription
        && HasTitle
        && HasContentType
        && (!IsVideo || (HasVideoUrl && HasSecureVideoUrl && HasVideoType && HasVideoDimensions));

    private void AddUrl(string url)
    {
        Url = url;
    }

    private void AddVideoUrl(string url)
    {
        VideoUrl = url;
    }

    /// <summary>
    /// Video type and sizes are not cleared; IsVideo is false after Clear.
    /// </summary>
    public void Clear()
    {
        // UserName, FullName, MediumType, PostType and IsPrivate also keep their values.
        OriginalPostUrl = string.Empty;
        UserUrl = string.Empty;
        Url = string.Empty;
        ProfileUrl = string.Empty;
        ProfileUrlHD = string.Empty;
        Title = string.Empty;
        Description = string.Empty;
        ContentType = string.Empty;
        VideoUrl = string.Empty;
        SecureVideoUrl = string.Empty;
        MediaCollection.Clear();
    }

    public ImageMetadata[] NewArray(int size) => new ImageMetadata[size];

    public static async Task<ImageMetadata> GetImageMetadata(string urlAddress)
    {
        // The post URL is recorded up front; it is the only field set when the page has no usable
        // tags.
        ImageMetadata imageMetadata = new ImageMetadata()
        {
            OriginalPostUrl = urlAddress
        };

        try
        {
            // DownloadStringAsync downloads synchronously on this thread and hands back a finished
            // task, so this await does not yield.
            var content = await DownloadStringAsync(urlAddress);
            // Names seen so far, so only the first nonempty value of a name is used. The set
            // compares case-sensitively while the branches match ignoring case, so "title"
            // followed by "Title" assigns Title twice and the later value stays.
            var addedAttributes = new HashSet<string>();
            var attributes = GetAttributes(content);

            foreach (var (name, attributeValue) in attributes.Where(attr => !string.IsNullOrEmpty(attr.Item2)))
            {
                if (!addedAttributes.Contains(name))
                {
                    if (name.Equals(IMAGE_URL_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.Url = attributeValue;
                    }
                    else if (name.Equals(USER_URL_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.UserUrl = attributeValue;
                    }
                    else if (name.Equals(TITLE_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.Title = attributeValue;
                    }
                    else if (name.Equals(DESCRIPTION_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.Description = attributeValue;
                    }
                    else if (name.Equals(CONTENT_TYPE_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.ContentType = attributeValue;
                    }
                    else if (name.Equals(MEDIUM_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.MediumType = attributeValue;
                    }
                    else if (name.Equals(VIDEO_URL_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.VideoUrl = attributeValue;
                    }
                    else if (name.Equals(SECURE_VIDEO_URL_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.SecureVideoUrl = attributeValue;
                    }
                    else if (name.Equals(VIDEO_TYPE_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        imageMetadata.VideoType = attributeValue;
                    }
                    else if (name.Equals(VIDEO_HEIGHT_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        // A value such as "720.5" fails to parse and leaves the height at zero.
                        if (int.TryParse(attributeValue, out var videoHeight))
                        {
                            imageMetadata.VideoHeight = videoHeight;
                        }
                    }
                    else if (name.Equals(VIDEO_WIDTH_METADATA_KEY, StringComparison.OrdinalIgnoreCase))
                    {
                        if (int.TryParse(attributeValue, out var videoWidth))
                        {
                            imageMetadata.VideoWidth = videoWidth;
                        }
                    }

                    // Recorded even for unknown names or unparsable numbers, so a later duplicate,
                    // such as a second video:height after a bad first one, is never tried.
                    addedAttributes.Add(name);
                }
            }

            // Classification uses only og:type; the JSON walk that follows may still add video
            // entries to MediaCollection for an Image post.
            imageMetadata.PostType = GetPostType(imageMetadata.ContentType);
            // Runs after the tag pass so the profile fields it writes are in place for the Url
            // choice on the next line.
            ExtractConfigData(imageMetadata, content, imageMetadata.PostType);

            // Profiles take Url from the JSON profile picture, which is null when no object
            // carried it; other posts drop every "/s150x150" segment, so "a/s150x150/b.jpg"
            // becomes "a/b.jpg".
            imageMetadata.Url = imageMetadata.PostType == InstagramPostType.Profile ? imageMetadata.ProfileUrl : imageMetadata.Url.Replace("/s150x150", "");

            // Every URL field is unescaped here, after all sources have written to them.
            imageMetadata.Url = FixUrl(imageMetadata.Url);
            imageMetadata.ProfileUrl = FixUrl(imageMetadata.ProfileUrl);
            imageMetadata.ProfileUrlHD = FixUrl(imageMetadata.ProfileUrlHD);
            imageMetadata.VideoUrl = FixUrl(imageMetadata.VideoUrl);
            imageMetadata.SecureVideoUrl = FixUrl(imageMetadata.SecureVideoUrl);
            imageMetadata.UserUrl = FixUrl(imageMetadata.UserUrl);
        }
        catch (Exception ex)
        {
            LogUtil.Log("ImageMetadata Error parsing url " + urlAddress + ": " + ex.Message);
            imageMetadata.Clear();
        }

        return imageMetadata;
    }

    private static string FixUrl(string url)
    {
        if (!string.IsNullOrEmpty(url))
        {
            return url.Replace("\\u0026", "&");
        }
        else
        {
            return url;
        }
    }

    private static void ExtractConfigData(ImageMetadata imageMetadata, string content, InstagramPostType postType)
    {
        // The JSON must sit on one line between window._sharedData= and ;</script>, since . skips
        // newlines, and the lazy group stops at the first such ending. With no match the record
        // keeps only its meta-tag values.
        var pattern = "<script type=\"text/javascript\">window._sharedData\\s*=(?<json>.+?)\\s*;</script>";

        var regex = new Regex(pattern);
        var match = regex.Match(content);

        if (match.Success)
        {
            // Malformed JSON throws here and, through the caller's catch, clears the whole record.
            var obj = JObject.Parse(match.Groups["json"].Value);

            // Breadth-first walk over every token, starting from the root object.
            var queue = new System.Collections.Generic.Queue<JToken>();
            queue.Enqueue(obj.Root);

            while (queue.Any())
            {
                var currentItem = queue.Dequeue();

                // For the three property names below nothing beneath the property is queued, so
                // objects nested inside them are never visited; any other property queues its
                // value.
                if (currentItem is JProperty property)
                {
                    switch (property.Name)
                    {
                        case "__typename":
                            {
                                if (property.Parent is JObject parent)
                                {
                                    if (property.Value is JValue propertyValue)
                                    {
                                        var typename = propertyValue.Value as string;
                                        if (typename != null && !string.IsNullOrEmpty(typename))
                                        {
                                            // Only GraphImage and GraphVideo, in any letter case,
                                            // add a media entry, one per matching object.
                                            if (typename.Equals("GraphImage", StringComparison.InvariantCultureIgnoreCase) || typename.Equals("GraphVideo", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                bool isVideo = typename.Equals("GraphVideo", StringComparison.InvariantCultureIgnoreCase);
                                                // Images take src from the last element of
                                                // display_resources and videos take video_url; a
                                                // missing key yields null and no entry.
                                                var imageUrl = !isVideo ? parent.Value<JArray>("display_resources")?.LastOrDefault()?.Value<string>("src") : parent.Value<string>("video_url");

                                                if (!string.IsNullOrEmpty(imageUrl))
                                                {
                                                    imageMetadata.MediaCollection.Add(new MediaInfo(isVideo ? MediaType.Video : MediaType.Image, imageUrl));
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        // Fills the profile fields from the object holding is_private; a later
                        // matching object overwrites an earlier one.
                        case "is_private":
                            {
                                if (property.Parent is JObject parent)
                                {
                                    imageMetadata.IsPrivate = parent.Value<bool>("is_private");
                                    imageMetadata.ProfileUrl = parent.Value<string>("profile_pic_url");
                                    imageMetadata.UserName = parent.Value<string>("username");
                                    imageMetadata.FullName = parent.Value<string>("full_name");
                                }
                                break;
                            }
                        // Same as above plus ProfileUrlHD; an object holding both keys is handled
                        // twice and its fields rewritten with the same values.
                        case "profile_pic_url_hd":
                            {
                                if (property.Parent is JObject parent)
                                {
                                    imageMetadata.IsPrivate = parent.Value<bool>("is_private");
                                    imageMetadata.ProfileUrlHD = parent.Value<string>("profile_pic_url_hd");
                                    imageMetadata.ProfileUrl = parent.Value<string>("profile_pic_url");
                                    imageMetadata.UserName = parent.Value<string>("username");
                                    imageMetadata.FullName = parent.Value<string>("full_name");
                                }
                                break;
                            }
                        default:
                            {
                                foreach (var jToken in currentItem.Children())
                                {
                                    queue.Enqueue(jToken);
                                }

                                break;
                            }
                    }
                }
                else
                {
                    // Objects, arrays and bare values queue their children; a bare value has none,
                    // which ends that branch.
                    foreach (var jToken in currentItem.Children())
                    {
                        queue.Enqueue(jToken);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive match; any other value, including empty or "Video", gives Image.
    /// </summary>
    private static InstagramPostType GetPostType(string contentType)
    {
        switch (contentType)
        {
            case "profile":
                return InstagramPostType.Profile;
            case "instapp:photo":
                return InstagramPostType.Image;
            case "video":
                return InstagramPostType.Video;
            default:
                return InstagramPostType.Image;
        }
    }

    private static IEnumerable<(string, string)> GetAttributes(string content)
    {
        // The groups stop at a quote and the match at the tag's end, so several tags on one line
        // give one match each.
        var pattern = "<meta property=\"og:(?<name>[^\"]+)\" content=\"(?<value>[^\"]+)\"[^>]*/>";

        var regex = new Regex(pattern);
        var matches = regex.Matches(content);

        // Select is lazy, so the matches become pairs only when the caller enumerates. A tag
        // matches only with property before content and a closing />, so a tag with content first
        // is skipped.
        var attrs = matches.Select(match => (match.Groups["name"].Value, match.Groups["value"].Value));

        var mediumPattern = "<meta name=\"medium\" content=\"(?<value>[^\"]+)\"[^>]*/>";

        var mediumRegex = new Regex(mediumPattern);
        // Only the first medium tag is read.
        var mediumMatch = mediumRegex.Match(content);

        if (!mediumMatch.Success)
        {
            return attrs;
        }

        var mediumValue = mediumMatch.Groups["value"].Value;

        // Appended after the og pairs under the name "medium", so an og:medium tag, if present,
        // comes first and its value wins.
        return attrs.Append(("medium", mediumValue));
    }

    /// <summary>
    /// Any failure replaces the client and retries once; a second failure propagates to
    /// GetImageMetadata's catch.
    /// </summary>
    private static Task<string> DownloadStringAsync(string urlAddress)
    {
        try
        {
            return Task.FromResult(_webClient.DownloadString(urlAddress));
        }
        catch
        {
            _webClient = new WebClient();
            return Task.FromResult(_webClient.DownloadString(urlAddress));
        }
    }

    /// <summary>
    /// Returns Url unchanged when UserUrl is empty; otherwise takes the text between the first
    /// ,"profile_pic_url_hd":" and the next ", so ...,"profile_pic_url_hd":"p.jpg","id"... yields
    /// p.jpg, then unescapes ampersands. Without that key Url is kept.
    /// </summary>
    private static string GetProfileImage(string content, ImageMetadata imageMetadata)
    {
        var imageUrl = imageMetadata.Url;

        if (string.IsNullOrEmpty(imageMetadata.UserUrl))
        {
            return imageUrl;
        }

        var split = content.Split(",\"profile_pic_url_hd\":\"");
        if (split.Length >= 2)
        {
            string[] profileSplit = split[1].Split("\",");
            if (profileSplit.Any())
            {
                imageUrl = profileSplit[0];
            }
        }

        return imageUrl.Replace("\\u0026", "&");
    }

    /// <summary>
    /// Builds the og pattern for one attribute from the prefix and postfix above and returns its
    /// first capture, or an empty string.
    /// </summary>
    private static string ParseAttributeFromMetaTag(string htmlLine, string attribute)
    {
        var outputPattern = META_TAG_PATTERN_PREFIX + attribute + META_TAG_PATTERN_POSTFIX;
        return ProcessPattern(outputPattern, htmlLine);
    }

    private static string ParseImageUrlFromDivStyle(string htmlLine)
    {
        return ProcessPattern(IMAGE_URL_DIV_STYLE_PATTERN, htmlLine);
    }

    /// <summary>
    /// Returns capture group 1 of the first match, or an empty string when nothing matches; the
    /// regex is built anew on each call.
    /// </summary>
    private static string ProcessPattern(string outputPattern, string htmlLine)
    {
        var regex = new Regex(outputPattern);
        var match = regex.Match(htmlLine);

        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        return string.Empty;
    }
}
