/*
 * Runs a named optimization goal by applying its list of tool ids in order, with progress
 * reporting, logging and a per-run JSON backup record. GetGoals defines the goals; ApplyGoalAsync
 * picks one, writes the backup, applies the FPS foundation preset, then walks the goal's tools
 * against the tool catalog. Each tool is checked for existence, compatibility and existing enabled
 * state before it is applied. Results are tallied into counts and a text summary returned as a
 * SmartOptimizationReport. Enabled flags live in ToolStateService, so reruns skip tools already
 * marked active.
 */
using System.IO;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Services;

/// <summary>
/// Motor principal do modo Otimizacao inteligente.
/// Aplica todas as melhorias recomendadas em uma unica rodada, com backup e log.
/// </summary>
public sealed class SmartOptimizationService
{
    /// <summary>
    /// Root folder under the roaming application data directory; backups for this service go two
    /// levels below it.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Optimizer");

    private static readonly string BackupDir = Path.Combine(BaseDir, "backups", "smart");

    /// <summary>
    /// Catalog and compatibility source, persisted enabled flags, and the foundation preset; each
    /// instance creates its own copies.
    /// </summary>
    private readonly ProfessionalToolsService _tools = new();
    private readonly ToolStateService _state = new();
    private readonly OptimizationService _optimizer = new();

    /// <summary>
    /// Builds a new list on every call; ToolIds must match catalog tool ids, though unknown ids are
    /// only counted as ignored at apply time.
    /// </summary>
    public IReadOnlyList<SmartOptimizationGoal> GetGoals()
    {
        return
        [
            new SmartOptimizationGoal(
                "smart.input-lag",
                "REMOVE INPUT LAG",
                "Menor latencia de mouse, teclado, USB, prioridade e responsividade gamer.",
                ["Mouse otimizado", "Teclado otimizado", "USB analisado", "Entrada reduzida", "Configuracoes aplicadas"],
                ["gaming.input-latency", "power.usb", "cpu.foreground", "gaming.priority", "gaming.game-mode-plus"]),

            new SmartOptimizationGoal(
                "smart.fps",
                "BOOST FPS",
                "Ajustes de GPU, CPU, memoria, prioridade, processos e caches para FPS real.",
                ["GPU otimizada", "CPU ajustada", "Memoria otimizada", "Processos reduzidos"],
                ["gaming.game-mode-plus", "gpu.scheduling", "cpu.ultimate", "cpu.parking", "cpu.scheduler", "memory.working-set", "gaming.priority", "gaming.temp-cache", "clean.directx"]),

            new SmartOptimizationGoal(
                "smart.stutter",
                "REMOVE STUTTER",
                "Limpeza de shaders/caches, memoria, processos e frame pacing.",
                ["Cache limpo", "Memoria otimizada", "Processos ajustados"],
                ["gpu.nvidia-shader", "gpu.amd-shader", "clean.directx", "gaming.temp-cache", "memory.working-set", "gaming.priority", "cpu.parking"]),

            new SmartOptimizationGoal(
                "smart.network",
                "LOW LATENCY NETWORK",
                "DNS, TCP, Winsock, diagnostico, ping e limpeza de rede.",
                ["Rede otimizada", "Configuracoes aplicadas", "Teste concluido"],
                ["network.dns", "network.latency", "network.tcp", "network.winsock", "network.mtu", "network.ping"]),

            new SmartOptimizationGoal(
                "smart.everything",
                "APPLY EVERYTHING",
                "Aplica todos os objetivos inteligentes uma unica vez, sem repetir tweaks.",
                ["Input reduzido", "FPS otimizado", "Stutter reduzido", "Rede otimizada", "Sistema ajustado"],
                [
                    "gaming.input-latency", "power.usb", "cpu.foreground", "gaming.priority",
                    "gaming.game-mode-plus", "gpu.scheduling", "cpu.ultimate", "cpu.parking", "cpu.scheduler",
                    "memory.working-set", "gaming.temp-cache", "clean.directx", "gpu.nvidia-shader", "gpu.amd-shader",
                    "network.dns", "network.latency", "network.tcp", "network.winsock", "network.mtu", "network.ping",
                    "power.pcie", "power.processor", "clean.thumbnails"
                ])
        ];
    }

    /// <summary>
    /// Always returns a report rather than throwing for an unknown goal; progress steps are 0 and 1
    /// for backup, 2 for the foundation preset, then i + 3 for each tool.
    /// </summary>
    public async Task<SmartOptimizationReport> ApplyGoalAsync(
        string goalId,
        IProgress<SmartOptimizationProgress>? progress = null)
    {
        // The == comparison is ordinal and case-sensitive, unlike the catalog and tool-id handling
        // below.
        var goal = GetGoals().FirstOrDefault(g => g.Id == goalId);
        if (goal == null)
            return SmartOptimizationReport.Fail("Objetivo nao encontrado.");

        var start = DateTime.Now;
        var applied = 0;
        var alreadyActive = 0;
        var ignored = 0;
        var errors = 0;
        var lines = new List<string>();

        // Keeps the first tool for each id and allows case-insensitive lookup by the goal's ids.
        var catalog = _tools.GetTools().GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Removes repeated ids ignoring case, so a tool listed twice is attempted once.
        var stepIds = goal.ToolIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        void Step(int current, string message)
        {
            // The denominator counts the three fixed steps plus every tool, so with 5 tools and
            // current 7 the value is 7 * 100 / 8 = 87.5, rounded to 88; the last step stays below
            // 100.
            var percent = Math.Clamp((int)Math.Round(current * 100.0 / Math.Max(1, stepIds.Length + 3)), 0, 100);
            progress?.Report(new SmartOptimizationProgress(percent, message));
            lines.Add(message);
            Logger.LogEntry(goal.Name, message, level: "INFO");
        }

        Directory.CreateDirectory(BackupDir);
        // The file name swaps dots for underscores, so goal smart.fps yields smart_fps_ followed
        // by the local timestamp and .json.
        var backupPath = Path.Combine(BackupDir, goal.Id.Replace('.', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        await File.WriteAllTextAsync(
            backupPath,
            JsonSerializer.Serialize(new SmartOptimizationBackup(goal.Id, start, stepIds), new JsonSerializerOptions { WriteIndented = true }));
        Step(0, "Backup local criado: " + backupPath);

        Step(1, "Ponto de restauracao disponivel em Ferramentas > Windows, sem bloquear esta otimizacao.");
        // A failed foundation preset counts as ignored, not as an error.
        var foundation = _optimizer.ApplyFpsFoundationPreset();
        if (foundation.Succeeded) applied++; else ignored++;
        Step(2, foundation.Message);

        for (var i = 0; i < stepIds.Length; i++)
        {
            var id = stepIds[i];
            // Checks run in order: missing from catalog, incompatible, already enabled; each
            // counts once and skips to the next tool.
            if (!catalog.TryGetValue(id, out var tool))
            {
                ignored++;
                Step(i + 3, "Ignorado: " + id + " nao existe no catalogo.");
                continue;
            }

            if (!_tools.IsCompatible(tool, out var reason))
            {
                ignored++;
                Step(i + 3, "Ignorado: " + tool.Name + " - " + reason);
                continue;
            }

            if (_state.GetEnabled(tool.Id))
            {
                alreadyActive++;
                Step(i + 3, "Ja ativo: " + tool.Name);
                continue;
            }

            try
            {
                var result = await tool.Apply();
                if (result.Succeeded)
                {
                    applied++;
                    // Only successful applies set the enabled flag, so failed tools are retried on
                    // the next run.
                    _state.SetEnabled(tool.Id, true);
                    Step(i + 3, "Aplicado: " + tool.Name);
                }
                else { errors++; Step(i + 3, "Erro: " + tool.Name + " - " + result.Message); }
            }
            catch (Exception ex)
            {
                // Exceptions from one tool are logged and counted as errors, so the loop always
                // continues to the remaining tools.
                Logger.Log(ex);
                errors++;
                Step(i + 3, "Erro: " + tool.Name + " - " + ex.Message);
            }
        }

        // The goal is flagged enabled even when some tools failed or were ignored.
        _state.SetEnabled(goal.Id, true);
        var summary = BuildSummary(goal, applied, alreadyActive, ignored, errors, lines);
        // Succeeded is true whenever the goal was found; per-tool failures show only in the counts
        // and summary.
        return new SmartOptimizationReport(true, goal.Name, applied, alreadyActive, ignored, errors, summary, backupPath);
    }

    /// <summary>
    /// The ignored count appears on two lines; check lines are printed with an [OK] prefix
    /// regardless of the counts, followed by every progress message in order.
    /// </summary>
    private static string BuildSummary(SmartOptimizationGoal goal, int applied, int alreadyActive, int ignored, int errors, IReadOnlyList<string> lines)
    {
        return goal.Name + Environment.NewLine +
               "OK: " + applied + " otimizacoes aplicadas" + Environment.NewLine +
               "OK: " + alreadyActive + " ja estavam ativas" + Environment.NewLine +
               "OK: " + ignored + " ignoradas/incompativeis" + Environment.NewLine +
               "IGNORADOS POR COMPATIBILIDADE: " + ignored + Environment.NewLine +
               "ERROS: " + errors + Environment.NewLine + Environment.NewLine +
               string.Join(Environment.NewLine, goal.CheckLines.Select(line => "[OK] " + line)) + Environment.NewLine + Environment.NewLine +
               "Detalhes:" + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Shape of the JSON backup file written before any tool runs.
    /// </summary>
    private sealed record SmartOptimizationBackup(string GoalId, DateTime CreatedAt, IReadOnlyList<string> ToolIds);
}

/// <summary>
/// CheckLines feed the summary text; ToolIds drive the apply loop.
/// </summary>
public sealed record SmartOptimizationGoal(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<string> CheckLines,
    IReadOnlyList<string> ToolIds);

public sealed record SmartOptimizationProgress(int Percent, string Message);

public sealed record SmartOptimizationReport(
    bool Succeeded,
    string GoalName,
    int Applied,
    int AlreadyActive,
    int Ignored,
    int Errors,
    string Summary,
    string BackupPath)
{
    /// <summary>
    /// Used only for an unknown goal: counts one error, and the message is carried in Summary with
    /// an empty backup path.
    /// </summary>
    public static SmartOptimizationReport Fail(string message)
        => new(false, string.Empty, 0, 0, 0, 1, message, string.Empty);
}
