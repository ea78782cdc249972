/*
 * Holds the state one statement execution reads and writes: bound parameters, a stack of enclosing
 * rows for correlated subqueries, a result cache keyed by integer id, per-node state, a fixed
 * clock reading and cancellation. The collections are created on first write. Reset clears them
 * rather than dropping them, so one context can serve repeated executions. Calls to PushOuter and
 * PopOuter must pair around each correlated scope so that Outer indexes the right row.
 */
using TalleLin.Records;
using TalleLin.Storage;

namespace TalleLin.Execution;


/// <summary>
/// Mutable per-execution state: parameter values, the correlated-outer-row stack, and the counters behind
/// last_insert_rowid() / changes().
/// </summary>
internal sealed class ExecutionContext(IStatementDatabases databases, IReadOnlyDictionary<string, DravonixValue> parameters)
{
    private List<DravonixValue[]>? _outer;
    private Dictionary<int, object?>? _subqueryCache;
    private Dictionary<object, object?>? _state;   // correlation context per subquery node
    private DateTime? _now;

    public IReadOnlyDictionary<string, DravonixValue> Parameters { get; private set; } = parameters;
    public IStatementDatabases Databases { get; } = databases;
    public long LastInsertRowId { get; set; }
    public long Changes { get; set; }

    /// <summary>PRAGMA foreign_keys (per connection).</summary>
    public bool ForeignKeys { get; set; } = true;
    /// <summary>Checked by <see cref="ThrowIfCancelled"/>.</summary>
    public CancellationToken CancellationToken { get; set; }
    public int TriggerDepth { get; set; }

    /// <summary>One clock read per execution; the same value is returned until <see cref="Reset"/>.</summary>
    public DateTime Now => _now ??= DateTime.UtcNow;

    public Pager GetPager(string alias) => Databases.GetPager(alias);

    /// <summary>Swap parameter values for a fresh execution; clears per-run caches.</summary>
    public void Reset(IReadOnlyDictionary<string, DravonixValue> parameters)
    {
        Parameters = parameters;
        // Clearing keeps the allocated collections for reuse by the next run.
        _outer?.Clear();
        _subqueryCache?.Clear();
        _state?.Clear();
        // The next read of Now takes a fresh clock reading.
        _now = null;
    }

    /// <summary>depth = 1 is the innermost scope enclosing the current expression.</summary>
    public DravonixValue[] Outer(int depth)
    {
        // At least depth rows must be pushed; depth 1 is the last pushed row, and depth 2 is the
        // one before it.
        var stack = _outer!;
        return stack[^depth];
    }

    public void PushOuter(DravonixValue[] row) => (_outer ??= []).Add(row);
    /// <summary>
    /// Must follow a matching PushOuter; it removes the most recently pushed row.
    /// </summary>
    public void PopOuter() => _outer!.RemoveAt(_outer.Count - 1);

    public bool TryGetCached(int id, out object? value)
    {
        // A stored null still returns true, so a null subquery result counts as cached.
        if (_subqueryCache is not null && _subqueryCache.TryGetValue(id, out value)) return true;
        value = null;
        return false;
    }

    public void SetCached(int id, object? value) => (_subqueryCache ??= new())[id] = value;

    /// <summary>
    /// A missing entry and a stored null both return null.
    /// </summary>
    public object? GetState(object node) => _state?.TryGetValue(node, out var v) == true ? v : null;
    /// <summary>
    /// Keys compare by reference, so two structurally equal nodes keep separate state.
    /// </summary>
    public void SetState(object node, object? value) => (_state ??= new(ReferenceEqualityComparer.Instance))[node] = value;

    public void ThrowIfCancelled() => CancellationToken.ThrowIfCancellationRequested();
}

internal static class ExecutionMath
{
    /// <summary>
    /// Negative zero is mapped to positive zero, so -0.0 and 0.0 produce the same key.
    /// </summary>
    public static double ToDoubleKey(in DravonixValue value) { var d = ValueOps.ToDouble(in value); return d == 0 ? 0 : d; }
}
