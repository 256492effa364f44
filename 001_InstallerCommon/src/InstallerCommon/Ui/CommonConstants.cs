/*
 * Platform names x86 and x64, mapped to bit-width text by MSGA4Analytics.
 */
namespace InstallerCommon.Ui
{
    public static class CommonConstants
    {
        public const string X86Platform = "x86";
        public const string X64Platform = "x64";
    }
}
