/*
 * Contract for looking up a localized string by its resource key.
 */
namespace InstallerCommon.Ui.Localization
{
    public interface ILocalizationReader
    {
        string Localize(string resourceKey);
    }
}
