/*
 * Runs OptimizationService boosts on a thread-pool timer, first after 8 seconds and then every 25
 * seconds, until Dispose stops it. Each tick applies the runtime boost and sets game priority;
 * memory is freed on every third tick and background processes are stopped on every sixth.
 */
using System;
using System.Threading;
using Optimizer.Utils;
using Timer = System.Threading.Timer;

namespace Optimizer.Services;

public sealed class GamingRuntimeBooster : IDisposable
{
    private readonly OptimizationService _optimizer = new();
    private Timer _timer;
    private int _running;
    private int _ticks;

    public void Start()
    {
        // Repeated calls are ignored while a timer exists; after Dispose a new timer starts and
        // the tick count carries on.
        if (_timer != null) return;

        _timer = new Timer(_ =>
        {
            Tick();
        }, null, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(25));

        Logger.LogEntry("GamingRuntimeBooster", "Runtime boost iniciado.", null, "INFO");
    }

    private void Tick()
    {
        // Timer callbacks can overlap when a tick runs past 25 seconds; the flag makes a later
        // callback return at once instead of running alongside.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;

        try
        {
            _ticks++;

            _optimizer.ApplyCompetitiveRuntimeBoost();
            _optimizer.SetDetectedGamesHighPriority();

            if (_ticks % 3 == 0)
                _optimizer.FreeMemory();

            if (_ticks % 6 == 0)
                _optimizer.StopGamingBackgroundProcesses();
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public void Dispose()
    {
        try
        {
            _timer?.Dispose();
            _timer = null;
            Logger.LogEntry("GamingRuntimeBooster", "Runtime boost encerrado.", null, "INFO");
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }
}
