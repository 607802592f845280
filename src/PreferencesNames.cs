/*
 * Holds string constants named after app settings, one-time tips, a purchase flag and a rate
 * counter. Each value repeats its member name except IsPurchased.
 */
using Plugin.CurrentActivity;
using Drabelix.Xamarin.Common.UI;

namespace com.Drabelix.ZoomFI.App
{
    public class PreferencesNames
    {
        public const string IsAppEnabled = "IsAppEnabled";
        public const string DisclaimerAccepted = "DisclaimerAccepted";
        public const string GrantReadContactsPermission = "GrantReadContactsPermission";
        public const string PurchaseApp = "PurchaseApp";
        /// <summary>
        /// The stored string differs from the member name, so anything keyed by this constant
        /// depends on the string value, not on the name.
        /// </summary>
        public const string IsPurchased = "drabelixip";
        public const string DisplayDarkTheme = "DisplayDarkTheme";
        public const string StartVideoWithSound = "StartVideoWithSound";
        public const string ShowMediaInGallery = "ShowMediaInGallery";
        public const string DontDisplayProfileInfoAgain = "DontDisplayProfileInfoAgain";
        public const string DontDisplayDeprecatedAppWarningAgain = "DontDisplayDeprecatedAppWarningAgain";
        public const string DontDisplayShareToTipAgain = "DontDisplayShareToTipAgain";
        public const string DontDisplayUseExternalMediaPlayerTipAgain = "DontDisplayUseExternalMediaPlayerTipAgain";
        public const string RateUsCounter = "RateUsCounter";
    }
}
