/*
 * Captures machine-load snapshots and turns them into a text scan summary, a before/after
 * comparison or an HTML client report under the user's application-data folder. Each snapshot
 * holds rounded CPU and RAM percentages, free RAM, the process count, the engine score and the
 * heaviest processes. RunScanner saves a snapshot as a JSON baseline, and CreateComparison later
 * diffs a fresh snapshot against it, so the scanner is meant to run before optimizing and the
 * comparison after. RestoreAllAsync resets the tweaks and deletes that baseline. Every public
 * method logs any exception and returns a failed MaintenanceResult with an empty path instead of
 * throwing.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class ClientPerformanceCenterService
{
    /// <summary>
    /// Each method that writes a file first creates the reports folder under this directory, so the
    /// folders need not exist beforehand.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Optimizer");

    private static readonly string ReportDir = Path.Combine(BaseDir, "reports");
    /// <summary>
    /// This single file is the shared state between scanner, comparison and restore: each scan
    /// overwrites it, and RestoreAllAsync deletes it.
    /// </summary>
    private static readonly string BaselineFile = Path.Combine(ReportDir, "last_scan_baseline.json");
    /// <summary>
    /// The same engine instance supplies the score in every snapshot and performs the engine part
    /// of RestoreAllAsync.
    /// </summary>
    private readonly FensavanFpsEngine _engine = new();
    private readonly OptimizationService _optimizer = new();

    public MaintenanceResult RunScanner()
    {
        try
        {
            Directory.CreateDirectory(ReportDir);
            var snapshot = CaptureSnapshot();
            // The snapshot is written before the summary is built, so a successful result always
            // means a baseline exists on disk.
            File.WriteAllText(BaselineFile, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);

            var sb = new StringBuilder();
            sb.AppendLine("Scanner completo salvo como base de comparativo.");
            sb.AppendLine($"CPU: {snapshot.CpuUsagePercent}% | RAM: {snapshot.RamUsagePercent}% | Processos: {snapshot.ProcessCount}");
            sb.AppendLine($"RAM livre: {snapshot.AvailableRamMb} MB | Score: {snapshot.Score}/100");
            sb.AppendLine($"Gargalos detectados: {BuildBottleneckSummary(snapshot)}");
            sb.AppendLine($"Plano recomendado: {BuildRecommendedPlan(snapshot)}");
            sb.AppendLine("Top processos:");
            // TopProcesses arrives sorted by memory and then CPU time and capped at 30; only the
            // first eight are listed here.
            foreach (var process in snapshot.TopProcesses.Take(8))
                sb.AppendLine($"- {process.Name} | {process.MemoryMb} MB | CPU {process.CpuMs} ms");

            return new MaintenanceResult(true, sb.ToString().Trim(), BaselineFile);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new MaintenanceResult(false, "Falha no scanner: " + ex.Message, string.Empty);
        }
    }

    public MaintenanceResult CreateComparison()
    {
        try
        {
            Directory.CreateDirectory(ReportDir);
            var current = CaptureSnapshot();
            ClientSnapshot? baseline = null;

            // A missing file leaves the baseline null, and so does a file whose JSON is the
            // literal null. Malformed JSON throws and ends in the failure result.
            if (File.Exists(BaselineFile))
                baseline = JsonSerializer.Deserialize<ClientSnapshot>(File.ReadAllText(BaselineFile));

            // With no usable baseline, the current snapshot becomes the baseline and no comparison
            // report is written.
            if (baseline is null)
            {
                File.WriteAllText(BaselineFile, JsonSerializer.Serialize(current, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
                return new MaintenanceResult(true, "Nenhuma base anterior existia. Scanner base criado agora; rode o comparativo depois de otimizar.", BaselineFile);
            }

            // The timestamp has one-second resolution, so two comparisons in the same second write
            // to the same file.
            var reportPath = Path.Combine(ReportDir, "Comparativo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            // invert is true where a lower value is better. Processes 180 -> 150 gives a delta of
            // -30, which counts as good and prints "OK: Processos: 180 -> 150 (-30)".
            var report = "LANVOTO - COMPARATIVO ANTES/DEPOIS" + Environment.NewLine +
                         $"Antes: {baseline.CreatedAt:g} | Depois: {current.CreatedAt:g}" + Environment.NewLine +
                         Environment.NewLine +
                         Delta("Processos", baseline.ProcessCount, current.ProcessCount, invert: true) + Environment.NewLine +
                         Delta("RAM livre MB", baseline.AvailableRamMb, current.AvailableRamMb, invert: false) + Environment.NewLine +
                         Delta("Uso RAM %", baseline.RamUsagePercent, current.RamUsagePercent, invert: true) + Environment.NewLine +
                         Delta("Uso CPU %", baseline.CpuUsagePercent, current.CpuUsagePercent, invert: true) + Environment.NewLine +
                         Delta("Score", baseline.Score, current.Score, invert: false) + Environment.NewLine;

            File.WriteAllText(reportPath, report, Encoding.UTF8);
            return new MaintenanceResult(true, report, reportPath);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new MaintenanceResult(false, "Falha no comparativo: " + ex.Message, string.Empty);
        }
    }

    public MaintenanceResult ExportClientReport()
    {
        try
        {
            Directory.CreateDirectory(ReportDir);
            var current = CaptureSnapshot();
            // The file name is stamped to the second, so each export within the same second
            // overwrites the previous one.
            var reportPath = Path.Combine(ReportDir, "Relatorio_Cliente_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            var processRows = string.Join(Environment.NewLine, current.TopProcesses.Take(12)
                .Select(p => $"<tr><td>{Escape(p.Name)}</td><td>{p.MemoryMb} MB</td><td>{p.CpuMs} ms</td></tr>"));

            // The double-dollar raw string keeps the single braces in the CSS literal, and only
            // double braces interpolate. Names are HTML-escaped but numbers are inserted as they
            // are.
            var html = $$"""
<!doctype html>
<html lang="pt-br">
<head>
<meta charset="utf-8">
<title>Relatorio LanvoTo</title>
<style>
body{font-family:Segoe UI,Arial;background:#070a0f;color:#eef7f7;margin:32px}
h1{color:#46bea8}.grid{display:grid;grid-template-columns:repeat(4,1fr);gap:12px}.card{background:#101722;border:1px solid #273647;border-radius:8px;padding:16px}.v{font-size:28px;font-weight:800}table{width:100%;border-collapse:collapse;margin-top:16px}td,th{border-bottom:1px solid #273647;padding:10px;text-align:left}.ok{color:#46bea8}
</style>
</head>
<body>
<h1>LanvoTo - Relatorio do Cliente</h1>
<p>Gerado em {{current.CreatedAt:g}}</p>
<div class="grid">
<div class="card"><b>CPU</b><div class="v">{{current.CpuUsagePercent}}%</div></div>
<div class="card"><b>RAM</b><div class="v">{{current.RamUsagePercent}}%</div></div>
<div class="card"><b>Processos</b><div class="v">{{current.ProcessCount}}</div></div>
<div class="card"><b>Score</b><div class="v">{{current.Score}}/100</div></div>
</div>
<div class="card"><b>Hardware:</b><br>{{Escape(current.CpuName)}}<br>{{Escape(current.GpuName)}}<br>RAM livre: {{current.AvailableRamMb}} MB</div>
<h2>Processos pesados</h2>
<table><tr><th>Processo</th><th>RAM</th><th>CPU acumulada</th></tr>{{processRows}}</table>
<p class="ok">Recomendacao: use Scanner antes da otimizacao, aplique Magic FPS Engine ou Otimizador, depois gere Comparativo.</p>
</body>
</html>
""";
            File.WriteAllText(reportPath, html, Encoding.UTF8);
            return new MaintenanceResult(true, "Relatorio exportado: " + reportPath, reportPath);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new MaintenanceResult(false, "Falha ao exportar relatorio: " + ex.Message, string.Empty);
        }
    }

    public async Task<MaintenanceResult> RestoreAllAsync()
    {
        try
        {
            var log = new StringBuilder();
            // Step logs OK or IGNORADO from the action's flag, so a failed power-plan change does
            // not stop the remaining restore steps.
            Step(log, new OptimizationActionResult(_optimizer.SetBalancedPowerPlan(), "Plano Balanceado restaurado."));

            var restoreReg = new RegistryTweaksService().ExportRestoreDefaults();
            // The registry defaults are imported only when the export both reports success and
            // actually produced the file.
            if (restoreReg.Succeeded && File.Exists(restoreReg.Path))
            {
                // RunProcessAsync also returns true when not on Windows or when reg.exe is not
                // found, so "OK" can be logged without any import having happened.
                var ok = await RunProcessAsync("reg.exe", "import \"" + restoreReg.Path + "\"");
                log.AppendLine((ok ? "OK: " : "IGNORADO: ") + "Restore_Default.reg importado.");
            }
            else
            {
                log.AppendLine("IGNORADO: " + restoreReg.Message);
            }

            var engineRestore = await _engine.RestoreAsync(null);
            // Only the engine's first 20 log lines are kept, which keeps the result message
            // bounded.
            foreach (var line in engineRestore.LogLines.Take(20))
                log.AppendLine(line);

            new ToolStateService().Clear();
            // Removing the baseline means the next CreateComparison starts over by creating a new
            // base. A failed delete is silently ignored.
            DeleteIfExists(BaselineFile);
            log.AppendLine("OK: estado interno de tweaks limpo.");
            log.AppendLine("Observacao: alguns ajustes de servico/driver podem exigir reinicio ou restauracao manual pelo backup.");

            // The returned path is the restore .reg path even when its export failed.
            return new MaintenanceResult(true, "Restaurar Tudo concluido." + Environment.NewLine + log, restoreReg.Path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new MaintenanceResult(false, "Falha ao restaurar tudo: " + ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// The process count covers every running process, but TopProcesses drops those reporting 0 MB.
    /// That includes processes under 1 MB and those whose stats could not be read.
    /// </summary>
    private ClientSnapshot CaptureSnapshot()
    {
        var hardware = HardwareMonitor.Instance;
        var (_, freeBytes) = hardware.GetRamInfo();
        var engineSnapshot = _engine.GetSnapshot();
        var running = Process.GetProcesses();
        var processes = running
            .Select(ToProcessInfo)
            .Where(p => p.MemoryMb > 0)
            .OrderByDescending(p => p.MemoryMb)
            .ThenByDescending(p => p.CpuMs)
            .Take(30)
            .ToArray();

        // Free RAM is converted to MB by integer division, for example 8,589,934,592 bytes becomes
        // 8192 MB. The percentages are rounded half-to-even by Math.Round, so 74.5 becomes 74.
        return new ClientSnapshot(
            DateTime.Now,
            hardware.GetProcessorName(),
            hardware.GetGpuName(),
            (int)Math.Round(hardware.GetCpuUsagePercent()),
            (int)Math.Round(hardware.GetRamUsagePercent()),
            (long)(freeBytes / 1024 / 1024),
            running.Length,
            engineSnapshot.Score,
            processes);
    }

    /// <summary>
    /// Reading process stats can throw, for example on access denied or when the process has
    /// already exited. In that case the name is kept with zero values. The process is disposed
    /// once read.
    /// </summary>
    private static ClientProcessInfo ToProcessInfo(Process process)
    {
        try
        {
            // Integer division truncates, so a working set of 1.9 MB reports as 1 and anything
            // under 1 MB reports as 0.
            return new ClientProcessInfo(process.ProcessName, process.WorkingSet64 / 1024 / 1024, (long)process.TotalProcessorTime.TotalMilliseconds);
        }
        catch
        {
            return new ClientProcessInfo(process.ProcessName, 0, 0);
        }
        finally { process.Dispose(); }
    }

    private static void Step(StringBuilder log, OptimizationActionResult result)
        => log.AppendLine((result.Succeeded ? "OK: " : "IGNORADO: ") + result.Message);

    /// <summary>
    /// The delta is after minus before. An unchanged value counts as good in either direction, and
    /// only positive deltas get a "+", since negative ones already carry "-". Zero is shown as
    /// "(0)".
    /// </summary>
    private static string Delta(string name, long before, long after, bool invert)
    {
        var delta = after - before;
        // In the non-inverted case, free RAM going from 2000 to 1800 gives -200, which is not good
        // and is prefixed "INFO: ".
        var good = invert ? delta <= 0 : delta >= 0;
        var sign = delta > 0 ? "+" : string.Empty;
        return (good ? "OK: " : "INFO: ") + $"{name}: {before} -> {after} ({sign}{delta})";
    }

    /// <summary>
    /// Each threshold adds its own label. With CPU 80, RAM 60, 170 processes and a score of 85, the
    /// summary is "CPU alta, muitos processos".
    /// </summary>
    private static string BuildBottleneckSummary(ClientSnapshot snapshot)
    {
        var parts = new List<string>();
        if (snapshot.CpuUsagePercent >= 75) parts.Add("CPU alta");
        if (snapshot.RamUsagePercent >= 78) parts.Add("RAM pressionada");
        if (snapshot.ProcessCount >= 160) parts.Add("muitos processos");
        if (snapshot.Score < 80) parts.Add("score abaixo do ideal");
        return parts.Count == 0 ? "nenhum gargalo critico agora" : string.Join(", ", parts);
    }

    private static string BuildRecommendedPlan(ClientSnapshot snapshot)
    {
        // The checks are ordered, so process count or RAM pressure outranks CPU. With CPU at 90
        // and RAM at 80, the result is the Magic FPS plan rather than the CPU plan.
        if (snapshot.ProcessCount >= 160 || snapshot.RamUsagePercent >= 78)
            return "Magic FPS Engine + Comparativo antes/depois";
        if (snapshot.CpuUsagePercent >= 75)
            return "Otimizador com jogo aberto para prioridade em tempo real";
        if (snapshot.Score < 80)
            return "Magic FPS Engine ou Otimizador";
        return "Sistema pronto; use Magic FPS Engine antes de partida competitiva";
    }

    private static async Task<bool> RunProcessAsync(string fileName, string arguments)
    {
        try
        {
            // Non-Windows systems and missing commands count as success, so callers cannot tell a
            // skipped run from a real one.
            if (!SystemCompatibility.IsWindows)
                return true;
            if (!SystemCompatibility.CommandExists(fileName))
                return true;

            var startInfo = new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false };
            using var process = Process.Start(startInfo);
            // If Process.Start returns no process, the run is also treated as success.
            if (process == null) return true;
            var exitTask = process.WaitForExitAsync();
            // If the process has not exited after 10 seconds, its whole process tree is killed
            // and the run counts as failed. Any failure while killing it is ignored.
            if (await Task.WhenAny(exitTask, Task.Delay(TimeSpan.FromSeconds(10))) != exitTask)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            // Only a zero exit code within the time limit counts as success.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return false;
        }
    }

    private static void DeleteIfExists(string path)
    {
        try
        {
            // Any failure while deleting, such as a locked file, is swallowed.
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    private static string Escape(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// This record is what the baseline JSON holds. Renaming a property means older baseline files
    /// no longer fill it on deserialization.
    /// </summary>
    private sealed record ClientSnapshot(
        DateTime CreatedAt,
        string CpuName,
        string GpuName,
        int CpuUsagePercent,
        int RamUsagePercent,
        long AvailableRamMb,
        int ProcessCount,
        int Score,
        ClientProcessInfo[] TopProcesses);

    /// <summary>
    /// MemoryMb is the working set in whole MB, and CpuMs is the total processor time the process
    /// has used since it started.
    /// </summary>
    private sealed record ClientProcessInfo(string Name, long MemoryMb, long CpuMs);
}
