/*
 * Immutable records hold a measured machine snapshot, a described tweak, and a report that pairs
 * two snapshots with tweak counts and the savings in processes and RAM.
 */
namespace Optimizer.Services;

public sealed record MagicFpsSnapshot(
    string Cpu,
    string Gpu,
    int ProcessCount,
    long AvailableRamMb,
    int CpuUsagePercent,
    int RamUsagePercent,
    int DriveUsagePercent,
    string CurrentFps,
    string InputLatency);

public sealed record SmartTweak(
    string Id,
    string Category,
    string Name,
    int Impact,
    int Risk,
    string Compatibility,
    string Reversal);

/// <summary>
/// Before and After use the same snapshot shape, so each field can be compared directly.
/// </summary>
public sealed record MagicFpsReport(
    MagicFpsMode Mode,
    MagicFpsSnapshot Before,
    MagicFpsSnapshot After,
    int TotalTweaks,
    int AppliedTweaks,
    IReadOnlyList<string> AppliedItems,
    int ProcessesReduced,
    long RamFreedMb,
    string Status);
