/*
 * Reports a game-mode change: overall success, which settings changed, and a message.
 */
namespace Optimizer.Services;

public class GameModeResult
{
    public bool Succeeded { get; set; }
    public bool WindowsGameModeChanged { get; set; }
    public bool PowerPlanChanged { get; set; }
    public string Message { get; set; } = string.Empty;
}
