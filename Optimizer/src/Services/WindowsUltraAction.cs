namespace Optimizer.Services;

public enum WindowsUltraAction
{
    Analyze,
    Optimize
}
