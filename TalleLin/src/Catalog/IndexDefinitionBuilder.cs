/*
 * Turns a CREATE INDEX statement's column list into IndexColumn entries in statement order,
 * checked against the table's columns. Expression columns are kept as written. Named columns are
 * looked up case-insensitively and raise an SQL error if unknown, virtual, or given COLLATE on a
 * non-TEXT column. The valid named columns then go together through
 * TableDefinitionBuilder.WithCollations, and the results are put back at their original positions.
 */
using TalleLin.Collations;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

/// <summary>
/// Builds an index's column list from its <c>CREATE INDEX</c> definition.
/// </summary>
internal static class IndexDefinitionBuilder
{
    /// <summary>Resolves each indexed column (a plain column or an expression) and its direction (validated against the table).</summary>
    public static List<IndexColumn> Columns(CreateIndexStatement statement, TableInfo table)
    {
        // Column ordinals by name, case-insensitive.
        Dictionary<string, int> byName = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < table.Columns.Count; i++)
        {
            // If two table columns differ only in case, the later ordinal overwrites the earlier
            // one here.
            byName[table.Columns[i].Name] = i;
        }

        List<IndexColumn> plain = new(statement.Columns.Count);
        // For example, for (a, lower(b), c), plain holds a and c and plainAt holds 0 and 2.
        List<int> plainAt = new(statement.Columns.Count); // statement column i, for the fold's return mapping
        // Slots are filled in two passes: expression columns in the loop below, and plain columns
        // after WithCollations.
        IndexColumn[] resolved = new IndexColumn[statement.Columns.Count];
        for (int i = 0; i < statement.Columns.Count; i++)
        {
            IndexedColumn column = statement.Columns[i];
            if (column.Expression is not null)
            {
                // An expression column needs no table lookup and skips WithCollations; with no
                // COLLATE its collation is Binary.
                resolved[i] = new IndexColumn(column.Name, column.Descending, column.Collation ?? CollationKind.Binary)
                { Expression = column.Expression };
                continue;
            }

            if (!byName.TryGetValue(column.Name, out int at))
            {
                throw SqlErrors.At(column.Position, SqlErrorCode.UnknownColumn,
                    EngineMessages.SqlColumnNotInTable, column.Name, table.Name);
            }

            if (table.Columns[at].IsVirtual)
            {
                throw SqlErrors.At(column.Position, SqlErrorCode.InvalidDefinition,
                    EngineMessages.SqlVirtualNotIndexable, column.Name);
            }

            // COLLATE applies to TEXT columns only.
            if (column.Collation is not null && table.Columns[at].Type.Type != DravonixType.Text)
            {
                throw SqlErrors.At(column.Position, SqlErrorCode.InvalidDefinition,
                    EngineMessages.SqlCollateNotText, column.Name, table.Columns[at].Type.ToSql());
            }

            // An unset COLLATE is passed on as Binary, and the name keeps the statement's spelling
            // rather than the table's.
            plain.Add(new IndexColumn(column.Name, column.Descending, column.Collation ?? CollationKind.Binary));
            plainAt.Add(i);
        }

        // Resolve the plain columns' collations, then put each back at its statement position.
        List<IndexColumn> columns = TableDefinitionBuilder.WithCollations(plain, table.Columns, byName);
        for (int j = 0; j < columns.Count; j++)
        {
            // plainAt[j] is the statement index of plain[j], so WithCollations must return its
            // list in the same order and with the same count.
            resolved[plainAt[j]] = columns[j];
        }

        // Every slot is set by now, because each statement column either took the expression
        // branch or was added to plain.
        List<IndexColumn> result = new(resolved.Length);
        foreach (IndexColumn column in resolved)
        {
            result.Add(column);
        }

        return result;
    }

}
