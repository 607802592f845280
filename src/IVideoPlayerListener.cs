using Android.Widget;

namespace com.Drabelix.ZoomFI.App
{
    /// <summary>
    /// What the pager adapters call back on their activity for the video pages and the player bar.
    /// </summary>
    public interface IVideoPlayerListener
    {
        SeekBar VideoSeekBar { get; }

        void OnStarted();

        void OnPaused();

        void OnTotalDurationUpdated(string duration);

        void OnCurrentDurationUpdated(string duration);

        void OnMediaViewClick();

        void OnMediaLoaded(MediaType mediaType);
    }
}
