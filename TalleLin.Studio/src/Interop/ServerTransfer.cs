/*
 * Moves table data between an embedded Dravonix connection and a server reached through a dialect, in
 * either direction, and supplies the helpers a transfer needs: a connectivity test, table listing,
 * column description and type mapping. A transfer describes the source, maps its columns with
 * MapToDravonix or MapToServer, lets the ColumnMap list be edited, then runs ServerToDravonixAsync or
 * DravonixToServerAsync. Both copy methods keep only included columns and create or empty the target
 * as TransferOptions say. They then stream rows through a MappedDataReader that reorders, renames
 * and counts them and reports progress. Server connections are opened per call and disposed on
 * return, while the Dravonix connection belongs to the caller and stays open.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Tools;

namespace TalleLin.Studio.Interop;

/// <summary>One-shot transfers between an TalleLin database and any supported server, in whichever
/// direction. Parameterised on a <see cref="IDatabaseDialect"/>, so the same code moves data to
/// or from MariaDB, SQL Server, Oracle, PostgreSQL, Db2 or TalleLin.</summary>
public static class ServerTransfer
{
    /// <summary>The version the server reports for the session, which doubles as a one-shot
    /// connectivity test that exercises the engine's own driver.</summary>
    public static async Task<string> TestConnectionAsync(IDatabaseDialect dialect, string connectionString,
        CancellationToken cancellationToken = default)
    {
        // The ping result is discarded; running it only proves the session works before the
        // version is read from the open connection.
        await using var connection = await OpenAsync(dialect, connectionString, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = dialect.PingSql;
        await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return connection.ServerVersion;
    }

    /// <summary>
    /// Opens a fresh connection for this one listing and leaves the catalog query to the dialect;
    /// the connection is disposed once the list is returned.
    /// </summary>
    public static async Task<IReadOnlyList<RemoteTable>> ListTablesAsync(IDatabaseDialect dialect, string connectionString,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(dialect, connectionString, cancellationToken).ConfigureAwait(false);
        return await dialect.ListTablesAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Column metadata for an arbitrary result set, without reading any rows.</summary>
    public static async Task<IReadOnlyList<RemoteColumn>> DescribeServerAsync(IDatabaseDialect dialect,
        string connectionString, string selectSql, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(dialect, connectionString, cancellationToken).ConfigureAwait(false);
        return await dialect.DescribeAsync(connection, selectSql, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Column metadata for an Dravonix result set.</summary>
    public static IReadOnlyList<RemoteColumn> DescribeDravonix(TalleLinConnection connection, string selectSql,
        string? table = null)
    {
        // Holds the names of the table's columns whose fourth table_info field is nonzero,
        // compared case-insensitively, so those columns can be marked not-nullable below.
        var notNullColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (table is not null)
        {
            using var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA table_info(" + ValueText.Quote(table) + ")";
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
                if (Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture) != 0)
                    notNullColumns.Add(reader.GetString(1));
        }

        using var command = connection.CreateCommand();
        // The query is executed only to get the reader's schema; no row is ever read.
        command.CommandText = DatabaseDialect.TrimSql(selectSql);
        using var result = command.ExecuteReader();
        var columns = new List<RemoteColumn>(result.FieldCount);
        for (int i = 0; i < result.FieldCount; i++)
        {
            string declared = result.GetDataTypeName(i);
            var type = result.GetFieldType(i);
            // When the engine reports no declared type, or "NULL" as for an expression, the type
            // name is derived from the CLR field type instead.
            string name = string.IsNullOrEmpty(declared) || declared == "NULL"
                ? DravonixTypeName.FromClr(type)
                : declared;
            var parsed = DravonixTypeName.Parse(name);
            // Length is carried only for VARCHAR and precision and scale only for DECIMAL; the
            // last argument is false for columns found in the set above and null otherwise.
            columns.Add(new RemoteColumn(i, result.GetName(i), parsed.ToString(), type,
                parsed.Base == "VARCHAR" ? parsed.First : null,
                parsed.Base == "DECIMAL" ? parsed.First : null,
                parsed.Base == "DECIMAL" ? parsed.Second : null,
                notNullColumns.Contains(result.GetName(i)) ? false : null));
        }
        return columns;
    }

    /// <summary>A query over a whole server table.</summary>
    public static string TableSql(IDatabaseDialect dialect, RemoteTable table) =>
        "SELECT * FROM " + dialect.QualifiedName(table);

    /// <summary>
    /// Dravonix counterpart of TableSql, with the name quoted by ValueText.Identifier.
    /// </summary>
    public static string DravonixTableSql(string table) => "SELECT * FROM " + ValueText.Identifier(table);

    /// <summary>Maps a server description onto Dravonix, for a server -> Dravonix transfer.</summary>
    public static List<ColumnMap> MapToDravonix(IDatabaseDialect dialect, IReadOnlyList<RemoteColumn> columns)
    {
        var result = new List<ColumnMap>(columns.Count);
        foreach (var column in columns)
        {
            // The dialect picks the Dravonix type and may attach a warning about what is lost; the
            // column name is kept as it is.
            var mapped = dialect.ToDravonix(column);
            result.Add(new ColumnMap(column, column.Name, mapped.Type, mapped.Warning));
        }
        return result;
    }

    /// <summary>Maps an Dravonix description onto a target server, for an Dravonix -> server transfer.</summary>
    public static List<ColumnMap> MapToServer(IDatabaseDialect dialect, IReadOnlyList<RemoteColumn> columns)
    {
        var result = new List<ColumnMap>(columns.Count);
        foreach (var column in columns)
            result.Add(new ColumnMap(column, dialect.SuggestName(column.Name), dialect.FromDravonix(column.DataType), null));
        return result;
    }

    public static string DravonixCreateTableSql(string table, IEnumerable<ColumnMap> columns)
    {
        // Excluded columns are skipped, and only the first included one is written without a
        // leading comma. For example, included columns id INTEGER and name TEXT NOT NULL yield
        // "CREATE TABLE t (", then "id INTEGER,", then "name TEXT NOT NULL", then ")", each on its
        // own line and with names quoted.
        var sql = new StringBuilder("CREATE TABLE ").Append(ValueText.Identifier(table)).Append(" (");
        bool any = false;
        foreach (var column in columns)
        {
            if (!column.Include) continue;
            sql.Append(any ? ",\n    " : "\n    ")
                .Append(ValueText.Identifier(column.TargetName)).Append(' ').Append(column.TargetType);
            if (column.NotNull) sql.Append(" NOT NULL");
            any = true;
        }
        return sql.Append("\n)").ToString();
    }

    public static bool DravonixTableExists(TalleLinConnection connection, string table)
    {
        // Only tables in schema "main" count, compared case-insensitively, so a table with the
        // same name in another schema does not make the target look present.
        foreach (var (schema, name) in DbCatalog.Tables(connection))
            if (schema == "main" && string.Equals(name, table, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Copies a server result set into an Dravonix table, creating it when asked. Rows are
    /// converted on the way rather than buffered, so the size of the source is not a limit.</summary>
    public static async Task<long> ServerToDravonixAsync(IDatabaseDialect dialect, string connectionString,
        string sourceSql, TalleLinConnection dravonix, string targetTable, IReadOnlyList<ColumnMap> columns,
        TransferOptions options, Action<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // Throws before anything is created or emptied when no column is included.
        var included = Included(columns);
        // The Dravonix table is created or emptied before the server is contacted; a later failure of
        // the copy does not undo that step.
        if (!DravonixTableExists(dravonix, targetTable))
        {
            if (!options.CreateTable)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Strings.InteropTableMissing, targetTable));
            ExecuteDravonix(dravonix, DravonixCreateTableSql(targetTable, included));
        }
        else if (options.Truncate)
            ExecuteDravonix(dravonix, "DELETE FROM " + ValueText.Identifier(targetTable));

        await using var server = await OpenAsync(dialect, connectionString, cancellationToken).ConfigureAwait(false);
        await using var command = server.CreateCommand();
        command.CommandText = DatabaseDialect.TrimSql(sourceSql);
        // Zero disables the timeout, so a long read from the server is not cut off.
        command.CommandTimeout = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        int columnCount = included.Count;
        var ordinals = new int[columnCount];
        var names = new string[columnCount];
        var dravonixTypes = new Type[columnCount];
        var converters = new Func<object?, object?>[columnCount];
        // Position i stands for the i-th included column, while its ordinal points back to the
        // column's place in the server reader.
        for (int i = 0; i < columnCount; i++)
        {
            ordinals[i] = included[i].Source.Ordinal;
            names[i] = included[i].TargetName;
            // The target column keeps the type shown in the selector, whatever the server reported.
            dravonixTypes[i] = DravonixValues.ClrType(included[i].TargetType);
            // Each value is converted to the Dravonix type chosen in the map, not the one the server
            // reported.
            converters[i] = DravonixValues.Converter(included[i].TargetType);
        }
        var mapped = new MappedDataReader(reader, ordinals, names, dravonixTypes, converters, progress, cancellationToken);
        // BatchSize is forced to at least 1, so a zero or negative option still gives one-row
        // batches.
        using var bulk = new TalleLinBulkCopy(dravonix)
        {
            DestinationTableName = targetTable,
            BatchSize = Math.Max(1, options.BatchSize),
            BulkCopyTimeout = 0,
        };
        // Columns are mapped by their position in the mapped reader, which follows the order of
        // the arrays built above.
        for (int i = 0; i < columnCount; i++)
            bulk.ColumnMappings.Add(i, names[i]);
        await bulk.WriteToServerAsync(mapped, cancellationToken).ConfigureAwait(false);
        // Reports the final total once, after the bulk copy has drained the reader.
        progress?.Invoke(mapped.Rows);
        return mapped.Rows;
    }

    /// <summary>Copies an Dravonix result set into a server table, creating it when asked.</summary>
    public static async Task<long> DravonixToServerAsync(TalleLinConnection dravonix, string sourceSql,
        IDatabaseDialect dialect, string connectionString, RemoteTable target,
        IReadOnlyList<ColumnMap> columns, TransferOptions options, Action<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var included = Included(columns);
        // In this direction the server connection is opened first, because the existence check,
        // table creation and truncation all run on the server.
        await using var server = await OpenAsync(dialect, connectionString, cancellationToken).ConfigureAwait(false);
        if (!await ServerTableExistsAsync(dialect, server, target, cancellationToken).ConfigureAwait(false))
        {
            if (!options.CreateTable)
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Strings.InteropTableMissing, target));
            await ExecuteAsync(server, dialect.CreateTableSql(target, included), cancellationToken).ConfigureAwait(false);
        }
        else if (options.Truncate)
            await ExecuteAsync(server, "DELETE FROM " + dialect.QualifiedName(target), cancellationToken).ConfigureAwait(false);

        // Describe the target table itself, selecting the mapped columns, so the bulk insert
        // lines up with them and carries their real nullability.
        var selection = new StringBuilder("SELECT ");
        // For example, target names id and name on SQL Server give "SELECT [id], [name] FROM"
        // followed by the qualified table.
        for (int i = 0; i < included.Count; i++)
            selection.Append(i == 0 ? string.Empty : ", ").Append(dialect.QuoteIdentifier(included[i].TargetName));
        var targetColumns = await dialect.DescribeAsync(server,
            selection.Append(" FROM ").Append(dialect.QualifiedName(target)).ToString(),
            cancellationToken).ConfigureAwait(false);

        using var command = dravonix.CreateCommand();
        command.CommandText = DatabaseDialect.TrimSql(sourceSql);
        command.CommandTimeout = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        int count = included.Count;
        var ordinals = new int[count];
        var names = new string[count];
        var dravonixTypes = new Type[count];
        for (int i = 0; i < count; i++)
        {
            ordinals[i] = included[i].Source.Ordinal;
            names[i] = included[i].TargetName;
            // The Dravonix reader's own CLR types are kept, and the converter array passed below is
            // left with all entries null, so no conversion is supplied here.
            dravonixTypes[i] = included[i].Source.ClrType;
        }
        var mapped = new MappedDataReader(reader, ordinals, names, dravonixTypes,
            new Func<object?, object?>[count], progress, cancellationToken);
        // The count the dialect returns is ignored; the row count comes from the mapped reader.
        await dialect.BulkInsertAsync(server, target, targetColumns, mapped, Math.Max(1, options.BatchSize), cancellationToken).ConfigureAwait(false);
        progress?.Invoke(mapped.Rows);
        return mapped.Rows;
    }

    /// <summary>
    /// Existence is tested by describing SELECT * from the table; any DbException, whatever its
    /// cause, is read as the table being absent.
    /// </summary>
    private static async Task<bool> ServerTableExistsAsync(IDatabaseDialect dialect, DbConnection connection,
        RemoteTable table, CancellationToken cancellationToken)
    {
        try
        {
            await dialect.DescribeAsync(connection, TableSql(dialect, table), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DbException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the caller's column order, which fixes the order of the created columns and of the
    /// copied values.
    /// </summary>
    private static List<ColumnMap> Included(IReadOnlyList<ColumnMap> columns)
    {
        var included = new List<ColumnMap>(columns.Count);
        foreach (var column in columns)
            if (column.Include) included.Add(column);
        if (included.Count <= 0) throw new InvalidOperationException(Strings.InteropNoColumns);
        return included;
    }

    /// <summary>
    /// A failed open disposes the connection before rethrowing, so callers only ever receive an
    /// open connection.
    /// </summary>
    private static async Task<DbConnection> OpenAsync(IDatabaseDialect dialect, string connectionString,
        CancellationToken cancellationToken)
    {
        var connection = dialect.CreateConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The timeout is disabled because CREATE TABLE or DELETE on a large table may run long.
    /// </summary>
    private static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 0;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously on the caller's Dravonix connection, and is used here only for the CREATE
    /// TABLE or DELETE that comes before a copy.
    /// </summary>
    private static void ExecuteDravonix(TalleLinConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
