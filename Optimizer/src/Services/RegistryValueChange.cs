/*
 * Describes one registry value to change, and builds text paths for it and its parent key; any
 * hive other than CurrentUser is named HKEY_LOCAL_MACHINE.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed record RegistryValueChange(RegistryHive Hive, string SubKey, string ValueName, RegistryValueKind ValueKind, object? Value)
{
    public string FullPath => HiveName + "\\" + SubKey + "\\" + ValueName;
    public string RegistryExportPath => HiveName + "\\" + SubKey;

    private string HiveName => Hive == RegistryHive.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
}
