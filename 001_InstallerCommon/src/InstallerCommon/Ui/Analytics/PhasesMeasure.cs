/*
 * Times the download, cache and execute phases of one package during a WiX bootstrapper run, then
 * reports them through MSGA4Analytics. Track only subscribes handlers, so it must be called before
 * the bootstrapper raises its detect and apply events; from then on the handlers share the
 * stopwatches, stored times, cancel flags and related-package state. Cache begin and complete
 * events time the download or cache step. Package execute events time the install itself. In
 * Install mode, ExecuteComplete sends install_success, and ApplyComplete sends Installation_status
 * with the installation type, rounded times, result and any error or cancel details.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using Xeam.VisualInstaller;
using Xeam.VisualInstaller.Status;

namespace InstallerCommon.Ui.Analytics
{
    public class PhasesMeasure
    {
        /// <summary>
        /// Supplies the bootstrapper events, InstallationMode, the final status result and the
        /// logger.
        /// </summary>
        private readonly MainWindowViewModel mainVm;
        /// <summary>
        /// Compared with PayloadId when caching begins and with PackageId in the other handlers.
        /// </summary>
        private readonly string packageId;
        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Created once; the cache stopwatches use Restart, which zeroes them, while the execute
        /// stopwatches use Start, which resumes without resetting, so repeated runs add together.
        /// </summary>
        private Stopwatch msiDownloadAcquireStopWatch;
        private Stopwatch msiCacheAcquireStopWatch;
        private Stopwatch packagesExecuteStopWatch;
        private Stopwatch msiExecuteStopWatch;

        /// <summary>
        /// Set by any related-package detection, whatever its operation; together with
        /// relatedOperation it decides installation_type.
        /// </summary>
        private bool hasOlderVersion;

        // Get information whether the installer detected a semiSilentPackage with an older or newer version.
        private RelatedOperation relatedOperation;

        // Measure performance
        private double msiDownloadedTime;

        /// <summary>
        /// Times are in seconds and are stored only when a phase completes successfully; otherwise
        /// they keep 0 and are reported as "~ 0 second(s)".
        /// </summary>
        private double msiCachedTime;
        private double msiExecutedTime;

        /// <summary>
        /// Set when any package, not only packageId, completes with Result.Cancel; read only when
        /// the final result is Failure.
        /// </summary>
        private bool isDownloadCanceled;
        private bool isApplyCanceled;

        /// <summary>
        /// Reads mainVm.MainWindow.Dispatcher at once, so MainWindow must already be set.
        /// </summary>
        public PhasesMeasure(MainWindowViewModel mainVm, string packageId)
        {
            this.mainVm = mainVm;
            this.dispatcher = mainVm.MainWindow.Dispatcher;
            this.packageId = packageId;
            msiDownloadAcquireStopWatch = new Stopwatch();
            msiCacheAcquireStopWatch = new Stopwatch();
            packagesExecuteStopWatch = new Stopwatch();
            msiExecuteStopWatch = new Stopwatch();
        }

        /// <summary>
        /// Calling Track more than once subscribes every handler again, which would send each event
        /// more than once.
        /// </summary>
        public void Track()
        {
            // Detection event returns whether the setup currently installed detected a semiSilentPackage with an older or newer version.
            mainVm.Bootstrapper.DetectRelatedMsiPackage += Bootstrapper_DetectRelatedMsiPackage;

            // Install mode: 
            // 1. Track MSI Downloaded (CacheAcquireComplete)
            mainVm.Bootstrapper.CacheAcquireBegin += Bootstrapper_CacheAcquireBegin;
            // A single completion handler serves both cache stopwatches; which one is running
            // decides what the time counts as.
            mainVm.Bootstrapper.CachePackageComplete += Bootstrapper_CachePackageComplete;

            // 3. Track MSI Executed
            mainVm.Bootstrapper.ExecuteBegin += Bootstrapper_ExecuteBegin;
            mainVm.Bootstrapper.ExecuteComplete += Bootstrapper_ExecuteComplete;
            mainVm.Bootstrapper.ExecutePackageBegin += Bootstrapper_ExecutePackageBegin;
            mainVm.Bootstrapper.ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;

            // Apply Complete - finished
            mainVm.Bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
        }

        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Example: with no related package the type stays "new"; a detected MajorUpgrade gives
            // "major_upgrade"; any other related operation keeps "new" even though hasOlderVersion
            // is true.
            if (mainVm.InstallationMode == InstallationMode.Install)
            {
                string installationType = "new";

                if (hasOlderVersion)
                {
                    if (relatedOperation == RelatedOperation.MinorUpdate)
                    {
                        installationType = "minor_update";
                    }
                    else if (relatedOperation == RelatedOperation.MajorUpgrade)
                    {
                        installationType = "major_upgrade";
                    }
                }

                // Rounds halves away from zero, so 12.5 seconds becomes 13 and is sent as "~ 13
                // second(s)".
                var time_MSI_Downloaded = (int)Math.Round(msiDownloadedTime, MidpointRounding.AwayFromZero);
                var time_MSI_Cached = (int)Math.Round(msiCachedTime, MidpointRounding.AwayFromZero);
                var time_MSI_Executed = (int)Math.Round(msiExecutedTime, MidpointRounding.AwayFromZero);

                var parameters = new Dictionary<Enum, object>
                {
                    { EventParameters.installation_type, installationType },
                    { EventParameters.time_MSI_Downloaded_sec, $"~ {time_MSI_Downloaded} second(s)" },
                    { EventParameters.time_MSI_Cached_sec, $"~ {time_MSI_Cached} second(s)" },
                    { EventParameters.time_MSI_Executed_sec, $"~ {time_MSI_Executed} second(s)" },
                    { EventParameters.status, mainVm.StatusInfo.FinalResult.Result.ToString()}
                };

                // error_code is added for both failure kinds, but cancel_screen only for Failure,
                // and a download cancel takes precedence over an install cancel.
                if (mainVm.StatusInfo.FinalResult.Result == InstallationResult.Failure ||
                    mainVm.StatusInfo.FinalResult.Result == InstallationResult.CommonFailure)
                {
                    parameters.Add(EventParameters.error_code, mainVm.StatusInfo.FinalResult.ErrorCode);
                }

                if (mainVm.StatusInfo.FinalResult.Result == InstallationResult.Failure)
                {
                    if (isDownloadCanceled)
                    {
                        parameters.Add(EventParameters.cancel_screen, "MSI_download");
                    }
                    else if (isApplyCanceled)
                    {
                        parameters.Add(EventParameters.cancel_screen, "MSI_install");
                    }
                }

                MSGA4Analytics.TrackEvent(SystemEvents.Installation_status, parameters);
            }
        }

        private void Bootstrapper_DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            // When several related packages are detected, the last one's operation wins.
            relatedOperation = e.Operation;
            hasOlderVersion = true;
        }

        private void Bootstrapper_CacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            if (e.PayloadId == this.packageId)
            {
                // A Download operation uses the download stopwatch; any other cache operation uses
                // the cache stopwatch.
                if (e.Operation == CacheOperation.Download)
                {
                    // Start measuring for MSi downloadAcquireStopWatch
                    this.msiDownloadAcquireStopWatch.Restart();
                }
                else
                {
                    this.msiCacheAcquireStopWatch.Restart();
                }
            }
        }

        private void Bootstrapper_CachePackageComplete(object sender, CachePackageCompleteEventArgs e)
        {
            // Checked before the package ID test, so a cancel on any package counts.
            if (e.Result == Result.Cancel)
            {
                isDownloadCanceled = true;
            }

            if (e.PackageId == this.packageId)
            {
                // The download stopwatch is checked first; if it is running, the cache stopwatch
                // is left untouched. On failure the stopwatch is stopped but the stored time is
                // not changed.
                if (msiDownloadAcquireStopWatch.IsRunning)
                {
                    msiDownloadAcquireStopWatch.Stop();
                    if (IsOperationSuccessful(e.Result) && IsStatusSuccess(e.Status))
                    {
                        var downloadingElapsed = this.msiDownloadAcquireStopWatch.Elapsed;
                        msiDownloadedTime = downloadingElapsed.TotalSeconds;
                        mainVm.Model.Logger.Log(
                            $" ===== Track MSi downloaded: Downloaded for {downloadingElapsed}, " +
                            $"id: {e.PackageId}, result: '{e.Result}', status: '{e.Status}'");
                    }
                }
                else
                {
                    if (msiCacheAcquireStopWatch.IsRunning)
                    {
                        this.msiCacheAcquireStopWatch.Stop();
                        if (IsOperationSuccessful(e.Result) && IsStatusSuccess(e.Status))
                        {
                            var cachingElapsed = this.msiCacheAcquireStopWatch.Elapsed;
                            msiCachedTime = cachingElapsed.TotalSeconds;
                            mainVm.Model.Logger.Log(
                               $" ====== Track MSI cached: CacheAcquireComplete for {cachingElapsed}, id: {e.PackageId}, Result: {e.Result}, Status: {e.Status}");
                        }
                    }
                }
            }
        }

        private void Bootstrapper_ExecuteBegin(object sender, ExecuteBeginEventArgs e)
        {
            if (mainVm.InstallationMode == InstallationMode.Install)
            {
                // Times all packages together; this value is only logged, never sent.
                this.packagesExecuteStopWatch.Start();
            }
        }

        private void Bootstrapper_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            // Packages with ShouldExecute false are skipped, so a skipped package is not timed.
            if (mainVm.InstallationMode == InstallationMode.Install &&
                e.ShouldExecute && e.PackageId == this.packageId)
            {
                this.msiExecuteStopWatch.Start();
            }
        }

        private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            if (e.Result == Result.Cancel)
            {
                isApplyCanceled = true;
            }

            if (mainVm.InstallationMode == InstallationMode.Install &&
                e.PackageId == this.packageId)
            {
                // Success here depends only on Result, not on Status, unlike the cache handler.
                this.msiExecuteStopWatch.Stop();

                if (IsOperationSuccessful(e.Result))
                {
                    var executingElapsed = this.msiExecuteStopWatch.Elapsed;
                    msiExecutedTime = executingElapsed.TotalSeconds;

                    mainVm.Model.Logger.Log(
                        $" ====== Track MSI executed: ExecutePackageCompleted for {executingElapsed}, id: {e.PackageId}, Result: {e.Result}, Status: {e.Status}, Update: {relatedOperation}.");
                }
            }
        }

        private void Bootstrapper_ExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            if (mainVm.InstallationMode == InstallationMode.Install)
            {
                packagesExecuteStopWatch.Stop();
                // Only a zero status sends install_success, which happens before ApplyComplete
                // sends Installation_status.
                if (IsStatusSuccess(e.Status))
                {
                    var packagesElapsed = this.packagesExecuteStopWatch.Elapsed;
                    MSGA4Analytics.TrackEvent(SystemEvents.install_success);

                    mainVm.Model.Logger.Log(
                        $" ====== Track Packages Executed: ExecuteCompleted for {packagesElapsed}, Status: {e.Status}, Update: {relatedOperation}.");
                }
            }
        }

        /// <summary>
        /// None, Ok, Yes, Continue and Download count as success; any other value, such as Cancel,
        /// counts as failure.
        /// </summary>
        private bool IsOperationSuccessful(Result result)
        {
            if (result == Result.None || result == Result.Ok
                                      || result == Result.Yes || result == Result.Continue
                                      || result == Result.Download)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only zero counts as success; any non-zero status is failure.
        /// </summary>
        private bool IsStatusSuccess(int status)
        {
            if (status == 0)
            {
                return true;
            }

            return false;
        }
    }
}
