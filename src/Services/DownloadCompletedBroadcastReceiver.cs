/*
 * Forwards every received broadcast to its DownloadCompleted event, which starts with an empty
 * handler so that raising it never meets a null delegate.
 */
using Android.App;
using Android.Content;
using Plugin.DownloadManager;
using System;

namespace com.Drabelix.ZoomFI.App.Services
{
	[BroadcastReceiver]
	public class DownloadCompletedBroadcastReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			DownloadCompleted();
		}

		public event Action DownloadCompleted = () => { };
	}
}
