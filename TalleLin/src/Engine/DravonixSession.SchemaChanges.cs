/*
 * Carries the session's schema changes and write routing: creating and filling indexes, dropping
 * tables and indexes, and preparing and running INSERT, UPDATE and DELETE. Index creation resolves
 * the owning database, validates the statement, registers the index in that database's catalog and
 * then builds it from a sorted copy of the table's rows. Dropping a table checks for dependents,
 * optionally deletes its rows through the write path so foreign keys are checked, removes the
 * catalog entry and then clears its system rows. DML resolves and write-checks the target database
 * before preparing, caches the preparation in the script's slot, and runs it. The session's
 * database list, the RowObserver property and the per-script preparation cache are the shared
 * state.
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
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Storage;
using TalleLin.Transactions;

namespace TalleLin.Engine;

internal sealed partial class DravonixSession : IStatementDatabases, ISchemaResolver, IDisposable
{
    // Resolves the database that owns the new index (the index qualifier, or
    // the indexed table's database), checks the name and the indexed table,
    // then creates and fills the index.
    private void CreateIndex(CreateIndexStatement create, ExecutionContext context)
    {
        // Object name resolution receives an optional database qualifier and
        // reports the owner: a named database or the indexed table's database
        // for an unqualified name. The catalog operation runs under the
        // owner's own transaction and pager.
        SessionDatabase owner;
        // A qualified index name picks the owner directly, so the indexed table is later looked up
        // only in that database's catalog.
        if (create.Index.Schema != null)
        {
            owner = GetDatabase(create.Index.Schema, create.Index.Position);
        }
        else
        {
            // An unqualified request finds the table first; a miss fails here, before any write
            // check.
            ResolvedTable? table = FindTable(null, create.Table, create.Position);
            if (table == null)
            {
                throw SqlErrors.At(create.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, create.Table);
            }

            owner = GetDatabase(table.DatabaseAlias, create.Position);
        }

        // The write check precedes the existence test, so a read-only database fails even when IF
        // NOT EXISTS would otherwise return quietly.
        EnsureWrite(owner);
        SchemaCatalog catalog = GetCatalog(owner);
        // Nothing has changed yet, so returning or throwing here leaves the catalog untouched.
        if (catalog.TryGetEntry(create.Index.Name, out _))
        {
            if (create.IfNotExists)
            {
                return;
            }

            throw SqlErrors.At(create.Index.Position, SqlErrorCode.ObjectExists, EngineMessages.ObjectAlreadyExists, create.Index.Name);
        }

        if (!catalog.TryGetTable(create.Table, out TableInfo? indexedTable))
        {
            throw SqlErrors.At(create.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, create.Table);
        }

        if (indexedTable.IsSystem)
        {
            throw SqlErrors.At(create.Position, SqlErrorCode.SystemObject, EngineMessages.SqlSystemTableWrite, indexedTable.Name);
        }

        // The catalog names the indexed table exactly (a case-folded request
        // matches under engine case preservation), and the index name is
        // stored unqualified.
        var statement = new CreateIndexStatement(create.Position)
        {
            Index = new ObjectName(create.Index.Position, null, create.Index.Name),
            Table = indexedTable.Name,
            Unique = create.Unique,
            Columns = create.Columns,
            Where = create.Where,
        };
        // Rebuilding the statement makes the SQL text that SqlFormatter stores name the table in
        // catalog spelling.
        CreateIndexCore(owner, catalog, indexedTable, statement, context);
    }

    private void CreateIndexCore(
        SessionDatabase db, SchemaCatalog catalog, TableInfo table, CreateIndexStatement statement, ExecutionContext context)
    {
        // The column count is checked before any column is resolved; a statement with 2001 columns
        // fails with 2000 reported as the limit.
        if (statement.Columns.Count > 2000)
        {
            throw SqlErrors.At(
                statement.Position,
                SqlErrorCode.InvalidDefinition,
                EngineMessages.SqlTooManyIndexColumns,
                statement.Index.Name,
                2000);
        }

        var columns = new List<IndexColumn>(statement.Columns.Count);
        foreach (IndexedColumn column in statement.Columns)
        {
            // Expression keys skip ordinal lookup; without an explicit collation they take the
            // default CollationKind value.
            if (column.Expression != null)
            {
                // Expression key: kept as written and validated by binding the
                // index against the table below.
                columns.Add(new IndexColumn(column.Name, column.Descending, column.Collation.GetValueOrDefault())
                {
                    Expression = column.Expression,
                });
                continue;
            }

            // GetOrdinal reports an unknown name as a negative ordinal.
            int ordinal = table.GetOrdinal(column.Name);
            if (ordinal < 0)
            {
                throw SqlErrors.At(
                    column.Position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable, column.Name, table.Name);
            }

            // The stored name is the catalog's spelling. A non-TEXT column gets Binary even when a
            // collation was written; a TEXT column without one inherits the column's collation.
            ColumnInfo resolved = table.Columns[ordinal];
            // Only a TEXT column carries a key collation: the explicit one,
            // otherwise the column's declared collation.
            CollationKind collation = resolved.Type.Type != DravonixType.Text
                ? CollationKind.Binary
                : column.Collation ?? resolved.Collation;
            columns.Add(new IndexColumn(resolved.Name, column.Descending, collation));
        }

        // A partial or expression index is bound against the table before any
        // catalog structure changes, so an invalid predicate or key expression
        // fails first.
        bool hasExpressionKey = columns.Exists(c => c.Expression != null);
        if (statement.Where != null || hasExpressionKey)
        {
            // The synthetic index has root page 0 and empty SQL; it exists only for binding, and
            // the bound result is discarded.
            var synthetic = new IndexInfo(statement.Index.Name, table.Name, 0, statement.Unique, columns, string.Empty) { Where = statement.Where };
            Binder binder = new(this, new Planner());
            _ = binder.BindTable(new ResolvedTable(db.Alias, table, new[] { synthetic }));
        }

        IndexInfo info = catalog.CreateIndex(
            statement.Index.Name, table.Name, statement.Unique, columns, SqlFormatter.Format(statement), statement.Where);
        // Filling runs after the catalog entry exists, so the index's root page is available to
        // the builder.
        FillIndex(db, table, info, context);
    }

    // Builds an index's entries from the table's rows: every row the index
    // admits contributes its entry, the entries are sorted by their bytes and
    // emitted in order through a B+Tree builder. UNIQUE checks run over the
    // sorted entries before any entry is emitted.
    private void FillIndex(SessionDatabase db, TableInfo table, IndexInfo index, ExecutionContext context)
    {
        // All rows are read through the table's write target.
        WriteTarget target = GetWriteTarget(db.Alias, table);
        // The scope exists only to obtain a TableWriter whose ReadAll returns every row as a list.
        var buildScope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));
        List<DravonixValue[]> rows = buildScope.Writer(target).ReadAll();
        // The write target may already list the new index (matched by name, ignoring case);
        // otherwise it is bound afresh and turned into an index target.
        IndexTarget indexTarget = Array.Find(target.Indexes, t => t.Index.Name.Equals(index.Name, StringComparison.OrdinalIgnoreCase))
            ?? IndexTarget(table, new Binder(this, new Planner()).BindTable(new ResolvedTable(db.Alias, table, new[] { index })).Indexes[0]);
        int[] ordinals = indexTarget.Ordinals;
        // Sortable is the entry length minus the 8-byte rowid suffix; a 13-byte entry has a 5-byte
        // key part.
        var entries = new List<(byte[] Bytes, int Sortable, bool KeyHasNull)>(rows.Count);
        foreach (DravonixValue[] row in rows)
        {
            context.ThrowIfCancelled();
            // A partial index takes only the rows its predicate admits.
            if (!indexTarget.Includes(row, context))
            {
                continue;
            }

            bool keyHasNull = false;
            // Nullness is taken from the evaluated key values, not from the encoded bytes.
            foreach (DravonixValue value in indexTarget.Values(row, context))
            {
                keyHasNull |= value.IsNull;
            }

            // The rowid comes from the row's RowIdSlot and is encoded into the entry.
            byte[] entry = IndexKeys.ForRow(indexTarget, row, row[target.RowIdSlot].AsInt64(), context);
            entries.Add((entry, entry.Length - KeyEncoder.RowIdLength, keyHasNull));
        }

        entries.Sort((a, b) => a.Bytes.AsSpan().SequenceCompareTo(b.Bytes)); // rowid is the suffix, so this orders by key then rowid

        // UNIQUE over the key without the rowid suffix: a key with a NULL
        // component never collides, so an adjacent pair with equal keys and
        // no null component is a duplicate and nothing is emitted.
        if (index.IsUnique)
        {
            // Sorting puts equal keys next to each other, so comparing each entry with its
            // predecessor finds every duplicate in one pass: keys (7, rowid 3) and (7, rowid 9)
            // share a key prefix and fail.
            for (int i = 1; i < entries.Count; i++)
            {
                (byte[] entry, int sortable, bool keyHasNull) = entries[i];
                (byte[] previous, int previousSortable, _) = entries[i - 1];
                // Key lengths are compared first, so SequenceEqual runs over equal-length
                // prefixes.
                if (!keyHasNull
                    && sortable == previousSortable
                    && entry.AsSpan(0, sortable).SequenceEqual(previous.AsSpan(0, sortable)))
                {
                    // Column names are gathered only to build the error message.
                    var columnNames = new string[ordinals.Length];
                    for (int c = 0; c < columnNames.Length; c++)
                    {
                        columnNames[c] = indexTarget.ColumnName(table, c);
                    }

                    throw EngineException.Constraint(EngineMessages.UniqueIndexDuplicates, index.Name, table.Name, string.Join(", ", columnNames));
                }
            }
        }

        // Entries are added in ascending byte order with empty values, since the key already
        // carries the rowid; 0.9 is the builder's fill factor.
        var builder = new BTreeBuilder(new BTree.BTree(db.Transaction.Pager, index.RootPage, BTreeKind.Index), 0.9);
        try
        {
            foreach ((byte[] entry, _, _) in entries)
            {
                builder.Add(entry, ReadOnlySpan<byte>.Empty);
            }

            // Finish runs only after every entry is added; Dispose in the finally block runs on
            // success and on failure alike.
            builder.Finish();
        }
        finally
        {
            builder.Dispose();
        }
    }

    // Resolves a base table for a drop and checks that its database is
    // writable. System tables and dravonix_schema are never dropped.
    private (SessionDatabase Owner, TableInfo Info)? FindExisting(ObjectName name)
    {
        // Not found returns null so the caller can apply IF EXISTS.
        ResolvedTable? table = FindTable(name.Schema, name.Name, name.Position);
        if (table == null)
        {
            return null;
        }

        SessionDatabase owner = GetDatabase(table.DatabaseAlias, name.Position);
        // The write check comes before the system-table test, so a read-only database reports that
        // fault first.
        EnsureWrite(owner);
        // Rereading from the owner's catalog yields the TableInfo in catalog spelling.
        if (!GetCatalog(owner).TryGetTable(name.Name, out TableInfo? info))
        {
            return null;
        }

        // dravonix_schema is matched on the requested name, ignoring case.
        if (info.IsSystem || name.Name.Equals("dravonix_schema", StringComparison.OrdinalIgnoreCase))
        {
            throw SqlErrors.At(name.Position, SqlErrorCode.SystemObject, EngineMessages.SqlSystemTableWrite, info.Name);
        }

        return (owner, info);
    }

    private void DropTable(DropTableStatement drop, ExecutionContext context)
    {
        (SessionDatabase owner, TableInfo info)? found = FindExisting(drop.Table);
        if (found is not { } existing)
        {
            if (drop.IfExists)
            {
                return;
            }

            throw SqlErrors.At(drop.Table.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, drop.Table.Name);
        }

        (SessionDatabase? owner, TableInfo? resolved) = existing;
        SchemaCatalog schema = GetCatalog(owner);
        // Dependent objects block the drop before any row is touched.
        RequireNoDependents(schema, resolved.Name, null, ownTriggers: false, drop.Table.Position, EngineMessages.SqlDropUsedBy);

        // When foreign keys are enforced and another table references this
        // one, its rows are deleted first through the write path so the
        // referencing side is checked before the table goes.
        if (context.ForeignKeys && IsReferenced(schema, resolved))
        {
            // Rows deleted here are reported to RowObserver, and Finish completes the scope only
            // after every delete.
            var validationScope = new WriteScope(context, GetWriteTarget, new SequenceStore(this)) { Observer = RowObserver };

            // ReadAll returns a full list first, so the deletes never disturb the rows being
            // iterated.
            TableWriter writer = validationScope.Writer(GetWriteTarget(owner.Alias, resolved));
            foreach (DravonixValue[] stored in writer.ReadAll())
            {
                writer.Delete(stored);
            }

            validationScope.Finish();
        }

        // The catalog entry goes only after the row deletion finished; a foreign key failure there
        // leaves the table in place.
        schema.Drop(resolved.Name);

        // Its system detail rows go with it.
        DeleteSystemRows(owner, resolved.Name, context);
    }

    // Whether any other table in the catalog has a foreign key whose parent
    // is this table.
    private static bool IsReferenced(SchemaCatalog catalog, TableInfo table)
    {
        // Only the given catalog is scanned, so references from another database's tables are not
        // seen.
        foreach (TableInfo other in catalog.Tables)
        {
            // Skipping the table itself means a foreign key of a table onto itself does not count
            // as referenced.
            if (ReferenceEquals(other, table))
            {
                continue;
            }

            foreach (ForeignKeyInfo foreignKey in other.ForeignKeys)
            {
                // Parent names are compared ignoring case.
                if (foreignKey.ParentTable.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // A dropped table's sequence and statistics rows go too, through the
    // system tables' write targets so the deletions reach the page store.
    private void DeleteSystemRows(SessionDatabase db, string tableName, ExecutionContext context)
    {
        var systemScope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));

        foreach (string systemTableName in new[] { "dravonix_sequence", StatisticsTableName })
        {
            // A database lacking either system table skips it.
            TableInfo? system = FindSystemTable(db.Alias, systemTableName);
            if (system == null)
            {
                continue;
            }

            TableWriter writer = systemScope.Writer(GetWriteTarget(db.Alias, system));
            // Column 0 of both system tables holds the table name, matched ignoring case.
            foreach (DravonixValue[] stored in writer.ReadAll(values => values[0].AsString().Equals(tableName, StringComparison.OrdinalIgnoreCase)))
            {
                writer.Delete(stored);
            }
        }
    }

    // Removes an index from the catalog of the database that holds it.
    private void DropIndex(DropIndexStatement drop)
    {
        SessionDatabase? owner = null;
        IndexInfo? info = null;
        // An unqualified name scans the databases in order, stopping at the
        // first holder.
        foreach (SessionDatabase db in _databases)
        {
            // A qualifier restricts the scan to the database with that alias, ignoring case.
            if (drop.Index.Schema != null && !db.Alias.Equals(drop.Index.Schema, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!GetCatalog(db).TryGetIndex(drop.Index.Name, out IndexInfo? found))
            {
                continue;
            }

            owner = db;
            info = found;
            break;
        }

        // An explicit but unknown database qualifier is reported, even when
        // IF EXISTS could otherwise miss.
        if (drop.Index.Schema != null)
        {
            _ = GetDatabase(drop.Index.Schema, drop.Index.Position);
        }

        if (owner == null || info == null)
        {
            if (drop.IfExists)
            {
                return;
            }

            // A missing index reports the UnknownObject code with the index-not-found message.
            throw SqlErrors.At(drop.Index.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlIndexNotFound, drop.Index.Name);
        }

        // An automatically installed constraint index is not droppable:
        // dropping one would unenforce the constraint.
        if (info.IsAutomatic)
        {
            throw SqlErrors.At(drop.Index.Position, SqlErrorCode.SystemObject, EngineMessages.SqlDropAutomaticIndex, info.Name);
        }

        // The automatic-index test comes first, so a read-only database holding an automatic index
        // reports the automatic fault.
        EnsureWrite(owner);
        GetCatalog(owner).Drop(info.Name);
    }

    // Observer attached to write scopes whose row changes are reported.
    internal IRowChangeObserver? RowObserver { get; set; }

    /// <summary>
    /// Runs one DML statement of a cached script; index selects the statement's slot in
    /// script.Prepared.
    /// </summary>
    private QueryResult ExecuteDml(CachedScript script, int index, SqlStatement statement, ExecutionContext context)
    {
        // The target database is resolved first and checked for writability
        // before the statement is prepared.
        string? qualifier;
        ObjectName target;
        switch (statement)
        {
            case InsertStatement insert:
                (qualifier, target) = (insert.Table.Schema, insert.Table);
                break;
            case UpdateStatement update:
                (qualifier, target) = (update.Table.Schema, update.Table);
                break;
            case DeleteStatement delete:
                (qualifier, target) = (delete.Table.Schema, delete.Table);
                break;
            default:
                // Only INSERT, UPDATE and DELETE reach this method.
                throw new InvalidOperationException();
        }

        SessionDatabase owner;
        // A cached preparation's alias wins over the qualifier and any table lookup, so a rerun
        // does not re-resolve the target.
        if (script.Prepared[index] is PreparedDml cachedPrepared)
        {
            // A prepared statement runs against the database its preparation
            // resolved.
            owner = GetDatabase(cachedPrepared.Alias, target.Position);
        }
        else if (qualifier != null)
        {
            owner = GetDatabase(qualifier, target.Position);
        }
        else
        {
            // Unqualified: a write to a view is reported as read-only, any
            // other miss as an unknown table.
            ResolvedTable? table = FindTable(null, target.Name, target.Position);
            if (table == null)
            {
                // The view lookup runs only after the table lookup misses.
                throw FindView(null, target.Name, target.Position) != null
                    ? SqlErrors.At(target.Position, SqlErrorCode.NotAllowedHere, EngineMessages.SqlViewReadOnly, target.Name)
                    : SqlErrors.At(target.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, target.Name);
            }

            owner = GetDatabase(table.DatabaseAlias, target.Position);
        }

        // EnsureWrite precedes preparation so a read-only database's
        // statement reports that fault rather than a preparation error.
        EnsureWrite(owner);
        // A cached preparation is reused; otherwise the statement is prepared for the owner and
        // stored in its slot.
        var prepared = CachedPrepared(script, index) as PreparedDml
            ?? Store(script, index, PrepareDml(statement, owner.Alias));
        // If the preparation names a different database than the resolved owner, that database
        // must be writable too.
        if (!prepared.Alias.Equals(owner.Alias, StringComparison.OrdinalIgnoreCase))
        {
            EnsureWrite(GetDatabase(prepared.Alias, target.Position));
        }

        return RunDml(prepared, context);
    }

    // Prepares an INSERT, UPDATE or DELETE against the given database with a
    // fresh binder and planner.
    private PreparedDml PrepareDml(SqlStatement statement, string alias)
    {
        TrackDependencies();
        var planner = new Planner();
        Binder binder = new(this, planner);
        // The final arm casts, relying on ExecuteDml passing only the three DML kinds.
        return statement switch
        {
            InsertStatement insert => PrepareInsert(binder, insert, alias),
            UpdateStatement update => PrepareUpdate(binder, update, alias),
            _ => PrepareDelete(binder, (DeleteStatement)statement, alias),
        };
    }

    // Mutation targets resolve within their own database only; system tables
    // and dravonix_schema are never mutation targets.
    private ResolvedTable ResolveTarget(Binder binder, ObjectName name, string alias)
    {
        // The qualifier is replaced by the alias, so resolution never leaves the chosen database.
        ResolvedTable resolved = binder.ResolveTable(new ObjectName(name.Position, alias, name.Name));
        if (resolved.Table.IsSystem || name.Name.Equals("dravonix_schema", StringComparison.OrdinalIgnoreCase))
        {
            throw SqlErrors.At(name.Position, SqlErrorCode.SystemObject, EngineMessages.SqlSystemTableWrite, resolved.Table.Name);
        }

        return resolved;
    }

    // A rowid assignment target is the table's rowid column or the reserved
    // rowid itself, distinguished from a generated-column assignment, which
    // is a separate fault. The position past the declared columns is the
    // reserved pseudo-column slot.
    private static int TargetOrdinal(TableInfo table, string column, SourcePosition position)
    {
        int ordinal = table.GetOrdinal(column);
        // A declared column with a rowid-like name wins, since the pseudo-column applies only when
        // GetOrdinal misses.
        if (ordinal < 0 && ScopeSource.IsRowIdName(column))
        {
            // With a rowid column at ordinal 0, the result is 0; with none and 3 declared columns,
            // it is 3, the pseudo-column slot.
            return table.RowIdOrdinal >= 0 ? table.RowIdOrdinal : table.Columns.Count;
        }

        if (ordinal < 0)
        {
            throw SqlErrors.At(position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable, column, table.Name);
        }

        if (table.Columns[ordinal].IsGenerated)
        {
            throw SqlErrors.At(position, SqlErrorCode.GeneratedColumnAssignment, EngineMessages.SqlGeneratedAssigned, column);
        }

        return ordinal;
    }

    // A reserved rowid pseudo-column accepts an integer value; any other type
    // is rejected with the target named as rowid.
    private static void RequireAssignable(BoundExpression value, TableInfo table, int ordinal)
    {
        // Ordinals within the declared columns defer to the binder's column check; only the slot
        // at Columns.Count reaches the integer rule.
        if (ordinal < table.Columns.Count)
        {
            Binder.RequireAssignable(value, table.Columns[ordinal]);
            return;
        }

        // A TEXT value assigned to rowid fails with the value's SQL type, "rowid" and "INTEGER" in
        // the message.
        if (!Execution.Assignment.IsAssignable(value.Type, DravonixType.Integer))
        {
            throw SqlErrors.At(value.Position, SqlErrorCode.TypeMismatch, EngineMessages.TypeMismatch, ColumnType.SqlName(value.Type), "rowid", "INTEGER");
        }
    }
}
