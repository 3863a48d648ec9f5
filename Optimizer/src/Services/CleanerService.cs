using System;
using System.IO;
using System.Runtime.InteropServices;
using Optimizer.Utils;

namespace Optimizer.Services;

public class CleanerService
{
    // Empty recycle bin using SHEmptyRecycleBin API
    [DllImport("Shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBin")] private static extern int SHEmptyRecycleBin(nint hwnd, string pszRootPath, uint dwFlags);
    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    /// <summary>
    /// Returns bytes freed from top-level temp files only; on failure to enumerate the folder both
    /// outputs are zero.
    /// </summary>
    public long CleanTempFolder(out int filesDeleted)
    {
        filesDeleted = 0;
        try
        {
            string tempPath = Path.GetTempPath();
            long bytesFreed = 0L;

            var dirInfo = new DirectoryInfo(tempPath);
            
            // Delete files
            foreach (var file in dirInfo.GetFiles())
            {
                try 
                { 
                    // Length is read before deleting but added only after the delete succeeds,
                    // so a locked file is not counted.
                    var length = file.Length;
                    file.Delete(); 
                    bytesFreed += length;
                    filesDeleted++;
                } 
                catch { }
            }

            // Delete subdirectories
            foreach (var dir in dirInfo.GetDirectories())
            {
                try
                {
                    // Recursive delete fails as a whole when any file inside is locked, and freed
                    // bytes from subdirectories are never counted.
                    dir.Delete(true);
                }
                catch { }
            }

            return bytesFreed;
        }
        catch
        {
            filesDeleted = 0;
            return 0L;
        }
    }

    public (long TotalBytes, int FileCount) ScanTempFolder()
    {
        try
        {
            string tempPath = Path.GetTempPath();
            long totalSize = 0L;
            int fileCount = 0;

            var dirInfo = new DirectoryInfo(tempPath);
            
            // Count files
            foreach (var file in dirInfo.GetFiles())
            {
                try
                {
                    totalSize += file.Length;
                    fileCount++;
                }
                catch { }
            }

            // Count files in subdirectories
            foreach (var dir in dirInfo.GetDirectories())
            {
                try
                {
                    // Every file below the subdirectory is counted and its size added.
                    foreach (var file in dir.GetFiles("*", SearchOption.AllDirectories))
                    {
                        totalSize += file.Length;
                        fileCount++;
                    }
                }
                catch { }
            }

            return (totalSize, fileCount);
        }
        catch
        {
            return (0L, 0);
        }
    }

    public bool EmptyRecycleBin(bool silent = true)
    {
        try
        {
            // Call SHEmptyRecycleBin with proper flags
            // silent=true: don't show progress, dialog, or play sound
            // silent=false: show all UI elements
            uint flags = silent ? 
                (SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) : 
                0;
                
            // A null root path targets the recycle bins of all drives.
            int result = SHEmptyRecycleBin(IntPtr.Zero, null!, flags);
            // Any non-zero HRESULT, including an already empty bin, returns false.
            return result == 0; // S_OK = 0
        }
        catch
        {
            return false;
        }
    }
}
