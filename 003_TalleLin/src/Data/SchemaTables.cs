/*
 * Builds the ADO.NET schema table that TalleLinDataReader.GetSchemaTable returns: one row per result
 * column with the standard SchemaTableColumn names. DataType and DataTypeName come from the reader
 * itself, so they match GetFieldType and GetDataTypeName. A bare column of a table is looked up in
 * the session's catalogs for its nullability, key and autoincrement flags.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using TalleLin.Catalog;
using TalleLin.Engine;
using TalleLin.Planning.Logical;

namespace TalleLin.Data;

internal static class SchemaTables
{
    public static DataTable ForResult(DravonixSession session, IReadOnlyList<BoundOutputColumn> columns, TalleLinDataReader reader)
    {
        var table = new DataTable("SchemaTable") { Locale = CultureInfo.InvariantCulture };
        table.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
        table.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
        table.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
        table.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
        table.Columns.Add(SchemaTableColumn.NumericScale, typeof(short));
        table.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
        table.Columns.Add("DataTypeName", typeof(string));
        table.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
        table.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
        table.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
        table.Columns.Add(SchemaTableColumn.IsExpression, typeof(bool));
        table.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
        table.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
        table.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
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
