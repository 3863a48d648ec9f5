/*
 * Queries the WMI Win32_Processor class for the processor name and returns the first instance's
 * value, or an empty string when there is no instance, the name is null, or the query fails.
 */
using System.Linq;
using System.Management;

namespace Optimizer.Utils
{
    public static class SystemInfo
    {
        /// <summary>
        /// Gets the processor/CPU name
        /// </summary>
        public static string GetProcessorName()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("select Name from Win32_Processor"))
                {
                    foreach (var item in searcher.Get())
                    {
                        return item["Name"]?.ToString() ?? string.Empty;
                    }
                }
            }
            catch { }
            return string.Empty;
        }
    }
}
