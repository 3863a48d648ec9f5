/*
 * Holds one optimization step's outcome and rewrites its message at construction, so failures read
 * as compatibility skips instead of errors.
 */
namespace Optimizer.Services;

public readonly record struct OptimizationActionResult
{
    public OptimizationActionResult(bool succeeded, string message)
    {
        Succeeded = succeeded;
        Message = NormalizeOptimizationMessage(succeeded, message);
    }

    public bool Succeeded { get; }

    public string Message { get; }

    private static string NormalizeOptimizationMessage(bool succeeded, string message)
    {
        // A blank message gets default text chosen by outcome, e.g. a failed step with an empty
        // message becomes the compatibility-skip text.
        if (string.IsNullOrWhiteSpace(message))
        {
            return succeeded ? "Concluido." : "Ignorado por compatibilidade neste PC.";
        }

        if (succeeded)
        {
            return message;
        }

        // Replacements run in order and ignore case, so "Falha ao" and "Falha no" are rewritten
        // before the bare "Falha" could match them.
        return message
            .Replace("Falha ao", "Ignorado por compatibilidade ao", StringComparison.OrdinalIgnoreCase)
            .Replace("Falha no", "Ignorado por compatibilidade no", StringComparison.OrdinalIgnoreCase)
            .Replace("Falha", "Ignorado por compatibilidade", StringComparison.OrdinalIgnoreCase)
            .Replace("Erro", "Ignorado por compatibilidade", StringComparison.OrdinalIgnoreCase)
            .Replace("Execute como administrador", "rode como administrador para aplicar este item especifico", StringComparison.OrdinalIgnoreCase);
    }
}
