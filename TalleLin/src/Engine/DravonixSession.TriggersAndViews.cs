/*
 * Closes each statement's implicit atomic unit, runs BEGIN, COMMIT, ROLLBACK, SAVEPOINT and
 * RELEASE, creates and drops triggers and views, fires triggers, and finds what depends on an
 * object. The session keeps an ordered savepoint-name list that is mirrored into every writing
 * database's transaction, and EndTransactions resets it along with the explicit-transaction flags
 * and cached catalogs. Trigger definitions are reformatted and have their NEW./OLD. references
 * rewritten into prefixed parameters, then are reparsed into a cached TriggerProgram. FireTriggers
 * binds row images into those parameters and runs the program's statements in a nested execution
 * context.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using TalleLin.Catalog;
using TalleLin.Execution;
using TalleLin.Planning.Binding;
using TalleLin.Planning.Logical;
using TalleLin.Planning.Physical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Storage;

namespace TalleLin.Engine;

/// <summary>
/// One SQL session: an ordered list of attached databases, each with its own transaction,
/// catalog, and immutable statement cache. Statements are atomic; savepoints nest below
/// transactions; multi-database commits use the transaction envelope.
/// </summary>
internal sealed partial class DravonixSession : IStatementDatabases, ISchemaResolver, IDisposable
{
    /// <summary>
    /// Closes the statement's implicit atomic unit: with an explicit transaction active it only
    /// releases the statement savepoint (or restores it on failure), otherwise the whole unit
    /// commits or rolls back.
    /// </summary>
    /// <param name="success">Whether the statement completed successfully.</param>
    private void FinishStatement(bool success)
    {
        // Returns early when no statement unit is open, so a second call for the same statement
        // does nothing.
        if (!_inStatement)
        {
            return;
        }

        // The flag is cleared before any commit or rollback, so the unit is not finished again
        // even if CommitAll throws.
        _inStatement = false;
        // With no explicit transaction the statement is its own transaction. Success commits every
        // writing database, and failure rolls back every database holding a transaction. Both
        // paths end in EndTransactions.
        if (!_explicit)
        {
            if (success)
            {
                CommitAll();
            }
            else
            {
                RollbackAll();
            }

            return;
        }

        // Inside an explicit transaction the statement savepoint must be the last entry in the
        // savepoint list; it is popped before the per-database work.
        _savepoints.RemoveAt(_savepoints.Count - 1);
        foreach (var database in _databases)
        {
            // Only writing databases carry the statement savepoint, so read-only ones are skipped.
            if (!database.IsWriting)
            {
                continue;
            }

            // On failure the database is rewound to the statement savepoint and its cached catalog
            // is dropped, because schema changes made by the failed statement may have just been
            // undone.
            if (!success)
            {
                database.Transaction!.RollbackTo(StatementSavepoint);
                database.Catalog = null;
            }

            // Release runs on both paths, so the statement savepoint is gone from the transaction
            // whether the statement succeeded or was rewound.
            database.Transaction!.Release(StatementSavepoint);
        }
    }

    /// <summary>
    /// Dispatches on the statement type; a type not matched by any case has no effect.
    /// </summary>
    private void ExecuteTransactionControl(SqlStatement statement)
    {
        switch (statement)
        {
            case BeginStatement begin:
                // BEGIN only sets the explicit flag, and a nested BEGIN raises
                // InvalidTransactionState. Per-database transactions are not opened here.
                if (_explicit)
                {
                    throw SqlErrors.At(begin.Position, SqlErrorCode.InvalidTransactionState, EngineMessages.SqlTransactionActive);
                }

                _explicit = true;
                break;
            // COMMIT needs an explicit transaction; CommitAll then also clears the savepoints and
            // both flags.
            case CommitStatement commit:
                if (!_explicit)
                {
                    throw SqlErrors.At(commit.Position, SqlErrorCode.InvalidTransactionState, EngineMessages.SqlNoTransaction);
                }

                CommitAll();
                break;
            // This case must come before the general RollbackStatement case, otherwise a plain
            // ROLLBACK would be handled as ROLLBACK TO.
            case RollbackStatement { Savepoint: null } rollback:
                if (!_explicit)
                {
                    throw SqlErrors.At(rollback.Position, SqlErrorCode.InvalidTransactionState, EngineMessages.SqlNoTransaction);
                }

                RollbackAll();
                break;
            // ROLLBACK TO does not check the explicit flag; with an empty savepoint list,
            // FindSavepoint raises SavepointNotFound.
            case RollbackStatement rollback:
                RollbackTo(rollback.Savepoint!, rollback.Position);
                break;
            case SavepointStatement savepoint:
                // A SAVEPOINT outside a transaction opens one and records that, so releasing the
                // outermost savepoint later commits (see Release).
                if (!_explicit)
                {
                    _explicit = true;
                    _startedBySavepoint = true;
                }

                // Duplicate names are pushed as is. FindSavepoint searches from the end, so the
                // newest one wins: with list [a, b, a], RELEASE a finds index 2.
                _savepoints.Add(savepoint.Name);
                // Only databases already writing receive this savepoint.
                foreach (var database in _databases)
                {
                    if (database.IsWriting)
                    {
                        database.Transaction!.Save(savepoint.Name);
                    }
                }

                break;
            case ReleaseStatement release:
                Release(release.Name, release.Position);
                break;
        }
    }

    /// <summary>
    /// Searches case-insensitively from the newest savepoint back and returns its list index, or
    /// throws SavepointNotFound.
    /// </summary>
    private int FindSavepoint(string name, SourcePosition position)
    {
        for (var i = _savepoints.Count - 1; i >= 0; i--)
        {
            if (_savepoints[i].Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        throw SqlErrors.At(position, SqlErrorCode.UnknownObject, EngineMessages.SavepointNotFound, name);
    }

    private void Release(string name, SourcePosition position)
    {
        // Releases the named savepoint and every newer one. Example: list [a, b, c], RELEASE b
        // finds index 1 and removes b and c, leaving [a].
        var index = FindSavepoint(name, position);
        foreach (var database in _databases)
        {
            if (database.IsWriting)
            {
                database.Transaction!.Release(name);
            }
        }

        _savepoints.RemoveRange(index, _savepoints.Count - index);
        // A release acts as COMMIT only when SAVEPOINT started the transaction and no savepoints
        // remain. A transaction opened by BEGIN stays open.
        if (_startedBySavepoint && _savepoints.Count == 0)
        {
            CommitAll();
        }
    }

    private void RollbackTo(string name, SourcePosition position)
    {
        // Rewinds every writing database to the named savepoint and drops its cached catalog, but
        // keeps the savepoint itself. Example: list [a, b, c], ROLLBACK TO b finds index 1 and
        // removes only c, leaving [a, b].
        var index = FindSavepoint(name, position);
        foreach (var database in _databases)
        {
            if (database.IsWriting)
            {
                database.Transaction!.RollbackTo(name);
                database.Catalog = null;
            }
        }

        _savepoints.RemoveRange(index + 1, _savepoints.Count - index - 1);
    }

    private void CommitAll()
    {
        try
        {
            // Only writing databases take part. With more than one, MultiFileCommit commits them
            // together; with one or none, each commits directly.
            var writing = new List<SessionDatabase>();
            foreach (var database in _databases)
            {
                if (database.IsWriting)
                {
                    writing.Add(database);
                }
            }

            if (writing.Count > 1)
            {
                MultiFileCommit.Commit(writing);
            }
            else
            {
                foreach (var database in writing)
                {
                    database.Transaction!.Commit();
                }
            }
        }
        catch
        {
            // Any failure while committing rolls back every database, which also runs
            // EndTransactions, and then rethrows the original error.
            RollbackAll();
            throw;
        }

        // Reached only on success; the failure path already ended the transactions inside
        // RollbackAll.
        EndTransactions();
    }

    private void RollbackAll()
    {
        // Rolls back every database holding a transaction, read-only ones included. An
        // EngineException from one database does not stop the others.
        foreach (var database in _databases)
        {
            if (database.HasTransaction)
            {
                try
                {
                    database.Transaction!.Rollback();
                }
                catch (EngineException)
                {
                    // Recovery has the durable truth after a crash; in-process rollback is best effort.
                }
            }
        }

        EndTransactions();
    }

    /// <summary>
    /// Disposes and detaches every transaction and drops every cached catalog, then clears the
    /// savepoints and both flags. It must run only after commit or rollback has finished.
    /// </summary>
    private void EndTransactions()
    {
        foreach (var database in _databases)
        {
            database.Transaction?.Dispose();
            database.Transaction = null;
            database.Catalog = null;
        }

        _savepoints.Clear();
        _explicit = false;
        _startedBySavepoint = false;
    }

    // === Triggers ===

    private void CreateTrigger(CreateTriggerStatement create)
    {
        // The target database is the trigger's schema qualifier when given. Otherwise it is the
        // database where the table name resolves, and an unresolved table raises UnknownObject.
        var target = create.Trigger.Schema is not null
            ? GetDatabase(create.Trigger.Schema, create.Trigger.Position)
            : FindTable(null, create.Table, create.Position)?.DatabaseAlias is { } alias
                ? GetDatabase(alias, create.Position)
                : throw SqlErrors.At(create.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, create.Table);
        EnsureWrite(target);
        var catalog = GetCatalog(target);
        // The trigger name must not already be used by any catalog entry in the target database.
        if (catalog.TryGetEntry(create.Trigger.Name, out _))
        {
            if (create.IfNotExists)
            {
                return;
            }

            throw SqlErrors.At(create.Trigger.Position, SqlErrorCode.ObjectExists, EngineMessages.ObjectAlreadyExists, create.Trigger.Name);
        }

        // The table is looked up only in the target catalog. A view there gives NotAllowedHere with
        // the view read-only message; anything else gives table-not-found.
        if (!catalog.TryGetTable(create.Table, out var table))
        {
            throw SqlErrors.At(create.Position,
                catalog.TryGetView(create.Table, out _) ? SqlErrorCode.NotAllowedHere : SqlErrorCode.UnknownObject,
                catalog.TryGetView(create.Table, out _) ? EngineMessages.SqlViewReadOnly : EngineMessages.SqlTableNotFound,
                create.Table);
        }

        if (table.IsSystem)
        {
            // Triggers on a system catalog table would fire inside schema DML and re-enter the catalog.
            throw SqlErrors.At(create.Position, SqlErrorCode.SystemObject, EngineMessages.SqlSystemTableWrite, table.Name);
        }

        // UPDATE OF columns are checked here, because BuildProgram maps them with GetOrdinal and
        // needs real ordinals.
        foreach (var column in create.UpdateColumns)
        {
            if (table.GetOrdinal(column) < 0)
            {
                throw SqlErrors.At(create.Position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable,
                    column, table.Name);
            }
        }

        // The stored SQL always names the table explicitly (the temporary database unqualifies).
        var statement = new CreateTriggerStatement(create.Position)
        {
            Trigger = new ObjectName(create.Trigger.Position, null, create.Trigger.Name),
            Timing = create.Timing,
            Event = create.Event,
            UpdateColumns = create.UpdateColumns,
            Table = table.Name,
            When = create.When,
            Body = create.Body,
        };
        // Parameters in the formatted text are rejected, since a stored trigger has nowhere to get
        // their values when it fires.
        var sql = SqlFormatter.Format(statement);
        RejectParameters(sql, create.Position, EngineMessages.SqlTriggerParameters);
        var info = new TriggerInfo(create.Trigger.Name, table.Name, sql, statement);
        // Building and preparing the program now surfaces invalid NEW/OLD use, unknown columns and
        // body binding errors at CREATE time rather than at the first firing.
        var program = BuildProgram(target.Alias, table, info);
        if (program.When is not null)
        {
            // The WHEN predicate was wrapped as a one-statement SELECT script by BuildProgram, so
            // it is prepared as a query.
            PrepareSelect((SelectStatement)program.When.Statements[0]);
        }

        foreach (var body in program.Body.Statements)
        {
            if (body is SelectStatement select)
            {
                PrepareSelect(select);
            }
            else
            {
                // Body DML is prepared against the database its own target table resolves in,
                // which may differ from the trigger's database.
                PrepareDml(body, TriggerTargetAlias(body, target.Alias));
            }
        }

        // The trigger is recorded only after every check and preparation has passed.
        catalog.CreateTrigger(info);
    }

    private void DropTrigger(DropTriggerStatement drop)
    {
        SessionDatabase? found = null;
        // Searches databases in order, limited to the named schema if one is given; the first
        // database holding a trigger of that name wins.
        foreach (var database in _databases)
        {
            if (drop.Trigger.Schema is not null && !database.Alias.Equals(drop.Trigger.Schema, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (GetCatalog(database).TryGetTrigger(drop.Trigger.Name, out _))
            {
                found = database;
                break;
            }
        }

        if (drop.Trigger.Schema is not null)
        {
            // Called only for the check it performs on the schema name; its result is unused.
            GetDatabase(drop.Trigger.Schema, drop.Trigger.Position);
        }

        if (found is null)
        {
            if (drop.IfExists)
            {
                return;
            }

            throw SqlErrors.At(drop.Trigger.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTriggerNotFound, drop.Trigger.Name);
        }

        // The write check applies to the database that actually holds the trigger.
        EnsureWrite(found);
        GetCatalog(found).Drop(drop.Trigger.Name);
    }

    /// <summary>The database alias a trigger body's DML acts on (a temporary trigger's table lives there).</summary>
    private string TriggerTargetAlias(SqlStatement statement, string alias)
    {
        // Only INSERT, UPDATE and DELETE have a target table; other statements keep the trigger's
        // own alias.
        var target = statement switch
        {
            InsertStatement insert => insert.Table,
            UpdateStatement update => update.Table,
            DeleteStatement delete => delete.Table,
            _ => null,
        };
        if (target is null)
        {
            return alias;
        }

        if (target.Schema is not null)
        {
            return GetDatabase(target.Schema, target.Position).Alias;
        }

        // An unqualified table resolves through FindTable, and falls back to the trigger's alias
        // when it is not found.
        return FindTable(null, target.Name, target.Position)?.DatabaseAlias ?? alias;
    }

    /// <summary>The resolved program of a trigger on this table, for the current statement snapshot.</summary>
    private TriggerProgram GetProgram(string alias, TableInfo table, TriggerInfo info)
    {
        // The key joins the alias, the table's SQL and the trigger's SQL with a separator. A
        // changed table definition or trigger text therefore makes a new entry instead of reusing
        // a program with stale ordinals.
        var key = alias + "\u0001" + table.Sql + "\u0001" + info.Sql;
        if (_triggerPrograms.TryGetValue(key, out var found))
        {
            return found;
        }

        // The cache is bounded by clearing it entirely once it holds 256 programs, rather than
        // evicting single entries.
        if (_triggerPrograms.Count >= MaxTriggerPrograms)
        {
            _triggerPrograms.Clear();
        }

        found = BuildProgram(alias, table, info);
        _triggerPrograms[key] = found;
        return found;
    }

    /// <summary>
    /// Rewrites NEW./OLD. references into parameters and parses the body and the WHEN predicate.
    /// Names carry a prefix unreachable from SQL text, so a row value can never inject code.
    /// </summary>
    private static TriggerProgram BuildProgram(string alias, TableInfo table, TriggerInfo info)
    {
        var definition = info.Statement;
        var script = new StringBuilder();
        // Body statements are formatted back to text, each ended by ";\n", and the rewritten text
        // is parsed again as one script.
        foreach (var statement in definition.Body)
        {
            script.Append(SqlFormatter.Format(statement)).Append(";\n");
        }

        var body = SqlParser.ParseScript(RewriteRowReferences(script.ToString(), table, definition.Event, info.Name));
        CachedScript? when = null;
        if (definition.When is not null)
        {
            // WHEN becomes "SELECT <predicate>", so Holds can run it and read the predicate from
            // the first column of the first row.
            when = new CachedScript(SqlParser.ParseScript(RewriteRowReferences("SELECT " + SqlFormatter.Format(definition.When),
                table, definition.Event, info.Name)));
        }

        // A null UpdateOrdinals means the trigger is not limited to columns and fires for every
        // UPDATE.
        int[]? columns = null;
        if (definition.UpdateColumns.Count > 0)
        {
            columns = new int[definition.UpdateColumns.Count];
            for (var i = 0; i < columns.Length; i++)
            {
                columns[i] = table.GetOrdinal(definition.UpdateColumns[i]);
            }
        }

        // There is one parameter name per field, matching the ordinals from RewriteRowReferences:
        // slots 0 to Count-1 for columns and slot Count for the row id. For 3 columns the names
        // end in 0, 1, 2 and 3.
        var fields = table.Columns.Count + 1; // row id plus columns
        var newNames = new string[fields];
        var oldNames = new string[fields];
        for (var i = 0; i < fields; i++)
        {
            newNames[i] = NewPrefix + i.ToString(CultureInfo.InvariantCulture);
            oldNames[i] = OldPrefix + i.ToString(CultureInfo.InvariantCulture);
        }

        // The Parameters dictionary is made once per program and reused on every firing;
        // FireTriggers clears it each time.
        return new TriggerProgram
        {
            Info = info,
            Body = new CachedScript(body),
            When = when,
            UpdateOrdinals = columns,
            Parameters = new Dictionary<string, DravonixValue>(StringComparer.OrdinalIgnoreCase),
            NewNames = newNames,
            OldNames = oldNames,
        };
    }

    /// <summary>Turns NEW.col / OLD.col into parameter references, raising 1109 for an event-inapplicable side.</summary>
    private static string RewriteRowReferences(string sql, TableInfo table, TriggerEvent triggerEvent, string trigger)
    {
        // Scans tokens but copies the original text between matches, so everything other than
        // NEW.x or OLD.x is kept exactly. A match needs three tokens, hence the i + 2 bound.
        var tokens = SqlLexer.Tokenize(sql);
        var builder = new StringBuilder(sql.Length + 32);
        var copied = 0;
        for (var i = 0; i + 2 < tokens.Count; i++)
        {
            var token = tokens[i];
            // Only an unquoted NEW or OLD followed by a dot and an identifier matches, and only
            // when it is not itself preceded by a dot. A quoted "NEW" stays an ordinary name.
            if (token.Kind != TokenKind.Identifier || token.Quoted
                || !(token.Text.Equals("NEW", StringComparison.OrdinalIgnoreCase) || token.Text.Equals("OLD", StringComparison.OrdinalIgnoreCase))
                || tokens[i + 1].Kind != TokenKind.Dot || tokens[i + 2].Kind != TokenKind.Identifier || i > 0 && tokens[i - 1].Kind == TokenKind.Dot)
            {
                continue;
            }

            var isNew = token.Text.Equals("NEW", StringComparison.OrdinalIgnoreCase);
            // NEW is rejected in DELETE triggers and OLD in INSERT triggers; UPDATE triggers allow
            // both.
            if (isNew && triggerEvent == TriggerEvent.Delete || !isNew && triggerEvent == TriggerEvent.Insert)
            {
                throw SqlErrors.At(token.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlTriggerRowMissing,
                    token.Text.ToUpperInvariant(), trigger);
            }

            var access = tokens[i + 2];
            var ordinal = table.GetOrdinal(access.Text);
            // A row-id name that is not a real column maps to the table's row-id column if it has
            // one, else to the extra slot at Columns.Count.
            if (ordinal < 0 && ScopeSource.IsRowIdName(access.Text))
            {
                ordinal = table.RowIdOrdinal >= 0 ? table.RowIdOrdinal : table.Columns.Count;
            }

            if (ordinal < 0)
            {
                throw SqlErrors.At(access.Position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable, access.Text, table.Name);
            }

            // Finds where the column token ends in the source. For a quoted name, inner quotes are
            // doubled back and the two delimiters are added. Example: Text a"b (length 3) becomes
            // a""b (length 4), plus 2 gives 6, the length of "a""b".
            var end = access.Position.Offset + (access.Quoted ? access.Text.Replace("\"", "\"\"", StringComparison.Ordinal).Length + 2 : access.Text.Length);
            // Copies the text up to NEW or OLD, then writes @, the prefix and the ordinal in place
            // of all three tokens. Example: NEW.b with b at ordinal 1 becomes @ followed by
            // NewPrefix and 1.
            builder.Append(sql, copied, token.Position.Offset - copied).Append('@').Append(isNew ? NewPrefix : OldPrefix)
                .Append(ordinal.ToString(CultureInfo.InvariantCulture));
            copied = end;
            // Skips the dot and column tokens that were just replaced.
            i += 2;
        }

        // Copies the tail after the last replacement, or the whole text when nothing matched.
        builder.Append(sql, copied, sql.Length - copied);
        return builder.ToString();
    }

    /// <summary>Collects a table's triggers for one event; the empty set when it has none.</summary>
    private TriggerSet TriggersFor(string alias, TableInfo table, TriggerEvent triggerEvent)
    {
        // An unknown alias or a catalog with no triggers returns the shared empty set without
        // allocating.
        var database = TryGetDatabase(alias);
        if (database is null)
        {
            return TriggerSet.None;
        }

        var catalog = GetCatalog(database);
        if (!catalog.HasTriggers)
        {
            return TriggerSet.None;
        }

        TriggerSet? set = null;
        foreach (var info in catalog.GetTriggers(table.Name))
        {
            if (info.Event != triggerEvent)
            {
                continue;
            }

            // The set is created only when a trigger for this event exists. Programs keep the
            // order GetTriggers yields and are split into Before and After lists.
            set ??= new TriggerSet();
            var program = GetProgram(alias, table, info);
            (info.Timing == TriggerTiming.Before ? set.Before : set.After).Add(program);
        }

        return set ?? TriggerSet.None;
    }

    /// <summary>
    /// Fires triggers in declaration order against one row image set, updating the NEW parameters
    /// in place. Returns false when a BEFORE trigger raised IGNORE (skip the change).
    /// </summary>
    private bool FireTriggers(List<TriggerProgram> programs, DravonixValue[]? oldRow, DravonixValue[]? newRow, IReadOnlyList<int>? assigned, ExecutionContext outer)
    {
        foreach (var program in programs)
        {
            var columns = program.UpdateOrdinals;
            // A column-limited trigger is skipped when the UPDATE assigns none of its columns;
            // with no assigned list, the check does not apply.
            if (columns is not null && assigned is not null && !AssignsAny(assigned, columns))
            {
                continue;
            }

            // A trigger already on the running stack is skipped by name rather than fired again.
            if (_runningTriggers.Contains(program.Info.Name))
            {
                continue; // re-entrant firing of a running trigger would recurse forever
            }

            // Depth counts the triggers currently running; starting one more once MaxTriggerDepth
            // are active throws.
            if (_runningTriggers.Count >= MaxTriggerDepth)
            {
                throw EngineException.General(EngineMessages.TriggerTooDeep, program.Info.Name, MaxTriggerDepth);
            }

            var parameters = program.Parameters;
            // The shared dictionary is cleared, then filled up to the shorter of the name array
            // and the row. A missing side (OLD on insert, NEW on delete) leaves its names unset.
            parameters.Clear();
            if (newRow is not null)
            {
                for (var i = 0; i < program.NewNames.Length && i < newRow.Length; i++)
                {
                    parameters[program.NewNames[i]] = newRow[i];
                }
            }

            if (oldRow is not null)
            {
                for (var i = 0; i < program.OldNames.Length && i < oldRow.Length; i++)
                {
                    parameters[program.OldNames[i]] = oldRow[i];
                }
            }

            // The nested context shares foreign-key state, cancellation, the last insert row id
            // and the change counters with the outer statement, and has a trigger depth one
            // higher.
            var context = new ExecutionContext(this, parameters)
            {
                ForeignKeys = outer.ForeignKeys,
                CancellationToken = outer.CancellationToken,
                LastInsertRowId = outer.LastInsertRowId,
                Changes = outer.Changes,
                TriggerDepth = outer.TriggerDepth + 1,
            };
            // The trigger is marked running before WHEN is evaluated, so the predicate cannot
            // re-fire it either. The finally block unmarks it on every exit, including continue
            // and return.
            _runningTriggers.Add(program.Info.Name);
            try
            {
                if (program.When is not null && !Holds(program.When, context))
                {
                    continue;
                }

                var body = program.Body;
                for (var i = 0; i < body.Statements.Count; i++)
                {
                    // Each result is drained, so a statement runs to completion before the next
                    // one starts.
                    using var result = ExecuteStatement(body, i, body.Statements[i], context);
                    result.Drain();
                }
            }
            catch (TriggerIgnoreException)
            {
                // IGNORE from any program stops firing at once, so later programs do not run and
                // the caller skips the row change. Other exceptions propagate.
                return false;
            }
            finally
            {
                _runningTriggers.Remove(program.Info.Name);
            }
        }

        return true;
    }

    /// <summary>Evaluates a WHEN predicate (NULL is false).</summary>
    private bool Holds(CachedScript when, ExecutionContext context)
    {
        // No row counts as false, and so does a NULL value; otherwise the first column is
        // converted with AsBoolean.
        using var result = ExecuteStatement(when, 0, when.Statements[0], context);
        if (!result.Read())
        {
            return false;
        }

        var value = result[0];
        result.Drain();
        return !value.IsNull && value.AsBoolean();
    }

    /// <summary>Whether an UPDATE assigns any of a trigger's watched columns.</summary>
    private static bool AssignsAny(IReadOnlyList<int> assigned, int[] ordinals)
    {
        // Linear scan; it is true as soon as any assigned ordinal is among the watched ordinals.
        for (var i = 0; i < assigned.Count; i++)
        {
            if (Array.IndexOf(ordinals, assigned[i]) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    // === Views ===

    public ResolvedView? FindView(string? schema, string name, SourcePosition position)
    {
        // A qualified name searches only that database.
        if (schema is not null)
        {
            var database = GetDatabase(schema, position);
            return FindViewIn(database, name);
        }

        // An unqualified name tries the temporary database first, then the others in list order,
        // skipping the temporary alias already searched.
        if (HasTemp)
        {
            var temporary = FindViewIn(Temp(), name);
            if (temporary is not null)
            {
                return temporary;
            }
        }

        foreach (var database in _databases)
        {
            if (database.Alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var view = FindViewIn(database, name);
            if (view is not null)
            {
                return view;
            }
        }

        return null;
    }

    private ResolvedView? FindViewIn(SessionDatabase database, string name)
    {
        var catalog = GetCatalog(database);
        // Depend runs before the lookup result is known, so it is called whether or not the view
        // exists.
        Depend(database);
        return catalog.TryGetView(name, out var info) ? new ResolvedView(database.Alias, info) : null;
    }

    private void CreateView(CreateViewStatement create)
    {
        var target = CreationTarget(create.View.Schema, temporary: false, create.View.Position);
        EnsureWrite(target);
        var catalog = GetCatalog(target);
        // The view name must not already be used by any catalog entry in the target database.
        if (catalog.TryGetEntry(create.View.Name, out _))
        {
            if (create.IfNotExists)
            {
                return;
            }

            throw SqlErrors.At(create.View.Position, SqlErrorCode.ObjectExists, EngineMessages.ObjectAlreadyExists, create.View.Name);
        }

        // Validate the body upfront so a broken view is rejected at definition time.
        var statement = new CreateViewStatement(create.Position)
        {
            View = new ObjectName(create.View.Position, null, create.View.Name),
            Columns = create.Columns,
            Select = create.Select,
        };
        // The stored text is built from an unqualified name, and parameters in it are rejected.
        var sql = SqlFormatter.Format(statement);
        RejectParameters(sql, create.Position, EngineMessages.SqlViewParameters);
        var binder = new Binder(this, new Planning.Planner());
        // Binding resolves the select's tables and columns now. The column-count check applies
        // only when an explicit column list was given.
        var bound = binder.BindQuery(create.Select, new Scope(null));
        if (create.Columns.Count > 0 && create.Columns.Count != bound.Columns.Count)
        {
            throw SqlErrors.At(create.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlViewColumnCount,
                create.View.Name, create.Columns.Count, bound.Columns.Count);
        }

        // Duplicate names in the explicit column list are rejected case-insensitively.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in create.Columns)
        {
            if (!seen.Add(column))
            {
                throw SqlErrors.At(create.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlDuplicateColumn, column, create.View.Name);
            }
        }

        catalog.CreateView(new ViewInfo(create.View.Name, sql, statement));
    }

    private void DropView(DropViewStatement drop)
    {
        SessionDatabase? found = null;
        // Same search as DropTrigger: databases in order, limited to the named schema if given,
        // and the first view of that name wins.
        foreach (var database in _databases)
        {
            if (drop.View.Schema is not null && !database.Alias.Equals(drop.View.Schema, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (GetCatalog(database).TryGetView(drop.View.Name, out _))
            {
                found = database;
                break;
            }
        }

        if (drop.View.Schema is not null)
        {
            GetDatabase(drop.View.Schema, drop.View.Position); // validate the named database
        }

        if (found is null)
        {
            if (drop.IfExists)
            {
                return;
            }

            throw SqlErrors.At(drop.View.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlViewNotFound, drop.View.Name);
        }

        EnsureWrite(found);
        var catalog = GetCatalog(found);
        // The drop is refused while another view or trigger still references this view.
        RequireNoDependents(catalog, drop.View.Name, null, ownTriggers: false, drop.View.Position, EngineMessages.SqlDropUsedBy);
        catalog.Drop(drop.View.Name);
    }

    /// <summary>Names in the catalog depending on an object, by object name or (optionally) bound column.</summary>
    private static List<string> Dependents(TalleLin.Catalog.SchemaCatalog catalog, string name, string? column, bool ownTriggers)
    {
        // Collects views and triggers in this catalog that reference the name; a non-null column
        // narrows the match to that column.
        var found = new List<string>();
        foreach (var view in catalog.Views)
        {
            // A view never counts as its own dependent. Otherwise it counts when its statement
            // references the name and either no column was given, it selects *, or its SQL text
            // mentions the column.
            if (view.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || !SqlDependencies.Objects(view.Statement).Contains(name))
            {
                continue;
            }

            if (column is null || SqlDependencies.UsesStar(view.Statement.Select) || MentionsName(view.Sql, column))
            {
                found.Add(view.Name);
            }
        }

        foreach (var trigger in catalog.Triggers)
        {
            // Triggers on the object itself count only when ownTriggers is set, and they count
            // without any reference check.
            var own = trigger.TableName.Equals(name, StringComparison.OrdinalIgnoreCase);
            if (own && !ownTriggers)
            {
                continue; // DROP TABLE removes the table's own triggers
            }

            if (!own && !SqlDependencies.Objects(trigger.Statement).Contains(name))
            {
                continue;
            }

            // For triggers, the column filter uses a text mention only, with no star check.
            if (column is null || MentionsName(trigger.Sql, column))
            {
                found.Add(trigger.Name);
            }
        }

        return found;
    }
}
