/*
 * Builds server statements from what DravonixSchema reads of each Dravonix table, and runs the copy over
 * a single server connection while ServerTransfer moves each table's rows. Script and ExportAsync
 * use the same statement builders, so a script matches what a copy would run, fk_ numbering
 * included. ExportAsync tracks two cursors: the table it is working on and the foreign key within
 * that table. On failure it packs both cursors, with the results finished so far, into an
 * ExportResume carried by a ServerRunException. Passing that resume back through the options
 * continues the run where it stopped.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using TalleLin.Studio.Resources;
using TalleLin.Tools;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Copies the chosen tables of an Dravonix database into a server. Every table's structure comes first. Each
/// table's rows and plain indexes follow, table by table. The foreign keys come last.
/// </summary>
/// <remarks>
/// <para>
/// Keys are narrower on a server. A column of the primary key, of a plain index or of a foreign key becomes
/// a text of <see cref="KeyTextLength"/> characters when Dravonix declares it as a text that is longer or
/// unbounded. Other columns keep the declared type.
/// </para>
/// <para>
/// Foreign keys are added after every table and every row, so the rows may be inserted in any order.
/// They point at tables that were chosen: a key over a deselected table is skipped, and the skip is reported.
/// Indexes that are not plain are skipped with a warning.
/// </para>
/// </remarks>
public static class DatabaseExport
{
    /// <summary>The length of the text columns used as keys on a server.</summary>
    public const int KeyTextLength = 255;

    /// <summary>Whether the engine has a dialect to speak to.</summary>
    /// <param name="engine">The engine.</param>
    /// <returns><see langword="true"/> for MySQL and Oracle Database.</returns>
    public static bool Supports(ServerEngine engine) =>
        engine is ServerEngine.MySql or ServerEngine.Oracle;

    /// <summary>
    /// The script that creates the given tables of an Dravonix database, indexes and foreign keys included,
    /// without moving a row.
    /// </summary>
    /// <param name="dialect">The target engine's dialect.</param>
    /// <param name="tables">The tables to create, with what <see cref="DravonixSchema.Tables"/> reads of each.</param>
    /// <param name="options">Whether indexes and foreign keys are included.</param>
    /// <param name="schema">The schema, database or user to copy into; <see langword="null"/> uses the connection's.</param>
    /// <returns>The statements, one for each table, index and foreign key.</returns>
    public static List<string> Script(
        IDatabaseDialect dialect,
        IReadOnlyList<DravonixTableInfo> tables,
        DatabaseExportOptions options,
        string? schema = null)
    {
        var statements = new List<string>();
        // Every CREATE TABLE comes before any index or constraint, so a foreign key in the script
        // never names a table created after it.
        foreach (DravonixTableInfo table in tables)
        {
            statements.Add(CreateTableSql(dialect, table, schema));
        }
        // Indexes and foreign keys are interleaved per table here. No warnings are produced:
        // indexes that are not plain and keys to tables outside the list are simply left out.
        foreach (DravonixTableInfo table in tables)
        {
            if (options.Indexes)
            {
                foreach (DravonixIndexInfo index in table.Indexes)
                {
                    if (index.IsPlain)
                    {
                        statements.Add(CreateIndexSql(dialect, table, index, schema));
                    }
                }
            }
            if (options.ForeignKeys)
            {
                for (int i = 0; i < table.ForeignKeys.Count; i++)
                {
                    if (IsIn(tables, table.ForeignKeys[i].Table))
                    {
                        // The number is the key's position in the table's full list, not a count
                        // of the keys emitted. A skipped key therefore leaves a gap, and the names
                        // match the ones ExportAsync gives.
                        statements.Add(ForeignKeySql(dialect, table, table.ForeignKeys[i], i + 1, schema));
                    }
                }
            }
        }
        return statements;
    }

    /// <summary>
    /// Copies the chosen tables of an Dravonix database into a server, structure and then every row, followed
    /// by the plain (key) indexes and the foreign keys against the tables that were copied.
    /// </summary>
    /// <param name="dravonix">The open Dravonix connection.</param>
    /// <param name="dialect">The target engine's dialect.</param>
    /// <param name="connectionString">The server's connection string.</param>
    /// <param name="options">What to copy; <see cref="DatabaseExportOptions.Tables"/> chooses the tables.</param>
    /// <param name="schema">The schema, database or user to copy into; <see langword="null"/> uses the connection's.</param>
    /// <param name="progress">The progress, one report as each table starts and more as its rows are copied.</param>
    /// <param name="cancellationToken">To stop the copy; the connection is closed either way.</param>
    /// <returns>What was copied.</returns>
    public static async Task<IReadOnlyList<TableExportResult>> ExportAsync(
        TalleLin.Data.TalleLinConnection dravonix,
        IDatabaseDialect dialect,
        string connectionString,
        DatabaseExportOptions options,
        string? schema = null,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Tables are chosen before the server is contacted; Select drops a name in options.Tables
        // that the database does not have.
        List<DravonixTableInfo> tables = Select(DravonixSchema.Tables(dravonix), options.Tables);
        // The finally block disposes this connection whether the copy finishes, fails or is
        // cancelled.
        DbConnection server = dialect.CreateConnection(connectionString);
        try
        {
            await server.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Which of the chosen tables the server already has.
            var existing = new List<string>();
            // A chosen table counts as existing when a listed server table has its suggested name,
            // ignoring case. With no schema given, a match in any listed schema counts.
            IReadOnlyList<RemoteTable> remote = await dialect.ListTablesAsync(server, cancellationToken).ConfigureAwait(false);
            foreach (DravonixTableInfo table in tables)
            {
                RemoteTable target = Target(dialect, table.Name, schema);
                foreach (RemoteTable r in remote)
                {
                    if (string.Equals(r.Name, target.Name, StringComparison.OrdinalIgnoreCase)
                        && (schema is null || string.Equals(r.Schema, schema, StringComparison.OrdinalIgnoreCase)))
                    {
                        existing.Add(table.Name);
                        break;
                    }
                }
            }
            ExportResume? resume = options.Resume;
            // A run without a resume refuses a server that already has any chosen table. This
            // throw sits outside the inner try, so it carries no resume.
            if (existing.Count > 0 && resume is null)
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.CurrentCulture, Strings.InteropExportExisting, string.Join(", ", existing)));
            }

            var results = new List<TableExportResult>(tables.Count);
            // On a resume, the tables already copied are reported as they stood, each with a warning list of its own.
            if (resume is not null)
            {
                foreach (TableExportResult done in resume.Done)
                {
                    // Each resumed result gets a fresh list. The foreign-key pass can then cast
                    // Warnings back to List<string> and add to it without altering the resume that
                    // was passed in.
                    results.Add(done with { Warnings = new List<string>(done.Warnings) });
                }
            }
            // The catch block turns at and foreignKey into the next resume. A resume that stopped
            // among foreign keys (ForeignKey >= 0) starts at its table; any other run starts at
            // the first table without a result, which is where the row loop begins.
            int at = resume is not null && resume.ForeignKey >= 0 ? resume.Table : results.Count;
            int foreignKey = resume?.ForeignKey ?? -1;
            try
            {
                foreach (DravonixTableInfo table in tables)
                {
                    // Tables the server already had are left alone; on a resume this includes
                    // every table the earlier run created.
                    if (!ContainsName(existing, table.Name))
                    {
                        await ExecuteAsync(server, CreateTableSql(dialect, table, schema), cancellationToken).ConfigureAwait(false);
                    }
                }

                // Rows come before the foreign keys. A cancelled or failed run resumes at the table it has
                // not copied; the first table of a resume that the server already has is copied as a repair.
                int first = results.Count;
                for (int t = first; t < tables.Count; t++)
                {
                    at = t;
                    DravonixTableInfo table = tables[t];
                    var warnings = new List<string>();
                    long rows = 0;
                    int number = t + 1;
                    progress?.Report(new ExportProgress(table.Name, number, tables.Count, 0));

                    if (options.IncludeData)
                    {
                        // Only the first table of a resume can hold part of its rows, so only that
                        // table, and only when the server has it, gets the repair flag. Example: a
                        // three-table run that failed on the second table resumes with one result,
                        // so t starts at 1 and the second table is repaired.
                        bool repair = resume is not null && t == first && ContainsName(existing, table.Name);
                        string select = ServerTransfer.DravonixTableSql(table.Name);
                        IReadOnlyList<ColumnMap> map = ServerTransfer.MapToServer(dialect, ServerTransfer.DescribeDravonix(dravonix, select, table.Name));
                        // The callback reports the running count n under the same table number as
                        // the start report; rows stays 0 when IncludeData is off.
                        rows = await ServerTransfer.DravonixToServerAsync(
                            dravonix,
                            select,
                            dialect,
                            connectionString,
                            Target(dialect, table.Name, schema),
                            map,
                            new TransferOptions(false, repair, options.BatchSize),
                            n => progress?.Report(new ExportProgress(table.Name, number, tables.Count, n)),
                            cancellationToken).ConfigureAwait(false);
                    }

                    // Plain indexes only; any other is reported, and one the server refuses becomes a warning.
                    if (options.Indexes)
                    {
                        foreach (DravonixIndexInfo index in table.Indexes)
                        {
                            if (!index.IsPlain)
                            {
                                warnings.Add(string.Format(CultureInfo.CurrentCulture, Strings.InteropIndexNotPlain, index.Name));
                            }
                            else
                            {
                                // TryAsync turns a refusal into a warning named after the index,
                                // so one bad index does not end the run.
                                await TryAsync(server, CreateIndexSql(dialect, table, index, schema), index.Name, warnings, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }

                    // A result is added only after the table's rows and indexes are done.
                    // results.Count is therefore the number of finished tables, and the catch
                    // block uses it to tell whether the row phase ended.
                    results.Add(new TableExportResult(table.Name, rows, warnings));
                }

                if (options.ForeignKeys)
                {
                    // A resume that stopped among foreign keys starts at its table, and below at
                    // its key, which runs again. Any other run covers every table from the first.
                    int fromTable = resume is not null && resume.ForeignKey >= 0 ? resume.Table : 0;
                    for (int t = fromTable; t < tables.Count; t++)
                    {
                        at = t;
                        DravonixTableInfo table = tables[t];
                        int fromKey = resume is not null && resume.ForeignKey >= 0 && t == resume.Table ? resume.ForeignKey : 0;
                        for (int i = fromKey; i < table.ForeignKeys.Count; i++)
                        {
                            foreignKey = i;
                            // results[t] exists for every t here because the row loop filled a
                            // result for every table before this pass.
                            var warnings = (List<string>)results[t].Warnings;
                            // The check is against the chosen tables, not the server's, so a key
                            // to a table the server has but that was not chosen is still skipped
                            // with a warning.
                            if (!Contains(tables, table.ForeignKeys[i].Table))
                            {
                                warnings.Add(string.Format(CultureInfo.CurrentCulture, Strings.InteropForeignKeySkipped, table.ForeignKeys[i].Table));
                            }
                            else
                            {
                                await TryAsync(server, ForeignKeySql(dialect, table, table.ForeignKeys[i], i + 1, schema), ForeignKeyName(table, i + 1), warnings, cancellationToken).ConfigureAwait(false);
                            }
                        }
                        // Resetting means a failure between tables, or in a table without keys,
                        // resumes at key 0 of the table at hand.
                        foreignKey = -1;
                    }
                }
            }
            catch (Exception exception) when (tables.Count > 0)
            {
                // at can equal tables.Count when a resume brought results for every table but no
                // foreign-key position, so it is clamped to the last table.
                int last = Math.Min(at, tables.Count - 1);
                // When every table has a result, the failure came in the foreign-key pass, and the
                // resume keeps the key index, with -1 raised to 0. Otherwise -1 marks a resume of
                // the row phase. Example: failing on the second key of the third of three tables
                // gives ExportResume(2, 1, three results) and table number 3.
                bool rowPhaseDone = results.Count == tables.Count;
                var nextResume = new ExportResume(last, rowPhaseDone ? Math.Max(0, foreignKey) : -1, results.ToArray());
                throw new ServerRunException(tables[last].Name, last + 1, tables.Count, nextResume, exception);
            }
            return results;
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    /// <summary>The tables whose names were asked for, in the order the database has them; everything without a list.</summary>
    public static List<DravonixTableInfo> Select(IReadOnlyList<DravonixTableInfo> tables, IReadOnlyCollection<string>? names)
    {
        // Order follows the database, not names. Names match ignoring case, names the database
        // lacks are ignored, and an empty collection selects nothing, while null selects
        // everything.
        var selected = new List<DravonixTableInfo>(tables.Count);
        foreach (DravonixTableInfo table in tables)
        {
            if (names is null || ContainsName(names, table.Name))
            {
                selected.Add(table);
            }
        }
        return selected;
    }

    private static bool Contains(List<DravonixTableInfo> tables, string name) => IsIn(tables, name);

    /// <summary>
    /// A linear, case-insensitive scan by Dravonix table name; it decides whether a foreign key's
    /// referenced table is among the chosen ones.
    /// </summary>
    private static bool IsIn(IReadOnlyList<DravonixTableInfo> tables, string name)
    {
        foreach (DravonixTableInfo table in tables)
        {
            if (string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive membership, so a listed Orders matches a table named orders.
    /// </summary>
    private static bool ContainsName(IReadOnlyCollection<string> names, string name)
    {
        foreach (string candidate in names)
        {
            if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The server table an Dravonix table name is copied to.</summary>
    public static RemoteTable Target(IDatabaseDialect dialect, string table, string? schema) =>
        new(string.IsNullOrWhiteSpace(schema) ? null : schema, dialect.SuggestName(table));

    /// <summary>The CREATE TABLE statement of an Dravonix table, types and primary key included.</summary>
    public static string CreateTableSql(IDatabaseDialect dialect, DravonixTableInfo table, string? schema)
    {
        // Computed once per table so ServerType can narrow every column that takes part in a key.
        var keyed = KeyedColumns(table);
        var sql = new StringBuilder("CREATE TABLE ").Append(dialect.QualifiedName(Target(dialect, table.Name, schema))).Append(" (");
        for (int i = 0; i < table.Columns.Count; i++)
        {
            DravonixColumnInfo column = table.Columns[i];
            sql.Append(i == 0 ? "\n    " : ",\n    ")
                .Append(dialect.QuoteIdentifier(dialect.SuggestName(column.Name)))
                .Append(' ')
                .Append(ServerType(dialect, column, keyed));
            // Primary key columns (PrimaryKeyOrder above zero) get NOT NULL even when Dravonix does
            // not declare it.
            if (column.NotNull || column.PrimaryKeyOrder > 0)
            {
                sql.Append(" NOT NULL");
            }
        }
        IReadOnlyList<string> key = table.PrimaryKey;
        if (key.Count > 0)
        {
            // The key columns keep table.PrimaryKey's order and pass through SuggestName like the
            // column definitions, so the names agree.
            sql.Append(",\n    PRIMARY KEY (").Append(Columns(dialect, key)).Append(')');
        }
        return sql.Append("\n)").ToString();
    }

    /// <summary>The CREATE INDEX statement of a plain Dravonix index.</summary>
    public static string CreateIndexSql(IDatabaseDialect dialect, DravonixTableInfo table, DravonixIndexInfo index, string? schema) =>
        "CREATE " + (index.IsUnique ? "UNIQUE " : string.Empty) + "INDEX "
        + dialect.QuoteIdentifier(dialect.SuggestName(index.Name))
        + " ON " + dialect.QualifiedName(Target(dialect, table.Name, schema))
        + " (" + Columns(dialect, index.Columns) + ")";

    /// <summary>The ALTER TABLE ... ADD CONSTRAINT statement of an Dravonix foreign key.</summary>
    public static string ForeignKeySql(IDatabaseDialect dialect, DravonixTableInfo table, DravonixForeignKeyInfo key, int number, string? schema) =>
        "ALTER TABLE " + dialect.QualifiedName(Target(dialect, table.Name, schema))
        + " ADD CONSTRAINT " + dialect.QuoteIdentifier(dialect.SuggestName(ForeignKeyName(table, number)))
        + " FOREIGN KEY (" + Columns(dialect, key.From) + ")"
        + " REFERENCES " + dialect.QualifiedName(Target(dialect, key.Table, schema))
        + " (" + Columns(dialect, key.To) + ")"
        + Action(dialect, "DELETE", key.OnDelete)
        + Action(dialect, "UPDATE", key.OnUpdate);

    /// <summary>
    /// Built from the Dravonix table name and the key's position, e.g. fk_orders_2. ForeignKeySql
    /// passes it through SuggestName, while warnings show it as built.
    /// </summary>
    private static string ForeignKeyName(DravonixTableInfo table, int number) =>
        "fk_" + table.Name + "_" + number.ToString(CultureInfo.InvariantCulture);

    private static string Action(IDatabaseDialect dialect, string verb, string action)
    {
        // Example: " cascade " gives " ON DELETE CASCADE". An empty action or NO ACTION adds
        // nothing, and RESTRICT is dropped for MySQL only, so Oracle gets ON DELETE RESTRICT.
        string normalized = action.Trim().ToUpperInvariant();
        if (normalized is ""
            or "NO ACTION"
            || (normalized == "RESTRICT" && dialect.Engine == ServerEngine.MySql))
        {
            return string.Empty;
        }
        return " ON " + verb + " " + normalized;
    }

    private static string ServerType(IDatabaseDialect dialect, DravonixColumnInfo column, HashSet<string> keyed)
    {
        // A column without a declared type is treated as TEXT.
        DravonixTypeName dravonix = DravonixTypeName.Parse(string.IsNullOrEmpty(column.Type) ? "TEXT" : column.Type);
        bool key = keyed.Contains(column.Name);
        // Only key columns are narrowed: TEXT, and VARCHAR that is unsized or longer than 255,
        // become VARCHAR(255). So VARCHAR(300) shrinks, while VARCHAR(100) and a non-key TEXT keep
        // their types; either way the dialect's FromDravonix maps the result.
        if (key && (dravonix.Base == "TEXT" || (dravonix.Base == "VARCHAR" && (dravonix.First is null || dravonix.First > KeyTextLength))))
        {
            return dialect.FromDravonix("VARCHAR(" + KeyTextLength.ToString(CultureInfo.InvariantCulture) + ")");
        }
        return dialect.FromDravonix(dravonix.ToString());
    }

    /// <summary>The key columns of a table, which is what decides a column's type on a server.</summary>
    private static HashSet<string> KeyedColumns(DravonixTableInfo table)
    {
        // Primary key, plain index and foreign key source columns count as keyed. Indexes that are
        // not plain are left out because neither path creates them on the server.
        var names = new HashSet<string>(table.PrimaryKey, StringComparer.OrdinalIgnoreCase);
        foreach (DravonixIndexInfo index in table.Indexes)
        {
            if (index.IsPlain)
            {
                names.UnionWith(index.Columns);
            }
        }
        foreach (DravonixForeignKeyInfo key in table.ForeignKeys)
        {
            names.UnionWith(key.From);
        }
        return names;
    }

    /// <summary>
    /// Joins the quoted, suggested names with ", "; an empty list gives an empty string.
    /// </summary>
    private static string Columns(IDatabaseDialect dialect, IReadOnlyList<string> names)
    {
        var sql = new StringBuilder();
        for (int i = 0; i < names.Count; i++)
        {
            sql.Append(i == 0 ? string.Empty : ", ").Append(dialect.QuoteIdentifier(dialect.SuggestName(names[i])));
        }
        return sql.ToString();
    }

    /// <summary>Executes a statement; an error the server reports while the connection stays open becomes a warning.</summary>
    private static async Task TryAsync(DbConnection server, string sql, string name, List<string> warnings, CancellationToken cancellationToken)
    {
        // Only a DbException raised while the connection is still open becomes a warning. A
        // dropped connection, a cancellation or any other exception propagates and ends the run
        // through ExportAsync's catch.
        try
        {
            await ExecuteAsync(server, sql, cancellationToken).ConfigureAwait(false);
        }
        catch (DbException exception) when (server.State == ConnectionState.Open)
        {
            warnings.Add(name + ": " + exception.Message);
        }
    }

    internal static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken cancellationToken, DbTransaction? transaction = null)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // A timeout of zero sets no limit, so a long statement is bounded only by the cancellation
        // token.
        command.CommandTimeout = 0;
        // transaction may be null, which leaves the command outside any transaction.
        command.Transaction = transaction;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
