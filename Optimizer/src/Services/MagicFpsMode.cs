namespace Optimizer.Services;

public enum MagicFpsMode
{
    Safe,
    Advanced,
    Extreme,
    Nuclear
}
