/*
 * Wraps in-app purchase calls for one product id and passes each boolean outcome to a callback on
 * the calling thread. Purchase and consume only map the store result to true or false. Checking
 * first looks for a separately installed license package; only when none passes does it ask the
 * store.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using Drabelix.Xamarin.Common.IAP;
using static Drabelix.Xamarin.Common.IAP.InAppPurchaseManager;

namespace com.Drabelix.ZoomFI.App
{
    class AppUtils
    {
        /// <summary>
        /// Both paths are fixed on first use of the class, from the external storage root;
        /// thumbnails sit in a subfolder of the app folder.
        /// </summary>
        public static string AppDir = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "ZoomFI");
        public static string ThumbnailDir = Path.Combine(AppDir, "Thumbnails");
        public const string IAPProductId = "premium_app_features";

        public const string DeprecatedZoomApp = "com.Drabelix.ZoomFI";
        const string ZoomLicenseApp = "com.Drabelix.ZoomFI.license";

        public static bool IsDeprecatedZoomAppInstalled(Context context) => global::Drabelix.Xamarin.Common.UI.CommonUtils.IsPackageInstalled(context, DeprecatedZoomApp);

        public static void Purchase(Action<bool> callback)
        {
            RunAndInvokeResultOnUIThread(Purchase(), callback);
        }

        public static void ConsumePurchase(Action<bool> callback)
        {
            RunAndInvokeResultOnUIThread(ConsumePurchase(), callback);
        }

        public static void CheckPurchase(Context context, Action<bool> callback)
        {
            // Needs the license package installed and its signing certificates matching this
            // app's; then the callback runs at once on the calling thread, with no store query.
            if (global::Drabelix.Xamarin.Common.UI.CommonUtils.IsPackageInstalled(context, ZoomLicenseApp)
                && context.PackageManager.CheckSignatures(context.PackageName, ZoomLicenseApp) == Android.Content.PM.SignatureResult.Match)
            {
                callback(true);
            }
            else
            {
                RunAndInvokeResultOnUIThread(IsPurchased(), callback);
            }
        }

        /// <summary>
        /// Must be called on a thread with a synchronization context, such as the UI thread, since
        /// the scheduler comes from it. The passed task is already running, so Task.Run only awaits
        /// it, and the continuation hands t.Result to the callback there. If the task faults,
        /// reading t.Result throws inside the continuation.
        /// </summary>
        static void RunAndInvokeResultOnUIThread(Task<bool> task, Action<bool> callback)
        {
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            var ptask = Task.Run<bool>(async () =>
            {
                var result = await task;
                return result;
            }).ContinueWith(t =>
            {
                callback(t.Result);
            }, uiScheduler);
        }

        public static async Task<InAppPurchaseResult> GetInAppPurchaseResult(bool log = true)
        {
            var gateway = InAppPurchaseManager.Instance;
            var result = await gateway.IsPurchasedAsync(IAPProductId, log);
            return result;
        }

        public static async Task<bool> IsPurchased()
        {
            var gateway = InAppPurchaseManager.Instance;
            var state = await gateway.IsPurchasedAsync(IAPProductId, true);

            return state == InAppPurchaseResult.Purchased;
        }

        static async Task<bool> Purchase()
        {
            var gateway = InAppPurchaseManager.Instance;
            var result = await gateway.PurchaseAsync(IAPProductId, true);

            return result == InAppPurchaseResult.Purchased;
        }

        static async Task<bool> ConsumePurchase()
        {
            var gateway = InAppPurchaseManager.Instance;
            var result = await gateway.ConsumeAsync(IAPProductId, true);

            return result == InAppPurchaseResult.ConsumedSuccessfully;
        }
    }
}
