/*
 * Gives the session its planner statistics, statement execution, transaction control and database
 * attachment, all sharing one session state: the attached databases, the explicit-transaction
 * flag, the savepoint names and the open result. ANALYZE counts table rows and index key prefixes,
 * writes them as text rows into a statistics system table, and bumps the schema version.
 * Statistics reads those rows back through a per-alias cache that is checked against the schema
 * version and change counter. The asynchronous statement path takes a write lease before a
 * data-modifying statement runs. It then commits after a non-streaming result, unless an explicit
 * transaction is open; in that case COMMIT ends it. The static helpers at the top rewrite index
 * and constraint definitions for a renamed table or column, or for a dropped constraint.
 */
using TalleLin.BTree;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning;
using TalleLin.Planning.Binding;
using TalleLin.Planning.Bound;
using TalleLin.Planning.Logical;
using TalleLin.Planning.Physical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Storage;
using TalleLin.Transactions;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace TalleLin.Engine;

/// <summary>
///     A database session: one or more attached databases, a statement currently in flight, an optional
///     explicit transaction.
/// </summary>
internal sealed partial class DravonixSession : IDisposable, IStatementDatabases, ISchemaResolver
{
    // --- schema ----------------------------------------------------------------------------

    static List<IndexedColumn> RenameColumns(
        IReadOnlyList<IndexedColumn> columns, string from, string to)
    {
        // Builds a new list and never changes the input. A plain key column is replaced only when
        // its name matches from; otherwise the same object is reused. For example, renaming a to b
        // over keys (a, c) yields a new (b) and the original (c).
        var result = new List<IndexedColumn>(columns.Count);
        foreach (IndexedColumn column in columns)
        {
            // An expression key is rewritten over the renamed column; its text is formatted again
            // from the rewritten expression.
            if (column.Expression != null)
            {
                SqlExpression rewritten = RenameExpression(column.Expression, from, to);
                result.Add(new IndexedColumn(column.Position, SqlFormatter.Format(rewritten),
                    column.Collation, column.Descending) { Expression = rewritten });
                // The name comparison below applies only to plain column keys.
                continue;
            }
            // The match ignores case, so renaming A to b also renames a key written a. Position,
            // collation and sort direction carry over to the new key.
            result.Add(column.Name.Equals(from, StringComparison.OrdinalIgnoreCase)
                ? new IndexedColumn(column.Position, to, column.Collation, column.Descending)
                : column);
        }
        return result;
    }

    /// <summary>
    /// Copies an index definition onto new columns and a new table, keeping its name, uniqueness
    /// and partial-index WHERE clause.
    /// </summary>
    static CreateIndexStatement WithColumns(CreateIndexStatement index,
        IReadOnlyList<IndexedColumn> columns, string table)
        => WithColumns(index, columns, table, index.Where);

    /// <summary>
    /// Only position, name, table, uniqueness, columns and WHERE are set on the new statement; any
    /// other property keeps its default value.
    /// </summary>
    static CreateIndexStatement WithColumns(CreateIndexStatement index,
        IReadOnlyList<IndexedColumn> columns, string table, SqlExpression where)
        => new(index.Position)
        {
            Index = index.Index,
            Table = table,
            Unique = index.Unique,
            Columns = columns,
            Where = where,
        };

    /// <summary>
    /// Points foreign keys that reference the renamed table itself at its new name; constraints
    /// without such a reference are reused unchanged.
    /// </summary>
    static List<TableConstraint> RenameSelfReferences(List<TableConstraint> constraints,
        string from, string to)
    {
        // The comparison is ordinal, so a rename that only changes letter case still rewrites
        // references. An identical name returns the very same list instance.
        if (from.Equals(to, StringComparison.Ordinal))
        {
            return constraints;
        }
        var result = new List<TableConstraint>(constraints.Count);
        foreach (TableConstraint constraint in constraints)
        {
            ForeignKeyClause reference = constraint.Reference;
            // The referenced table is matched ignoring case. The new clause keeps the referenced
            // columns and the ON DELETE and ON UPDATE actions.
            result.Add(reference != null && reference.Table.Equals(from, StringComparison.OrdinalIgnoreCase)
                ? new TableConstraint(constraint.Position, constraint.Kind)
                {
                    Name = constraint.Name,
                    Columns = constraint.Columns,
                    Expression = constraint.Expression,
                    Reference = new ForeignKeyClause(reference.Position, to, reference.Columns,
                        reference.OnDelete, reference.OnUpdate),
                }
                : constraint);
        }
        return result;
    }

    /// <summary>
    /// Removes the first constraint with the given name, looking at table constraints before column
    /// constraints, and reports whether one was found. Both lists are changed in place.
    /// </summary>
    static bool DropConstraint(List<ColumnDefinition> columns, List<TableConstraint> constraints, string name)
    {
        for (int index = 0; index < constraints.Count; index++)
        {
            // Equals with a null constraint name returns false, so unnamed constraints never
            // match.
            if (name.Equals(constraints[index].Name, StringComparison.OrdinalIgnoreCase))
            {
                constraints.RemoveAt(index);
                return true;
            }
        }
        for (int position = 0; position < columns.Count; position++)
        {
            ColumnDefinition column = columns[position];
            for (int index = 0; index < column.Constraints.Count; index++)
            {
                if (!name.Equals(column.Constraints[index].Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A column constraint carries no table-constraint node to remove, so the column
                // is rewritten without it.
                List<ColumnConstraint> rebuilt = [..column.Constraints];
                rebuilt.RemoveAt(index);
                columns[position] = new ColumnDefinition(column.Position, column.Name, column.Type, rebuilt);
                // Only the first match is removed; with duplicate names, a second call removes the
                // next one.
                return true;
            }
        }
        return false;
    }

    // --- statistics -------------------------------------------------------------------------

    TableStatistics Statistics(SessionDatabase db, TableInfo table)
    {
        // System tables never get statistics; callers receive null, just as for a table that was
        // never analysed.
        if (table.IsSystem)
        {
            return null;
        }
        Pager pager = EnsureRead(db);
        uint version = pager.Header.SchemaVersion;
        ulong counter = pager.Header.ChangeCounter;
        // A cached entry is reused only while the header's schema version and change counter still
        // equal the values recorded when it was loaded. Any uncommitted change in the pager forces
        // a reload, so rows written earlier in the same transaction, such as by ANALYZE, are seen.
        if (!_statistics.TryGetValue(db.Alias, out var cached) || cached.SchemaVersion != version
            || cached.ChangeCounter != counter || pager.HasUncommittedChanges)
        {
            // All statistics of the database are reloaded at once. Even an empty result is cached,
            // so a database without statistics is not read again until its counters change.
            cached = (version, counter, LoadStatistics(db));
            _statistics[db.Alias] = cached;
        }
        // The loaded dictionary ignores case, so the table name matches regardless of its letter
        // case.
        return cached.Tables.TryGetValue(table.Name, out TableStatistics statistics) ? statistics : null;
    }

    /// <summary>
    ///     Reads the statistics table into per-table cardinality estimates. Malformed rows are ignored.
    /// </summary>
    Dictionary<string, TableStatistics> LoadStatistics(SessionDatabase db)
    {
        var tables = new Dictionary<string, TableStatistics>(StringComparer.OrdinalIgnoreCase);
        // Without a statistics table the result is empty, and no table of this database has
        // estimates.
        if (!GetCatalog(db).TryGetTable(StatisticsTableName, out TableInfo statisticsTable))
        {
            return tables;
        }
        var context = new Execution.ExecutionContext(this, NoParameters);
        var scope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));
        TableWriter statistics = scope.Writer(GetWriteTarget(db.Alias, statisticsTable));
        // Each row holds a table name, an index name or NULL, and space-separated numbers as text.
        List<DravonixValue[]> rows = statistics.ReadAll();
        var rowCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var indexRows = new Dictionary<string, Dictionary<string, long[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (DravonixValue[] row in rows)
        {
            string table = row[0].AsString();
            long[] numbers = ParseNumbers(row[2].AsString());
            // A row whose numbers are empty or unparseable is skipped on its own; the other rows
            // still load.
            if (numbers.Length == 0)
            {
                continue;
            }
            // A NULL index marks the table's own row count. If duplicate rows exist, the last one
            // read wins.
            if (row[1].IsNull)
            {
                rowCounts[table] = numbers[0];
                continue;
            }
            if (!indexRows.TryGetValue(table, out Dictionary<string, long[]> indexes))
            {
                indexes = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
                indexRows[table] = indexes;
            }
            // The slice drops the leading row count that IndexStatistics writes, keeping one
            // rows-per-key value for each key prefix.
            indexes[row[1].AsString()] = numbers[1..];
        }
        // Only tables with a row-count row produce statistics. Index rows for a table without one
        // are discarded, and a table without index rows gets an empty index map.
        foreach ((string table, long count) in rowCounts)
        {
            tables[table] = new TableStatistics(count,
                indexRows.TryGetValue(table, out Dictionary<string, long[]> indexes)
                    ? indexes : new Dictionary<string, long[]>());
        }
        return tables;
    }

    static long[] ParseNumbers(string text)
    {
        // Empty entries are dropped, so repeated spaces are harmless and an empty string gives an
        // empty array.
        string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        long[] numbers = new long[parts.Length];
        for (int index = 0; index < parts.Length; index++)
        {
            // Parses invariant-culture integers; a single bad token empties the whole result, so
            // "100 10 x" gives [] rather than [100, 10].
            if (!long.TryParse(parts[index], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out numbers[index]))
            {
                return [];
            }
        }
        return numbers;
    }

    void Analyze(AnalyzeStatement analyze, Execution.ExecutionContext context)
    {
        // Collecting scans every row of the analysed tables, so ANALYZE is a write of the owning
        // database: it takes that database's write lease and refreshes its statistics table in the
        // same transaction.
        // Without a name every writable database is analysed; an unqualified name that matches an
        // attached schema analyses every table of that schema; any other name is resolved as a table.
        var targets = new List<(SessionDatabase Database, TableInfo Table)>();
        if (analyze.Table == null)
        {
            foreach (SessionDatabase candidate in _databases)
            {
                if (!candidate.Database.IsReadOnly)
                {
                    // A null table in a target stands for every non-system table of that database.
                    targets.Add((candidate, null));
                }
            }
        }
        else if (analyze.Table.Schema == null && TryGetExisting(analyze.Table.Name) is { } memberDatabase)
        {
            // The attached alias is checked first, so an unqualified name shared by a schema and a
            // table analyses the whole schema.
            targets.Add((memberDatabase, null));
        }
        else
        {
            ResolvedTable resolved = FindTable(analyze.Table.Schema, analyze.Table.Name,
                analyze.Table.Position);
            if (resolved is null)
            {
                throw SqlErrors.At(analyze.Table.Position, SqlErrorCode.UnknownObject,
                    EngineMessages.SqlTableNotFound, analyze.Table.Name);
            }
            targets.Add((GetDatabase(resolved.DatabaseAlias, analyze.Table.Position), resolved.Table));
        }

        foreach ((SessionDatabase db, TableInfo argument) in targets)
        {
            // The write lease is taken first, so the catalog, the row counts and the new rows all
            // use the writing transaction.
            EnsureWrite(db);
            SchemaCatalog catalog = GetCatalog(db);
            var tables = new List<TableInfo>();
            foreach (TableInfo table in catalog.Tables)
            {
                // The resolved table is matched by name against the catalog read here, and this
                // catalog's TableInfo is the one used.
                if (!table.IsSystem && (argument is null
                    || table.Name.Equals(argument.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    tables.Add(table);
                }
            }
            // A database without user tables is skipped; its statistics table is not created and
            // its schema version is not changed.
            if (tables.Count == 0)
            {
                continue;
            }
            TableInfo statisticsTable = EnsureSystemTable(db.Alias, StatisticsTableName, StatisticsSql);
            var scope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));
            TableWriter writer = scope.Writer(GetWriteTarget(db.Alias, statisticsTable));
            foreach (TableInfo table in tables)
            {
                // Replace previous statistics for the table.
                foreach (DravonixValue[] row in writer.ReadAll(r =>
                    r[0].AsString().Equals(table.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Every old row of the table is removed, including index rows, so an index
                    // dropped since the last run leaves no entry behind.
                    writer.Delete(row);
                }
                Pager pager = db.Transaction.Pager;
                // The row count is the number of entries in the table's b-tree, read through the
                // writing transaction's pager.
                long rows = CountRows(new BTree.BTree(pager, table.RootPage, BTreeKind.Table), context);
                Write(writer, table.Name, null, rows.ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach (IndexInfo index in catalog.GetIndexes(table.Name))
                {
                    if (!index.HasExpressions) // an expression index keeps no column-aligned entries to count
                    {
                        Write(writer, table.Name, index.Name, IndexStatistics(pager, table, index, context));
                    }
                }
            }
            // Statistics rows and the version change together.
            Pager databasePager = db.Transaction.Pager;
            // The bump makes every cached Statistics entry for this database stale, and clearing
            // the catalog forces it to be read again.
            databasePager.Header.SchemaVersion++;
            databasePager.MarkHeaderDirty();
            db.Catalog = null;
        }
    }

    static void Write(TableWriter writer, string table, string index, string stat)
    {
        // Column order is table name, index name (NULL for the table's own row count), then the
        // numbers text. Prepare runs in insert mode before Insert.
        DravonixValue[] row = writer.NewRow();
        row[0] = DravonixValue.FromText(table);
        row[1] = index is null ? DravonixValue.Null : DravonixValue.FromText(index);
        row[2] = DravonixValue.FromText(stat);
        writer.Prepare(row, isInsert: true);
        writer.Insert(row);
    }

    static long CountRows(BTree.BTree tree, Execution.ExecutionContext context)
    {
        // Counts entries by walking the cursor from first to last without reading any row.
        long count = 0;
        using BTreeCursor cursor = tree.OpenCursor();
        for (bool ok = cursor.First(); ok; ok = cursor.Next())
        {
            // Cancellation is checked once every 65536 rows rather than on each row.
            if (++count % 65536 == 0)
            {
                context.ThrowIfCancelled();
            }
        }
        return count;
    }

    /// <summary>
    ///     Average number of rows per distinct leading prefix (<c>rows-count</c>, then <c>rows-per-key</c>
    ///     for each successively longer prefix of the key columns). Computed by walking the index and
    ///     measuring how many leading key columns each entry shares with the previous one.
    /// </summary>
    static string IndexStatistics(Pager pager, TableInfo table, IndexInfo index,
        Execution.ExecutionContext context)
    {
        ColumnInfo[] keys = new ColumnInfo[index.Columns.Count];
        for (int position = 0; position < keys.Length; position++)
        {
            // Each index column is resolved by name to its table column, which IndexKeys.Skip
            // needs in order to step over that key part.
            keys[position] = table.Columns[table.GetOrdinal(index.Columns[position].Name)];
        }
        var prefixes = new long[keys.Length]; // distinct values of each successively longer prefix
        // offsets[i] is the byte length of the current key up to the end of column i;
        // previousOffsets holds the same values for the previous entry.
        var offsets = new int[keys.Length];
        byte[] previous = null;
        var previousOffsets = new int[keys.Length];
        long rows = 0;
        using BTreeCursor cursor = new BTree.BTree(pager, index.RootPage, BTreeKind.Index).OpenCursor();
        for (bool ok = cursor.First(); ok; ok = cursor.Next())
        {
            if (++rows % 65536 == 0)
            {
                context.ThrowIfCancelled();
            }
            ReadOnlySpan<byte> key = cursor.Key;
            var decoder = new KeyDecoder(key);
            for (int position = 0; position < keys.Length; position++)
            {
                Execution.IndexKeys.Skip(ref decoder, keys[position], index.Columns[position]);
                offsets[position] = decoder.Position;
            }
            // shared counts the leading key columns equal to the previous entry's. On the first
            // entry it stays 0, so every prefix counts as new.
            int shared = 0;
            if (previous != null)
            {
                shared = keys.Length;
                for (int position = 0; position < keys.Length; position++)
                {
                    // Two prefixes are equal when they end at the same byte offset and their bytes
                    // match; the first column that differs ends the shared run.
                    if (offsets[position] != previousOffsets[position]
                        || !key[..offsets[position]].SequenceEqual(previous.AsSpan(0, offsets[position])))
                    {
                        shared = position;
                        break;
                    }
                }
            }
            // Every prefix reaching the first differing column starts a new distinct value. For
            // keys (1,a), (1,b), (2,b), shared is 0, 1, 0, so prefixes ends as [2, 3].
            for (int position = shared; position < keys.Length; position++)
            {
                prefixes[position]++;
            }
            // A copy of the key is kept for the next entry's comparison, rather than the span read
            // from the cursor.
            previous = key.ToArray();
            Array.Copy(offsets, previousOffsets, offsets.Length);
        }
        var text = new System.Text.StringBuilder();
        text.Append(rows.ToString(System.Globalization.CultureInfo.InvariantCulture));
        for (int position = 0; position < keys.Length; position++)
        {
            // Rows per key is rounded up. With 3 rows and prefixes [2, 3], this gives (3+2-1)/2 =
            // 2 and (3+3-1)/3 = 1, so the text is "3 2 1". A count of zero writes 0.
            long perKey = prefixes[position] == 0 ? 0 : (rows + prefixes[position] - 1) / prefixes[position];
            text.Append(' ').Append(perKey.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    // --- script and statement execution -----------------------------------------------------

    internal CachedScript Prepare(string sql) => GetScript(sql);

    /// <summary>
    /// Runs one statement of a prepared script; a null parameter set is replaced by the shared
    /// empty one.
    /// </summary>
    internal QueryResult RunStatement(CachedScript script, int index,
        IReadOnlyDictionary<string, DravonixValue> parameters, CancellationToken cancellationToken)
        => Run(script, index, parameters ?? NoParameters, cancellationToken);

    internal async ValueTask<QueryResult> RunStatementAsync(CachedScript script, int index,
        IReadOnlyDictionary<string, DravonixValue> parameters, CancellationToken cancellationToken)
    {
        // Only one result may be open per session, so no statement starts while a previous result
        // is still open.
        if (_openResult != null)
        {
            throw EngineException.General(EngineMessages.ResultStillOpen);
        }
        SqlStatement statement = script.Statements[index];
        // COMMIT of an explicit transaction is committed asynchronously.
        if (statement is CommitStatement && _explicit)
        {
            await CommitAllAsync(cancellationToken).ConfigureAwait(false);
            return QueryResult.Empty();
        }
        // A data-modifying statement takes the write lease of its database asynchronously before it runs.
        SessionDatabase writeTarget = WriteTargetOf(statement);
        if (writeTarget is not null)
        {
            await EnsureWriteAsync(writeTarget, cancellationToken).ConfigureAwait(false);
        }
        // The flag is cleared in finally even when Run throws, so it never outlives this call.
        _deferFinish = true;
        QueryResult result;
        try
        {
            result = Run(script, index, parameters ?? NoParameters, cancellationToken);
        }
        finally
        {
            _deferFinish = false;
        }
        // A statement whose result is not streaming is finished here, committing asynchronously
        // outside an explicit transaction.
        if (_inStatement && !result.IsStreaming)
        {
            try
            {
                await FinishStatementAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the one database an INSERT, UPDATE or DELETE writes, or <c>null</c> when the statement is
    /// none of these, its table does not resolve, its database is not attached, already writing or
    /// read-only, or the lookup fails.
    /// </summary>
    SessionDatabase WriteTargetOf(SqlStatement statement)
    {
        // Only INSERT, UPDATE and DELETE yield a table name; every other statement returns null
        // before any lookup.
        ObjectName name = statement switch
        {
            InsertStatement insert => insert.Table,
            UpdateStatement update => update.Table,
            DeleteStatement delete => delete.Table,
            _ => null,
        };
        if (name is null)
        {
            return null;
        }
        try
        {
            ResolvedTable table = FindTable(name.Schema, name.Name, name.Position);
            if (table is null)
            {
                return null;
            }
            SessionDatabase db = TryGetDatabase(table.DatabaseAlias);
            // A database already writing needs no new lease, and a read-only one gets none here.
            return db is null || db.IsWriting || db.Database.IsReadOnly ? null : db;
        }
        catch (EngineException)
        {
            // The statement itself reports the error when it runs.
            return null;
        }
    }

    /// <summary>
    ///     Takes the write lease for one database asynchronously, replaying savepoints and revalidating a
    ///     previously opened transaction of an explicit transaction. Used before a data-modifying statement.
    /// </summary>
    private async ValueTask EnsureWriteAsync(SessionDatabase db, CancellationToken cancellationToken)
    {
        // In an explicit transaction, the change counter of the earlier read is kept so the write
        // can confirm that nothing was committed in between.
        ulong? expected = null;
        if (db.HasTransaction)
        {
            expected = _explicit ? db.ReadChangeCounter : null;
            // The cached transaction is disposed and cleared before the write transaction begins.
            db.Transaction.Dispose();
            db.Transaction = null;
        }
        // The wait for the lease is bounded by the database's configured timeout, in seconds.
        TimeSpan timeout = TimeSpan.FromSeconds(db.Database.Options.DefaultTimeoutSeconds);
        Transaction transaction =
            await db.Database.BeginWriteAsync(timeout, cancellationToken).ConfigureAwait(false);
        // A different counter means the data the explicit transaction already read is out of date.
        // The new transaction is rolled back and a locked error is raised instead of writing.
        if (expected is not null && transaction.Pager.Header.ChangeCounter != expected)
        {
            transaction.Rollback();
            throw EngineException.Locked(EngineMessages.BusySnapshot, db.Alias);
        }
        db.Transaction = transaction;
        // The catalog is cleared so that it is read again through the write transaction.
        db.Catalog = null;
        // A database whose catalog is not yet initialized gets one, created with the header's
        // default collation.
        if (!SchemaCatalog.IsInitialized(transaction.Pager))
        {
            SchemaCatalog.Create(transaction.Pager, (CollationKind)transaction.Pager.Header.DefaultCollation);
        }
        // Savepoints declared before this database began writing are recreated on it, so a later
        // ROLLBACK TO or RELEASE finds them here too.
        foreach (string name in _savepoints)
        {
            transaction.Save(name);
        }
    }

    private async ValueTask FinishStatementAsync(CancellationToken cancellationToken)
    {
        // Inside an explicit transaction the statement ends as committed without committing any
        // database; that is left to COMMIT.
        if (_explicit)
        {
            FinishStatement(success: true);
            return;
        }
        // The statement flag is cleared before the commit, so it is already false if the commit
        // throws.
        _inStatement = false;
        await CommitAllAsync(cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask CommitAllAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The first loop only counts writers, so the list below is built only when more than
            // one database is writing.
            SessionDatabase single = null;
            int written = 0;
            foreach (SessionDatabase db in _databases)
            {
                if (db.IsWriting)
                {
                    single = db;
                    written++;
                }
            }
            // Several writing databases commit together through MultiFileCommit, synchronously
            // even on this asynchronous path.
            if (written > 1)
            {
                var writing = new List<SessionDatabase>(written);
                foreach (SessionDatabase db in _databases)
                {
                    if (db.IsWriting)
                    {
                        writing.Add(db);
                    }
                }
                MultiFileCommit.Commit(writing);
            }
            else if (single is not null)
            {
                // A single writer commits asynchronously; with no writer, nothing is committed but
                // transactions still end below.
                await single.Transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            RollbackAll();
            throw;
        }
        // Any failure rolls back every database and rethrows; EndTransactions is reached only
        // after a successful commit.
        EndTransactions();
    }

    // --- transactions -----------------------------------------------------------------------

    internal void BeginTransaction()
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);
        if (_explicit)
        {
            throw SqlErrors.At(SourcePosition.Start, SqlErrorCode.InvalidTransactionState,
                EngineMessages.SqlTransactionActive);
        }
        // BEGIN only sets the flag; no database transaction is opened here.
        _explicit = true;
    }

    internal void CommitTransaction()
    {
        RequireTransaction();
        CommitAll();
    }

    internal ValueTask CommitTransactionAsync(CancellationToken cancellationToken)
    {
        RequireTransaction();
        return CommitAllAsync(cancellationToken);
    }

    internal void RollbackTransaction()
    {
        // ROLLBACK without an explicit transaction does nothing instead of raising an error.
        if (_explicit)
        {
            RollbackAll();
        }
    }

    internal void Savepoint(string name)
    {
        RequireTransaction();
        // The name is recorded first, so a database that starts writing later receives it from
        // EnsureWriteAsync. Databases that are only reading are not saved now.
        _savepoints.Add(name);
        foreach (SessionDatabase db in _databases)
        {
            if (db.IsWriting)
            {
                db.Transaction.Save(name);
            }
        }
    }

    internal void RollbackToSavepoint(string name)
    {
        RequireTransaction();
        // The API call has no SQL text, so any error is reported at the start position.
        RollbackTo(name, SourcePosition.Start);
    }

    internal void ReleaseSavepoint(string name)
    {
        RequireTransaction();
        Release(name, SourcePosition.Start);
    }

    private void RequireTransaction()
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_explicit)
        {
            throw SqlErrors.At(SourcePosition.Start, SqlErrorCode.InvalidTransactionState,
                EngineMessages.SqlNoTransaction);
        }
    }

    // --- ISchemaResolver ----------------------------------------------------------------------

    /// <summary>
    ///     Resolves a table by schema and name, returning <c>null</c> when it cannot be resolved. Outside a
    ///     statement, an explicit transaction and an open result, the transactions the lookup opened are
    ///     ended afterwards.
    /// </summary>
    internal ResolvedTable LookupTable(string schema, string name)
    {
        // The flag is captured before the lookup, which may open transactions. They are ended only
        // when no statement, explicit transaction or open result in the session might still use
        // them.
        bool lookaside = !_inStatement && !_explicit && _openResult == null;
        try
        {
            return FindTable(schema, name, SourcePosition.Start);
        }
        catch (EngineException)
        {
            // Any engine error during resolution gives null, the same as a table that does not
            // exist.
            return null;
        }
        finally
        {
            if (lookaside)
            {
                EndTransactions();
            }
        }
    }

    internal bool HasOpenResult => _openResult != null;

    // --- attach / detach / checkpoint -------------------------------------------------------

    /// <summary>
    ///   Evaluates an expression with no row, no parameters and no table: a literal expression of an
    ///   ATTACH option.
    /// </summary>
    private DravonixValue EvaluateConstant(SqlExpression expression, Execution.ExecutionContext context)
    {
        var binder = new Binder(this, new Planner());
        var scope = new Scope { Clause = "VALUES" };
        // The expression is bound in a bare scope named VALUES, compiled, and run on an empty row
        // with the caller's context.
        BoundExpression bound = binder.Bind(expression, scope);
        return Planner.Compile(bound)([], context);
    }

    private void Attach(AttachStatement attach, Execution.ExecutionContext context)
    {
        if (_explicit)
        {
            throw SqlErrors.At(attach.Position, SqlErrorCode.InvalidTransactionState,
                EngineMessages.SqlAttachInTransaction);
        }
        string name = attach.Alias;
        // Aliases are compared ignoring case, and the temp alias is refused even when no temp
        // database is attached.
        if (TryGetExisting(name) != null || name.Equals(TempAlias, StringComparison.OrdinalIgnoreCase))
        {
            throw SqlErrors.At(attach.Position, SqlErrorCode.ObjectExists,
                EngineMessages.SqlAliasInUse, name);
        }
        // Only user attachments count toward the limit of 10; main and temp do not, so an eleventh
        // ATTACH fails.
        int user = 0;
        foreach (SessionDatabase db in _databases)
        {
            if (!db.Alias.Equals(MainAlias, StringComparison.OrdinalIgnoreCase)
                && !db.Alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase))
            {
                user++;
            }
        }
        if (user >= EngineLimits.MaxAttached)
        {
            throw SqlErrors.At(attach.Position, SqlErrorCode.InvalidArgument,
                EngineMessages.SqlTooManyAttached, EngineLimits.MaxAttached);
        }
        DravonixValue file = EvaluateConstant(attach.File, context);
        // The file operand must evaluate to text, whatever expression produces it.
        if (file.Type != DravonixType.Text)
        {
            throw SqlErrors.At(attach.File.Position, SqlErrorCode.TypeMismatch,
                EngineMessages.SqlAttachFileText);
        }
        string key = null;
        if (attach.Key != null)
        {
            DravonixValue value = EvaluateConstant(attach.Key, context);
            // A key that evaluates to NULL means no password.
            key = value.IsNull ? null : value.AsString();
        }

        DravonixOptions parent = Main.Options;
        // The attached database takes the main database's page, cache, timeout, foreign-key,
        // synchronous, checkpoint and key-derivation settings, is created if missing, and uses its
        // own password.
        var options = new DravonixOptions
        {
            CreateIfMissing = true,
            PageSize = parent.PageSize,
            CacheSize = parent.CacheSize,
            DefaultTimeoutSeconds = parent.DefaultTimeoutSeconds,
            ForeignKeys = parent.ForeignKeys,
            Synchronous = parent.Synchronous,
            AutoCheckpointFrames = parent.AutoCheckpointFrames,
            Password = key,
            KdfIterations = parent.KdfIterations,
        };
        string fileName = file.AsString();
        // ":memory:" opens a new in-memory database; any other name is acquired through the shared
        // registry.
        DravonixDatabase database = fileName == DravonixDatabase.MemoryPath
            ? DravonixDatabase.OpenMemory(options)
            : _registry.Acquire(fileName, options);
        _databases.Add(new SessionDatabase(name, database, true) { IsMemory = fileName == DravonixDatabase.MemoryPath });
        // The epoch changes on every attach and detach, each time the set of databases changes.
        _attachEpoch++;
    }

    private SessionDatabase TryGetExisting(string alias)
    {
        foreach (SessionDatabase db in _databases)
        {
            if (db.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))
            {
                return db;
            }
        }
        return null;
    }

    private void Detach(DetachStatement detach)
    {
        if (_explicit)
        {
            throw SqlErrors.At(detach.Position, SqlErrorCode.InvalidTransactionState,
                EngineMessages.SqlAttachInTransaction);
        }
        if (detach.Alias.Equals(MainAlias, StringComparison.OrdinalIgnoreCase)
            || detach.Alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase))
        {
            throw SqlErrors.At(detach.Position, SqlErrorCode.InvalidArgument,
                EngineMessages.SqlDetachMain, detach.Alias);
        }
        SessionDatabase db = TryGetExisting(detach.Alias);
        if (db is null)
        {
            throw SqlErrors.At(detach.Position, SqlErrorCode.UnknownSchema, EngineMessages.SqlUnknownSchema, detach.Alias);
        }
        // The database's transaction, if any, is disposed and cleared before the database leaves
        // the session.
        db.Transaction?.Dispose();
        db.Transaction = null;
        _databases.Remove(db);
        // In-memory databases are disposed directly, while file databases go back to the registry
        // they were acquired from.
        if (db.IsMemory)
        {
            db.Database.Dispose();
        }
        else
        {
            _registry.Release(db.Database);
        }
        _attachEpoch++;
    }

    private void Checkpoint()
    {
        if (_explicit)
        {
            // Checkpointing is refused inside an explicit transaction, with the same rule as
            // ATTACH and DETACH.
            throw EngineException.General(EngineMessages.SqlCheckpointInTransaction);
        }
        // Cached read transactions are released before checkpointing.
        foreach (SessionDatabase db in _databases)
        {
            // Transactions that are writing are left open; only cached read transactions and their
            // catalogs are dropped.
            if (db.HasTransaction && !db.IsWriting)
            {
                db.Transaction.Dispose();
                db.Transaction = null;
                db.Catalog = null;
            }
        }
        foreach (SessionDatabase db in _databases)
        {
            // Read-only databases are never checkpointed.
            if (!db.Database.IsReadOnly)
            {
                db.Database.Checkpoint();
            }
        }
    }
}
