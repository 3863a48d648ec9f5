using Microsoft.Win32;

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
