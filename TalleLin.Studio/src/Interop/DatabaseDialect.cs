/*
 * Supplies the engine-neutral half of every SQL connector, and subclasses fill in type names, the
 * table-listing query and quoting. Schema comes in through ListTablesAsync and DescribeAsync,
 * which read result-set metadata into RemoteColumn records. ToDravonix maps each column to an Dravonix
 * type, and FromDravonix maps an edited Dravonix type back to the server's spelling for CreateTableSql.
 * Data goes out through BulkInsertAsync, whose default loop inserts row by row with reused
 * parameters and commits every batchSize rows. ToServerValue, ParameterMarker and ParameterName
 * are the per-engine hooks that load uses.
 */
using System.Data;
using System.Data.Common;
using System.Text;

namespace TalleLin.Studio.Interop;

/// <summary>What is true of every relational database connector.</summary>
public abstract class DatabaseDialect : IDatabaseDialect
{
    /// <summary>
    /// Used for every number written into SQL or type names, so a culture that uses a decimal comma
    /// never changes the text.
    /// </summary>
    protected static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    public abstract ServerEngine Engine { get; }
    public abstract string DisplayName { get; }
    public abstract DbConnection CreateConnection(string connectionString);

    /// <summary><c>Server=localhost;Database=shop;User Id=sa;Password=***</c>, for the tab's empty state.</summary>
    public abstract string SampleConnectionString { get; }

    /// <summary>The query that lists the tables, one <c>(schema, name)</c> row each.</summary>
    protected abstract string TablesSql { get; }

    // --- type table ---

    /// <summary>The server type that stores an INTEGER with full precision — e.g. <c>BIGINT</c>.</summary>
    protected abstract string IntegerType { get; }

    /// <summary>The 64-bit float type — e.g. <c>DOUBLE</c>.</summary>
    protected abstract string RealType { get; }

    /// <summary>Unlimited text — e.g. <c>TEXT</c> or <c>LONGTEXT</c>.</summary>
    protected abstract string TextType { get; }

    /// <summary>
    /// These follow the pattern of the documented type names above; FromDravonix returns them for
    /// BLOB, BOOLEAN, DATETIME, DATE and GUID.
    /// </summary>
    protected abstract string BlobType { get; }
    protected abstract string BooleanType { get; }
    protected abstract string DateTimeType { get; }
    protected abstract string DateType { get; }
    protected abstract string GuidType { get; }

    /// <summary>A fixed-point type with room for the declared figures.</summary>
    protected abstract string DecimalType(int precision, int scale);

    /// <summary>A bounded text type — e.g. <c>NVARCHAR(n)</c>.</summary>
    protected abstract string VarcharType(int length);

    // --- connections ---

    /// <summary><c>Password</c>, or <c>pwd</c> where the server expects that spelling.</summary>
    public virtual string PasswordKey => "Password";

    /// <summary>A round trip that says nothing — the cheapest command the server runs.</summary>
    public virtual string PingSql => "SELECT 1";

    /// <summary>How the server spells a quoted identifier — <c>"x"</c>, <c>[x]</c> or <c>`x`</c>.</summary>
    public virtual string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>CustomerAddress reads better than CUSTOMERADDRESS in the port list.</summary>
    public virtual string SuggestName(string name) => name;

    // --- schema ---

    /// <summary>Every base table the connection can see.</summary>
    public virtual async Task<IReadOnlyList<RemoteTable>> ListTablesAsync(DbConnection connection, CancellationToken cancellationToken)
        => await QueryTablesAsync(connection, TablesSql, cancellationToken).ConfigureAwait(false);

    /// <summary>The result shape of a query — <c>SELECT *</c> over a wrapping that can never return rows.</summary>
    public virtual async Task<IReadOnlyList<RemoteColumn>> DescribeAsync(DbConnection connection, string selectSql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        // Derived tables are the one spelling every engine here accepts. The schema comes
        // from the reader, and the wrapping returns no rows.
        command.CommandText = $"SELECT * FROM ({TrimSql(selectSql)}) q WHERE 1 = 0";
        // The caller's query has its trailing semicolon trimmed first, since one inside the
        // parentheses would be a syntax error.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        return Describe(reader);
    }

    // --- type mapping ---

    public TypeMapping ToDravonix(RemoteColumn column)
    {
        // A subclass override sees the column first; null means it has no rule for it and the
        // generic rules apply.
        var special = MapSpecial(column);
        if (special != null)
        {
            return special;
        }

        // A DATE column often reads as DateTime, so its declared type decides
        // rather than its CLR type.
        return column.DataType.Equals("date", StringComparison.OrdinalIgnoreCase)
            ? new("DATE", null)
            : MapByClrType(column);
    }

    public string FromDravonix(string dravonixType)
    {
        var type = DravonixTypeName.Parse(dravonixType);
        // DECIMAL without arguments becomes DecimalType(28, 10), DECIMAL(12) becomes
        // DecimalType(12, 0) and DECIMAL(12,2) keeps both figures; a VARCHAR with no length fails
        // its guard and falls through to TextType.
        return type.Base switch
        {
            "INTEGER" => IntegerType,
            "REAL" => RealType,
            "DECIMAL" => DecimalType(type.First ?? 28, type.First.HasValue ? type.Second ?? 0 : 10),
            "VARCHAR" when type.First is { } n => VarcharType(n),
            "BLOB" => BlobType,
            "BOOLEAN" => BooleanType,
            "DATETIME" => DateTimeType,
            "DATE" => DateType,
            "GUID" => GuidType,

            // TEXT, and anything this system does not know.
            _ => TextType,
        };
    }

    // --- DDL ---

    public string QualifiedName(RemoteTable table)
        => string.IsNullOrEmpty(table.Schema)
            ? QuoteIdentifier(table.Name)
            : QuoteIdentifier(table.Schema) + "." + QuoteIdentifier(table.Name);

    public virtual string CreateTableSql(RemoteTable table, IReadOnlyList<ColumnMap> columns)
    {
        var sql = new StringBuilder("CREATE TABLE ").Append(QualifiedName(table)).Append(" (");
        // Excluded columns are skipped entirely, and the separator before every column but the
        // first included one carries the comma, so skipping never leaves a stray comma. Columns a
        // and b, with b NOT NULL, give CREATE TABLE "t" ( "a" INTEGER, "b" TEXT NOT NULL ) across
        // separate lines under the default quoting.
        var first = true;
        foreach (var column in columns)
        {
            if (!column.Include)
            {
                continue;
            }

            // TargetType is appended verbatim and unquoted, so it must already be in the server's
            // spelling, such as FromDravonix's result.
            sql.Append(first ? "\n    " : ",\n    ").Append(QuoteIdentifier(column.TargetName)).Append(' ').Append(column.TargetType);
            if (column.NotNull)
            {
                sql.Append(" NOT NULL");
            }

            first = false;
        }

        return sql.Append("\n)").ToString();
    }

    // --- bulk load ---

    /// <summary>Default load: one parameterised INSERT per row, a transaction per batch.</summary>
    public virtual Task<long> BulkInsertAsync(DbConnection connection, RemoteTable table, IReadOnlyList<RemoteColumn> targetColumns,
        DbDataReader source, int batchSize, CancellationToken cancellationToken) =>
        InsertInBatchesAsync(connection, table, targetColumns, source, batchSize, cancellationToken);

    // --- overridables ---

    /// <summary>Anything whose source spelling says more than its CLR type does.</summary>
    protected virtual TypeMapping? MapSpecial(RemoteColumn column) => null;

    /// <summary>Converts one source value into something the driver accepts for the target column.</summary>
    protected virtual object? ToServerValue(object? value, RemoteColumn target) => value is DateOnly day ? day.ToDateTime(TimeOnly.MinValue) : value;

    /// <summary>
    /// These three internal wrappers let other types in the assembly reach the protected per-engine
    /// hooks.
    /// </summary>
    internal object? ServerValue(object? value, RemoteColumn target) => ToServerValue(value, target);

    internal string Marker(int index) => ParameterMarker(index);

    internal string MarkerName(int index) => ParameterName(index);

    /// <summary>The placeholder for parameter <paramref name="index"/> — `?`, `$1` or `@p1`.</summary>
    protected virtual string ParameterMarker(int index) => "@p" + index.ToString(Invariant);

    /// <summary>The name a parameter is added under, where the engine binds them by name.</summary>
    protected virtual string ParameterName(int index) => "@p" + index.ToString(Invariant);

    /// <summary>A mapping to <paramref name="type"/>, with a warning that the source type has no equivalent.</summary>
    protected static TypeMapping NoEquivalent(RemoteColumn column, string type)
        => new(type, string.Format(Invariant, Resources.Strings.InteropNoEquivalent, column.DataType, type));

    // --- shared mapping helpers ---

    /// <summary>Stored as DATETIME in UTC; the value's own offset is lost.</summary>
    protected static TypeMapping Utc(RemoteColumn column) => new("DATETIME", string.Format(Invariant, Resources.Strings.InteropUtc, column.DataType));

    /// <summary>
    /// A column needs a positive precision and a scale that is missing or non-negative to keep its
    /// figures. NUMERIC(10,2) gives DECIMAL(10,2) with no warning, NUMERIC(38,6) gives
    /// DECIMAL(28,6) with a warning, and NUMERIC(38,30) is capped to DECIMAL(28,28). No precision,
    /// or a negative scale, gives bare DECIMAL with a warning.
    /// </summary>
    protected static TypeMapping Decimal(RemoteColumn column)
        => column is { Precision: > 0 } && column.Scale is null or >= 0
            ? column.Precision <= DravonixTypeName.MaxDecimalPrecision
                ? new(string.Create(Invariant, $"DECIMAL({column.Precision},{column.Scale ?? 0})"), null)

                // Past .NET's fixed point the declared scale is honoured and digits are given up.
                // Losing them entirely would be worse than losing the range.
                : new TypeMapping(
                    string.Create(Invariant, $"DECIMAL({DravonixTypeName.MaxDecimalPrecision},{Math.Min(column.Scale ?? 0, DravonixTypeName.MaxDecimalPrecision)})"),
                    string.Format(Invariant, Resources.Strings.InteropDecimalPrecision, column.DataType))
            : new("DECIMAL", string.Format(Invariant, Resources.Strings.InteropDecimalPrecision, column.DataType));

    /// <summary>A bounded column keeps its length, and the values the source already validated.</summary>
    protected static TypeMapping Text(RemoteColumn column) =>
        column.Size is > 0 and <= 8000
            ? new($"VARCHAR({column.Size.Value.ToString(Invariant)})", null)
            : new("TEXT", null);

    /// <summary>Where the declared type says nothing and the CLR type is all there is.</summary>
    protected static TypeMapping MapByClrType(RemoteColumn column)
    {
        // Unwraps Nullable<T>, so a nullable int column maps like an int.
        var clr = Nullable.GetUnderlyingType(column.ClrType) ?? column.ClrType;
        // Every integral width, signed or unsigned and including ulong, lands in INTEGER.
        if (clr == typeof(long) || clr == typeof(int) || clr == typeof(short) || clr == typeof(byte) || clr == typeof(sbyte) ||
            clr == typeof(ushort) || clr == typeof(uint) || clr == typeof(ulong))
        {
            return new("INTEGER", null);
        }

        if (clr == typeof(bool))
        {
            return new("BOOLEAN", null);
        }

        if (clr == typeof(double) || clr == typeof(float))
        {
            return new("REAL", null);
        }

        if (clr == typeof(decimal))
        {
            return Decimal(column);
        }

        // Strings and chars go through Text: a size from 1 to 8000 keeps VARCHAR(n), while a
        // missing or larger size becomes TEXT.
        if (clr == typeof(string) || clr == typeof(char))
        {
            return Text(column);
        }

        if (clr == typeof(byte[]))
        {
            return new("BLOB", null);
        }

        if (clr == typeof(DateTime))
        {
            return new("DATETIME", null);
        }

        if (clr == typeof(DateOnly))
        {
            return new("DATE", null);
        }

        if (clr == typeof(DateTimeOffset))
        {
            return Utc(column);
        }

        if (clr == typeof(Guid))
        {
            return new("GUID", null);
        }

        // Any other CLR type is stored as TEXT and carries a no-equivalent warning naming the
        // source type.
        return NoEquivalent(column, "TEXT");
    }

    /// <summary>The schema of a result set, in order.</summary>
    protected virtual IReadOnlyList<RemoteColumn> Describe(DbDataReader reader)
    {
        // Where the reader offers no column schema, or fewer entries than FieldCount, info is null
        // for those columns. Column then falls back to the reader's own type name and leaves size,
        // precision, scale and nullability null.
        var schema = reader.CanGetColumnSchema() ? reader.GetColumnSchema() : null;
        var columns = new List<RemoteColumn>(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var info = schema != null && i < schema.Count ? schema[i] : null;
            columns.Add(Column(reader, i, info));
        }

        return columns;
    }

    protected virtual RemoteColumn Column(DbDataReader reader, int ordinal, DbColumn? info)
        => new(
            ordinal,
            reader.GetName(ordinal),
            info?.DataTypeName ?? reader.GetDataTypeName(ordinal),
            reader.GetFieldType(ordinal),
            info?.ColumnSize,
            info?.NumericPrecision,
            info?.NumericScale,
            info?.AllowDBNull);

    /// <summary>One `(schema, name)` row per table.</summary>
    protected static async Task<IReadOnlyList<RemoteTable>> QueryTablesAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var tables = new List<RemoteTable>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column 0 is the schema: DBNull, or a string that is blank after trimming, becomes
            // null, which QualifiedName then leaves out; column 1, the table name, is trimmed.
            var schema = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), Invariant)?.Trim();
            tables.Add(new RemoteTable(string.IsNullOrEmpty(schema) ? null : schema, Convert.ToString(reader.GetValue(1), Invariant)!.Trim()));
        }

        return tables;
    }

    /// <summary>
    /// Trims whitespace, then trailing semicolons, then whitespace again: '  SELECT * FROM t;  '
    /// becomes 'SELECT * FROM t'.
    /// </summary>
    protected internal static string TrimSql(string sql) => sql.Trim().TrimEnd(';').TrimEnd();

    /// <summary>Adapts a source reader to the target's column types and NULL handling.</summary>
    protected MappedDataReader ForServer(DbDataReader source, IReadOnlyList<RemoteColumn> targetColumns)
    {
        // Target column i reads source ordinal i, so the source must return its columns in the
        // target list's order.
        var ordinals = new int[targetColumns.Count];
        var names = new string[targetColumns.Count];
        var types = new Type[targetColumns.Count];
        var converters = new Func<object?, object?>[targetColumns.Count];
        for (var i = 0; i < targetColumns.Count; i++)
        {
            var target = targetColumns[i];
            ordinals[i] = i;
            names[i] = target.Name;
            types[i] = target.ClrType;
            // target is declared inside the loop, so each converter captures its own column rather
            // than the last one.
            converters[i] = value => ToServerValue(value, target);
        }

        return new MappedDataReader(source, ordinals, names, types, converters);
    }

    /// <summary>The generic load loop; connectors with a faster path override <see cref="BulkInsertAsync"/>.</summary>
    protected async Task<long> InsertInBatchesAsync(DbConnection connection, RemoteTable table, IReadOnlyList<RemoteColumn> targetColumns,
        DbDataReader source, int batchSize, CancellationToken cancellationToken)
    {
        // With the default markers this builds INSERT INTO "t" ("a", "b") VALUES (@p0, @p1);
        // markers are numbered from 0 in target-column order.
        var insert = new StringBuilder("INSERT INTO ").Append(QualifiedName(table)).Append(" (");
        for (var i = 0; i < targetColumns.Count; i++)
        {
            insert.Append(i == 0 ? string.Empty : ", ").Append(QuoteIdentifier(targetColumns[i].Name));
        }

        insert.Append(") VALUES (");
        for (var i = 0; i < targetColumns.Count; i++)
        {
            insert.Append(i == 0 ? string.Empty : ", ").Append(ParameterMarker(i));
        }

        insert.Append(')');

        await using var command = connection.CreateCommand();
        command.CommandText = insert.ToString();
        // Zero means no time limit in ADO.NET, so a long insert is never cut off by the command
        // timeout.
        command.CommandTimeout = 0;

        // Parameters are created once and only their values change, so the command text the
        // server sees is byte-for-byte the same for every batch — a statement it can cache.
        var parameters = new DbParameter[targetColumns.Count];
        for (var i = 0; i < parameters.Length; i++)
        {
            parameters[i] = command.CreateParameter();
            parameters[i].ParameterName = ParameterName(i);
            command.Parameters.Add(parameters[i]);
        }

        var rows = 0L;
        DbTransaction? transaction = null;
        try
        {
            // An empty source never opens a transaction, and the method returns 0.
            while (await source.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A transaction's lifetime is its batch's — it commits every batchSize rows,
                // so a failed load leaves the earlier batches committed.
                transaction ??= await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                // Reassigned on every row because each batch brings a new transaction object.
                command.Transaction = transaction;

                for (var i = 0; i < parameters.Length; i++)
                {
                    // Values are read by position, so source column i feeds parameter i; DBNull is
                    // passed straight through and never reaches ToServerValue.
                    parameters[i].Value = source.IsDBNull(i) ? DBNull.Value : ToServerValue(source.GetValue(i), targetColumns[i]);
                }

                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // batchSize must be at least 1, since zero makes the modulo throw. With batchSize
                // 5000 and 12,000 rows, commits happen after rows 5,000 and 10,000, the remaining
                // 2,000 commit after the loop, and 12,000 is returned.
                if (++rows % batchSize == 0)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    await transaction.DisposeAsync().ConfigureAwait(false);
                    // Clearing it makes the next row open a fresh transaction, and tells the code
                    // after the loop that nothing is pending.
                    transaction = null;
                }
            }

            // Commits the final partial batch; after an exact multiple of batchSize the
            // transaction is already null.
            if (transaction != null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // A load the user stopped loses only this batch — the ones before it committed.
            if (transaction != null)
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }
        }

        // Counts every row whose INSERT ran.
        return rows;
    }
}
