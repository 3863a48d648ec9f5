/*
 * Decides whether a process must be left alone. Blank names, names in a fixed case-insensitive
 * set, the current process itself, and any process whose executable path equals the current one
 * all count as protected. An exception while inspecting a process also yields protected, so
 * callers leave it untouched.
 */
using System.Diagnostics;
using System.Linq;

namespace Optimizer.Services;

internal static class ProcessSafety
{
    /// <summary>
    /// Entries are bare names without ".exe", matching the form of Process.ProcessName.
    /// </summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "LanvoTo", "Optimizer",
        "dotnet", "system", "idle", "registry", "smss", "csrss", "wininit", "services", "lsass", "svchost",
        "winlogon", "explorer", "dwm", "fontdrvhost", "spoolsv", "audiodg", "sihost", "taskhostw",
        "ctfmon", "runtimebroker", "securityhealthservice", "securityhealthsystray", "discord",
        "discordcanary", "discordptb", "discordhookhelper", "discordhookhelper64", "steam", "steamwebhelper",
        "epicgameslauncher", "epicwebhelper", "battle.net", "agent", "riotclientservices", "riotclientux",
        "riotclientuxrender", "fivem", "gta5", "cs2", "valorant", "valorant-win64-shipping",
        "fortniteclient-win64-shipping", "r5apex", "cod", "modernwarfare", "rainbowsix", "rustclient",
        "escapefromtarkov", "league of legends", "robloxplayerbeta", "tslgame", "minecraft.windows", "javaw"
    };

    public static bool IsProtectedProcessName(string? name)
    {
        // An unknown name counts as protected, so such a process is skipped instead of acted on.
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        return ProtectedNames.Contains(name.Trim());
    }

    public static bool IsProtectedProcess(Process process)
    {
        try
        {
            if (process.Id == Environment.ProcessId)
            {
                return true;
            }

            if (IsProtectedProcessName(process.ProcessName))
            {
                return true;
            }

            // Matching by full path also catches a copy of this program running under a different
            // process name.
            var currentProcessPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(currentProcessPath))
            {
                var path = process.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(path) &&
                    string.Equals(Path.GetFullPath(path), Path.GetFullPath(currentProcessPath), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            return true;
        }

        return false;
    }
}
