namespace Optimizer.Services;

public enum ScriptKind
{
    CleanSystem,
    RepairWindows,
    NetworkOptimizer
}
