using System.IO.Compression;
using System.Runtime.InteropServices;

/// <summary>The newer .NET calls the installer makes that net48 lacks.</summary>
internal static class InstallerCompat
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        /// <summary>net48 has only system DPI awareness to offer; other modes are reported as not set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (mode != HighDpiMode.SystemAware || Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try { return SetProcessDPIAware(); }
            catch { return false; }
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                var path = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}
