using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class FensavanFpsEngineTests
{
    private sealed class Lines : List<string>, IProgress<string>
    {
        public void Report(string value) { lock (this) Add(value); }
    }

    [Fact]
    public void Snapshot_ReadsTheMonitor_ScoresAndFindsRunningGames()
    {
        // A copy of sleep named cs2 stands in for a running Counter-Strike 2.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fps_game_" + Guid.NewGuid().ToString("N"))).FullName;
        File.Copy("/bin/sleep", Path.Combine(dir, "cs2"));
        using var game = Process.Start(Path.Combine(dir, "cs2"), "30")!;
        try
        {
            // The new process carries its name once it has started.
            Assert.True(TestUi.WaitUntil(() => Process.GetProcessesByName("cs2").Length > 0, 5000));
            var snapshot = new FensavanFpsEngine().GetSnapshot();
            Assert.Equal(HardwareMonitor.Instance.GetProcessorName(), snapshot.CpuName);
            Assert.Equal(HardwareMonitor.Instance.GetGpuName(), snapshot.GpuName);
            Assert.InRange(snapshot.Score, 0, 100);
            Assert.Contains(snapshot.RunningGames, g => g.Name == "Counter-Strike 2");
            // Missing readings (-1) take nothing off; a machine at full load scores lower but stays in range.
            Assert.Equal(100, FensavanFpsEngine.ScoreOf(-1, -1, -1, -1));
            Assert.InRange(FensavanFpsEngine.ScoreOf(100, 100, 100, 100), 0, 50);
        }
        finally
        {
            game.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task ProfileRun_WritesItsBackup_AndRestoreReadsItBack()
    {
        var engine = new FensavanFpsEngine();
        var progress = new Lines();
        var applied = await engine.ApplyProfileAsync(FensavanFpsEngine.Profiles[1], progress);
        try
        {
            var backup = JsonSerializer.Deserialize<FensavanSafetyBackup>(File.ReadAllText(applied.BackupPath!))!;
            Assert.Contains(backup.RegistryValues, v => v.Name == "SystemResponsiveness");
            Assert.Equal(applied.LogLines, progress);
            var restored = await engine.RestoreAsync(null);
            Assert.Contains(restored.LogLines, l => l.StartsWith("Backup lido: " + applied.BackupPath));
            Assert.Equal(backup.RegistryValues.Count + 2, restored.LogLines.Count);
        }
        finally
        {
            File.Delete(applied.BackupPath!);
        }
    }

    [Fact]
    public async Task ProfileSucceeds_OnItsStepsAlone_NotOnTheFixedLines()
    {
        // Here every step of Boost FPS takes its compatibility skip and no game runs.
        var applied = await new FensavanFpsEngine().ApplyProfileAsync(FensavanFpsEngine.Profiles[0], null);
        File.Delete(applied.BackupPath!);
        Assert.Contains("OK: memoria liberada.", applied.LogLines);
        Assert.False(applied.Succeeded);
    }

    [Fact]
    public async Task Restore_FailsWhenNoStepRestoredAnything()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "backups", "fps_engine_99999999_000000_000.json");
        var backup = new FensavanSafetyBackup { RegistryValues = [new("HKCU", @"Software\Optimizer.Tests", "Value", 1, "DWord", true)] };
        File.WriteAllText(path, JsonSerializer.Serialize(backup));
        try
        {
            var restored = await new FensavanFpsEngine().RestoreAsync(null);
            Assert.Contains(restored.LogLines, l => l.StartsWith("IGNORADO: ") && l.EndsWith(@"Software\Optimizer.Tests\Value"));
            Assert.False(restored.Succeeded);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task LaterApplies_KeepTheValuesFromBeforeTheFirst_ForEveryValueTheyWrite()
    {
        const string mmcss = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        using var key = Registry.LocalMachine.CreateSubKey(mmcss);
        var was = key.GetValue("SystemResponsiveness");
        var engine = new FensavanFpsEngine();
        key.SetValue("SystemResponsiveness", 20, RegistryValueKind.DWord);
        var stable = await engine.ApplyStableFpsModeAsync(null);
        // What the first apply writes on Windows; the second apply must not take it as the original.
        key.SetValue("SystemResponsiveness", 10, RegistryValueKind.DWord);
        var competitive = await engine.ApplyCompetitiveModeAsync(null);
        try
        {
            var backup = JsonSerializer.Deserialize<FensavanSafetyBackup>(File.ReadAllText(competitive.BackupPath!))!;
            Assert.Equal("20", backup.RegistryValues.Single(v => v.Name == "SystemResponsiveness").Value!.ToString());
            foreach (var name in new[] { "NetworkThrottlingIndex", "GPU Priority", "Priority", "Scheduling Category", "SFIO Priority", "GlobalUserDisabled" })
                Assert.Contains(backup.RegistryValues, v => v.Name == name);
            var restored = await engine.RestoreAsync(null);
            Assert.StartsWith("Backup lido: " + competitive.BackupPath, restored.LogLines[0]);
        }
        finally
        {
            File.Delete(stable.BackupPath!);
            File.Delete(competitive.BackupPath!);
            if (was == null) key.DeleteValue("SystemResponsiveness", false);
            else key.SetValue("SystemResponsiveness", was);
        }
    }

    [Fact]
    public async Task FrameMetrics_NeedAGame_AndComeFromPresentMonFrameTimes()
    {
        var noGame = new FensavanSnapshot("cpu", "gpu", "", 0, 0, 0, 0, 0, 0, 0, 100, []);
        Assert.False((await new FensavanFpsEngine().CaptureFrameMetricsAsync(noGame, 1)).IsReal);

        // Nine 10 ms frames and one 40 ms frame: mean 13 ms (77 FPS), slowest 1% is the 40 ms frame (25 FPS).
        var csv = new[] { "Application,ProcessID,FrameTime" }.Concat(Enumerable.Repeat("cs2.exe,42,10.0", 9)).Append("cs2.exe,42,40.0").ToArray();
        var metrics = FensavanFpsEngine.ParsePresentMonCsv("CS2", csv).Metrics;
        Assert.True(metrics.IsReal);
        Assert.Equal((77, 13.0, 25), (metrics.Fps, metrics.FrameTimeMs, metrics.OnePercentLow));
        Assert.False(FensavanFpsEngine.ParsePresentMonCsv("CS2", ["Application,ProcessID", "cs2.exe,42"]).Succeeded);
    }
}
