/*
 * Builds a one-shot system health snapshot. It reads current CPU and RAM percentages and free
 * space on drive C from the shared HardwareMonitor and records them as text findings. It then
 * compares them against fixed thresholds to produce recommendations with an importance score, and
 * lists the ten processes with the largest working set. An exception while gathering metrics skips
 * the remaining steps and puts its message in the report's errors. The elapsed time is recorded in
 * every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Optimizer.Services;

public class AnalyserService
{
    private readonly OptimizationService _opt = new();

    /// <summary>
    /// Result container returned by Analyze; the lists are get-only and filled in place, so a new
    /// report starts empty and only Duration is assigned directly.
    /// </summary>
    public class AnalyserReport
    {
        public List<string> Findings { get; } = new();
        public List<Recommendation> Recommendations { get; } = new();
        public List<string> Errors { get; } = new();
        public List<ProcessInfo> TopProcesses { get; } = new();
        public TimeSpan Duration { get; set; }
    }

    public class Recommendation
    {
        public string Action { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// Analyze scores the high-CPU case 9 and the high-RAM and low-disk cases 8.
        /// </summary>
        public int Importance { get; set; }
    }

    public class ProcessInfo
    {
        public string Name { get; set; } = string.Empty;
        public int Pid { get; set; }
        public long MemoryMb { get; set; }
    }

    public AnalyserReport Analyze()
    {
        var report = new AnalyserReport();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Gather baseline metrics
            var monitor = HardwareMonitor.Instance;
            var cpuUsage = monitor.GetCpuUsagePercent();
            var ramUsage = monitor.GetRamUsagePercent();
            var driveInfo = monitor.GetDriveInfo('C');
            // Integer division truncates, so 5.9 GiB free is reported as 5 GB.
            long freeGb = driveInfo.FreeBytes / 1024 / 1024 / 1024;

            report.Findings.Add($"CPU usage: {cpuUsage:F1}%");
            report.Findings.Add($"RAM usage: {ramUsage:F1}%");
            report.Findings.Add($"Drive C free: {freeGb} GB");

            // Simple heuristics/profiles
            if (cpuUsage > 85)
            {
                report.Recommendations.Add(new Recommendation { Action = "Identificar processos de alto uso de CPU", Reason = $"CPU em {cpuUsage:F1}%", Importance = 9 });
            }

            if (ramUsage > 80)
            {
                report.Recommendations.Add(new Recommendation { Action = "Liberar memória e fechar apps desnecessários", Reason = $"RAM em {ramUsage:F1}%", Importance = 8 });
            }

            // The ratio is taken only when FreeBytes is above zero; for example 40 GB free of 500
            // GB gives 0.08, below 0.10, so the recommendation is added.
            if (driveInfo.FreeBytes > 0 && driveInfo.FreeBytes / (double)driveInfo.TotalBytes < 0.10)
            {
                report.Recommendations.Add(new Recommendation { Action = "Liberar espaço em disco (C:) - menos de 10% livre", Reason = $"Espaço livre {freeGb} GB", Importance = 8 });
            }

            // Top processes by memory usage
            try
            {
                // Process objects are disposed once listed, and any failure listing processes leaves
                // TopProcesses empty without adding to Errors.
                var all = System.Diagnostics.Process.GetProcesses();
                // Sorted by working set in bytes, largest first; with fewer than ten processes the
                // list is simply shorter.
                var procs = all.OrderByDescending(p => p.WorkingSet64).Take(10);
                foreach (var p in procs)
                {
                    report.TopProcesses.Add(new ProcessInfo { Name = p.ProcessName, Pid = p.Id, MemoryMb = p.WorkingSet64 / 1024 / 1024 });
                }
                foreach (var p in all) p.Dispose();
            }
            catch { }
        }
        catch (Exception ex)
        {
            report.Errors.Add(ex.Message);
        }
        finally
        {
            // Runs after both success and failure, so Duration is always set.
            sw.Stop();
            report.Duration = sw.Elapsed;
        }

        return report;
    }
}
