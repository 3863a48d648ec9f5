using Microsoft.Win32;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class TelemetryService
{
    private const string Policies = @"SOFTWARE\Policies\Microsoft\Windows\";
    private const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion\";

    /// <summary>
    /// The telemetry and privacy values that the tweaks change.
    /// </summary>
    private static readonly (RegistryHive Hive, string Key, string Name)[] Values =
    [
        (RegistryHive.LocalMachine, Policies + "DataCollection", "AllowTelemetry"),
        (RegistryHive.LocalMachine, Policies + "DataCollection", "DisableTelemetryOptInSettingsUx"),
        (RegistryHive.LocalMachine, Policies + "AppCompat", "DisableInventory"),
        (RegistryHive.LocalMachine, Policies + "AppCompat", "AITEnable"),
        (RegistryHive.LocalMachine, Policies + "AdvertisingInfo", "DisabledByGroupPolicy"),
        (RegistryHive.LocalMachine, Policies + "CloudContent", "DisableTailoredExperiencesWithDiagnosticData"),
        (RegistryHive.LocalMachine, Policies + "CloudContent", "DisableWindowsConsumerFeatures"),
        (RegistryHive.LocalMachine, Policies + "Windows Search", "DisableWebSearch"),
        (RegistryHive.LocalMachine, Policies + "Windows Search", "ConnectedSearchUseWeb"),
        (RegistryHive.CurrentUser, CurrentVersion + "AdvertisingInfo", "Enabled"),
        (RegistryHive.CurrentUser, CurrentVersion + "Search", "BingSearchEnabled"),
        (RegistryHive.CurrentUser, CurrentVersion + "Search", "CortanaConsent"),
        (RegistryHive.CurrentUser, CurrentVersion + "ContentDeliveryManager", "ContentDeliveryAllowed"),
        (RegistryHive.CurrentUser, CurrentVersion + "ContentDeliveryManager", "SilentInstalledAppsEnabled"),
        (RegistryHive.CurrentUser, CurrentVersion + "ContentDeliveryManager", "SystemPaneSuggestionsEnabled"),
        (RegistryHive.CurrentUser, CurrentVersion + "BackgroundAccessApplications", "GlobalUserDisabled"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod")
    ];

    /// <summary>
    /// Reads only. Values that are not set, or that cannot be read, come back as Missing.
    /// </summary>
    public IReadOnlyList<PrivacyState> GetPrivacyStates() => Values.Select(v =>
    {
        var path = (v.Hive == RegistryHive.CurrentUser ? @"HKCU\" : @"HKLM\") + v.Key + "\\" + v.Name;
        try
        {
            // The 64-bit view is where the tweaks write, whatever the bitness of this process.
            using var root = RegistryKey.OpenBaseKey(v.Hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(v.Key);
            return new PrivacyState(path, key?.GetValue(v.Name));
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new PrivacyState(path, null);
        }
    }).ToArray();
}
