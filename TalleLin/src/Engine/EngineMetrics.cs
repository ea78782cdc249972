/*
 * Declares the engine's instruments on one meter called "TalleLin". Callers update the command,
 * slow-query, duration, checkpoint and lock-wait instruments as events happen. Page-cache and WAL
 * figures are pulled from the shared registry's totals only when a collector reads them. Lock
 * waits and checkpoints are also written to DravonixEventSource for out-of-process listeners.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace TalleLin.Engine;

/// <summary>
/// The engine's metrics, under one meter so an exporter subscribes once.
/// </summary>
internal static class EngineMetrics
{
    /// <summary>The meter's name - the value to subscribe in an exporter's configuration.</summary>
    public const string Name = nameof(TalleLin);

    /// <summary>
    /// The meter version comes from the assembly version, or is null if the assembly has none.
    /// </summary>
    public static readonly Meter Meter = new(Name, typeof(EngineMetrics).Assembly.GetName().Version?.ToString());

    /// <summary>Statements executed.</summary>
    public static readonly Counter<long> Commands = Meter.CreateCounter<long>("tallelin.commands", "{command}", "Comandos ejecutados.");

    /// <summary>Statements that ran past <c>Slow Query Ms</c>.</summary>
    public static readonly Counter<long> SlowQueries = Meter.CreateCounter<long>("tallelin.slow_queries", "{command}", "Comandos que superaron Slow Query Ms.");

    /// <summary>Statement duration, in milliseconds.</summary>
    public static readonly Histogram<double> CommandDuration = Meter.CreateHistogram<double>("tallelin.command.duration", "ms", "Duración de los comandos.");

    /// <summary>Checkpoints completed.</summary>
    public static readonly Counter<long> Checkpoints = Meter.CreateCounter<long>("tallelin.checkpoints", "{checkpoint}", "Checkpoints del WAL.");

    /// <summary>Time a committing transaction waited for the file's write lock, in milliseconds.</summary>
    public static readonly Histogram<double> LockWait = Meter.CreateHistogram<double>("tallelin.lock.wait", "ms", "Espera por el bloqueo de escritura.");

    static EngineMetrics()
    {
        // Gauges over the open databases, read at collection time rather than maintained on the hot path.
        Meter.CreateObservableCounter("tallelin.page_cache.hits", () => DatabaseRegistry.Shared.Totals().Hits, "{page}", "Aciertos de la caché de páginas.");
        // Each observable callback calls Totals on its own, so one collection takes the registry
        // lock three times. The three values may come from slightly different moments.
        Meter.CreateObservableCounter("tallelin.page_cache.misses", () => DatabaseRegistry.Shared.Totals().Misses, "{page}", "Fallos de la caché de páginas.");
        Meter.CreateObservableGauge("tallelin.wal.frames", () => DatabaseRegistry.Shared.Totals().WalFrames, "{frame}", "Frames en los WAL de las bases abiertas.");
    }

    /// <summary>Record elapsed milliseconds from a stopwatch reading taken before the lock was requested.</summary>
    public static void RecordLockWait(long startTimestamp)
    {
        // The histogram is recorded only when a listener enabled it. The event source call always
        // runs.
        if (LockWait.Enabled)
            LockWait.Record(Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds);
        // Elapsed time is measured a second time here, so it can differ slightly from the value
        // the histogram recorded.
        DravonixEventSource.Log.LockWaited(Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds);
    }

    /// <summary>Count a completed checkpoint and describe it to an out-of-process collector.</summary>
    public static void RecordCheckpoint(int pages)
    {
        Checkpoints.Add(1);
        DravonixEventSource.Log.Checkpoint(pages);
    }
}
