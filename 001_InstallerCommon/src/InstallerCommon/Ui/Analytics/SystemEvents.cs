namespace InstallerCommon.Ui.Analytics
{
    /// <summary>
    /// Event names for MSGA4Analytics.TrackEvent. In the shown code, install_success is sent
    /// without parameters.
    /// </summary>
    public enum SystemEvents
    {
        install_success,
        installer_started,
        Installation_status
    }
}
