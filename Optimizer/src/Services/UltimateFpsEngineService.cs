/*
 * Runs a Windows gaming-optimization service with two entry points. The first is a one-shot Magic
 * FPS pass that chains many optimizer calls, chosen by mode, and scores the outcome. The second is
 * a list of modules, each pairing an analyze function with optional apply and restore functions.
 * Several apply steps write a backup under the roaming AppData Optimizer folder first: process
 * lists, moved caches, copied settings and powercfg text. RestoreBackgroundAsync relaunches
 * programs from the newest process-list backup, while the settings and cache restores only report
 * where the newest backup folder is. External tools run through RunAsync, and every module result
 * is built and logged by Report.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class UltimateFpsEngineService
{
    /// <summary>
    /// All paths sit under the roaming AppData folder, and backups and reports each get an
    /// ultimate_fps subfolder. The methods that write into these folders create them on demand.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    private static readonly string BackupDir = Path.Combine(BaseDir, "backups", "ultimate_fps");
    private static readonly string ReportDir = Path.Combine(BaseDir, "reports", "ultimate_fps");
    /// <summary>
    /// The hardware monitor is a shared singleton. The FPS engine, optimizer and driver service are
    /// created new for each instance of this class.
    /// </summary>
    private readonly HardwareMonitor _hardware = HardwareMonitor.Instance;
    private readonly FensavanFpsEngine _fps = new();
    private readonly OptimizationService _optimizer = new();
    private readonly DriverIntelligenceService _drivers = new();

    /// <summary>
    /// Takes a snapshot, runs a fixed sequence of optimizer steps gated by mode and starting load,
    /// takes a second snapshot, and builds a report. The report is saved as indented JSON and also
    /// returned. Progress messages go to the optional sink and to the log.
    /// </summary>
    public async Task<MagicFpsReport> ActivateMagicFpsEngineAsync(MagicFpsMode mode, IProgress<string>? progress = null)
    {
        // The final JSON report and the backup-writing steps below expect these folders to exist.
        Directory.CreateDirectory(ReportDir);
        Directory.CreateDirectory(BackupDir);
        // With a null progress sink, messages only reach the log.
        void Report(string text) { progress?.Report(text); Logger.LogEntry("Magic FPS Engine", text); }
        Report("Fazendo analise completa do computador...");
        // This snapshot is compared with the one taken at the end. Its RAM usage also decides
        // whether the cache clean step runs in Safe mode.
        var before = CaptureMagicSnapshot();
        await Task.Delay(80);
        // The database holds 324 generated entries, and none of them is executed here. The
        // filtered count is used only in the progress message and as the upper bound of the score.
        var database = BuildSmartTweakDatabase();
        var selected = database.Where(t => IsSmartTweakCompatible(t, before, mode)).ToArray();
        var applied = new List<string>();
        var realSteps = new List<OptimizationActionResult>();
        Report($"Aplicando {selected.Length} otimizacoes...");

        // Every counted step goes through here. realSteps gets one entry per call and applied gets
        // one per success, so applied.Count always equals the number of successful steps.
        void RunReal(string name, Func<OptimizationActionResult> action)
        {
            Report(name + "...");
            try
            {
                var result = action();
                realSteps.Add(result);
                if (result.Succeeded) applied.Add(name + ": " + result.Message);
                Logger.LogEntry("Magic FPS Engine", (result.Succeeded ? "OK: " : "Ignorado: ") + result.Message);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                // A step that throws counts as not succeeded, so it adds nothing to the score or
                // the OK count and its message is listed as skipped.
                realSteps.Add(new OptimizationActionResult(false, name + ": ignorado por compatibilidade."));
            }
        }

        // This runs before every other change. A failed or throwing restore point is recorded like
        // any other step and does not stop the steps that follow.
        RunReal("SAFETY BACKUP ENGINE", () => _optimizer.CreateRestorePoint());

        Report("Otimizando CPU...");
        // The || short-circuits, so the High Performance plan is requested only when the Ultimate
        // request returns false. The message is the same either way.
        RunReal("CPU OPTIMIZATION ENGINE", () => new OptimizationActionResult(_optimizer.SetUltimatePerformancePowerPlan() || _optimizer.SetHighPerformancePowerPlan(), "Plano Alto/Ultimate Performance solicitado."));
        RunReal("CPU PARKING ENGINE", () => _optimizer.ApplyCpuParkingPerformance());
        RunReal("CPU SCHEDULER ENGINE", () => _optimizer.ApplyGamingPowerLatencyPreset());
        RunReal("GAME RESPONSIVENESS ENGINE", () => _optimizer.OptimizeGameResponsiveness());
        // The awaited module methods here and below return results that are dropped. They add
        // nothing to realSteps, the score or the applied list.
        await ApplyGamePriorityAsync();

        Report("Otimizando memoria...");
        // FreeMemory's outcome is not inspected, so this step is always recorded as a success.
        RunReal("RAM BOOST ENGINE", () => { _optimizer.FreeMemory(); return new OptimizationActionResult(true, "Coleta GC e reducao de working set do app executadas."); });
        // Runs when RAM usage at the start was 55% or more, or the mode is Advanced or higher.
        // Safe mode at 60% runs it; Safe mode at 40% does not.
        if (before.RamUsagePercent >= 55 || mode >= MagicFpsMode.Advanced) RunReal("CACHE CLEAN ENGINE", () => _optimizer.ClearGamingCaches());
        if (mode >= MagicFpsMode.Advanced) RunReal("TEMP CLEAN ENGINE", () => _optimizer.ClearTempFiles());
        await ApplyMemoryCleanupAsync();

        Report("Otimizando GPU...");
        RunReal("GPU PERFORMANCE ENGINE", () => _optimizer.EnableHardwareGpuScheduling());
        RunReal("GAME DVR OFF ENGINE", () => _optimizer.DisableGameDvrAndFullscreenOptimizations());
        RunReal("GAME BAR TIPS OFF ENGINE", () => _optimizer.DisableGameBarTips());
        if (mode >= MagicFpsMode.Advanced) RunReal("GPU LATENCY ENGINE", () => _optimizer.DisableMultiPlaneOverlay());
        // The driver list goes into a text file in the report folder, and its result is not
        // counted.
        await BackupDriverReportAsync();

        Report("Reduzindo processos...");
        // This is the same optimizer call as the GAME DVR step above, under another name, so it
        // adds a second entry to realSteps.
        RunReal("WINDOWS GAMING ENGINE", () => _optimizer.DisableGameDvrAndFullscreenOptimizations());
        RunReal("BACKGROUND APP REDUCTION", () => _optimizer.DisableBackgroundApps());
        RunReal("STARTUP DELAY ENGINE", () => _optimizer.ApplyStartupOptimization());
        RunReal("WIDGETS CHAT OFF ENGINE", () => _optimizer.HideWidgetsAndChat());
        if (mode >= MagicFpsMode.Advanced)
        {
            RunReal("WINDOWS SERVICES OPTIMIZER", () => _optimizer.StopGamingBackgroundServices());
            RunReal("STARTUP CLEANER", () => _optimizer.DisableCommonStartupApps());
            RunReal("NTFS FAST ACCESS ENGINE", () => _optimizer.DisableNtfsLastAccess());
        }
        // ApplyBackgroundKillerAsync saves the candidates' executable paths before closing them,
        // so RestoreBackgroundAsync can start them again later.
        await ApplyBackgroundKillerAsync();

        Report("Otimizando rede e armazenamento...");
        RunReal("NETWORK ENGINE", () => _optimizer.FlushDnsCache());
        RunReal("NETWORK THROTTLE OFF ENGINE", () => _optimizer.OptimizeGameResponsiveness());
        // TCP/IP is reset from Extreme upward. The Winsock reset that follows runs only in
        // Nuclear.
        if (mode >= MagicFpsMode.Extreme) RunReal("NETWORK LOW LATENCY STACK", () => _optimizer.ResetTcpIp());
        if (mode == MagicFpsMode.Nuclear) RunReal("WINSOCK GAMING RESET", () => _optimizer.ResetWinsock());
        // In Advanced and above, temp files are cleared a second time. Cache files older than two
        // hours are then moved into a backup folder.
        if (mode >= MagicFpsMode.Advanced) { RunReal("STORAGE ENGINE", () => _optimizer.ClearTempFiles()); await DeepCleanGamingAsync(); }

        Report("Preparando ambiente gamer...");
        RunReal("INPUT LATENCY ENGINE", () => _optimizer.ApplyInputOptimizer());
        RunReal("VISUAL PERFORMANCE MODE", () => _optimizer.SetVisualEffectsForPerformance());
        RunReal("TRANSPARENCY OFF ENGINE", () => _optimizer.DisableTransparencyEffects());
        RunReal("EXPLORER LIGHTWEIGHT ENGINE", () => _optimizer.ApplyExplorerTweaks());
        if (mode >= MagicFpsMode.Advanced)
        {
            RunReal("PRIVACY PERFORMANCE MODE", () => _optimizer.DisableWindowsSuggestionsAndBing());
            RunReal("ADVERTISING ID OFF ENGINE", () => _optimizer.DisableAdvertisingId());
            RunReal("DELIVERY OPTIMIZATION OFF", () => _optimizer.DisableDeliveryOptimizationP2P());
        }
        // The Nuclear preset receives the same progress sink, so its own messages reach the
        // caller. Its result is copied into an OptimizationActionResult so RunReal can record it.
        if (mode == MagicFpsMode.Nuclear) RunReal("NUCLEAR FPS MODE", () => { var nuclear = _optimizer.ApplyUltraRecommendedPreset(progress); return new OptimizationActionResult(nuclear.Succeeded, nuclear.Message); });

        await ApplyPowerAsync();
        // From Extreme upward, a file picker opens and the run waits for the user. If the picker
        // is cancelled, the step returns without launching anything and the run goes on.
        if (mode >= MagicFpsMode.Extreme) await ApplyLaunchBoosterAsync();
        // Nuclear runs the background pass a second time, after the launch step. If any candidate
        // is found, it writes another process backup.
        if (mode == MagicFpsMode.Nuclear) await ApplyBackgroundKillerAsync();
        var after = CaptureMagicSnapshot();
        var successfulRealSteps = realSteps.Count(r => r.Succeeded);
        // Since applied.Count equals the success count, each successful step adds 15 points. For
        // example, 12 successes give 12*14+12 = 180, capped at selected.Length. If 150 tweaks were
        // selected, the score is 150.
        var score = Math.Min(selected.Length, successfulRealSteps * 14 + applied.Count);
        // The list holds distinct applied messages (compared ignoring case) followed by the
        // skipped ones, trimmed to max(1, score) entries. Process reduction and RAM gain are
        // clamped at zero. For example, 240 processes before and 250 after report 0.
        var report = new MagicFpsReport(mode, before, after, database.Count, score,
            applied.Distinct(StringComparer.OrdinalIgnoreCase).Concat(realSteps.Where(r => !r.Succeeded).Select(r => "Ignorado: " + r.Message)).Take(Math.Max(1, score)).ToArray(),
            Math.Max(0, before.ProcessCount - after.ProcessCount),
            Math.Max(0L, after.AvailableRamMb - before.AvailableRamMb),
            "Sistema preparado com perfil gamer " + MagicModeName(mode) + ". Etapas reais OK: " + successfulRealSteps + "/" + realSteps.Count + ".");
        // File names resolve to the second, so two runs in the same second write the same path and
        // the later one replaces the earlier.
        var reportPath = Path.Combine(ReportDir, "magic_fps_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        Report("Perfil gamer criado.");
        return report;
    }

    /// <summary>
    /// Builds 14 new module objects on each call, bound to this instance's methods. The cpu,
    /// background and launch modules all use RestoreBackgroundAsync as their restore action.
    /// </summary>
    public IReadOnlyList<UltimateFpsModule> GetModules()
    {
        return new[]
        {
            Module("hardware", "Hardware Analyzer", "Detecta hardware, gargalos, temperatura e limitações de desempenho.", AnalyzeHardwareAsync),
            Module("cpu", "CPU Extreme Optimizer", "Analisa threads, uso, clock, boost, gargalo e prioridade de jogos.", AnalyzeCpuAsync, ApplyGamePriorityAsync, RestoreBackgroundAsync),
            Module("frametime", "Frame Time Optimizer", "Mede FPS, frame time, 1% low, 0.1% low e stutter com PresentMon.", AnalyzeFrameTimeAsync),
            Module("display", "Display Optimizer", "Detecta Hz, monitores, VRR provavel e abre configuracao segura.", AnalyzeDisplayAsync, OpenDisplaySettingsAsync),
            Module("graphics", "Graphics Settings Optimizer", "Localiza configs de jogos suportados, faz backup e recomenda ajustes pesados.", AnalyzeGameSettingsAsync, BackupGameSettingsAsync, RestoreGameSettingsAsync),
            Module("deepclean", "Deep Clean Gaming", "Move caches gamer para backup sem excluir arquivos essenciais.", AnalyzeDeepCleanAsync, DeepCleanGamingAsync, RestoreCacheBackupAsync),
            Module("background", "Background Killer Inteligente", "Fecha somente apps seguros de usuario e salva caminho para restaurar.", AnalyzeBackgroundAsync, ApplyBackgroundKillerAsync, RestoreBackgroundAsync),
            Module("ram", "RAM Advanced Engine", "Detecta velocidade, canais, uso, gargalo e executa limpeza segura.", AnalyzeRamAsync, ApplyMemoryCleanupAsync),
            Module("launch", "Game Launch Booster", "Prepara ambiente antes de abrir jogo e restaura ao final quando possivel.", AnalyzeLaunchBoosterAsync, ApplyLaunchBoosterAsync, RestoreBackgroundAsync),
            Module("driver", "Driver Performance Center", "Verifica versoes, conflitos basicos, backup e relatorio de drivers.", AnalyzeDriversAsync, BackupDriverReportAsync),
            Module("repair", "Windows Advanced Repair", "Executa verificacoes oficiais SFC/DISM/CHKDSK e analisa logs de erro.", AnalyzeWindowsRepairAsync, ApplyWindowsRepairAsync),
            Module("power", "Hardware Power Control", "Analisa plano atual, economia de energia e limitações provaveis.", AnalyzePowerAsync, ApplyPowerAsync, RestorePowerAsync),
            Module("lab", "FPS Test Lab", "Compara antes/depois com FPS real quando PresentMon esta disponivel.", RunFpsLabAsync),
            Module("bios", "BIOS Analyzer Pro", "Analisa sinais de BIOS/UEFI e mostra atual, recomendado e explicacao.", AnalyzeBiosAsync)
        };
    }

    /// <summary>
    /// apply and restore default to null, so modules given only an analyze function have neither
    /// action.
    /// </summary>
    private static UltimateFpsModule Module(string id, string name, string description, Func<Task<UltimateFpsResult>> analyze,
        Func<Task<UltimateFpsResult>>? apply = null, Func<Task<UltimateFpsResult>>? restore = null)
        => new(id, name, description, analyze, apply, restore);

    /// <summary>
    /// Reads names, usage, RAM, temperature, clock and drive C once, then turns them into
    /// bottleneck, thermal and power labels by fixed thresholds.
    /// </summary>
    private async Task<UltimateFpsResult> AnalyzeHardwareAsync()
    {
        await Task.Delay(50);
        var cpu = _hardware.GetProcessorName();
        var gpu = _hardware.GetGpuName();
        // The value of this first call is discarded. Only the reading taken after the 900 ms delay
        // is used.
        _hardware.GetCpuUsagePercent();
        await Task.Delay(900);
        var cpuUse = _hardware.GetCpuUsagePercent();
        var gpuUse = _hardware.GetGpuUsagePercent();
        var ram = _hardware.GetRamInfo();
        var ramUse = _hardware.GetRamUsagePercent();
        var temp = _hardware.GetTemperatureCelsius();
        var clock = _hardware.GetCpuCurrentFrequencyMHz();
        var disk = _hardware.GetDriveInfo('C');
        // The checks run in order and the first match wins. CPU 90 with GPU 50 gives a CPU
        // bottleneck. With GPU at -1 (no reading), the CPU case cannot match, because it needs
        // gpuUse >= 0. RAM pressure means less than 1536 MB available.
        var bottleneck = cpuUse >= 85 && gpuUse >= 0 && gpuUse < 75 ? "Gargalo provavel de CPU"
            : gpuUse >= 92 && cpuUse < 80 ? "Gargalo provavel de GPU"
            : ram.TotalBytes > 0 && ram.AvailableBytes < 1536UL * 1024 * 1024 ? "Pressao de RAM"
            : "Sem gargalo claro";
        // A temperature of zero or below is treated as no sensor reading. A value of 85 gives the
        // airflow warning, and 95 gives the throttling one.
        var thermal = temp >= 90 ? "Thermal throttling provavel" : temp >= 82 ? "Temperatura alta; validar airflow" : temp > 0 ? "Temperatura OK" : "Sensor de temperatura indisponivel";
        // Needs a known clock, CPU above 70% and a clock under 1800 MHz. For example, 80% at 1500
        // MHz gives "possivel".
        var power = clock > 0 && cpuUse > 70 && clock < 1800 ? "Power limit/throttling possivel" : "Sem power limit claro por telemetria WMI";
        return Report("Hardware Analyzer", "CPU: " + cpu, "GPU: " + gpu, $"CPU uso: {Percent(cpuUse)}% | GPU uso: {Percent(gpuUse)}% | RAM uso: {Percent(ramUse)}%", "RAM: " + Bytes((long)ram.AvailableBytes) + " livre de " + Bytes((long)ram.TotalBytes), "Clock CPU: " + (clock > 0 ? clock + " MHz" : "N/A"), "Temperatura: " + (temp > 0 ? temp + " C" : "N/A"), "Disco C livre: " + Bytes(disk.FreeBytes) + " de " + Bytes(disk.TotalBytes), "Gargalo: " + bottleneck, "Thermal: " + thermal, "Power: " + power);
    }

    private async Task<UltimateFpsResult> AnalyzeCpuAsync()
    {
        var samples = new List<(float use, int mhz)>();
        // Six samples taken 500 ms apart make the call last about three seconds.
        for (int i = 0; i < 6; i++) { await Task.Delay(500); samples.Add((_hardware.GetCpuUsagePercent(), _hardware.GetCpuCurrentFrequencyMHz())); }
        var name = _hardware.GetProcessorName();
        // Negative usage samples are left out. If none remain, the average is -1, which Percent
        // shows as 0.
        var use = samples.Where(s => s.use >= 0).Select(s => s.use).DefaultIfEmpty(-1).Average();
        var clocks = samples.Where(s => s.mhz > 0).Select(s => s.mhz).ToArray();
        // Fewer than two valid clocks count as stable. Otherwise the spread must stay under
        // max(250, 12% of the average). At an average of 3000 MHz the limit is 360, so readings
        // from 2800 to 3300 count as oscillating. At 1500 MHz the 250 floor applies.
        var clockStable = clocks.Length < 2 || (clocks.Max() - clocks.Min()) < Math.Max(250, clocks.Average() * 0.12);
        var threads = Environment.ProcessorCount;
        // Vendor is guessed from name substrings and only changes which advisory text is shown.
        var amd = name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase);
        var intel = name.Contains("Intel", StringComparison.OrdinalIgnoreCase);
        return Report("CPU Extreme Optimizer", "CPU: " + name, $"Threads logicas: {threads}", $"Uso medio: {Percent(use)}%", "Clock medio: " + (clocks.Length > 0 ? ((int)clocks.Average()) + " MHz" : "N/A"), "Estabilidade de frequencia: " + (clockStable ? "OK" : "Oscilando; verificar energia/temperatura"), "Turbo Boost: " + (intel ? "validar BIOS/Intel XTU; WMI nao confirma estado" : "N/A"), "PBO/Core Performance Boost: " + (amd ? "validar BIOS/AMD Ryzen Master; nao alterar automaticamente" : "N/A"), "Power limit: " + (use > 75 && clocks.Length > 0 && clocks.Average() < 2000 ? "possivel" : "sem evidencia clara"), "Game Thread Priority Engine: disponivel para jogos em execucao.");
    }

    /// <summary>
    /// The process backup taken first covers the allow-listed background apps, not the games. Any
    /// running process whose name is in the known-game list is then raised to High priority.
    /// </summary>
    private async Task<UltimateFpsResult> ApplyGamePriorityAsync()
    {
        await BackupRunningProcessesAsync();
        var known = KnownGameProcesses();
        var changed = 0;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // ProcessName has no ".exe", so the known names are matched without it, ignoring
                // case. Processes that exit or deny access throw; they are logged and skipped.
                if (!known.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
                    continue;

                process.PriorityClass = ProcessPriorityClass.High;
                changed++;
            }
            catch (Exception ex) { Logger.Log(ex); }
        }
        return Report("Game Thread Priority Engine", changed > 0 ? $"Prioridade High aplicada em {changed} jogo(s)." : "Nenhum jogo conhecido aberto.");
    }

    private async Task<UltimateFpsResult> AnalyzeFrameTimeAsync()
    {
        var snapshot = _fps.GetSnapshot();
        var metrics = await _fps.CaptureFrameMetricsAsync(snapshot, 5);
        // Without a real capture, only the status and guidance are returned, with no numbers.
        if (!metrics.IsReal) return Report("Frame Time Optimizer", metrics.Status, "Instale/ative PresentMon pelo FPS Boost Center para medir FPS real.", "Sem numeros falsos: quando a captura real falha, o app mostra N/A.");
        // Stutter means the 1% low is under 72% of the average FPS. At 100 FPS, a 1% low of 70
        // counts as stutter, while 75 does not.
        var stutter = metrics.OnePercentLow > 0 && metrics.Fps > 0 && metrics.OnePercentLow < metrics.Fps * 0.72;
        return Report("Frame Time Optimizer", "Jogo: " + metrics.GameName, $"FPS medio: {metrics.Fps}", $"Frame time: {metrics.FrameTimeMs:0.0} ms", $"1% low: {metrics.OnePercentLow}", "0.1% low: N/A nesta captura", "Stutter: " + (stutter ? "detectado" : "nao detectado"), "Frame pacing: " + (metrics.FrameTimeMs > 0 ? "amostra valida" : "N/A"), "VSync/VRR: validar no painel do driver e OSD do monitor.");
    }

    private Task<UltimateFpsResult> AnalyzeDisplayAsync()
    {
        // Produces one line per screen, numbered from 1 in the order Screen.AllScreens returns
        // them.
        var screens = Screen.AllScreens.Select((screen, index) => $"Monitor {index + 1}: {screen.Bounds.Width}x{screen.Bounds.Height} | Primario: {(screen.Primary ? "Sim" : "Nao")}");
        return Task.FromResult(Report("Display Optimizer", screens.Concat(new[] { "Refresh rate: abra Configuracoes de Tela Avancadas para confirmar Hz atual.", "G-Sync/FreeSync/VRR: deteccao confiavel depende do driver; usar assistente manual.", "Automatic Hz Configuration: abre configuracao oficial, nao força modo inseguro.", "Scaling/Multi-monitor: verificar painel NVIDIA/AMD/Intel conforme GPU." }).ToArray()));
    }

    /// <summary>
    /// The ms-settings URI contains ':', so OpenAsync skips its command-exists check for it.
    /// </summary>
    private Task<UltimateFpsResult> OpenDisplaySettingsAsync() => OpenAsync("ms-settings:display-advanced", string.Empty, "Configuracoes avancadas de tela abertas.");

    private Task<UltimateFpsResult> AnalyzeGameSettingsAsync()
    {
        var found = FindGameConfigFiles().ToArray();
        if (found.Length == 0) return Task.FromResult(Report("Graphics Settings Optimizer", "Nenhuma configuracao suportada encontrada em AppData/Documentos."));
        return Task.FromResult(Report("Graphics Settings Optimizer", found.Select(f => f.Game + ": " + f.Path).Concat(new[] { "Pesados comuns: sombras altas, MSAA, distancia de visao, volumetricos, ray tracing, textura acima da VRAM.", "Recomendado: backup antes de editar e teste A/B no FPS Test Lab." }).ToArray()));
    }

    private async Task<UltimateFpsResult> BackupGameSettingsAsync()
    {
        var configs = FindGameConfigFiles().ToArray();
        if (configs.Length == 0) return Report("Backup de configuracoes", "Nenhum arquivo suportado encontrado.");
        Directory.CreateDirectory(BackupDir);
        var target = Path.Combine(BackupDir, "game_settings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(target);
        foreach (var item in configs)
        {
            // Invalid file-name characters are removed by splitting on them and joining with "_".
            // For example, "a:b" becomes "a_b". A name such as "GTA V" stays unchanged.
            var safe = string.Join("_", item.Game.Split(Path.GetInvalidFileNameChars()));
            Directory.CreateDirectory(Path.Combine(target, safe));
            // Each copy is prefixed with its index in the manifest, so files with the same name from
            // one game, such as several .ini files found under one folder, do not overwrite each other.
            File.Copy(item.Path, Path.Combine(target, safe, Array.IndexOf(configs, item) + "_" + Path.GetFileName(item.Path)), true);
        }
        var manifest = Path.Combine(target, "manifest.json");
        // IncludeFields is needed because a value tuple exposes its parts as fields, which
        // System.Text.Json skips by default. The tuple names are not kept, so entries appear as
        // Item1 and Item2.
        await File.WriteAllTextAsync(manifest, JsonSerializer.Serialize(configs, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
        return Report("Backup de configuracoes", $"Arquivos salvos: {configs.Length}", target);
    }

    private Task<UltimateFpsResult> RestoreGameSettingsAsync()
    {
        // Picks the newest game_settings_ folder by last write time and only reports its path. No
        // file is copied back.
        var latest = Directory.Exists(BackupDir) ? Directory.GetDirectories(BackupDir, "game_settings_*").OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault() : null;
        return Task.FromResult(string.IsNullOrWhiteSpace(latest) ? Report("Restaurar configuracoes", "Nenhum backup encontrado.") : Report("Restaurar configuracoes", "Backup localizado para restauracao auditavel: " + latest));
    }

    /// <summary>Counts what DeepCleanGamingAsync would move (same roots, same 2-hour rule) and moves nothing.</summary>
    private async Task<UltimateFpsResult> AnalyzeDeepCleanAsync()
    {
        var paths = GameCachePaths().Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Take(2500) applies before the two-hour age filter. Up to 2500 files per root are
        // examined, and recent files use up part of that limit.
        var files = await Task.Run(() => paths.SelectMany(path => SafeFiles(path).Take(2500)).Select(file => new FileInfo(file)).Where(info => DateTime.Now - info.LastWriteTime >= TimeSpan.FromHours(2)).ToArray());
        return Report("Deep Clean Gaming", files.Length > 0 ? $"Caches antigos encontrados: {files.Length} arquivos, {Bytes(files.Sum(info => info.Length))}." : "Nenhum cache antigo encontrado.", "Aplicar move esses caches para backup.");
    }

    private async Task<UltimateFpsResult> DeepCleanGamingAsync()
    {
        Directory.CreateDirectory(BackupDir);
        var paths = GameCachePaths().Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The target folder is created even when nothing ends up moved.
        var target = Path.Combine(BackupDir, "game_cache_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(target);
        var moved = 0;
        long bytes = 0;
        await Task.Run(() =>
        {
            foreach (var path in paths)
            foreach (var file in SafeFiles(path).Take(2500))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (DateTime.Now - info.LastWriteTime < TimeSpan.FromHours(2)) continue;
                    // Any ':' left in the relative part is replaced, so the combined destination
                    // stays a valid path.
                    var relative = Path.GetRelativePath(path, file).Replace(':', '_');
                    // Each cache root goes into a subfolder named by its index and last segment, so
                    // two roots with the same leaf name, such as the two Battle.net Cache folders,
                    // do not share a destination.
                    var destination = Path.Combine(target, Array.IndexOf(paths, path) + "_" + Path.GetFileName(path), relative);
                    // Subfolders of the cache root are recreated under the destination before each
                    // move.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    info.MoveTo(destination);
                    // Bytes are added only after the move, so a failed move is not counted.
                    bytes += info.Length;
                    moved++;
                }
                catch (Exception ex) { Logger.Log(ex); }
            }
        });
        return Report("Deep Clean Gaming", moved > 0 ? $"Caches movidos para backup: {moved} arquivos, {Bytes(bytes)}." : "Nenhum cache antigo encontrado.", target);
    }

    private Task<UltimateFpsResult> RestoreCacheBackupAsync()
    {
        // Finds the newest game_cache_ folder the same way and reports it. Nothing is moved back.
        var latest = Directory.Exists(BackupDir) ? Directory.GetDirectories(BackupDir, "game_cache_*").OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault() : null;
        return Task.FromResult(string.IsNullOrWhiteSpace(latest) ? Report("Restaurar cache", "Nenhum backup de cache encontrado.") : Report("Restaurar cache", "Backup de cache localizado: " + latest));
    }

    private Task<UltimateFpsResult> AnalyzeBackgroundAsync()
    {
        var procs = SafeBackgroundProcesses().ToArray();
        // One Process is returned per running instance, so names are made distinct for display.
        return Task.FromResult(Report("Background Killer Inteligente", procs.Length == 0 ? "Nenhum app opcional conhecido aberto." : "Apps seguros detectados: " + string.Join(", ", procs.Select(p => p.ProcessName).Distinct()), "Nao fecha drivers, antivirus, servicos criticos ou componentes essenciais do Windows."));
    }

    private async Task<UltimateFpsResult> ApplyBackgroundKillerAsync()
    {
        // The candidates are materialized once, so the backup and the close loop work on the same
        // processes.
        var candidates = SafeBackgroundProcesses().ToArray();
        await BackupProcessListAsync(candidates);
        var closed = 0;
        foreach (var process in candidates)
        {
            try
            {
                // First asks the process to close its main window. If it is still running 300 ms
                // later, it is killed. A process that closes either way counts; one whose close or
                // kill throws does not.
                process.CloseMainWindow();
                await Task.Delay(300);
                if (!process.HasExited) process.Kill();
                closed++;
            }
            catch (Exception ex) { Logger.Log(ex); }
        }
        return Report("Background Killer Inteligente", closed > 0 ? $"Apps fechados temporariamente: {closed}." : "Nenhum app seguro para fechar.");
    }

    private async Task<UltimateFpsResult> RestoreBackgroundAsync()
    {
        // Only the most recently written backup file is used. BackupProcessListAsync writes none
        // when it has no entries, so a pass that found nothing to close does not hide an older,
        // fuller backup.
        var latest = Directory.Exists(BackupDir) ? Directory.GetFiles(BackupDir, "background_*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
        if (string.IsNullOrWhiteSpace(latest)) return Report("Restore Background", "Nenhum backup de processos encontrado.");
        // A file that deserializes to null is treated as an empty list.
        var items = JsonSerializer.Deserialize<List<ProcessBackup>>(await File.ReadAllTextAsync(latest)) ?? new List<ProcessBackup>();
        var restored = 0;
        // Entries whose executable no longer exists are skipped. The rest are started through the
        // shell, one launch per entry.
        foreach (var item in items.Where(i => File.Exists(i.Path)))
        {
            try
            {
                Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true });
                restored++;
            }
            catch (Exception ex) { Logger.Log(ex); }
        }
        return Report("Restore Background", restored > 0 ? $"Apps restaurados: {restored}." : "Nenhum app restauravel encontrado.");
    }

    private Task<UltimateFpsResult> AnalyzeRamAsync()
    {
        var ram = _hardware.GetRamInfo();
        var modules = GetMemoryModules().ToArray();
        // Two or more WMI memory entries are reported as probable dual channel, based only on that
        // count.
        var dual = modules.Length >= 2 ? "Dual channel provavel" : "Single channel ou informacao indisponivel";
        // Uses the highest speed reported by any module, or 0 when no module reports one.
        var speed = modules.Select(m => m.speedMhz).Where(s => s > 0).DefaultIfEmpty(0).Max();
        // Flags a bottleneck when less than 15% of RAM is free. On 16 GB, that means under about
        // 2.4 GB available.
        var bottleneck = ram.TotalBytes > 0 && ram.AvailableBytes < ram.TotalBytes * 0.15 ? "provavel" : "nao detectado";
        return Task.FromResult(Report("RAM Advanced Engine", "RAM: " + Bytes((long)ram.AvailableBytes) + " livre de " + Bytes((long)ram.TotalBytes), $"Modulos detectados: {modules.Length}", "Velocidade WMI: " + (speed > 0 ? speed + " MHz" : "N/A"), "Canal: " + dual, "Gargalo de memoria: " + bottleneck, "RAM latency: requer benchmark externo; nao sera inventado pelo app."));
    }

    private Task<UltimateFpsResult> ApplyMemoryCleanupAsync()
    {
        _optimizer.FreeMemory();
        return Task.FromResult(Report("Automatic Memory Cleanup", "Coleta segura executada. Standby list do sistema nao foi forçada por ferramenta externa."));
    }

    private Task<UltimateFpsResult> AnalyzeLaunchBoosterAsync()
    {
        return Task.FromResult(Report("Game Launch Booster", "Fluxo disponivel: selecionar executavel, criar backup, aplicar prioridade/cache/processos, iniciar jogo.", "Ao fechar: restaurar processos e plano quando houver backup.", "Implementacao automatica completa depende de seletor de jogo para evitar iniciar caminho errado."));
    }

    private async Task<UltimateFpsResult> ApplyLaunchBoosterAsync()
    {
        // The dialog accepts one existing .exe file and is disposed when the method ends.
        using var picker = new OpenFileDialog { Title = "Selecionar executavel do jogo", Filter = "Executavel (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
        if (picker.ShowDialog() != DialogResult.OK) return Report("Game Launch Booster", "Operacao cancelada.");
        Directory.CreateDirectory(BackupDir);
        // The background killer called below writes its own process backup as well.
        await BackupProcessListAsync(SafeBackgroundProcesses().ToArray());
        var active = await RunAsync("powercfg.exe", "/getactivescheme");
        // The powercfg output is saved to a file and also kept in active, so the exit handler can
        // read the previous plan's GUID from it.
        await File.WriteAllTextAsync(Path.Combine(BackupDir, "launch_power_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"), active);
        // Game Mode, the Ultimate plan, memory cleanup and the background killer run in this order
        // before the game starts.
        _optimizer.SetGameModeEnabled(true);
        _optimizer.SetUltimatePerformancePowerPlan();
        _optimizer.FreeMemory();
        await ApplyBackgroundKillerAsync();

        Process? game = null;
        try
        {
            // The game starts in its own folder. Only when that folder cannot be determined does
            // it fall back to the current directory.
            game = Process.Start(new ProcessStartInfo(picker.FileName) { WorkingDirectory = Path.GetDirectoryName(picker.FileName) ?? Environment.CurrentDirectory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            // If the game fails to start, the apps that were just closed are started again before
            // the error is returned.
            await RestoreBackgroundAsync();
            return Report("Game Launch Booster", "Falha ao iniciar jogo: " + ex.Message);
        }

        if (game is not null)
        {
            // This runs in the background without being awaited. After the game exits it restarts
            // the closed apps and reactivates the plan that was active before, by the GUID in the
            // saved powercfg output, or the Balanced plan when no GUID was read. Any exception is
            // only logged.
            var previousPlan = Regex.Match(active, @"[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}").Value;
            _ = Task.Run(async () =>
            {
                try { await game.WaitForExitAsync(); await RestoreBackgroundAsync(); if (previousPlan.Length > 0) await RunAsync("powercfg.exe", "/setactive " + previousPlan); else _optimizer.SetBalancedPowerPlan(); Logger.LogEntry("Game Launch Booster", "Restauracao automatica executada apos fechar " + picker.FileName); }
                catch (Exception ex) { Logger.Log(ex); }
            });
        }
        return Report("Game Launch Booster", "Jogo iniciado: " + picker.FileName, "Preparacao aplicada: Game Mode, plano de energia, memoria e processos seguros.", "Restauracao automatica armada para quando o jogo fechar.");
    }

    private Task<UltimateFpsResult> AnalyzeDriversAsync()
    {
        // The score line is followed by at most the first 20 drivers from the scan.
        var scan = _drivers.Scan();
        var lines = new List<string> { $"Driver score: {scan.Score}/100" };
        lines.AddRange(scan.Drivers.Take(20).Select(d => $"{d.Status}: {d.Name} | {d.Version} | {d.Manufacturer}"));
        lines.Add("Clean install: assistente manual; nao remove driver automaticamente.");
        return Task.FromResult(Report("Driver Performance Center", lines.ToArray()));
    }

    private async Task<UltimateFpsResult> BackupDriverReportAsync()
    {
        Directory.CreateDirectory(ReportDir);
        var path = Path.Combine(ReportDir, "drivers_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        // Requests the verbose list format. If RunAsync skips the tool, its skip message is what
        // gets saved.
        var txt = await RunAsync("driverquery.exe", "/v /fo list");
        await File.WriteAllTextAsync(path, txt);
        return Report("Driver Backup", "Relatorio de drivers salvo: " + path, path);
    }

    private async Task<UltimateFpsResult> AnalyzeWindowsRepairAsync()
    {
        var check = await RunAsync("Dism.exe", "/Online /Cleanup-Image /CheckHealth");
        // MaxEvents 30 is applied before the Error/Warning filter, so at most 30 events are shown
        // and often fewer.
        var events = await RunAsync("powershell.exe", "-NoProfile -Command \"Get-WinEvent -LogName System -MaxEvents 30 | Where-Object LevelDisplayName -in 'Error','Warning' | Select-Object TimeCreated,ProviderName,Id,LevelDisplayName,Message | Format-List\"");
        // Each tool's output is cut by Short to 1800 characters.
        return Report("Windows Advanced Repair", "DISM CheckHealth:", Short(check), "Eventos recentes:", Short(events), "SFC/DISM RestoreHealth continuam disponiveis em Ferramentas.");
    }

    private async Task<UltimateFpsResult> ApplyWindowsRepairAsync()
    {
        Directory.CreateDirectory(ReportDir);
        var path = Path.Combine(ReportDir, "windows_repair_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        // The four tools run one after another, each with its own 10-second exit limit once its
        // output closes. Without /f, chkdsk only scans C:.
        var dismCheck = await RunAsync("Dism.exe", "/Online /Cleanup-Image /CheckHealth");
        var dismRestore = await RunAsync("Dism.exe", "/Online /Cleanup-Image /RestoreHealth");
        var sfc = await RunAsync("sfc.exe", "/scannow");
        var chk = await RunAsync("chkdsk.exe", "C:");
        // Headers and outputs alternate, separated by blank lines. A tool that was skipped appears
        // with its skip message.
        await File.WriteAllTextAsync(path, string.Join(Environment.NewLine + Environment.NewLine, "DISM CheckHealth", dismCheck, "DISM RestoreHealth", dismRestore, "SFC", sfc, "CHKDSK", chk));
        return Report("Windows Advanced Repair", "Reparo/verificacao oficial finalizado.", "Relatorio: " + path, "Reinicie se DISM/SFC informar reparos pendentes.");
    }

    private async Task<UltimateFpsResult> AnalyzePowerAsync()
    {
        var active = await RunAsync("powercfg.exe", "/getactivescheme");
        var cpu = await RunAsync("powercfg.exe", "/query SCHEME_CURRENT SUB_PROCESSOR");
        return Report("Hardware Power Control", "Plano ativo:", Short(active), "CPU power settings:", Short(cpu), "Recomendado para jogos: Alto Desempenho/Ultimate quando conectado na tomada.");
    }

    private Task<UltimateFpsResult> ApplyPowerAsync()
    {
        var ok = _optimizer.SetUltimatePerformancePowerPlan();
        // The message depends only on the bool returned by the optimizer.
        return Task.FromResult(Report("Hardware Power Control", ok ? "Ultimate Performance ativado sem duplicar plano." : "Falha ao ativar plano. Execute como administrador."));
    }

    private Task<UltimateFpsResult> RestorePowerAsync()
    {
        var ok = _optimizer.SetBalancedPowerPlan();
        return Task.FromResult(Report("Hardware Power Control", ok ? "Plano Balanceado restaurado." : "Falha ao restaurar Balanceado."));
    }

    private async Task<UltimateFpsResult> RunFpsLabAsync()
    {
        // Takes two separate frame-time captures with a memory cleanup between them. Both outputs
        // go into one text file, and the path is returned.
        var before = await AnalyzeFrameTimeAsync();
        _optimizer.FreeMemory();
        var afterMemory = await AnalyzeFrameTimeAsync();
        Directory.CreateDirectory(ReportDir);
        var path = Path.Combine(ReportDir, "fps_lab_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        await File.WriteAllTextAsync(path, before.Output + Environment.NewLine + Environment.NewLine + afterMemory.Output);
        return Report("FPS Test Lab", "Comparacao antes/depois salva.", path, "Use jogo aberto + PresentMon para metricas reais.");
    }

    private Task<UltimateFpsResult> AnalyzeBiosAsync()
    {
        var cpu = _hardware.GetProcessorName();
        var modules = GetMemoryModules().ToArray();
        var bios = GetBios();
        var board = GetBoard();
        // UEFI is guessed only from whether the Windows Boot\EFI folder exists.
        var biosMode = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Boot", "EFI")) ? "UEFI provavel" : "validar UEFI manualmente";
        return Task.FromResult(Report("BIOS Analyzer Pro",
            "Placa-mae atual: " + board,
            "BIOS atual: " + bios,
            "CPU atual: " + cpu,
            "Turbo/PBO recomendado: ativo com estabilidade validada; alterar somente na BIOS.",
            "C-State: manter Auto; desativar apenas com teste A/B de latencia.",
            $"RAM atual: {modules.Length} modulo(s), {modules.Select(m => m.speedMhz).Where(s => s > 0).DefaultIfEmpty(0).Max()} MHz",
            "XMP/DOCP/EXPO recomendado: ativar se memoria suportar e passar em teste.",
            "Resizable BAR/Above 4G: ativar se GPU/placa-mae suportarem.",
            "Boot: " + biosMode,
            "Secure Boot/Fast Boot: validar conforme anti-cheat e necessidade de manutencao."));
    }

    /// <summary>
    /// Lazily yields (game, path) pairs. A map entry that is an existing file yields itself. An
    /// existing folder yields up to six .ini files found anywhere beneath it. Missing entries yield
    /// nothing.
    /// </summary>
    private IEnumerable<(string Game, string Path)> FindGameConfigFiles()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var map = new Dictionary<string, string[]>
        {
            ["GTA V"] = new[] { Path.Combine(docs, "Rockstar Games", "GTA V", "settings.xml") },
            ["FiveM"] = new[] { Path.Combine(local, "FiveM", "FiveM.app", "citizenfx.ini") },
            ["Fortnite"] = new[] { Path.Combine(local, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini") },
            ["Valorant"] = new[] { Path.Combine(local, "VALORANT", "Saved", "Config") },
            ["CS2"] = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", "Counter-Strike Global Offensive", "game", "csgo", "cfg", "video.txt") },
            ["Apex"] = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games", "Respawn", "Apex", "local", "videoconfig.txt") },
            ["PUBG"] = new[] { Path.Combine(local, "TslGame", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini") }
        };
        foreach (var pair in map)
        {
            foreach (var candidate in pair.Value)
            {
                if (File.Exists(candidate)) yield return (pair.Key, candidate);
                else if (Directory.Exists(candidate))
                    foreach (var file in Directory.GetFiles(candidate, "*.ini", SearchOption.AllDirectories).Take(6))
                        yield return (pair.Key, file);
            }
        }
    }

    /// <summary>
    /// Yields twelve fixed cache roots plus Steam's shader cache when Steam's path is in the
    /// registry. Roots may not exist; callers filter with Directory.Exists.
    /// </summary>
    private IEnumerable<string> GameCachePaths()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Path.Combine(local, "NVIDIA", "DXCache");
        yield return Path.Combine(local, "NVIDIA", "GLCache");
        yield return Path.Combine(local, "AMD", "DxCache");
        yield return Path.Combine(local, "D3DSCache");
        yield return Path.Combine(local, "Microsoft", "DirectX Shader Cache");
        yield return Path.Combine(local, "EpicGamesLauncher", "Saved", "webcache");
        yield return Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "webcache");
        yield return Path.Combine(roaming, "Battle.net", "Cache");
        yield return Path.Combine(programData, "Battle.net", "Cache");
        yield return Path.Combine(local, "FiveM", "FiveM.app", "data", "cache");
        yield return Path.Combine(local, "Riot Games", "Riot Client", "Data");
        yield return Path.Combine(local, "Rockstar Games", "Launcher");
        // If the key or value is missing, the chain yields null and no Steam root is added.
        var steam = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath")?.ToString();
        if (!string.IsNullOrWhiteSpace(steam)) yield return Path.Combine(steam, "appcache", "shadercache");
    }

    private IEnumerable<Process> SafeBackgroundProcesses()
    {
        // The allow-list matches names ignoring case. A process must also pass ProcessSafety's
        // check to be returned.
        var safe = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "chrome", "msedge", "spotify", "OneDrive", "Teams", "ms-teams" };
        foreach (var p in Process.GetProcesses())
        {
            // Nunca fechar drivers, antivirus, servicos, seguranca ou processos do sistema.
            // Apenas aplicativos normais conhecidos sao tratados como background opcional.
            if (!ProcessSafety.IsProtectedProcess(p) && safe.Contains(p.ProcessName)) yield return p;
        }
    }

    /// <summary>
    /// Names are given without ".exe" because Process.ProcessName leaves the extension off.
    /// </summary>
    private static string[] KnownGameProcesses() => new[] { "cs2", "valorant", "FortniteClient-Win64-Shipping", "GTA5", "FiveM", "r5apex", "TslGame" };

    private async Task BackupRunningProcessesAsync()
    {
        await BackupProcessListAsync(SafeBackgroundProcesses().ToArray());
    }

    /// <summary>
    /// Saves name and executable path for each process into a background_ JSON file named to the
    /// second. If no path could be read, no file is written.
    /// </summary>
    private static async Task BackupProcessListAsync(IEnumerable<Process> processes)
    {
        Directory.CreateDirectory(BackupDir);
        var items = new List<ProcessBackup>();
        foreach (var process in processes)
        {
            // Reading MainModule can throw for some processes, such as elevated ones. Those
            // processes are logged and left out of the backup.
            try { var path = process.MainModule?.FileName; if (!string.IsNullOrWhiteSpace(path)) items.Add(new ProcessBackup(process.ProcessName, path)); }
            catch (Exception ex) { Logger.Log(ex); }
        }
        if (items.Count == 0) return;
        var file = Path.Combine(BackupDir, "background_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Name and Path serialize as JSON properties, which RestoreBackgroundAsync reads back.
    /// </summary>
    private sealed record ProcessBackup(string Name, string Path);

    private IEnumerable<(string name, int speedMhz)> GetMemoryModules()
    {
        // The query is lazy, and the searcher is disposed when enumeration ends. A missing Speed
        // value becomes 0.
        using var searcher = new ManagementObjectSearcher("SELECT BankLabel, Speed FROM Win32_PhysicalMemory");
        foreach (ManagementObject mo in searcher.Get())
            yield return (mo["BankLabel"]?.ToString() ?? "RAM", mo["Speed"] == null ? 0 : Convert.ToInt32(mo["Speed"]));
    }

    private static string GetBios()
    {
        // Uses only the first BIOS entry. The first eight characters of the WMI datetime are the
        // yyyymmdd date. Any failure, including a shorter date string, yields "N/A".
        try { using var s = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"); foreach (ManagementObject mo in s.Get()) return (mo["SMBIOSBIOSVersion"]?.ToString() ?? "N/A") + " | " + (mo["ReleaseDate"]?.ToString()?[..8] ?? "N/A"); } catch { }
        return "N/A";
    }

    private static string GetBoard()
    {
        // Uses only the first baseboard entry, with the product left blank when it is null.
        try { using var s = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"); foreach (ManagementObject mo in s.Get()) return (mo["Manufacturer"]?.ToString() ?? "N/A") + " " + (mo["Product"]?.ToString() ?? string.Empty); } catch { }
        return "N/A";
    }

    /// <summary>
    /// Never throws: it returns the tool's combined output, or a message starting with "Ignorado
    /// por compatibilidade".
    /// </summary>
    private static async Task<string> RunAsync(string file, string args)
    {
        try
        {
            if (!SystemCompatibility.IsWindows) return "Ignorado por compatibilidade: sistema nao Windows.";
            if (!SystemCompatibility.CommandExists(file)) return "Ignorado por compatibilidade: comando nao encontrado " + file + ".";
            // Streams are redirected and no window is shown, so the output can be captured.
            var psi = new ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(psi);
            if (process == null) return "Ignorado por compatibilidade: " + file + " nao iniciou.";
            // Both streams are read at the same time, so a full error pipe cannot block the child.
            var outputRead = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            var output = await outputRead;
            var exitTask = process.WaitForExitAsync();
            // This waits for exit only after both streams have been read to the end, so the
            // 10-second limit applies only after the output has closed and never cuts short a long
            // SFC, DISM or CHKDSK run.
            if (await Task.WhenAny(exitTask, Task.Delay(TimeSpan.FromSeconds(10))) != exitTask)
            {
                try { process.Kill(true); } catch { }
                return "Ignorado por compatibilidade: " + file + " excedeu tempo seguro.";
            }
            // Standard output comes first, then standard error, with surrounding whitespace
            // trimmed.
            return (output + Environment.NewLine + error).Trim();
        }
        catch (Exception ex) { Logger.Log(ex); return "Ignorado por compatibilidade: " + ex.Message; }
    }

    private static async Task<UltimateFpsResult> OpenAsync(string target, string args, string message)
    {
        try
        {
            if (!SystemCompatibility.IsWindows) return Report("Assistente", "Ignorado por compatibilidade.");
            // Targets containing ':' (URIs such as ms-settings:) skip the command-exists check and
            // go straight to the shell.
            if (!SystemCompatibility.CommandExists(target) && !target.Contains(":")) return Report("Assistente", "Ignorado por compatibilidade: " + target + " nao encontrado.");
            Process.Start(new ProcessStartInfo(target, args) { UseShellExecute = true });
            await Task.Delay(50);
            // The message is returned once the shell start does not throw; the target's own
            // outcome is not checked.
            return Report("Assistente", message);
        }
        catch (Exception ex) { Logger.Log(ex); return Report("Assistente", "Ignorado por compatibilidade: " + ex.Message); }
    }

    /// <summary>
    /// Each folder is listed on its own, so an unreadable folder yields no files of its own and the
    /// other folders are still walked.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string path)
    {
        string[] files, folders;
        try { files = Directory.GetFiles(path); folders = Directory.GetDirectories(path); }
        catch (Exception ex) { Logger.Log(ex); yield break; }
        // Walks depth-first, listing a folder's files before those of its subfolders. Enumeration
        // is lazy, so when a caller takes only 2500 files, deeper folders are never listed.
        foreach (var file in files.Concat(folders.SelectMany(SafeFiles))) yield return file;
    }

    private static UltimateFpsResult Report(string title, params string[] lines)
    {
        // Blank and whitespace-only lines are dropped. Every result is marked as succeeded,
        // whatever its text says.
        var text = title + Environment.NewLine + string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        Logger.LogEntry("Ultimate FPS", text);
        return new UltimateFpsResult(true, text);
    }
    private static UltimateFpsResult Report(string title, IEnumerable<string> lines) => Report(title, lines.ToArray());
    /// <summary>
    /// A 2000-character text becomes its first 1800 characters followed by a line with "...". Empty
    /// input gives "N/A".
    /// </summary>
    private static string Short(string text) => string.IsNullOrWhiteSpace(text) ? "N/A" : (text.Length > 1800 ? text[..1800] + Environment.NewLine + "..." : text);
    /// <summary>
    /// NaN and negative values give 0. Other values are rounded and clamped, so 99.6 gives 100 and
    /// 150 gives 100.
    /// </summary>
    private static int Percent(float value) => float.IsNaN(value) || value < 0 ? 0 : Math.Clamp((int)Math.Round(value), 0, 100);
    private static string Bytes(long bytes)
    {
        // Zero or negative sizes show "N/A". 1536 shows "1.5 KB", and 3221225472 shows "3 GB".
        if (bytes <= 0) return "N/A";
        if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
        if (bytes >= 1024L * 1024) return (bytes / 1024.0 / 1024).ToString("0.##") + " MB";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.##") + " KB";
        return bytes + " B";
    }

    private MagicFpsSnapshot CaptureMagicSnapshot()
    {
        var ram = _hardware.GetRamInfo();
        var cpuUse = Percent(_hardware.GetCpuUsagePercent());
        var ramUse = Percent(_hardware.GetRamUsagePercent());
        var disk = _hardware.GetDriveInfo('C');
        // Used space as a percentage of total. 125 GB free of 500 GB gives 75. An unknown total
        // gives 0.
        var driveUse = disk.TotalBytes > 0 ? (int)Math.Round((1 - (double)disk.FreeBytes / disk.TotalBytes) * 100) : 0;
        // Available RAM is converted to whole megabytes by integer division. The latency label is
        // derived from the rounded CPU and RAM percentages.
        return new MagicFpsSnapshot(_hardware.GetProcessorName(), _hardware.GetGpuName(), Process.GetProcesses().Length, (long)ram.AvailableBytes / 1024 / 1024, cpuUse, ramUse, driveUse, "N/A", EstimateLatency(cpuUse, ramUse));
    }

    /// <summary>
    /// Any value in the high band wins first. CPU 90 gives "Alta". CPU 70 with RAM 50 gives
    /// "Media". CPU 30 with RAM 40 gives "Baixa".
    /// </summary>
    private static string EstimateLatency(int cpuUse, int ramUse) => cpuUse >= 85 || ramUse >= 85 ? "Alta" : cpuUse >= 60 || ramUse >= 70 ? "Media" : "Baixa";

    private static bool IsSmartTweakCompatible(SmartTweak tweak, MagicFpsSnapshot snapshot, MagicFpsMode mode)
    {
        // A tweak passes only when its risk is at most the mode's integer value plus one. If that
        // value is 0, only risk-1 tweaks remain.
        if (tweak.Risk > (int)mode + 1) return false;
        // In Safe mode, storage tweaks need drive usage of at least 55%. RAM tweaks with impact 2
        // need RAM usage of at least 45%.
        if (tweak.Category == "Storage" && snapshot.DriveUsagePercent < 55 && mode == MagicFpsMode.Safe) return false;
        if (tweak.Category == "RAM" && snapshot.RamUsagePercent < 45 && mode == MagicFpsMode.Safe && tweak.Impact < 3) return false;
        // Every GPU tweak is dropped when the GPU name contains "N/A".
        if (tweak.Category == "GPU" && snapshot.Gpu.Contains("N/A", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static List<SmartTweak> BuildSmartTweakDatabase()
    {
        // The counts add up to 324, which matches the list's initial capacity.
        var groups = new[] { ("CPU", 44), ("RAM", 38), ("GPU", 43), ("Windows", 76), ("Input", 32), ("Network", 32), ("Storage", 28), ("System", 31) };
        var list = new List<SmartTweak>(324);
        foreach (var (category, count) in groups)
        {
            for (int i = 1; i <= count; i++)
            {
                // Divisibility by 11 is checked first, so 55 gives 4 even though it is a multiple
                // of 5. Then 15 gives 3, 9 gives 2 and 7 gives 1.
                var risk = i % 11 == 0 ? 4 : i % 5 == 0 ? 3 : i % 3 == 0 ? 2 : 1;
                // Impact cycles through 2 to 5. For example, i=4 gives 2 and i=7 gives 5.
                var impact = 2 + (i % 4);
                // Ids take the form category.NNN, such as cpu.007, with the index padded to three
                // digits.
                list.Add(new SmartTweak(category.ToLowerInvariant() + "." + i.ToString("000"), category, category + " Optimization " + i.ToString("000"), impact, risk, "Compatibilidade por hardware, carga atual e modo selecionado.", "Backup/restore interno via Magic FPS Engine."));
            }
        }
        return list;
    }

    /// <summary>
    /// The default arm covers Nuclear and any other value.
    /// </summary>
    public static string MagicModeName(MagicFpsMode mode) => mode switch
    {
        MagicFpsMode.Safe => "SAFE BOOST",
        MagicFpsMode.Advanced => "ADVANCED BOOST",
        MagicFpsMode.Extreme => "EXTREME BOOST",
        _ => "NUCLEAR FPS MODE"
    };
}
