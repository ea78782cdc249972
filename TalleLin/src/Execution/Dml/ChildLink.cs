/*
 * Records tie a foreign key to each side's table, column ordinals and index target, and an
 * IndexTarget extracts key values from a row and checks an optional predicate.
 */
using TalleLin.Catalog;
using TalleLin.Planning;
using TalleLin.Records;

namespace TalleLin.Execution.Dml;

internal sealed record ChildLink(
    ForeignKeyInfo ForeignKey,
    TableInfo Child,
    int[] ChildOrdinals,
    int[] ParentOrdinals,
    IndexTarget ChildIndex,
    int[] IndexOrder,
    DravonixType[] ChildTypes)
{
    /// <summary>
    /// An unnamed key falls back to the child table name and its key columns.
    /// </summary>
    public string Name => ForeignKey.Name
        ?? $"{Child.Name} ({string.Join(", ", ForeignKey.Columns)})";
}

internal sealed record IndexTarget(
    IndexInfo Index,
    int[] Ordinals)
{
    public Evaluator[]? Expressions { get; init; }

    public Evaluator? Predicate { get; init; }

    public bool Includes(DravonixValue[] row, ExecutionContext context)
    {
        if (Predicate is not null)
        {
            var matches = Predicate(row, context);
            // A null predicate result excludes the row, just as false does.
            return !matches.IsNull && matches.AsBoolean();
        }
        return true;
    }

    public DravonixValue[] Values(DravonixValue[] row, ExecutionContext context)
    {
        var values = new DravonixValue[Ordinals.Length];
        for (var i = 0; i < values.Length; i++)
            values[i] = Ordinals[i] >= 0 ? row[Ordinals[i]] : Expressions![i](row, context);
        return values;
    }

    public string ColumnName(TableInfo table, int i) =>
        Ordinals[i] < 0 ? Index.Columns[i].Name : table.Columns[Ordinals[i]].Name;
}

internal sealed record ParentLink(
    ForeignKeyInfo ForeignKey,
    int[] ChildOrdinals,
    TableInfo Parent,
    IndexTarget ParentIndex,
    int[] KeyOrder,
    DravonixType[] ParentTypes)
{
    /// <summary>
    /// An unnamed key gets a name listing its columns and the parent table.
    /// </summary>
    public string Name => ForeignKey.Name
        ?? $"FOREIGN KEY ({string.Join(", ", ForeignKey.Columns)}) REFERENCES {Parent.Name}";
}
