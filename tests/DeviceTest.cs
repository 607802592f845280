using System;
using System.IO;
using System.Linq;
using com.Drabelix.ZoomFI.App;
using Drabelix.Xamarin.Common.IAP;
using Host;

namespace Tests
{
    /// <summary>
    /// Runs the app on the device stand-in, as the device runner does. The app keeps singletons for
    /// the process (AppUtils.AppDir, BookmarksProvider), so the device has one root for the whole
    /// run, and each test starts from an empty root and a device with nothing running.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "zoomfi-tests-" + Environment.ProcessId);
        static SiteProxy _site;

        protected DeviceTest()
        {
            if (_site == null)
            {
                _site = new SiteProxy(Path.Combine(AppContext.BaseDirectory, "site"));
                Device.Start(Root, typeof(MainActivity).Assembly, 28, "Google", _site);
            }
            Device.WaitIdle();
            Device.Reset();
            foreach (var folder in new[] { Device.ExternalStorage, Device.DataDir })
            {
                Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            Prefs.Reload();
            Device.SdkInt = 28;
            Device.Manufacturer = "Google";
            InAppPurchaseManager.SetPurchasedForTest(false);
            typeof(BookmarksProvider).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(BookmarksProvider.Instance, null);
        }

        protected static string AppDir => AppUtils.AppDir;

        /// <summary>Runs the runner's commands in turn and returns the last screen print.</summary>
        protected static string Run(params string[] commands) => commands.Select(Runner.Execute).ToList().Last();

        /// <summary>The state after a first start was answered: disclaimer accepted, storage allowed, the share tip dismissed for good.</summary>
        protected static void Installed()
        {
            Prefs.Set("DisclaimerAccepted", true);
            Prefs.Set("DontDisplayShareToTipAgain", true);
            foreach (var permission in new[] { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage, Android.Manifest.Permission.ModifyAudioSettings })
                Packages.Grant(permission);
            Directory.CreateDirectory(AppUtils.ThumbnailDir);
        }

        public void Dispose() => Device.WaitIdle();
    }
}
