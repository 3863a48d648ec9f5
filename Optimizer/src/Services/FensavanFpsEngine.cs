using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

/// <summary>
/// FPS engine of the FPS Boost Center: reads the machine, backs up what a profile changes before
/// applying it through OptimizationService, restores the newest backup (which keeps the values from
/// before the first apply since the last successful restore), and measures real frame
/// times with the official PresentMon.
/// </summary>
public sealed class FensavanFpsEngine
{
    private static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private static readonly string BackupDir = Path.Combine(BaseDir, "backups");
    private static readonly string ToolsDir = Path.Combine(BaseDir, "tools", "PresentMon");
    private static readonly string PresentMonExe = Path.Combine(ToolsDir, "PresentMon.exe");
    private const string BackupPattern = "fps_engine_*.json";
    /// <summary>Holds the file name of the backup the last successful restore read.</summary>
    private static readonly string RestoredMarker = Path.Combine(BaseDir, "fps_engine_restored.txt");
    private const string PresentMonReleasesPage = "https://github.com/GameTechDev/PresentMon/releases";
    private const string PresentMonReleaseUrl = "https://github.com/GameTechDev/PresentMon/releases/download/v2.3.0/PresentMon-2.3.0-x64.exe";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Profiles[0] is what BOOST FPS applies; [1] is the competitive mode and [2] the stable FPS mode.</summary>
    public static IReadOnlyList<FensavanProfile> Profiles { get; } =
    [
        new("Boost FPS", "Plano de alto desempenho, apps de fundo fechados, memoria liberada e prioridade alta no jogo.", true, true, true, false, ProcessPriorityClass.High),
        new("Competitivo", "Boost FPS com registro de baixa latencia (SystemResponsiveness/NetworkThrottlingIndex).", true, true, true, true, ProcessPriorityClass.High),
        new("FPS Estavel", "Alto desempenho e baixa latencia sem fechar apps, prioridade acima do normal no jogo.", true, false, true, true, ProcessPriorityClass.AboveNormal)
    ];

    /// <summary>Known games by the process names they run under (ProcessName, without .exe).</summary>
    private static readonly FensavanGame[] KnownGames =
    [
        new("Counter-Strike 2", ["cs2"]),
        new("Valorant", ["VALORANT-Win64-Shipping"]),
        new("Fortnite", ["FortniteClient-Win64-Shipping"]),
        new("GTA V", ["GTA5"]),
        new("FiveM", ["FiveM"]),
        new("Apex Legends", ["r5apex"]),
        new("PUBG", ["TslGame"]),
        new("League of Legends", ["League of Legends"]),
        new("Call of Duty", ["cod", "ModernWarfare"]),
        new("Rainbow Six Siege", ["RainbowSix"]),
        new("Rust", ["RustClient"]),
        new("Escape from Tarkov", ["EscapeFromTarkov"]),
        new("Roblox", ["RobloxPlayerBeta"]),
        new("Minecraft", ["Minecraft.Windows"])
    ];

    private static readonly RegistrySpec[] LowLatencySpecs =
    [
        new("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness"),
        new("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex"),
        new("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority"),
        new("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority"),
        new("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category"),
        new("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "SFIO Priority")
    ];

    private static readonly RegistrySpec[] BackgroundAppSpecs =
    [
        new("HKCU", Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled"),
        new("HKCU", Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle")
    ];

    private readonly OptimizationService _optimizer = new();

    public FensavanSnapshot GetSnapshot()
    {
        var hw = HardwareMonitor.Instance;
        string cpu = hw.GetProcessorName(), gpu = hw.GetGpuName();
        var (totalRam, availableRam) = hw.GetRamInfo();
        int cpuUse = Percent(hw.GetCpuUsagePercent());
        int ramUse = Percent(hw.GetRamUsagePercent());
        if (ramUse < 0 && totalRam > 0) ramUse = (int)Math.Round((totalRam - availableRam) * 100.0 / totalRam);
        var (driveTotal, driveFree) = hw.GetDriveInfo();
        int driveUse = driveTotal > 0 ? (int)Math.Round((driveTotal - driveFree) * 100.0 / driveTotal) : -1;
        int temperature = hw.GetTemperatureCelsius();
        return new FensavanSnapshot(cpu, gpu, VendorSummary(cpu, gpu), cpuUse, ramUse, driveUse, temperature,
            hw.GetCpuCurrentFrequencyMHz(), totalRam, availableRam, ScoreOf(cpuUse, ramUse, driveUse, temperature), DetectRunningGames());
    }

    /// <summary>
    /// 100 minus the load past a comfortable level on each reading; a reading of -1 (the monitor
    /// could not read it) takes nothing off, so a missing sensor never lowers the score.
    /// </summary>
    internal static int ScoreOf(int cpuPercent, int ramPercent, int drivePercent, int temperatureCelsius)
    {
        static double Over(int value, int comfortable, double weight) => value > comfortable ? (value - comfortable) * weight : 0;
        double score = 100 - Over(cpuPercent, 30, 0.5) - Over(ramPercent, 50, 0.6) - Over(drivePercent, 85, 1.0) - Over(temperatureCelsius, 70, 1.0);
        return (int)Math.Round(Math.Clamp(score, 0, 100));
    }

    public FensavanRuntimeStatus GetRuntimeStatus(FensavanSnapshot snapshot)
    {
        bool presentMon = SystemCompatibility.IsWindows && File.Exists(PresentMonExe);
        string presentMonText = presentMon ? "PresentMon pronto: " + PresentMonExe
            : SystemCompatibility.IsWindows ? "PresentMon nao instalado: use o botao PRESENTMON."
            : SystemCompatibility.CompatibleSkip("PresentMon requer Windows.");
        bool game = snapshot.RunningGames.Count > 0;
        bool admin = SystemCompatibility.IsAdmin;
        return new FensavanRuntimeStatus(presentMon, presentMonText,
            game, game ? "Jogo detectado: " + string.Join(", ", snapshot.RunningGames.Select(g => g.Name)) : "Nenhum jogo conhecido aberto.",
            admin, admin ? "Administrador: sim" : "Administrador: nao (ajustes de sistema podem ser ignorados)");
    }

    public Task<FensavanEngineResult> ApplyCompetitiveModeAsync(IProgress<string>? progress) => ApplyProfileAsync(Profiles[1], progress);

    public Task<FensavanEngineResult> ApplyStableFpsModeAsync(IProgress<string>? progress) => ApplyProfileAsync(Profiles[2], progress);

    /// <summary>
    /// Writes the safety backup first and applies nothing when it cannot be written; then runs the
    /// profile's switches in order and raises the priority of the running games.
    /// </summary>
    public async Task<FensavanEngineResult> ApplyProfileAsync(FensavanProfile profile, IProgress<string>? progress)
    {
        var log = new List<string>();
        var succeeded = false;
        void Step(string line) { log.Add(line); progress?.Report(line); Logger.LogEntry("FPS Engine", line); }
        void Result(string line) { succeeded |= line.StartsWith("OK:", StringComparison.Ordinal); Step(line); }

        Step("Perfil " + profile.Name + ": criando backup de seguranca...");
        string backupPath;
        try
        {
            backupPath = await WriteBackupAsync(profile);
            Step("OK: backup salvo em " + backupPath);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Step("IGNORADO: backup nao pode ser criado (" + ex.Message + "); nenhum ajuste aplicado.");
            return new FensavanEngineResult(false, log);
        }

        await Task.Run(() =>
        {
            if (profile.UseHighPerformancePower) Result(Line(_optimizer.SetHighPerformancePowerPlan(), "Plano de energia alto desempenho"));
            if (profile.CloseBackgroundApps)
            {
                Result(Line(_optimizer.DisableBackgroundApps()));
                _optimizer.StopGamingBackgroundProcesses();
                Step("OK: encerramento de apps de fundo executado (sistema, Discord, launchers e jogos preservados).");
            }
            if (profile.FreeMemory)
            {
                _optimizer.FreeMemory();
                Step("OK: memoria liberada.");
            }
            if (profile.LowLatencyRegistry) Result(Line(_optimizer.OptimizeGameResponsiveness()));
            Result(ApplyGamePriority(profile.GamePriority));
        });
        // Only the steps' own results count; the backup and the fixed lines are only logged.
        return new FensavanEngineResult(succeeded, log, backupPath);
    }

    public async Task<FensavanEngineResult> RestoreAsync(IProgress<string>? progress)
    {
        var log = new List<string>();
        var succeeded = false;
        void Step(string line) { log.Add(line); progress?.Report(line); Logger.LogEntry("FPS Engine", line); }
        void Result(string line) { succeeded |= line.StartsWith("OK:", StringComparison.Ordinal); Step(line); }

        string? path = null;
        FensavanSafetyBackup? backup;
        try
        {
            path = NewestBackupPath();
            backup = ReadBackup(path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Step("IGNORADO: backup ilegivel " + path + " (" + ex.Message + ").");
            return new FensavanEngineResult(false, log, path);
        }
        if (backup == null)
        {
            Step("IGNORADO: nenhum backup do FPS Engine encontrado em " + BackupDir + ".");
            return new FensavanEngineResult(false, log);
        }

        Step($"Backup lido: {path} ({backup.RegistryValues.Count} valor(es) de registro, criado em {backup.CreatedAt:dd/MM/yyyy HH:mm}).");
        foreach (var item in backup.RegistryValues) Result(RestoreValue(item));

        if (string.IsNullOrWhiteSpace(backup.ActivePowerScheme))
            Step("IGNORADO: plano de energia nao registrado no backup.");
        else if (!SystemCompatibility.IsWindows || !SystemCompatibility.CommandExists("powercfg"))
            Step("IGNORADO: " + SystemCompatibility.CompatibleSkip("powercfg para restaurar o plano " + backup.ActivePowerScheme));
        else
            Result(Line((await RunAsync("powercfg", "/setactive " + backup.ActivePowerScheme, 15)).Ok, "Plano de energia restaurado: " + backup.ActivePowerScheme));
        // The next apply starts a new safety point only once this one was restored.
        if (succeeded)
        {
            try { File.WriteAllText(RestoredMarker, Path.GetFileName(path)); }
            catch (Exception ex) { Logger.Log(ex); }
        }
        return new FensavanEngineResult(succeeded, log, path);
    }

    public async Task<FensavanFrameMetrics> CaptureFrameMetricsAsync(FensavanSnapshot snapshot, int seconds)
    {
        var game = snapshot.RunningGames.FirstOrDefault();
        if (game == null) return FensavanFrameMetrics.Unavailable("FPS real: N/A. Nenhum jogo conhecido aberto; abra o jogo e teste de novo.");
        if (!SystemCompatibility.IsWindows) return FensavanFrameMetrics.Unavailable(SystemCompatibility.CompatibleSkip("captura de FPS com PresentMon requer Windows."));
        if (!File.Exists(PresentMonExe)) return FensavanFrameMetrics.Unavailable("FPS real: N/A. PresentMon nao instalado; use o botao PRESENTMON.");
        var processName = RunningProcessNames().FirstOrDefault(name => game.ProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase));
        if (processName == null) return FensavanFrameMetrics.Unavailable("FPS real: N/A. " + game.Name + " foi fechado antes da captura.");

        var csv = Path.Combine(Path.GetTempPath(), "fensavan_presentmon_" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            seconds = Math.Clamp(seconds, 1, 60);
            var run = await RunAsync(PresentMonExe, $"--process_name \"{processName}.exe\" --output_file \"{csv}\" --timed {seconds} --terminate_after_timed --stop_existing_session --session_name FensavanFps", seconds + 20);
            var result = File.Exists(csv)
                ? ParsePresentMonCsv(game.Name, File.ReadAllLines(csv))
                : PresentMonRunResult.Failed("FPS real: N/A. PresentMon nao gerou dados (" + (run.Ok ? "sem quadros" : run.Output.Trim()) + "); rode o app como administrador.");
            if (!result.Succeeded) Logger.LogEntry("FPS Engine", result.Error, level: "WARN");
            return result.Metrics;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return FensavanFrameMetrics.Unavailable("FPS real: N/A. Captura do PresentMon falhou: " + ex.Message);
        }
        finally
        {
            try { File.Delete(csv); } catch (Exception ex) { Logger.Log(ex); }
        }
    }

    /// <summary>
    /// Reads the frame time column of a PresentMon CSV (MsBetweenPresents in 1.x and --v1_metrics,
    /// FrameTime in 2.x): FPS is 1000 over the mean frame time, and the 1% low is 1000 over the mean
    /// of the slowest 1% of frames (at least one frame).
    /// </summary>
    internal static PresentMonRunResult ParsePresentMonCsv(string gameName, IReadOnlyList<string> lines)
    {
        if (lines.Count == 0) return PresentMonRunResult.Failed("FPS real: N/A. CSV do PresentMon vazio.");
        var header = lines[0].Split(',').Select(h => h.Trim()).ToArray();
        int column = Array.FindIndex(header, h => h is "MsBetweenPresents" or "FrameTime");
        if (column < 0) return PresentMonRunResult.Failed("FPS real: N/A. CSV do PresentMon sem coluna de frame time.");

        var frames = new List<double>();
        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split(',');
            if (cells.Length > column && double.TryParse(cells[column], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms > 0)
                frames.Add(ms);
        }
        if (frames.Count == 0) return PresentMonRunResult.Failed("FPS real: N/A. PresentMon nao registrou quadros de " + gameName + ".");

        double mean = frames.Average();
        double slowest = frames.OrderByDescending(ms => ms).Take(Math.Max(1, frames.Count / 100)).Average();
        return PresentMonRunResult.Ok(new FensavanFrameMetrics(true, gameName, (int)Math.Round(1000 / mean), mean, (int)Math.Round(1000 / slowest),
            $"Medido com PresentMon: {frames.Count} quadros."));
    }

    public async Task<FensavanEngineResult> InstallOrUpdatePresentMonOfficialAsync(IProgress<string>? progress)
    {
        var log = new List<string>();
        void Step(string line) { log.Add(line); progress?.Report(line); Logger.LogEntry("FPS Engine", line); }
        try
        {
            Step("Baixando PresentMon oficial: " + PresentMonReleaseUrl);
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("FensavanTweaks");
            var bytes = await client.GetByteArrayAsync(PresentMonReleaseUrl);
            // A Windows executable starts with "MZ"; anything else (an error page) is not installed.
            if (bytes.Length < 2 || bytes[0] != 'M' || bytes[1] != 'Z')
            {
                Step("IGNORADO: o arquivo baixado nao e um executavel do PresentMon.");
                return new FensavanEngineResult(false, log);
            }
            Directory.CreateDirectory(ToolsDir);
            File.WriteAllBytes(PresentMonExe, bytes);
            Step("OK: PresentMon instalado em " + PresentMonExe);
            return new FensavanEngineResult(true, log);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            Step("IGNORADO: download do PresentMon falhou (" + ex.GetBaseException().Message + ").");
            return new FensavanEngineResult(false, log);
        }
    }

    public FensavanEngineResult TryInstallPresentMonFromDownloads()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try
        {
            var source = Directory.Exists(downloads)
                ? new DirectoryInfo(downloads).GetFiles("PresentMon*.exe").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                : null;
            if (source == null) return new FensavanEngineResult(false, ["IGNORADO: nenhum PresentMon*.exe encontrado em " + downloads + "."]);
            Directory.CreateDirectory(ToolsDir);
            source.CopyTo(PresentMonExe, true);
            return new FensavanEngineResult(true, ["OK: PresentMon importado de " + source.FullName + " para " + PresentMonExe]);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new FensavanEngineResult(false, ["IGNORADO: importacao do PresentMon falhou (" + ex.Message + ")."]);
        }
    }

    public void OpenPresentMonDownloadPage() => OpenWithShell(PresentMonReleasesPage);

    public void OpenPresentMonFolder()
    {
        try { Directory.CreateDirectory(ToolsDir); }
        catch (Exception ex) { Logger.Log(ex); }
        OpenWithShell(ToolsDir);
    }

    private static void OpenWithShell(string target)
    {
        if (!SystemCompatibility.IsWindows)
        {
            Logger.Log(SystemCompatibility.CompatibleSkip("abrir " + target));
            return;
        }
        try { using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log(ex); }
    }

    /// <summary>
    /// While the newest backup has not been restored, the new one keeps its values and power plan
    /// and reads only the values it lacks, so RESTORE returns to the state from before the first
    /// of these applies.
    /// </summary>
    private async Task<string> WriteBackupAsync(FensavanProfile profile)
    {
        var specs = (profile.LowLatencyRegistry ? LowLatencySpecs : []).Concat(profile.CloseBackgroundApps ? BackgroundAppSpecs : []);
        var newest = NewestBackupPath();
        var open = newest != null && Path.GetFileName(newest) != (File.Exists(RestoredMarker) ? File.ReadAllText(RestoredMarker) : null) ? ReadBackup(newest) : null;
        var kept = open?.RegistryValues ?? [];
        var backup = new FensavanSafetyBackup
        {
            CreatedAt = DateTime.Now,
            ActivePowerScheme = string.IsNullOrEmpty(open?.ActivePowerScheme) ? await ReadActivePowerSchemeAsync() : open!.ActivePowerScheme,
            RegistryValues = [.. kept, .. specs.Where(s => !kept.Any(v => v.RootName == s.RootName && v.Path == s.Path && v.Name == s.Name)).Select(ReadValue)]
        };
        Directory.CreateDirectory(BackupDir);
        var path = Path.Combine(BackupDir, "fps_engine_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(backup, JsonOptions));
        return path;
    }

    private static string? NewestBackupPath() => Directory.Exists(BackupDir)
        ? Directory.GetFiles(BackupDir, BackupPattern).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).FirstOrDefault()
        : null;

    private static FensavanSafetyBackup? ReadBackup(string? path) => path == null ? null : JsonSerializer.Deserialize<FensavanSafetyBackup>(File.ReadAllText(path));

    private static async Task<string> ReadActivePowerSchemeAsync()
    {
        if (!SystemCompatibility.IsWindows || !SystemCompatibility.CommandExists("powercfg")) return string.Empty;
        var run = await RunAsync("powercfg", "/getactivescheme", 15);
        var guid = Regex.Match(run.Output, @"[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}");
        return run.Ok && guid.Success ? guid.Value : string.Empty;
    }

    private static RegistryValueBackup ReadValue(RegistrySpec spec)
    {
        try
        {
            using var key = spec.Root.OpenSubKey(spec.Path, false);
            var value = key?.GetValue(spec.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (key != null && value != null)
                return new RegistryValueBackup(spec.RootName, spec.Path, spec.Name, value, key.GetValueKind(spec.Name).ToString(), true);
        }
        catch (Exception ex) { Logger.Log(ex); }
        return new RegistryValueBackup(spec.RootName, spec.Path, spec.Name, null, RegistryValueKind.Unknown.ToString(), false);
    }

    private static string RestoreValue(RegistryValueBackup item)
    {
        var label = item.RootName + "\\" + item.Path + "\\" + item.Name;
        var root = item.RootName == "HKLM" ? Registry.LocalMachine : item.RootName == "HKCU" ? Registry.CurrentUser : null;
        if (root == null) return "IGNORADO: raiz desconhecida em " + label;
        if (!SystemCompatibility.CanWriteRegistry(root)) return "IGNORADO: " + SystemCompatibility.CompatibleSkip(label);
        try
        {
            using var key = root.CreateSubKey(item.Path);
            if (!item.Existed)
            {
                key.DeleteValue(item.Name, false);
                return "OK: removido (nao existia antes) " + label;
            }
            var kind = Enum.TryParse(item.Kind, out RegistryValueKind parsed) ? parsed : RegistryValueKind.String;
            key.SetValue(item.Name, FromJson(item.Value, kind)!, kind);
            return "OK: restaurado " + label;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return "IGNORADO: " + label + " (" + ex.Message + ")";
        }
    }

    /// <summary>Values read back from the JSON backup arrive as JsonElement and are turned into the registry kind they had.</summary>
    private static object? FromJson(object? value, RegistryValueKind kind) => value is not JsonElement e ? value : kind switch
    {
        RegistryValueKind.DWord => e.GetInt32(),
        RegistryValueKind.QWord => e.GetInt64(),
        RegistryValueKind.MultiString => e.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToArray(),
        RegistryValueKind.Binary => e.GetBytesFromBase64(),
        _ => e.GetString()
    };

    /// <summary>
    /// ProcessSafety lists the games too, because nothing may close them; raising their priority
    /// is this step's purpose, so only processes named in KnownGames are touched, never this app.
    /// </summary>
    private static string ApplyGamePriority(ProcessPriorityClass priority)
    {
        var gameNames = new HashSet<string>(KnownGames.SelectMany(g => g.ProcessNames), StringComparer.OrdinalIgnoreCase);
        int changed = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId || !gameNames.Contains(process.ProcessName)) continue;
                    process.PriorityClass = priority;
                    changed++;
                }
                catch (Exception ex) { Logger.Log(ex); }
            }
        }
        return changed > 0 ? $"OK: prioridade {priority} aplicada em {changed} processo(s) de jogo." : "IGNORADO: nenhum jogo conhecido aberto; prioridade mantida.";
    }

    private static IReadOnlyList<FensavanGame> DetectRunningGames()
    {
        var running = new HashSet<string>(RunningProcessNames(), StringComparer.OrdinalIgnoreCase);
        return KnownGames.Where(game => game.ProcessNames.Any(running.Contains)).ToArray();
    }

    private static List<string> RunningProcessNames()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try { names.Add(process.ProcessName); }
                catch { /* exited while listing */ }
            }
        }
        return names;
    }

    private static string VendorSummary(string cpu, string gpu)
    {
        static string Vendor(string name) =>
            new[] { "NVIDIA", "AMD", "Intel" }.FirstOrDefault(v => name.Contains(v, StringComparison.OrdinalIgnoreCase))
            ?? (name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ? "AMD" : "nao identificado");
        return "CPU " + Vendor(cpu) + " | GPU " + Vendor(gpu);
    }

    private static int Percent(float reading) => reading < 0 ? -1 : (int)Math.Round(Math.Min(reading, 100f));

    private static string Line(bool succeeded, string text) => (succeeded ? "OK: " : "IGNORADO: ") + text;

    private static string Line(OptimizationActionResult result) => Line(result.Succeeded, result.Message);

    private static async Task<(bool Ok, string Output)> RunAsync(string file, string arguments, int timeoutSeconds)
    {
        try
        {
            var (exitCode, output) = await Task.Run(() => ProcessRunner.Run(file, arguments, TimeSpan.FromSeconds(timeoutSeconds)));
            return (exitCode == 0, output);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return (false, ex.Message);
        }
    }
}
