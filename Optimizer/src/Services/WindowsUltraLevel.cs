namespace Optimizer.Services;

/// <summary>
/// Declared from the lightest to the heaviest level: a level runs its own steps and those of the levels before it.
/// </summary>
public enum WindowsUltraLevel
{
    Safe,
    Advanced,
    Extreme
}
