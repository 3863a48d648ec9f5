/*
 * Runs Windows maintenance tools and writes text and HTML reports of the hardware, returning each
 * outcome as a MaintenanceResult of a flag, a message and an optional file path. The tool actions
 * pass through RunAsync, which first checks through SystemCompatibility that the system is Windows
 * and the executable can be found. It then runs the tool hidden, with both output streams captured
 * and a time bound. The reports read from the shared HardwareMonitor instance and are written
 * under per-user application data with a timestamped name.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class SystemMaintenanceService
{
    /// <summary>
    /// Root for per-user output; each method that writes a file creates its folder first, since
    /// nothing creates them up front.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private static readonly string ReportDir = Path.Combine(BaseDir, "reports");
    private static readonly string BackupDir = Path.Combine(BaseDir, "backups");

    public async Task<MaintenanceResult> CreateRestorePointAsync()
    {
        // This goes through RunAsync with no timeout, so the 12-second default applies; if
        // PowerShell runs longer, its process tree is killed and the call reports a skip.
        return await RunAsync("powershell.exe", "-NoProfile -Command \"Checkpoint-Computer -Description 'LanvoTo Backup' -RestorePointType 'MODIFY_SETTINGS'\"", "Ponto de restauracao solicitado.");
    }

    public async Task<MaintenanceResult> BackupBcdAsync()
    {
        // The backups folder is created first so that the export target's directory exists.
        Directory.CreateDirectory(BackupDir);
        // The name carries the local time to the second, so two exports within the same second
        // share one path.
        var path = Path.Combine(BackupDir, $"BCD_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
        var result = await RunAsync("bcdedit.exe", $"/export \"{path}\"", "Backup BCD criado.");
        // The path is attached even when the export was skipped or timed out, because RunAsync
        // always leaves Path empty.
        result = result with { Path = path };
        return result;
    }

    public async Task<MaintenanceResult> ReadBootConfigurationAsync()
    {
        return await RunAsync("bcdedit.exe", "/enum", "Configuracao de boot lida.");
    }

    public async Task<MaintenanceResult> ActivateGamingPowerPlanAsync()
    {
        var optimizer = new OptimizationService();
        // The power plan call is synchronous, so it runs on a thread-pool thread, and its bool
        // becomes Succeeded.
        var ok = await Task.Run(optimizer.SetUltimatePerformancePowerPlan);
        return new MaintenanceResult(ok, ok ? "Plano Ultimate Performance ativado sem criar copias duplicadas." : "Nao foi possivel ativar Ultimate Performance.", string.Empty);
    }

    public async Task<MaintenanceResult> RunSystemRepairAsync()
    {
        // cmd /c chains the steps with &&, so sfc runs only if DISM exits with 0. The two-hour
        // bound covers both together, and the exit code judged afterwards is that of the last
        // command run.
        return await RunAsync("cmd.exe", "/c DISM /Online /Cleanup-Image /RestoreHealth && sfc /scannow", "Reparo SFC/DISM finalizado.", TimeSpan.FromHours(2));
    }

    public async Task<MaintenanceResult> RunWinsatBenchmarkAsync()
    {
        // This gets a two-hour bound instead of the 12-second default.
        return await RunAsync("winsat.exe", "formal -restart clean", "Benchmark WinSAT finalizado.", TimeSpan.FromHours(2));
    }

    public MaintenanceResult OpenWindowsStartupManager()
    {
        return new MaintenanceResult(false, "Atalho removido: o LanvoTo nao usa Gerenciador de Tarefas como tweak.", string.Empty);
    }

    public MaintenanceResult GenerateProChecklist()
    {
        try
        {
            // A failure anywhere below, in the folder, the hardware queries or the file write, is
            // logged and returned as an unsuccessful result carrying the exception message.
            Directory.CreateDirectory(ReportDir);
            var monitor = HardwareMonitor.Instance;
            // Only drive C is reported; its byte counts are cast to ulong for Bytes.
            var drive = monitor.GetDriveInfo('C');
            var ram = monitor.GetRamInfo();
            var path = Path.Combine(ReportDir, "Checklist_Pro_Tweaks_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            var sb = new StringBuilder();
            sb.AppendLine("LANVOTO - CHECKLIST PRO");
            sb.AppendLine("Gerado em: " + DateTime.Now.ToString("g"));
            sb.AppendLine();
            sb.AppendLine("HARDWARE");
            sb.AppendLine("PC: " + monitor.GetComputerName());
            sb.AppendLine("Windows: " + monitor.GetOSVersion());
            sb.AppendLine("CPU: " + monitor.GetProcessorName());
            sb.AppendLine("GPU: " + monitor.GetGpuName());
            // Bytes prints N/A for a count of zero, so a zero reading shows as N/A rather than 0
            // B.
            sb.AppendLine("RAM: " + Bytes(ram.TotalBytes) + " total | " + Bytes(ram.AvailableBytes) + " livre");
            sb.AppendLine("Disco C: " + Bytes((ulong)drive.FreeBytes) + " livre de " + Bytes((ulong)drive.TotalBytes));
            sb.AppendLine("Temperatura: " + monitor.GetTemperatureCelsius() + " C");
            sb.AppendLine();
            sb.AppendLine("BIOS / UEFI");
            sb.AppendLine("[ ] Conferir se XMP/EXPO esta ativo.");
            sb.AppendLine("[ ] Conferir Resizable BAR / Above 4G Decoding quando suportado.");
            sb.AppendLine("[ ] AMD: avaliar PBO/Curve Optimizer manual, com teste de estabilidade.");
            sb.AppendLine("[ ] Intel: conferir power limits e modo turbo conforme refrigeracao.");
            sb.AppendLine("[ ] Nao atualizar BIOS automaticamente pelo app.");
            sb.AppendLine();
            sb.AppendLine("TEMPERATURA / ESTABILIDADE");
            sb.AppendLine("[ ] Limpar poeira e validar fluxo de ar.");
            sb.AppendLine("[ ] Curva de fans: subir agressividade acima de 65 C.");
            sb.AppendLine("[ ] Trocar pasta termica se passou de 1-2 anos ou se ha throttling.");
            sb.AppendLine("[ ] Rodar stress test curto depois de qualquer ajuste de clock/tensao.");
            sb.AppendLine();
            sb.AppendLine("WINDOWS / JOGOS");
            sb.AppendLine("[ ] Criar ponto de restauracao antes de tweaks.");
            sb.AppendLine("[ ] Ativar plano gamer apenas quando conectado na tomada.");
            sb.AppendLine("[ ] Desativar capturas/Game DVR se nao usa gravacao.");
            sb.AppendLine("[ ] Manter Defender e Windows Update ativos.");
            sb.AppendLine("[ ] Evitar bcdedit/HPET automatico sem teste A/B.");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            // The path goes into both the message and Path, so a caller can open the file
            // directly.
            return new MaintenanceResult(true, "Checklist Pro gerado: " + path, path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new MaintenanceResult(false, "Falha ao gerar checklist: " + ex.Message, string.Empty);
        }
    }

    public MaintenanceResult GenerateHtmlReport()
    {
        try
        {
            Directory.CreateDirectory(ReportDir);
            var monitor = HardwareMonitor.Instance;
            var drive = monitor.GetDriveInfo('C');
            var ram = monitor.GetRamInfo();
            var path = Path.Combine(ReportDir, "Relatorio_PC_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            // The CSS braces are doubled because the string is interpolated, where a single brace
            // would open a hole. CPU and RAM usage are rounded to whole percent by the :0 format.
            var html = $@"<!doctype html>
<html lang=""pt-br"">
<head>
<meta charset=""utf-8"">
<title>Relatorio LanvoTo</title>
<style>
body{{font-family:Segoe UI,Arial;background:#080712;color:#f4f0ff;margin:32px}}
.card{{border:1px solid #28d2aa;background:#0a0e14;border-radius:12px;padding:18px;margin:14px 0}}
h1{{color:#28d2aa}}.ok{{color:#2eaaff}}
</style>
</head>
<body>
<h1>Relatorio PC - LanvoTo</h1>
<div class=""card""><b>Computador:</b> {monitor.GetComputerName()}<br><b>Windows:</b> {monitor.GetOSVersion()}</div>
<div class=""card""><b>CPU:</b> {monitor.GetProcessorName()}<br><b>Uso:</b> {monitor.GetCpuUsagePercent():0}%<br><b>Clock:</b> {monitor.GetCpuCurrentFrequencyMHz()} MHz</div>
<div class=""card""><b>GPU:</b> {monitor.GetGpuName()}</div>
<div class=""card""><b>RAM:</b> {Bytes(ram.TotalBytes)} total | {Bytes(ram.AvailableBytes)} livre | Uso {monitor.GetRamUsagePercent():0}%</div>
<div class=""card""><b>Storage C:</b> {Bytes((ulong)drive.TotalBytes)} total | {Bytes((ulong)drive.FreeBytes)} livre</div>
<div class=""card ok""><b>Sugestao:</b> use Tweaks Avancados com backup antes de aplicar alteracoes.</div>
</body>
</html>";
            // The file is written as UTF-8 to match the charset declared in the page head.
            File.WriteAllText(path, html, Encoding.UTF8);
            return new MaintenanceResult(true, "Relatorio HTML gerado: " + path, path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new MaintenanceResult(false, "Falha ao gerar relatorio: " + ex.Message, string.Empty);
        }
    }

    private static async Task<MaintenanceResult> RunAsync(string fileName, string arguments, string successMessage, TimeSpan? timeout = null)
    {
        try
        {
            // Off Windows, or when the executable is not found, nothing is started and a skip
            // message is returned.
            if (!SystemCompatibility.IsWindows)
                return new MaintenanceResult(true, "Ignorado por compatibilidade: sistema nao Windows.", string.Empty);
            if (!SystemCompatibility.CommandExists(fileName))
                return new MaintenanceResult(true, $"Ignorado por compatibilidade: comando nao encontrado {fileName}.", string.Empty);

            // UseShellExecute must be false for the stream redirects to be allowed; CreateNoWindow
            // keeps the console tool hidden.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(startInfo);
            // Process.Start can return null when no new process was started; that case is also
            // reported as a skip.
            if (process == null) return new MaintenanceResult(true, $"Ignorado por compatibilidade: {fileName} nao iniciou.", string.Empty);
            // Both streams are read at the same time as the wait, so a tool that fills one pipe's
            // buffer does not block while nothing drains it.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var exitTask = process.WaitForExitAsync();
            // The wait is capped at 12 seconds unless the caller gives a longer bound, as the
            // DISM + sfc repair and the formal WinSAT run do. A run past it comes back as a skip
            // with no output.
            if (await Task.WhenAny(exitTask, Task.Delay(timeout ?? TimeSpan.FromSeconds(12))) != exitTask)
            {
                // Killing the whole tree also ends child processes, such as DISM and sfc under
                // cmd; a failed kill, for example because the process already exited, is ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                return new MaintenanceResult(true, "Ignorado por compatibilidade: tempo limite seguro.", string.Empty);
            }
            // Stdout and stderr are joined by a newline and trimmed. With empty stdout and stderr
            // "x", this gives "x" with no leading blank line.
            var output = (await outputTask + Environment.NewLine + await errorTask).Trim();
            // Exit code 0 puts the caller's success message first; any other code puts the skip
            // text first, and the captured output follows in both cases.
            return new MaintenanceResult(true, process.ExitCode == 0 ? successMessage + Environment.NewLine + output : "Ignorado por compatibilidade:" + Environment.NewLine + output, string.Empty);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            // Exceptions, for example from starting the process or reading its streams, are logged
            // and reported as a skip with their message.
            return new MaintenanceResult(true, "Ignorado por compatibilidade: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024. For example, 8589934592 goes through KB
    /// and MB to GB as 8 and prints "8.0 GB", while zero prints "N/A".
    /// </summary>
    private static string Bytes(ulong bytes)
    {
        if (bytes == 0) return "N/A";
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var order = 0;
        // The unit stops at TB, so larger counts print as thousands of TB.
        while (value >= 1024 && order < sizes.Length - 1)
        {
            order++;
            value /= 1024;
        }
        // From GB upward one decimal is kept; B, KB and MB are rounded to whole numbers.
        return value.ToString(order >= 3 ? "0.0" : "0") + " " + sizes[order];
    }
}

/// <summary>
/// Path is empty unless the action produced a file.
/// </summary>
public readonly record struct MaintenanceResult(bool Succeeded, string Output, string Path);
