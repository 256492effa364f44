// The library's example. It does the host's part: the setup UI (stood in by stubs/VisualInstaller)
// creates PhasesMeasure, and Burn's events are played through the BA's IBootstrapperApplication.
using System;
using System.Threading;
using InstallerCommon.Ui.Analytics;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xeam.VisualInstaller;
using Xeam.VisualInstaller.Status;

internal static class Program
{
    private const string PackageId = "QuareFenMsi";
    private const string OtherPackageId = "VCRedist";

    private static void Main()
    {
        var mainVm = new MainWindowViewModel { InstallationMode = InstallationMode.Install };
        // mainVm.Bootstrapper is created once with its view model, so the burn object below is the
        // same instance PhasesMeasure received, and tracking starts before the first event is
        // played.
        new PhasesMeasure(mainVm, PackageId).Track();
        IBootstrapperApplication burn = mainVm.Bootstrapper;

        burn.OnDetectRelatedMsiPackage(PackageId, "{6F0D3B6E-1B2C-4C55-9A43-2A54A6C1D8A1}", true, 0x0001000000000000, RelatedOperation.MajorUpgrade);

        // The package is downloaded while another package is cached: the other one changes no time.
        burn.OnCacheAcquireBegin(PackageId, PackageId, CacheOperation.Download, "QuareFen.msi");
        burn.OnCacheAcquireBegin(OtherPackageId, OtherPackageId, CacheOperation.Copy, "vc_redist.exe");
        // The sleeps make the phases take measurable time: PackageId's download spans about 1.5 s
        // plus 1 s, or 2.5 s in all.
        Thread.Sleep(1500);
        burn.OnCachePackageComplete(OtherPackageId, 0, (int)Result.None);
        Thread.Sleep(1000);
        burn.OnCachePackageComplete(PackageId, 0, (int)Result.None);

        // The same package is acquired a second time, now as a copy, lasting about 500 ms.
        burn.OnCacheAcquireBegin(PackageId, PackageId, CacheOperation.Copy, "QuareFen.msi");
        Thread.Sleep(500);
        burn.OnCachePackageComplete(PackageId, 0, (int)Result.None);

        // The 2 matches the two packages executed below.
        burn.OnExecuteBegin(2);
        burn.OnExecutePackageBegin(PackageId, true);
        Thread.Sleep(1000);
        burn.OnExecutePackageComplete(PackageId, 0, ApplyRestart.None, (int)Result.None);
        burn.OnExecutePackageBegin(OtherPackageId, true);
        // VCRedist begins and completes with no pause, so it adds almost no time.
        burn.OnExecutePackageComplete(OtherPackageId, 0, ApplyRestart.None, (int)Result.None);
        burn.OnExecuteComplete(0);

        // The final result is set before OnApplyComplete, so it is already in place when the apply
        // completion is handled.
        mainVm.StatusInfo.FinalResult.Result = InstallationResult.Success;
        burn.OnApplyComplete(0, ApplyRestart.None);

        Console.WriteLine("install_success and Installation_status are queued: MSGA4Analytics.Init, which sends them, needs WPF and runs only on Windows.");
    }
}
