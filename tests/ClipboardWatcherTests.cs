/*
 * Tests the clipboard watcher: a foreground service with a low-importance notification that adds
 * one handler to the device clipboard. It starts on launch or boot only below API 29 and only
 * while the app is enabled. ClipboardListeners reads the clipboard's private event field by
 * reflection to count handlers, so a restart that added a second one would show as 2. Copied post
 * links open the viewer. Other text opens nothing, and switching the app off in settings removes
 * both the service and the handler.
 */
using System;
using System.Reflection;
using com.Drabelix.ZoomFI.App;
using com.Drabelix.ZoomFI.App.Services;
using Host;
using Xunit;

namespace Tests
{
    public class ClipboardWatcherTests : DeviceTest
    {
        /// <summary>
        /// The whole notification line the screen print shows while the watcher runs. Tests compare
        /// against it literally.
        /// </summary>
        const string Notice = "notification 32832 [ic_notification] channel ZoomFI \"ZoomFI\" Low: \"ZoomFI opens the post links you copy\" opens MainActivity";

        /// <summary>How many handlers the device's clipboard calls when its primary clip changes.</summary>
        static int ClipboardListeners() =>
            ((Delegate)typeof(Android.Content.ClipboardManager).GetField("PrimaryClipChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Device.Clipboard))?.GetInvocationList().Length ?? 0;

        /// <summary>
        /// Only API 28 with the app enabled starts the service. API 29, or the app disabled, leaves
        /// no notification, service or clipboard handler.
        /// </summary>
        [Theory]
        [InlineData(28, true, true)]
        [InlineData(29, true, false)]
        [InlineData(28, false, false)]
        public void LaunchStartsTheWatcherInTheForegroundOnlyBelowApi29WhenEnabled(int sdk, bool enabled, bool started)
        {
            Installed();
            Prefs.Set("IsAppEnabled", enabled);
            Device.SdkInt = sdk;

            var screen = Run("launch");

            Assert.Contains("== MainActivity", screen);
            Assert.Equal(started, screen.Contains(Notice));
            Assert.Equal(started, Device.Services.ContainsKey(typeof(ZoomForegroundService)));
            Assert.Equal(started ? 1 : 0, ClipboardListeners());
        }

        [Fact]
        public void CopiedPostLinkOpensTheViewerOnceAfterTheServiceStartsAgain()
        {
            Installed();
            // Booting after a launch starts the service a second time. A count of 1 shows that no
            // second clipboard handler was added.
            Run("launch", "boot");
            Assert.Equal(1, ClipboardListeners());

            // A copied post link opens ZoomActivity over MainActivity, and back returns to the
            // main screen.
            var screen = Run("clip https://www.instagram.com/p/PHOTO1/");

            Assert.Contains("== ZoomActivity", screen);
            Assert.Contains("PhotoView #image_view [40x30 photo1.jpg]", screen);
            Assert.Contains("== MainActivity", Run("back"));
        }

        /// <summary>
        /// One case has text before a valid link and the other is a post the site does not have.
        /// Neither opens anything or crashes.
        /// </summary>
        [Theory]
        [InlineData("not a link https://www.instagram.com/p/PHOTO1/")]
        [InlineData("https://www.instagram.com/p/MISSING1/")]
        public void CopiedTextThatIsNoPostOpensNothing(string text)
        {
            Installed();
            Run("launch");

            var screen = Run("clip " + text);

            Assert.Contains("== MainActivity", screen);
            Assert.Single(Device.Activities);
            Assert.DoesNotContain("CRASH", screen);
        }

        /// <summary>
        /// Boot starts the service below API 29. The notification channel exists only from API 26
        /// up, so API 25 gets the service without a channel and API 29 gets neither.
        /// </summary>
        [Theory]
        [InlineData(28, true)]
        [InlineData(25, false)]
        [InlineData(29, false)]
        public void BootStartsTheWatcherBelowApi29WithAChannelFromApi26(int sdk, bool channel)
        {
            Installed();
            Device.SdkInt = sdk;

            var screen = Run("boot");

            Assert.Contains("(home screen: no activity of the app)", screen);
            Assert.Equal(sdk < 29, Device.Services.ContainsKey(typeof(ZoomForegroundService)));
            Assert.Equal(sdk < 29, screen.Contains("notification 32832 [ic_notification] channel ZoomFI"));
            Assert.Equal(channel, Device.Channels.TryGetValue(NotificationHelper.PrimaryChannel, out var created) && created.Importance == Android.App.NotificationImportance.Low && !created.ShowBadge);
        }

        [Fact]
        public void SwitchingTheAppOffInSettingsStopsTheWatcherAndOnStartsItAgain()
        {
            Installed();
            Run("launch", "tap toolbar", "menu nav_settings");

            // Switching the app off asks for confirmation. After the positive button the
            // notification, service and handler are gone and the pref is false.
            var screen = Run("pref IsAppEnabled", "button positive");

            Assert.DoesNotContain("notification 32832", screen);
            Assert.Empty(Device.Services);
            Assert.Equal(0, ClipboardListeners());
            Assert.False(Prefs.Get("IsAppEnabled", true));
            // With the watcher off, a copied link leaves the settings screen on top.
            Assert.Contains("== SettingsActivity", Run("clip https://www.instagram.com/p/PHOTO1/"));
            // Switching it back on needs no confirmation and adds exactly one handler again.
            Run("pref IsAppEnabled");
            Assert.Equal(1, ClipboardListeners());
        }
    }
}
