namespace Optimizer.Services;

/// <summary>
/// Path reads like "HKLM\SOFTWARE\...\AllowTelemetry". Value is null when the value is not set.
/// </summary>
public sealed record PrivacyState(string Path, object? Value)
{
    public bool Missing => Value is null;
}
