namespace Optimizer.Services;

/// <summary>
/// State is DISM's text as printed, e.g. "Enabled" or "Disabled" (localized by Windows).
/// </summary>
public sealed record WindowsFeature(string Name, string State);
