/*
 * Builds a one-shot system report. CreateSnapshot reads CPU, GPU, RAM, drive C, clock and
 * temperature through HardwareMonitor.Instance and turns the usage readings into 0–100 percents.
 * It then derives a health score and CPU/GPU platform labels and fills the snapshot's lists from
 * those values. The records at the end are plain data held in those lists.
 */
using System.Text.Json.Serialization;

namespace Optimizer.Services;

public sealed class AiOptimizerProductService
{
    private readonly HardwareMonitor _hardware = HardwareMonitor.Instance;

    public AiSnapshot CreateSnapshot()
    {
        var cpuName = _hardware.GetProcessorName();
        var gpuName = _hardware.GetGpuName();
        var cpuUsage = NormalizePercent(_hardware.GetCpuUsagePercent());
        var ramUsage = NormalizePercent(_hardware.GetRamUsagePercent());
        var (ramTotal, ramAvailable) = _hardware.GetRamInfo();
        var (driveTotal, driveFree) = _hardware.GetDriveInfo('C');
        // Used share of drive C comes from its free space: 500 GB total with 100 GB free gives 100
        // - 20 = 80. A zero total gives 0 and avoids a division by zero.
        var diskUsage = driveTotal > 0 ? (int)Math.Round(100d - (driveFree * 100d / driveTotal)) : 0;
        // The score gets the unclamped diskUsage; the snapshot stores a copy clamped to 0..100.
        var score = CalculateScore(cpuUsage, ramUsage, diskUsage, driveFree, ramTotal);
        // Platform labels are detected from the raw names, before the fallback text below replaces
        // blank names, so a blank name yields the generic label.
        var platform = DetectPlatform(cpuName);
        var gpuPlatform = DetectGpuPlatform(gpuName);

        var snapshot = new AiSnapshot
        {
            ComputerName = _hardware.GetComputerName(),
            OperatingSystem = _hardware.GetOSVersion(),
            CpuName = string.IsNullOrWhiteSpace(cpuName) ? "CPU nao detectada" : cpuName,
            GpuName = string.IsNullOrWhiteSpace(gpuName) ? "GPU nao detectada" : gpuName,
            CpuUsage = cpuUsage,
            RamUsage = ramUsage,
            DiskUsage = Math.Clamp(diskUsage, 0, 100),
            RamTotalBytes = unchecked((long)ramTotal),
            RamAvailableBytes = unchecked((long)ramAvailable),
            DiskTotalBytes = driveTotal,
            DiskFreeBytes = driveFree,
            TemperatureCelsius = _hardware.GetTemperatureCelsius(),
            CpuClockMhz = _hardware.GetCpuCurrentFrequencyMHz(),
            Score = score,
            CpuPlatform = platform,
            GpuPlatform = gpuPlatform,
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64)
        };

        // Recommendations, safety checks and engine cards read RamUsage, DiskUsage, CpuUsage,
        // CpuPlatform, Score and TemperatureText, so the initializer above has to run before these
        // lists are filled. Modules use only the two platform labels.
        snapshot.Modules.AddRange(CreateModules(platform, gpuPlatform));
        snapshot.Recommendations.AddRange(CreateRecommendations(snapshot));
        snapshot.SafetyChecks.AddRange(CreateSafetyChecks(snapshot));
        snapshot.Games.AddRange(CreateGameProfiles(snapshot));
        snapshot.Engines.AddRange(CreateEngineCards(snapshot));

        return snapshot;
    }

    /// <summary>
    /// NaN and negative readings become 0, and other values are rounded and capped, e.g. 42.6 gives
    /// 43 and 130 gives 100.
    /// </summary>
    private static int NormalizePercent(float value)
    {
        if (float.IsNaN(value) || value < 0)
        {
            return 0;
        }

        return Math.Clamp((int)Math.Round(value), 0, 100);
    }

    /// <summary>
    /// Starts at 96 and subtracts tiered penalties, with the higher tier taken when both thresholds
    /// are passed. Zero byte counts skip the free-space and RAM-size penalties. Example: CPU 70,
    /// RAM 90, disk 50 and 8 GiB RAM gives 96 - 7 - 14 - 8 = 67. The worst case, 96 - 14 - 14 - 12
    /// - 8 - 8 = 40, is raised to 45 by the clamp.
    /// </summary>
    private static int CalculateScore(int cpu, int ram, int disk, long diskFreeBytes, ulong ramTotalBytes)
    {
        var score = 96;
        score -= cpu > 85 ? 14 : cpu > 65 ? 7 : 0;
        score -= ram > 85 ? 14 : ram > 70 ? 7 : 0;
        score -= disk > 92 ? 12 : disk > 82 ? 6 : 0;
        score -= diskFreeBytes > 0 && diskFreeBytes < 20L * 1024 * 1024 * 1024 ? 8 : 0;
        score -= ramTotalBytes > 0 && ramTotalBytes < 12UL * 1024 * 1024 * 1024 ? 8 : 0;
        return Math.Clamp(score, 45, 99);
    }

    /// <summary>
    /// AMD/Ryzen is tested before Intel, so a name containing both gets "AMD Ryzen". The returned
    /// strings are compared literally in CreateModules, so changing one means changing it there
    /// too.
    /// </summary>
    private static string DetectPlatform(string cpuName)
    {
        if (cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
        {
            return "AMD Ryzen";
        }

        if (cpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return "Intel";
        }

        return "Generico";
    }

    /// <summary>
    /// Checks run NVIDIA, then Radeon/AMD, then Intel/Arc, and the first match wins. The tests are
    /// case-insensitive substrings, so "RTX" or "Arc" anywhere in the name decides the label. The
    /// returned strings must match the literals in CreateModules.
    /// </summary>
    private static string DetectGpuPlatform(string gpuName)
    {
        if (gpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            gpuName.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
            gpuName.Contains("RTX", StringComparison.OrdinalIgnoreCase) ||
            gpuName.Contains("GTX", StringComparison.OrdinalIgnoreCase))
        {
            return "NVIDIA";
        }

        if (gpuName.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || gpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase))
        {
            return "AMD Radeon";
        }

        if (gpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase) || gpuName.Contains("Arc", StringComparison.OrdinalIgnoreCase))
        {
            return "Intel GPU";
        }

        return "GPU generica";
    }

    /// <summary>
    /// All thirteen modules are yielded on every call. The first eight are always compatible. Each
    /// of the last five is compatible only when its platform label matches exactly, so at most one
    /// CPU engine and one GPU engine are marked compatible.
    /// </summary>
    private static IEnumerable<AiModule> CreateModules(string platform, string gpuPlatform)
    {
        yield return new AiModule("IA PC Analyzer", "Diagnostico", "Relatorio completo, gargalos, eventos e recomendacoes.", "Seguro", true);
        yield return new AiModule("Backup System", "Seguranca", "Registro, servicos, BCD e ponto de restauracao antes de alterar.", "Obrigatorio", true);
        yield return new AiModule("Windows Tweaks", "Performance", "Interface, sistema, privacidade opcional e gaming tweaks.", "Confirmacao", true);
        yield return new AiModule("Power Plan Engine", "Energia", "Balanced, High Performance, Ultimate e Gaming Performance.", "Seguro", true);
        yield return new AiModule("Storage Engine", "SSD/HD", "TRIM, cache, saude, temperatura e limpeza segura.", "Seguro", true);
        yield return new AiModule("Network Optimizer", "Rede", "DNS, Winsock, TCP/IP, latencia, jitter e perda.", "Confirmacao", true);
        yield return new AiModule("Gaming Center", "Jogos", "Boost Now, launcher, perfis por jogo e frame time.", "Seguro", true);
        yield return new AiModule("BIOS Assistant", "Firmware", "EXPO/XMP, ReBAR, TPM, PBO, guias por placa-mae.", "Guia", true);
        yield return new AiModule("AMD Ryzen Engine", "CPU", "PBO Assistant, CPPC, Preferred Core, EXPO e Curve Optimizer Guide.", "Avancado", platform == "AMD Ryzen");
        yield return new AiModule("Intel Engine", "CPU", "Turbo Boost, Speed Shift, Thread Director e power limits.", "Avancado", platform == "Intel");
        yield return new AiModule("NVIDIA Engine", "GPU", "Shader cache, Reflex, baixa latencia e perfil de energia.", "Seguro", gpuPlatform == "NVIDIA");
        yield return new AiModule("Radeon Engine", "GPU", "Anti-Lag, Adrenalin, cache e perfil gaming.", "Seguro", gpuPlatform == "AMD Radeon");
        yield return new AiModule("Intel Arc Engine", "GPU", "Perfil desempenho, cache e atualizacao.", "Seguro", gpuPlatform == "Intel GPU");
    }

    /// <summary>
    /// Yields 5 or 6 items. The backup item comes first and the gaming-profile and driver items
    /// come last. RAM (above 70%) and disk (above 82%) each pick one of two items, and CPU above
    /// 75% adds one more.
    /// </summary>
    private static IEnumerable<AiRecommendation> CreateRecommendations(AiSnapshot snapshot)
    {
        yield return new AiRecommendation("Criar backup completo", "Registro, servicos, energia e BCD devem ser salvos antes de qualquer tweak.", "Obrigatorio", "Baixo");

        if (snapshot.RamUsage > 70)
        {
            yield return new AiRecommendation("Liberar RAM de forma inteligente", $"Uso atual em {snapshot.RamUsage}%. Fechar apps pesados antes de jogos pode reduzir stutter.", "Alto", "Baixo");
        }
        else
        {
            yield return new AiRecommendation("Manter RAM monitorada", $"Uso atual em {snapshot.RamUsage}%. Nao ha necessidade de limpeza agressiva.", "Medio", "Baixo");
        }

        if (snapshot.DiskUsage > 82)
        {
            yield return new AiRecommendation("Executar limpeza segura de storage", $"Disco C: em {snapshot.DiskUsage}% de uso. Limpar cache e temporarios evita perda de desempenho.", "Alto", "Baixo");
        }
        else
        {
            yield return new AiRecommendation("Verificar TRIM e saude do SSD", "Storage dentro de margem aceitavel. Recomenda-se apenas diagnostico e relatorio.", "Medio", "Baixo");
        }

        if (snapshot.CpuUsage > 75)
        {
            yield return new AiRecommendation("Identificar processos limitando CPU", $"CPU em {snapshot.CpuUsage}%. A IA deve explicar cada processo antes de sugerir fechamento.", "Alto", "Medio");
        }

        yield return new AiRecommendation("Ativar perfil Gaming sob demanda", "O modo gamer deve alterar energia, prioridade e rede apenas durante o jogo, restaurando depois.", "Alto", "Baixo");
        yield return new AiRecommendation("Analisar drivers", "Comparar GPU, chipset, rede, audio e USB com base de compatibilidade antes de instalar qualquer coisa.", "Medio", "Baixo");
    }

    /// <summary>
    /// Fixed wording except the first entry, which embeds the detected CPU platform label.
    /// </summary>
    private static IEnumerable<string> CreateSafetyChecks(AiSnapshot snapshot)
    {
        yield return "Bloquear tweaks incompativeis com " + snapshot.CpuPlatform;
        yield return "Exigir backup antes de Registro, servicos, energia ou BCD";
        yield return "Nunca atualizar BIOS automaticamente";
        yield return "Nunca fechar antivirus, drivers ou servicos essenciais";
        yield return "Aplicar automaticamente somente ajustes classificados como seguros";
    }

    private static IEnumerable<GameProfile> CreateGameProfiles(AiSnapshot snapshot)
    {
        yield return new GameProfile("Valorant", "Competitivo", "FPS alto, baixa latencia, prioridade alta e rede otimizada.", "FPS esperado: 240+ em hardware gamer");
        yield return new GameProfile("Fortnite", "Competitivo", "Performance Mode, baixa latencia e processos reduzidos.", "Frame time estavel");
        yield return new GameProfile("Cyberpunk 2077", "Qualidade", "Equilibrar GPU, DLSS/FSR, temperatura e estabilidade.", "Usar preset por GPU");
        yield return new GameProfile("Call of Duty", "Balanceado", "Shader cache, prioridade, rede e monitor de stutter.", "Reduzir 1% low drops");
    }

    /// <summary>
    /// Values come from the snapshot. Score is shown as a percentage. The bottleneck card switches
    /// to a CPU note above 80% CPU usage. The health card uses TemperatureText.
    /// </summary>
    private static IEnumerable<EngineCard> CreateEngineCards(AiSnapshot snapshot)
    {
        yield return new EngineCard("AI Auto Optimize", $"{snapshot.Score}% otimizado", "Analisa, recomenda e aplica somente ajustes seguros.");
        yield return new EngineCard("Bottleneck Analyzer", snapshot.CpuUsage > 80 ? "CPU em foco" : "Sem gargalo critico", "Compara CPU, GPU, RAM, disco e frame time.");
        yield return new EngineCard("Health Monitor", snapshot.TemperatureText, "Temperatura, clock, throttling, SSD e alertas.");
        yield return new EngineCard("Recovery Center", "Pronto", "Restaurar Registro, servicos, energia, tweaks e perfis.");
    }
}

/// <summary>
/// Mutable report filled by CreateSnapshot. The list properties are get-only and created empty, so
/// code adds to them instead of replacing them.
/// </summary>
public sealed class AiSnapshot
{
    public string ComputerName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public string CpuName { get; set; } = string.Empty;
    public string GpuName { get; set; } = string.Empty;
    public string CpuPlatform { get; set; } = string.Empty;
    public string GpuPlatform { get; set; } = string.Empty;
    public int CpuUsage { get; set; }
    public int RamUsage { get; set; }
    public int DiskUsage { get; set; }
    public int CpuClockMhz { get; set; }
    public int TemperatureCelsius { get; set; }
    public int Score { get; set; }
    public long RamTotalBytes { get; set; }
    public long RamAvailableBytes { get; set; }
    public long DiskTotalBytes { get; set; }
    public long DiskFreeBytes { get; set; }
    public TimeSpan Uptime { get; set; }
    public List<AiModule> Modules { get; } = new();
    public List<AiRecommendation> Recommendations { get; } = new();
    public List<string> SafetyChecks { get; } = new();
    public List<GameProfile> Games { get; } = new();
    public List<EngineCard> Engines { get; } = new();
    /// <summary>
    /// A negative temperature is shown as a missing sensor. Zero and above print as, for example,
    /// "45 C".
    /// </summary>
    public string TemperatureText => TemperatureCelsius >= 0 ? TemperatureCelsius + " C" : "Sensor N/A";
}

/// <summary>
/// IsCompatible is set per snapshot in CreateModules from the detected platform labels.
/// </summary>
public sealed record AiModule(string Name, string Category, string Description, string Risk, bool IsCompatible);
public sealed record AiRecommendation(string Title, string Reason, string Impact, string Risk);
public sealed record GameProfile(string Name, string Mode, string Description, string ExpectedResult);
public sealed record EngineCard(string Title, string Value, string Description);
