using System.Diagnostics;
using Optimizer.Controls;
using Optimizer.Forms;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

/// <summary>
/// Here (Mono on Linux) every Windows-only step takes its compatibility branch; the process pass
/// and the history record are real. The history and tool-state files are put back afterwards.
/// </summary>
public sealed class OptimizationServiceTests : IDisposable
{
    private static readonly string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private readonly Dictionary<string, byte[]?> _saved = new[] { Path.Combine(AppDir, "history", "history.json"), Path.Combine(AppDir, "tools.json") }
        .ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);
    private readonly OptimizationService _optimizer = new();

    public void Dispose()
    {
        foreach (var saved in _saved)
        {
            if (saved.Value is null) File.Delete(saved.Key);
            else File.WriteAllBytes(saved.Key, saved.Value);
        }
    }

    [Fact]
    public void RegistryPackAndCommand_ReturnTheirCompatibilitySkip()
    {
        foreach (var result in new[] { _optimizer.DisableMultiPlaneOverlay(), _optimizer.ApplyGpuMsiModeForDisplayAdapters(), _optimizer.FlushDnsCache() })
        {
            Assert.False(result.Succeeded);
            Assert.StartsWith("Ignorado por compatibilidade", result.Message);
        }
    }

    [Fact]
    public void PowerPlanAndGameMode_ReportNothingChanged()
    {
        Assert.False(_optimizer.SetUltimatePerformancePowerPlan());
        var game = _optimizer.SetGameModeEnabled(true);
        Assert.False(game.Succeeded || game.WindowsGameModeChanged || game.PowerPlanChanged);
        Assert.StartsWith("Ignorado por compatibilidade", game.Message);
    }

    [Fact]
    public void UltraPreset_RunsItsSteps_AndReportsEachToProgress()
    {
        var lines = new List<string>();
        var result = _optimizer.ApplyUltraRecommendedPreset(new ListProgress(lines));

        Assert.False(result.Succeeded);
        Assert.True(result.Steps.Count > 5);
        Assert.All(result.Steps, step => Assert.False(step.Succeeded));
        // Each step reports its name, then its result.
        Assert.Equal(result.Steps.Count * 2, lines.Count);
        Assert.Equal(result.Steps.Select(s => "Ignorado: " + s.Message), lines.Where((_, i) => i % 2 == 1));
    }

    [Fact]
    public void History_OneRecordPerAction_NoneForNestedStepsOrIdlePasses()
    {
        var history = new HistoryService();
        var before = history.GetAll().Count;

        var gpu = _optimizer.EnableHardwareGpuScheduling();
        _optimizer.ApplyUltraRecommendedPreset();
        _optimizer.SetDetectedGamesHighPriority(); // no game runs here: nothing changed, nothing recorded

        var added = history.GetAll().Skip(before).ToList();
        Assert.Equal(2, added.Count);
        Assert.All(added, r => Assert.Equal("Optimization", r.Category));
        Assert.Equal(gpu.Message, added[0].Result);
        Assert.NotNull(history.GetLastOptimizationTime());
    }

    [Fact]
    public void ProcessPasses_StopUnprotectedApps_AndRaiseEveryRunningGame()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "optpass_" + Guid.NewGuid().ToString("N"))).FullName;
        Process Start(string name)
        {
            var exe = Path.Combine(dir, name);
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"")!.WaitForExit();
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
        }
        var processes = new[] { Start("OneDrive"), Start("RocketLeague"), Start("cs2") };
        try
        {
            Assert.True(TestUi.WaitUntil(() => new[] { "OneDrive", "RocketLeague", "cs2" }.All(n => Process.GetProcessesByName(n).Length > 0), 5000));
            _optimizer.StopGamingBackgroundProcesses();
            _optimizer.SetDetectedGamesHighPriority();

            Assert.True(processes[0].WaitForExit(5000));
            Assert.Equal(ProcessPriorityClass.High, processes[1].PriorityClass);
            // cs2 is a game ProcessSafety protects from being closed: it is raised all the same.
            Assert.Equal(ProcessPriorityClass.High, processes[2].PriorityClass);
        }
        finally
        {
            foreach (var p in processes) { if (!p.HasExited) p.Kill(); p.Dispose(); }
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SmartGoalForm_InputLag_RunsApplyToItsReport()
    {
        var backups = Directory.CreateDirectory(Path.Combine(AppDir, "backups", "smart"));
        var kept = backups.GetFiles().Select(f => f.Name).ToList();
        var page = new SmartGoalForm("smart.input-lag", "Input Lag");
        using var host = TestUi.Host(page);
        var button = TestUi.Find<RoundedButton>(page, "APLICAR REMOVE INPUT LAG");

        TestUi.Click(button);

        Assert.True(TestUi.WaitUntil(() => button.Text == "CONCLUIDO"));
        Assert.Equal("Finalizado com ajustes compativeis.", TestUi.Field<Label>(page, "_status").Text);
        Assert.Equal("Base de FPS", new HistoryService().GetAll().Last().Action);
        foreach (var file in backups.GetFiles().Where(f => !kept.Contains(f.Name))) file.Delete();
    }

    [Fact]
    public async Task ProfessionalTools_PageLoads_AndAnOptimizerToolRuns()
    {
        var page = new ProfessionalToolsForm();
        using var host = TestUi.Host(page);
        Assert.True(TestUi.WaitUntil(() => TestUi.Field<Label>(page, "_status").Text.Contains("tweaks reais carregados")));

        var tool = new ProfessionalToolsService().GetTools().First(t => t.Id == "gaming.elite-mouse-frames");
        var result = await tool.Apply();

        Assert.StartsWith("Ignorado por compatibilidade neste PC: Elite Mouse + Frames", result.Message);
        Assert.Contains("FPS base: Ignorado por compatibilidade", result.Message);
    }

    private sealed class ListProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value) => lines.Add(value);
    }
}
