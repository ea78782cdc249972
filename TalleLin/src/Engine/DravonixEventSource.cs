/*
 * Publishes engine trace events and four counters under the TalleLin provider through a single
 * static instance. The command-stop and slow-query methods add to interlocked totals whether or
 * not a listener is present. They write their events only when that event's level is enabled. The
 * counters are created on the first Enable command and, when polled, read those totals and the
 * shared registry's totals.
 */
using System.Diagnostics.Tracing;

namespace TalleLin.Engine;

/// <summary>
/// Trazas EventSource del motor: comandos, latencias y colectores. El proveedor se connecta sin
/// suscriptores el coste es una comprobación de habilitado.
/// </summary>
[EventSource(Name = "TalleLin")]
internal sealed class DravonixEventSource : EventSource
{
    /// <summary>
    /// The only instance; the private constructor prevents any other.
    /// </summary>
    public static readonly DravonixEventSource Log = new();

    /// <summary>
    /// Running totals that the incrementing counters turn into per-second rates; they are never
    /// reset.
    /// </summary>
    private long _commands;
    private long _slow;
    private IncrementingPollingCounter? _commandsCounter;
    private IncrementingPollingCounter? _slowCounter;
    private PollingCounter? _cacheHitRatio;
    private PollingCounter? _walFrames;

    private DravonixEventSource() { }

    [Event(1, Level = EventLevel.Informational, Message = "Comando: {0}")]
    public void CommandStart(string sql)
    {
        // The number passed to WriteEvent must match the id in the Event attribute of the same
        // method; 1 here.
        if (IsEnabled(EventLevel.Informational, EventKeywords.None)) WriteEvent(1, sql);
    }

    [Event(2, Level = EventLevel.Informational, Message = "Comando terminado en {0} ms, {1} filas afectadas")]
    public void CommandStop(double milliseconds, long recordsAffected)
    {
        // Counted before the enabled check, so the rate counter includes commands even when the
        // event itself is filtered out.
        Interlocked.Increment(ref _commands);
        if (IsEnabled(EventLevel.Informational, EventKeywords.None)) WriteEvent(2, milliseconds, recordsAffected);
    }

    [Event(3, Level = EventLevel.Warning, Message = "Consulta lenta ({0} ms): {1}")]
    public void SlowQuery(double milliseconds, string sql)
    {
        // Counted even when warnings are disabled, which keeps slow-queries-per-second accurate
        // without an event listener.
        Interlocked.Increment(ref _slow);
        if (IsEnabled(EventLevel.Warning, EventKeywords.None))
            WriteEvent(3, milliseconds, sql);
    }

    [Event(4, Level = EventLevel.Informational, Message = "Checkpoint: {0} páginas")]
    public void Checkpoint(int pages)
    {
        if (IsEnabled(EventLevel.Informational, EventKeywords.None)) WriteEvent(4, pages);
    }

    [Event(5, Level = EventLevel.Verbose, Message = "Espera por el bloqueo de escritura: {0} ms")]
    public void LockWaited(double milliseconds)
    {
        if (IsEnabled(EventLevel.Verbose, EventKeywords.None))
            WriteEvent(5, milliseconds);
    }

    protected override void OnEventCommand(EventCommandEventArgs command)
    {
        // Disable and other commands leave the counters as they are; the ??= assignments below
        // keep repeated Enable commands from creating duplicates.
        if (command.Command != EventCommand.Enable) return;
        // Volatile.Read reads the latest value written by Interlocked.Increment on other threads.
        _commandsCounter ??= new IncrementingPollingCounter("commands-per-second", this, () => Volatile.Read(ref _commands))
        {
            DisplayName = "Comandos",
            DisplayRateTimeScale = TimeSpan.FromSeconds(1),
        };
        _slowCounter ??= new IncrementingPollingCounter("slow-queries-per-second", this, () => Volatile.Read(ref _slow))
        {
            DisplayName = "Consultas lentas",
            DisplayRateTimeScale = TimeSpan.FromSeconds(1),
        };
        _cacheHitRatio ??= new PollingCounter("page-cache-hit-ratio", this, CacheHitRatio)
        {
            DisplayName = "Aciertos de la caché de páginas (%)",
        };
        // Reports the WAL frame count summed over the databases in the shared registry.
        _walFrames ??= new PollingCounter("wal-frames", this, () => DatabaseRegistry.Shared.Totals().WalFrames)
        {
            DisplayName = "Frames en el WAL",
        };
    }

    private static double CacheHitRatio()
    {
        var (hits, misses, _) = DatabaseRegistry.Shared.Totals();
        long total = hits + misses;
        // Gives a percentage, or 0 when there has been no lookup, which avoids dividing by zero.
        // Example: 3 hits and 1 miss give 100.0 * 3 / 4 = 75.
        return total == 0 ? 0 : 100.0 * hits / total;
    }
}
