/*
 * This is the entry point: it either runs a smoke pass or starts the UI, first asking Windows to
 * relaunch the program elevated. When SLIVA_AUTOSMOKE is exactly "1", it calls one method of each
 * service once and exits without showing a window. Otherwise, a non-admin process without
 * --no-elevate starts a new copy through the "runas" verb and exits. If that relaunch throws, it
 * falls through to RunApplication unelevated.
 */
using Optimizer.Forms;
using Optimizer.Services;
using Optimizer.Utils;
using System.Diagnostics;
using System.Security.Principal;

namespace Optimizer;

static partial class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (Environment.GetEnvironmentVariable("SLIVA_AUTOSMOKE") == "1")
        {
            new AppCatalogService().LoadDefault();
            new RegistryService().IsKeyExists(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var hw = HardwareMonitor.Instance;
            hw.GetCpuUsagePercent(); hw.GetRamUsagePercent(); hw.GetDriveInfo();
            new WindowsFeaturesService().List();
            new TelemetryService().GetPrivacyStates();
            new BackupService().List();
            new HistoryService().GetAll();
            hw.GetOSVersion();
            _ = new OllamaService().IsRunning();
            return;
        }
        // The relaunch sets no Arguments, so the elevated copy gets neither --no-elevate nor any
        // other argument passed to this one.
        if (!IsAdmin() && !args.Contains("--no-elevate"))
        {
            try
            {
                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exe))
                {
                    var info = new ProcessStartInfo(exe)
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    Process.Start(info);
                    // This instance ends here, and the elevated copy is the one that shows the UI.
                    return;
                }
            }
            catch
            {
                // Se o usuario cancelar o UAC, continua sem elevacao.
            }
        }

        RunApplication();
    }

    /// <summary>
    /// Any exception while reading the current identity counts as not admin, which makes Main try
    /// to elevate.
    /// </summary>
    private static bool IsAdmin()
    {
        try
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
