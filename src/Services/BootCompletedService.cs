/*
 * Listens for the boot-completed broadcast and restarts the clipboard-watching foreground service
 * after boot, only on Android versions before 10 and only when LocalUtils.IsAppEnabled returns
 * true.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace com.Drabelix.ZoomFI.App.Services
{
    [BroadcastReceiver(Name = "com.Drabelix.ZoomFI.App.Services.BootCompletedService", Enabled = true),
        IntentFilter(new[] { Intent.ActionBootCompleted })]
    public class BootCompletedService : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.Q && LocalUtils.IsAppEnabled())
            {
                ZoomForegroundService.Start(context);
            }
        }
    }
}
