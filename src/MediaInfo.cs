/*
 * Pairs a media URL with its MediaType; the constructor sets both, and either can change later.
 */
namespace com.Drabelix.ZoomFI.App
{
    public class MediaInfo
    {
        public MediaType MediaType { get; set; }
        public string Url { get; set; }

        public MediaInfo(MediaType mediaType, string url)
        {
            MediaType = mediaType;
            Url = url;
        }
    }
}
