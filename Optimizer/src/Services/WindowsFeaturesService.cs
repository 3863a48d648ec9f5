using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class WindowsFeaturesService
{
    /// <summary>
    /// Windows' optional features and their state, read from DISM (Windows and admin only). Empty
    /// when DISM cannot run here or fails; the reason goes to the log.
    /// </summary>
    public IReadOnlyList<WindowsFeature> List()
    {
        if (!SystemCompatibility.IsWindows || !SystemCompatibility.IsAdmin || !SystemCompatibility.CommandExists("dism.exe"))
        {
            Logger.Log(SystemCompatibility.CompatibleSkip("lista de recursos do Windows (DISM)"));
            return [];
        }

        try
        {
            var (exitCode, output) = ProcessRunner.Run("dism.exe", "/online /get-features /format:table", TimeSpan.FromSeconds(90));
            if (exitCode != 0)
            {
                Logger.Log(SystemCompatibility.CompatibleSkip("DISM retornou " + exitCode + ": " + output));
                return [];
            }
            // The table rows are "Name | State"; the dashed rules are dropped and the first row left
            // is the (localized) header.
            return output.Split('\n')
                .Select(line => line.Split('|'))
                .Where(cells => cells.Length == 2 && !cells[0].TrimStart().StartsWith("-"))
                .Skip(1)
                .Select(cells => new WindowsFeature(cells[0].Trim(), cells[1].Trim()))
                .ToArray();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return [];
        }
    }
}
