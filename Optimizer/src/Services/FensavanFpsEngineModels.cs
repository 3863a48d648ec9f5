/*
 * Defines the records and classes that carry runtime readiness, frame metrics, a backup of the
 * power scheme and registry values, and the outcome of a PresentMon run. Each readiness flag comes
 * with display text. A failed run still carries a metrics object, built by Unavailable, so its
 * error text can be shown as a status.
 */
using System.IO;
using System.Text.Json;

namespace Optimizer.Services;

public sealed record FensavanRuntimeStatus(
    bool PresentMonReady,
    string PresentMonText,
    bool GameDetected,
    string GameProcessText,
    bool IsAdministrator,
    string AdministratorText);

public sealed record FensavanFrameMetrics(
    bool IsReal,
    string GameName,
    int Fps,
    double FrameTimeMs,
    int OnePercentLow,
    string Status)
{
    public static FensavanFrameMetrics Unavailable(string status)
    {
        // IsReal false with zero FPS, frame time and 1% low marks a placeholder sample; GameName
        // is empty.
        return new FensavanFrameMetrics(false, string.Empty, 0, 0, 0, status);
    }
}

public sealed class FensavanSafetyBackup
{
    public DateTime CreatedAt { get; set; }
    public string ActivePowerScheme { get; set; } = string.Empty;
    public List<RegistryValueBackup> RegistryValues { get; set; } = [];
}

public sealed record RegistryValueBackup(
    string RootName,
    string Path,
    string Name,
    object? Value,
    string Kind,
    bool Existed);

/// <summary>
/// Pairs a root's name string with the RegistryKey object it refers to.
/// </summary>
internal sealed record RegistrySpec(
    string RootName,
    Microsoft.Win32.RegistryKey Root,
    string Path,
    string Name);

internal sealed record PresentMonRunResult(
    bool Succeeded,
    FensavanFrameMetrics Metrics,
    string Error)
{
    public static PresentMonRunResult Ok(FensavanFrameMetrics metrics)
    {
        return new PresentMonRunResult(true, metrics, string.Empty);
    }

    public static PresentMonRunResult Failed(string error)
    {
        // The same error text fills both Error and the metrics Status.
        return new PresentMonRunResult(false, FensavanFrameMetrics.Unavailable(error), error);
    }
}
