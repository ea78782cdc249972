/*
 * Holds name-resolution state during binding. Each Scope links to its enclosing Parent and lists
 * the sources visible at that level, along with per-level flags for aggregate and window binding
 * and the current clause. Column names are looked up through ScopeSource.Find. Find checks
 * declared columns before the rowid aliases, so a real column named rowid shadows the alias.
 */
using TalleLin.Collations;
using TalleLin.Planning.Bound;
using TalleLin.Records;

namespace TalleLin.Planning.Binding;

/// <summary>Name-resolution scope.</summary>
internal sealed class Scope
{
    public Scope(Scope? parent = null)
    {
        Parent = parent;
        Sources = [];
    }

    public Scope? Parent { get; }
    public List<ScopeSource> Sources { get; }
    public ScopeMode Mode { get; set; }
    public AggregateBinding? Aggregation { get; set; }
    public bool InAggregateArgument { get; set; }
    /// <summary>
    /// Stays "WHERE" until the binder assigns another clause name.
    /// </summary>
    public string Clause { get; set; } = "WHERE";
    public bool Correlated { get; set; }

    public WindowBinding? Windows { get; set; }
    public bool InWindowArgument { get; set; }
}

/// <param name="Name">Logically uppercased.</param>
internal sealed record ScopeColumn(string Name, DravonixType Type, ColumnType Declared,
    CollationKind Collation, bool NotNull)
{
    /// <summary>Base table name for table-backed columns (used to recognize affinity
    /// canonical-conversion pass-throughs, planner non-negotiable 4/5); null otherwise.</summary>
    public string? BaseTable { get; init; }
}

/// <param name="name">Logical alias (logically uppercased). Empty for a join group.</param>
internal sealed class ScopeSource(string name, string schema,
    IReadOnlyList<ScopeColumn> columns, int offset, int rowIdSlot,
    Logical.BoundSource source)
{
    public string Name { get; } = name;
    public string Schema { get; } = schema;
    public IReadOnlyList<ScopeColumn> Columns { get; } = columns;
    public int Offset { get; } = offset;
    public int RowIdSlot { get; } = rowIdSlot;
    public Logical.BoundSource Source { get; } = source;
    public bool QualifiedOnly { get; init; }

    /// <summary>
    /// Returns an index into Columns, RowIdSlot for a rowid alias, or -1 when nothing matches. For
    /// example, Find("Oid") on a source with no column named OID and RowIdSlot 3 returns 3.
    /// </summary>
    public int Find(string column)
    {
        for (var i = 0; i < Columns.Count; i++)
        {
            if (Columns[i].Name.Equals(column, StringComparison.OrdinalIgnoreCase)) return i;
        }
        // A negative RowIdSlot means the source exposes no rowid, so the aliases fall through to
        // -1.
        if (RowIdSlot >= 0 && IsRowIdName(column)) return RowIdSlot;
        return -1;
    }

    public static bool IsRowIdName(string name)
        => name.Equals("rowid", StringComparison.OrdinalIgnoreCase)
        || name.Equals("_rowid_", StringComparison.OrdinalIgnoreCase)
        || name.Equals("oid", StringComparison.OrdinalIgnoreCase);
}
