using System.Diagnostics;
using Microsoft.Win32;
using Optimizer.Services;
using Xunit;

namespace Optimizer.Tests;

public class AutosmokeServicesTests
{
    [Fact]
    public void RegistryService_FindsOnlyKeysThatExist()
    {
        Registry.CurrentUser.CreateSubKey(@"Software\OptimizerTests\Present")!.Dispose();
        try
        {
            var service = new RegistryService();
            Assert.True(service.IsKeyExists(Registry.CurrentUser, @"Software\OptimizerTests\Present"));
            Assert.False(service.IsKeyExists(Registry.CurrentUser, @"Software\OptimizerTests\Absent"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\OptimizerTests", false); }
    }

    [Fact]
    public void TelemetryService_ReadsSetValues_AndReportsMissingOnes()
    {
        const string ad = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
        using (var key = Registry.CurrentUser.CreateSubKey(ad)!) key.SetValue("Enabled", 0, RegistryValueKind.DWord);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Search")!) key.DeleteValue("BingSearchEnabled", false);
        try
        {
            var states = new TelemetryService().GetPrivacyStates();
            Assert.Equal(0, states.Single(s => s.Path == @"HKCU\" + ad + @"\Enabled").Value);
            Assert.True(states.Single(s => s.Path.EndsWith(@"\BingSearchEnabled")).Missing);
        }
        finally { using var key = Registry.CurrentUser.OpenSubKey(ad, true); key?.DeleteValue("Enabled", false); }
    }

    [Fact]
    public void OllamaService_IsFalseQuickly_WithNothingListening()
    {
        var watch = Stopwatch.StartNew();
        Assert.False(new OllamaService().IsRunning());
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));
    }
}
