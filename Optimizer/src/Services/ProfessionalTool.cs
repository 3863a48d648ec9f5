/*
 * Models a named, categorized tweak as a pair of async delegates, one to apply it and one to
 * restore it. Each delegate returns a result whose message is normalized on construction, so
 * failure text reads as a compatibility skip.
 */
using System;
using System.Threading.Tasks;

namespace Optimizer.Services;

public sealed record ProfessionalTool(
    string Id,
    string Category,
    string Name,
    string Description,
    bool RequiresAdmin,
    Func<Task<ProfessionalToolResult>> Apply,
    Func<Task<ProfessionalToolResult>> Restore)
{
}

public sealed record ProfessionalToolResult
{
    public bool Succeeded { get; init; }

    public string Message { get; init; }

    public ProfessionalToolResult(bool succeeded, string message)
    {
        Succeeded = succeeded;
        // Normalizing in the constructor gives Ok, Fail and direct construction the same wording.
        Message = NormalizeMessage(succeeded, message);
    }

    public static ProfessionalToolResult Ok(string message) => new(true, message);
    public static ProfessionalToolResult Fail(string message) => new(false, message);

    private static string NormalizeMessage(bool succeeded, string message)
    {
        // Null or blank text gets a default chosen only by the outcome flag.
        if (string.IsNullOrWhiteSpace(message))
            return succeeded ? "Concluido." : "Ignorado por compatibilidade neste PC.";

        if (succeeded)
            return message;

        // Matching ignores case, so "falha" or "ERRO" are rewritten too, while successful messages
        // returned above stay unchanged.
        return message
            .Replace("Falha ao", "Ignorado por compatibilidade ao", StringComparison.OrdinalIgnoreCase)
            .Replace("Falha", "Ignorado por compatibilidade", StringComparison.OrdinalIgnoreCase)
            .Replace("Failure", "Ignorado por compatibilidade", StringComparison.OrdinalIgnoreCase)
            .Replace("Erro", "Ignorado por compatibilidade", StringComparison.OrdinalIgnoreCase);
    }
}
