/*
 * Drives PhasesMeasure through the Burn callbacks and checks the analytics events it produces. No
 * request is ever made; the events are read directly from MSGA4Analytics's private static
 * pendingEvents queue through reflection. Each test gets a fresh view model in Install mode,
 * clears the shared queue and attaches a new PhasesMeasure. It then calls the
 * IBootstrapperApplication methods in the order Burn would, setting the final result before
 * OnApplyComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using InstallerCommon.Ui.Analytics;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Quarefen.GA4Analytics;
using Xeam.VisualInstaller;
using Xeam.VisualInstaller.Status;
using Xeam.VisualInstaller.Utilities;
using Xunit;

namespace QuareFen.Tests
{
    public class InstallerCommonTests
    {
        private const string PackageId = "QuareFenMsi";
        private const int Cancel = (int)Result.Cancel;
        /// <summary>
        /// The queue is static and outlives each test instance, hence the Clear in the constructor.
        /// If the field is renamed, GetField returns null and every test fails while being
        /// constructed.
        /// </summary>
        private readonly Queue<PendingEvent> pendingEvents = (Queue<PendingEvent>)typeof(MSGA4Analytics).GetField("pendingEvents", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private readonly MainWindowViewModel mainVm = new MainWindowViewModel { InstallationMode = InstallationMode.Install };
        private readonly IBootstrapperApplication burn;

        public InstallerCommonTests()
        {
            // Init needs WPF, so nothing is sent and every event stays queued.
            pendingEvents.Clear();
            new PhasesMeasure(mainVm, PackageId).Track();
            // Calling through the interface is how the tests reach the handlers PhasesMeasure
            // attached to this bootstrapper.
            burn = mainVm.Bootstrapper;
        }

        private Dictionary<Enum, object> InstallationStatus()
        {
            // Single() also checks that exactly one Installation_status event was queued.
            return pendingEvents.Single(e => e.Name.Equals(SystemEvents.Installation_status)).Parameters;
        }

        private void Apply(InstallationResult result)
        {
            mainVm.StatusInfo.FinalResult.Result = result;
            // 1603 is the Windows Installer fatal-error code. OnApplyComplete triggers the summary
            // event, so FinalResult has to be set before it.
            mainVm.StatusInfo.FinalResult.ErrorCode = 1603;
            burn.OnApplyComplete(0, ApplyRestart.None);
        }

        [Fact]
        public void PhasesMeasureReportsThePackagesTimesWithTheFinalResult()
        {
            // Timeline: about 1.6 s pass between the MSI's download start and its completion, and
            // this is reported as 2 seconds. The other package completing at 0.6 s does not end
            // that timing. Extraction and execution take about 0.6 s each and are reported as 1,
            // so the values are whole seconds rounded upward.
            burn.OnCacheAcquireBegin(PackageId, PackageId, CacheOperation.Download, "QuareFen.msi");
            burn.OnCacheAcquireBegin("Other", "Other", CacheOperation.Copy, "other.exe");
            Thread.Sleep(600);
            burn.OnCachePackageComplete("Other", 0, (int)Result.None);
            Thread.Sleep(1000);
            burn.OnCachePackageComplete(PackageId, 0, (int)Result.Download);
            burn.OnCacheAcquireBegin(PackageId, PackageId, CacheOperation.Extract, "QuareFen.msi");
            Thread.Sleep(600);
            burn.OnCachePackageComplete(PackageId, 0, (int)Result.Ok);
            burn.OnExecuteBegin(1);
            burn.OnExecutePackageBegin(PackageId, true);
            Thread.Sleep(600);
            burn.OnExecutePackageComplete(PackageId, 0, ApplyRestart.None, (int)Result.None);
            burn.OnExecuteComplete(0);
            Apply(InstallationResult.Success);

            // Success queues install_success ahead of Installation_status, and the status event
            // carries exactly these five entries.
            Assert.Equal(new Enum[] { SystemEvents.install_success, SystemEvents.Installation_status }, pendingEvents.Select(e => e.Name));
            Assert.Equal(new Dictionary<Enum, object>
            {
                { EventParameters.installation_type, "new" },
                { EventParameters.time_MSI_Downloaded_sec, "~ 2 second(s)" },
                { EventParameters.time_MSI_Cached_sec, "~ 1 second(s)" },
                { EventParameters.time_MSI_Executed_sec, "~ 1 second(s)" },
                { EventParameters.status, "Success" },
            }, InstallationStatus());
        }

        [Theory]
        [InlineData(null, "new")]
        [InlineData(RelatedOperation.MinorUpdate, "minor_update")]
        [InlineData(RelatedOperation.MajorUpgrade, "major_upgrade")]
        [InlineData(RelatedOperation.Downgrade, "new")]
        public void InstallationTypeFollowsTheRelatedPackage(RelatedOperation? operation, string installationType)
        {
            // A downgrade counts as a new installation, the same as when no related package is
            // reported.
            if (operation.HasValue)
            {
                burn.OnDetectRelatedMsiPackage(PackageId, "{product}", true, 0, operation.Value);
            }

            Apply(InstallationResult.Success);

            Assert.Equal(installationType, InstallationStatus()[EventParameters.installation_type]);
        }

        /// <summary>
        /// A canceled download names MSI_download even when apply was also canceled. A canceled
        /// apply alone names MSI_install, and no cancel gives no cancel_screen key. CommonFailure
        /// carries the error code but never a cancel screen.
        /// </summary>
        [Theory]
        [InlineData(InstallationResult.Failure, true, true, "MSI_download")]
        [InlineData(InstallationResult.Failure, false, true, "MSI_install")]
        [InlineData(InstallationResult.Failure, false, false, null)]
        [InlineData(InstallationResult.CommonFailure, true, true, null)]
        public void FailuresCarryTheErrorCodeAndFailureTheCancelScreen(InstallationResult result, bool downloadCanceled, bool applyCanceled, string cancelScreen)
        {
            // Cancels on any package count.
            burn.OnCachePackageComplete("Other", 0, downloadCanceled ? Cancel : (int)Result.None);
            burn.OnExecutePackageComplete("Other", 0, ApplyRestart.None, applyCanceled ? Cancel : (int)Result.None);

            Apply(result);

            var parameters = InstallationStatus();
            Assert.Equal(1603, parameters[EventParameters.error_code]);
            Assert.Equal(cancelScreen, parameters.TryGetValue(EventParameters.cancel_screen, out var screen) ? screen : null);
        }

        [Fact]
        public void SuccessCarriesNeitherErrorCodeNorCancelScreen()
        {
            // Even after a canceled download, a success reports only the five base entries, with
            // no error_code or cancel_screen.
            burn.OnCachePackageComplete(PackageId, 0, Cancel);
            Apply(InstallationResult.Success);

            Assert.Equal(5, InstallationStatus().Count);
        }

        /// <summary>
        /// The download is recorded only with status 0 and a result of None, Yes, Continue or
        /// Download. Error and Retry are not recorded, and neither is Ok with a nonzero status.
        /// </summary>
        [Theory]
        [InlineData(Result.None, 0, true)]
        [InlineData(Result.Yes, 0, true)]
        [InlineData(Result.Continue, 0, true)]
        [InlineData(Result.Download, 0, true)]
        [InlineData(Result.Error, 0, false)]
        [InlineData(Result.Retry, 0, false)]
        [InlineData(Result.Ok, unchecked((int)0x80070643), false)]
        public void OnlySuccessfulResultsWithStatusZeroRecordTheDownload(Result result, int status, bool recorded)
        {
            // The stub Logger writes to the console, which is the only sign of recording. Stdout
            // is restored in finally so that later tests write to the real console again.
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                burn.OnCacheAcquireBegin(PackageId, PackageId, CacheOperation.Download, "QuareFen.msi");
                burn.OnCachePackageComplete(PackageId, status, (int)result);
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Equal(recorded, console.ToString().Contains("Track MSi downloaded"));
        }

        [Theory]
        [InlineData(InstallationMode.Uninstall)]
        [InlineData(InstallationMode.Repair)]
        public void NothingIsReportedOutsideInstallMode(InstallationMode mode)
        {
            // Uninstall and repair queue nothing at all, not even Installation_status.
            mainVm.InstallationMode = mode;
            burn.OnExecuteBegin(1);
            burn.OnExecuteComplete(0);
            Apply(InstallationResult.Success);

            Assert.Empty(pendingEvents);
        }

        [Fact]
        public void EventsTrackedBeforeInitAreQueued()
        {
            var parameters = new Dictionary<Enum, object> { { EventParameters.status, "started" } };

            // Before Init, TrackEvent queues the very dictionary it was given rather than a copy,
            // which Assert.Same checks. A call without parameters still queues an event.
            MSGA4Analytics.TrackEvent(SystemEvents.installer_started, parameters);
            MSGA4Analytics.TrackEvent(SystemEvents.install_success);

            Assert.Equal(new Enum[] { SystemEvents.installer_started, SystemEvents.install_success }, pendingEvents.Select(e => e.Name));
            Assert.Same(parameters, pendingEvents.Peek().Parameters);
        }

        [Fact]
        public void RequestsCarryTheAbTestGroupAsTheAbGroupUserProperty()
        {
            var ga4Params = new GA4Params { Referrer = "web", ClientId = "client", AbTestGroup = "B", GA4Config = new GA4Config() };
            // Init takes the GA4 parameters, then stops at WPF's SystemParameters, which Mono lacks.
            Assert.ThrowsAny<Exception>(() => MSGA4Analytics.Init(ga4Params, "app", new Logger(), "1.0"));

            // CreateRequest is private, so it is invoked by reflection with null parameters. It is
            // expected to use the group that Init stored before it threw, and ToPayload nests it
            // as {"ab_group": {"value": "B"}}.
            var request = (EventRequest)typeof(MSGA4Analytics).GetMethod("CreateRequest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { SystemEvents.install_success, null });
            var abGroup = (Dictionary<string, object>)((Dictionary<string, object>)request.ToPayload()["user_properties"])["ab_group"];
            Assert.Equal("B", abGroup["value"]);
        }
    }
}
