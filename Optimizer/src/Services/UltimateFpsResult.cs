/*
 * Immutable result of an operation: success flag plus its captured output.
 */
namespace Optimizer.Services
{
    public sealed record UltimateFpsResult(bool Succeeded, string Output);
}
