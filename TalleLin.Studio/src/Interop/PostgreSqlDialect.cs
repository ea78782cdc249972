/*
 * Supplies PostgreSQL's part of DatabaseDialect: type names for column definitions, the
 * table-listing query, connections, column metadata and value conversion. Column records each
 * column's NpgsqlDbType in ProviderType, and both ToServerValue and BulkInsertAsync rely on it:
 * with a type, values are coerced and written typed; without one, they pass through unchanged.
 * BulkInsertAsync builds a binary COPY statement, streams every source row through one importer
 * and commits it at the end.
 */
using System.Data.Common;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace TalleLin.Studio.Interop;

public sealed class PostgreSqlDialect : DatabaseDialect
{
    public override ServerEngine Engine => ServerEngine.PostgreSql;
    public override string DisplayName => "PostgreSQL";
    public override string SampleConnectionString => "Host=localhost;Database=ventas;Username=postgres";
    /// <summary>
    /// Leaves out the system schemas and sorts by schema, then by table name.
    /// </summary>
    protected override string TablesSql =>
        "SELECT table_schema, table_name FROM information_schema.tables " +
        "WHERE table_schema NOT IN ('pg_catalog', 'information_schema') ORDER BY 1, 2";
    protected override string IntegerType => "bigint";
    protected override string RealType => "double precision";
    protected override string TextType => "text";
    protected override string BlobType => "bytea";
    protected override string BooleanType => "boolean";
    protected override string DateTimeType => "timestamp";
    protected override string DateType => "date";
    protected override string GuidType => "uuid";

    public override DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);
    /// <summary>
    /// Lower-cases suggested names, e.g. "OrderItems" becomes "orderitems", matching how PostgreSQL
    /// folds unquoted identifiers.
    /// </summary>
    public override string SuggestName(string name) => name.ToLowerInvariant();

    public override async Task<long> BulkInsertAsync(
        DbConnection connection, RemoteTable table, IReadOnlyList<RemoteColumn> targetColumns,
        DbDataReader source, int batchSize, CancellationToken cancellationToken)
    {
        // The order of the column list sets the order of the fields written for each row below.
        var copy = new StringBuilder("COPY ").Append(QualifiedName(table)).Append(" (");
        for (var i = 0; i < targetColumns.Count; i++)
        {
            copy.Append(i == 0 ? string.Empty : ", ").Append(QuoteIdentifier(targetColumns[i].Name));
        }

        copy.Append(") FROM STDIN (FORMAT BINARY)");
        await using var importer = await ((NpgsqlConnection)connection)
            .BeginBinaryImportAsync(copy.ToString(), cancellationToken).ConfigureAwait(false);
        // Zero turns off the importer's own timeout, so a long copy is not cut off.
        importer.Timeout = TimeSpan.Zero;
        while (await source.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            await importer.StartRowAsync(cancellationToken).ConfigureAwait(false);
            for (var i = 0; i < targetColumns.Count; i++)
            {
                // Source ordinal i is taken to be target column i, so the reader must return its
                // columns in the same order as targetColumns.
                if (source.IsDBNull(i))
                {
                    await importer.WriteNullAsync(cancellationToken).ConfigureAwait(false);
                }
                else if (targetColumns[i].ProviderType is NpgsqlDbType dbType)
                {
                    // Typed write: the value is first coerced to the CLR type that matches the
                    // recorded NpgsqlDbType.
                    await importer.WriteAsync(ToServerValue(source.GetValue(i), targetColumns[i]), dbType, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // No recorded type, so Npgsql infers the type from the value.
                    await importer.WriteAsync(ToServerValue(source.GetValue(i), targetColumns[i]), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Commits the copy and returns the row count as ulong. Disposing the importer without this
        // call cancels the whole import.
        var rows = await importer.CompleteAsync(cancellationToken).ConfigureAwait(false);
        return (long)rows;
    }

    /// <summary>
    /// Keeps the Npgsql type only when the schema column comes from Npgsql; otherwise ProviderType
    /// stays null.
    /// </summary>
    protected override RemoteColumn Column(DbDataReader reader, int ordinal, DbColumn info) =>
        base.Column(reader, ordinal, info) with { ProviderType = (info as Npgsql.Schema.NpgsqlDbColumn)?.NpgsqlDbType };

    protected override string DecimalType(int precision, int scale) =>
        FormattableString.Invariant($"numeric({precision},{scale})");
    /// <summary>
    /// Lengths up to 10485760 keep varchar, e.g. 255 gives varchar(255); anything longer falls back
    /// to text.
    /// </summary>
    protected override string VarcharType(int length) =>
        length <= 10485760 ? FormattableString.Invariant($"varchar({length})") : "text";

    protected override TypeMapping? MapSpecial(RemoteColumn column)
    {
        var type = column.DataType.ToLowerInvariant();
        // json, jsonb, xml, interval and time types have no equivalent and go to TEXT. "time with
        // time zone" matches here, while "timestamp" does not.
        if (type is "json" or "jsonb" or "xml" or "interval" ||
            (type.StartsWith("time", StringComparison.Ordinal) && !type.StartsWith("timestamp", StringComparison.Ordinal)))
        {
            return NoEquivalent(column, "TEXT");
        }

        // Both spellings of a zone-aware timestamp get the UTC mapping.
        if (type.StartsWith("timestamp with time zone", StringComparison.Ordinal) || type == "timestamptz")
        {
            return Utc(column);
        }

        if (type == "text")
        {
            return new TypeMapping("TEXT");
        }

        // Arrays other than byte[] have no equivalent and go to TEXT; every other type returns
        // null.
        return column.ClrType.IsArray && column.ClrType != typeof(byte[]) ? NoEquivalent(column, "TEXT") : null;
    }

    /// <summary>
    /// Converts with Invariant to the recorded type, e.g. a long 42 for an Integer column becomes
    /// Int32 42. A value out of range makes Convert throw. Timestamp drops the DateTime kind,
    /// TimestampTz forces UTC, and unrecorded types pass through.
    /// </summary>
    protected override object? ToServerValue(object value, RemoteColumn target) =>
        target.ProviderType is NpgsqlDbType type
            ? type switch
            {
                NpgsqlDbType.Smallint => Convert.ToInt16(value, Invariant),
                NpgsqlDbType.Integer => Convert.ToInt32(value, Invariant),
                NpgsqlDbType.Bigint => Convert.ToInt64(value, Invariant),
                NpgsqlDbType.Real => Convert.ToSingle(value, Invariant),
                NpgsqlDbType.Double => Convert.ToDouble(value, Invariant),
                NpgsqlDbType.Numeric or NpgsqlDbType.Money => Convert.ToDecimal(value, Invariant),
                NpgsqlDbType.Boolean => Convert.ToBoolean(value, Invariant),
                NpgsqlDbType.Char or NpgsqlDbType.Text or NpgsqlDbType.Varchar => DravonixValues.Text(value),
                NpgsqlDbType.Uuid => DravonixValues.Converter("GUID")(value),
                NpgsqlDbType.Bytea => DravonixValues.Converter("BLOB")(value),
                NpgsqlDbType.Date => DravonixValues.Converter("DATE")(value),
                NpgsqlDbType.Timestamp => DateTime.SpecifyKind((DateTime)DravonixValues.Converter("DATETIME")(value), DateTimeKind.Unspecified),
                NpgsqlDbType.TimestampTz => AsUtc((DateTime)DravonixValues.Converter("DATETIME")(value)),
                _ => value
            }
            : value;

    /// <summary>
    /// Npgsql accepts only UTC DateTime values for timestamptz. Local times are converted;
    /// unspecified ones are relabelled unchanged, e.g. 10:00 stays 10:00 UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
