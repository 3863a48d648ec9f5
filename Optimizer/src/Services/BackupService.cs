using System.IO;
using Optimizer.Utils;

namespace Optimizer.Services;

/// <summary>
/// Lists the backup files the services write under %AppData%/Optimizer/backups, subfolders
/// included; a backup saved as a folder shows up as its files.
/// </summary>
public sealed class BackupService
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Optimizer", "backups");

    /// <summary>
    /// Newest first; the name is the path below the backups folder. A missing folder gives an empty
    /// list, and a failed listing is logged and gives an empty list too.
    /// </summary>
    public IReadOnlyList<BackupEntry> List()
    {
        try
        {
            if (!Directory.Exists(Folder)) return [];
            return new DirectoryInfo(Folder).EnumerateFiles("*", SearchOption.AllDirectories)
                .Select(f => new BackupEntry(f.FullName.Substring(Folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), f.LastWriteTime, f.Length, f.FullName))
                .OrderByDescending(b => b.Date)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return [];
        }
    }
}
