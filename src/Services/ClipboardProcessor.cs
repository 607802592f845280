/*
 * Watches the system clipboard and, for each copied item whose text
 * LocalUtils.IsInstagramTargetUrl accepts, fetches the page metadata through ImageMetadata and
 * opens ZoomActivity with it. Start hooks the clipboard-change event, and each change is handled
 * on a background task so the page download never runs on the event's thread. Dispose unhooks the
 * event again.
 */
using Android.Content;
using Plugin.CurrentActivity;
using System;
using System.Threading.Tasks;

namespace com.Drabelix.ZoomFI.App.Services
{
    public class ClipboardProcessor
        : ContextWrapper
    {
        public ClipboardProcessor(Context context)
            : base(context)
        {
        }

        /// <summary>
        /// Call once per instance: each call adds another handler, and Dispose removes only one.
        /// </summary>
        public void Start()
        {
            LogUtil.Log("ClipboardProcessor Start");

            ClipboardManager clipboard = (ClipboardManager)BaseContext.GetSystemService(ClipboardService);
            clipboard.PrimaryClipChanged += OnPrimaryClipChanged;
        }

        private void OnPrimaryClipChanged(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                ClipboardManager clipboard = (ClipboardManager)BaseContext.GetSystemService(ClipboardService);
                ClipData clipData = clipboard.PrimaryClip;

                for (int i = 0; i < clipData.ItemCount; i++)
                {
                    // Reset for every item so a result from an earlier item is never launched
                    // again.
                    ImageMetadata imageMetadata = null;
                    ClipData.Item item = clipData.GetItemAt(i);
                    string url = item.Text;

                    if (LocalUtils.IsInstagramTargetUrl(url))
                    {
                        LogUtil.Log("ClipboardProcessor OnPrimaryClipChanged " + url);

                        try
                        {
                            // GetImageMetadata catches its own failures and returns a cleared
                            // record, which then fails the IsValid check below.
                            imageMetadata = await ImageMetadata.GetImageMetadata(url);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Log("ClipboardProcessor Error " + url + ": " + ex.Message);
                        }
                    }

                    // IsValid needs both a media URL and the post URL; items skipped above leave
                    // this null.
                    if (imageMetadata != null && imageMetadata.IsValid)
                    {
                        StartZoomActivity(imageMetadata);
                    }
                }
            });
        }

        private void StartZoomActivity(ImageMetadata imageMetadata)
        {
            ZoomActivity.Launch(BaseContext, new Bookmark(imageMetadata, null, null, null));
        }

        protected override void Dispose(bool disposing)
        {
            if (BaseContext != null)
            {
                ClipboardManager clipboard = (ClipboardManager)BaseContext.GetSystemService(ClipboardService);
                clipboard.PrimaryClipChanged -= OnPrimaryClipChanged;
            }

            base.Dispose(disposing);
        }
    }
}
