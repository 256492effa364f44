/*
 * Parameter keys that PhasesMeasure attaches to the Installation_status analytics event.
 */
namespace InstallerCommon.Ui.Analytics
{
    public enum EventParameters
    {
        installation_type,
        time_MSI_Downloaded_sec,
        time_MSI_Cached_sec,
        time_MSI_Executed_sec,
        status,
        error_code,
        cancel_screen
    }
}
