/*
 * Reads live and cached hardware readings for display: CPU, RAM and GPU load, RAM and drive sizes,
 * network byte totals, CPU clock, temperature, and cleaned CPU and GPU names. One shared instance
 * keeps performance counters open between calls, so rate-based readings cover the time since the
 * previous call. Slower WMI queries are cached, for 1.5 to 5 seconds for live values and for the
 * process lifetime for names. Every public method catches its own failures and returns a sentinel
 * such as -1, (0, 0) or a fallback name rather than throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

namespace Optimizer.Services;

/// <summary>
/// Service for monitoring hardware usage - CPU, RAM, GPU, Disk, Network.
/// Uses Performance Counters for accurate real-time monitoring.
/// </summary>
public class HardwareMonitor
{
    /// <summary>
    /// Lazy defaults to thread-safe creation, so the private constructor runs once, on the first
    /// read of Instance.
    /// </summary>
    private static readonly Lazy<HardwareMonitor> _instance = new(() => new HardwareMonitor());
    public static HardwareMonitor Instance => _instance.Value;
    
    // Performance counters
    private PerformanceCounter? _cpuCounter;
    /// <summary>
    /// Measures committed memory against the commit limit, so it can differ from the
    /// physical-memory figures that GetRamInfo derives.
    /// </summary>
    private PerformanceCounter? _ramPercentCounter;
    // Cached GPU counters
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();
    private string? _cachedCpuName;
    private string? _cachedGpuName;
    /// <summary>
    /// MinValue makes the first age check huge, so the first call always queries WMI. The same
    /// holds for the other two timestamps.
    /// </summary>
    private DateTime _ramInfoCachedAt = DateTime.MinValue;
    private (ulong TotalBytes, ulong AvailableBytes) _cachedRamInfo;
    private DateTime _cpuFrequencyCachedAt = DateTime.MinValue;
    /// <summary>
    /// -1 marks "not available" for callers.
    /// </summary>
    private int _cachedCpuFrequency = -1;
    private DateTime _temperatureCachedAt = DateTime.MinValue;
    private int _cachedTemperature = -1;
    
    /// <summary>
    /// Each counter is set up in its own try, so a missing Processor category still leaves the RAM
    /// counter usable, and the reverse.
    /// </summary>
    private HardwareMonitor()
    {
        try
        {
            // Initialize CPU counter
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            _cpuCounter.NextValue(); // First call returns 0, so we prime it
        }
        catch
        {
            _cpuCounter = null;
        }

        try
        {
            // Initialize RAM percentage counter
            _ramPercentCounter = new PerformanceCounter("Memory", "% Committed Bytes In Use");
            // Primed for the same reason as the CPU counter.
            _ramPercentCounter.NextValue();
        }
        catch
        {
            _ramPercentCounter = null;
        }
    }
    
    /// <summary>
    /// Gets CPU usage percentage (0-100).
    /// </summary>
    public float GetCpuUsagePercent()
    {
        try
        {
            // -1 lets callers tell "no counter" apart from a real 0% reading.
            if (_cpuCounter == null)
                return -1;
            // A rate counter averages over the time since its previous NextValue, so the span this
            // covers depends on how often callers poll.
            return _cpuCounter.NextValue();
        }
        catch
        {
            return -1;
        }
    }
    
    /// <summary>
    /// Gets RAM usage percentage (0-100).
    /// </summary>
    public float GetRamUsagePercent()
    {
        try
        {
            if (_ramPercentCounter == null)
                return -1;
            return _ramPercentCounter.NextValue();
        }
        catch
        {
            return -1;
        }
    }
    
    /// <summary>
    /// Gets RAM info - Total and Available in bytes.
    /// Uses WMI since PerformanceCounters don't give total easily.
    /// </summary>
    public (ulong TotalBytes, ulong AvailableBytes) GetRamInfo()
    {
        // Results under 1.5 s old are reused. Example: calls at 0 s and 1.0 s share one WMI query,
        // and a call at 1.6 s runs a new one.
        if ((DateTime.UtcNow - _ramInfoCachedAt).TotalMilliseconds < 1500)
        {
            return _cachedRamInfo;
        }

        try
        {
            // Win32_OperatingSystem reports both values in kilobytes. 16,777,216 KB × 1024 =
            // 17,179,869,184 bytes.
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                ulong total = Convert.ToUInt64(obj["TotalVisibleMemorySize"]) * 1024;
                ulong available = Convert.ToUInt64(obj["FreePhysicalMemory"]) * 1024;
                _cachedRamInfo = (total, available);
                _ramInfoCachedAt = DateTime.UtcNow;
                return _cachedRamInfo;
            }
        }
        catch { }
        // A failure does not touch the cache timestamp, so the next call queries WMI again instead
        // of reusing (0, 0).
        return (0, 0);
    }
    
    /// <summary>
    /// Gets current CPU frequency in MHz.
    /// </summary>
    public int GetCpuCurrentFrequencyMHz()
    {
        // Cached for 2 s. Failures are not cached, as with RAM info.
        if ((DateTime.UtcNow - _cpuFrequencyCachedAt).TotalMilliseconds < 2000)
        {
            return _cachedCpuFrequency;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("select CurrentClockSpeed from Win32_Processor");
            foreach (ManagementObject obj in searcher.Get())
            {
                var value = obj["CurrentClockSpeed"];
                // Processors whose value is null are skipped, so the first non-null clock speed
                // found is the one returned and cached.
                if (value != null)
                {
                    _cachedCpuFrequency = Convert.ToInt32(value);
                    _cpuFrequencyCachedAt = DateTime.UtcNow;
                    return _cachedCpuFrequency;
                }
            }
        }
        catch { }
        return -1;
    }
    
    /// <summary>
    /// Gets total network bytes sent and received since boot.
    /// </summary>
    public (long Received, long Sent) GetNetworkTotals()
    {
        try
        {
            long totalReceived = 0;
            long totalSent = 0;
            
            // Interface errors are caught one at a time, so an interface without IPv4 statistics
            // is left out of the sums rather than wiping out the totals.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    var stats = ni.GetIPv4Statistics();
                    totalReceived += stats.BytesReceived;
                    totalSent += stats.BytesSent;
                }
                catch { }
            }
            
            return (totalReceived, totalSent);
        }
        catch
        {
            return (0, 0);
        }
    }
    
    /// <summary>
    /// Gets drive info (total and free space in bytes).
    /// </summary>
    public (long TotalBytes, long FreeBytes) GetDriveInfo(char driveLetter = 'C')
    {
        try
        {
            // DriveInfo takes a root such as "C:". Drives that are not ready, such as an empty
            // removable drive, fall through to (0, 0).
            var drive = new DriveInfo($"{driveLetter}:");
            if (drive.IsReady)
            {
                return (drive.TotalSize, drive.AvailableFreeSpace);
            }
        }
        catch { }
        return (0, 0);
    }
    
    /// <summary>
    /// Gets the computer name.
    /// </summary>
    public string GetComputerName() => Environment.MachineName;
    
    /// <summary>
    /// Gets OS version string.
    /// </summary>
    public string GetOSVersion() => Environment.OSVersion.VersionString;

    /// <summary>
    /// Gets detected CPU name. Returns a non-empty fallback when WMI is unavailable.
    /// </summary>
    public string GetProcessorName()
    {
        // Any non-blank name, including the fallback text, is cached for the process lifetime, so
        // WMI is not asked again once a name is set.
        if (!string.IsNullOrWhiteSpace(_cachedCpuName))
            return _cachedCpuName;

        try
        {
            using var searcher = new ManagementObjectSearcher("select Name from Win32_Processor");
            foreach (ManagementObject obj in searcher.Get())
            {
                // Only the first processor with a non-blank cleaned name is used.
                var name = CleanName(obj["Name"]?.ToString());
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _cachedCpuName = name;
                    return _cachedCpuName;
                }
            }
        }
        catch { }

        // If WMI fails or gives no usable name, the PROCESSOR_IDENTIFIER environment variable is
        // cleaned and used. If that is blank too, a fixed text is returned.
        var fallback = CleanName(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
        _cachedCpuName = string.IsNullOrWhiteSpace(fallback) ? "Processador nao identificado" : fallback;
        return _cachedCpuName;
    }

    /// <summary>
    /// Gets a preferred GPU name, preferring dedicated cards over Microsoft/RDP adapters.
    /// </summary>
    public string GetGpuName()
    {
        if (!string.IsNullOrWhiteSpace(_cachedGpuName))
            return _cachedGpuName;

        try
        {
            using var searcher = new ManagementObjectSearcher("select Name from Win32_VideoController");
            var names = new List<string>();
            foreach (ManagementObject obj in searcher.Get())
            {
                var name = CleanName(obj["Name"]?.ToString());
                // Names containing "Microsoft Basic Display" or "Remote Display" are dropped, so a
                // generic or remote-session adapter is not picked when a real one is present.
                if (!string.IsNullOrWhiteSpace(name) &&
                    !name.Contains("Microsoft Basic Display", StringComparison.OrdinalIgnoreCase) &&
                    !name.Contains("Remote Display", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }

            // Duplicates are removed ignoring case, then the highest GpuRank wins.
            // OrderByDescending is stable, so tied names keep WMI's order. An empty list yields
            // the fixed fallback text, which is then cached.
            _cachedGpuName = names
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(GpuRank)
                .FirstOrDefault() ?? "GPU nao identificada";

            return _cachedGpuName;
        }
        catch
        {
            _cachedGpuName = "GPU nao identificada";
            return _cachedGpuName;
        }
    }
    
    /// <summary>
    /// Gets GPU usage percentage (0-100).
    /// Uses Windows GPU performance counters - aggregates all 3D GPU engines.
    /// </summary>
    public float GetGpuUsagePercent()
    {
        try
        {
            // Instances are per process: counters are added for processes that started since the
            // last call and dropped for those that exited; the rest are reused.
            var category = new PerformanceCounterCategory("GPU Engine");
            var instanceNames = category.GetInstanceNames();
            // ToList copies the stale keys first, because removing entries while enumerating the
            // dictionary's Keys would throw.
            foreach (var exited in _gpuCounters.Keys.Except(instanceNames).ToList())
            {
                _gpuCounters[exited].Dispose();
                _gpuCounters.Remove(exited);
            }
            foreach (var instanceName in instanceNames)
            {
                // Only 3D engine instances are counted. Instances that already have a counter are
                // reused, so their previous sample is kept.
                if (instanceName.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase) && !_gpuCounters.ContainsKey(instanceName))
                {
                    try
                    {
                        var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instanceName);
                        counter.NextValue(); // Prime it
                        _gpuCounters[instanceName] = counter;
                    }
                    catch { }
                }
            }
            
            // -1 means no 3D engine counter could be created, which is different from an idle GPU.
            if (_gpuCounters.Count == 0)
                return -1;
            
            // Sum all 3D engine usage
            float totalUsage = 0;
            foreach (var counter in _gpuCounters.Values)
            {
                try
                {
                    totalUsage += counter.NextValue();
                }
                catch { }
            }
            
            // Per-process sums can pass 100. For example, 60 + 55 = 115 is clamped to 100.
            return Math.Clamp(totalUsage, 0, 100);
        }
        catch
        {
            return -1;
        }
    }
    
    /// <summary>
    /// Gets hardware summary string for display.
    /// </summary>
    public string GetHardwareSummary()
    {
        string cpu = GetProcessorName();
        string gpu = GetGpuName();
        
        if (!string.IsNullOrWhiteSpace(gpu))
        {
            return $"{cpu} / {gpu}";
        }
        return cpu;
    }
    
    /// <summary>
    /// Gets CPU temperature in Celsius (if available).
    /// Note: Results are cached for 5 seconds to avoid slow WMI calls.
    /// </summary>
    public int GetTemperatureCelsius()
    {
        // Return cached value if still valid
        if ((DateTime.UtcNow - _temperatureCachedAt).TotalMilliseconds < 5000)
        {
            // Results under 5 s old are reused. Only successful readings reset the timestamp, so
            // after a failure every call tries again.
            return _cachedTemperature;
        }
        
        try
        {
            // Reads the ACPI thermal zone from the root\WMI namespace. Where this class is not
            // exposed, it throws or returns no rows, and the code falls back to the external GPU
            // tool.
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            foreach (ManagementObject obj in searcher.Get())
            {
                var temp = obj["CurrentTemperature"];
                if (temp != null)
                {
                    // Example: a reading of 3032 becomes 303.2 K − 273.15 = 30.05 °C, which rounds
                    // to 30.
                    double kelvin10 = Convert.ToDouble(temp);
                    // Temperature is in Kelvin * 10, convert to Celsius
                    double celsius = (kelvin10 / 10.0) - 273.15;
                    _cachedTemperature = (int)Math.Round(celsius);
                    _temperatureCachedAt = DateTime.UtcNow;
                    return _cachedTemperature;
                }
            }
        }
        catch { }

        // Only a positive GPU reading is cached. A 0 or -1 result falls through to -1 and is not
        // cached.
        int gpuTemp = TryGetNvidiaTemperature();
        if (gpuTemp > 0)
        {
            _cachedTemperature = gpuTemp;
            _temperatureCachedAt = DateTime.UtcNow;
            return _cachedTemperature;
        }
        
        return -1; // Not available
    }

    /// <summary>
    /// Runs the executable found by FindNvidiaSmi with CSV output that has no header and no units,
    /// so the output should be bare numbers. Any failure, missing file or timeout returns -1.
    /// </summary>
    private static int TryGetNvidiaTemperature()
    {
        try
        {
            var exe = FindNvidiaSmi();
            if (string.IsNullOrWhiteSpace(exe))
                return -1;

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--query-gpu=temperature.gpu --format=csv,noheader,nounits",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(psi);
            if (process == null)
                return -1;

            // Waits 1.2 s at most, then kills the process so a hung tool cannot stall the caller.
            if (!process.WaitForExit(1200))
            {
                try { process.Kill(); } catch { }
                return -1;
            }

            // Output is read only after the process exits. With several GPUs the tool prints one
            // line each, and only the first line is parsed.
            var output = process.StandardOutput.ReadToEnd().Trim();
            var firstLine = output.Split('\n').FirstOrDefault()?.Trim();
            return int.TryParse(firstLine, out var temp) ? temp : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Checks two install locations in order and returns the first one that exists, or an empty
    /// string if neither does.
    /// </summary>
    private static string FindNvidiaSmi()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "nvidia-smi.exe")
        };

        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    /// <summary>
    /// Removes trademark marks and the word " CPU ", then collapses extra spaces. Example: "Foo(R)
    /// Bar(TM) X1 CPU @ 3.00GHz" becomes "Foo Bar X1 @ 3.00GHz". Null or blank input gives an empty
    /// string.
    /// </summary>
    private static string CleanName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var cleaned = value
            .Replace("(R)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("(TM)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" CPU ", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("  ", " ")
            .Trim();

        // A single Replace turns a run of four spaces into two, so this loop repeats until no
        // double space is left.
        while (cleaned.Contains("  ", StringComparison.Ordinal))
            cleaned = cleaned.Replace("  ", " ");

        return cleaned;
    }

    /// <summary>
    /// Scores a GPU name for GetGpuName's ordering. The checks run top-down and the first match
    /// returns, so a name matching several markers gets the score of the earliest one. Unmatched
    /// names score 0.
    /// </summary>
    private static int GpuRank(string name)
    {
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return 5;
        if (name.Contains("RTX", StringComparison.OrdinalIgnoreCase) || name.Contains("GTX", StringComparison.OrdinalIgnoreCase)) return 5;
        if (name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || name.Contains("AMD", StringComparison.OrdinalIgnoreCase)) return 4;
        if (name.Contains("Arc", StringComparison.OrdinalIgnoreCase)) return 3;
        if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return 1;
        return 0;
    }
}
