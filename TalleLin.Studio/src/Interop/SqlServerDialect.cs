/*
 * Supplies the SQL Server details on top of the shared DatabaseDialect: the connection type,
 * bracket quoting, the catalog query, type names used when creating tables, schema-only
 * description, and bulk loading through SqlBulkCopy. When mapping to Dravonix, MapSpecial covers the
 * SQL Server types that need their own rule, and returns null when none applies.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace TalleLin.Studio.Interop;

/// <summary>SQL Server, on Microsoft.Data.SqlClient, loaded with SqlBulkCopy.</summary>
public sealed class SqlServerDialect : DatabaseDialect
{
    public override ServerEngine Engine => ServerEngine.SqlServer;
    public override string DisplayName => "SQL Server";
    public override string SampleConnectionString => "Server=localhost;Database=ventas;User ID=sa;TrustServerCertificate=True";
    protected override string TablesSql =>
        "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME";
    protected override string IntegerType => "BIGINT";
    protected override string RealType => "FLOAT";
    protected override string TextType => "NVARCHAR(MAX)";
    protected override string BlobType => "VARBINARY(MAX)";
    protected override string BooleanType => "BIT";
    protected override string DateTimeType => "DATETIME2";
    protected override string DateType => "DATE";
    protected override string GuidType => "UNIQUEIDENTIFIER";

    public override DbConnection CreateConnection(string connectionString) => new SqlConnection(connectionString);
    /// <summary>
    /// Closing brackets are doubled, so the name a]b becomes [a]]b].
    /// </summary>
    public override string QuoteIdentifier(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    public override async Task<IReadOnlyList<RemoteColumn>> DescribeAsync(DbConnection connection, string selectSql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = TrimSql(selectSql);
        // SchemaOnly returns column metadata and no rows, so describing a large table stays cheap.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken).ConfigureAwait(false);
        return Describe(reader);
    }

    public override async Task<long> BulkInsertAsync(DbConnection connection, RemoteTable table,
        IReadOnlyList<RemoteColumn> targetColumns, DbDataReader source, int batchSize, CancellationToken cancellationToken)
    {
        var bulk = new SqlBulkCopy((SqlConnection)connection)
        {
            DestinationTableName = QualifiedName(table),
            BatchSize = batchSize,
            BulkCopyTimeout = 0,
            EnableStreaming = true,
        };
        using (bulk)
        {
            // Columns are mapped by position to the described target names, so the source reader
            // has to present its columns in that order.
            for (int i = 0; i < targetColumns.Count; i++)
                bulk.ColumnMappings.Add(i, targetColumns[i].Name);
            // ForServer wraps the source for the target columns, and its Rows count becomes the
            // return value.
            var converted = ForServer(source, targetColumns);
            await bulk.WriteToServerAsync(converted, cancellationToken).ConfigureAwait(false);
            return converted.Rows;
        }
    }

    protected override string DecimalType(int precision, int scale) =>
        string.Create(Invariant, $"DECIMAL({precision},{scale})");

    /// <summary>
    /// For example, a length of 4000 gives NVARCHAR(4000), while 4001 gives NVARCHAR(MAX).
    /// </summary>
    protected override string VarcharType(int length) =>
        length > 4000 ? "NVARCHAR(MAX)" : string.Create(Invariant, $"NVARCHAR({length})");

    /// <summary>
    /// Character types whose size is missing, zero, negative or over 8000 map to TEXT. For example,
    /// a size of -1 becomes TEXT, while a size of 50 falls through to null.
    /// </summary>
    protected override TypeMapping? MapSpecial(RemoteColumn column) => column.DataType.ToLowerInvariant() switch
    {
        "xml" or "geography" or "geometry" or "hierarchyid" or "sql_variant" or "time" => NoEquivalent(column, "TEXT"),
        "timestamp" or "rowversion" => NoEquivalent(column, "BLOB"),
        "datetimeoffset" => Utc(column),
        // Exact currency survives as a decimal.
        "money" => new TypeMapping("DECIMAL(19,4)"),
        "smallmoney" => new TypeMapping("DECIMAL(10,4)"),
        // VARCHAR(MAX) and NVARCHAR(MAX) keep the source sizing as unlimited.
        "nvarchar" or "char" or "nchar" or "varchar" when column.Size is not (> 0 and <= 8000) => new TypeMapping("TEXT"),
        _ => null,
    };
}
