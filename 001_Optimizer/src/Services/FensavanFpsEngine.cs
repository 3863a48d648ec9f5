// SKELETON: signatures only; issue 4 writes the real engine.
namespace Optimizer.Services;

public sealed class FensavanFpsEngine
{
    public static IReadOnlyList<FensavanProfile> Profiles { get; } = [];
    public FensavanSnapshot GetSnapshot() => throw new NotImplementedException();
    public FensavanRuntimeStatus GetRuntimeStatus(FensavanSnapshot snapshot) => throw new NotImplementedException();
    public Task<FensavanEngineResult> ApplyProfileAsync(FensavanProfile profile, IProgress<string>? progress) => throw new NotImplementedException();
    public Task<FensavanEngineResult> ApplyCompetitiveModeAsync(IProgress<string>? progress) => throw new NotImplementedException();
    public Task<FensavanEngineResult> ApplyStableFpsModeAsync(IProgress<string>? progress) => throw new NotImplementedException();
    public Task<FensavanEngineResult> RestoreAsync(IProgress<string>? progress) => throw new NotImplementedException();
    public Task<FensavanFrameMetrics> CaptureFrameMetricsAsync(FensavanSnapshot snapshot, int seconds) => throw new NotImplementedException();
    public Task<FensavanEngineResult> InstallOrUpdatePresentMonOfficialAsync(IProgress<string>? progress) => throw new NotImplementedException();
    public FensavanEngineResult TryInstallPresentMonFromDownloads() => throw new NotImplementedException();
    public void OpenPresentMonDownloadPage() => throw new NotImplementedException();
    public void OpenPresentMonFolder() => throw new NotImplementedException();
}
