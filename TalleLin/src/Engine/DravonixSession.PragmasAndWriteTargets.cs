using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TalleLin.BTree;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Functions;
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

/// <summary>Implements the database-provider boundary above the internal file database.</summary>
internal sealed partial class DravonixSession : IStatementDatabases, ISchemaResolver, IDisposable
{
    private QueryResult ForeignKeysPragma(PragmaStatement pragma)
    {
        var text = PragmaText(pragma);
        if (text is not null)
        {
            ForeignKeys = ParseSwitch(text, pragma);
            return QueryResult.Empty();
        }
        return Rows(new[] { Column("foreign_keys", DravonixType.Integer) },
            [new DravonixValue[] { Int(ForeignKeys ? 1 : 0) }]);
    }

    private static bool ParseSwitch(string text, PragmaStatement pragma) => text.ToUpperInvariant() switch
    {
        "ON" or "TRUE" or "YES" or "1" => true,
        "NO" or "OFF" or "FALSE" or "0" => false,
        _ => throw SqlErrors.At(pragma.Position, SqlErrorCode.InvalidPragma, EngineMessages.SqlPragmaBadValue, text, pragma.Name)
    };

    // ---- Pragmas over attached databases. ----

    private QueryResult DatabaseList()
    {
        var rows = new List<DravonixValue[]>();
        // The loop index becomes the seq column, so the numbers follow the order of _databases.
        for (var i = 0; i < _databases.Count; i++)
        {
            var db = _databases[i];
            // In-memory databases report an empty file column instead of a path.
            rows.Add(new DravonixValue[] { Int(i), Text(db.Alias), Text(db.IsMemory || db.Database.Path == DravonixDatabase.MemoryPath ? "" : db.Database.Path) });
        }
        return Rows(new[] { Column("seq", DravonixType.Integer), Column("name", DravonixType.Text), Column("file", DravonixType.Text) }, rows);
    }

    private QueryResult DatabaseInfo(SessionDatabase db)
    {
        // EnsureRead opens a read transaction if none is held, so the header values come from a
        // consistent snapshot.
        var header = EnsureRead(db).Header;
        List<DravonixValue[]> rows =
        [
            [Text("file"), Text(db.Database.Path)],
            [Text("format_version"), Text(header.FormatVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            [Text("page_size"), Text(header.PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            [Text("page_count"), Text(header.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            [Text("freelist_count"), Text(header.FreePageCount.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            [Text("schema_version"), Text(header.SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            [Text("change_counter"), Text(header.ChangeCounter.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            [Text("encrypted"), Text(header.KdfIterations > 0 ? "yes" : "no")],
            [Text("default_collation"), Text(Collation.GetName((CollationKind)header.DefaultCollation))],
            [Text("created_utc"), Text(new DateTime(header.CreatedUtcTicks, DateTimeKind.Utc).ToString("O", System.Globalization.CultureInfo.InvariantCulture))]
        ];
        return Rows(new[] { Column("name", DravonixType.Text), Column("value", DravonixType.Text) }, rows);
    }

    private QueryResult Rekey(PragmaStatement pragma, SessionDatabase db, ExecutionContext context)
    {
        // A rekey is refused inside an explicit transaction, because it has to tear down
        // transactions that the user still owns.
        if (_explicit)
            throw SqlErrors.At(pragma.Position, SqlErrorCode.InvalidTransactionState, EngineMessages.SqlRekeyInTransaction);
        var text = PragmaText(pragma);
        // Releasing the handle on every database of this connection is deliberate.
        foreach (var attached in _databases)
        {
            // Each transaction is disposed and its cached catalog cleared. Later access then goes
            // back through EnsureRead or EnsureWrite and reloads everything against the rekeyed
            // file.
            attached.Transaction?.Dispose();
            attached.Transaction = null;
            attached.Catalog = null;
        }
        db.Database.Rekey(string.IsNullOrEmpty(text) ? null : text, TimeSpan.FromSeconds(db.Database.Options.DefaultTimeoutSeconds));
        return QueryResult.Empty();
    }

    // ---- REINDEX: rebuild index pages from table data. ----

    private QueryResult Reindex(PragmaStatement pragma, ExecutionContext context) => Reindex(pragma.Schema, PragmaText(pragma), context);

    /// <summary>Clears and repopulates every matching index by re-deriving every key from the
    /// table rows.</summary>
    private QueryResult Reindex(string? schema, string? only, ExecutionContext context)
    {
        foreach (var attached in _databases)
        {
            // A null schema visits every attached database. Otherwise only the alias that matches,
            // ignoring case, is rebuilt.
            if (schema is not null && !attached.Alias.Equals(schema, StringComparison.OrdinalIgnoreCase))
                continue;
            var catalog = GetCatalog(attached);
            var matching = new List<(TableInfo Table, IndexInfo Index)>();
            // With no name given, every index qualifies. A name matches either a table, which
            // selects all of that table's indexes, or a single index by its own name, ignoring
            // case in both cases. For example, REINDEX orders rebuilds every index on table
            // orders.
            foreach (var table in catalog.Tables)
                foreach (var index in catalog.GetIndexes(table.Name))
                    if (only is null || only.Equals(table.Name, StringComparison.OrdinalIgnoreCase)
                        || only.Equals(index.Name, StringComparison.OrdinalIgnoreCase))
                        matching.Add((table, index));
            // A database with nothing to rebuild is skipped before EnsureWrite, so it is never
            // upgraded to a write transaction.
            if (matching.Count == 0)
                continue;
            // EnsureWrite sets db.Catalog to null, so the TableInfo and IndexInfo collected above
            // belong to the earlier catalog and are matched again by name below.
            EnsureWrite(attached);
            // Re-fetch after EnsureWrite so the catalog is the live one.
            catalog = GetCatalog(attached);
            foreach (var (oldTable, oldIndex) in matching)
            {
                catalog.TryGetTable(oldTable.Name, out var table);
                catalog.TryGetIndex(oldIndex.Name, out var index);
                // The index tree is emptied in place at its existing root page. FillIndex then
                // rebuilds every entry from the table rows, so the index is empty only between
                // these two calls.
                new BTree.BTree(attached.Transaction!.Pager, index.RootPage, BTreeKind.Index).Clear();
                FillIndex(attached, table, index, context);
            }
        }
        return QueryResult.Empty();
    }

    // ---- integrity_check: physical B-tree checks plus index consistency checks. ----

    private QueryResult IntegrityCheck(SessionDatabase db, ExecutionContext context)
    {
        // Every failure found is appended here as one report line, and checking continues after
        // each failure.
        var problems = new List<string>();
        var pager = EnsureRead(db);
        var catalog = GetCatalog(db);

        // The schema tree is verified first so the report survives partial damage.
        if (SchemaCatalog.IsInitialized(pager))
            Verify(new BTree.BTree(pager, pager.Header.SchemaRootPage, BTreeKind.Table), "dravonix_schema", problems);

        // The WriteScope is used only to read every row through the table's write target, so index
        // predicates and expressions are evaluated exactly as writes evaluate them.
        var scope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));
        foreach (var table in catalog.Tables)
        {
            context.ThrowIfCancelled();
            // When a table tree fails its structural check, its rows and indexes are not read,
            // because a cursor over a damaged tree cannot be relied on.
            if (!Verify(new BTree.BTree(pager, table.RootPage, BTreeKind.Table), table.Name, problems))
                continue;
            var target = GetWriteTarget(db.Alias, table);
            List<DravonixValue[]> rows;
            try
            {
                // Rows that cannot be decoded produce a single report line for the table, and its
                // index checks are skipped.
                rows = scope.Writer(target).ReadAll();
            }
            catch (EngineException ex)
            {
                problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    EngineMessages.IntegrityRowsUnreadable, table.Name, ex.Message));
                continue;
            }
            // Physical: each index tree's entry count must equal the number of rows satisfying the
            // index's own predicate.
            foreach (var indexTarget in target.Indexes)
            {
                var tree = new BTree.BTree(pager, indexTarget.Index.RootPage, BTreeKind.Index);
                // A structurally damaged index skips the count and lookup checks but still leaves
                // its own report line.
                if (!Verify(tree, indexTarget.Index.Name, problems))
                    continue;
                long entries = 0;
                using (var cursor = tree.OpenCursor())
                    for (var more = cursor.First(); more; more = cursor.Next())
                        entries++;
                // For a partial index, only rows that pass its predicate count toward the expected
                // total. For example, an index filtered on active = 1 over 10 rows, 7 of them
                // active, expects 7 entries.
                var expected = 0;
                foreach (var row in rows)
                    expected += indexTarget.Includes(row, context) ? 1 : 0;
                if (entries != expected)
                    problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        EngineMessages.IntegrityIndexCount, indexTarget.Index.Name, entries, table.Name, expected));
                // Every indexed row must be findable under its exact key.
                foreach (var row in rows)
                {
                    if (!indexTarget.Includes(row, context))
                        continue;
                    // The key is built from the row's values and its row id, the same composition
                    // that inserts use. A missing key therefore means the index has drifted from
                    // the table.
                    var key = IndexKeys.ForRow(indexTarget, row, row[target.RowIdSlot].AsInt64(), context);
                    if (!tree.ContainsKey(key))
                    {
                        problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            EngineMessages.IntegrityIndexMissing, indexTarget.Index.Name, row[target.RowIdSlot].AsInt64()));
                        // Only the first missing row is reported for each index, which keeps the
                        // report short when an index is badly out of step.
                        break;
                    }
                }
            }
        }
        // A clean database returns one row reading "ok", so the result is never empty.
        if (problems.Count == 0)
            problems.Add("ok");
        var data = new List<DravonixValue[]>(problems.Count);
        foreach (var problem in problems)
            data.Add(new[] { Text(problem) });
        return Rows(new[] { Column("integrity_check", DravonixType.Text) }, data);
    }

    /// <summary>
    /// Returns false and records the tree's name with the exception message when structural
    /// verification throws an EngineException. Other exception types propagate to the caller.
    /// </summary>
    private static bool Verify(BTree.BTree tree, string name, List<string> problems)
    {
        try { tree.Verify(); return true; }
        catch (EngineException ex) { problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, EngineMessages.IntegrityTree, name, ex.Message)); return false; }
    }

    /// <summary>The table a reserved name currently denotes in an attached database, or <see
    /// langword="null"/>.</summary>
    internal TableInfo? FindSystemTable(string? alias, string name)
    {
        var catalog = GetCatalog(GetDatabase(alias, SourcePosition.Start));
        // Returns null when the name is not in the catalog. A read-only lookup like this never
        // starts a write transaction.
        return catalog.TryGetTable(name, out var table) ? table : null;
    }

    /// <summary>Returns the named system table, creating it in the open write transaction when it
    /// is absent. A table that already owns the name is returned as it stands.</summary>
    internal TableInfo EnsureSystemTable(string? alias, string name, string sql)
    {
        var db = GetDatabase(alias, SourcePosition.Start);
        // The write transaction is opened before the lookup. The existence check and any creation
        // then happen against the same writable catalog.
        EnsureWrite(db);
        var catalog = GetCatalog(db);
        if (catalog.TryGetTable(name, out var existing))
            return existing;
        var statement = (CreateTableStatement)SqlParser.ParseStatement(sql);
        // System table definitions always use the binary collation, whatever the database's
        // default collation is.
        var definition = TableDefinitionBuilder.Build(statement, sql, CollationKind.Binary);
        return catalog.CreateTable(definition, 0u, true);
    }

    /// <summary>The catalog name this schema records for an existing system table, or <paramref name="name"/>.</summary>
    internal string TableName(string? alias, string name)
    {
        var catalog = GetCatalog(GetDatabase(alias, SourcePosition.Start));
        // When the table exists, the name comes back as the catalog stores it, which can differ
        // from the requested spelling. Otherwise the requested name is returned unchanged.
        return catalog.TryGetTable(name, out var table) ? table.Name : name;
    }

    /// <summary>The per-database write target for a table: storage, indexes, evaluators.</summary>
    internal WriteTarget GetWriteTarget(string? alias, TableInfo table)
    {
        var db = GetDatabase(alias, SourcePosition.Start);
        var catalog = GetCatalog(db);
        // A target snapshots root pages and compiled expressions, so a schema change invalidates it.
        var version = db.Transaction!.Pager.Header.SchemaVersion;
        var key = (alias, table.Name);
        // A cached target is reused only when the schema version is unchanged and it was built
        // from this same TableInfo instance. A catalog reload that yields new table objects
        // therefore forces a rebuild even at the same version.
        if (_targets.TryGetValue(key, out var existing) && existing.Version == version && ReferenceEquals(existing.Target.Table, table))
            return existing.Target;
        var target = BuildTarget(db, catalog, table);
        _targets[key] = (version, target);
        return target;
    }

    private WriteTarget BuildTarget(SessionDatabase db, SchemaCatalog catalog, TableInfo table)
    {
        var indexes = catalog.GetIndexes(table.Name);
        var binder = new Binder(this, new Planner());
        // Binding resolves index expressions, generated columns, defaults and checks against the
        // table in a single pass. The arrays below are filled in the same order the binder returns
        // them.
        var binding = binder.BindTable(new ResolvedTable(db.Alias, table, indexes));
        var indexTargets = new IndexTarget[indexes.Count];
        for (var i = 0; i < indexTargets.Length; i++)
            indexTargets[i] = IndexTarget(table, binding.Indexes[i]);
        var generated = new Evaluator?[table.Columns.Count];
        var defaults = new Evaluator?[table.Columns.Count];
        var stored = new List<int>();
        for (var i = 0; i < table.Columns.Count; i++)
        {
            generated[i] = binding.Generated[i] is null ? null : Planner.Compile(binding.Generated[i]!);
            defaults[i] = binding.Defaults[i] is null ? null : Planner.Compile(binding.Defaults[i]!);
            // Columns flagged IsStoredAsNull are left out of StoredOrdinals.
            if (!table.Columns[i].IsStoredAsNull)
                stored.Add(i);
        }
        var checks = new (CheckConstraintInfo Info, Evaluator Expression)[binding.Checks.Count];
        for (var i = 0; i < checks.Length; i++)
            checks[i] = (binding.Checks[i].Meta, Planner.Compile(binding.Checks[i].Expr));
        var parents = new List<ParentLink>();
        foreach (var fk in table.ForeignKeys)
            parents.Add(ParentLinkFor(catalog, table, fk, indexTargets));
        var children = new List<ChildLink>();
        // Every table in the catalog is scanned for foreign keys naming this table, ignoring case.
        // A self-referencing table therefore appears as its own child.
        foreach (var other in catalog.Tables)
            foreach (var fk in other.ForeignKeys)
                if (fk.ParentTable.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
                    children.Add(ChildLinkFor(catalog, table, other, fk));
        return new WriteTarget
        {
            Database = db.Alias,
            Table = table,
            Indexes = indexTargets,
            Generated = generated,
            Defaults = defaults,
            Checks = checks,
            Parents = parents.ToArray(),
            Children = children.ToArray(),
            StoredOrdinals = stored.ToArray(),
        };
    }

    private static IndexTarget IndexTarget(TableInfo table, IndexInfo index)
    {
        // A plain index maps each key column straight to the table's column ordinal.
        var ordinals = new int[index.Columns.Count];
        for (var i = 0; i < ordinals.Length; i++)
            ordinals[i] = table.GetOrdinal(index.Columns[i].Name);
        return new IndexTarget(index, ordinals);
    }

    internal static IndexTarget IndexTarget(TableInfo table, IndexBinding binding)
    {
        var index = binding.Index;
        // Plain indexes take the ordinal-only path, with no compiled expressions or predicate.
        if (index.IsPlain)
            return IndexTarget(table, index);
        var ordinals = new int[index.Columns.Count];
        var expressions = new Evaluator?[ordinals.Length];
        for (var i = 0; i < ordinals.Length; i++)
        {
            if (binding.Columns[i] is { } expression)
            {
                // An expression key column has ordinal -1 and is evaluated through its compiled
                // expression instead of read from the row.
                ordinals[i] = -1;
                expressions[i] = Planner.Compile(expression);
            }
            else
            {
                ordinals[i] = table.GetOrdinal(index.Columns[i].Name);
            }
        }
        // A null predicate means the index covers every row. Otherwise it is compiled so that
        // Includes can test each row.
        return new IndexTarget(index, ordinals) { Expressions = expressions, Predicate = binding.Predicate is null ? null : Planner.Compile(binding.Predicate) };
    }

    private static (int[] Ordinals, IndexInfo? Index) ParentKey(SchemaCatalog catalog, TableInfo parent, ForeignKeyInfo fk)
    {
        var columns = fk.ParentColumns;
        // A foreign key that names no parent columns refers to the parent's row-id column when
        // there is one, and otherwise to its primary-key columns.
        if (columns.Count == 0)
        {
            if (parent.RowIdOrdinal >= 0)
                columns = new[] { parent.Columns[parent.RowIdOrdinal].Name };
            else
            {
                var primary = new List<string>();
                foreach (var unique in parent.Uniques)
                    if (unique.IsPrimaryKey)
                        foreach (var column in unique.Columns)
                            primary.Add(column.Name);
                if (primary.Count == 0)
                    throw EngineException.General(EngineMessages.ForeignKeyNoParentKey, parent.Name);
                columns = primary;
            }
        }
        // The parent key must have exactly as many columns as the foreign key. A key defaulted
        // from a two-column primary key cannot serve a one-column reference.
        if (columns.Count != fk.Columns.Count)
            throw EngineException.General(EngineMessages.ForeignKeyNoParentKey, parent.Name);
        var ordinals = new int[columns.Count];
        for (var i = 0; i < ordinals.Length; i++)
        {
            ordinals[i] = parent.GetOrdinal(columns[i]);
            if (ordinals[i] < 0)
                throw EngineException.General(EngineMessages.ColumnNotFound, columns[i], parent.Name);
        }
        // A single-column key on the row id needs no index, because the table tree itself is keyed
        // by row id.
        if (ordinals.Length == 1 && ordinals[0] == parent.RowIdOrdinal)
            return (ordinals, null);
        // The parent key needs a unique plain index holding exactly those columns in any order.
        // For example, a key (x, y) is served by an index on (y, x). Anything else raises the
        // no-parent-key error.
        foreach (var index in catalog.GetIndexes(parent.Name))
            if (index.IsUnique && index.IsPlain && index.Columns.Count == ordinals.Length)
            {
                var match = true;
                foreach (var column in index.Columns)
                    match &= Array.IndexOf(ordinals, parent.GetOrdinal(column.Name)) >= 0;
                if (match)
                    return (ordinals, index);
            }
        throw EngineException.General(EngineMessages.ForeignKeyNoParentKey, parent.Name);
    }

    private static ParentLink ParentLinkFor(SchemaCatalog catalog, TableInfo table, ForeignKeyInfo fk, IndexTarget[] ownIndexes)
    {
        if (!catalog.TryGetTable(fk.ParentTable, out var parent))
            throw EngineException.General(EngineMessages.ForeignKeyParentMissing, table.Name, fk.ParentTable);
        var (ordinals, index) = ParentKey(catalog, parent, fk);
        // Child ordinals come from the foreign key's own columns. The comparison types come from
        // the matching parent key columns.
        var child = new int[fk.Columns.Count];
        var types = new DravonixType[fk.Columns.Count];
        for (var i = 0; i < child.Length; i++)
        {
            child[i] = table.GetOrdinal(fk.Columns[i]);
            types[i] = parent.Columns[ordinals[i]].Type.Type;
        }
        IndexTarget? target = null;
        var reorder = Array.Empty<int>();
        if (index is not null)
        {
            // A self reference reuses the table's own index target rather than compiling a
            // parallel one.
            target = ReferenceEquals(parent, table) ? Array.Find(ownIndexes, t => ReferenceEquals(t.Index, index)) ?? IndexTarget(parent, index) : IndexTarget(parent, index);
            // reorder[i] gives the position, within the foreign key's column order, of the index's
            // i-th column. For example, a key (x, y) with an index on (y, x) gives reorder [1, 0].
            reorder = new int[index.Columns.Count];
            for (var i = 0; i < reorder.Length; i++)
            {
                var name = index.Columns[i].Name;
                reorder[i] = Array.IndexOf(ordinals, parent.GetOrdinal(name));
            }
        }
        // When the key is the row id, target is null and reorder is empty.
        return new ParentLink(fk, child, parent, target, reorder, types);
    }

    private static ChildLink ChildLinkFor(SchemaCatalog catalog, TableInfo parent, TableInfo child, ForeignKeyInfo fk)
    {
        var (ordinals, _) = ParentKey(catalog, parent, fk);
        var childOrdinals = new int[fk.Columns.Count];
        var types = new DravonixType[fk.Columns.Count];
        for (var i = 0; i < childOrdinals.Length; i++)
        {
            childOrdinals[i] = child.GetOrdinal(fk.Columns[i]);
            // Unlike ParentLinkFor, the comparison types here are taken from the child's own
            // columns.
            types[i] = child.Columns[childOrdinals[i]].Type.Type;
        }
        // A child index whose leading columns are the FK columns supports the scan.
        foreach (var childIndex in catalog.GetIndexes(child.Name))
        {
            // Only plain indexes with at least as many columns as the foreign key are considered,
            // and the first one that qualifies is used.
            if (childIndex.IsPlain && childIndex.Columns.Count >= childOrdinals.Length)
            {
                var leading = new int[childOrdinals.Length];
                var match = true;
                for (var i = 0; i < leading.Length && match; i++)
                {
                    // leading[i] is the position within the foreign key's columns of the index's
                    // i-th column. The leading columns must all be foreign key columns, in any
                    // order.
                    leading[i] = Array.IndexOf(childOrdinals, child.GetOrdinal(childIndex.Columns[i].Name));
                    match = leading[i] >= 0;
                }
                if (match)
                    return new ChildLink(fk, child, childOrdinals, ordinals, IndexTarget(child, childIndex), leading, types);
            }
        }
        // With no suitable index, the link carries a null target and an empty leading map.
        return new ChildLink(fk, child, childOrdinals, ordinals, null, Array.Empty<int>(), types);
    }

    // ---- Transaction management. ----

    /// <summary>Makes sure a database has at least a read transaction, and returns its pager.</summary>
    internal Pager EnsureRead(SessionDatabase db)
    {
        // Any open transaction, read or write, is returned unchanged.
        if (db.HasTransaction)
            return db.Transaction!.Pager;
        var transaction = db.Database.BeginRead();
        db.Transaction = transaction;
        // The change counter at the moment the snapshot begins is recorded so that EnsureWrite can
        // later detect whether another writer committed in between.
        db.ReadChangeCounter = transaction.Pager.Header.ChangeCounter;
        // The cached catalog is dropped so it is reloaded from this snapshot rather than an
        // earlier one.
        db.Catalog = null;
        return transaction.Pager;
    }

    /// <summary>Makes sure a database's transaction is writable, upgrading a clean read and preserving
    /// the savepoints of an explicit transaction. A stale read snapshot is refused.</summary>
    internal Pager EnsureWrite(SessionDatabase db)
    {
        if (db.IsWriting)
            return db.Transaction!.Pager;
        if (db.Database.IsReadOnly)
            throw EngineException.General(EngineMessages.DatabaseReadOnly, db.Alias);
        ulong? expected = null;
        if (db.HasTransaction)
        {
            // Only an explicit transaction keeps its read snapshot across the upgrade. Outside
            // one, the old read is discarded with no staleness check.
            if (_explicit)
                expected = db.ReadChangeCounter;
            db.Transaction!.Dispose();
            db.Transaction = null;
        }
        var timeout = TimeSpan.FromSeconds(db.Database.Options.DefaultTimeoutSeconds);
        var transaction = db.Database.BeginWrite(timeout);
        // When another writer committed after the explicit transaction began reading, its earlier
        // reads are out of date. The new write is rolled back and a locked error is raised instead
        // of writing over changes it never saw.
        if (expected.HasValue && transaction.Pager.Header.ChangeCounter != expected.Value)
        {
            transaction.Rollback();
            throw EngineException.Locked(EngineMessages.BusySnapshot, db.Alias);
        }
        db.Transaction = transaction;
        db.Catalog = null;
        // A database file with no schema tree yet gets one here, using the collation stored in its
        // header.
        if (!SchemaCatalog.IsInitialized(transaction.Pager))
            SchemaCatalog.Create(transaction.Pager, (CollationKind)transaction.Pager.Header.DefaultCollation);
        // Savepoints opened before this database began writing are recreated in order, so rolling
        // back to any of them also covers this database.
        foreach (var name in _savepoints)
            transaction.Save(name);
        return transaction.Pager;
    }

    /// <summary>Marks a user statement as executing; in an explicit transaction also opens its
    /// statement-level savepoint.</summary>
    private void StartStatement()
    {
        _inStatement = true;
        if (_explicit)
        {
            // The statement savepoint is recorded in _savepoints, so a database that EnsureWrite
            // upgrades later in the statement picks it up through the replay loop.
            _savepoints.Add(StatementSavepoint);
            foreach (var db in _databases)
                if (db.IsWriting)
                    db.Transaction!.Save(StatementSavepoint);
        }
    }
}
