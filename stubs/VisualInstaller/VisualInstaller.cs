// Stand-in for the product's WPF setup UI (Xeam.VisualInstaller), a host program that is not
// rebuilt here: only the members InstallerCommon calls. Its Bootstrapper is a real WiX
// BootstrapperApplication, which a caller drives through IBootstrapperApplication as Burn would.
using System;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xeam.VisualInstaller.Status;
using Xeam.VisualInstaller.Utilities;

namespace Xeam.VisualInstaller
{
    public enum InstallationMode
    {
        Install,
        Uninstall,
        Repair
    }

    public class MainWindowViewModel
    {
        public MainWindow MainWindow { get; } = new MainWindow();

        public SetupBootstrapperApplication Bootstrapper { get; } = new SetupBootstrapperApplication();

        public InstallationMode InstallationMode { get; set; }

        public StatusInfo StatusInfo { get; } = new StatusInfo();

        public Model Model { get; } = new Model();
    }

    public class MainWindow
    {
        public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
    }

    public class Model
    {
        public Logger Logger { get; } = new Logger();
    }

    public class SetupBootstrapperApplication : BootstrapperApplication
    {
        protected override void Run()
        {
        }
    }
}

namespace Xeam.VisualInstaller.Status
{
    public enum InstallationResult
    {
        Success,
        Failure,
        CommonFailure
    }

    public class StatusInfo
    {
        public FinalResult FinalResult { get; } = new FinalResult();
    }

    public class FinalResult
    {
        public InstallationResult Result { get; set; }

        public int ErrorCode { get; set; }
    }
}

namespace Xeam.VisualInstaller.Utilities
{
    public enum LogType
    {
        Info,
        Error
    }

    /// <summary>
    /// Writes each line to the console.
    /// </summary>
    public class Logger
    {
        public void Log(string text, LogType type = LogType.Info)
        {
            Console.WriteLine($"[{type}] {text}");
        }
    }
}
