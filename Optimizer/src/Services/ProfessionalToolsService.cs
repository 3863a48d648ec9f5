/*
 * Builds a catalog of system tweaks, cleaners, diagnostics and maintenance commands, and checks
 * whether each one can run on the current machine. Each entry is a ProfessionalTool that pairs an
 * async Apply with an async Restore. GetTools builds the catalog once per instance through local
 * factories that share dedup sets. A registry value, command line or cleaner folder therefore
 * belongs to the first tool that lists it, and later repeats apply nothing or are dropped.
 * Registry, power and cleaner tools write backups under a per-user folder, and Restore finds the
 * newest one for the same Id. External commands go through one runner that limits their run time
 * and turns exit codes into results.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

/// <summary>
/// Per-instance state is the tool cache and the GPU name cache, so a new instance rebuilds both.
/// The only static data are the two folder paths.
/// </summary>
public sealed class ProfessionalToolsService
{
    /// <summary>
    /// This is the root for everything the class writes. Backups go under BackupDir, while the
    /// tweak and config exports read from here and write to its exports subfolder.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer");
    /// <summary>
    /// Every backup name starts with the tool Id, and each Restore searches by that Id prefix.
    /// Renaming a tool's Id cuts it off from the backups already on disk.
    /// </summary>
    private static readonly string BackupDir = Path.Combine(BaseDir, "backups", "tools");
    /// <summary>
    /// One service object is shared by every tool this instance builds. It serves both the
    /// optimizer-backed tools and the FPS preset that WithFpsFoundation appends.
    /// </summary>
    private readonly OptimizationService _optimizer = new();

    /// <summary>
    /// Null until the first GetTools call. After that the same array is returned, so the closures
    /// and dedup decisions made while building stay fixed for the life of this instance.
    /// </summary>
    private IReadOnlyList<ProfessionalTool>? _cachedTools;

    /// <summary>
    /// Filled the first time GpuName is read and then reused, so IsCompatible never sees a GPU
    /// change made while the app runs.
    /// </summary>
    private string? _cachedGpuName;

    /// <summary>
    /// The order of the Add calls matters. The dedup sets give a contested registry value, command
    /// or folder to the first tool that lists it, and Add keeps the first tool with a given Id or
    /// Name. Moving a call earlier can empty a later tool and change which tools get the FPS
    /// preset.
    /// </summary>
    public IReadOnlyList<ProfessionalTool> GetTools()
    {
        // On a cache hit nothing below runs again, so side effects such as claiming keys happen
        // only once per instance.
        if (_cachedTools != null) return _cachedTools;

        // Holds RegistryChange.Key strings. Matching ignores case, so 'SOFTWARE' and 'Software' in
        // a subkey path count as the same value.
        var registryTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds 'file args' trimmed, so the same executable with the same arguments is one entry
        // whatever Id it comes under. Commands built through Tool directly are not tracked here.
        var commandTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds paths normalized by Path.GetFullPath, so two spellings of one folder collapse into
        // a single claim.
        var cleanerTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids of registry tools whose every change was already claimed. The final projection
        // leaves these tools without the FPS preset.
        var coveredIds = new HashSet<string>();
        var tools = new List<ProfessionalTool>();

        // Discards tools with a blank Id, which is how ProcessTool marks a repeated command. It
        // also discards any tool that matches an earlier one by Id or Name, with no message.
        void Add(ProfessionalTool tool)
        {
            if (string.IsNullOrWhiteSpace(tool.Id)) return;
            // The first tool wins. Ids are compared exactly and Names ignoring case, so two
            // entries with different Ids but the same Name keep only the earlier one.
            if (tools.Any(t => t.Id == tool.Id || string.Equals(t.Name, tool.Name, StringComparison.OrdinalIgnoreCase))) return;
            tools.Add(tool);
        }

        // Builds a tool whose Apply writes only the changes it managed to claim, and whose Restore
        // reads back that tool's newest JSON backup.
        ProfessionalTool RegistryTool(string id, string category, string name, string description, bool admin, params RegistryChange[] changes)
        {
            // Keys are claimed here, before Add decides whether to keep the tool. So a tool later
            // rejected for a duplicate Id or Name still takes its keys, and no later tool can
            // write them. A change survives only if no earlier RegistryTool call in this method
            // listed the same hive, subkey and value name, compared case-insensitively.
            // A tool left with no change of its own gets neither the FPS preset nor a registry restore.
            var unique = changes.Where(c => registryTargets.Add(c.Key)).ToArray();
            // Example: gaming.input-latency claims MouseSpeed first, so x.input.mouse-speed-off is
            // left with no change and its Id lands here. Its Apply then returns only the
            // already-covered message.
            if (unique.Length == 0) coveredIds.Add(id);
            // The Apply closure captures the filtered array, not the params array, so only claimed
            // changes are backed up and written.
            return Tool(id, category, name, description, admin, () => ApplyRegistryAsync(id, unique), unique.Length == 0 ? NoRestoreAsync : () => RestoreRegistryAsync(id));
        }

        // Wraps one external command. The timeout applies only to Apply; the optional restore
        // command always runs with the runner's default limit.
        ProfessionalTool ProcessTool(string id, string category, string name, string description, string file, string args, bool admin,
            string restoreFile = "", string restoreArgs = "", TimeSpan? timeout = null)
        {
            // A command line seen before yields a tool with an empty Id, which Add discards, so
            // the repeat never appears in the list. Example: a second 'ipconfig.exe /flushdns'
            // would be dropped here.
            if (!commandTargets.Add($"{file} {args}".Trim()))
                return Tool(string.Empty, category, name, description, admin, NoRestoreAsync, NoRestoreAsync);
            return Tool(
                id,
                category,
                name,
                description,
                admin,
                () => RunProcessAsync(file, args, timeout),
                string.IsNullOrWhiteSpace(restoreFile)
                    ? NoRestoreAsync
                    : () => RunProcessAsync(restoreFile, restoreArgs));
        }

        // Cleaner tools are always marked as not needing admin. Their Restore only reports where
        // the moved files went.
        ProfessionalTool CleanerTool(string id, string category, string name, string description, params string[] paths)
        {
            // Blank paths are ignored, and a folder an earlier cleaner already claimed is removed.
            // Kept entries stay as given, not normalized. A cleaner left with no paths is still
            // listed and reports that no old file was found.
            var unique = paths
                .Where(p => !string.IsNullOrWhiteSpace(p) && cleanerTargets.Add(Path.GetFullPath(p)))
                .ToArray();
            // Apply moves old files into a backup folder named after the Id, and Restore only
            // locates that folder.
            return Tool(id, category, name, description, false,
                () => MoveFilesToBackupAsync(id, unique), () => LocateFileBackupAsync(id));
        }

        // These folder roots are resolved once per build and baked into the cleaner paths below.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // Gaming
        Add(RegistryTool("gaming.game-mode-plus", "Gaming", "Game Mode Plus", "Ativa o modo jogo nativo sem automacao de input.", false,
            R(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode", RegistryValueKind.DWord, 1),
            R(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", RegistryValueKind.DWord, 1)));
        // Needs admin because one value lives under LocalMachine. Because this call comes first,
        // it claims five GameDVR values that later one-value tools repeat, and those tools then
        // apply nothing.
        Add(RegistryTool("gaming.fullscreen", "Gaming", "Fullscreen Optimization Manager", "Desativa Game DVR/captura em segundo plano e reduz interferencia em tela cheia.", true,
            R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegistryValueKind.DWord, 0),
            R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled", RegistryValueKind.DWord, 0),
            R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", RegistryValueKind.DWord, 0),
            R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", RegistryValueKind.DWord, 2),
            R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", RegistryValueKind.DWord, 0)));
        // Only raises the priority of matching processes that are already running. Nothing is
        // stored, so Restore just returns a note.
        Add(ProcessPriorityTool("gaming.priority", "Gaming", "Game Process Priority", "Eleva prioridade de jogos conhecidos que estiverem abertos."));
        // Covers three launcher cache folders, two under the user profile and one under the common
        // application data folder. Folders that do not exist are skipped when the tool runs.
        Add(CleanerTool("gaming.temp-cache", "Gaming", "Temporary Game Cache Cleaner", "Move caches temporarios de launchers para backup.",
            Path.Combine(localAppData, "EpicGamesLauncher", "Saved", "webcache"),
            Path.Combine(appData, "Battle.net", "Cache"),
            Path.Combine(commonAppData, "Battle.net", "Cache")));
        // Claims the three mouse values and two keyboard values first. This is why the later mouse
        // curve tool and the x.input keyboard entries find those values taken.
        Add(RegistryTool("gaming.input-latency", "Gaming", "Input Latency Optimizer", "Remove aceleracao do mouse e reduz atraso de teclado.", false,
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Keyboard", "KeyboardDelay", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Keyboard", "KeyboardSpeed", RegistryValueKind.String, "31")));

        // Optimizer-backed entries keep no backup here. Their Restore is the no-restore note, and
        // their message comes straight from the service action.
        Add(OptimizerTool("gaming.elite-mouse-frames", "Gaming / Mouse & Keyboard", "Elite Mouse + Frames", "Mouse 1:1, HID power off, HAGS/MPO/GameDVR/cache e prioridade de jogo.", true, _optimizer.ApplyEliteMouseAndFramePacingPack));
        Add(OptimizerTool("gaming.deep-forum-pack", "Gaming", "Deep Forum Pack", "Timer seguro, FTH, power low-latency, DPC/driver inventory e ajustes de frame-time.", true, _optimizer.ApplyDeepForumGamingPack));
        Add(OptimizerTool("gaming.process-minimum", "Gaming / Windows", "Windows Process Minimum", "Reduz processos/servicos de fundo para jogar sem fechar Discord, jogos e launchers.", true, _optimizer.ApplyExtremeWindowsProcessMinimumMode));

        // GPU
        Add(RegistryTool("gpu.scheduling", "GPU", "GPU Scheduling Manager", "Ativa Hardware Accelerated GPU Scheduling quando o Windows/driver suportam.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", RegistryValueKind.DWord, 2)));
        Add(OptimizerTool("gpu.msi-display", "GPU", "GPU MSI Mode Safe", "Ativa MSI mode somente em adaptadores de video PCIe. Nunca mexe em NVMe/storage.", true, _optimizer.ApplyGpuMsiModeForDisplayAdapters));
        // Claims the Dwm OverlayTestMode value, so x.gpu.mpo-off later finds it taken and applies
        // nothing.
        Add(RegistryTool("gpu.mpo-stutter", "GPU", "MPO Stutter Fix", "Desativa Multi-Plane Overlay para testar microstutter/overlay.", true,
            R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", RegistryValueKind.DWord, 5)));
        // Both values share the GraphicsDrivers subkey with HwSchMode. Each is still a separate
        // claim, because the key string includes the value name.
        Add(RegistryTool("gpu.tdr-stability", "GPU", "Driver Timeout Stability", "Ajusta TDR para reduzir reset agressivo do driver em jogos pesados.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDelay", RegistryValueKind.DWord, 10),
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDdiDelay", RegistryValueKind.DWord, 20)));
        // This is a vendor category, so IsCompatible returns false unless the detected GPU name
        // contains the vendor word from the category.
        Add(CleanerTool("gpu.nvidia-shader", "GPU / NVIDIA", "NVIDIA Shader Cache Manager", "Move caches NVIDIA DX/GL antigos para backup.",
            Path.Combine(localAppData, "NVIDIA", "DXCache"), Path.Combine(localAppData, "NVIDIA", "GLCache"), Path.Combine(commonAppData, "NVIDIA Corporation", "NV_Cache")));
        // cmd runs the driverquery fallback only when the first command fails, because of '||'.
        // The pipe into findstr keeps only lines containing the vendor word, ignoring case.
        Add(InfoTool("gpu.nvidia-info", "GPU / NVIDIA", "NVIDIA Driver Information", "Mostra informacoes do driver NVIDIA.",
            () => RunProcessAsync("cmd.exe", "/c nvidia-smi --query-gpu=name,driver_version --format=csv,noheader || driverquery /v /fo list | findstr /i nvidia")));
        Add(CleanerTool("gpu.amd-shader", "GPU / AMD", "AMD Shader Cache Manager", "Move caches AMD antigos para backup.",
            Path.Combine(localAppData, "AMD", "DxCache"), Path.Combine(localAppData, "AMD", "GLCache")));
        // findstr treats space-separated words inside one quoted string as alternatives, so a line
        // matching either word is printed.
        Add(InfoTool("gpu.amd-info", "GPU / AMD", "AMD Driver Information", "Mostra informacoes do driver AMD/Radeon.",
            () => RunProcessAsync("cmd.exe", "/c driverquery /v /fo list | findstr /i \"amd radeon\"")));

        // CPU/Memory/Network/Cleaning/Power
        Add(Tool("cpu.ultimate", "CPU", "Ultimate Performance", "Ativa Ultimate Performance sem duplicar o plano.", true,
            () => Task.FromResult(new ProfessionalToolResult(_optimizer.SetUltimatePerformancePowerPlan(), "Plano Ultimate Performance solicitado.")),
            () => Task.FromResult(new ProfessionalToolResult(_optimizer.SetBalancedPowerPlan(), "Plano Balanceado solicitado."))));
        // Power setting tools change only the AC value of the scheme that is active at apply time,
        // and they export that scheme first. Example: this one runs 'powercfg /setacvalueindex
        // SCHEME_CURRENT SUB_PROCESSOR CPMINCORES 100'.
        Add(PowerSettingTool("cpu.parking", "CPU", "CPU Parking Manager", "Ajusta estacionamento de nucleos do plano atual.", "SUB_PROCESSOR", "CPMINCORES", "100"));
        // Claims Win32PrioritySeparation, so x.cpu.priority-separation later finds it taken and
        // applies nothing.
        Add(RegistryTool("cpu.foreground", "CPU", "Foreground Boost", "Prioriza aplicacoes em primeiro plano.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", RegistryValueKind.DWord, 38)));
        Add(PowerSettingTool("cpu.scheduler", "CPU", "Scheduler Optimizer", "Ajusta boost do processador no plano atual.", "SUB_PROCESSOR", "PERFBOOSTMODE", "2"));
        Add(PowerSettingTool("cpu.epp", "CPU", "CPU EPP Max Performance", "Forca Energy Performance Preference para desempenho no AC.", "SUB_PROCESSOR", "PERFEPP", "0"));
        Add(PowerSettingTool("cpu.boost-policy", "CPU", "CPU Boost Policy Max", "Forca politica de boost do processador em 100 no AC.", "SUB_PROCESSOR", "PERFBOOSTPOL", "100"));
        Add(PowerSettingTool("cpu.min-clock", "CPU", "CPU Minimum Clock Max", "Mantem clock minimo do processador alto no AC.", "SUB_PROCESSOR", "PROCTHROTTLEMIN", "100"));

        // Always reports success, because nothing checks how FreeMemory went.
        Add(Tool("memory.working-set", "Memory", "Working Set Cleaner", "Executa coleta segura e reduz working set do app.", false, () =>
        {
            _optimizer.FreeMemory();
            return Task.FromResult(ProfessionalToolResult.Ok("Working set limpo com seguranca."));
        }, NoRestoreAsync));
        // Path.GetTempPath ends with a separator, so Path.GetFileName of this root is empty. Moved
        // temp files therefore land directly in the backup folder instead of in a named subfolder.
        Add(CleanerTool("memory.temp", "Memory", "Temporary Memory Cleaner", "Move temporarios antigos para backup.", Path.GetTempPath()));
        // Runs a PowerShell cmdlet under the default time limit, with no restore command, so
        // Restore returns the no-restore note.
        Add(ProcessTool("memory.compression", "Memory", "Memory Compression Manager", "Mantem comportamento padrao/seguro de compressao de memoria.",
            "powershell.exe", "-NoProfile -Command \"Enable-MMAgent -MemoryCompression\"", true));
        // Claims ClearPageFileAtShutdown, so x.cpu.clear-pagefile-off later applies nothing.
        Add(RegistryTool("memory.no-clear-pagefile", "Memory", "No Clear Pagefile Shutdown", "Evita limpeza lenta do pagefile no desligamento.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "ClearPageFileAtShutdown", RegistryValueKind.DWord, 0)));
        // Claims two Memory Management values. x.cpu.disable-paging-exec and x.cpu.large-cache-off
        // repeat them and become no-ops.
        Add(RegistryTool("memory.disable-paging-executive", "Memory", "Kernel Memory Residency", "Mantem partes do kernel em RAM em PCs com memoria suficiente.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "DisablePagingExecutive", RegistryValueKind.DWord, 1),
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", RegistryValueKind.DWord, 0)));

        // Claims the command line 'ipconfig.exe /flushdns'. tools.network runs its own flush
        // through Tool directly, so this claim does not affect it.
        Add(ProcessTool("network.dns", "Network", "DNS Flush", "Limpa cache DNS local.", "ipconfig.exe", "/flushdns", false));
        // The two netsh resets have no restore command, and their changes persist until the next
        // reset.
        Add(ProcessTool("network.winsock", "Network", "Winsock Reset", "Reseta catalogo Winsock. Requer reinicio.", "netsh.exe", "winsock reset", true));
        Add(ProcessTool("network.tcp", "Network", "TCP Optimization", "Reseta pilha TCP/IP. Requer reinicio.", "netsh.exe", "int ip reset", true));
        Add(OptimizerTool("network.low-latency-global", "Network", "Global Network Low-Latency", "RSS/RSC/ECN/URO e economia de energia da placa de rede para jogos online.", true, _optimizer.ApplyGlobalNetworkLowLatencyPack));
        // Information only: it reads interface MTUs and writes nothing.
        Add(InfoTool("network.mtu", "Network", "MTU Optimizer", "Diagnostica MTU das interfaces ativas sem alterar sua rede as cegas.", NetworkInfoAsync));
        // Built with Tool rather than ProcessTool, so its command is never checked against the
        // command set. Because of '&&', renew runs only after release succeeds.
        Add(Tool("network.latency", "Network", "Network Latency Optimizer", "Renova lease IP sem repetir limpeza DNS.", false, async () =>
        {
            // Success and message are copied from the runner unchanged, so a timeout or a nonzero
            // cmd exit becomes a failed result.
            var result = await RunProcessAsync("cmd.exe", "/c ipconfig /release && ipconfig /renew");
            return new ProfessionalToolResult(result.Succeeded, result.Message);
        }, NoRestoreAsync));
        // Because of '&&', route print runs only if ipconfig exits with code zero.
        Add(InfoTool("network.diagnostics", "Network", "Network Diagnostics", "Executa diagnostico basico de rede.", () => RunProcessAsync("cmd.exe", "/c ipconfig /all && route print")));
        // Sends four echo requests to each of two public resolvers. The second set runs only if
        // the first ping exits with code zero.
        Add(InfoTool("network.ping", "Network", "Ping Test", "Mede latencia ate resolvedores publicos.", () => RunProcessAsync("cmd.exe", "/c ping 1.1.1.1 -n 4 && ping 8.8.8.8 -n 4")));

        Add(CleanerTool("clean.directx", "Cleaning", "DirectX Cache Cleaner", "Move cache DirectX antigo para backup.",
            Path.Combine(localAppData, "D3DSCache"), Path.Combine(localAppData, "Microsoft", "DirectX Shader Cache")));
        // Files under the Windows folder that the process cannot move are logged by the cleaner
        // and left in place.
        Add(CleanerTool("clean.prefetch", "Cleaning", "Prefetch Cleaner", "Move Prefetch antigo para backup.", Path.Combine(windows, "Prefetch")));
        Add(CleanerTool("clean.delivery", "Cleaning", "Delivery Optimization Cache Cleaner", "Move cache de Delivery Optimization para backup.", Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization")));
        Add(CleanerTool("clean.update", "Cleaning", "Windows Update Cache Cleaner", "Move cache de download do Windows Update para backup.", Path.Combine(windows, "SoftwareDistribution", "Download")));
        // Covers the whole Explorer folder under LocalAppData, not just thumbnail files. The
        // two-hour age filter spares files written recently.
        Add(CleanerTool("clean.thumbnails", "Cleaning", "Thumbnail Cache Cleaner", "Move cache de miniaturas do Explorer para backup.", Path.Combine(localAppData, "Microsoft", "Windows", "Explorer")));
        Add(CleanerTool("clean.logs", "Cleaning", "Log Cleaner", "Move logs antigos do Windows para backup.", Path.Combine(windows, "Logs")));
        // A new CleanerService is created on every Apply, and the bool it returns becomes the
        // success flag.
        Add(Tool("clean.recycle", "Cleaning", "Recycle Bin Cleaner", "Esvazia a lixeira via API oficial do Windows.", false, () => Task.FromResult(new ProfessionalToolResult(new CleanerService().EmptyRecycleBin(true), "Lixeira esvaziada ou ja vazia.")), NoRestoreAsync));

        // Restore selects the Balanced plan, whatever plan was active before Apply.
        Add(Tool("power.high", "Power", "High Performance Plan", "Ativa Alto Desempenho.", true, () =>
            Task.FromResult(new ProfessionalToolResult(_optimizer.SetHighPerformancePowerPlan(), "Plano Alto Desempenho solicitado.")),
            () => Task.FromResult(new ProfessionalToolResult(_optimizer.SetBalancedPowerPlan(), "Plano Balanceado solicitado."))));
        // These power entries share the export-then-set flow. Each writes its own .pow file named
        // by its Id, so restoring one does not use another's export.
        Add(PowerSettingTool("power.usb", "Power", "USB Power Optimizer", "Desativa suspensao seletiva USB no AC.", "SUB_USB", "USBSELECTIVE", "0"));
        Add(PowerSettingTool("power.pcie", "Power", "PCI Express Power Optimizer", "Desativa PCIe Link State Power Management no AC.", "SUB_PCIEXPRESS", "ASPM", "0"));
        Add(PowerSettingTool("power.processor", "Power", "Processor Power Optimizer", "Mantem CPU maxima no AC.", "SUB_PROCESSOR", "PROCTHROTTLEMAX", "100"));
        Add(PowerSettingTool("power.disk-idle", "Power", "Disk Idle Off", "Evita desligamento de disco durante jogo/streaming de assets.", "SUB_DISK", "DISKIDLE", "0"));
        Add(PowerSettingTool("power.sleep-off", "Power", "Sleep During Gaming Off", "Evita standby automatico no plano gamer.", "SUB_SLEEP", "STANDBYIDLE", "0"));

        // Read-only listing. PowerShell output is formatted as a table and returned as the
        // message.
        Add(InfoTool("input.usb-polling", "Mouse & Keyboard", "USB Polling Information", "Lista dispositivos USB/HID detectados.",
            () => RunProcessAsync("powershell.exe", "-NoProfile -Command \"Get-PnpDevice -Class Mouse,Keyboard,HIDClass | Select-Object Status,Class,FriendlyName | Format-Table -AutoSize\"")));
        // Reads the same five values gaming.input-latency writes, so it shows whether those
        // changes are in place.
        Add(InfoTool("input.diagnostics", "Mouse & Keyboard", "Input Diagnostics", "Mostra valores atuais de mouse e teclado sem duplicar o otimizador de input.", InputDiagnosticsAsync));
        Add(OptimizerTool("input.usb-hid-power", "Mouse & Keyboard", "USB/HID Power Latency", "Remove economia de energia de mouse, teclado e HID para reduzir atraso.", true, _optimizer.ApplyUsbInputPowerLatencyPack));
        // Three of these six values are already claimed by gaming.input-latency. Only
        // SnapToDefaultButton, MouseTrails and MouseHoverTime are written and backed up by this
        // tool.
        Add(RegistryTool("input.raw-mouse-curve", "Mouse & Keyboard", "Raw Mouse Curve Reset", "Reforca curva linear e desativa aceleracao/snap/trails.", false,
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "SnapToDefaultButton", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseTrails", RegistryValueKind.String, "0"),
            R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseHoverTime", RegistryValueKind.String, "10")));

        // Windows/Tools/Backup
        Add(Tool("windows.restore-point", "Windows", "Restore Point Creator", "Cria ponto de restauracao.", true, () => Task.FromResult(ToProfessional(_optimizer.CreateRestorePoint())), NoRestoreAsync));
        // These Windows entries hand all the work to the optimizer service and keep no backup
        // here, so their Restore is the no-restore note.
        Add(OptimizerTool("windows.safe-debloat", "Windows", "Safe Windows Debloat", "Remove bloat AppX seguro e desativa consumer features preservando jogos/Discord.", true, _optimizer.ApplySafeWindowsDebloat));
        Add(OptimizerTool("windows.ai-edge-recall", "Windows", "AI Edge Recall Debloat", "Desativa Copilot/Recall/Edge background quando presentes.", true, _optimizer.DisableAiEdgeAndRecallBloat));
        Add(OptimizerTool("windows.telemetry-deep", "Windows", "Deep Telemetry Reduction", "Reduz telemetria, AppCompat e tarefas agendadas de manutencao.", true, _optimizer.ApplyDeepTelemetryAndScheduledTaskDebloat));
        Add(OptimizerTool("windows.services-gaming", "Windows", "Services For Gaming", "Configura servicos para reduzir carga em segundo plano sem quebrar funcoes essenciais.", true, _optimizer.OptimizeWindowsServicesForGaming));
        Add(OptimizerTool("windows.background-tasks", "Windows", "Scheduled Background Load Off", "Desativa tarefas que causam uso em background e telemetria.", true, _optimizer.DisableWindowsBackgroundScheduledLoad));
        Add(OptimizerTool("windows.per-user-services", "Windows", "Per-User Services Pause", "Pausa servicos por usuario que sobem processos invisiveis.", true, _optimizer.StopPerUserWindowsBackgroundServices));
        // Claims HiberbootEnabled, so x.windows.fast-startup-disable later applies nothing.
        Add(RegistryTool("windows.fast-startup-off", "Windows", "Fast Startup Off", "Desativa inicializacao rapida para evitar estado de driver/cache corrompido.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", RegistryValueKind.DWord, 0)));
        // Claims PowerThrottlingOff, so x.cpu.power-throttle-off later applies nothing.
        Add(RegistryTool("windows.power-throttling-off", "Windows", "Power Throttling Off", "Desativa throttling de energia em background para consistencia de frame-time.", true,
            R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", RegistryValueKind.DWord, 1)));

        // A table of single-value registry tools, registered after the named tools so any value
        // those already listed stays with them. An entry whose value was claimed stays in the list
        // but applies nothing, has no registry restore and gets no FPS preset.
        foreach (var item in new (string Id, string Category, string Name, string Description, bool Admin, RegistryChange Change)[]
        {
            ("x.gaming.auto-game-mode", "Gaming", "Auto Game Mode Lock", "Forca Game Mode automatico para jogos detectados.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", RegistryValueKind.DWord, 1)),
            ("x.gaming.allow-game-mode", "Gaming", "Allow Game Mode Lock", "Mantem o Game Mode permitido no usuario atual.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode", RegistryValueKind.DWord, 1)),
            ("x.gaming.gamebar-startup-off", "Gaming", "Game Bar Startup Panel Off", "Remove painel inicial da Game Bar.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "ShowStartupPanel", RegistryValueKind.DWord, 0)),
            ("x.gaming.gamebar-nexus-off", "Gaming", "Game Bar Nexus Off", "Reduz integracao da Game Bar com shell.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled", RegistryValueKind.DWord, 0)),
            ("x.gaming.gamedvr-appcapture-off", "Gaming", "GameDVR App Capture Off", "Desativa captura em segundo plano.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegistryValueKind.DWord, 0)),
            ("x.gaming.gamedvr-audio-off", "Gaming", "GameDVR Audio Capture Off", "Desativa captura de audio do GameDVR.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "AudioCaptureEnabled", RegistryValueKind.DWord, 0)),
            ("x.gaming.gamedvr-historical-off", "Gaming", "GameDVR Historical Capture Off", "Desativa gravacao historica.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled", RegistryValueKind.DWord, 0)),
            ("x.gaming.gamedvr-store-off", "Gaming", "GameConfig DVR Off", "Desativa GameDVR no GameConfigStore.", false, R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", RegistryValueKind.DWord, 0)),
            ("x.gaming.fse-mode", "Gaming", "FSE Behavior Mode", "Ajusta comportamento de tela cheia para jogos.", false, R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", RegistryValueKind.DWord, 2)),
            ("x.gaming.fse-honor", "Gaming", "Honor FSE Behavior", "Respeita comportamento FSE definido.", false, R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", RegistryValueKind.DWord, 1)),
            ("x.gaming.dxgi-fse", "Gaming", "DXGI FSE Compatibility", "Ajusta compatibilidade DXGI em tela cheia.", false, R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible", RegistryValueKind.DWord, 1)),
            ("x.gaming.efse-flags", "Gaming", "EFSE Feature Flags Off", "Remove flags extras de EFSE.", false, R(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_EFSEFeatureFlags", RegistryValueKind.DWord, 0)),
            ("x.gaming.policy-dvr-off", "Gaming", "Policy GameDVR Off", "Bloqueia GameDVR por politica.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", RegistryValueKind.DWord, 0)),
            ("x.gaming.mmcss-responsiveness", "Gaming", "MMCSS Responsiveness 0", "Reduz reserva do sistema para jogo em foreground.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", RegistryValueKind.DWord, 0)),
            ("x.gaming.mmcss-network", "Gaming", "MMCSS Network Throttle Off", "Remove throttling de rede no perfil multimidia.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", RegistryValueKind.DWord, unchecked((int)0xffffffff))),
            ("x.gaming.games-gpu-priority", "Gaming", "Games GPU Priority 8", "Prioridade alta de GPU no perfil Games.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority", RegistryValueKind.DWord, 8)),
            ("x.gaming.games-priority", "Gaming", "Games CPU Priority 6", "Prioridade alta do scheduler no perfil Games.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", RegistryValueKind.DWord, 6)),
            ("x.gaming.games-clock-rate", "Gaming", "Games Clock Rate", "Define clock rate do perfil Games.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Clock Rate", RegistryValueKind.DWord, 10000)),
            ("x.gaming.games-bg-false", "Gaming", "Games Background False", "Marca perfil Games como foreground.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Background Only", RegistryValueKind.String, "False")),
            ("x.gaming.games-sfio-high", "Gaming", "Games SFIO High", "Prioridade de IO alta para Games.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "SFIO Priority", RegistryValueKind.String, "High")),
            ("x.input.mouse-speed-off", "Mouse & Keyboard", "Mouse Speed Off", "Desativa aceleracao via MouseSpeed.", false, R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegistryValueKind.String, "0")),
            ("x.input.mouse-threshold1-off", "Mouse & Keyboard", "Mouse Threshold 1 Off", "Remove primeiro threshold de aceleracao.", false, R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegistryValueKind.String, "0")),
            ("x.input.mouse-threshold2-off", "Mouse & Keyboard", "Mouse Threshold 2 Off", "Remove segundo threshold de aceleracao.", false, R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegistryValueKind.String, "0")),
            ("x.input.snap-off", "Mouse & Keyboard", "Snap To Default Off", "Impede snap automatico do cursor.", false, R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "SnapToDefaultButton", RegistryValueKind.String, "0")),
            ("x.input.trails-off", "Mouse & Keyboard", "Mouse Trails Off", "Remove trilha do mouse.", false, R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseTrails", RegistryValueKind.String, "0")),
            ("x.input.hover-fast", "Mouse & Keyboard", "Mouse Hover Fast", "Reduz tempo de hover.", false, R(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseHoverTime", RegistryValueKind.String, "10")),
            ("x.input.keyboard-delay-zero", "Mouse & Keyboard", "Keyboard Delay Zero", "Remove atraso inicial do teclado.", false, R(RegistryHive.CurrentUser, @"Control Panel\Keyboard", "KeyboardDelay", RegistryValueKind.String, "0")),
            ("x.input.keyboard-speed-max", "Mouse & Keyboard", "Keyboard Speed Max", "Coloca repeticao do teclado no maximo.", false, R(RegistryHive.CurrentUser, @"Control Panel\Keyboard", "KeyboardSpeed", RegistryValueKind.String, "31")),
            ("x.input.foreground-lock-zero", "Mouse & Keyboard", "Foreground Lock Zero", "Reduz lock de foreground.", false, R(RegistryHive.CurrentUser, @"Control Panel\Desktop", "ForegroundLockTimeout", RegistryValueKind.DWord, 0)),
            ("x.input.low-hooks", "Mouse & Keyboard", "Low Level Hooks Timeout", "Reduz timeout de hooks de input.", false, R(RegistryHive.CurrentUser, @"Control Panel\Desktop", "LowLevelHooksTimeout", RegistryValueKind.DWord, 1000)),
            ("x.input.menu-delay-zero", "Mouse & Keyboard", "Menu Delay Zero", "Remove delay de menus do shell.", false, R(RegistryHive.CurrentUser, @"Control Panel\Desktop", "MenuShowDelay", RegistryValueKind.String, "0")),
            ("x.input.mouse-queue", "Mouse & Keyboard", "Mouse Queue 100", "Aumenta fila do driver de mouse.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters", "MouseDataQueueSize", RegistryValueKind.DWord, 100)),
            ("x.input.keyboard-queue", "Mouse & Keyboard", "Keyboard Queue 100", "Aumenta fila do driver de teclado.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters", "KeyboardDataQueueSize", RegistryValueKind.DWord, 100)),
            ("x.gpu.hags-on", "GPU", "HAGS On", "Ativa agendamento de GPU por hardware.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", RegistryValueKind.DWord, 2)),
            ("x.gpu.tdr-delay", "GPU", "TDR Delay 10", "Aumenta tolerancia de resposta do driver.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDelay", RegistryValueKind.DWord, 10)),
            ("x.gpu.tdr-ddi-delay", "GPU", "TDR DDI Delay 20", "Aumenta tolerancia DDI do driver.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrDdiDelay", RegistryValueKind.DWord, 20)),
            ("x.gpu.mpo-off", "GPU", "MPO Off", "Desativa Multi-Plane Overlay.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", RegistryValueKind.DWord, 5)),
            ("x.gpu.nvidia-telemetry1", "GPU / NVIDIA", "NVIDIA Telemetry Policy 1", "Reduz telemetria NVIDIA quando a chave existir.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\NVIDIA Corporation\Global\FTS", "EnableRID44231", RegistryValueKind.DWord, 0)),
            ("x.gpu.nvidia-telemetry2", "GPU / NVIDIA", "NVIDIA Telemetry Policy 2", "Reduz telemetria NVIDIA quando a chave existir.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\NVIDIA Corporation\Global\FTS", "EnableRID64640", RegistryValueKind.DWord, 0)),
            ("x.gpu.nvidia-telemetry3", "GPU / NVIDIA", "NVIDIA Telemetry Policy 3", "Reduz telemetria NVIDIA quando a chave existir.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\NVIDIA Corporation\Global\FTS", "EnableRID66610", RegistryValueKind.DWord, 0)),
            ("x.gpu.amd-ulps-off", "GPU / AMD", "AMD ULPS Off", "Desativa ULPS em placas AMD quando suportado.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\amdkmdag", "EnableUlps", RegistryValueKind.DWord, 0)),
            ("x.gpu.dwm-animation-off", "GPU", "DWM Animation Off", "Reduz custo visual do DWM no usuario.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\DWM", "EnableAeroPeek", RegistryValueKind.DWord, 0)),
            ("x.gpu.visualfx-performance", "GPU", "VisualFX Performance", "Ajusta efeitos visuais para desempenho.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", RegistryValueKind.DWord, 2)),
            ("x.cpu.priority-separation", "CPU", "Priority Separation 38", "Favorece processo em primeiro plano.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", RegistryValueKind.DWord, 38)),
            ("x.cpu.power-throttle-off", "CPU", "Power Throttle Off", "Desativa Power Throttling global.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", RegistryValueKind.DWord, 1)),
            ("x.cpu.kernel-timer-requests", "CPU", "Global Timer Requests", "Permite solicitacoes globais de timer no Windows 11.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", RegistryValueKind.DWord, 1)),
            ("x.cpu.fth-off", "CPU", "Fault Tolerant Heap Off", "Remove overhead FTH em apps/jogos.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\FTH", "Enabled", RegistryValueKind.DWord, 0)),
            ("x.cpu.disable-paging-exec", "CPU", "Disable Paging Executive", "Mantem componentes do kernel em RAM.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "DisablePagingExecutive", RegistryValueKind.DWord, 1)),
            ("x.cpu.large-cache-off", "CPU", "Large System Cache Off", "Mantem cache voltado a desktop/jogos.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", RegistryValueKind.DWord, 0)),
            ("x.cpu.clear-pagefile-off", "CPU", "Clear Pagefile Off", "Evita limpeza lenta de pagefile.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "ClearPageFileAtShutdown", RegistryValueKind.DWord, 0)),
            ("x.cpu.io-page-lock", "CPU", "IO Page Lock Limit", "Ajuste de IO para PCs com RAM suficiente.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "IoPageLockLimit", RegistryValueKind.DWord, 983040)),
            ("x.cpu.prefetch-apps", "CPU", "Prefetch Apps", "Mantem prefetch em modo apps/boot seguro.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", "EnablePrefetcher", RegistryValueKind.DWord, 3)),
            ("x.cpu.superfetch-apps", "CPU", "Superfetch Apps", "Mantem SysMain em modo apps/boot quando usado.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", "EnableSuperfetch", RegistryValueKind.DWord, 3)),
            ("x.network.tcp-ack", "Network", "TCP Ack Frequency", "Reduz atraso ACK em interfaces TCP.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpAckFrequency", RegistryValueKind.DWord, 1)),
            ("x.network.tcp-no-delay", "Network", "TCP No Delay", "Forca TCPNoDelay em parametros globais.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TCPNoDelay", RegistryValueKind.DWord, 1)),
            ("x.network.default-ttl", "Network", "Default TTL 64", "Define TTL padrao seguro.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "DefaultTTL", RegistryValueKind.DWord, 64)),
            ("x.network.max-user-port", "Network", "Max User Port", "Aumenta faixa de portas efemeras.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "MaxUserPort", RegistryValueKind.DWord, 65534)),
            ("x.network.timed-wait", "Network", "TcpTimedWaitDelay 30", "Reduz tempo TIME_WAIT.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpTimedWaitDelay", RegistryValueKind.DWord, 30)),
            ("x.network.afd-send", "Network", "AFD Send Window", "Ajusta janela de envio AFD.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\AFD\Parameters", "DefaultSendWindow", RegistryValueKind.DWord, 65536)),
            ("x.network.afd-receive", "Network", "AFD Receive Window", "Ajusta janela de recebimento AFD.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\AFD\Parameters", "DefaultReceiveWindow", RegistryValueKind.DWord, 65536)),
            ("x.network.afd-fast-send", "Network", "AFD Fast Datagram", "Eleva limite fast send datagram.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\AFD\Parameters", "FastSendDatagramThreshold", RegistryValueKind.DWord, 65536)),
            ("x.network.lanman-throttle-off", "Network", "Lanman Bandwidth Throttle Off", "Desativa throttling de bandwidth no Lanman.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DisableBandwidthThrottling", RegistryValueKind.DWord, 1)),
            ("x.network.psched-zero", "Network", "QoS Reserved Bandwidth Zero", "Remove limite NonBestEffort.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", RegistryValueKind.DWord, 0)),
            ("x.windows.background-apps-off", "Windows", "Background Apps Off", "Limita apps UWP em segundo plano.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", RegistryValueKind.DWord, 1)),
            ("x.windows.ad-id-off", "Windows", "Advertising ID Off", "Desativa Advertising ID.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", RegistryValueKind.DWord, 0)),
            ("x.windows.ad-policy-off", "Windows", "Advertising Policy Off", "Desativa Advertising ID por politica.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", RegistryValueKind.DWord, 1)),
            ("x.windows.bing-search-off", "Windows", "Bing Search Off", "Remove busca web do iniciar.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.cortana-off", "Windows", "Cortana Consent Off", "Desativa consentimento Cortana.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", "CortanaConsent", RegistryValueKind.DWord, 0)),
            ("x.windows.web-search-policy", "Windows", "Web Search Policy Off", "Bloqueia busca web por politica.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "DisableWebSearch", RegistryValueKind.DWord, 1)),
            ("x.windows.connected-search-off", "Windows", "Connected Search Off", "Desativa busca conectada.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "ConnectedSearchUseWeb", RegistryValueKind.DWord, 0)),
            ("x.windows.consumer-off", "Windows", "Consumer Features Off", "Bloqueia instalacao/sugestao consumer.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", RegistryValueKind.DWord, 1)),
            ("x.windows.tailored-off", "Windows", "Tailored Experiences Off", "Desativa experiencias personalizadas.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableTailoredExperiencesWithDiagnosticData", RegistryValueKind.DWord, 1)),
            ("x.windows.content-delivery-off", "Windows", "Content Delivery Off", "Desativa ContentDelivery.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "ContentDeliveryAllowed", RegistryValueKind.DWord, 0)),
            ("x.windows.silent-apps-off", "Windows", "Silent Apps Off", "Impede apps sugeridos silenciosos.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SilentInstalledAppsEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.preinstalled-off", "Windows", "Preinstalled Apps Off", "Bloqueia sugestoes preinstaladas.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "PreInstalledAppsEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.oem-apps-off", "Windows", "OEM Apps Off", "Bloqueia apps OEM recomendados.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "OemPreInstalledAppsEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.suggestions-off", "Windows", "System Pane Suggestions Off", "Remove sugestoes no sistema.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.widgets-off", "Windows", "Widgets Off", "Oculta Widgets da barra.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarDa", RegistryValueKind.DWord, 0)),
            ("x.windows.chat-off", "Windows", "Chat Off", "Oculta Chat/Teams da barra.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarMn", RegistryValueKind.DWord, 0)),
            ("x.windows.compact-explorer", "Windows", "Explorer Compact Mode", "Ativa modo compacto do Explorer.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "UseCompactMode", RegistryValueKind.DWord, 1)),
            ("x.windows.launch-this-pc", "Windows", "Explorer Opens This PC", "Explorer abre em Este Computador.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "LaunchTo", RegistryValueKind.DWord, 1)),
            ("x.windows.searchbox-hidden", "Windows", "Search Box Hidden", "Oculta caixa de pesquisa da barra.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Search", "SearchboxTaskbarMode", RegistryValueKind.DWord, 0)),
            ("x.windows.transparency-off", "Windows", "Transparency Off", "Desativa transparencia do Windows.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", RegistryValueKind.DWord, 0)),
            ("x.windows.dark-apps", "Windows", "Dark Apps", "Ativa tema escuro em apps.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", RegistryValueKind.DWord, 0)),
            ("x.windows.dark-system", "Windows", "Dark System", "Ativa tema escuro no sistema.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", RegistryValueKind.DWord, 0)),
            ("x.windows.startup-delay-off", "Windows", "Startup Delay Off", "Remove atraso de inicializacao do Explorer.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", RegistryValueKind.DWord, 0)),
            ("x.windows.fast-startup-disable", "Windows", "Fast Startup Disable", "Desativa Fast Startup.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.telemetry-zero", "Windows", "Telemetry Zero", "Reduz telemetria por politica.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", RegistryValueKind.DWord, 0)),
            ("x.windows.telemetry-ux-off", "Windows", "Telemetry UX Off", "Remove UX de opt-in telemetria.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "DisableTelemetryOptInSettingsUx", RegistryValueKind.DWord, 1)),
            ("x.windows.appcompat-off", "Windows", "AppCompat Inventory Off", "Desativa inventario AppCompat.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "DisableInventory", RegistryValueKind.DWord, 1)),
            ("x.windows.ait-off", "Windows", "AIT Off", "Desativa Application Impact Telemetry.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable", RegistryValueKind.DWord, 0)),
            ("x.windows.siuf-off", "Windows", "SIUF Off", "Reduz feedback SIUF.", false, R(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", RegistryValueKind.DWord, 0)),
            ("x.windows.edge-startup-off", "Windows", "Edge Startup Boost Off", "Desativa Startup Boost do Edge.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.edge-background-off", "Windows", "Edge Background Off", "Desativa Edge rodando em background.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", RegistryValueKind.DWord, 0)),
            ("x.windows.copilot-off", "Windows", "Copilot Off", "Desativa Copilot por politica.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", RegistryValueKind.DWord, 1)),
            ("x.windows.recall-off", "Windows", "Recall Off", "Desativa Recall quando presente.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "AllowRecallEnablement", RegistryValueKind.DWord, 0)),
            ("x.windows.ai-analysis-off", "Windows", "AI Data Analysis Off", "Desativa analise AI local por politica.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", RegistryValueKind.DWord, 1)),
            ("x.windows.delivery-p2p-off", "Windows", "Delivery P2P Off", "Desativa P2P do Delivery Optimization.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", RegistryValueKind.DWord, 0)),
            ("x.windows.delivery-upload-zero", "Windows", "Delivery Upload Zero", "Zera upload do Delivery Optimization.", true, R(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DOMaxUploadPercentage", RegistryValueKind.DWord, 0)),
            ("x.storage.lastaccess-off", "Storage", "NTFS Last Access Off", "Desativa atualizacao de ultimo acesso.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableLastAccessUpdate", RegistryValueKind.DWord, 1)),
            ("x.storage.8dot3-off", "Storage", "8.3 Names Off", "Desativa criacao 8.3 em volumes novos.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation", RegistryValueKind.DWord, 1)),
            ("x.storage.memoryusage", "Storage", "NTFS Memory Usage 2", "Aumenta uso de memoria NTFS em PCs gamer.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsMemoryUsage", RegistryValueKind.DWord, 2)),
            ("x.storage.longpaths", "Storage", "Long Paths On", "Ativa caminhos longos Win32.", true, R(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\FileSystem", "LongPathsEnabled", RegistryValueKind.DWord, 1)),
            ("x.storage.autoplay-off", "Storage", "AutoPlay Off", "Desativa AutoPlay para reduzir interrupcoes.", false, R(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay", RegistryValueKind.DWord, 1))
        })
        {
            // Example: x.gpu.hags-on repeats HwSchMode from gpu.scheduling, so its filtered array
            // is empty and its Id goes into coveredIds. x.gaming.gamebar-startup-off has a value
            // no one claimed, so it is applied and backed up normally.
            Add(RegistryTool(item.Id, item.Category, item.Name, item.Description, item.Admin, item.Change));
        }

        Add(InfoTool("windows.system", "Windows", "System Information", "Mostra resumo do sistema.", SystemInfoAsync));
        Add(InfoTool("windows.drivers", "Windows", "Installed Drivers", "Lista drivers instalados.", () => RunProcessAsync("driverquery.exe", "/v /fo list")));
        // Limits the output to the 80 most recently installed hotfixes, sorted by install date, so
        // the runner does not have to return the whole list.
        Add(InfoTool("windows.updates", "Windows", "Installed Updates", "Lista updates instalados.", () => RunProcessAsync("powershell.exe", "-NoProfile -Command \"Get-HotFix | Sort-Object InstalledOn -Descending | Select-Object -First 80 | Format-Table -AutoSize\"")));
        // sfc, DISM restore and chkdsk get two hours, while the other commands keep the runner's
        // default. A command still running when its limit expires is killed along with its
        // children.
        Add(ProcessTool("tools.sfc", "Ferramentas", "SFC Scan", "Executa sfc /scannow.", "sfc.exe", "/scannow", true, timeout: TimeSpan.FromHours(2)));
        Add(ProcessTool("tools.dism-check", "Ferramentas", "DISM Health Check", "Verifica imagem Windows.", "Dism.exe", "/Online /Cleanup-Image /CheckHealth", true));
        Add(ProcessTool("tools.dism-restore", "Ferramentas", "DISM Restore Health", "Repara imagem Windows.", "Dism.exe", "/Online /Cleanup-Image /RestoreHealth", true, timeout: TimeSpan.FromHours(2)));
        // Runs chkdsk on C: with no switches, which only reports and does not repair.
        Add(ProcessTool("tools.chkdsk", "Ferramentas", "CHKDSK", "Executa CHKDSK somente leitura.", "chkdsk.exe", "C:", true, timeout: TimeSpan.FromHours(2)));
        // Restarts the shell in place. Nothing persists, so Restore is the no-restore note.
        Add(Tool("tools.explorer", "Ferramentas", "Reiniciar Explorer", "Reinicia explorer.exe.", false, RestartExplorerAsync, NoRestoreAsync));
        // Because of '&&', the audio service is started again only if the stop succeeded.
        Add(ProcessTool("tools.audio", "Ferramentas", "Reiniciar Audio", "Reinicia servico de audio.", "cmd.exe", "/c net stop audiosrv && net start audiosrv", true));
        // Built with Tool, so it is not deduped against network.dns even though it also flushes
        // DNS. Because of '&&', the chain stops at the first failing step.
        Add(Tool("tools.network", "Ferramentas", "Reiniciar Rede", "Renova lease de rede.", false, () => RunProcessAsync("cmd.exe", "/c ipconfig /flushdns && ipconfig /release && ipconfig /renew"), NoRestoreAsync));

        // Exports only the single user key named in BackupRegistryAsync, not the keys the registry
        // tools change.
        Add(Tool("backup.registry", "Backup", "Backup do Registro", "Exporta chaves sensiveis usadas pelo app.", false, BackupRegistryAsync, NoRestoreAsync));
        // Copies the tool state file into exports under a timestamped name.
        Add(Tool("backup.tweaks", "Backup", "Backup dos Tweaks", "Copia estado tools.json para exports.", false, BackupTweaksAsync, NoRestoreAsync));
        // Bundles the top-level JSON files from the app folder into one timestamped export.
        Add(Tool("backup.export", "Backup", "Exportar Configuracao", "Exporta configuracoes JSON do LanvoTo.", false, ExportConfigAsync, NoRestoreAsync));

        // Covered registry tools are kept as they are. Every other tool goes to WithFpsFoundation,
        // which decides by Id and Category whether to add the preset. The result is a new array,
        // separate from the list used while building.
        _cachedTools = tools.Select(t => coveredIds.Contains(t.Id) ? t : WithFpsFoundation(t)).ToArray();
        return _cachedTools;
    }

    /// <summary>
    /// Returns false with a reason only when the tool cannot run here. A true result can still
    /// carry a reason, as an admin tool does when the process is not elevated, so callers need to
    /// read reason in both cases.
    /// </summary>
    public bool IsCompatible(ProfessionalTool tool, out string reason)
    {
        reason = string.Empty;
        // Checked first, so GpuName is never queried off Windows.
        if (!OperatingSystem.IsWindows()) { reason = "Disponivel apenas no Windows."; return false; }
        // Substring checks on both the category and the detected GPU name, ignoring case. A
        // category such as 'GPU / vendor' still matches.
        if (tool.Category.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) && !GpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
        { reason = "GPU NVIDIA nao detectada."; return false; }
        // This vendor category accepts either of two words in the GPU name.
        if (tool.Category.Contains("AMD", StringComparison.OrdinalIgnoreCase))
        {
            var gpu = GpuName;
            if (!gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) && !gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            { reason = "GPU AMD/Radeon nao detectada."; return false; }
        }
        // Sets a reason but still returns true, so the tool is reported as compatible with a
        // warning.
        if (tool.RequiresAdmin && !IsAdministrator()) reason = "Requer administrador.";
        return true;
    }

    /// <summary>
    /// ??= stores the first answer and reuses it, and the hardware query runs only when a vendor
    /// category is checked.
    /// </summary>
    private string GpuName => _cachedGpuName ??= HardwareMonitor.Instance.GetGpuName();

    /// <summary>
    /// The single place where ProfessionalTool is built. Every other factory here goes through it.
    /// </summary>
    private static ProfessionalTool Tool(string id, string category, string name, string description, bool requiresAdmin,
        Func<Task<ProfessionalToolResult>> apply, Func<Task<ProfessionalToolResult>> restore) =>
        new(id, category, name, description, requiresAdmin, apply, restore);

    /// <summary>
    /// Returns the tool unchanged unless ShouldAttachFpsFoundation agrees; otherwise it returns a
    /// copy whose Apply also runs the preset. Restore stays as it was, so restoring does not undo
    /// the preset.
    /// </summary>
    private ProfessionalTool WithFpsFoundation(ProfessionalTool tool)
    {
        if (!ShouldAttachFpsFoundation(tool))
            return tool;

        // The record 'with' expression copies Id, Category and Restore and replaces only Apply.
        // The closure captures the original Apply.
        return tool with
        {
            Apply = async () =>
            {
                // The tool's own action runs first. The preset runs even if that action fails, and
                // only the tool's own result decides success.
                var specific = await tool.Apply();
                // Runs synchronously after the tool's own action resumes. Only the preset's
                // message is used; its success flag is not.
                var fps = _optimizer.ApplyFpsFoundationPreset();
                return new ProfessionalToolResult(
                    specific.Succeeded,
                    specific.Message + Environment.NewLine + "FPS base: " + fps.Message);
            }
        };
    }

    /// <summary>
    /// Decides in order: backup Ids, then Ids mentioning info or diagnostics, then a fixed set of
    /// read-only Ids, then a category match. Example: cpu.parking passes the exclusions and its
    /// category contains CPU, so it gets the preset. tools.sfc is in Ferramentas, matches no
    /// category, and does not.
    /// </summary>
    private static bool ShouldAttachFpsFoundation(ProfessionalTool tool)
    {
        if (tool.Id.StartsWith("backup.", StringComparison.OrdinalIgnoreCase))
            return false;

        // A substring match on the Id, so the two driver information tools, network.diagnostics
        // and input.diagnostics are excluded here.
        if (tool.Id.Contains("info", StringComparison.OrdinalIgnoreCase) ||
            tool.Id.Contains("diagnostics", StringComparison.OrdinalIgnoreCase))
            return false;

        // Read-only and restore-point Ids that the substring checks above do not catch.
        if (tool.Id is "windows.system" or "windows.drivers" or "windows.updates" or "network.ping" or "network.mtu" or "input.diagnostics" or "windows.restore-point")
            return false;

        // Also a substring match, so 'Gaming / Windows' and 'Mouse & Keyboard' qualify. Storage,
        // Backup and Ferramentas match none of these words.
        return tool.Category.Contains("Gaming", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("GPU", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("CPU", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Memory", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Network", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Cleaning", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Power", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Mouse", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Keyboard", StringComparison.OrdinalIgnoreCase) ||
               tool.Category.Contains("Windows", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Information tools never ask for admin and have nothing to restore.
    /// </summary>
    private static ProfessionalTool InfoTool(string id, string category, string name, string description, Func<Task<ProfessionalToolResult>> apply) =>
        Tool(id, category, name, description, false, apply, NoRestoreAsync);

    /// <summary>
    /// The action runs when Apply is called, not when the tool is built. Because the lambda is not
    /// async, an exception from the action is thrown by the Apply call itself instead of coming
    /// through the returned task.
    /// </summary>
    private static ProfessionalTool OptimizerTool(string id, string category, string name, string description, bool requiresAdmin, Func<OptimizationActionResult> action) =>
        Tool(id, category, name, description, requiresAdmin, () => Task.FromResult(ToProfessional(action())), NoRestoreAsync);

    /// <summary>
    /// Always flagged as needing admin. Restore imports the newest .pow file exported under this
    /// Id.
    /// </summary>
    private ProfessionalTool PowerSettingTool(string id, string category, string name, string description, string subgroup, string setting, string value) =>
        Tool(id, category, name, description, true, async () =>
        {
            // The export comes first, so the saved scheme holds the state from before this change.
            // Its result is not checked, so a failed export does not stop the write.
            await BackupPowerAsync(id);
            // Example: cpu.epp passes SUB_PROCESSOR, PERFEPP and 0, which sets only the AC index
            // of whichever scheme is active.
            var set = await RunProcessAsync("powercfg.exe", $"/setacvalueindex SCHEME_CURRENT {subgroup} {setting} {value}");
            // Re-activating SCHEME_CURRENT makes the new index take effect in the running scheme.
            var active = await RunProcessAsync("powercfg.exe", "/setactive SCHEME_CURRENT");
            // This counts as success only if both powercfg steps ran, and both messages are shown.
            return new ProfessionalToolResult(set.Succeeded && active.Succeeded, set.Message + Environment.NewLine + active.Message);
        }, () => RestorePowerAsync(id));

    /// <summary>
    /// Marked as not needing admin. A process that refuses the priority change is logged and
    /// skipped by the per-process catch.
    /// </summary>
    private static ProfessionalTool ProcessPriorityTool(string id, string category, string name, string description) =>
        Tool(id, category, name, description, false, () =>
        {
            // Names without the .exe extension, compared in full with Process.ProcessName ignoring
            // case, so a partial name does not match.
            string[] targets = ["cs2", "valorant", "FortniteClient-Win64-Shipping", "GTA5", "FiveM", "r5apex", "RocketLeague", "League of Legends"];
            var changed = 0;
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // Reading ProcessName or setting PriorityClass can throw for exiting or
                    // protected processes. Each such process is logged, and the loop continues
                    // with the next one.
                    if (!targets.Any(t => process.ProcessName.Equals(t, StringComparison.OrdinalIgnoreCase))) continue;
                    process.PriorityClass = ProcessPriorityClass.High;
                    changed++;
                }
                catch (Exception ex) { Logger.Log(ex); }
            }
            // Always Ok. The count only changes the message.
            return Task.FromResult(ProfessionalToolResult.Ok(changed > 0 ? $"Prioridade alterada em {changed} jogo(s)." : "Nenhum jogo conhecido em execucao."));
        }, () => Task.FromResult(ProfessionalToolResult.Ok("A prioridade volta ao normal ao reiniciar o processo.")));

    /// <summary>
    /// The old values are saved to disk before any write, so a partial failure can still be
    /// restored. An empty change list writes no backup file, and such a tool's Restore has nothing
    /// to undo.
    /// </summary>
    private static async Task<ProfessionalToolResult> ApplyRegistryAsync(string id, IReadOnlyList<RegistryChange> changes)
    {
        // Returns Ok, so a covered tool never shows as failed.
        if (changes.Count == 0) return ProfessionalToolResult.Ok("Funcao ja coberta por outro ajuste; nada duplicado foi aplicado.");
        // Created before the backup is written, so the first apply on a profile can save its file.
        Directory.CreateDirectory(BackupDir);
        // The backup captures whatever is in the registry now. When every value already holds its
        // target, the tool was applied before, so the newest backup, which holds the values from
        // before that apply, is kept instead.
        var backup = new RegistryBackup(DateTime.Now, changes.Select(ReadRegistryValue).ToArray());
        // One file per apply, named with the Id and the local time to the second. Two applies in
        // the same second share a name, and the later write replaces the earlier file.
        var path = Path.Combine(BackupDir, $"{id}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        // The newest file by last write time. Reusing a file, as the branch below does, does not
        // touch it, so its time stays that of its first write.
        var newest = Directory.GetFiles(BackupDir, $"{id}_*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        // Example: the first apply finds MouseSpeed '1' and saves a backup holding '1'. The second
        // finds '0', equal to the target, and points at that first file instead of saving '0'. A
        // missing value reads as an empty string, which differs from every target listed here.
        if (newest != null && backup.Values.Select((v, i) => Equals(Convert.ToString(v.Value), Convert.ToString(changes[i].Value))).All(same => same)) path = newest;
        else await File.WriteAllTextAsync(path, JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true }));
        // ok counts values written or already at the target. skipped counts refused hives plus
        // exceptions. failed counts exceptions only.
        var ok = 0;
        var skipped = 0;
        var failed = 0;
        foreach (var change in changes)
        {
            try
            {
                // A hive the compatibility check refuses is counted as skipped, not failed, so a
                // run where every hive is refused still reports success.
                if (!SystemCompatibility.CanWriteRegistry(change.Hive)) { skipped++; continue; }
                // The Registry64 view avoids WOW64 redirection, so a 32-bit process writes the
                // same keys a 64-bit one would.
                using var hive = RegistryKey.OpenBaseKey(change.Hive, RegistryView.Registry64);
                // CreateSubKey opens the key for writing and creates any missing part of the path,
                // so a tweak under an absent subkey creates it.
                using var key = hive.CreateSubKey(change.SubKey, true);
                // A value already at the target counts as applied without a write. The comparison
                // is by string, so DWord 1 stored and target 1 match.
                if (Equals(Convert.ToString(key?.GetValue(change.Name)), Convert.ToString(change.Value)))
                {
                    ok++;
                    continue;
                }
                // The kind from the change decides how the value is stored. A target listed as
                // String is written as REG_SZ even where the old value had another kind.
                key?.SetValue(change.Name, change.Value, change.Kind);
                ok++;
            }
            catch (Exception ex)
            {
                // The exception is logged and the loop continues, so one failing value does not
                // stop the rest.
                Logger.Log(ex);
                skipped++;
                failed++;
            }
        }
        // Failed writes are shown in the skipped count. The result fails only when writes failed
        // and none was applied.
        return new ProfessionalToolResult(ok > 0 || failed == 0, $"Compatibilidade: {ok} aplicado(s), {skipped} ignorado(s). Backup: {path}");
    }

    /// <summary>
    /// Restores from the newest backup for this Id and leaves the file on disk, so the same restore
    /// can be run again.
    /// </summary>
    private static async Task<ProfessionalToolResult> RestoreRegistryAsync(string id)
    {
        // If the backup folder does not exist, no registry tool on this profile ever saved a
        // backup.
        var file = Directory.Exists(BackupDir)
            ? Directory.GetFiles(BackupDir, $"{id}_*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        if (string.IsNullOrWhiteSpace(file)) return ProfessionalToolResult.Fail("Nenhum backup encontrado.");
        // Value is typed object, so deserialized values arrive as JsonElement, and RestoredValue
        // turns them back into registry types.
        var backup = JsonSerializer.Deserialize<RegistryBackup>(await File.ReadAllTextAsync(file));
        // A file holding JSON null gives null here and is reported as an invalid backup.
        if (backup == null) return ProfessionalToolResult.Fail("Backup invalido.");
        var failed = 0;
        foreach (var value in backup.Values)
        {
            try
            {
                // A refused hive is skipped without counting as a failure, so such a restore can
                // still report success.
                if (!SystemCompatibility.CanWriteRegistry(value.Hive)) continue;
                using var hive = RegistryKey.OpenBaseKey(value.Hive, RegistryView.Registry64);
                using var key = hive.CreateSubKey(value.SubKey, true);
                // A value that existed is written back with its original kind. One that did not
                // exist is deleted, and the false argument means an already missing value raises
                // no error.
                if (value.Exists) key?.SetValue(value.Name, RestoredValue(value), value.Kind);
                else key?.DeleteValue(value.Name, false);
            }
            catch (Exception ex) { Logger.Log(ex); failed++; }
        }
        // Succeeds only if no value threw, and the message names the file used in both cases.
        return new ProfessionalToolResult(failed == 0, (failed == 0 ? "Backup restaurado: " : $"{failed} valor(es) nao restaurado(s). Backup: ") + file);
    }

    /// <summary>
    /// Example: a DWord saved as 38 comes back as JsonElement 38 and leaves as int 38. A QWord
    /// comes back as a long, and any other kind as the element's text. A value not read from JSON
    /// passes through unchanged, and null becomes an empty string.
    /// </summary>
    private static object RestoredValue(RegistryValueBackup value) => value.Value is JsonElement json
        ? value.Kind switch
        {
            RegistryValueKind.DWord => json.GetInt32(),
            RegistryValueKind.QWord => json.GetInt64(),
            _ => json.ToString()
        }
        : value.Value ?? string.Empty;

    /// <summary>
    /// Opens keys without write access, so taking a backup needs only read rights.
    /// </summary>
    private static RegistryValueBackup ReadRegistryValue(RegistryChange change)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(change.Hive, RegistryView.Registry64);
            using var key = hive.OpenSubKey(change.SubKey, false);
            var value = key?.GetValue(change.Name);
            // A missing key or value gives Exists false with the change's kind, so restore deletes
            // the value. An existing value keeps the kind it really has.
            return new RegistryValueBackup(change.Hive, change.SubKey, change.Name, value != null, value != null ? key!.GetValueKind(change.Name) : change.Kind, value);
        }
        catch { return new RegistryValueBackup(change.Hive, change.SubKey, change.Name, false, change.Kind, null); }
    }

    /// <summary>
    /// Moves files, rather than copying them, into a new timestamped folder for this Id. It always
    /// returns Ok, with the count and total size moved.
    /// </summary>
    private static async Task<ProfessionalToolResult> MoveFilesToBackupAsync(string id, IReadOnlyList<string> paths)
    {
        Directory.CreateDirectory(BackupDir);
        // The name ends in _files, the pattern LocateFileBackupAsync searches for.
        var target = Path.Combine(BackupDir, $"{id}_{DateTime.Now:yyyyMMdd_HHmmss}_files");
        Directory.CreateDirectory(target);
        var moved = 0;
        long bytes = 0;
        // The walk and the moves run on the thread pool. moved and bytes are touched only inside
        // this one delegate.
        await Task.Run(() =>
        {
            // Roots that do not exist are skipped, and a root listed twice with different case is
            // walked once.
            foreach (var root in paths.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // At most 1500 files per root on each run, counting files later skipped for age.
                // SafeFiles is lazy, so the walk stops once that many are taken.
                foreach (var file in SafeFiles(root).Take(1500))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // Files written in the last two hours are left alone, so caches in active
                        // use are less likely to be moved.
                        if (DateTime.Now - info.LastWriteTime < TimeSpan.FromHours(2)) continue;
                        // Example: root ...\D3DSCache and file ...\D3DSCache\a\b.bin go to
                        // target\D3DSCache\a\b.bin. Any colon in the relative part becomes an
                        // underscore, so the destination stays a valid path.
                        var dest = Path.Combine(target, Path.GetFileName(root), Path.GetRelativePath(root, file).Replace(':', '_'));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        // MoveTo throws if the destination exists or the file is locked. The catch
                        // logs it and the loop moves on.
                        info.MoveTo(dest);
                        // Length is read after the move, from the same FileInfo. Only files
                        // actually moved add to the total.
                        bytes += info.Length;
                        moved++;
                    }
                    catch (Exception ex) { Logger.Log(ex); }
                }
            }
        });
        return ProfessionalToolResult.Ok(moved > 0 ? $"Arquivos movidos para backup: {moved}, {FormatBytes(bytes)}." : "Nenhum arquivo antigo encontrado.");
    }

    /// <summary>
    /// Moves nothing back. It reports the newest backup folder for this Id so the user can restore
    /// by hand.
    /// </summary>
    private static Task<ProfessionalToolResult> LocateFileBackupAsync(string id)
    {
        // Folders are ordered by last write time, so the most recent clean for this Id is the one
        // reported.
        var dir = Directory.Exists(BackupDir)
            ? Directory.GetDirectories(BackupDir, $"{id}_*_files").OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        return Task.FromResult(string.IsNullOrWhiteSpace(dir)
            ? ProfessionalToolResult.Fail("Nenhum backup de arquivos encontrado.")
            : ProfessionalToolResult.Ok("Backup localizado para restauracao manual segura: " + dir));
    }

    /// <summary>
    /// Each folder is listed on its own, so an unreadable root or subfolder yields no files of its
    /// own instead of failing the whole cleaner, and the other folders are still walked.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string root)
    {
        string[] files, folders;
        try { files = Directory.GetFiles(root); folders = Directory.GetDirectories(root); }
        catch (Exception ex) { Logger.Log(ex); yield break; }
        // The files of a folder come before those of its subfolders, depth first, and subfolders
        // are read only when enumeration reaches them.
        foreach (var file in files.Concat(folders.SelectMany(SafeFiles))) yield return file;
    }

    /// <summary>
    /// Compatibility skips (not Windows, command missing) are returned as Ok with a message. A
    /// nonzero exit code, a timeout or an exception is returned as a failure.
    /// </summary>
    private static async Task<ProfessionalToolResult> RunProcessAsync(string file, string args, TimeSpan? timeout = null)
    {
        try
        {
            // Off Windows nothing is started and the result is Ok, so the tool shows as skipped
            // rather than failed.
            if (!SystemCompatibility.IsWindows) return ProfessionalToolResult.Ok(SystemCompatibility.CompatibleSkip(file));
            if (!SystemCompatibility.CommandExists(file)) return ProfessionalToolResult.Ok(SystemCompatibility.CompatibleSkip($"{file} nao encontrado"));
            // No shell and no window. Both streams are redirected so their text can become the
            // result message.
            var psi = new ProcessStartInfo(file, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // A null from Process.Start is reported as a compatibility skip, not a failure.
            using var process = Process.Start(psi);
            if (process == null) return ProfessionalToolResult.Ok("Ignorado por compatibilidade: " + file + " nao iniciou neste PC.");
            // Both streams are read before waiting, so a child that fills a pipe buffer cannot
            // stall while this side waits for it to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var exitTask = process.WaitForExitAsync();
            // Each command gets 12 seconds unless the caller passes a longer bound, as the long scans
            // such as sfc or DISM RestoreHealth do.
            var completed = await Task.WhenAny(exitTask, Task.Delay(timeout ?? TimeSpan.FromSeconds(12)));
            if (completed != exitTask)
            {
                // Kill(true) ends the child and its descendants, so a cmd.exe wrapper does not
                // leave its inner command running.
                try { process.Kill(true); }
                catch (Exception ex) { Logger.Log(ex); }
                return ProfessionalToolResult.Fail(file + " ignorado por tempo limite de seguranca.");
            }
            // Awaited only after exit, when both reads have reached the end of their streams.
            var output = await outputTask;
            var error = await errorTask;
            // Standard output comes first, then error, trimmed, so a command that writes only to
            // stderr still produces text.
            var text = (output + Environment.NewLine + error).Trim();
            // Exit code 0 means success. Empty output gets a generic completion message instead.
            if (process.ExitCode == 0) return ProfessionalToolResult.Ok(string.IsNullOrWhiteSpace(text) ? file + " concluido." : text);
            // A nonzero exit is a failure. Any captured text is kept so the user sees what the
            // command printed.
            return ProfessionalToolResult.Fail(string.IsNullOrWhiteSpace(text)
                ? file + " ignorado por compatibilidade neste PC."
                : "Ignorado por compatibilidade neste PC:" + Environment.NewLine + text);
        }
        catch (Exception ex)
        {
            // Start or read errors are logged and returned as a failure carrying the exception
            // message.
            Logger.Log(ex);
            return ProfessionalToolResult.Fail("Ignorado por compatibilidade: " + ex.Message);
        }
    }

    /// <summary>
    /// Hands the target to the shell and returns at once. It does not wait for or watch the program
    /// it starts.
    /// </summary>
    private static Task<ProfessionalToolResult> OpenShellAsync(string target, string args)
    {
        try
        {
            if (!SystemCompatibility.IsWindows) return Task.FromResult(ProfessionalToolResult.Ok(SystemCompatibility.CompatibleSkip(target)));
            // A target containing a colon, such as a drive path, skips the existence check and
            // goes straight to the shell.
            if (!SystemCompatibility.CommandExists(target) && !target.Contains(':')) return Task.FromResult(ProfessionalToolResult.Ok(SystemCompatibility.CompatibleSkip($"{target} nao encontrado")));
            Process.Start(new ProcessStartInfo(target, args) { UseShellExecute = true });
            return Task.FromResult(ProfessionalToolResult.Ok("Aberto: " + target));
        }
        catch (Exception ex) { Logger.Log(ex); return Task.FromResult(ProfessionalToolResult.Fail("Ignorado por compatibilidade: " + ex.Message)); }
    }

    private static Task<ProfessionalToolResult> NetworkInfoAsync()
    {
        var sb = new StringBuilder();
        // Only interfaces with status Up are listed. An interface without IPv4 properties prints
        // an empty MTU.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
            sb.AppendLine($"{ni.Name} | {ni.NetworkInterfaceType} | MTU {ni.GetIPProperties().GetIPv4Properties()?.Mtu}");
        // An empty builder means no interface was up, which gets its own message instead of a
        // blank result.
        return Task.FromResult(ProfessionalToolResult.Ok(sb.Length == 0 ? "Nenhuma interface ativa encontrada." : sb.ToString()));
    }

    /// <summary>
    /// Runs new hardware queries on each call. The GPU name shown here is queried fresh rather than
    /// taken from the cache IsCompatible uses.
    /// </summary>
    private static Task<ProfessionalToolResult> SystemInfoAsync()
    {
        var monitor = HardwareMonitor.Instance;
        var ram = monitor.GetRamInfo();
        return Task.FromResult(ProfessionalToolResult.Ok(
            $"PC: {monitor.GetComputerName()}{Environment.NewLine}" +
            $"Windows: {monitor.GetOSVersion()}{Environment.NewLine}" +
            $"CPU: {monitor.GetProcessorName()}{Environment.NewLine}" +
            $"GPU: {monitor.GetGpuName()}{Environment.NewLine}" +
            $"RAM: {FormatBytes((long)ram.AvailableBytes)} livre de {FormatBytes((long)ram.TotalBytes)}"));
    }

    private static Task<ProfessionalToolResult> InputDiagnosticsAsync()
    {
        // 'ausente' marks a missing key or value and 'sem acesso' an exception, so every line of
        // the report has text.
        string Read(RegistryKey root, string path, string name)
        {
            try { using var key = root.OpenSubKey(path); return key?.GetValue(name)?.ToString() ?? "ausente"; }
            catch { return "sem acesso"; }
        }
        return Task.FromResult(ProfessionalToolResult.Ok(
            $"MouseSpeed: {Read(Registry.CurrentUser, @"Control Panel\Mouse", "MouseSpeed")}{Environment.NewLine}" +
            $"MouseThreshold1: {Read(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1")}{Environment.NewLine}" +
            $"MouseThreshold2: {Read(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2")}{Environment.NewLine}" +
            $"KeyboardDelay: {Read(Registry.CurrentUser, @"Control Panel\Keyboard", "KeyboardDelay")}{Environment.NewLine}" +
            $"KeyboardSpeed: {Read(Registry.CurrentUser, @"Control Panel\Keyboard", "KeyboardSpeed")}"));
    }

    /// <summary>
    /// Every explorer process is ended and awaited before a new one is started through the shell,
    /// so the new shell never starts while the old one is still exiting.
    /// </summary>
    private static async Task<ProfessionalToolResult> RestartExplorerAsync()
    {
        foreach (var p in Process.GetProcessesByName("explorer"))
        {
            // A process that cannot be ended is logged. The loop goes on, and the new shell is
            // still started.
            try { p.Kill(); await p.WaitForExitAsync(); }
            catch (Exception ex) { Logger.Log(ex); }
        }
        // The result of the restart is the result of the shell start, so a failure to launch shows
        // as a failed tool.
        return await OpenShellAsync("explorer.exe", "");
    }

    /// <summary>
    /// Exports a single user key to a timestamped .reg file in the backup folder. /y lets reg.exe
    /// overwrite a file with the same name.
    /// </summary>
    private static async Task<ProfessionalToolResult> BackupRegistryAsync()
    {
        Directory.CreateDirectory(BackupDir);
        var file = Path.Combine(BackupDir, "fensavan_registry_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
        return await RunProcessAsync("reg.exe", "export \"HKEY_CURRENT_USER\\Software\\Microsoft\\GameBar\" \"" + file + "\" /y");
    }

    /// <summary>
    /// Copies the tool state file into exports with a timestamp, or writes '{}' when there is none,
    /// and reports success either way.
    /// </summary>
    private static Task<ProfessionalToolResult> BackupTweaksAsync()
    {
        var exports = Path.Combine(BaseDir, "exports");
        Directory.CreateDirectory(exports);
        var source = Path.Combine(BaseDir, "tools.json");
        var dest = Path.Combine(exports, "tools_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        if (File.Exists(source)) File.Copy(source, dest, true);
        else File.WriteAllText(dest, "{}");
        return Task.FromResult(ProfessionalToolResult.Ok("Backup salvo: " + dest));
    }

    private static Task<ProfessionalToolResult> ExportConfigAsync()
    {
        var exports = Path.Combine(BaseDir, "exports");
        Directory.CreateDirectory(exports);
        var dest = Path.Combine(exports, "config_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        // Reads top-level .json files only, so files already in the exports subfolder are not
        // bundled again. Each file's raw text becomes a string value keyed by file name, so nested
        // JSON is stored escaped.
        var dict = Directory.Exists(BaseDir) ? Directory.GetFiles(BaseDir, "*.json").ToDictionary(p => Path.GetFileName(p) ?? Path.GetRandomFileName(), File.ReadAllText) : new Dictionary<string, string>();
        File.WriteAllText(dest, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        return Task.FromResult(ProfessionalToolResult.Ok("Configuracao exportada: " + dest));
    }

    /// <summary>
    /// Its result is discarded, so callers go ahead whether or not the export worked.
    /// </summary>
    private async Task BackupPowerAsync(string id)
    {
        Directory.CreateDirectory(BackupDir);
        // SCHEME_CURRENT exports whichever scheme is active at this moment into a .pow file named
        // with the Id and a timestamp.
        await RunProcessAsync("powercfg.exe", "-export \"" + Path.Combine(BackupDir, id + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pow") + "\" SCHEME_CURRENT");
    }

    /// <summary>
    /// Imports the newest .pow file saved for this Id under a new GUID and makes that scheme the
    /// active one. The changed scheme stays in the list.
    /// </summary>
    private static async Task<ProfessionalToolResult> RestorePowerAsync(string id)
    {
        // Picks the newest .pow file for this Id by last write time, so repeated applies restore
        // the most recent export.
        var file = Directory.Exists(BackupDir) ? Directory.GetFiles(BackupDir, id + "_*.pow").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
        if (string.IsNullOrWhiteSpace(file)) return ProfessionalToolResult.Fail("Nenhum backup de energia encontrado.");
        // A new GUID keeps the import from clashing with any existing scheme, including the one
        // that was changed.
        var guid = Guid.NewGuid().ToString();
        var imported = await RunProcessAsync("powercfg.exe", "-import \"" + file + "\" " + guid);
        // Activation runs only if the import succeeded; otherwise the import's failure result is
        // returned as is.
        return imported.Succeeded ? await RunProcessAsync("powercfg.exe", "/setactive " + guid) : imported;
    }

    /// <summary>
    /// The shared Restore for tools with nothing to undo. It returns Ok, so restoring such a tool
    /// never shows a failure.
    /// </summary>
    private static Task<ProfessionalToolResult> NoRestoreAsync() =>
        Task.FromResult(ProfessionalToolResult.Ok("Esta funcao nao mantem alteracao persistente para restaurar."));

    /// <summary>
    /// A short factory that keeps the long registry tables readable.
    /// </summary>
    private static RegistryChange R(RegistryHive hive, string subKey, string name, RegistryValueKind kind, object value) =>
        new(hive, subKey, name, kind, value);

    /// <summary>
    /// Copies only the success flag and message from the service result.
    /// </summary>
    private static ProfessionalToolResult ToProfessional(OptimizationActionResult result) => new(result.Succeeded, result.Message);

    /// <summary>
    /// Any exception during the check counts as not elevated, so the admin warning is shown rather
    /// than hidden.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Binary units with at most two decimals, using the current culture's decimal mark. Example:
    /// 1536 gives 1.5 KB, 1048576 gives 1 MB, and 900 stays 900 B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024d / 1024 / 1024:0.##} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / 1024d / 1024:0.##} MB";
        if (bytes >= 1024L) return $"{bytes / 1024d:0.##} KB";
        return bytes + " B";
    }

    /// <summary>
    /// The shape of a registry backup file. Values keeps the order of the changes it was read for.
    /// </summary>
    private sealed record RegistryBackup(DateTime CreatedAt, RegistryValueBackup[] Values);
    /// <summary>
    /// Exists false means the value was absent when read, and restore deletes it. Value is typed
    /// object, so after JSON reading it holds a JsonElement.
    /// </summary>
    private sealed record RegistryValueBackup(RegistryHive Hive, string SubKey, string Name, bool Exists, RegistryValueKind Kind, object? Value);
    /// <summary>
    /// One desired registry value. Tools are built from these, and Key is what the dedup set
    /// compares.
    /// </summary>
    private sealed record RegistryChange(RegistryHive Hive, string SubKey, string Name, RegistryValueKind Kind, object? Value)
    {
        /// <summary>
        /// Example: hive CurrentUser, subkey Control Panel\Mouse and name MouseSpeed give
        /// 'CurrentUser\Control Panel\Mouse\MouseSpeed', the enum name followed by the path and
        /// value name.
        /// </summary>
        public string Key => Hive + @"\" + SubKey + @"\" + Name;
    }
}
