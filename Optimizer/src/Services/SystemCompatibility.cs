/*
 * Answers whether a Windows-only action can run here. Registry writes need Windows, and the
 * local-machine hive also needs administrator rights. A command counts as present when it is found
 * in the system folder or in any PATH entry. CompatibleSkip builds the message text for an action
 * that is left out.
 */
using System.IO;
using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

internal static class SystemCompatibility
{
    public static bool IsWindows => OperatingSystem.IsWindows();
    public static bool IsAdmin => AdminHelper.IsAdministrator();

    public static bool CanWriteRegistry(RegistryHive hive)
        => IsWindows && (hive != RegistryHive.LocalMachine || IsAdmin);

    public static bool CanWriteRegistry(RegistryKey root)
        => IsWindows && (!ReferenceEquals(root, Registry.LocalMachine) || IsAdmin);

    public static bool CommandExists(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        if (Path.IsPathRooted(fileName)) return File.Exists(fileName);
        // A name without an extension is tried as .exe, .cmd and .bat, then bare, so "bcdedit"
        // matches bcdedit.exe; a name with an extension is tried only as given.
        var names = Path.HasExtension(fileName)
            ? [fileName]
            : new[] { fileName + ".exe", fileName + ".cmd", fileName + ".bat", fileName };
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (names.Any(name => File.Exists(Path.Combine(system, name)))) return true;
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(path => path.Trim())
            .Any(path => names.Any(name =>
            {
                // Any exception from building or probing a candidate counts as not found, so one
                // malformed PATH entry does not end the search.
                try { return File.Exists(Path.Combine(path, name)); }
                catch { return false; }
            }));
    }

    public static string CompatibleSkip(string subject)
        => "Ignorado por compatibilidade neste PC: " + subject;
}
