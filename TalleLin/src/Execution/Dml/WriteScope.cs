/*
 * Collects the table writers one statement uses, the foreign-key checks it defers, and the shared
 * sequence store. Writer(target) looks first in the per-statement map, which is keyed by the
 * TableInfo reference. If that misses, it looks in a longer-lived cache keyed by the WriteTarget
 * reference and rebinds the writer it finds. If both miss, it creates a writer and caches it.
 * Writer(database, table) first searches the bound writers by name, then falls back to the target
 * factory. Reset must run between statements. Finish must run after the statement's writes, since
 * it checks deferred constraints against the final rows.
 */
using TalleLin.Catalog;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Engine;

namespace TalleLin.Execution.Dml;

/// <summary>Everything one statement writes: one writer per table, the foreign keys they fire, and the sequences.</summary>
internal sealed class WriteScope
{
    /// <summary>The most writers kept for reuse. The bound lives in the scope itself, so no caller can forget it.</summary>
    private const int MaxCachedWriters = 32;
    /// <summary>A writer per table in play, keyed by the catalog's own reference.</summary>
    private readonly Dictionary<TableInfo, TableWriter> _writers;
    /// <summary>Writers that survive the statement, keyed by what they write.</summary>
    private readonly Dictionary<WriteTarget, TableWriter> _cache;
    /// <summary>Maps a database name and a table to what is writable there.</summary>
    private readonly Func<string, TableInfo, WriteTarget> _targets;
    /// <summary>Children whose parent-match check was deferred until the statement's own writes are visible.</summary>
    private readonly List<(TableWriter Parent, ChildLink Link, DravonixValue[] Key)> _deferred;
    private ExecutionContext _context;

    /// <summary>Sequences, shared by every writer.</summary>
    public ISequenceStore Sequences { get; }

    /// <summary>Where row operations are reported.</summary>
    public IRowChangeObserver? Observer { get; set; }

    public WriteScope(ExecutionContext context, Func<string, TableInfo, WriteTarget> targets, ISequenceStore sequences)
    {
        // Reference keys mean two distinct TableInfo objects for the same table are separate
        // entries, even if their names match.
        _writers = new Dictionary<TableInfo, TableWriter>(ReferenceEqualityComparer.Instance);
        _cache = new Dictionary<WriteTarget, TableWriter>(ReferenceEqualityComparer.Instance);
        _targets = targets;
        _deferred = [];
        _context = context;
        Sequences = sequences;
    }

    /// <summary>Rebind to a new statement's context, dropping only the per-statement writer bindings: the cached writers survive, each one rebound to the context the next time it is reached.</summary>
    public void Reset(ExecutionContext context)
    {
        _context = context;
        _writers.Clear();
        _deferred.Clear();
    }

    /// <summary>The writer for a target, made and bound once per table this statement. A cached writer is found first and rebound to the current context.</summary>
    public TableWriter Writer(WriteTarget target)
    {
        if (!_writers.TryGetValue(target.Table, out var warm))
        {
            if (_cache.TryGetValue(target, out warm))
            {
                warm.Rebind(_context);
            }
            else
            {
                // When the cache reaches 32 writers it is emptied in one step rather than evicting
                // one entry. Writers already bound in _writers stay usable for the current
                // statement.
                if (_cache.Count >= MaxCachedWriters) _cache.Clear();
                warm = new TableWriter(target, _context, this);
                _cache.Add(target, warm);
            }
            // The binding is keyed by target.Table, so a later call for the same TableInfo returns
            // this writer even when it passes another WriteTarget object.
            _writers.Add(target.Table, warm);
        }
        return warm;
    }

    public TableWriter Writer(string database, TableInfo table)
    {
        // A linear scan comparing table name and database case-insensitively, so a different
        // TableInfo instance for an already bound table still finds its writer.
        foreach (var (bound, writer) in _writers)
        {
            if (string.Equals(bound.Name, table.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(writer.Target.Database, database, StringComparison.OrdinalIgnoreCase))
                return writer;
        }
        return Writer(_targets(database, table));
    }

    /// <summary>A child-side constraint that must wait for the statement's cascades to land.</summary>
    public void Defer(TableWriter parent, ChildLink link, DravonixValue[] key) => _deferred.Add((parent, link, key));

    /// <summary>Run deferred checks against the final state.</summary>
    public void Finish()
    {
        foreach (var (parent, link, key) in _deferred)
        {
            // The check passes when the parent key exists again, for example because the same
            // statement re-inserted it.
            if (parent.HasKey(link.ParentOrdinals, key)) continue;
            // The check also passes when no child row still refers to the key. Otherwise the
            // restrict violation is raised.
            if (Writer(parent.Target.Database, link.Child).FindByKey(link, key).Count == 0) continue;
            throw EngineException.Constraint(EngineMessages.ForeignKeyRestrict, parent.Target.Table.Name, link.Child.Name, link.Name);
        }
        // The list is cleared only when every check passes. If one throws, the entries stay until
        // Reset.
        _deferred.Clear();
    }
}
