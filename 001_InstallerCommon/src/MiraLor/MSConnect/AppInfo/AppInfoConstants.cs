/*
 * Reverse-domain application identifiers for the web client and for the desktop and universal
 * Windows builds of each product, including one-off variants.
 */
namespace MiraLor.MSConnect.AppInfo
{
    public static class AppInfoConstants
    {
        public const string WEB_ID = "com.quarefen.web";
        public const string WpfSynchronizer_APP_ID = "com.quarefen.windows.mobidrive";
        public const string UwpSynchronizer_APP_ID = "com.quarefen.windows.mobidrive.universal";
        public const string WpfOfficeSuite_APP_ID = "com.quarefen.windows";
        public const string UwpOfficeSuite_APP_ID = "com.quarefen.windows.universal";
        /// <summary>
        /// Each one-off ID extends its universal ID with a suffix, so a prefix match on the
        /// universal ID also matches the one-off ID; exact comparison tells them apart.
        /// </summary>
        public const string UwpOfficeSuiteOneOff_APP_ID = "com.quarefen.windows.universal.oneoff2023";
        public const string WpfPdfExtra_APP_ID = "com.quarefen.windows.pdfextra";
        public const string UwpPdfExtra_APP_ID = "com.quarefen.windows.pdfextra.universal";
        public const string UwpPdfExtraOneOff_APP_ID = "com.quarefen.windows.pdfextra.universal.oneoff2023";
    }
}
