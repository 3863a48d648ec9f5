using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

/// <summary>
/// The tweak engine. Every member is a short list of what it changes; the work goes through one
/// place per mechanism: Write (registry packs), Run (commands), ProcessPass (running processes)
/// and Act (the result, the log line and the history record). Nothing throws to the caller.
/// </summary>
public sealed class OptimizationService
{
    private static readonly RegistryKey Hklm = Registry.LocalMachine;
    private static readonly RegistryKey Hkcu = Registry.CurrentUser;
    private static readonly HistoryService History = new();
    private static readonly string ReportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "reports");

    private const string HighPerformanceScheme = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";
    private const string BalancedScheme = "381b4222-f694-41f0-9685-ff5bb260df2e";
    private const string UltimateTemplate = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    /// <summary>
    /// The Ultimate Performance copy is created under this fixed GUID, so a later call finds it in
    /// "powercfg /list" whatever language Windows names it in, and never duplicates it again.
    /// </summary>
    private const string UltimateCopy = "92f61dd2-5e36-4f6f-a5a0-ad8f74af6d63";

    /// <summary>
    /// Nesting depth of Act on this thread. Only the outermost action is recorded, so a preset that
    /// runs other members leaves one history record, not one per step.
    /// </summary>
    [ThreadStatic] private static int _depth;

    // Registry packs.
    private const string Mmcss = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string GamesTask = Mmcss + @"\Tasks\Games";
    private const string ContentDelivery = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string ExplorerAdvanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupApprovedRun = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";

    private static readonly UltraRegistryWrite[] GameDvr =
    [
        D(Hkcu, @"System\GameConfigStore", "GameDVR_Enabled", 0),
        D(Hkcu, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 2),
        D(Hkcu, @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", 1),
        D(Hkcu, @"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible", 1),
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", 0)
    ];

    private static readonly UltraRegistryWrite[] Responsiveness =
    [
        // Windows clamps values below 10 to 20, so 10 is the lowest reserve that takes effect.
        D(Hklm, Mmcss, "SystemResponsiveness", 10),
        D(Hklm, Mmcss, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF))
    ];

    private static readonly UltraRegistryWrite[] GamePriority =
    [
        D(Hklm, GamesTask, "GPU Priority", 8),
        D(Hklm, GamesTask, "Priority", 6),
        S(Hklm, GamesTask, "Scheduling Category", "High"),
        S(Hklm, GamesTask, "SFIO Priority", "High")
    ];

    private static readonly UltraRegistryWrite[] ForegroundPriority = [D(Hklm, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38)];
    private static readonly UltraRegistryWrite[] Hags = [D(Hklm, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)];
    private static readonly UltraRegistryWrite[] Mpo = [D(Hklm, @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5)];
    private static readonly UltraRegistryWrite[] PowerThrottlingOff = [D(Hklm, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1)];
    private static readonly UltraRegistryWrite[] FaultTolerantHeapOff = [D(Hklm, @"SOFTWARE\Microsoft\FTH", "Enabled", 0)];
    private static readonly UltraRegistryWrite[] GlobalTimerRequests = [D(Hklm, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", 1)];

    private static readonly UltraRegistryWrite[] Mouse =
    [
        // No acceleration curve and the 6/11 speed notch (MouseSensitivity 10) give 1:1 movement.
        S(Hkcu, @"Control Panel\Mouse", "MouseSpeed", "0"),
        S(Hkcu, @"Control Panel\Mouse", "MouseThreshold1", "0"),
        S(Hkcu, @"Control Panel\Mouse", "MouseThreshold2", "0"),
        S(Hkcu, @"Control Panel\Mouse", "MouseSensitivity", "10")
    ];

    private static readonly UltraRegistryWrite[] Keyboard =
    [
        S(Hkcu, @"Control Panel\Keyboard", "KeyboardDelay", "0"),
        S(Hkcu, @"Control Panel\Keyboard", "KeyboardSpeed", "31")
    ];

    // Commands.
    private static readonly Command SetActiveScheme = Cmd("powercfg.exe", "/setactive SCHEME_CURRENT");
    private static readonly Command[] CpuParking = [Power("SUB_PROCESSOR", "CPMINCORES", 100), Power("SUB_PROCESSOR", "CPMAXCORES", 100)];
    private static readonly Command[] PowerLatency =
    [
        Power("SUB_PROCESSOR", "PROCTHROTTLEMIN", 100),
        Power("SUB_PROCESSOR", "PERFBOOSTMODE", 2),
        Power("SUB_PCIEXPRESS", "ASPM", 0),
        Power("SUB_DISK", "DISKIDLE", 0)
    ];
    private static readonly Command[] UsbInputPower =
    [
        Power("SUB_USB", "USBSELECTIVE", 0),
        // The "allow the computer to turn off this device" switch of every HID and USB device.
        PowerShell("Get-CimInstance -Namespace root/wmi -ClassName MSPower_DeviceEnable | Where-Object { $_.InstanceName -match '^(HID|USB)\\\\' } | Set-CimInstance -Property @{ Enable = $false }", 60)
    ];
    private static readonly Command[] BackgroundServicesStop = new[] { "WSearch", "SysMain", "DiagTrack", "MapsBroker" }.Select(s => Cmd("sc.exe", "stop " + s)).ToArray();

    // Process lists. Discord, launchers, games and Windows itself are spared by ProcessSafety;
    // the games are only raised, never closed.
    private static readonly string[] BackgroundApps =
        ["OneDrive", "PhoneExperienceHost", "YourPhone", "Widgets", "WidgetService", "GameBar", "GameBarFTServer", "MicrosoftEdgeUpdate", "GoogleUpdate", "AdobeARM", "jusched"];
    private static readonly string[] Browsers = ["chrome", "msedge", "firefox", "opera", "brave"];
    private static readonly string[] Games =
        ["cs2", "VALORANT-Win64-Shipping", "FortniteClient-Win64-Shipping", "GTA5", "FiveM", "r5apex", "RocketLeague", "League of Legends", "dota2", "Overwatch"];

    // Power plans.
    public bool SetHighPerformancePowerPlan() => Act("Plano Alto Desempenho", () => ActivateScheme("Plano Alto Desempenho", HighPerformanceScheme)).Succeeded;

    public bool SetUltimatePerformancePowerPlan() => Act("Plano Ultimate Performance", UltimatePlan).Succeeded;

    public bool SetBalancedPowerPlan() => Act("Plano Balanceado", () => ActivateScheme("Plano Balanceado", BalancedScheme)).Succeeded;

    // Runtime passes (GamingRuntimeBooster calls these on a timer): recorded only when they changed something.
    public void FreeMemory() => Act("Liberar memoria do app", () =>
    {
        using var self = Process.GetCurrentProcess();
        var before = self.WorkingSet64;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        if (SystemCompatibility.IsWindows) SetProcessWorkingSetSize(self.Handle, (IntPtr)(-1), (IntPtr)(-1));
        self.Refresh();
        var freed = before - self.WorkingSet64;
        return new(freed > 0, freed > 0 ? $"Working set do app reduzido em {freed / 1048576.0:0.#} MB." : "Memoria do app ja estava enxuta.");
    }, quiet: true);

    public void SetDetectedGamesHighPriority() => Act("Prioridade alta para jogos", () =>
        PassResult("Prioridade alta para jogos", ProcessPass(Games, p => SetPriority(p, ProcessPriorityClass.High), spareProtected: false)), quiet: true);

    public void StopGamingBackgroundProcesses() => Act("Apps de fundo encerrados", () =>
        PassResult("Apps de fundo encerrados", ProcessPass(BackgroundApps, Stop)), quiet: true);

    public void ApplyCompetitiveRuntimeBoost() => Act("Boost competitivo", () =>
        PassResult("Boost competitivo", ProcessPass([.. Browsers, .. BackgroundApps], p => SetPriority(p, ProcessPriorityClass.BelowNormal))), quiet: true);

    public GameModeResult SetGameModeEnabled(bool enabled)
    {
        var subject = enabled ? "Modo Jogo e plano de desempenho" : "Modo Jogo desligado e plano Balanceado";
        var result = new GameModeResult { Message = SystemCompatibility.CompatibleSkip(subject) };
        Act(subject, () =>
        {
            result.WindowsGameModeChanged = Write(GameMode(enabled ? 1 : 0)).Done > 0;
            result.PowerPlanChanged = enabled
                ? SetUltimatePerformancePowerPlan() || SetHighPerformancePowerPlan()
                : SetBalancedPowerPlan();
            result.Succeeded = result.WindowsGameModeChanged || result.PowerPlanChanged;
            if (result.Succeeded)
                result.Message = $"Modo Jogo do Windows {(result.WindowsGameModeChanged ? (enabled ? "ativado" : "desativado") : "inalterado")}; plano de energia {(result.PowerPlanChanged ? "alterado" : "inalterado")}.";
            return new(result.Succeeded, result.Message);
        });
        return result;
    }

    public UltraOptimizationResult ApplyUltraRecommendedPreset(IProgress<string>? progress = null)
    {
        var steps = new List<OptimizationActionResult>();
        var summary = Act("Preset Ultra recomendado", () =>
        {
            foreach (var (name, step) in new (string, Func<OptimizationActionResult>)[]
            {
                ("Ponto de restauracao", CreateRestorePoint),
                ("Plano de energia", () => UltimatePlan() is { Succeeded: true } ultimate ? ultimate : ActivateScheme("Plano Alto Desempenho", HighPerformanceScheme)),
                ("Base de FPS", ApplyFpsFoundationPreset),
                ("Game DVR e tela cheia", DisableGameDvrAndFullscreenOptimizations),
                ("Agendamento de GPU", EnableHardwareGpuScheduling),
                ("Energia de baixa latencia", ApplyGamingPowerLatencyPreset),
                ("Input", ApplyInputOptimizer),
                ("Efeitos visuais", SetVisualEffectsForPerformance),
                ("Apps em segundo plano", DisableBackgroundApps),
                ("Sugestoes e Bing", DisableWindowsSuggestionsAndBing),
                ("Cache DNS", FlushDnsCache)
            })
            {
                progress?.Report(name + "...");
                var result = step();
                steps.Add(result);
                progress?.Report((result.Succeeded ? "OK: " : "Ignorado: ") + result.Message);
            }
            var ok = steps.Count(s => s.Succeeded);
            return ok > 0
                ? new(true, $"Preset Ultra recomendado: {ok}/{steps.Count} etapas aplicadas.")
                : new(false, SystemCompatibility.CompatibleSkip($"Preset Ultra recomendado (0/{steps.Count} etapas)."));
        });
        return new UltraOptimizationResult(summary.Succeeded, summary.Message, steps);
    }

    // Power and CPU.
    public OptimizationActionResult ApplyCpuParkingPerformance() =>
        Apply("Nucleos de CPU sem estacionamento", commands: [.. CpuParking, SetActiveScheme]);

    public OptimizationActionResult ApplyGamingPowerLatencyPreset() =>
        Apply("Energia de baixa latencia para jogos", PowerThrottlingOff, [.. PowerLatency, SetActiveScheme]);

    public OptimizationActionResult OptimizeGameResponsiveness() =>
        Apply("Responsividade de jogos (MMCSS)", [.. Responsiveness, .. GamePriority]);

    /// <summary>
    /// Registry only, so it stays quick when many tools run it after themselves.
    /// </summary>
    public OptimizationActionResult ApplyFpsFoundationPreset() =>
        Apply("Base de FPS", [.. GameMode(1), .. GameDvr, .. Responsiveness, .. GamePriority, .. ForegroundPriority]);

    // Gaming.
    public OptimizationActionResult DisableGameDvrAndFullscreenOptimizations() => Apply("Game DVR e otimizacoes de tela cheia", GameDvr);

    public OptimizationActionResult DisableGameBarTips() => Apply("Dicas da Game Bar",
    [
        D(Hkcu, @"Software\Microsoft\GameBar", "ShowStartupPanel", 0),
        D(Hkcu, @"Software\Microsoft\GameBar", "GamePanelStartupTipIndex", 3)
    ]);

    public OptimizationActionResult EnableHardwareGpuScheduling() => Apply("Agendamento de GPU por hardware", Hags);

    public OptimizationActionResult DisableMultiPlaneOverlay() => Apply("Multi-Plane Overlay", Mpo);

    public OptimizationActionResult ApplyInputOptimizer() => Apply("Otimizador de input", [.. Mouse, .. Keyboard]);

    public OptimizationActionResult ApplyEliteMouseAndFramePacingPack() =>
        Apply("Elite Mouse + Frames", [.. Mouse, .. Hags, .. Mpo, .. GameDvr, .. GamePriority], [.. UsbInputPower, SetActiveScheme], CleanGamingCaches);

    public OptimizationActionResult ApplyDeepForumGamingPack() =>
        Apply("Deep Forum Pack", [.. GlobalTimerRequests, .. FaultTolerantHeapOff, .. PowerThrottlingOff, .. ForegroundPriority, .. GamePriority],
            [.. PowerLatency, SetActiveScheme], SaveDriverInventory);

    public OptimizationActionResult ApplyMegaAdvancedGamingLayer() =>
        Apply("Camada gamer avancada", [.. GameDvr, .. Hags, .. GamePriority, .. Responsiveness, .. ForegroundPriority, .. PowerThrottlingOff]);

    public OptimizationActionResult ApplyInsaneAdvancedGamingArsenal() =>
        Apply("Arsenal gamer completo",
            [.. GameDvr, .. Hags, .. Mpo, .. GamePriority, .. Responsiveness, .. ForegroundPriority, .. PowerThrottlingOff, .. Mouse, .. Keyboard, .. FaultTolerantHeapOff, .. GlobalTimerRequests],
            [.. PowerLatency, .. CpuParking, SetActiveScheme]);

    /// <summary>
    /// Only PCI devices of the display class get MSI mode; storage, NVMe and every other class are
    /// left alone.
    /// </summary>
    public OptimizationActionResult ApplyGpuMsiModeForDisplayAdapters() => Apply("MSI mode da GPU", PciDisplayAdapters()
        .Select(instance => D(Hklm, instance + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties", "MSISupported", 1)));

    public OptimizationActionResult ApplyUsbInputPowerLatencyPack() => Apply("Economia de energia USB/HID", commands: [.. UsbInputPower, SetActiveScheme]);

    // Windows.
    public OptimizationActionResult SetVisualEffectsForPerformance() => Apply("Efeitos visuais para desempenho",
    [
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2),
        S(Hkcu, @"Control Panel\Desktop\WindowMetrics", "MinAnimate", "0"),
        D(Hkcu, ExplorerAdvanced, "TaskbarAnimations", 0),
        D(Hkcu, @"Software\Microsoft\Windows\DWM", "EnableAeroPeek", 0),
        S(Hkcu, @"Control Panel\Desktop", "MenuShowDelay", "0")
    ]);

    public OptimizationActionResult DisableTransparencyEffects() =>
        Apply("Transparencia", [D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0)]);

    public OptimizationActionResult ApplyExplorerTweaks() => Apply("Explorer leve",
    [
        D(Hkcu, ExplorerAdvanced, "LaunchTo", 1),
        D(Hkcu, ExplorerAdvanced, "HideFileExt", 0),
        D(Hkcu, ExplorerAdvanced, "ShowSyncProviderNotifications", 0)
    ]);

    public OptimizationActionResult HideWidgetsAndChat() => Apply("Widgets e Chat",
    [
        D(Hkcu, ExplorerAdvanced, "TaskbarDa", 0),
        D(Hkcu, ExplorerAdvanced, "TaskbarMn", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0)
    ]);

    public OptimizationActionResult DisableWindowsSuggestionsAndBing() => Apply("Sugestoes do Windows e Bing",
    [
        D(Hkcu, ContentDelivery, "SubscribedContent-338388Enabled", 0),
        D(Hkcu, ContentDelivery, "SubscribedContent-338389Enabled", 0),
        D(Hkcu, ContentDelivery, "SystemPaneSuggestionsEnabled", 0),
        D(Hkcu, ContentDelivery, "SoftLandingEnabled", 0),
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0),
        D(Hkcu, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1)
    ]);

    public OptimizationActionResult DisableAdvertisingId() => Apply("ID de publicidade",
    [
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", 1)
    ]);

    public OptimizationActionResult DisableBackgroundApps() => Apply("Apps em segundo plano",
    [
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1),
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle", 0)
    ]);

    /// <summary>
    /// Marks known non-gaming apps of the user's Run key as disabled in StartupApproved, as Task
    /// Manager does; the Run entries themselves stay, so the user can enable them again there.
    /// </summary>
    public OptimizationActionResult DisableCommonStartupApps() => Apply("Apps comuns na inicializacao", CommonStartupApps()
        .Select(name => new UltraRegistryWrite(Hkcu, StartupApprovedRun, name, new byte[] { 3, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, RegistryValueKind.Binary)));

    public OptimizationActionResult ApplyStartupOptimization() => Apply("Atraso de inicializacao",
    [
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", 0),
        D(Hkcu, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "WaitForIdleState", 0)
    ]);

    public OptimizationActionResult DisableNtfsLastAccess() =>
        Apply("NTFS last access", commands: [Cmd("fsutil.exe", "behavior set disablelastaccess 1")]);

    public OptimizationActionResult DisableDeliveryOptimizationP2P() =>
        Apply("Delivery Optimization P2P", [D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0)]);

    public OptimizationActionResult ApplySafeWindowsDebloat() => Apply("Debloat seguro do Windows",
    [
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1),
        D(Hkcu, ContentDelivery, "SilentInstalledAppsEnabled", 0),
        D(Hkcu, ContentDelivery, "PreInstalledAppsEnabled", 0),
        D(Hkcu, ContentDelivery, "OemPreInstalledAppsEnabled", 0)
    ],
    [
        // Only these AppX names are removed: no Xbox, Store, Game Bar or driver packages.
        PowerShell("$n = 'Microsoft.BingNews','Microsoft.BingWeather','Microsoft.GetHelp','Microsoft.Getstarted','Microsoft.MicrosoftSolitaireCollection','Microsoft.People','Microsoft.WindowsFeedbackHub','Microsoft.MicrosoftOfficeHub','Clipchamp.Clipchamp'; " +
                   "Get-AppxPackage | Where-Object { $n -contains $_.Name } | Remove-AppxPackage -ErrorAction SilentlyContinue", 180)
    ]);

    public OptimizationActionResult DisableAiEdgeAndRecallBloat() => Apply("Copilot, Recall e Edge em segundo plano",
    [
        D(Hkcu, @"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1),
        D(Hkcu, ExplorerAdvanced, "ShowCopilotButton", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0)
    ]);

    public OptimizationActionResult ApplyDeepTelemetryAndScheduledTaskDebloat() => Apply("Telemetria e tarefas de manutencao",
    [
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable", 0),
        D(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory", 1)
    ],
    [
        Cmd("sc.exe", "config DiagTrack start= disabled"),
        DisableTask(@"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser"),
        DisableTask(@"\Microsoft\Windows\Application Experience\ProgramDataUpdater"),
        DisableTask(@"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator"),
        DisableTask(@"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip")
    ]);

    public OptimizationActionResult DisableWindowsBackgroundScheduledLoad() => Apply("Tarefas agendadas de fundo", commands:
    [
        DisableTask(@"\Microsoft\Windows\Maps\MapsUpdateTask"),
        DisableTask(@"\Microsoft\Windows\Maps\MapsToastTask"),
        DisableTask(@"\Microsoft\Windows\Feedback\Siuf\DmClient"),
        DisableTask(@"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload"),
        DisableTask(@"\Microsoft\Windows\Windows Error Reporting\QueueReporting"),
        DisableTask(@"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector")
    ]);

    /// <summary>
    /// Optional services that start with Windows (maps, prefetch, compatibility assistant, link
    /// tracking) go to manual start; only the retail demo service is disabled.
    /// </summary>
    public OptimizationActionResult OptimizeWindowsServicesForGaming() => Apply("Servicos para jogos", commands:
    [
        .. new[] { "MapsBroker", "SysMain", "PcaSvc", "TrkWks" }.Select(s => Cmd("sc.exe", $"config {s} start= demand")),
        Cmd("sc.exe", "config RetailDemo start= disabled")
    ]);

    public OptimizationActionResult StopGamingBackgroundServices() => Apply("Servicos de fundo parados", commands: BackgroundServicesStop);

    public OptimizationActionResult StopPerUserWindowsBackgroundServices() => Apply("Servicos por usuario pausados", commands:
    [
        PowerShell("Get-Service -Name OneSyncSvc_*,MessagingService_*,PimIndexMaintenanceSvc_*,CDPUserSvc_* | Where-Object Status -eq 'Running' | Stop-Service -Force -ErrorAction SilentlyContinue")
    ]);

    public OptimizationActionResult ApplyExtremeWindowsProcessMinimumMode() => Apply("Modo minimo de processos", commands: BackgroundServicesStop,
        extra: () => (ProcessPass(BackgroundApps, Stop), 0));

    // Cleaning, network and system.
    public OptimizationActionResult ClearTempFiles() => Apply("Arquivos temporarios", extra: () =>
    {
        if (!SystemCompatibility.IsWindows) return (0, 1);
        new CleanerService().CleanTempFolder(out var deleted);
        return (deleted, 0);
    });

    public OptimizationActionResult ClearGamingCaches() => Apply("Caches de jogos", extra: CleanGamingCaches);

    public OptimizationActionResult FlushDnsCache() => Apply("Cache DNS", commands: [Cmd("ipconfig.exe", "/flushdns")]);

    public OptimizationActionResult ResetTcpIp() => Apply("Reset TCP/IP (requer reinicio)", commands: [Cmd("netsh.exe", "int ip reset")]);

    public OptimizationActionResult ResetWinsock() => Apply("Reset Winsock (requer reinicio)", commands: [Cmd("netsh.exe", "winsock reset")]);

    public OptimizationActionResult ApplyGlobalNetworkLowLatencyPack() => Apply("Rede de baixa latencia", commands:
    [
        Cmd("netsh.exe", "int tcp set global rss=enabled"),
        Cmd("netsh.exe", "int tcp set global rsc=disabled"),
        Cmd("netsh.exe", "int tcp set global ecncapability=disabled"),
        Cmd("netsh.exe", "int udp set global uro=disabled"),
        PowerShell("Get-NetAdapter -Physical | Disable-NetAdapterPowerManagement -NoRestart -ErrorAction SilentlyContinue", 60)
    ]);

    public OptimizationActionResult CreateRestorePoint() => Apply("Ponto de restauracao", commands:
    [
        PowerShell("Checkpoint-Computer -Description '" + UIConstants.AppName + " Optimizer' -RestorePointType MODIFY_SETTINGS", 180)
    ]);

    // Mechanism: result, log and history.
    private static OptimizationActionResult Act(string action, Func<OptimizationActionResult> run, bool quiet = false)
    {
        var started = DateTime.Now;
        OptimizationActionResult result;
        _depth++;
        try { result = run(); }
        catch (Exception ex)
        {
            Logger.Log(ex);
            result = new(false, SystemCompatibility.CompatibleSkip(action + ": " + ex.Message));
        }
        finally { _depth--; }

        // Nested actions and quiet passes that changed nothing leave no record.
        if (_depth > 0 || (quiet && !result.Succeeded)) return result;
        Logger.LogEntry("OptimizationService", action + ": " + result.Message, DateTime.Now - started, result.Succeeded ? "INFO" : "WARN");
        History.AddRecord(new HistoryRecord
        {
            Category = "Optimization",
            Action = action,
            Result = result.Message,
            Details = result.Succeeded ? "Aplicado" : "Ignorado",
            DurationSeconds = (DateTime.Now - started).TotalSeconds
        });
        return result;
    }

    /// <summary>
    /// Writes the pack, runs the commands in order, then the extra step; the action succeeds when
    /// at least one item went in.
    /// </summary>
    private static OptimizationActionResult Apply(string action, IEnumerable<UltraRegistryWrite>? writes = null, IEnumerable<Command>? commands = null, Func<(int Done, int Skipped)>? extra = null) => Act(action, () =>
    {
        var (done, skipped) = Write(writes ?? []);
        foreach (var command in commands ?? [])
        {
            if (Run(command).Ok) done++;
            else skipped++;
        }
        if (extra != null)
        {
            var (extraDone, extraSkipped) = extra();
            done += extraDone;
            skipped += extraSkipped;
        }

        if (done > 0)
            return new(true, $"{action}: {done} ajuste(s) aplicado(s)" + (skipped > 0 ? $", {skipped} ignorado(s) por compatibilidade." : "."));
        if (skipped == 0 && SystemCompatibility.IsWindows)
            return new(true, action + ": nada a alterar neste PC.");
        return new(false, SystemCompatibility.CompatibleSkip(action + (SystemCompatibility.IsWindows && !SystemCompatibility.IsAdmin ? " (rode como administrador)." : ".")));
    });

    // Mechanism: registry.
    private static (int Done, int Skipped) Write(IEnumerable<UltraRegistryWrite> writes)
    {
        int done = 0, skipped = 0;
        foreach (var write in writes)
        {
            try
            {
                if (!SystemCompatibility.CanWriteRegistry(write.Root)) { skipped++; continue; }
                // The 64-bit view keeps HKLM\SOFTWARE writes out of WOW6432Node in a 32-bit process.
                using var hive = RegistryKey.OpenBaseKey(ReferenceEquals(write.Root, Hklm) ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
                using var key = hive.CreateSubKey(write.Path, true);
                if (key == null) { skipped++; continue; }
                key.SetValue(write.Name, write.Value, write.Kind);
                done++;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                skipped++;
            }
        }
        return (done, skipped);
    }

    private static UltraRegistryWrite D(RegistryKey root, string path, string name, int value) => new(root, path, name, value, RegistryValueKind.DWord);

    private static UltraRegistryWrite S(RegistryKey root, string path, string name, string value) => new(root, path, name, value, RegistryValueKind.String);

    private static UltraRegistryWrite[] GameMode(int value) =>
    [
        D(Hkcu, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", value),
        D(Hkcu, @"Software\Microsoft\GameBar", "AllowAutoGameMode", value)
    ];

    /// <summary>
    /// Enum\PCI\device\instance paths whose class is Display.
    /// </summary>
    private static IEnumerable<string> PciDisplayAdapters()
    {
        const string pci = @"SYSTEM\CurrentControlSet\Enum\PCI";
        var found = new List<string>();
        try
        {
            using var root = Hklm.OpenSubKey(pci);
            foreach (var device in root?.GetSubKeyNames() ?? [])
            {
                using var deviceKey = root!.OpenSubKey(device);
                foreach (var instance in deviceKey?.GetSubKeyNames() ?? [])
                {
                    using var instanceKey = deviceKey!.OpenSubKey(instance);
                    if (string.Equals(instanceKey?.GetValue("ClassGUID") as string, DisplayClassGuid, StringComparison.OrdinalIgnoreCase))
                        found.Add($@"{pci}\{device}\{instance}");
                }
            }
        }
        catch (Exception ex) { Logger.Log(ex); }
        return found;
    }

    private static IEnumerable<string> CommonStartupApps()
    {
        string[] common = ["OneDrive", "Spotify", "Skype", "com.squirrel.Teams.Teams", "MicrosoftEdgeAutoLaunch", "CCleaner"];
        try
        {
            using var run = Hkcu.OpenSubKey(RunKey);
            return (run?.GetValueNames() ?? []).Where(name => common.Any(c => name.StartsWith(c, StringComparison.OrdinalIgnoreCase))).ToArray();
        }
        catch (Exception ex) { Logger.Log(ex); return []; }
    }

    // Mechanism: commands.
    private sealed record Command(string File, string Args, int TimeoutSeconds = 20);

    private static Command Cmd(string file, string args, int timeoutSeconds = 20) => new(file, args, timeoutSeconds);

    private static Command Power(string subgroup, string setting, int value) => Cmd("powercfg.exe", $"/setacvalueindex SCHEME_CURRENT {subgroup} {setting} {value}");

    private static Command PowerShell(string script, int timeoutSeconds = 30) =>
        Cmd("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"", timeoutSeconds);

    private static Command DisableTask(string path) => Cmd("schtasks.exe", $"/Change /TN \"{path}\" /Disable");

    /// <summary>
    /// Runs only on Windows and when the command exists, with output captured and a time limit;
    /// Ok means exit code 0.
    /// </summary>
    private static (bool Ok, string Output) Run(Command command)
    {
        try
        {
            if (!SystemCompatibility.IsWindows) return (false, SystemCompatibility.CompatibleSkip(command.File));
            if (!SystemCompatibility.CommandExists(command.File)) return (false, SystemCompatibility.CompatibleSkip(command.File + " nao encontrado"));
            var (exitCode, text) = ProcessRunner.Run(command.File, command.Args, TimeSpan.FromSeconds(command.TimeoutSeconds));
            if (exitCode != 0)
                Logger.LogEntry("OptimizationService", $"{command.File} {command.Args} (saida {exitCode}): {text}", null, "WARN");
            return (exitCode == 0, text);
        }
        catch (TimeoutException)
        {
            Logger.LogEntry("OptimizationService", $"{command.File} {command.Args}: tempo limite", null, "WARN");
            return (false, command.File + " ignorado por tempo limite de seguranca.");
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return (false, SystemCompatibility.CompatibleSkip(ex.Message));
        }
    }

    private static (int Done, int Skipped) SaveDriverInventory()
    {
        var (ok, output) = Run(Cmd("driverquery.exe", "/v /fo csv", 60));
        if (!ok) return (0, 1);
        try
        {
            Directory.CreateDirectory(ReportDir);
            File.WriteAllText(Path.Combine(ReportDir, $"drivers_{DateTime.Now:yyyyMMdd_HHmmss}.csv"), output);
            return (1, 0);
        }
        catch (Exception ex) { Logger.Log(ex); return (0, 1); }
    }

    // Power plans.
    private static OptimizationActionResult ActivateScheme(string name, string guid) =>
        Run(Cmd("powercfg.exe", "/setactive " + guid)).Ok ? new(true, name + " ativado.") : new(false, SystemCompatibility.CompatibleSkip(name + "."));

    /// <summary>
    /// Activates an Ultimate Performance scheme that already exists (the template itself, the copy
    /// this app made, or one named Ultimate Performance / Desempenho Maximo); only when none is
    /// listed is the template duplicated, once, under the fixed copy GUID.
    /// </summary>
    private static OptimizationActionResult UltimatePlan()
    {
        const string name = "Plano Ultimate Performance";
        var (listed, list) = Run(Cmd("powercfg.exe", "/list"));
        if (!listed) return new(false, SystemCompatibility.CompatibleSkip(name + "."));
        var existing = Regex.Matches(list, @"([0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\s+\(([^)]*)\)").Cast<Match>()
            .Where(m => m.Groups[1].Value.Equals(UltimateTemplate, StringComparison.OrdinalIgnoreCase)
                        || m.Groups[1].Value.Equals(UltimateCopy, StringComparison.OrdinalIgnoreCase)
                        || m.Groups[2].Value.IndexOf("Ultimate", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.Groups[2].Value.StartsWith("Desempenho M", StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Groups[1].Value).FirstOrDefault();
        if (existing == null && !Run(Cmd("powercfg.exe", $"/duplicatescheme {UltimateTemplate} {UltimateCopy}")).Ok)
            return new(false, SystemCompatibility.CompatibleSkip(name + " (plano nao disponivel nesta edicao do Windows)."));
        return ActivateScheme(name, existing ?? UltimateCopy);
    }

    // Mechanism: processes.
    /// <summary>
    /// Applies change to the running processes named in names that ProcessSafety does not protect;
    /// returns how many were changed. ProcessSafety keeps the games from being closed, so the pass
    /// that raises their priority sets spareProtected to false; this app is never touched.
    /// </summary>
    private static int ProcessPass(IEnumerable<string> names, Func<Process, bool> change, bool spareProtected = true)
    {
        var targets = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var changed = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (targets.Contains(process.ProcessName) && process.Id != Environment.ProcessId
                        && (!spareProtected || !ProcessSafety.IsProtectedProcess(process)) && change(process)) changed++;
                }
                catch (Exception ex) { Logger.Log(ex); }
            }
        }
        return changed;
    }

    private static OptimizationActionResult PassResult(string action, int count) =>
        new(count > 0, count > 0 ? $"{action}: {count} processo(s)." : SystemCompatibility.CompatibleSkip(action + ": nenhum processo elegivel."));

    /// <summary>
    /// A process already at the target, or set to RealTime or Idle on purpose, is left as it is.
    /// </summary>
    private static bool SetPriority(Process process, ProcessPriorityClass priority)
    {
        var current = process.PriorityClass;
        if (current == priority || current is ProcessPriorityClass.RealTime or ProcessPriorityClass.Idle) return false;
        process.PriorityClass = priority;
        return true;
    }

    /// <summary>
    /// Asks the app to close its window first and ends it only if it has none or does not close
    /// within 1.5 s.
    /// </summary>
    private static bool Stop(Process process)
    {
        if (!process.CloseMainWindow() || !process.WaitForExit(1500)) process.Kill();
        return true;
    }

    // Mechanism: files.
    private static (int Done, int Skipped) CleanGamingCaches()
    {
        if (!SystemCompatibility.IsWindows) return (0, 1);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] folders =
        [
            Path.Combine(local, "D3DSCache"),
            Path.Combine(local, "NVIDIA", "DXCache"),
            Path.Combine(local, "NVIDIA", "GLCache"),
            Path.Combine(local, "AMD", "DxCache"),
            Path.Combine(local, "AMD", "GLCache"),
            Path.Combine(Path.GetDirectoryName(local) ?? local, "LocalLow", "Intel", "ShaderCache")
        ];
        int deleted = 0, locked = 0;
        foreach (var folder in folders.Where(Directory.Exists))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // Files a running game holds open stay; the driver rebuilds the rest on demand.
                    try { File.Delete(file); deleted++; }
                    catch { locked++; }
                }
            }
            catch (Exception ex) { Logger.Log(ex); locked++; }
        }
        return (deleted, locked);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);
}
