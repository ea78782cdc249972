/*
 * Holds the bound form of a SELECT that the planner reads: the output-column descriptors, each
 * SELECT core with its sources, filter, grouping, aggregates and projections, and the whole query
 * with its compound parts and outer ORDER BY, LIMIT and OFFSET. A BoundQuery starts from its First
 * core, and its Compound parts follow it. Every core projects its visible columns and then any
 * hidden sort columns, so the shared Columns list describes only the visible prefix.
 */
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Logical;

// ---------------------------------------------------------------------------
// The bound tree: catalog-resolved form of a query, produced by Binder and
// consumed by Planner. Bound* records mirror the Expression hierarchy; a
// BoundColumn carries an ordinal into the joined row, fixed during binding so
// no name lookup survives into planning or execution.
// ---------------------------------------------------------------------------

internal sealed record BoundOutputColumn(
    string Name,
    ColumnType Type,
    CollationKind Collation)
{
    /// <summary>
    /// Starts from the Type property of the declared ColumnType, but an initializer may set a
    /// different value.
    /// </summary>
    public DravonixType ValueType { get; init; } = Type.Type;

    /// <summary>baseColumn and baseTable are valid only when base table is not null. Only used for bare select columns.</summary>
    public string? BaseTable { get; init; } = null;
    /// <summary>
    /// Both BaseTable and BaseColumn default to null, so a computed output column leaves them
    /// unset.
    /// </summary>
    public string? BaseColumn { get; init; } = null;
}

/// <summary>
/// A bound SELECT core: one or more FROM sources folded (left to right) with INNER/CROSS joins
/// into a single row, filtered, optionally aggregated, then projected to <see cref="VisibleCount"/>
/// output columns followed by hidden sort columns (referenced by a compound's ORDER BY but not
/// themselves output). Each source owns a contiguous ordinal range of the joined row's columns;
/// the width is the total, <see cref="VisibleCount"/> bounds what the result exposes, and
/// BoundColumn.Ordinal indexes the row. Output types and collation derive from <see cref="Projections"/>.
/// </summary>
/// <remarks>
/// DISTINCT dedups join rows before projection. Non-aggregate: each projection is evaluated against
/// the joined row (Where filters it), and <see cref="WindowBinding"/> evaluates a select's window
/// functions first, appending their per-row results past the joined columns before projection
/// (columns past the width are window results). Aggregate: Where filters joined rows into
/// groups of <see cref="GroupKeys"/> (the whole row as one group when <see cref="GroupKeys"/> is
/// empty) each accumulating <see cref="Aggregates"/>; there DISTINCT dedups the projected output.
/// HAVING filters groups; BoundColumn ordinals in Projections, Where, GroupKeys and Aggregate
/// arguments/separators index the joined row, the same scope for aggregate and non-aggregate.
/// </remarks>
internal sealed class BoundSelectCore
{
    /// <summary>
    /// Empty by default, so a core built without sources has no input columns.
    /// </summary>
    public IReadOnlyList<BoundSource> Sources { get; init; } = Array.Empty<BoundSource>();
    /// <summary>
    /// What FROM may resolve: a table (with its secondary indexes as planning metadata) or a view
    /// (UNION/INTERSECT/EXCEPT, all-SELECT compound, with its column names).
    /// </summary>
    public BoundFrom From { get; init; }
    public BoundExpression Where { get; init; }
    /// <summary>
    /// Chooses between the two evaluation paths described in the remarks, including where DISTINCT
    /// applies.
    /// </summary>
    public bool IsAggregate { get; init; }
    /// <summary>
    /// An empty list with IsAggregate set makes the whole filtered input one group.
    /// </summary>
    public IReadOnlyList<BoundExpression> GroupKeys { get; init; } = Array.Empty<BoundExpression>();
    public IReadOnlyList<BoundAggregate> Aggregates { get; init; } = Array.Empty<BoundAggregate>();
    public BoundExpression Having { get; init; }
    public required IReadOnlyList<BoundExpression> Projections { get; init; }
    /// <summary>
    /// Splits Projections into output and sort-only columns. For example, with three projections
    /// and VisibleCount 2, the third projection is only a sort key.
    /// </summary>
    public required int VisibleCount { get; init; }
    public bool Distinct { get; init; }

    /// <summary>Window bindings to evaluate per row before projection; null when the query names none.</summary>
    public WindowBinding Windows { get; init; }
}

/// <summary>
/// A bound SELECT query: one or more cores folded left to right (each with DISTINCT), then an
/// optional outer ORDER BY/LIMIT/OFFSET. All cores share the same output names, types, and
/// collations; an ORDER BY term absent from <see cref="Columns"/> becomes a hidden sort column
/// appended to each core past its visible columns.
/// </summary>
internal sealed class BoundQuery
{
    /// <summary>
    /// The core that later compound parts fold onto, left to right.
    /// </summary>
    public required BoundSelectCore First { get; init; }
    public IReadOnlyList<BoundCompoundPart> Compound { get; init; } = Array.Empty<BoundCompoundPart>();
    /// <summary>
    /// Gives the names, types and collations shared by every core's visible projections.
    /// </summary>
    public required IReadOnlyList<BoundOutputColumn> Columns { get; init; }
    public IReadOnlyList<BoundOrderTerm> OrderBy { get; init; } = Array.Empty<BoundOrderTerm>();
    /// <summary>
    /// Limit and Offset stay bound expressions here; nothing in this file evaluates them.
    /// </summary>
    public BoundExpression Limit { get; init; }
    public BoundExpression Offset { get; init; }
}
