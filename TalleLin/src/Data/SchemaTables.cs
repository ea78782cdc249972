/*
 * Builds the ADO.NET schema table that TalleLinDataReader.GetSchemaTable returns: one row per result
 * column with the standard SchemaTableColumn names. DataType and DataTypeName come from the reader
 * itself, so they match GetFieldType and GetDataTypeName. A bare column of a table is looked up in
 * the session's catalogs for its nullability, key and autoincrement flags.
 */
using System.Data;
using System.Data.Common;
using TalleLin.Catalog;
using TalleLin.Engine;
using TalleLin.Planning.Logical;

namespace TalleLin.Data;

internal static class SchemaTables
{
    public static DataTable ForResult(DravonixSession session, IReadOnlyList<BoundOutputColumn> columns, TalleLinDataReader reader)
    {
        var table = TalleLinConnection.NewTable("SchemaTable",
            (SchemaTableColumn.ColumnName, typeof(string)), (SchemaTableColumn.ColumnOrdinal, typeof(int)),
            (SchemaTableColumn.ColumnSize, typeof(int)), (SchemaTableColumn.NumericPrecision, typeof(short)),
            (SchemaTableColumn.NumericScale, typeof(short)), (SchemaTableColumn.DataType, typeof(Type)),
            ("DataTypeName", typeof(string)), (SchemaTableColumn.AllowDBNull, typeof(bool)),
            (SchemaTableColumn.IsKey, typeof(bool)), (SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool)),
            (SchemaTableColumn.IsExpression, typeof(bool)), (SchemaTableColumn.BaseSchemaName, typeof(string)),
            (SchemaTableColumn.BaseTableName, typeof(string)), (SchemaTableColumn.BaseColumnName, typeof(string)));
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var type = column.Type;
            var (schema, info) = Find(session, column);
            table.Rows.Add(
                column.Name, i,
                type.MaxLength > 0 ? type.MaxLength : -1,
                type.Precision > 0 ? (short)type.Precision : DBNull.Value,
                type.Precision > 0 ? (short)type.Scale : DBNull.Value,
                reader.GetFieldType(i), reader.GetDataTypeName(i),
                info is null || !(info.NotNull || info.IsPrimaryKey),
                info?.IsPrimaryKey ?? false,
                info?.IsAutoincrement ?? false,
                column.BaseColumn is null,
                schema, column.BaseTable, column.BaseColumn);
        }
        return table;
    }

    /// <summary>
    /// The first database whose catalog holds the column's base table; (null, null) for a computed
    /// column.
    /// </summary>
    private static (string? Schema, ColumnInfo? Column) Find(DravonixSession session, BoundOutputColumn column)
    {
        if (column.BaseTable is null || column.BaseColumn is null) return (null, null);
        foreach (var database in session.Databases)
        {
            if (session.GetCatalog(database).TryGetTable(column.BaseTable, out var table)
                && table.GetOrdinal(column.BaseColumn) is var ordinal and >= 0)
                return (database.Alias, table.Columns[ordinal]);
        }
        return (null, null);
    }
}
