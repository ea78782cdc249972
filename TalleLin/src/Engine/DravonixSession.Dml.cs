/*
 * Prepares and runs INSERT, UPDATE and DELETE statements. Preparation binds SQL syntax into a
 * PreparedDml, which holds target ordinals, compiled value rows or a planned query, ON CONFLICT
 * settings, filter scans and RETURNING evaluators. Execution obtains a WriteScope and
 * SequenceStore, or borrows the ones already active when a trigger body runs. It sends each row
 * through a TableWriter, fires before/after row triggers around each write and collects RETURNING
 * rows. Only the outermost statement flushes sequences and finishes the scope. The insert-side
 * trigger sets travel through _rowTriggers, which RunInsert sets and restores around each insert.
 */
using TalleLin.Catalog;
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

namespace TalleLin.Engine;

/// <summary>
/// Prepared INSERT / UPDATE / DELETE statements. <see cref="RunDml(PreparedDml, ExecutionContext)"/> applies
/// the resulting row changes through <see cref="TableWriter"/>.
/// </summary>
internal sealed partial class DravonixSession
{
    // ------- preparation -------

    private PreparedDml PrepareInsert(Binder binder, InsertStatement insert, string? alias)
    {
        // The same prepare step serves INSERT, INSERT OR IGNORE / OR REPLACE and the ON CONFLICT
        // forms.
        var resolved = ResolveTarget(binder, insert.Table, alias);
        TableInfo table = resolved.Table;
        // targets[i] is the table ordinal that receives the i-th supplied value. VALUES rows,
        // SELECT columns and the runtime value buffer are all indexed by position in this list.
        List<int> targets = [];
        if (insert.Columns.Count > 0)
        {
            foreach (string name in insert.Columns)
            {
                int ordinal = TargetOrdinal(table, name, insert.Position);
                // Naming a column twice, as in INSERT INTO t(a, a), is rejected before any value
                // is bound.
                if (targets.Contains(ordinal))
                {
                    throw SqlErrors.At(insert.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlDuplicateAssignment, name);
                }
                targets.Add(ordinal);
            }
        }
        else if (!insert.DefaultValues)
        {
            // With no column list, every non-generated column is a target, in table order. With
            // DEFAULT VALUES, targets stays empty and each row gets only what NewRow and Prepare
            // supply.
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (!table.Columns[i].IsGenerated) targets.Add(i);
            }
        }

        var values = new List<Evaluator[]>();
        PlanNode? select = null;
        if (insert.Values is not null)
        {
            // The VALUES scope has no table sources, so value expressions cannot refer to columns.
            // At run time they are evaluated against an empty row.
            var scope = new Scope(null) { Clause = "VALUES" };
            foreach (IReadOnlyList<SqlExpression> row in insert.Values)
            {
                // Every row must match the target count. For example, INSERT INTO t(a, b) VALUES
                // (1) fails with 2 expected and 1 given.
                if (row.Count != targets.Count)
                {
                    throw SqlErrors.At(insert.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlInsertValueCount, table.Name, targets.Count, row.Count);
                }
                var compiledRow = new Evaluator[row.Count];
                for (int i = 0; i < row.Count; i++)
                {
                    BoundExpression value = binder.Bind(row[i], scope);
                    RequireAssignable(value, table, targets[i]);
                    compiledRow[i] = Planner.Compile(value);
                }
                values.Add(compiledRow);
            }
        }
        else if (insert.Select is not null)
        {
            // The query gets a fresh, parentless scope, so it cannot see the insert target.
            BoundQuery query = binder.BindQuery(insert.Select, new Scope(null));
            if (query.Columns.Count != targets.Count)
            {
                throw SqlErrors.At(insert.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlInsertValueCount, table.Name, targets.Count, query.Columns.Count);
            }
            for (int i = 0; i < targets.Count; i++)
            {
                DravonixType source = query.Columns[i].ValueType;
                // Checks each query column's static type against the target column's type before
                // planning. The ordinal guard skips targets beyond the declared column list.
                if (targets[i] < table.Columns.Count && !Execution.Assignment.IsAssignable(source, table.Columns[targets[i]].Type.Type))
                {
                    ColumnInfo target = table.Columns[targets[i]];
                    throw SqlErrors.At(insert.Position, SqlErrorCode.TypeMismatch, EngineMessages.TypeMismatch, ColumnType.SqlName(source), target.Name, target.Type.ToSql());
                }
            }
            select = binder.Planner.PlanQuery(query);
        }

        HashSet<int>? conflictTarget = null;
        var assignments = new List<(int Ordinal, Evaluator Value)>();
        Evaluator? upsertWhere = null;
        UpsertClause? upsert = insert.OnConflict;
        if (upsert is not null)
        {
            if (upsert.TargetColumns.Count > 0)
            {
                // The conflict target is held as a set of ordinals, so column order in ON CONFLICT
                // (b, a) does not matter.
                conflictTarget = [];
                foreach (string name in upsert.TargetColumns)
                {
                    int ordinal = table.GetOrdinal(name);
                    if (ordinal < 0) throw SqlErrors.At(upsert.Position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable, name, table.Name);
                    conflictTarget.Add(ordinal);
                }
                // Rejected at prepare time unless a unique plain index or the rowid column covers
                // exactly these columns.
                if (!IsConflictTarget(resolved, conflictTarget))
                {
                    throw SqlErrors.At(upsert.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlUpsertTarget, string.Join(", ", upsert.TargetColumns), (object)table.Name);
                }
            }
            if (!upsert.DoNothing)
            {
                // EXCLUDED names the source row: the target's columns shifted past it.
                var scope = new Scope(null) { Clause = "ON CONFLICT" };
                // Table columns start at offset 0. The excluded alias starts one past the column
                // count. InsertOne builds the combined row with the rejected row at
                // writer.Target.Width, so these two offsets must agree.
                binder.AddTargetSource(scope, resolved, table.Name, 0);
                binder.AddTargetSource(scope, resolved, "excluded", table.Columns.Count + 1, qualifiedOnly: true);
                assignments = BindAssignments(binder, upsert.Assignments, scope, table);
                // The optional DO UPDATE ... WHERE is compiled against the same combined scope as
                // the assignments.
                upsertWhere = upsert.Where is null ? null : Planner.Compile(binder.BindCondition(upsert.Where, scope, "WHERE"));
            }
        }

        (Evaluator[]? returning, IReadOnlyList<BoundOutputColumn> columns) = BindReturning(binder, insert.Returning, resolved);

        // A conflict-ignoring INSERT behaves as an upsert with no assignments.
        return new PreparedDml
        {
            Alias = alias,
            Table = table,
            Targets = targets.ToArray(),
            Values = values.ToArray(),
            Select = select,
            HasUpsert = upsert is not null || insert.Conflict == InsertConflict.Ignore,
            ConflictTarget = conflictTarget,
            DoNothing = upsert?.DoNothing == true || insert.Conflict == InsertConflict.Ignore,
            Replace = insert.Conflict == InsertConflict.Replace,
            Assignments = assignments.ToArray(),
            UpsertWhere = upsertWhere,
            Returning = returning,
            ReturningColumns = columns,
            Dependencies = TakeDependencies(),
            AttachEpoch = _attachEpoch,
        };
    }

    /// <summary>
    /// True for a unique index that can arbitrate an insert conflict: a plain column index whose
    /// full column set is the conflict target, or — alone among single-column targets — the primary
    /// key, which resolves to the rowid.
    /// </summary>
    private static bool IsConflictTarget(ResolvedTable resolved, HashSet<int> columns)
    {
        TableInfo table = resolved.Table;
        // A one-column target that is the rowid column always qualifies, because rowid uniqueness
        // is inherent. A multi-column set that merely contains the rowid does not qualify here and
        // must match an index instead.
        if (columns.Count == 1 && table.RowIdOrdinal >= 0 && columns.Contains(table.RowIdOrdinal)) return true;
        foreach (IndexInfo index in resolved.Indexes)
        {
            // Partial or expression indexes (not IsPlain) and non-unique indexes never arbitrate,
            // even when their columns match.
            if (index.IsUnique && index.IsPlain && SameColumns(table, index, columns)) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares column sets, ignoring order: the counts must be equal and every index column must
    /// resolve to an ordinal in the set.
    /// </summary>
    private static bool SameColumns(TableInfo table, IndexInfo index, HashSet<int> columns)
    {
        if (index.Columns.Count != columns.Count) return false;
        foreach (IndexColumn column in index.Columns)
        {
            if (!columns.Contains(table.GetOrdinal(column.Name))) return false;
        }
        return true;
    }

    /// <summary>
    /// Binds `SET name = expr [, ...]` assignments with duplicate detection.
    /// </summary>
    private static List<(int Ordinal, Evaluator Value)> BindAssignments(Binder binder, IReadOnlyList<Sql.Ast.Assignment> list, Scope scope, TableInfo table)
    {
        var assignments = new List<(int, Evaluator)>(list.Count);
        var assigned = new HashSet<int>();
        // The clause label is set to SET while binding, then left at WHERE on return. A later
        // BindCondition on the same scope, such as an upsert WHERE, therefore sees the WHERE
        // label.
        scope.Clause = "SET";
        foreach (Sql.Ast.Assignment assignment in list)
        {
            int ordinal = TargetOrdinal(table, assignment.Column, assignment.Position);
            // HashSet.Add returns false on a repeat, so SET a = 1, a = 2 is rejected.
            if (!assigned.Add(ordinal)) throw SqlErrors.At(assignment.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlDuplicateAssignment, assignment.Column);
            // Assignment expressions may not call aggregates: their value must be a per-row scalar.
            if (Binder.ContainsAggregate(assignment.Value))
            {
                throw SqlErrors.At(assignment.Position, SqlErrorCode.AggregateNotAllowed, EngineMessages.SqlAggregateInWhere, "SET");
            }
            BoundExpression value = binder.Bind(assignment.Value, scope);
            // Each value is type-checked against its target column and compiled on its own.
            // Evaluation order at run time follows the SET list.
            RequireAssignable(value, table, ordinal);
            assignments.Add((ordinal, Planner.Compile(value)));
        }
        scope.Clause = "WHERE";
        return assignments;
    }

    private static (Evaluator[]? Exprs, IReadOnlyList<BoundOutputColumn> Columns) BindReturning(Binder binder, IReadOnlyList<SelectItem> items, ResolvedTable resolved, string? name = null)
    {
        // No RETURNING clause gives null evaluators. The runners use that null to skip collecting
        // rows.
        if (items.Count == 0) return (null, Array.Empty<BoundOutputColumn>());
        var scope = new Scope(null);
        // RETURNING sees only the target table, at offset 0, under its alias when given.
        // Evaluators run against the new row for inserts and updates and against the old row for
        // deletes.
        binder.AddTargetSource(scope, resolved, name ?? resolved.Table.Name, 0);
        var columns = new List<BoundOutputColumn>();
        List<BoundExpression> bound = binder.BindProjection(items, scope, columns);
        var exprs = new Evaluator[bound.Count];
        for (int i = 0; i < exprs.Length; i++)
        {
            exprs[i] = Planner.Compile(bound[i]);
        }
        return (exprs, columns);
    }

    private PreparedDml PrepareUpdate(Binder binder, UpdateStatement update, string? alias)
    {
        var resolved = ResolveTarget(binder, update.Table, alias);
        string name = update.Alias ?? resolved.Table.Name;
        var scope = new Scope(null);
        BoundTableSource source = binder.AddTargetSource(scope, resolved, name, 0);
        // WHERE is bound before the SET list. Both see the target at offset 0, and the scan below
        // yields target-width rows for the assignments.
        BoundExpression? predicate = update.Where is null ? null : binder.BindCondition(update.Where, scope, "WHERE");
        List<(int Ordinal, Evaluator Value)> assignments = BindAssignments(binder, update.Assignments, scope, resolved.Table);
        PlanNode plan = binder.PlanTargetScan(source, predicate);
        (Evaluator[]? returning, IReadOnlyList<BoundOutputColumn> columns) = BindReturning(binder, update.Returning, resolved, name);
        // A non-null Source is what marks this as an UPDATE or DELETE in RunDml. IsDelete then
        // picks between the two.
        return new PreparedDml { Alias = alias, Table = resolved.Table, Source = plan, Assignments = assignments.ToArray(), Returning = returning, ReturningColumns = columns, Dependencies = TakeDependencies(), AttachEpoch = _attachEpoch };
    }

    private PreparedDml PrepareDelete(Binder binder, DeleteStatement delete, string? alias)
    {
        var resolved = ResolveTarget(binder, delete.Table, alias);
        string name = delete.Alias ?? resolved.Table.Name;
        var scope = new Scope(null);
        BoundTableSource source = binder.AddTargetSource(scope, resolved, name, 0);
        BoundExpression? predicate = delete.Where is null ? null : binder.BindCondition(delete.Where, scope, "WHERE");
        PlanNode plan = binder.PlanTargetScan(source, predicate);
        (Evaluator[]? returning, IReadOnlyList<BoundOutputColumn> columns) = BindReturning(binder, delete.Returning, resolved, name);
        return new PreparedDml { Alias = alias, Table = resolved.Table, Source = plan, IsDelete = true, Returning = returning, ReturningColumns = columns, Dependencies = TakeDependencies(), AttachEpoch = _attachEpoch };
    }

    // ------- execution -------

    private QueryResult RunDml(PreparedDml prepared, ExecutionContext context)
    {
        // Inside a trigger, the statement joins the outer statement's scope and sequences and runs
        // as nested, so nothing is flushed until the outer statement ends.
        if (context.TriggerDepth > 0 && _activeScope is var (shared, sharedSequences))
        {
            return RunDml(prepared, context, shared, sharedSequences, nested: true);
        }
        // The cached scope and sequence store are reused only when nothing is currently using
        // them. Otherwise, such as a re-entrant call at trigger depth zero, fresh ones are built
        // and dropped afterwards.
        bool direct = !_dmlScopeInUse;
        WriteScope scope;
        SequenceStore sequences;
        if (direct)
        {
            sequences = _dmlSequences ??= new SequenceStore(this);
            // Reset clears state left over from the previous statement before reuse.
            sequences.Reset();
            scope = _dmlScope ??= new WriteScope(context, GetWriteTarget, sequences);
            scope.Reset(context);
            scope.Observer = RowObserver;
            _dmlScopeInUse = true;
        }
        else
        {
            sequences = new SequenceStore(this);
            scope = new WriteScope(context, GetWriteTarget, sequences) { Observer = RowObserver };
        }
        sequences.Scope = scope;
        (WriteScope, SequenceStore)? previous = _activeScope;
        // The active scope is published here so that trigger bodies run through RunDml can find
        // it. The finally block restores the prior value even if the statement throws.
        _activeScope = (scope, sequences);
        try
        {
            return RunDml(prepared, context, scope, sequences, nested: false);
        }
        finally
        {
            _activeScope = previous;
            // The in-use flag is released only by the call that claimed the cached scope.
            if (direct) _dmlScopeInUse = false;
        }
    }

    private QueryResult RunDml(PreparedDml prepared, ExecutionContext context, WriteScope scope, SequenceStore sequences, bool nested)
    {
        TableWriter writer = scope.Writer(GetWriteTarget(prepared.Alias, prepared.Table));
        var returned = prepared.Returning is null ? null : new List<DravonixValue[]>();
        long affected;

        if (prepared.Source is null)
        {
            affected = RunInsert(prepared, writer, context, returned);
        }
        else
        {
            // Target rows are fully read before the first write, so the loop's own deletes and
            // updates do not feed back into the scan.
            List<DravonixValue[]> targets = ReadRows(prepared.Source, writer.Target.Width, context);
            TriggerSet triggers = TriggersFor(prepared.Alias, prepared.Table, prepared.IsDelete ? TriggerEvent.Delete : TriggerEvent.Update);
            // Update triggers receive the SET ordinals. The list is built only when some trigger
            // exists.
            List<int>? assigned = triggers.IsEmpty ? null : AssignedOrdinals(prepared);
            affected = 0;
            foreach (DravonixValue[] old in targets)
            {
                context.ThrowIfCancelled();
                if (prepared.IsDelete)
                {
                    // A before trigger that returns false skips this row. The row is not written,
                    // not returned and not counted.
                    if (triggers.Before.Count > 0 && !FireTriggers(triggers.Before, old, null, null, context)) continue;
                    writer.Delete(old);
                    Return(prepared, old, returned, context);
                    if (triggers.After.Count > 0) FireTriggers(triggers.After, old, null, null, context);
                    affected++;
                    continue;
                }

                // Assignments read the old row and write into a clone. For example, SET a = b, b =
                // a swaps the two values, because both right-hand sides see the original row.
                DravonixValue[] replacement = (DravonixValue[])old.Clone();
                foreach ((int ordinal, Evaluator value) in prepared.Assignments)
                {
                    replacement[ordinal] = value(old, context);
                }
                if (triggers.Before.Count > 0 && !FireTriggers(triggers.Before, old, replacement, assigned, context)) continue;
                writer.Update(old, replacement);
                Return(prepared, replacement, returned, context);
                if (triggers.After.Count > 0) FireTriggers(triggers.After, old, replacement, assigned, context);
                affected++;
            }
        }

        // A trigger body runs as a nested statement: its writes share this scope and are flushed
        // once, by the outer statement, together with their sequence advancement.
        if (nested)
        {
            return returned is null ? QueryResult.Empty(affected) : new QueryResult(prepared.ReturningColumns, returned, affected);
        }
        // Sequences are flushed before the scope finishes.
        sequences.Flush();
        scope.Finish();
        return returned is null ? QueryResult.Empty(affected) : new QueryResult(prepared.ReturningColumns, returned, affected);
    }

    /// <summary>
    /// Evaluates each RETURNING expression against the given row, adding one output row per write.
    /// </summary>
    private static void Return(PreparedDml prepared, DravonixValue[] row, List<DravonixValue[]>? returned, ExecutionContext context)
    {
        if (returned is null) return;
        var values = new DravonixValue[prepared.Returning!.Length];
        for (int i = 0; i < values.Length; i++) values[i] = prepared.Returning[i](row, context);
        returned.Add(values);
    }

    /// <summary>
    /// Each batch row is copied into a new array of the requested width, so stored rows stay
    /// independent of the batch's storage. When width is less than plan.Width, trailing slots are
    /// dropped.
    /// </summary>
    private static List<DravonixValue[]> ReadRows(PlanNode plan, int width, ExecutionContext context)
    {
        var rows = new List<DravonixValue[]>();
        using Operator op = plan.Open(context);
        var batch = new RowBatch(plan.Width);
        while (op.Next(batch))
        {
            for (int r = 0; r < batch.Count; r++)
            {
                var row = new DravonixValue[width];
                Array.Copy(batch[r], row, width);
                rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>UPDATE triggers receive the columns the SET list names — the column reference,
    /// not whether its value changed.</summary>
    private static List<int> AssignedOrdinals(PreparedDml prepared)
    {
        var values = new List<int>(prepared.Assignments.Length);
        foreach ((int ordinal, _) in prepared.Assignments) values.Add(ordinal);
        return values;
    }

    private long RunInsert(PreparedDml prepared, TableWriter writer, ExecutionContext context, List<DravonixValue[]>? returned)
    {
        TriggerSet insertTriggers = TriggersFor(prepared.Alias, prepared.Table, TriggerEvent.Insert);
        // Update triggers matter only when a conflict can become an update, meaning an upsert with
        // assignments.
        TriggerSet updateTriggers = prepared.HasUpsert && !prepared.DoNothing
            ? TriggersFor(prepared.Alias, prepared.Table, TriggerEvent.Update) : TriggerSet.None;
        (TriggerSet, TriggerSet, List<int>?)? saved = _rowTriggers;
        // Null means no row triggers, which lets InsertOne skip every trigger check. The prior
        // value is restored in finally, so an insert issued from a trigger body cannot leave its
        // trigger sets behind for the outer insert.
        _rowTriggers = insertTriggers.IsEmpty && updateTriggers.IsEmpty ? null
            : (insertTriggers, updateTriggers, updateTriggers.IsEmpty ? null : AssignedOrdinals(prepared));
        try { return RunInsertCore(prepared, writer, context, returned); }
        finally { _rowTriggers = saved; }
    }

    private long RunInsertCore(PreparedDml prepared, TableWriter writer, ExecutionContext context, List<DravonixValue[]>? returned)
    {
        long affected = 0;
        if (prepared.Select is not null)
        {
            // SELECT rows are materialized at exactly the target count, then inserted one by one.
            foreach (DravonixValue[] row in ReadRows(prepared.Select, prepared.Targets.Length, context))
            {
                affected += InsertOne(prepared, writer, row, context, returned);
            }
            return affected;
        }

        // One reusable value buffer: InsertOne copies it into the writer's new row,
        // so no per-row `new DravonixValue[]` is needed.
        if (prepared.Values.Length == 0)
        {
            // DEFAULT VALUES has no value rows. It inserts a single row with nothing copied in.
            affected += InsertOne(prepared, writer, Array.Empty<DravonixValue>(), context, returned);
            return affected;
        }
        // The buffer is cached on the prepared statement and sized to the target count. Every
        // VALUES row overwrites all of its slots before use.
        DravonixValue[] values = prepared.ValueBuffer ??= new DravonixValue[prepared.Targets.Length];
        foreach (Evaluator[] row in prepared.Values)
        {
            for (int i = 0; i < row.Length; i++) values[i] = row[i](Array.Empty<DravonixValue>(), context);
            affected += InsertOne(prepared, writer, values, context, returned);
        }
        return affected;
    }

    private int InsertOne(PreparedDml prepared, TableWriter writer, DravonixValue[] values, ExecutionContext context, List<DravonixValue[]>? returned)
    {
        // Cancellation is checked once per candidate row, before any work on it.
        context.ThrowIfCancelled();
        // Only the assigned columns are copied into the new row.
        DravonixValue[] row = writer.NewRow();
        for (int i = 0; i < values.Length; i++) row[prepared.Targets[i]] = values[i];
        // Prepare runs before conflict detection, so the probe sees the row as it will be stored.
        writer.Prepare(row, isInsert: true);
        (TriggerSet Insert, TriggerSet Update, List<int>? Assigned)? triggers = _rowTriggers;

        if (prepared.HasUpsert)
        {
            // This probe happens only for upsert or ignore statements. A plain insert that
            // conflicts is left to the writer's own insert.
            if (writer.FindConflict(row, null, out IndexTarget? conflictIndex, out long conflictRowId))
            {
                // A conflict on an index other than the named ON CONFLICT target is still an
                // error. For example, a statement with ON CONFLICT(a) that collides on a unique
                // index over b throws.
                if (!Matches(prepared, writer, conflictIndex))
                {
                    throw writer.ConflictError(conflictIndex, row);
                }
                if (prepared.DoNothing) return 0;

                DravonixValue[] existing = writer.Read(conflictRowId);
                int width = writer.Target.Width;
                // Assignments are indexed against the target row, and `excluded` reads the rejected one.
                var combined = new DravonixValue[width * 2];
                existing.CopyTo(combined, 0);
                row.CopyTo(combined, width);
                if (prepared.UpsertWhere is not null)
                {
                    DravonixValue keep = prepared.UpsertWhere(combined, context);
                    // A NULL or false DO UPDATE WHERE leaves the existing row untouched and counts
                    // 0.
                    if (keep.IsNull || !keep.AsBoolean()) return 0;
                }

                DravonixValue[] replacement = (DravonixValue[])existing.Clone();
                foreach ((int ordinal, Evaluator value) in prepared.Assignments)
                {
                    replacement[ordinal] = value(combined, context);
                }
                // Upsert updates fire UPDATE triggers, not INSERT triggers. A before trigger
                // returning false cancels the update.
                if (triggers is { Update.Before.Count: > 0 } && !FireTriggers(triggers.Value.Update.Before, existing, replacement, triggers.Value.Assigned, context))
                {
                    return 0;
                }
                writer.Update(existing, replacement);
                Return(prepared, replacement, returned, context);
                if (triggers is { Update.After.Count: > 0 }) FireTriggers(triggers.Value.Update.After, existing, replacement, triggers.Value.Assigned, context);
                return 1;
            }
        }

        // Reached for plain inserts and for upserts that found no conflict. Insert before triggers
        // see only the new row.
        if (triggers is { Insert.Before.Count: > 0 } && !FireTriggers(triggers.Value.Insert.Before, null, row, null, context))
        {
            return 0;
        }
        if (prepared.Replace)
        {
            // Conflicting rows are removed, then the insert goes through.
            while (writer.FindConflict(row, null, out IndexTarget? _, out long doomed))
            {
                writer.Delete(writer.Read(doomed));
            }
        }
        writer.Insert(row);
        // The last insert rowid is set on every successful insert. It is read from the row after
        // Insert, so any value filled in during the insert is what gets recorded.
        context.LastInsertRowId = row[writer.Target.RowIdSlot].AsInt64();
        Return(prepared, row, returned, context);
        if (triggers is { Insert.After.Count: > 0 }) FireTriggers(triggers.Value.Insert.After, null, row, null, context);
        return 1;
    }

    /// <summary>True if the conflicting index is the one the ON CONFLICT target names.</summary>
    private static bool Matches(PreparedDml prepared, TableWriter writer, IndexTarget? index)
    {
        // No named target means any conflict qualifies, which covers both DO NOTHING without
        // columns and INSERT OR IGNORE.
        if (prepared.ConflictTarget is null) return true;
        TableInfo table = writer.Target.Table;
        // A null index means the rowid itself collided. That matches only a target made of the
        // single rowid column. Otherwise the index's column set must equal the target set.
        return index is null
            ? table.RowIdOrdinal >= 0 && prepared.ConflictTarget.Count == 1 && prepared.ConflictTarget.Contains(table.RowIdOrdinal)
            : SameColumns(table, index.Index, prepared.ConflictTarget);
    }
}
