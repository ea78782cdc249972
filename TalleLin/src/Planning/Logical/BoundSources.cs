/*
 * Defines the FROM inputs of a bound SELECT. A table scan gets its resolved catalog entry, its
 * joined-row slots with a trailing rowid, its virtual columns and its index metadata. Used records
 * which slots bindings referenced.
 */
using TalleLin.Catalog;
using TalleLin.Planning.Bound;
using TalleLin.Planning.Binding;

namespace TalleLin.Planning.Logical;

/// <summary>One input of a bound SELECT (see <see cref="BoundSelectCore"/>): a scan, or a joined group of them.</summary>
internal abstract class BoundSource : BoundFrom
{
    /// <summary>The source's alias (or table name): the key for referential checks and diagnostics.</summary>
    public required string Name { get; init; }

    /// <summary>Joined-row slots a binding touched. See the <see cref="Width"/> invariant.</summary>
    public HashSet<int> Used { get; } = [];
}

/// <summary>A scan of one stored table.</summary>
internal sealed class BoundTableSource : BoundSource
{
    public required ResolvedTable Resolved { get; init; }
    /// <summary>
    /// Forwards to Resolved, so this property and the resolved entry never disagree.
    /// </summary>
    public TableInfo Table => Resolved.Table;
    /// <summary>Joined-row slots: the real columns, then the <c>rowid</c>.</summary>
    public int RowIdSlot => Table.Columns.Count;
    /// <summary>
    /// Adds one slot for the rowid. A three-column table uses slots 0 to 2 for columns and slot 3
    /// for the rowid, giving a width of 4.
    /// </summary>
    public override int Width => Table.Columns.Count + 1;

    /// <summary>Virtual columns as bound expressions, keyed by their joined-row slot.</summary>
    public required IReadOnlyList<(int Slot, BoundExpression Expression)> VirtualColumns { get; init; }
    public required IReadOnlyList<BoundExpression> Defaults { get; init; }
    /// <summary>Secondary indexes over this table, as planning metadata.</summary>
    public IReadOnlyList<IndexBinding> Indexes { get; init; } = Array.Empty<IndexBinding>();
}
