/*
 * Distinguishes image entries from video entries, numbered zero and one.
 */
namespace com.Drabelix.ZoomFI.App
{
    public enum MediaType
    {
        Image = 0,
        Video = 1,
    }
}
