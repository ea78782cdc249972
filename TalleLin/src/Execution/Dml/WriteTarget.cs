/*
 * Gathers per table what a writer evaluates and checks for each row: indexes, generated and
 * default column expressions, checks, and links to parent and child tables.
 */
using TalleLin.Catalog;

namespace TalleLin.Execution.Dml;

/// <summary>The writable face of a table: its ordinary columns, the rowid slot and the expressions the writer evaluates for each row.</summary>
internal sealed class WriteTarget
{
    /// <summary>The database the expressions belong to.</summary>
    public required string Database { get; init; }
    public required TableInfo Table { get; init; }
    public required IndexTarget[] Indexes { get; init; }
    public required Evaluator?[] Generated { get; init; }
    public required Evaluator?[] Defaults { get; init; }
    public required (CheckConstraintInfo Meta, Evaluator Check)[] Checks { get; init; }
    public required ParentLink[] Parents { get; init; }
    public required ChildLink[] Children { get; init; }
    /// <summary>The columns written into the row.</summary>
    public required int[] StoredOrdinals { get; init; }

    /// <summary>A materialised row is the ordinary columns plus the rowid slot.</summary>
    public int Width => Table.Columns.Count + 1;
    /// <summary>
    /// The rowid sits just after the ordinary columns. For example, a table with three columns gets
    /// rows of width 4 with the rowid at index 3.
    /// </summary>
    public int RowIdSlot => Table.Columns.Count;
}
