/*
 * Bundles an overall outcome and message with each step's result.
 */
namespace Optimizer.Services;

public sealed record UltraOptimizationResult(
    bool Succeeded,
    string Message,
    IReadOnlyList<OptimizationActionResult> Steps);
