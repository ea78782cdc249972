/*
 * Copies a local Dravonix database into a server database table by table, writing only the rows that
 * differ. SyncAsync picks the tables and opens one server connection. SyncTablesAsync walks the
 * tables in order and, for each one, skips it, creates and fills a missing server table, or passes
 * it to SyncTableAsync. SyncTableAsync loads the server rows into a dictionary keyed by the
 * normalized primary key, then reads the Dravonix rows against it and sorts each into insert, update
 * or match; server keys never seen become deletes. Writes for one table run in one transaction,
 * and the index of the table in progress is what lets a failed run resume.
 */
using System.Data;
using System.Globalization;
using System.Text;
using TalleLin.Data;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Synchronizes an Dravonix database into a server database by primary key.
///
/// Rows are matched through their primary key and compared value by value, so only rows
/// that have changed are written back. Both sides are canonicalized before comparing, so
/// format differences are not mistaken for changes.
/// </summary>
public static class DatabaseSync
{
    /// <summary>
    /// Joins the normalized parts of a composite key in KeyOf, so the keys ("1","23") and
    /// ("12","3") give different strings; values that themselves contain this character could still
    /// collide.
    /// </summary>
    private const char Separator = (char)0x1F;

    /// <summary>Synchronizes each table in turn; a failure can be resumed from the failing table.</summary>
    public static async Task<IReadOnlyList<TableSyncResult>> SyncAsync(TalleLinConnection dravonix,
                                                                       IDatabaseDialect dialect,
                                                                       string connectionString,
                                                                       DatabaseSyncOptions options,
                                                                       string? schema = null,
                                                                       IProgress<ExportProgress>? progress = null,
                                                                       CancellationToken cancellationToken = default)
    {
        // A null options.Tables means every Dravonix table; otherwise names match ignoring case, and
        // the order stays the one DravonixSchema.Tables returns.
        var tables = new List<DravonixTableInfo>();
        foreach (var table in DravonixSchema.Tables(dravonix))
        {
            if (options.Tables is null || Contains(options.Tables, table.Name))
                tables.Add(table);
        }

        // This one server connection serves table listing, reading and writing for the whole run,
        // and it is disposed when SyncAsync returns or throws.
        await using var server = dialect.CreateConnection(connectionString);
        await server.OpenAsync(cancellationToken).ConfigureAwait(false);
        var serverTables = await dialect.ListTablesAsync(server, cancellationToken).ConfigureAwait(false);

        var results = new List<TableSyncResult>(tables.Count);
        // Resuming preloads the finished results, and the loop starts at results.Count, so a
        // resume only lines up when the same tables come back in the same order.
        if (options.Resume is { } resume)
            results.AddRange(resume.Done);

        // Holds the index of the table in progress and is updated through the callback. After the
        // last table it ends at tables.Count, so the filter below wraps only failures raised while
        // a table is being handled.
        var at = results.Count;
        try
        {
            await SyncTablesAsync(dravonix, dialect, connectionString, options, schema, progress,
                                  server, serverTables, tables, results, index => at = index,
                                  cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (at < tables.Count)
        {
            // The position is reported one-based. SyncResume carries the failing index plus every
            // result so far, and a later call passes it back as options.Resume to retry from that
            // table. Example: a failure on the third of five tables gives at 2, reported as 3 of
            // 5.
            throw new ServerRunException(tables[at].Name, at + 1, tables.Count,
                                         new SyncResume(at, results.ToArray()), failure);
        }
        return results;
    }

    private static async Task SyncTablesAsync(TalleLinConnection dravonix,
                                              IDatabaseDialect dialect,
                                              string connectionString,
                                              DatabaseSyncOptions options,
                                              string? schema,
                                              IProgress<ExportProgress>? progress,
                                              System.Data.Common.DbConnection server,
                                              IReadOnlyList<RemoteTable> serverTables,
                                              List<DravonixTableInfo> tables,
                                              List<TableSyncResult> results,
                                              Action<int> at,
                                              CancellationToken cancellationToken)
    {
        // Starts after any results already present, so a resumed run skips the tables it finished.
        for (var t = results.Count; t < tables.Count; t++)
        {
            at(t);
            var table = tables[t];
            // Progress starts each table at zero rows; only the create-and-copy path reports row
            // counts after that.
            progress?.Report(new ExportProgress(table.Name, t + 1, tables.Count, 0));

            // Rows cannot be matched without a primary key, so the table is recorded as skipped
            // and the run goes on.
            if (table.PrimaryKey.Count == 0)
            {
                results.Add(Skip(table, SyncSkipReason.NoPrimaryKey));
                continue;
            }

            // Synchronize matches rows by primary key, so the table must hold one — and the
            // same table must resolve on the server.
            var target = DatabaseExport.Target(dialect, table.Name, schema);
            // With a schema given, the name must match in that schema; with no schema, a
            // same-named table in any schema counts.
            if (!Exists(serverTables, target, schema))
            {
                if (!options.CreateMissingTables)
                {
                    results.Add(Skip(table, SyncSkipReason.MissingOnServer));
                    continue;
                }

                // Create it from Dravonix's schema, then copy every row across.
                if (options.DryRun)
                {
                    // A dry run creates nothing, so the Dravonix row count is reported as the number
                    // of rows that would be inserted.
                    var dravonixRows = Convert.ToInt64(
                        DravonixSchema.Rows(dravonix,
                            $"SELECT COUNT(*) FROM {TalleLin.Tools.ValueText.Identifier(table.Name)}")[0][0]!,
                        CultureInfo.InvariantCulture);
                    // The boolean that Skip leaves false is true here, marking a table that was
                    // created or would be.
                    results.Add(new TableSyncResult(table.Name, dravonixRows, 0, 0, 0, true,
                                                    SyncSkipReason.None, []));
                    continue;
                }

                // The DDL runs on the shared connection, outside any transaction, before the copy
                // starts.
                await DatabaseExport.ExecuteAsync(server,
                    DatabaseExport.CreateTableSql(dialect, table, schema),
                    cancellationToken).ConfigureAwait(false);

                var dravonixSql = ServerTransfer.DravonixTableSql(table.Name);
                var columns = ServerTransfer.MapToServer(dialect,
                    ServerTransfer.DescribeDravonix(dravonix, dravonixSql, table.Name));
                // CreateTable and Truncate are both false because the table was just created above and is
                // empty; the callback forwards running row counts to progress.
                var transferred = await ServerTransfer.DravonixToServerAsync(dravonix, dravonixSql,
                    dialect, connectionString, target, columns,
                    new TransferOptions(CreateTable: false, Truncate: false), rows =>
                    progress?.Report(new ExportProgress(table.Name, t + 1, tables.Count, rows)),
                    cancellationToken).ConfigureAwait(false);
                results.Add(new TableSyncResult(table.Name, transferred, 0, 0, 0, true,
                                                SyncSkipReason.None, []));
                continue;
            }

            // A dialect that is not a DatabaseDialect throws InvalidCastException here, and
            // SyncAsync reports it as a failure of this table.
            results.Add(await SyncTableAsync(dravonix, (DatabaseDialect)dialect, server, table,
                                             target, options, cancellationToken)
                        .ConfigureAwait(false));
        }
        at(tables.Count);
    }

    // ------------------------------------------------------------------
    // One table.
    // ------------------------------------------------------------------

    private static async Task<TableSyncResult> SyncTableAsync(TalleLinConnection dravonix,
                                                              DatabaseDialect dialect,
                                                              System.Data.Common.DbConnection server,
                                                              DravonixTableInfo table,
                                                              RemoteTable target,
                                                              DatabaseSyncOptions options,
                                                              CancellationToken cancellationToken)
    {
        // Compares one table and, unless this is a dry run, writes the differences in one
        // transaction. Each Dravonix column is looked up on the server by the dialect's suggested
        // name, ignoring case.
        var serverColumns = await dialect.DescribeAsync(server,
            ServerTransfer.TableSql(dialect, target), cancellationToken).ConfigureAwait(false);

        var warnings = new List<string>();

        // The primary key defines identity and must exist on both sides.
        var columnNames = new List<string>();
        // columnNames holds Dravonix names and targets holds the matching server columns at the same
        // index. The first PrimaryKey.Count entries of both are the key, in PrimaryKey order, and
        // every SQL statement and value array below depends on that layout.
        var targets = new List<RemoteColumn>();
        foreach (var keyName in table.PrimaryKey)
        {
            // If any key column cannot be found, the table is skipped before any rows are read.
            var column = Find(serverColumns, dialect.SuggestName(keyName));
            if (column is null)
                return Skip(table, SyncSkipReason.KeyColumnMissingOnServer);
            columnNames.Add(keyName);
            targets.Add(column);
        }

        // Everything else is whatever the two sides have in common.
        foreach (var column in table.Columns)
        {
            // Key columns were already added in the first loop; a positive PrimaryKeyOrder marks
            // them.
            if (column.PrimaryKeyOrder > 0)
                continue;
            var remote = Find(serverColumns, dialect.SuggestName(column.Name));
            if (remote is null)
            {
                // A column missing on the server is left out of both reading and comparing and is
                // reported as a warning, so a difference in it never causes an update.
                warnings.Add(string.Format(CultureInfo.CurrentCulture,
                    Resources.Strings.InteropSyncColumnMissing, column.Name));
                continue;
            }
            columnNames.Add(column.Name);
            targets.Add(remote);
        }

        // Read the whole server table once, indexed by primary key.
        var existing = new Dictionary<string, (string[] Normalized, object[] Raw)>(StringComparer.Ordinal);
        await using (var command = server.CreateCommand())
        {
            // Columns are selected in targets order, so each array read here lines up with
            // columnNames. The whole server table is held in memory.
            command.CommandText = "SELECT " + ColumnList(dialect, targets) + " FROM " + dialect.QualifiedName(target);
            // A timeout of 0 lets long reads and writes run without a limit.
            command.CommandTimeout = 0;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var values = new object[targets.Count];
                reader.GetValues(values);
                // Each entry keeps all normalized values for comparing and only the raw key values
                // for deleting. When a key appears twice, the later row wins.
                existing[KeyOf(values, table.PrimaryKey.Count)] =
                    (Normalized(values), values[..table.PrimaryKey.Count]);
            }
        }

        // Read Dravonix and diff against the index. Dravonix is read in full first, because
        // anything still present in the index afterwards is a server row to delete — and
        // deleting has to know the whole server key set before it begins.
        var inserts = new List<object[]>();
        var updates = new List<object[]>();
        var matched = 0;
        using (var command = dravonix.CreateCommand())
        {
            var sql = new StringBuilder("SELECT ");
            for (var i = 0; i < columnNames.Count; i++)
                sql.Append(i == 0 ? string.Empty : ", ").Append(TalleLin.Tools.ValueText.Identifier(columnNames[i]));
            // Dravonix columns are read in columnNames order, so each value matches the server array
            // position for position.
            command.CommandText = sql.Append(" FROM ").Append(TalleLin.Tools.ValueText.Identifier(table.Name)).ToString();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var values = new object[columnNames.Count];
                reader.GetValues(values);
                var key = KeyOf(values, table.PrimaryKey.Count);
                // Remove both looks up the entry and takes it out, so after the loop only server
                // keys never seen in Dravonix remain. If Dravonix returns the same key twice, the second
                // one finds no entry and is queued as an insert.
                if (!existing.Remove(key, out var current))
                {
                    inserts.Add(values);
                    continue;
                }
                // Equality is on normalized text. For example, an Dravonix int 5 and a server decimal
                // 5.00 both become "5" and count as matched.
                if (SameValues(Normalized(values), current.Normalized))
                    matched++;
                else
                    updates.Add(values);
            }
        }

        var deletes = new List<object[]>();
        // Leftover entries are deleted using the server's own raw key values, so they match the
        // stored rows exactly.
        if (options.Delete)
        {
            foreach (var row in existing.Values)
                deletes.Add(row.Raw);
        }

        // Rows are always classified; the Insert, Update and Delete options only decide what is
        // counted and written. Updates also need at least one non-key column, since the SET list
        // would otherwise be empty.
        var insertCount = options.Insert ? inserts.Count : 0;
        var updateCount = options.Update && columnNames.Count > table.PrimaryKey.Count ? updates.Count : 0;
        var deleteCount = (long)deletes.Count;

        // Dry runs, and tables with nothing to write, return the counts without opening a
        // transaction.
        if (options.DryRun || insertCount + updateCount + deleteCount == 0)
        {
            return new TableSyncResult(table.Name, insertCount, updateCount, deleteCount, matched, false,
                                       SyncSkipReason.None, warnings);
        }

        // Deletes, updates and inserts share this transaction, so a failure part way through
        // leaves the table unchanged when the transaction is disposed without a commit.
        await using var transaction = await server.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        if (deleteCount > 0)
        {
            // One command is built once and reused for every row; only the parameter values
            // change.
            await using var command = Command(server, transaction,
                "DELETE FROM " + dialect.QualifiedName(target) + " WHERE " +
                KeyCondition(dialect, targets, table.PrimaryKey.Count, 0), dialect, table.PrimaryKey.Count);
            foreach (var row in deletes)
            {
                for (var i = 0; i < table.PrimaryKey.Count; i++)
                    command.Parameters[i].Value = row[i];
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        if (updateCount > 0)
        {
            // Non-key columns first, then the key as the WHERE clause.
            var sets = new StringBuilder();
            for (var i = table.PrimaryKey.Count; i < targets.Count; i++)
                sets.Append(i == table.PrimaryKey.Count ? string.Empty : ", ")
                    .Append(dialect.QuoteIdentifier(targets[i].Name)).Append(" = ")
                    .Append(dialect.Marker(i - table.PrimaryKey.Count));
            // In the UPDATE, SET uses markers 0 to n-1 for the non-key columns, and the WHERE
            // clause continues from n. Example: one key column and four targets give SET with
            // markers 0, 1 and 2, and WHERE with marker 3.
            var keyParameters = targets.Count - table.PrimaryKey.Count;

            await using var command = Command(server, transaction,
                $"UPDATE {dialect.QualifiedName(target)} SET {sets} WHERE " +
                KeyCondition(dialect, targets, table.PrimaryKey.Count, keyParameters), dialect, targets.Count);

            foreach (var raw in updates)
            {
                // These values come from Dravonix, so Assign converts each one through the dialect
                // for its server column.
                for (var i = table.PrimaryKey.Count; i < targets.Count; i++)
                    Assign(command.Parameters[i - table.PrimaryKey.Count], raw[i], targets[i], dialect);
                for (var i = 0; i < table.PrimaryKey.Count; i++)
                    Assign(command.Parameters[keyParameters + i], raw[i], targets[i], dialect);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        if (insertCount > 0)
        {
            var parameters = new StringBuilder();
            // Markers run from 0 to targets.Count-1, in the same order as the column list.
            for (var i = 0; i < targets.Count; i++)
                parameters.Append(i == 0 ? string.Empty : ", ").Append(dialect.Marker(i));
            await using var command = Command(server, transaction,
                "INSERT INTO " + dialect.QualifiedName(target) + " (" + ColumnList(dialect, targets) +
                ") VALUES (" + parameters + ")", dialect, targets.Count);
            foreach (var raw in inserts)
            {
                for (var i = 0; i < targets.Count; i++)
                    Assign(command.Parameters[i], raw[i], targets[i], dialect);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new TableSyncResult(table.Name, insertCount, updateCount, deleteCount, matched,
                                   false, SyncSkipReason.None, warnings);
    }

    // ------------------------------------------------------------------
    // Normalization: the point of the exercise.
    // ------------------------------------------------------------------

    /// <summary>
    /// Reduces a value to a canonical string.
    ///
    /// Temporal values are compared at microsecond grain, so precision that a server
    /// drops does not make every round-tripped row look changed.
    /// </summary>
    public static string Normalize(object? value) => value switch
    {
        null or DBNull => "\0",
        bool v => v ? "1" : "0",
        byte or sbyte or short or ushort or int or uint or long or ulong
            => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                     .ToString("G29", CultureInfo.InvariantCulture),
        decimal v => v.ToString("G29", CultureInfo.InvariantCulture),
        double v => v.ToString("R", CultureInfo.InvariantCulture),
        float v => ((double)v).ToString("R", CultureInfo.InvariantCulture),
        DateTime v => (v.Ticks / 10).ToString(CultureInfo.InvariantCulture),
        DateOnly v => (v.ToDateTime(TimeOnly.MinValue).Ticks / 10).ToString(CultureInfo.InvariantCulture),
        DateTimeOffset v => (v.UtcDateTime.Ticks / 10).ToString(CultureInfo.InvariantCulture),
        Guid v => v.ToString("D"),
        string v when v.Length == 36 && Guid.TryParseExact(v, "D", out var g) => g.ToString("D"),
        byte[] v => Convert.ToHexString(v),
        var v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>
    /// Runs Normalize on each value. Integers become decimal text, so int 5, long 5 and 5.00m all
    /// give "5". A DateTime becomes its ticks divided by 10, which is whole microseconds, so two
    /// values less than a microsecond apart match. A DateOnly counts as midnight and a
    /// DateTimeOffset as its UTC time. A 36-character GUID string equals the Guid it spells. Null
    /// and DBNull give a one-character NUL string.
    /// </summary>
    private static string[] Normalized(object?[] values)
    {
        var result = new string[values.Length];
        for (var i = 0; i < values.Length; i++)
            result[i] = Normalize(values[i]);
        return result;
    }

    /// <summary>
    /// Compares position by position over the length of a; both arrays come from rows of
    /// targets.Count values, so their lengths agree.
    /// </summary>
    private static bool SameValues(string[] a, string[] b)
    {
        for (var i = 0; i < a.Length; i++)
        {
            if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the dictionary key from the first count values. Example: the keys 7 and "x" become
    /// "7", then the separator, then "x". Because Normalize runs first, an int 7 and a long 7 give
    /// the same key.
    /// </summary>
    private static string KeyOf(object?[] values, int count)
    {
        var key = new StringBuilder();
        for (var i = 0; i < count; i++)
            key.Append(i == 0 ? string.Empty : Separator.ToString()).Append(Normalize(values[i]));
        return key.ToString();
    }

    // ------------------------------------------------------------------
    // Writing.
    // ------------------------------------------------------------------

    private static void Assign(System.Data.Common.DbParameter parameter, object? value,
                               RemoteColumn target, DatabaseDialect dialect)
    {
        // DBNull carries no type, so for binary columns the parameter is set to DbType.Binary
        // explicitly; other nulls are sent without setting DbType.
        if (value is null || value is DBNull)
        {
            if ((Nullable.GetUnderlyingType(target.ClrType) ?? target.ClrType) == typeof(byte[]))
                parameter.DbType = DbType.Binary;
            parameter.Value = DBNull.Value;
            return;
        }
        parameter.Value = dialect.ServerValue(value, target);
    }

    /// <summary>
    /// Parameters are created in order and named by MarkerName(i), so Parameters[i] always binds
    /// Marker(i) in the SQL, and the callers index them that way.
    /// </summary>
    private static System.Data.Common.DbCommand Command(System.Data.Common.DbConnection server,
                                                        System.Data.Common.DbTransaction transaction,
                                                        string sql, DatabaseDialect dialect, int parameters)
    {
        var command = server.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 0;
        command.Transaction = transaction;
        for (var i = 0; i < parameters; i++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = dialect.MarkerName(i);
            command.Parameters.Add(parameter);
        }
        return command;
    }

    /// <summary>
    /// Builds "k1 = m AND k2 = m+1" over the first keyCount targets, numbering markers from
    /// firstParameter so that in an UPDATE the WHERE markers can follow the SET markers.
    /// </summary>
    private static string KeyCondition(DatabaseDialect dialect, List<RemoteColumn> targets,
                                       int keyCount, int firstParameter)
    {
        var condition = new StringBuilder();
        for (var i = 0; i < keyCount; i++)
        {
            condition.Append(i == 0 ? string.Empty : " AND ")
                     .Append(dialect.QuoteIdentifier(targets[i].Name)).Append(" = ")
                     .Append(dialect.Marker(firstParameter + i));
        }
        return condition.ToString();
    }

    /// <summary>
    /// Joins the quoted names with commas in list order; both the SELECT and the INSERT column
    /// lists use it.
    /// </summary>
    private static string ColumnList(IDatabaseDialect dialect, List<RemoteColumn> columns)
    {
        var list = new StringBuilder();
        for (var i = 0; i < columns.Count; i++)
            list.Append(i == 0 ? string.Empty : ", ").Append(dialect.QuoteIdentifier(columns[i].Name));
        return list.ToString();
    }

    // ------------------------------------------------------------------

    private static RemoteColumn? Find(IReadOnlyList<RemoteColumn> columns, string name)
    {
        // Returns the first column whose name matches, ignoring case; null tells the caller the
        // column is absent.
        foreach (var column in columns)
        {
            if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase))
                return column;
        }
        return null;
    }

    private static bool Exists(IReadOnlyList<RemoteTable> tables, RemoteTable target, string? schema)
    {
        foreach (var table in tables)
        {
            if (string.Equals(table.Name, target.Name, StringComparison.OrdinalIgnoreCase)
                && (schema is null || string.Equals(table.Schema, schema, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    private static bool Contains(IReadOnlyCollection<string> names, string name)
    {
        foreach (var candidate in names)
        {
            if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A skipped table reports zero counts and no warnings.
    /// </summary>
    private static TableSyncResult Skip(DravonixTableInfo table, SyncSkipReason reason) =>
        new(table.Name, 0, 0, 0, 0, false, reason, []);
}
