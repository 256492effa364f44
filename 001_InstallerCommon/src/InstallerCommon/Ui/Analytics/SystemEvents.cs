namespace InstallerCommon.Ui.Analytics
{
    /// <summary>
    /// Event names for MSGA4Analytics.TrackEvent. PhasesMeasure sends install_success without
    /// parameters.
    /// </summary>
    public enum SystemEvents
    {
        install_success,
        installer_started,
        Installation_status
    }
}
