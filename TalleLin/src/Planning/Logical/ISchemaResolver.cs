/*
 * Declares the catalog lookups the binder calls and the records they return: a table with its
 * indexes and statistics, or a view entry, each tagged with its database alias.
 */
using TalleLin.Catalog;
using TalleLin.Sql;

namespace TalleLin.Planning.Logical;

/// <summary>
/// Resolves names against the catalog during binding.
/// </summary>
internal interface ISchemaResolver
{
    /// <summary>
    /// Has no default body, so every resolver must implement table lookup.
    /// </summary>
    ResolvedTable FindTable(string schema, string name, SourcePosition position);
    /// <summary>
    /// Resolves a view to its persisted entry, plus the qualifying name under which the body
    /// resolves its own FROM sources. Null when no view has that name (the default for resolvers
    /// without views, which then fail the table lookup with its diagnostic).
    /// </summary>
    public ResolvedView FindView(string schema, string name, SourcePosition position) => null;
}

/// <summary>A catalog table together with its decoded optimizer statistics (empty until ANALYZE).</summary>
internal sealed record ResolvedTable(
    string DatabaseAlias,
    TableInfo Table,
    IReadOnlyList<IndexInfo> Indexes,
    TableStatistics? Statistics = null);

/// <summary>A view resolved for binding: the database it belongs to and the persisted entry.</summary>
internal sealed record ResolvedView(string DatabaseAlias, ViewInfo View);

/// <summary>Optimizer statistics as the planner sees them.</summary>
/// <remarks>
/// Rows is the table row count; RowsPerKey maps each index name to its average rows per key
/// length (index i = first i+1 columns). An index with no statistics is absent from the
/// dictionary rather than zeroed, so a heuristic fallback is distinguishable from measured data.
/// </remarks>
internal sealed class TableStatistics(long rows, IReadOnlyDictionary<string, long[]> rowsPerKey)
{
    /// <summary>
    /// Stores the constructor arguments as given.
    /// </summary>
    public long Rows { get; } = rows;
    /// <summary>
    /// For example, an entry "ix" mapped to [100, 5] means 100 rows per one-column key and 5 rows
    /// per two-column key.
    /// </summary>
    public IReadOnlyDictionary<string, long[]> RowsPerKey { get; } = rowsPerKey;
}
