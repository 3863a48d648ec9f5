/*
 * Carries a tweak action's success flag, message and affected path.
 */
namespace Optimizer.Services;

public readonly record struct TweakActionResult(bool Succeeded, string Message, string Path);
