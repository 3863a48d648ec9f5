/*
 * Runs a tiered set of Windows tuning steps and reports what changed. A level includes every step
 * whose level value is at or below it, because the filter compares enum values. Run takes
 * snapshots of process count, free RAM and CPU load before and after, hands each step to
 * OptimizationService, and counts successes by kind. Analyze mode only lists the steps and reuses
 * the first snapshot as the second, so its deltas are zero.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed record WindowsUltraState(
    int ProcessCount,
    long AvailableRamMb,
    int CpuLoadPercent);

public sealed record WindowsUltraReport(
    WindowsUltraAction Action,
    WindowsUltraLevel Level,
    int ProcessesBefore,
    int ProcessesAfter,
    long RamFreedMb,
    int CpuFreedPercent,
    int ServicesChanged,
    int ProcessesChanged,
    int AppsRemoved,
    int TasksChanged,
    IReadOnlyList<string> ChangedItems,
    IReadOnlyList<string> LogLines,
    string CurrentStatus);

public sealed class WindowsUltraService
{
    /// <summary>
    /// Lets the report count successful steps per category.
    /// </summary>
    private enum StepKind { Service, Process, App, Task }

    private sealed record Step(string Name, StepKind Kind, WindowsUltraLevel Level, Func<OptimizationService, OptimizationActionResult> Run);

    /// <summary>
    /// Steps run in this order within the chosen level.
    /// </summary>
    private static readonly Step[] Steps =
    {
        new("Servicos de fundo para jogos", StepKind.Service, WindowsUltraLevel.Safe, o => o.StopGamingBackgroundServices()),
        new("Apps em segundo plano", StepKind.App, WindowsUltraLevel.Safe, o => o.DisableBackgroundApps()),
        new("Carga agendada em segundo plano", StepKind.Task, WindowsUltraLevel.Safe, o => o.DisableWindowsBackgroundScheduledLoad()),
        new("Servicos do Windows para jogos", StepKind.Service, WindowsUltraLevel.Advanced, o => o.OptimizeWindowsServicesForGaming()),
        new("Servicos por usuario", StepKind.Service, WindowsUltraLevel.Advanced, o => o.StopPerUserWindowsBackgroundServices()),
        new("Debloat seguro do Windows", StepKind.App, WindowsUltraLevel.Advanced, o => o.ApplySafeWindowsDebloat()),
        new("Modo minimo de processos", StepKind.Process, WindowsUltraLevel.Extreme, o => o.ApplyExtremeWindowsProcessMinimumMode()),
        new("Telemetria e tarefas agendadas", StepKind.Task, WindowsUltraLevel.Extreme, o => o.ApplyDeepTelemetryAndScheduledTaskDebloat())
    };

    private readonly OptimizationService _optimizer = new();
    private readonly HardwareMonitor _hardware = HardwareMonitor.Instance;

    public static string LevelName(WindowsUltraLevel level) => level switch
    {
        WindowsUltraLevel.Safe => "SEGURO",
        WindowsUltraLevel.Advanced => "AVANCADO",
        _ => "EXTREMO"
    };

    public WindowsUltraState GetState()
    {
        var cpu = _hardware.GetCpuUsagePercent();
        // A failed counter reads -1 (or NaN), shown as 0.
        var cpuLoad = float.IsNaN(cpu) || cpu < 0 ? 0 : Math.Min(100, (int)Math.Round(cpu));
        // Bytes become whole megabytes by integer division; for example, 1,610,612,736 bytes gives
        // 1536.
        return new WindowsUltraState(Process.GetProcesses().Length, (long)(_hardware.GetRamInfo().AvailableBytes / 1024 / 1024), cpuLoad);
    }

    /// <summary>
    /// Analyze only lists the steps the level would run and changes nothing. Optimize runs them and
    /// counts a step as changed when its result succeeded.
    /// </summary>
    public WindowsUltraReport Run(WindowsUltraAction action, WindowsUltraLevel level)
    {
        var before = GetState();
        var steps = Steps.Where(s => s.Level <= level).ToArray();
        var changed = new List<(Step Step, string Message)>();
        var log = new List<string>();
        if (action == WindowsUltraAction.Analyze)
        {
            log.AddRange(steps.Select(s => "Previsto: " + s.Name));
        }
        else
        {
            foreach (var step in steps)
            {
                var result = RunStep(step);
                // A step counts as changed only when its result succeeded; failures and caught
                // exceptions are logged as "Ignorado".
                if (result.Succeeded) changed.Add((step, result.Message));
                log.Add((result.Succeeded ? "OK: " : "Ignorado: ") + step.Name + ": " + result.Message);
            }
            // FreeMemory runs after all steps and before the second snapshot, so its effect is
            // part of the RAM delta.
            _optimizer.FreeMemory();
            log.Add("Memoria: coleta GC e reducao de working set do app.");
        }
        var after = action == WindowsUltraAction.Analyze ? before : GetState();
        int Count(StepKind kind) => changed.Count(c => c.Step.Kind == kind);
        var status = action == WindowsUltraAction.Analyze
            ? $"Analise {LevelName(level)}: {steps.Length} etapas previstas; nada foi alterado."
            : $"Nivel {LevelName(level)} aplicado: {changed.Count}/{steps.Length} etapas OK.";
        Logger.LogEntry("Windows Ultra Performance", status);
        // Deltas are floored at zero: if free RAM drops from 4000 to 3900 MB the report shows 0
        // freed, and CPU freed is before minus after, also floored at 0.
        return new WindowsUltraReport(action, level, before.ProcessCount, after.ProcessCount,
            Math.Max(0L, after.AvailableRamMb - before.AvailableRamMb), Math.Max(0, before.CpuLoadPercent - after.CpuLoadPercent),
            Count(StepKind.Service), Count(StepKind.Process), Count(StepKind.App), Count(StepKind.Task),
            changed.Select(c => c.Step.Name + ": " + c.Message).ToArray(), log, status);
    }

    private OptimizationActionResult RunStep(Step step)
    {
        // A thrown exception becomes a failed result, so one step's error does not stop the
        // remaining steps.
        try { return step.Run(_optimizer); }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new OptimizationActionResult(false, "Ignorado por compatibilidade: " + ex.Message);
        }
    }
}
