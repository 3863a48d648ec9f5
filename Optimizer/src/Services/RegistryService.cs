using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class RegistryService
{
    /// <summary>
    /// False when the key is missing or cannot be opened; errors are logged.
    /// </summary>
    public bool IsKeyExists(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key is not null;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return false;
        }
    }
}
