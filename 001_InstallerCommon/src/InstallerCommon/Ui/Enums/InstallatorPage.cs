/*
 * Identifies the installer's pages, from welcome and options through progress, finish,
 * maintenance, uninstall, error and update prompts; None means no page.
 */
namespace InstallerCommon.Ui.Enums
{
    public enum InstallatorPage
    {
        None,
        InstallWelcomePage,
        InstallationOptionsPage,
        ProgressPage,
        FinishPage,
        MaintenancePage,
        ProcessUninstall,
        Error,
        RunningDocuments,
        SystemValidation,
        NewerVersion,
        Common,
        PdfExtraUpdateRequiredPage,
        UpdateRequiredPage
    }
}
