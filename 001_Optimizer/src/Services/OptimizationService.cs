// SKELETON: signatures only; issue 3 writes the real engine.
namespace Optimizer.Services;

public sealed class OptimizationService
{
    public bool SetHighPerformancePowerPlan() => false;
    public bool SetUltimatePerformancePowerPlan() => false;
    public bool SetBalancedPowerPlan() => false;
    public void FreeMemory() { }
    public void SetDetectedGamesHighPriority() { }
    public void StopGamingBackgroundProcesses() { }
    public void ApplyCompetitiveRuntimeBoost() { }
    public GameModeResult SetGameModeEnabled(bool enabled) => new();
    public UltraOptimizationResult ApplyUltraRecommendedPreset(IProgress<string>? progress = null) => new(false, string.Empty, []);
    public OptimizationActionResult ApplyCpuParkingPerformance() => new(false, string.Empty);
    public OptimizationActionResult ApplyGamingPowerLatencyPreset() => new(false, string.Empty);
    public OptimizationActionResult OptimizeGameResponsiveness() => new(false, string.Empty);
    public OptimizationActionResult ApplyFpsFoundationPreset() => new(false, string.Empty);
    public OptimizationActionResult DisableGameDvrAndFullscreenOptimizations() => new(false, string.Empty);
    public OptimizationActionResult DisableGameBarTips() => new(false, string.Empty);
    public OptimizationActionResult EnableHardwareGpuScheduling() => new(false, string.Empty);
    public OptimizationActionResult DisableMultiPlaneOverlay() => new(false, string.Empty);
    public OptimizationActionResult ApplyInputOptimizer() => new(false, string.Empty);
    public OptimizationActionResult ApplyEliteMouseAndFramePacingPack() => new(false, string.Empty);
    public OptimizationActionResult ApplyDeepForumGamingPack() => new(false, string.Empty);
    public OptimizationActionResult ApplyMegaAdvancedGamingLayer() => new(false, string.Empty);
    public OptimizationActionResult ApplyInsaneAdvancedGamingArsenal() => new(false, string.Empty);
    public OptimizationActionResult ApplyGpuMsiModeForDisplayAdapters() => new(false, string.Empty);
    public OptimizationActionResult ApplyUsbInputPowerLatencyPack() => new(false, string.Empty);
    public OptimizationActionResult SetVisualEffectsForPerformance() => new(false, string.Empty);
    public OptimizationActionResult DisableTransparencyEffects() => new(false, string.Empty);
    public OptimizationActionResult ApplyExplorerTweaks() => new(false, string.Empty);
    public OptimizationActionResult HideWidgetsAndChat() => new(false, string.Empty);
    public OptimizationActionResult DisableWindowsSuggestionsAndBing() => new(false, string.Empty);
    public OptimizationActionResult DisableAdvertisingId() => new(false, string.Empty);
    public OptimizationActionResult DisableBackgroundApps() => new(false, string.Empty);
    public OptimizationActionResult DisableCommonStartupApps() => new(false, string.Empty);
    public OptimizationActionResult ApplyStartupOptimization() => new(false, string.Empty);
    public OptimizationActionResult DisableNtfsLastAccess() => new(false, string.Empty);
    public OptimizationActionResult DisableDeliveryOptimizationP2P() => new(false, string.Empty);
    public OptimizationActionResult ApplySafeWindowsDebloat() => new(false, string.Empty);
    public OptimizationActionResult DisableAiEdgeAndRecallBloat() => new(false, string.Empty);
    public OptimizationActionResult ApplyDeepTelemetryAndScheduledTaskDebloat() => new(false, string.Empty);
    public OptimizationActionResult DisableWindowsBackgroundScheduledLoad() => new(false, string.Empty);
    public OptimizationActionResult OptimizeWindowsServicesForGaming() => new(false, string.Empty);
    public OptimizationActionResult StopGamingBackgroundServices() => new(false, string.Empty);
    public OptimizationActionResult StopPerUserWindowsBackgroundServices() => new(false, string.Empty);
    public OptimizationActionResult ApplyExtremeWindowsProcessMinimumMode() => new(false, string.Empty);
    public OptimizationActionResult ClearTempFiles() => new(false, string.Empty);
    public OptimizationActionResult ClearGamingCaches() => new(false, string.Empty);
    public OptimizationActionResult FlushDnsCache() => new(false, string.Empty);
    public OptimizationActionResult ResetTcpIp() => new(false, string.Empty);
    public OptimizationActionResult ResetWinsock() => new(false, string.Empty);
    public OptimizationActionResult ApplyGlobalNetworkLowLatencyPack() => new(false, string.Empty);
    public OptimizationActionResult CreateRestorePoint() => new(false, string.Empty);
}
