/*
 * Declares immutable record types that carry tuning profiles, detected games, hardware and usage
 * snapshots, before-and-after benchmark pairs, and operation results between services.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Optimizer.Services;

public sealed record FensavanProfile(
    string Name,
    string Description,
    bool UseHighPerformancePower,
    bool CloseBackgroundApps,
    bool FreeMemory,
    bool LowLatencyRegistry,
    ProcessPriorityClass GamePriority);

/// <summary>
/// Groups one or more process names under a single game name.
/// </summary>
public sealed record FensavanGame(
    string Name,
    IReadOnlyList<string> ProcessNames);

public sealed record FensavanSnapshot(
    string CpuName,
    string GpuName,
    string VendorSummary,
    int CpuUsagePercent,
    int RamUsagePercent,
    int DriveUsedPercent,
    int TemperatureCelsius,
    int CpuMhz,
    ulong TotalRamBytes,
    ulong AvailableRamBytes,
    int Score,
    IReadOnlyList<FensavanGame> RunningGames);

public sealed record FensavanBenchmark(
    FensavanSnapshot Before,
    FensavanSnapshot After,
    int ScoreGain);

/// <summary>
/// BackupPath defaults to null, so callers that produce no backup can leave it out.
/// </summary>
public sealed record FensavanEngineResult(
    bool Succeeded,
    IReadOnlyList<string> LogLines,
    string? BackupPath = null);
