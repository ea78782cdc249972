/*
 * Turns parsed SQL into bound trees and plans. Each query gets a Scope of named sources whose
 * slots follow one another at running offsets, and expressions bind against that scope, walking
 * out through parent scopes for correlated columns. Every derived table, view, CTE and subquery is
 * bound into its own BoundQuery and planned before its columns enter the enclosing scope. Binder
 * state follows the recursion: the CTE chain, the view and subquery depth counters and the last
 * core's output names are saved and restored around nested binds, and table bindings are cached
 * per TableInfo instance. Aggregate and window calls are registered on the scope and replaced by
 * column references to their slots.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Engine;
using TalleLin.Functions;
using TalleLin.Planning.Bound;
using TalleLin.Planning.Logical;
using TalleLin.Planning.Physical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Binding;

/// <summary>Binds parsed statements to scopes, types and collations.</summary>
internal sealed partial class Binder
{
    /// <summary>The source below every binder — it resolves nothing, so virtual table definitions can be bound.</summary>
    private sealed class NoTables : ISchemaResolver
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every binder built for type inference.
        /// </summary>
        public static readonly NoTables Instance = new();
        /// <summary>
        /// Every lookup misses, so any table named in an expression bound through this resolver
        /// fails to resolve.
        /// </summary>
        public ResolvedTable? FindTable(string? schema, string name, SourcePosition position) => null;
    }

    /// <summary>One CTE in scope, linked to the ones defined before it.</summary>
    private sealed class CteEntry(CommonTableExpression definition, CteEntry? next, bool recursive)
    {
        /// <summary>The definition spelled in the statement.</summary>
        public CommonTableExpression Definition { get; } = definition;
        /// <summary>The CTE this one shadows.</summary>
        public CteEntry? Next { get; } = next;
        /// <summary>Whether this CTE is <c>WITH RECURSIVE</c>.</summary>
        public bool Recursive { get; } = recursive;
        /// <summary>The working table of the recursive step being bound, or <c>null</c> outside one.</summary>
        public RecursiveWork? Working { get; set; }
    }

    /// <summary>The working table a recursive CTE reads during its step, and how often the step read it.</summary>
    private sealed class RecursiveWork(WorkingTableNode node, IReadOnlyList<BoundOutputColumn> columns, int depth)
    {
        /// <summary>The placeholder node the step's references are bound to.</summary>
        public WorkingTableNode Node { get; } = node;
        /// <summary>The CTE's columns.</summary>
        public IReadOnlyList<BoundOutputColumn> Columns { get; } = columns;
        /// <summary>Subquery depth at which the step runs; references at any other depth are rejected.</summary>
        public int Depth { get; } = depth;
        /// <summary>References bound so far — a step may read its CTE once.</summary>
        public int Uses { get; set; }
    }

    /// <summary>Deepest chain of view definitions.</summary>
    private const int MaxViewDepth = 32;

    /// <summary>
    /// Source of tables and views. BindFrom asks it for both before ResolveTable chooses which
    /// error to report.
    /// </summary>
    private readonly ISchemaResolver _resolver;
    /// <summary>
    /// Every derived source, CTE body and subquery is planned through this instance as soon as it
    /// is bound.
    /// </summary>
    private readonly Planner _planner;
    /// <summary>
    /// Keyed by TableInfo object identity, not by name. A table reached twice in one statement
    /// reuses its bound generated columns, defaults, checks and indexes instead of binding them
    /// again.
    /// </summary>
    private readonly Dictionary<TableInfo, TableBinding> _tables = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Incremented for each bound subquery, so every BoundSubquery made by this binder gets a
    /// distinct Id.
    /// </summary>
    private int _nextSubqueryId;
    /// <summary>
    /// Number of view bodies being bound right now. It is checked against MaxViewDepth, so views
    /// defined through one another stop with an error instead of recursing without end.
    /// </summary>
    private int _viewDepth;
    /// <summary>
    /// Head of the linked list of visible CTEs. BindQuery pushes onto it, and every method that
    /// changes it restores the saved head in a finally block.
    /// </summary>
    private CteEntry? _ctes;
    /// <summary>
    /// How many subqueries deep the current bind is. A recursive CTE's step compares it with the
    /// depth recorded in its RecursiveWork.
    /// </summary>
    private int _subqueryDepth;
    /// <summary>
    /// Output names of the core bound most recently. BindCore writes them last and OutputColumns
    /// reads them, so OutputColumns must run right after the first operand's BindCore, before any
    /// compound operand overwrites them.
    /// </summary>
    private List<string> _names = [];

    public Binder(ISchemaResolver resolver, Planner planner)
    {
        _resolver = resolver;
        _planner = planner;
    }

    /// <summary>The planner, shared with nested queries.</summary>
    public Planner Planner => _planner;

    /// <summary>Resolves a table, reporting a missing table or a reference to a view.</summary>
    public ResolvedTable ResolveTable(ObjectName name)
    {
        // Tables are tried first, so a table hides a view of the same name. The view lookup only
        // chooses which of the two errors is raised.
        var resolved = _resolver.FindTable(name.Schema, name.Name, name.Position);
        if (resolved is not null) return resolved;
        if (_resolver.FindView(name.Schema, name.Name, name.Position) is not null)
            throw SqlErrors.At(name.Position, SqlErrorCode.NotAllowedHere, EngineMessages.SqlViewReadOnly, name.Name);
        throw SqlErrors.At(name.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, name.Name);
    }

    /// <summary>The columns a table contributes to scopes.</summary>
    public static List<ScopeColumn> ScopeColumns(TableInfo table)
    {
        var columns = new List<ScopeColumn>(table.Columns.Count);
        foreach (var column in table.Columns)
        {
            // Only text columns keep their declared collation; every other type compares as
            // binary. A rowid alias counts as not null even without a NOT NULL constraint, and
            // BaseTable lets OutputColumns report where the column came from.
            columns.Add(new ScopeColumn(column.Name, column.Type.Type, column.Type,
                column.Type.Type == DravonixType.Text ? column.Collation : CollationKind.Binary,
                column.NotNull || column.IsRowIdAlias) { BaseTable = table.Name });
        }
        return columns;
    }

    /// <summary>Binds a table's generated definitions over a scope of its own columns, each assignment-checked.</summary>
    public TableBinding BindTable(ResolvedTable resolved)
    {
        var table = resolved.Table;
        // A cached binding is returned as is, so every reference to the table in this binder
        // shares the same bound expressions.
        if (_tables.TryGetValue(table, out var cached)) return cached;
        // The scope has no parent and holds only this table's columns at offset zero, so generated
        // columns, checks and index expressions can name only sibling columns.
        var scope = new Scope(null);
        scope.Sources.Add(new ScopeSource(table.Name, resolved.DatabaseAlias, ScopeColumns(table), 0, table.Columns.Count, null));
        // Both arrays are indexed by column ordinal. An entry stays null for a column with no
        // generated definition or no default.
        var generated = new BoundExpression[table.Columns.Count];
        var defaults = new BoundExpression[table.Columns.Count];
        // Defaults bind in a scope with no sources, so a default that names a column fails as
        // column not found. A bare niladic function name still binds.
        var emptyScope = new Scope(null);
        for (var i = 0; i < table.Columns.Count; i++)
        {
            var column = table.Columns[i];
            if (column.Generated is not null)
            {
                // A generated definition may read other columns, and its result must be assignable
                // to the column's own type.
                generated[i] = Bind(column.Generated, scope);
                RequireAssignable(generated[i], column);
            }
            if (column.DefaultValue is not null)
            {
                defaults[i] = Bind(column.DefaultValue, emptyScope);
                RequireAssignable(defaults[i], column);
            }
        }

        // Each CHECK must bind as a boolean or NULL-typed condition over the same one-row scope;
        // the clause name CHECK appears in its errors.
        var checks = new List<(CheckConstraintInfo, BoundExpression)>(table.Checks.Count);
        foreach (var check in table.Checks)
            checks.Add((check, BindCondition(check.Expression, scope, "CHECK")));

        // The width passed on is one more than the column count; index signatures are formatted
        // against it.
        var indexes = new List<IndexBinding>(resolved.Indexes.Count);
        foreach (var index in resolved.Indexes)
            indexes.Add(BindIndex(index, scope, table.Columns.Count + 1));

        var bound = new TableBinding(generated, defaults, checks) { Indexes = indexes };
        // Stored only after every definition has bound. A failure leaves nothing cached, so the
        // next reference binds again and reports the same error.
        _tables[table] = bound;
        return bound;
    }

    /// <summary>Binds an index's expressions over one row of its table. The row has no subqueries: an index is kept current row by row.</summary>
    private IndexBinding BindIndex(IndexInfo index, Scope scope, int width)
    {
        var keys = new BoundExpression[index.Columns.Count];
        var columns = new string[index.Columns.Count];
        // Errors raised while binding the keys name CREATE INDEX. The finally block always sets
        // WHERE afterwards, whatever the clause was before.
        scope.Clause = "CREATE INDEX";
        try
        {
            for (var i = 0; i < keys.Length; i++)
            {
                var expression = index.Columns[i].Expression;
                // A plain column key has no expression, so its entries in keys and columns stay
                // null.
                if (expression is null) continue;
                keys[i] = RequireIndexable(Bind(expression, scope), expression.Position);
                // Each expression key also gets a textual signature, formatted at depth zero over
                // a row of the given width and stored next to the bound key.
                columns[i] = BoundFormatter.Signature(keys[i], 0, width);
            }
            BoundExpression? where = null;
            var conjuncts = new List<string>();
            if (index.Where is { } predicate)
            {
                where = RequireIndexable(BindCondition(predicate, scope, "WHERE"), predicate.Position);
                foreach (var conjunct in Conjuncts(where))
                    conjuncts.Add(BoundFormatter.Signature(conjunct, 0, width) ?? string.Empty);
            }
            return new IndexBinding(index, keys, where) { ColumnSignatures = columns, PredicateSignatures = conjuncts };
        }
        finally { scope.Clause = "WHERE"; }
    }

    /// <summary>An index key may use no subquery, no parameter, no outer column and no non-deterministic function, which would no longer describe the entry.</summary>
    private static BoundExpression RequireIndexable(BoundExpression bound, SourcePosition position)
    {
        // Walks every node of the bound tree. The first subquery, parameter, non-deterministic
        // call or column bound to an outer scope (depth above zero) rejects the whole expression
        // at the given position.
        foreach (var node in BoundWalker.All(bound))
        {
            if (node is BoundSubquery or BoundParameter
                || node is BoundCall { Function.Deterministic: false }
                || node is BoundColumn { Depth: > 0 })
                throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlIndexExpressionInvalid);
        }
        return bound;
    }

    /// <summary>The conditions a conjunction is made of; any other expression is yielded alone.</summary>
    internal static IEnumerable<BoundExpression> Conjuncts(BoundExpression condition)
    {
        // Flattens nested ANDs depth first, left before right: (a AND b) AND c yields a, b, c. An
        // OR, or an AND nested under an OR, is yielded whole.
        if (condition is BoundBinary { Operator: BinaryOperator.And } and_)
        {
            foreach (var left in Conjuncts(and_.Left)) yield return left;
            foreach (var right in Conjuncts(and_.Right)) yield return right;
        }
        else yield return condition;
    }

    /// <summary>Rejects a value the column cannot receive under the shared assignment rule.</summary>
    public static void RequireAssignable(BoundExpression value, ColumnInfo column)
    {
        // Only type classes are compared, through the shared Assignment rule. The error reports
        // the value's type, the column name and the column's full declared type.
        if (!Execution.Assignment.IsAssignable(value.Type, column.Type.Type))
            throw SqlErrors.At(value.Position, SqlErrorCode.TypeMismatch, EngineMessages.TypeMismatch,
                ColumnType.SqlName(value.Type), column.Name, column.Type.ToSql());
    }

    /// <summary>Infers a <c>GENERATED ALWAYS AS</c> column's declared type from its definition, bound over the table's columns with generated ones typed NULL. <c>null</c> when the definition's type is NULL.</summary>
    public static ColumnType? InferGeneratedType(SqlExpression expression, IReadOnlyList<ColumnInfo> columns)
    {
        var scope = new Scope(null);
        // Generated columns are typed NULL here, so a definition that reads another generated
        // column still binds, with a NULL-typed operand in that place.
        var scoped = new List<ScopeColumn>(columns.Count);
        foreach (var column in columns)
            scoped.Add(new ScopeColumn(column.Name, column.IsGenerated ? DravonixType.Null : column.Type.Type,
                column.Type, column.Collation, column.NotNull));
        // The qualifier t only names this one-off scope. The generated column's real table is not
        // resolved.
        scope.Sources.Add(new ScopeSource("t", null, scoped, 0, columns.Count, null));
        // A new Binder over NoTables shares no CTEs, depth counters or cache with any running
        // bind, and any table named in a subquery fails to resolve.
        var bound = new Binder(NoTables.Instance, new Planner()).Bind(expression, scope);
        // A declared type, as from a CAST, a column or min and max, wins. Otherwise the type class
        // is mapped to a column type, and a NULL-typed result returns null.
        return bound.Type == DravonixType.Null ? null : bound.DeclaredType ?? BoundTypes.Of(bound.Type);
    }

    /// <summary>Finds a CTE in scope by name; the innermost wins.</summary>
    private CteEntry? FindCte(string name)
    {
        // Walks from the newest entry, so an inner WITH hides an outer CTE of the same name. Names
        // compare case-insensitively.
        for (var entry = _ctes; entry is not null; entry = entry.Next)
            if (entry.Definition.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return entry;
        return null;
    }

    /// <summary>Whether the CTE's body — its last arm — names itself, which makes it <c>WITH RECURSIVE</c> whatever the clause says.</summary>
    private static bool IsRecursive(CommonTableExpression cte)
    {
        var select = cte.Select;
        // Only the last compound arm is inspected, and only when it joins by UNION or UNION ALL. A
        // self-reference anywhere else leaves the CTE non-recursive, and its own name is then
        // looked up past the CTE itself.
        return select.Compound.Count > 0
            && select.Compound[^1].Operator is CompoundOperator.Union or CompoundOperator.UnionAll
            && SqlDependencies.Objects(select.Compound[^1].Select).Contains(cte.Name);
    }

    /// <summary>Binds a reference to a CTE. A recursive CTE's self-reference resolves to its working table; anything else is bound fresh, so every reference plans its own definition.</summary>
    private BoundDerivedSource BindCte(CteEntry entry, TableReference reference, Scope scope,
        List<BoundSource> sources, ref int offset)
    {
        // Without an alias, the CTE's own name qualifies its columns in the enclosing scope.
        var alias = reference.Alias ?? entry.Definition.Name;
        if (entry.Working is { } work)
        {
            // The self-reference must be bound at the same subquery depth as the step. A reference
            // from inside a subquery of the step is rejected.
            if (_subqueryDepth != work.Depth)
                throw SqlErrors.At(reference.Position, SqlErrorCode.InvalidClause,
                    EngineMessages.SqlCteRecursiveSubquery, entry.Definition.Name);
            // Uses counts self-references during the step, and a second one is rejected, so the
            // step reads the working table at most once.
            if (++work.Uses > 1)
                throw SqlErrors.At(reference.Position, SqlErrorCode.InvalidClause,
                    EngineMessages.SqlCteRecursiveShape, entry.Definition.Name);
            // Every step reference binds to the one WorkingTableNode that BindRecursive later
            // hands to PlanRecursive.
            return AddDerived(alias, work.Node, work.Columns, reference.Position, scope, sources, ref offset);
        }

        // The current chain is saved and restored in the finally block, because the body is bound
        // against a shorter chain.
        var outer = _ctes;
        try
        {
            // A CTE sees the CTEs defined before it, never itself.
            _ctes = entry.Next;
            if (entry.Recursive)
            {
                var (plan, columns) = BindRecursive(entry);
                return AddDerived(alias, plan, columns, reference.Position, scope, sources, ref offset);
            }
            // The body starts from a parent-less scope, so it cannot read columns of the query
            // that references the CTE.
            var bound = BindQuery(entry.Definition.Select, new Scope(null));
            // A column list renames only the outputs the enclosing scope sees. The plan is built
            // from the query as bound.
            var renamedColumns = Rename(entry.Definition, bound.Columns);
            return AddDerived(alias, _planner.PlanQuery(bound), renamedColumns, reference.Position, scope, sources, ref offset);
        }
        finally { _ctes = outer; }
    }

    /// <summary>Binds <c>WITH RECURSIVE</c>: the anchor, the step over the working table, and the recombination. The two arms' shape is verified here.</summary>
    private (PlanNode Plan, IReadOnlyList<BoundOutputColumn> Columns) BindRecursive(CteEntry entry)
    {
        var definition = entry.Definition;
        var select = definition.Select;
        // A WITH inside the recursive body and an ORDER BY on it are refused before anything is
        // bound.
        if (select.With is not null)
            throw SqlErrors.At(select.With.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported,
                EngineMessages.SqlFeatureRecursiveWith);
        if (select.OrderBy.Count > 0)
            throw SqlErrors.At(select.OrderBy[0].Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported,
                EngineMessages.SqlFeatureRecursiveOrderBy);

        // The last arm is the step. The first core together with every earlier arm forms the
        // anchor.
        var step = select.Compound[^1];
        var anchorParts = new List<CompoundPart>(select.Compound.Count - 1);
        for (var i = 0; i < select.Compound.Count - 1; i++) anchorParts.Add(select.Compound[i]);
        // The anchor copies the first core's clauses and the earlier arms but not LIMIT or OFFSET.
        // Those are bound below for the whole recursive result.
        var anchor = new SelectStatement(select.Position)
        {
            Distinct = select.Distinct, Columns = select.Columns, From = select.From, Where = select.Where,
            GroupBy = select.GroupBy, Having = select.Having, Compound = anchorParts
        };
        // Only the step may name the CTE; a self-reference anywhere in the anchor is an error.
        if (SqlDependencies.Objects(anchor).Contains(definition.Name))
            throw SqlErrors.At(definition.Position, SqlErrorCode.InvalidClause,
                EngineMessages.SqlCteRecursiveAnchor, definition.Name);

        // BindCte has already set _ctes to entry.Next, so the anchor sees earlier CTEs but not
        // this one.
        var anchorQuery = BindQuery(anchor, new Scope(null));
        // The anchor's outputs, renamed by any column list, fix the CTE's column names and types.
        // The step is checked against them.
        var columns = Rename(definition, anchorQuery.Columns);
        var anchorPlan = _planner.PlanQuery(anchorQuery);

        // The current subquery depth is recorded, so only references bound at this same depth
        // count as the step's own.
        var work = new RecursiveWork(new WorkingTableNode { Name = definition.Name, Columns = columns.Count }, columns, _subqueryDepth);
        // For the step, this entry goes back on the chain with Working set, so its name resolves
        // to the working table. The finally block clears Working and restores the chain to
        // entry.Next even when binding fails.
        entry.Working = work;
        _ctes = entry;
        BoundSelectCore stepCore;
        // BindCore reads only the single core of the step's select, not its compound arms, LIMIT
        // or OFFSET, and binds no ORDER BY terms.
        try { stepCore = BindCore(step.Select, new Scope(null), [], out _); }
        finally { entry.Working = null; _ctes = entry.Next; }
        // A step that never read the working table is rejected, because the CTE does not have the
        // recursive shape.
        if (work.Uses == 0)
            throw SqlErrors.At(step.Position, SqlErrorCode.InvalidClause,
                EngineMessages.SqlCteRecursiveShape, definition.Name);
        // Aggregates and window functions in the step are rejected. The check follows binding
        // because only the bound core reports them.
        if (stepCore.IsAggregate || stepCore.Windows is not null)
            throw SqlErrors.At(step.Position, SqlErrorCode.InvalidClause,
                EngineMessages.SqlCteRecursiveAggregate, definition.Name);

        var name = OperatorName(step.Operator);
        // The step must have as many visible columns as the anchor. The message names the
        // operator, for example UNION ALL.
        if (stepCore.VisibleCount != columns.Count)
            throw SqlErrors.At(step.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlCompoundColumns, name, columns.Count, stepCore.VisibleCount);
        for (var i = 0; i < columns.Count; i++)
        {
            var target = columns[i].ValueType;
            var source = stepCore.Projections[i].Type;
            // A NULL type on either side passes. Otherwise the common type of the anchor column
            // and the step column must be the anchor's own type, so a step whose type would widen
            // the anchor column is rejected, naming the CTE, column and both types.
            if (source != target && source != DravonixType.Null && target != DravonixType.Null
                && FunctionTypes.Common(name, target, source, stepCore.Projections[i].Position) != target)
                throw SqlErrors.At(stepCore.Projections[i].Position, SqlErrorCode.TypeMismatch,
                    EngineMessages.SqlCteRecursiveType, definition.Name, columns[i].Name,
                    ColumnType.SqlName(target), ColumnType.SqlName(source));
        }

        // LIMIT and OFFSET apply to the whole recursive result and bind with no columns in scope.
        var limit = select.Limit is null ? null : BindLimit(select.Limit, new Scope(null), "LIMIT");
        var offset = select.Offset is null ? null : BindLimit(select.Offset, new Scope(null), "OFFSET");
        // The flag is true when the step joins by UNION rather than UNION ALL.
        return (_planner.PlanRecursive(anchorPlan, stepCore, columns, work.Node,
            step.Operator == CompoundOperator.Union, limit, offset), columns);
    }

    /// <summary>The CTE's column names: its own list when it has one, otherwise its query's.</summary>
    private static List<BoundOutputColumn> Rename(CommonTableExpression definition, IReadOnlyList<BoundOutputColumn> outputs)
    {
        var names = definition.Columns;
        var renamed = new List<BoundOutputColumn>(outputs.Count);
        // A column list must match the output count exactly, and an empty list keeps the query's
        // names. Only Name changes in each copy; types and collations carry over.
        if (names.Count > 0 && names.Count != outputs.Count)
            throw SqlErrors.At(definition.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlCteColumnCount,
                definition.Name, names.Count, outputs.Count);
        for (var i = 0; i < outputs.Count; i++)
            renamed.Add(names.Count > 0 ? outputs[i] with { Name = names[i] } : outputs[i]);
        return renamed;
    }

    /// <summary>Adds a derived source baked as a planned query, resolving later references to one of its columns by its name.</summary>
    private static BoundDerivedSource AddDerived(string name, PlanNode plan, IReadOnlyList<BoundOutputColumn> outputs,
        SourcePosition position, Scope scope, List<BoundSource> sources, ref int offset)
    {
        // The name is checked before anything is added, so a duplicate leaves the scope and the
        // source list unchanged.
        RequireUniqueName(scope, name, position);
        var source = new BoundDerivedSource { Name = name, Plan = plan, Columns = outputs, Offset = offset };
        var scoped = new List<ScopeColumn>(outputs.Count);
        foreach (var column in outputs)
            scoped.Add(new ScopeColumn(column.Name, column.ValueType, column.Type, column.Collation, false)
                { BaseTable = column.BaseTable });
        // A rowid slot of -1 gives the source no rowid, unlike base tables, which pass their
        // column count.
        scope.Sources.Add(new ScopeSource(name, null, scoped, offset, -1, source));
        sources.Add(source);
        // The running offset moves past this source's width, so the next source's slots follow it
        // in the same row.
        offset += source.Width;
        return source;
    }

    /// <summary>Adds one target table to a scope with every slot marked used; its virtual columns carry their bound definitions.</summary>
    public BoundTableSource AddTargetSource(Scope scope, ResolvedTable resolved, string name, int offset,
        bool qualifiedOnly = false)
    {
        // Binding goes through the cache, giving the target its defaults, indexes and generated
        // definitions.
        var bound = BindTable(resolved);
        var virtualColumns = new List<(int Slot, BoundExpression Value)>();
        // Only columns marked virtual are listed with their bound definitions; other generated
        // columns are not.
        for (var i = 0; i < resolved.Table.Columns.Count; i++)
            if (resolved.Table.Columns[i].IsVirtual) virtualColumns.Add((i, bound.Generated[i]));
        var source = new BoundTableSource { Name = name, Resolved = resolved, Offset = offset,
            VirtualColumns = virtualColumns, Defaults = bound.Defaults, Indexes = bound.Indexes };
        // Every slot of the target is marked used, rowid included, so each column is read from the
        // target's rows.
        for (var i = 0; i < source.Width; i++) source.Used.Add(i);
        // QualifiedOnly hides this source from unqualified names; TryFind skips it for those.
        scope.Sources.Add(new ScopeSource(name, resolved.DatabaseAlias, ScopeColumns(resolved.Table), offset, resolved.Table.Columns.Count, source)
            { QualifiedOnly = qualifiedOnly });
        return source;
    }

    /// <summary>The query that scans every slot of one target, its rowid included, under the given condition.</summary>
    public PlanNode PlanTargetScan(BoundTableSource source, BoundExpression? where)
    {
        var projections = new List<BoundExpression>(source.Width);
        var columns = new List<BoundOutputColumn>(source.Width);
        var table = source.Table;
        // One projection per slot, in order. The slot equal to RowIdSlot reads as an INTEGER named
        // rowid, and every other slot as its column with the column's type class.
        for (var i = 0; i < source.Width; i++)
        {
            var type = i == source.RowIdSlot ? DravonixType.Integer : table.Columns[i].Type.Type;
            var name = i == source.RowIdSlot ? "rowid" : table.Columns[i].Name;
            // Ordinals are absolute, the source offset plus the slot, the same numbering
            // MakeColumn uses.
            projections.Add(new BoundColumn(SourcePosition.Start, source.Offset + i, type, name));
            // Output columns use binary collation whatever the column's own collation.
            columns.Add(new BoundOutputColumn(name, BoundTypes.Of(type), CollationKind.Binary));
        }
        // The target is the core's only source, and VisibleCount covers every projection, so
        // nothing is hidden.
        var core = new BoundSelectCore
        {
            From = source, Sources = [source], Where = where, Projections = projections, VisibleCount = projections.Count
        };
        return _planner.PlanQuery(new BoundQuery { First = core, Columns = columns });
    }

    /// <summary>Binds <c>RETURNING</c>: star or expression projections, with no aggregates. Adds the output columns and returns the projections.</summary>
    public List<BoundExpression> BindProjection(IReadOnlyList<SelectItem> items, Scope scope, List<BoundOutputColumn> columns)
    {
        var projections = new List<BoundExpression>();
        var names = new List<string>();
        // Errors raised while binding these items name RETURNING as their clause.
        scope.Clause = "RETURNING";
        foreach (var item in items)
        {
            if (item.IsStar) { ExpandStar(item, scope, projections, names); continue; }
            // Aggregates are rejected on the unbound expression, before any column is bound, with
            // the aggregate-in-clause message naming RETURNING.
            if (ContainsAggregate(item.Expression!))
                throw SqlErrors.At(item.Position, SqlErrorCode.AggregateNotAllowed, EngineMessages.SqlAggregateInWhere, "RETURNING");
            projections.Add(Bind(item.Expression!, scope));
            // Without an alias, a bare column keeps its name and any other expression its
            // formatted SQL.
            names.Add(item.Alias ?? NameOf(item.Expression!));
        }
        // Output columns are built after all items, pairing projections and names by index. Star
        // expansion adds to both lists, so they stay aligned.
        for (var i = 0; i < projections.Count; i++)
            columns.Add(new BoundOutputColumn(names[i], projections[i].ResultType, projections[i].Collation) { ValueType = projections[i].Type });
        return projections;
    }

    /// <summary>Binds an expression in a scope.</summary>
    public BoundExpression Bind(SqlExpression expression, Scope scope)
    {
        // Raises InsufficientExecutionStackException before recursing into a deeply nested
        // expression, rather than overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // Aggregate mode applies only outside aggregate arguments. Inside one, and in every
        // non-aggregated scope, the plain per-row binder is used.
        if (scope.Mode != ScopeMode.Aggregated || scope.InAggregateArgument)
            return BindNode(expression, scope);
        return BindAggregated(expression, scope);
    }

    /// <summary>Binds a row condition, requiring a boolean or <c>NULL</c> type.</summary>
    public BoundExpression BindCondition(SqlExpression expression, Scope scope, string clause)
    {
        // The clause name is saved and restored even on failure, so errors inside name this clause
        // and the caller's clause is unaffected.
        var previous = scope.Clause;
        scope.Clause = clause;
        try
        {
            var bound = Bind(expression, scope);
            RequireBoolean(bound);
            return bound;
        }
        finally { scope.Clause = previous; }
    }

    /// <summary>Rejects a row condition that cannot be a boolean: every other class is a type error, text included.</summary>
    private static void RequireBoolean(BoundExpression bound)
    {
        // A NULL-typed condition passes. Every other class, text and numbers included, fails with
        // the boolean error.
        if (bound.Type != DravonixType.Null && bound.Type != DravonixType.Boolean)
            throw SqlBoolean.NotBoolean(bound.Type, bound.Position);
    }

    /// <summary>Binds one node by its kind.</summary>
    private BoundExpression BindNode(SqlExpression expression, Scope scope)
    {
        switch (expression)
        {
            // Each case dispatches by node kind. The binders it calls use Bind for their children,
            // so the aggregate-mode check runs again at every level.
            case LiteralExpression literal:
                return new BoundLiteral(literal.Position, literal.Value);
            case ParameterExpression parameter:
                return new BoundParameter(parameter.Position, parameter.Name);
            case ColumnExpression column:
                return BindColumn(column, scope);
            case UnaryExpression unary:
                return BindUnary(unary, scope);
            case BinaryExpression binary:
                return BindBinary(binary, scope);
            case LikeExpression like:
                return BindLike(like, scope);
            case BetweenExpression between:
                return BindBetween(between, scope);
            case InExpression @in:
                return BindIn(@in, scope);
            case IsNullExpression isNull:
                // IS NULL accepts an operand of any type, so no type check is needed.
                return new BoundIsNull(isNull.Position, Bind(isNull.Operand, scope), isNull.Negated);
            case CaseExpression @case:
                return BindCase(@case, scope);
            case CastExpression cast:
                return BindCast(cast, scope);
            case CollateExpression collate:
                return BindCollate(collate, scope);
            case FunctionCallExpression call:
                return BindCall(call, scope);
            case SubqueryExpression sub:
                // Scalar and EXISTS subqueries carry no operand and are never negated here; only
                // IN passes those.
                return BindSubquery(sub.Subquery, scope, SubqueryKind.Scalar, null, false, sub.Position);
            case ExistsExpression exists:
                return BindSubquery(exists.Subquery, scope, SubqueryKind.Exists, null, false, exists.Position);
            default:
                // An unknown node kind is an internal error, not a SQL error.
                throw new InvalidOperationException(expression.GetType().Name);
        }
    }

    /// <summary>Binds a node in aggregate mode: group keys and aggregates become whole subtrees.</summary>
    private BoundExpression BindAggregated(SqlExpression expression, Scope scope)
    {
        // Reached only from Bind in aggregated mode, where BindCore has always set Aggregation.
        var aggregation = scope.Aggregation!;

        // A window call checks its own arguments.
        if (expression is FunctionCallExpression windowCall && windowCall.Over is not null)
            return BindWindowCall(windowCall, scope);

        if (expression is FunctionCallExpression call && IsAggregate(call)) return BindAggregateCall(call, scope);

        // A constant needs no grouping and must be accepted as a subtree everywhere, HAVING included.
        if (expression is LiteralExpression or ParameterExpression)
            return BindNode(expression, scope);

        // A subtree with no aggregate, window or subquery that matches a key references that key.
        if (aggregation.Keys.Count > 0 || expression is ColumnExpression)
        {
            // Matching a key is tried only for expressions free of aggregates, windows and
            // subqueries. A key such as a + b then matches the projection a + b as a whole.
            if (!ContainsAggregate(expression) && !ContainsWindow(expression))
            {
                if (!SqlAstWalker.Any(expression, SqlAstWalker.IsSubquery, out _))
                {
                    // With the flag set, nested Bind calls take the plain path, so the subtree
                    // binds over input rows exactly as the keys were bound and can be compared
                    // with them.
                    scope.InAggregateArgument = true;
                    BoundExpression bound;
                    try { bound = BindNode(expression, scope); }
                    finally { scope.InAggregateArgument = false; }
                    for (var i = 0; i < aggregation.Keys.Count; i++)
                    {
                        // Keys are compared structurally, and the first equal key wins. With GROUP
                        // BY a, b, for example, the projection b becomes a reference to slot 1.
                        if (BoundWalker.Same(bound, aggregation.Keys[i]))
                            return KeyReference(aggregation.Keys[i], i, expression.Position);
                    }
                    // A bare column of this query that is no key is ungrouped; an outer query's column is not.
                    if (expression is ColumnExpression column)
                    {
                        // Anything other than a local column is returned as bound: a column of an
                        // outer query, checked in BindColumn, or a bare name that bound as a
                        // niladic function.
                        if (bound is not BoundColumn { Depth: 0 })
                            return bound;
                        throw SqlErrors.At(column.Position, SqlErrorCode.NotGrouped, EngineMessages.SqlNotGrouped, column.Column);
                    }
                }
            }
        }

        // Everything else recurses, and each column leaf is checked on its own.
        return BindNode(expression, scope);
    }

    /// <summary>A reference to the key computed earlier in the row, carrying the key's own collation and type, and keeping the name the expression had there so errors inside still talk about it.</summary>
    private static BoundColumn KeyReference(BoundExpression key, int index, SourcePosition position) =>
        new(position, index, key.Type, key is BoundColumn name ? name.Name : "?", 0)
        { Collation = key.Collation, CollationStrength = key.CollationStrength, DeclaredType = key.DeclaredType };

    /// <summary>Binds an aggregate call against the enclosing selection: the argument over the input rows, and the call as one output column.</summary>
    private BoundExpression BindAggregateCall(FunctionCallExpression call, Scope scope)
    {
        // Rejected where no aggregation was set up, as in WHERE or ON, or inside another
        // aggregate's argument. The message names either the current clause or the nesting.
        if (scope.Aggregation is null || scope.InAggregateArgument)
            throw SqlErrors.At(call.Position, SqlErrorCode.AggregateNotAllowed,
                scope.InAggregateArgument ? EngineMessages.SqlAggregateNested
                    : string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlAggregateInWhere, scope.Clause));

        // The result is ignored because both callers reach here only after IsAggregate succeeded
        // for the same name, argument count and star.
        FunctionRegistry.TryGetAggregate(call.Name, call.Arguments.Count, call.Star, out var kind);
        // Expected argument counts: none for count(*), one or two for group_concat, one otherwise.
        // A value of -1 marks a group_concat count outside that range.
        var expected = kind switch
        {
            AggregateKind.CountStar => 0,
            AggregateKind.GroupConcat => call.Arguments.Count is 1 or 2 ? call.Arguments.Count : -1,
            _ => 1
        };
        // For group_concat the message reports 2 as the expected count, so group_concat with three
        // arguments reports 2 expected and 3 given.
        if (expected < 0 || call.Arguments.Count != expected)
            throw SqlErrors.At(call.Position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlArgumentCount, call.Name,
                kind == AggregateKind.GroupConcat ? 2 : expected, call.Arguments.Count);

        BoundExpression? argument = null, separator = null;
        // Arguments bind with InAggregateArgument set, so they see input rows rather than group
        // keys and a nested aggregate is rejected. The flag is cleared in the finally block.
        scope.InAggregateArgument = true;
        try
        {
            if (call.Arguments.Count > 0) argument = Bind(call.Arguments[0], scope);
            if (call.Arguments.Count > 1)
            {
                separator = Bind(call.Arguments[1], scope);
                // The separator must pass FunctionTypes.Require's text check, which reports a
                // failure against argument index 1.
                FunctionTypes.Require(call.Name, new[] { argument!, separator }, 1, separator.Type == DravonixType.Text, EngineMessages.SqlExpectedText);
            }
        }
        finally { scope.InAggregateArgument = false; }

        // With no argument, as in count(*), the value type is NULL.
        var valueType = argument?.Type ?? DravonixType.Null;
        ColumnType? declared = null;
        DravonixType resultType;
        switch (kind)
        {
            case AggregateKind.CountStar or AggregateKind.Count:
                resultType = DravonixType.Integer;
                break;
            // sum keeps its argument's type once RequireNumeric has rejected non-numeric input.
            case AggregateKind.Sum:
                FunctionTypes.RequireNumeric(call.Name, [argument], 0);
                resultType = valueType;
                break;
            case AggregateKind.Avg:
                FunctionTypes.RequireNumeric(call.Name, [argument], 0);
                // avg over REAL stays REAL and over NULL stays NULL; any other numeric class
                // yields DECIMAL, so avg of an INTEGER column is typed DECIMAL.
                resultType = valueType == DravonixType.Real ? DravonixType.Real : valueType == DravonixType.Null ? DravonixType.Null : DravonixType.Decimal;
                break;
            case AggregateKind.Min or AggregateKind.Max:
                // min and max return one of their input values, so they keep its type and declared
                // type.
                resultType = valueType;
                declared = argument!.DeclaredType;
                break;
            default:
                // Any other kind, such as group_concat, is typed TEXT.
                resultType = DravonixType.Text;
                break;
        }
        // The aggregate takes its argument's collation, or binary when there is no argument.
        var aggregate = new BoundAggregate(kind, argument, call.Distinct, resultType, argument?.Collation ?? CollationKind.Binary)
        { Separator = separator, DeclaredType = declared };
        // Aggregation.Add registers the aggregate and returns the slot the call is replaced by: a
        // depth-zero column named after the function.
        var slot = scope.Aggregation.Add(aggregate);
        // min/max return an argument, so they carry its collation and strength, not just its collation.
        return new BoundColumn(call.Position, slot, resultType, call.Name)
        {
            Collation = kind is AggregateKind.Min or AggregateKind.Max ? aggregate.Collation : CollationKind.Binary,
            CollationStrength = kind is AggregateKind.Min or AggregateKind.Max ? argument!.CollationStrength : CollationStrength.None,
            DeclaredType = declared
        };
    }

    /// <summary>Whether a call spells an aggregate rather than a scalar or window function.</summary>
    private static bool IsAggregate(FunctionCallExpression call) =>
        call.Over is null && FunctionRegistry.TryGetAggregate(call.Name, call.Arguments.Count, call.Star, out _);

    /// <summary>Whether an expression contains an aggregate call at some level.</summary>
    public static bool ContainsAggregate(SqlExpression expression) =>
        SqlAstWalker.Any(expression, e => e is FunctionCallExpression call && IsAggregate(call), out _);

    /// <summary>Binds a column, walking outward to the first scope that resolves it.</summary>
    private BoundExpression BindColumn(ColumnExpression column, Scope scope)
    {
        // Scopes are tried innermost first. Depth counts the parent links followed, so a column of
        // the immediately enclosing query has depth 1.
        var current = scope;
        var depth = 0;
        while (current is not null)
        {
            if (TryFind(column, current, out var source, out var local))
            {
                // The slot is marked used in its bound source so that column is read. Scopes built
                // only for checking have no bound source and are skipped.
                source.Source?.Used.Add(local);
                var bound = MakeColumn(source, local, column.Position, depth);
                // A local column needs no correlation bookkeeping.
                if (depth == 0) return bound;
                // Every scope from the current one up to, but not including, the resolving scope
                // is marked correlated. At depth 2, for example, the subquery's scope and its
                // parent are both marked.
                Scope? up = scope;
                for (var level = 0; level < depth; level++)
                {
                    up!.Correlated = true;
                    up = up.Parent;
                }
                // When the resolving query is aggregated and not inside an aggregate argument, the
                // outer column must equal one of its group keys. The reference then points at that
                // key's slot at the same depth.
                if (current.Mode == ScopeMode.Aggregated && !current.InAggregateArgument)
                {
                    // An outer column read from an aggregated query must be one of that query's group keys.
                    var unqualified = MakeColumn(source, local, column.Position, 0);
                    // The match uses a depth-zero copy because the keys were bound in their own
                    // scope, where the column had depth zero.
                    for (var i = 0; i < current.Aggregation!.Keys.Count; i++)
                        if (BoundWalker.Same(unqualified, current.Aggregation.Keys[i]))
                        {
                            var key = current.Aggregation.Keys[i];
                            return new BoundColumn(column.Position, i, key.Type, column.Column, depth)
                            { Collation = key.Collation, CollationStrength = key.CollationStrength, DeclaredType = key.DeclaredType };
                        }
                    throw SqlErrors.At(column.Position, SqlErrorCode.NotGrouped, EngineMessages.SqlNotGrouped, column.Column);
                }
                return bound;
            }
            current = current.Parent;
            depth++;
        }
        // A bare name that is no column may be a niladic function.
        if (column.Table is null && FunctionRegistry.TryGetNiladic(column.Column, out var niladic))
            return new BoundCall(column.Position, niladic, [], niladic.Typer(niladic.Name, Array.Empty<BoundExpression>(), column.Position));
        // A column in any enclosing scope wins over a niladic function of the same name. The error
        // includes the qualifier when one was written, as in t.x.
        var name = column.Table is null ? column.Column : column.Table + "." + column.Column;
        throw SqlErrors.At(column.Position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotFound, name);
    }

    /// <summary>Builds the bound column for a scope match, keeping its collation, strength and declared type.</summary>
    private static BoundColumn MakeColumn(ScopeSource source, int local, SourcePosition position, int depth)
    {
        // The rowid slot reads as a NOT NULL INTEGER named rowid; it has no entry in the source's
        // columns.
        if (local == source.RowIdSlot)
            return new BoundColumn(position, source.Offset + local, DravonixType.Integer, "rowid", depth) { NotNull = true };
        var scoped = source.Columns[local];
        // Text columns get column collation strength; every other type carries binary strength.
        return new BoundColumn(position, source.Offset + local, scoped.Type, scoped.Name, depth)
        { Collation = scoped.Collation, CollationStrength = scoped.Type == DravonixType.Text ? CollationStrength.Column : CollationStrength.Binary,
            DeclaredType = scoped.Declared, NotNull = scoped.NotNull };
    }

    /// <summary>Finds a column within one scope, rejecting a name matched by two sources unless one of the matches is a <c>rowid</c>.</summary>
    private static bool TryFind(ColumnExpression column, Scope scope, out ScopeSource found, out int local)
    {
        // found stays null until a match. The out values are meaningful only when true is
        // returned.
        found = null!;
        local = -1;
        foreach (var source in scope.Sources)
        {
            // Sources added as qualified only are invisible to bare names.
            if (column.Table is null && source.QualifiedOnly) continue;
            // A qualified name must match the source name, and a written schema must match the
            // source's schema, both case-insensitively.
            if (column.Table is not null
                && (!source.Name.Equals(column.Table, StringComparison.OrdinalIgnoreCase)
                    || column.Schema is not null && !string.Equals(source.Schema, column.Schema, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Find gives the name's slot in this source, or a negative value when absent.
            var slot = source.Find(column.Column);
            if (slot < 0) continue;
            if (found is not null)
            {
                // A real column wins over another source's rowid.
                if (slot == source.RowIdSlot && local != found.RowIdSlot) continue;
                // When the earlier match was a rowid and this one is a real column, the real
                // column replaces it.
                if (local == found.RowIdSlot && slot != source.RowIdSlot)
                {
                    found = source;
                    local = slot;
                    continue;
                }
                // Two real columns of the same name in different sources, or two rowids, are
                // ambiguous; the error names both sources.
                throw SqlErrors.At(column.Position, SqlErrorCode.AmbiguousColumn, EngineMessages.SqlColumnAmbiguous, column.Column, found.Name, source.Name);
            }
            found = source;
            local = slot;
        }
        return found is not null;
    }

    /// <summary>Binds a unary operator.</summary>
    private BoundExpression BindUnary(UnaryExpression unary, Scope scope)
    {
        var operand = Bind(unary.Operand, scope);
        // NOT requires a boolean or NULL-typed operand and always yields BOOLEAN, even over a
        // NULL-typed operand.
        if (unary.Operator == UnaryOperator.Not)
        {
            RequireBoolean(operand);
            return new BoundUnary(unary.Position, UnaryOperator.Not, operand, DravonixType.Boolean);
        }
        // Only numbers and NULL take a sign.
        if (operand.Type != DravonixType.Null && !ValueOps.IsNumeric(operand.Type))
        {
            var op = unary.Operator == UnaryOperator.Negate ? "-" : "+";
            throw SqlErrors.At(unary.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlOperatorType, op, ColumnType.SqlName(operand.Type));
        }
        // A sign keeps the operand's type, NULL included.
        return new BoundUnary(unary.Position, unary.Operator, operand, operand.Type);
    }

    /// <summary>Binds a binary operator: comparison collation, concatenation collation, and numeric or boolean operator types.</summary>
    private BoundExpression BindBinary(BinaryExpression binary, Scope scope)
    {
        // Both operands bind before any operator check, so an error inside either side is raised
        // before a type mismatch between them.
        var left = Bind(binary.Left, scope);
        var right = Bind(binary.Right, scope);
        switch (binary.Operator)
        {
            case BinaryOperator.Or or BinaryOperator.And:
                RequireBoolean(left);
                RequireBoolean(right);
                return new BoundBinary(binary.Position, binary.Operator, left, right, DravonixType.Boolean);
            case BinaryOperator.Concat:
            {
                // Concatenation accepts operands of any type and yields TEXT. Its collation and
                // strength are combined from both sides and passed on to whatever uses the result.
                var (collation, strength) = BoundTypes.Combine(left, right);
                return new BoundBinary(binary.Position, binary.Operator, left, right, DravonixType.Text) { Collation = collation, CollationStrength = strength };
            }
            case BinaryOperator.Equal or BinaryOperator.NotEqual or BinaryOperator.Less
                or BinaryOperator.LessOrEqual or BinaryOperator.Greater or BinaryOperator.GreaterOrEqual:
            {
                RequireComparable(left, right, binary.Position);
                // The combined collation is stored only as the comparison's collation; the BOOLEAN
                // result carries none of its own.
                var collation = BoundTypes.Combine(left, right).Collation;
                return new BoundBinary(binary.Position, binary.Operator, left, right, DravonixType.Boolean) { CompareCollation = collation };
            }
            default:
            {
                // The symbol is used only in the error message, and every operator not listed is
                // reported as %.
                var op = binary.Operator switch { BinaryOperator.Add => "+", BinaryOperator.Subtract => "-", BinaryOperator.Multiply => "*", BinaryOperator.Divide => "/", _ => "%" };
                // Arithmetic accepts only numeric or NULL-typed operands.
                if ((left.Type != DravonixType.Null && !ValueOps.IsNumeric(left.Type)) || (right.Type != DravonixType.Null && !ValueOps.IsNumeric(right.Type)))
                    throw SqlErrors.At(binary.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlOperatorTypes, op, ColumnType.SqlName(left.Type), ColumnType.SqlName(right.Type));
                // A NULL-typed operand makes the result NULL-typed. Otherwise ValueOps chooses the
                // numeric result class for the pair.
                var type = left.Type == DravonixType.Null || right.Type == DravonixType.Null ? DravonixType.Null : ValueOps.NumericResult(left.Type, right.Type);
                return new BoundBinary(binary.Position, binary.Operator, left, right, type);
            }
        }
    }

    /// <summary>Rejects comparing two types that do not compare.</summary>
    private static void RequireComparable(BoundExpression left, BoundExpression right, SourcePosition position)
    {
        if (!ValueOps.Comparable(left.Type, right.Type))
            throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlCannotCompare, ColumnType.SqlName(left.Type), ColumnType.SqlName(right.Type));
    }

    /// <summary>Rejects a non-text operand of LIKE or ESCAPE.</summary>
    private static void RequireText(BoundExpression expression, string what)
    {
        // A NULL type passes. The what argument names the operator in the message.
        if (expression.Type != DravonixType.Null && expression.Type != DravonixType.Text)
            throw SqlErrors.At(expression.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlOperatorType, what, ColumnType.SqlName(expression.Type));
    }

    /// <summary>Binds a LIKE expression.</summary>
    private BoundExpression BindLike(LikeExpression like, Scope scope)
    {
        var operand = Bind(like.Operand, scope);
        var pattern = Bind(like.Pattern, scope);
        var escape = like.Escape is null ? null : Bind(like.Escape, scope);
        RequireText(operand, "LIKE");
        RequireText(pattern, "LIKE");
        // The escape is checked only after all three operands have bound.
        if (escape is not null) RequireText(escape, "ESCAPE");
        // Only the collation combined from operand and pattern is kept; the escape's collation and
        // the combined strength are dropped.
        var (collation, _) = BoundTypes.Combine(operand, pattern);
        return new BoundLike(like.Position, operand, pattern, escape, like.Negated, collation);
    }

    /// <summary>Binds a BETWEEN expression.</summary>
    private BoundExpression BindBetween(BetweenExpression between, Scope scope)
    {
        var operand = Bind(between.Operand, scope);
        var low = Bind(between.Low, scope);
        var high = Bind(between.High, scope);
        RequireComparable(operand, low, between.Position);
        RequireComparable(operand, high, between.Position);
        // Collation comes from operand and low first. High overrides it only through an explicit
        // COLLATE and only when the first pair is not already explicit, so x BETWEEN a AND b
        // COLLATE c compares with c unless x or a was explicit.
        var (collation, strength) = BoundTypes.Combine(operand, low);
        if (strength != CollationStrength.Explicit && high.CollationStrength == CollationStrength.Explicit)
            collation = high.Collation;
        return new BoundBetween(between.Position, operand, low, high, between.Negated, collation);
    }

    /// <summary>Binds an IN over a value list or a subquery.</summary>
    private BoundExpression BindIn(InExpression inExpression, Scope scope)
    {
        if (inExpression.Subquery is not null)
        {
            // The operand binds in the outer scope before the subquery. BindSubquery then works
            // out the comparison collation.
            var operand = Bind(inExpression.Operand, scope);
            return BindSubquery(inExpression.Subquery, scope, SubqueryKind.In, operand, inExpression.Negated, inExpression.Position);
        }
        var bound = Bind(inExpression.Operand, scope);
        var values = new List<BoundExpression>(inExpression.Values.Count);
        // Collation starts as the operand's. The first value with an explicit COLLATE takes over,
        // and later explicit values are ignored because strength is then Explicit.
        var collation = bound.Collation;
        var strength = bound.CollationStrength;
        foreach (var value in inExpression.Values)
        {
            var item = Bind(value, scope);
            // Each value must be comparable with the operand, and a failure is reported at the
            // value's own position.
            RequireComparable(bound, item, item.Position);
            if (strength != CollationStrength.Explicit && item.CollationStrength == CollationStrength.Explicit)
                (collation, strength) = (item.Collation, CollationStrength.Explicit);
            values.Add(item);
        }
        // A binary-strength result compares as binary whatever collation kind was recorded.
        return new BoundInList(inExpression.Position, bound, values, inExpression.Negated, strength == CollationStrength.Binary ? CollationKind.Binary : collation);
    }

    /// <summary>Binds a CASE expression and checks the types of its results fit one type.</summary>
    private BoundExpression BindCase(CaseExpression @case, Scope scope)
    {
        // With an operand (simple CASE), each WHEN must compare with it. Without one (searched
        // CASE), each WHEN must be a boolean condition.
        var operand = @case.Operand is null ? null : Bind(@case.Operand, scope);
        var whens = new List<(BoundExpression When, BoundExpression Then)>(@case.Whens.Count);
        var results = new List<BoundExpression>();
        // The comparison collation starts as the operand's, and each WHEN with an explicit COLLATE
        // replaces it, so the last such WHEN wins.
        var collation = operand?.Collation ?? CollationKind.Binary;
        foreach (var branch in @case.Whens)
        {
            var when = Bind(branch.When, scope);
            if (operand is null) RequireBoolean(when);
            else
            {
                RequireComparable(operand, when, when.Position);
                if (when.CollationStrength == CollationStrength.Explicit) collation = when.Collation;
            }
            var then = Bind(branch.Then, scope);
            whens.Add((when, then));
            results.Add(then);
        }
        var @else = @case.Else is null ? null : Bind(@case.Else, scope);
        if (@else is not null) results.Add(@else);
        // The result type is the common type of all THEN branches and the ELSE; WHEN values play
        // no part.
        var result = FunctionTypes.Common("CASE", results);
        return new BoundCase(@case.Position, operand, whens, @else, result) { CompareCollation = collation };
    }

    /// <summary>Binds a CAST, requiring a conversion the operand's type allows.</summary>
    private BoundExpression BindCast(CastExpression cast, Scope scope)
    {
        var operand = Bind(cast.Operand, scope);
        // A NULL operand casts to any type.
        if (operand.Type != DravonixType.Null && !ValueOps.CanCast(operand.Type, cast.Type.Type))
            throw SqlErrors.At(cast.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlCastInvalid, ColumnType.SqlName(operand.Type), cast.Type.ToSql());
        // The target type becomes the declared type, so the full target type, not just its class,
        // goes with the value.
        return new BoundCast(cast.Position, operand, cast.Type, cast.Type.Type) { DeclaredType = cast.Type };
    }

    /// <summary>Binds <c>COLLATE</c>, requiring a text operand.</summary>
    private BoundExpression BindCollate(CollateExpression collate, Scope scope)
    {
        var operand = Bind(collate.Operand, scope);
        if (operand.Type != DravonixType.Null && operand.Type != DravonixType.Text)
            throw SqlErrors.At(collate.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlCollateExpressionNotText, ColumnType.SqlName(operand.Type));
        // COLLATE keeps the operand's type and declared type and only sets the collation, with
        // explicit strength, which the IN, BETWEEN and CASE rules here let win.
        return new BoundCollate(collate.Position, operand, collate.Collation, CollationStrength.Explicit)
        { Collation = collate.Collation, CollationStrength = CollationStrength.Explicit, DeclaredType = operand.DeclaredType };
    }

    /// <summary>Binds a function call: window and aggregate calls go their own way, scalar functions are checked for their argument count. Unknown names, <c>*</c> and <c>DISTINCT</c> in a scalar call are rejected.</summary>
    private BoundExpression BindCall(FunctionCallExpression call, Scope scope)
    {
        // A call with OVER always binds as a window call.
        if (call.Over is not null) return BindWindowCall(call, scope);
        // Names that IsWindowOnly accepts are rejected without OVER, before aggregate or scalar
        // lookup.
        if (IsWindowOnly(call.Name))
            throw SqlErrors.At(call.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlWindowNeedsOver, call.Name);
        if (IsAggregate(call)) return BindAggregateCall(call, scope);
        // Scalar lookup is by name only. A star or DISTINCT makes even a known scalar name report
        // as unknown, with (*) appended for a star.
        if (!FunctionRegistry.TryGetScalar(call.Name, out var function) || call.Star || call.Distinct)
            throw SqlErrors.At(call.Position, SqlErrorCode.UnknownFunction, EngineMessages.SqlUnknownFunction, call.Name + (call.Star ? "(*)" : string.Empty));
        var count = call.Arguments.Count;
        if (count < function.MinArguments || count > function.MaxArguments)
        {
            // A range message is used when the function takes a variable number of arguments, and
            // a maximum of int.MaxValue prints as N: a function taking 1 to N arguments called
            // with none reports 1, N and 0.
            throw function.MinArguments != function.MaxArguments
                ? SqlErrors.At(call.Position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlArgumentCountRange,
                    function.Name, function.MinArguments, function.MaxArguments == int.MaxValue ? "N" : (object)function.MaxArguments, count)
                : SqlErrors.At(call.Position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlArgumentCount,
                    function.Name, function.MinArguments, count);
        }
        var arguments = new List<BoundExpression>(count);
        foreach (var argument in call.Arguments) arguments.Add(Bind(argument, scope));
        // The function's typer checks the bound arguments and returns the result type.
        var result = function.Typer(function.Name, arguments, call.Position);
        return new BoundCall(call.Position, function, arguments, result);
    }

    /// <summary>Binds a subquery into its own plan tree, in a scope nested in the enclosing one.</summary>
    private BoundExpression BindSubquery(SelectStatement select, Scope scope, SubqueryKind kind, BoundExpression? operand, bool negated, SourcePosition position)
    {
        // The subquery's scope has the current scope as parent, so its columns can reach outer
        // columns; doing so marks it correlated.
        var subqueryScope = new Scope(scope);
        // Depth is raised only while the subquery binds and lowered again in the finally block.
        _subqueryDepth++;
        BoundQuery bound;
        try { bound = BindQuery(select, subqueryScope); }
        finally { _subqueryDepth--; }
        // Scalar and IN subqueries must return exactly one column; EXISTS may return any number.
        if (kind != SubqueryKind.Exists && bound.Columns.Count != 1)
            throw SqlErrors.At(position, SqlErrorCode.SubqueryShape, EngineMessages.SqlSubqueryColumns, bound.Columns.Count);
        var plan = _planner.PlanQuery(bound);
        var first = kind == SubqueryKind.Exists ? null : bound.Columns[0];
        // EXISTS has no first column, so its column type is NULL.
        var columnType = first?.ValueType ?? DravonixType.Null;
        // A scalar subquery takes its column's value type; IN and EXISTS are BOOLEAN.
        var resultType = kind == SubqueryKind.Scalar ? columnType : DravonixType.Boolean;
        var compare = CollationKind.Binary;
        if (kind == SubqueryKind.In)
        {
            // The operand is checked for comparability against a column of the subquery's output
            // type.
            RequireComparable(operand!, new BoundColumn(position, 0, columnType, first!.Name), position);
            var strength = columnType == DravonixType.Text ? CollationStrength.Column : CollationStrength.Binary;
            // The operand's collation wins when it is explicit or column strength, then the
            // subquery column's when it is text, else binary. For name IN (SELECT label ...),
            // name's collation is used when name is a text column.
            compare = operand!.CollationStrength == CollationStrength.Explicit ? operand.Collation
                : operand.CollationStrength == CollationStrength.Column ? operand.Collation
                : strength == CollationStrength.Column ? first.Collation : CollationKind.Binary;
        }
        // Ids are taken when binding finishes, so a nested subquery, which finishes first, gets
        // the lower Id. IsCorrelated comes from the nested scope's flag.
        return new BoundSubquery(position, kind, plan, resultType)
        {
            Id = _nextSubqueryId++,
            Operand = operand, Negated = negated, CompareCollation = compare, IsCorrelated = subqueryScope.Correlated,
            ColumnType = columnType,
            Collation = kind == SubqueryKind.Scalar ? first!.Collation : CollationKind.Binary,
            CollationStrength = (kind == SubqueryKind.Scalar && columnType == DravonixType.Text) ? CollationStrength.Column : CollationStrength.Binary,
            DeclaredType = kind == SubqueryKind.Scalar ? first!.Type : null
        };
    }

    /// <summary>Binds a query: its common table expressions first, so the rest of the query can name them.</summary>
    public BoundQuery BindQuery(SelectStatement select, Scope scope)
    {
        // Without WITH, the chain is left untouched.
        if (select.With is null) return BindQueryBody(select, scope);
        var outer = _ctes;
        try
        {
            // All CTEs are pushed in order before the body binds. BindCte later narrows the chain
            // to each CTE's predecessors while binding that CTE.
            foreach (var cte in select.With.Tables)
                _ctes = new CteEntry(cte, _ctes, IsRecursive(cte));
            return BindQueryBody(select, scope);
        }
        finally { _ctes = outer; }
    }

    /// <summary>Binds a query's first operand and its compound operands and resolves ordering by output position or expression.</summary>
    private BoundQuery BindQueryBody(SelectStatement select, Scope scope)
    {
        // Only a simple query's ORDER BY binds inside the core, where it may use input columns and
        // hidden projections. A compound's ORDER BY waits for the merged outputs.
        var simple = select.Compound.Count == 0;
        var first = BindCore(select, scope, simple ? select.OrderBy : Array.Empty<OrderingTerm>(), out var orderTerms);
        // Must run right after the first BindCore, while _names still holds the first operand's
        // names.
        var columns = OutputColumns(first, scope);

        var compound = new List<BoundCompoundPart>(select.Compound.Count);
        foreach (var part in select.Compound)
        {
            // Each compound arm gets a fresh scope with the same parent as the first, so arms
            // cannot see one another's sources but can still correlate outward.
            var part_scope = new Scope(scope.Parent);
            var core = BindCore(part.Select, part_scope, Array.Empty<OrderingTerm>(), out _);
            // Correlation in any arm marks the whole query as correlated through the first scope.
            if (part_scope.Correlated) scope.Correlated = true;
            if (core.VisibleCount != first.VisibleCount)
                throw SqlErrors.At(part.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlCompoundColumns,
                    OperatorName(part.Operator), first.VisibleCount, core.VisibleCount);
            // Each output column's type is widened to its common type with this arm's projection;
            // names and collations stay the first arm's.
            for (var i = 0; i < columns.Count; i++)
            {
                var merged = FunctionTypes.Common(OperatorName(part.Operator), columns[i].ValueType,
                    core.Projections[i].Type, core.Projections[i].Position);
                if (merged != columns[i].ValueType)
                    columns[i] = columns[i] with { Type = BoundTypes.Of(merged), ValueType = merged };
            }
            compound.Add(new BoundCompoundPart(part.Operator, core));
        }

        if (!simple) orderTerms = CompoundOrder(select.OrderBy, first, columns, scope);
        // LIMIT and OFFSET bind in a scope whose parent is the query's parent, so they see no
        // column of this query but may name an outer one.
        var limitScope = new Scope(scope.Parent);
        return new BoundQuery
        {
            First = first, Compound = compound, Columns = columns, OrderBy = orderTerms,
            Limit = select.Limit is null ? null : BindLimit(select.Limit, limitScope, "LIMIT"),
            Offset = select.Offset is null ? null : BindLimit(select.Offset, limitScope, "OFFSET")
        };
    }

    /// <summary>The display name of a compound operator in diagnostics and row names.</summary>
    private static string OperatorName(CompoundOperator op) => op switch
    {
        CompoundOperator.Union => "UNION",
        CompoundOperator.UnionAll => "UNION ALL",
        CompoundOperator.Except => "EXCEPT",
        _ => "INTERSECT"
    };

    /// <summary>Binds a <c>LIMIT</c> or <c>OFFSET</c>: an integer or <c>NULL</c> expression with no columns of the query.</summary>
    private BoundExpression BindLimit(SqlExpression expression, Scope scope, string clause)
    {
        scope.Clause = clause;
        var bound = Bind(expression, scope);
        // Only INTEGER or NULL-typed expressions are accepted, and the clause name appears in the
        // error.
        if (bound.Type != DravonixType.Null && bound.Type != DravonixType.Integer)
            throw SqlErrors.At(bound.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlLimitType, clause, ColumnType.SqlName(bound.Type));
        return bound;
    }

    /// <summary>The query's output columns: names, types, collations, and the base column of a bare one.</summary>
    private List<BoundOutputColumn> OutputColumns(BoundSelectCore core, Scope scope)
    {
        var outputs = new List<BoundOutputColumn>(core.VisibleCount);
        for (var i = 0; i < core.VisibleCount; i++)
        {
            var projection = core.Projections[i];
            string? table = null, column = null;
            // Base table and column are traced only for a bare local column of a non-aggregated
            // core.
            if (!core.IsAggregate && projection is BoundColumn { Depth: 0 } bare)
            {
                foreach (var source in scope.Sources)
                {
                    // The ordinal is mapped back to the source whose column range covers it.
                    // Derived sources are skipped, as are rowid slots, which lie past the column
                    // range.
                    if (bare.Ordinal < source.Offset || bare.Ordinal >= source.Offset + source.Columns.Count) continue;
                    if (source.Source is not BoundTableSource) continue;
                    table = source.Columns[bare.Ordinal - source.Offset].BaseTable;
                    column = source.Columns[bare.Ordinal - source.Offset].Name;
                }
            }
            // Names come from _names, which the BindCore that produced this core filled last.
            outputs.Add(new BoundOutputColumn(_names[i], projection.ResultType, projection.Collation) { ValueType = projection.Type, BaseTable = table, BaseColumn = column });
        }
        return outputs;
    }

    /// <summary>Binds one compound operand's core. The compound's ORDER BY is resolved by the caller, since it names output columns.</summary>
    private BoundSelectCore BindCore(SelectStatement select, Scope scope, IReadOnlyList<OrderingTerm> orderBy, out List<BoundOrderTerm> orderTerms)
    {
        BoundFrom? from = null;
        var sources = new List<BoundSource>();
        // Offsets start at zero for each core, and all FROM sources share one running offset, so
        // their slots lie side by side in the row.
        if (select.From is not null)
        {
            var offset = 0;
            from = BindFrom(select.From, scope, sources, ref offset);
        }

        // WHERE binds before aggregation is set up, so an aggregate there is rejected.
        var where = select.Where is null ? null : BindCondition(select.Where, scope, "WHERE");

        // The core is aggregated when it has GROUP BY or HAVING, or an aggregate in its select
        // list or ORDER BY terms; SELECT count(*) FROM t, for example, is aggregated with no keys.
        var isAggregate = select.GroupBy.Count > 0 || select.Having is not null;
        foreach (var item in select.Columns) isAggregate |= item.Expression is not null && ContainsAggregate(item.Expression);
        foreach (var term in orderBy) isAggregate |= ContainsAggregate(term.Expression);

        var keys = new List<BoundExpression>(select.GroupBy.Count);
        scope.Clause = "GROUP BY";
        foreach (var key in select.GroupBy)
        {
            // A name that is an output alias and no input column groups by that output; an input column keeps the input.
            var target = GroupByTarget(key, select, scope);
            // An aggregate in a key is rejected, also when it comes through an output alias or an
            // ordinal.
            if (ContainsAggregate(target))
                throw SqlErrors.At(key.Position, SqlErrorCode.AggregateNotAllowed, EngineMessages.SqlAggregateInWhere, "GROUP BY");
            // Keys bind before aggregate mode is on, so they bind as plain per-row expressions
            // that projections are later matched against.
            keys.Add(Bind(target, scope));
        }

        // Aggregation and Mode are set together, which BindAggregated relies on.
        if (isAggregate) { scope.Aggregation = new AggregateBinding(keys); scope.Mode = ScopeMode.Aggregated; }
        // A fresh window registry for this core. Window calls in the select list and ORDER BY
        // register here, and it is removed from the scope before returning.
        var windows = new WindowBinding();
        scope.Windows = windows;
        scope.Clause = "SELECT";
        var projections = new List<BoundExpression>();
        var names = new List<string>();
        foreach (var item in select.Columns)
        {
            if (item.IsStar)
            {
                ExpandStar(item, scope, projections, names);
                continue;
            }
            var bound = Bind(item.Expression!, scope);
            projections.Add(bound);
            names.Add(item.Alias ?? NameOf(item.Expression!));
        }
        // The count so far is the number of visible outputs; ORDER BY may append hidden
        // projections after them.
        var visible = projections.Count;

        BoundExpression? having = null;
        if (select.Having is not null)
        {
            // Windows are computed after HAVING, so HAVING may not use one.
            scope.Windows = null;
            having = BindCondition(select.Having, scope, "HAVING");
            scope.Windows = windows;
        }

        orderTerms = [];
        scope.Clause = "ORDER BY";
        foreach (var term in orderBy)
        {
            // An ordinal or a visible output name points directly at that output.
            var index = OrderIndex(term.Expression, names, visible);
            if (index < 0)
            {
                // Bound against the projections so it can share an expression already returned.
                var bound = Bind(term.Expression, scope);
                // An expression equal to a projection reuses it, so ORDER BY a + b sorts by the
                // existing output a + b.
                for (var i = 0; i < projections.Count; i++)
                {
                    if (!BoundWalker.Same(bound, projections[i])) continue;
                    index = i;
                    break;
                }
                if (index < 0)
                {
                    // With DISTINCT, a sort term that matches no projection is rejected.
                    if (select.Distinct)
                        throw SqlErrors.At(term.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlOrderByDistinct);
                    // Otherwise the term becomes a hidden projection after VisibleCount.
                    projections.Add(bound);
                    index = projections.Count - 1;
                }
            }
            // Each term sorts by its projection's collation.
            orderTerms.Add(new BoundOrderTerm(index, term.Descending, projections[index].Collation));
        }

        // Written after every nested bind inside this core, so the names left in _names are this
        // core's.
        _names = names;
        var aggregation = scope.Aggregation;
        // The aggregation is read into a local first; mode and window registry are then reset
        // before returning.
        scope.Mode = ScopeMode.Normal;
        scope.Windows = null;
        // Windows is null when the core had no window calls, which BindRecursive tests to reject
        // windows in a step.
        return new BoundSelectCore
        {
            From = from, Sources = sources, Where = where, IsAggregate = isAggregate, GroupKeys = keys,
            Aggregates = aggregation?.Aggregates ?? new List<BoundAggregate>(), Having = having,
            Projections = projections, VisibleCount = visible, Distinct = select.Distinct,
            Windows = windows.Windows.Count > 0 ? windows : null
        };
    }

    /// <summary>The expression a <c>GROUP BY</c> term stands for. An ordinal names an output column and must name one; a bare name that is no column of the sources but an output alias stands for that output; anything else stands for itself.</summary>
    private static SqlExpression GroupByTarget(SqlExpression term, SelectStatement select, Scope scope)
    {
        // An integer literal is a 1-based ordinal into the select list: GROUP BY 2 groups by the
        // second item's expression. Zero, an out-of-range value and a star item are rejected.
        if (term is LiteralExpression { Value.Type: DravonixType.Integer } ordinal)
        {
            var value = ordinal.Value.AsInt64();
            if (value < 1 || value > select.Columns.Count || select.Columns[(int)value - 1].IsStar)
                throw SqlErrors.At(term.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlGroupByOutOfRange, value, select.Columns.Count);
            return select.Columns[(int)value - 1].Expression!;
        }
        // A bare name that resolves in FROM keeps its input meaning even when an alias matches it.
        // Otherwise the first alias with that name, compared case-insensitively, supplies its
        // expression.
        if (term is ColumnExpression { Table: null } name && !ResolvesInFrom(name, scope))
            foreach (var item in select.Columns)
                if (item.Alias is not null && item.Alias.Equals(name.Column, StringComparison.OrdinalIgnoreCase))
                    return item.Expression!;
        // Anything else, including an unmatched bare name, binds as written and fails there if it
        // names nothing.
        return term;
    }

    /// <summary>Whether a bare name is a column of one of the query's own sources, so an output alias must not shadow it as a grouping key.</summary>
    private static bool ResolvesInFrom(ColumnExpression column, Scope scope)
    {
        // Only this scope's own sources are searched, ignoring qualifiers, QualifiedOnly flags and
        // outer scopes.
        foreach (var source in scope.Sources)
            if (source.Find(column.Column) >= 0) return true;
        return false;
    }

    /// <summary>The output a bare <c>ORDER BY</c> term denotes — an ordinal or a visible name, the first of that name — or -1.</summary>
    private static int OrderIndex(SqlExpression expression, List<string> names, int visible)
    {
        // An ordinal must lie between 1 and the visible count: ORDER BY 3 with two outputs fails,
        // and ORDER BY 2 returns index 1.
        if (expression is LiteralExpression { Value.Type: DravonixType.Integer } ordinal)
        {
            var value = ordinal.Value.AsInt64();
            if (value < 1 || value > visible)
                throw SqlErrors.At(expression.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlOrderByOutOfRange, value, visible);
            return (int)value - 1;
        }
        // A bare name matches the first visible output with that name, case-insensitively; hidden
        // projections are not searched.
        if (expression is ColumnExpression name && name.Table is null)
            for (var i = 0; i < visible; i++)
                if (names[i].Equals(name.Column, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>A compound query's <c>ORDER BY</c>: output positions, output names, or an expression of the first operand's outputs.</summary>
    private List<BoundOrderTerm> CompoundOrder(IReadOnlyList<OrderingTerm> orderBy, BoundSelectCore first, List<BoundOutputColumn> columns, Scope scope)
    {
        var names = new List<string>(columns.Count);
        // Output names are the first arm's, since merging changes only types.
        foreach (var column in columns) names.Add(column.Name);
        var terms = new List<BoundOrderTerm>(orderBy.Count);
        foreach (var term in orderBy)
        {
            var index = OrderIndex(term.Expression, names, columns.Count);
            var collation = CollationKind.Binary;
            if (index < 0)
            {
                // Otherwise the term, without its COLLATE, must equal one of the first operand's outputs.
                var output = new Scope(scope.Parent);
                output.Sources.AddRange(scope.Sources);
                BoundExpression bound;
                // A top-level COLLATE is stripped before matching. Any binding failure is reported
                // as the generic compound ORDER BY error, not the underlying one.
                try { bound = Bind(term.Expression is CollateExpression c ? c.Operand : term.Expression, output); }
                catch (EngineException) { throw SqlErrors.At(term.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlOrderByCompound); }
                // Only the first arm's visible outputs are candidates.
                for (var i = 0; i < first.VisibleCount; i++)
                {
                    if (!BoundWalker.Same(bound, first.Projections[i])) continue;
                    index = i;
                    break;
                }
                if (index < 0)
                    throw SqlErrors.At(term.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlOrderByCompound);
            }
            // A COLLATE on the term wins; otherwise the merged output column's collation applies,
            // also for ordinals and names.
            collation = term.Expression is CollateExpression collated ? collated.Collation : columns[index].Collation;
            terms.Add(new BoundOrderTerm(index, term.Descending, collation));
        }
        return terms;
    }

    /// <summary>The display name of an output column: its identifier if it is one, else its canonical spelling.</summary>
    private static string NameOf(SqlExpression expression) => expression is ColumnExpression name ? name.Column : SqlFormatter.Format(expression);

    /// <summary>Expands a star into one column per source column of the scope, optionally one source only.</summary>
    private void ExpandStar(SelectItem item, Scope scope, List<BoundExpression> projections, List<string> names)
    {
        // A star needs at least one source in the scope.
        if (scope.Sources.Count == 0)
            throw SqlErrors.At(item.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlStarWithoutFrom);

        bool matched = false;
        foreach (var source in scope.Sources)
        {
            // t.* takes only sources named t, compared case-insensitively; a bare star takes every
            // source in order.
            if (item.StarTable is not null && !source.Name.Equals(item.StarTable, StringComparison.OrdinalIgnoreCase)) continue;
            matched = true;
            foreach (var scoped in source.Columns)
            {
                // Each column is rebound through a qualified expression, so its slot is marked
                // used and, in aggregated mode, it must be a group key.
                var columnExpression = new ColumnExpression(item.Position, null, source.Name, scoped.Name);
                projections.Add(Bind(columnExpression, scope));
                // Only listed columns are iterated, so rowid slots are never expanded.
                names.Add(scoped.Name);
            }
        }
        // Reached only for t.* when no source is named t.
        if (!matched)
            throw SqlErrors.At(item.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlStarUnknownTable, item.StarTable);
    }

    /// <summary>Binds a FROM source node, adding its sources to the scope and binding join conditions.</summary>
    private BoundFrom BindFrom(TableSource node, Scope scope, List<BoundSource> sources, ref int offset)
    {
        switch (node)
        {
            // An unqualified name matches a CTE in scope first, so a CTE hides a table or view of
            // the same name.
            case TableReference { Table.Schema: null } cteReference when FindCte(cteReference.Table.Name) is { } entry:
                return BindCte(entry, cteReference, scope, sources, ref offset);
            // A view is used only when no table of that name exists.
            case TableReference missing when _resolver.FindTable(missing.Table.Schema, missing.Table.Name, missing.Table.Position) is null
                    && _resolver.FindView(missing.Table.Schema, missing.Table.Name, missing.Table.Position) is { } viewDefinition:
                return BindView(viewDefinition, missing, scope, sources, ref offset);
            case TableReference reference:
            {
                var resolved = ResolveTable(reference.Table);
                // The alias, or else the table name, qualifies the columns and must be unique in
                // the scope.
                var qualifier = reference.Alias ?? resolved.Table.Name;
                RequireUniqueName(scope, qualifier, reference.Position);
                // Built like AddTargetSource, but no slots are marked in advance: only referenced
                // columns are recorded in Used.
                var bound = BindTable(resolved);
                var virtualColumns = new List<(int Slot, BoundExpression Value)>();
                for (var i = 0; i < resolved.Table.Columns.Count; i++)
                    if (resolved.Table.Columns[i].IsVirtual) virtualColumns.Add((i, bound.Generated[i]));
                var tableSource = new BoundTableSource { Name = qualifier, Resolved = resolved, Offset = offset, VirtualColumns = virtualColumns, Defaults = bound.Defaults, Indexes = bound.Indexes };
                scope.Sources.Add(new ScopeSource(qualifier, resolved.DatabaseAlias, ScopeColumns(resolved.Table), offset, resolved.Table.Columns.Count, tableSource));
                sources.Add(tableSource);
                offset += tableSource.Width;
                return tableSource;
            }
            case SubquerySource derived:
            {
                // A derived table cannot see the query's own FROM.
                var derivedScope = new Scope(null);
                var query = BindQuery(derived.Select, derivedScope);
                var plan = _planner.PlanQuery(query);
                var outputs = query.Columns;
                // An unaliased subquery is named by its place among the sources.
                var rangeName = derived.Alias ?? string.Create(CultureInfo.InvariantCulture, $"(subconsulta {sources.Count + 1})");
                RequireUniqueName(scope, rangeName, derived.Position);
                var source = new BoundDerivedSource { Name = rangeName, Plan = plan, Columns = outputs, Offset = offset };
                var scoped = new List<ScopeColumn>(outputs.Count);
                foreach (var output in outputs)
                    scoped.Add(new ScopeColumn(output.Name, output.ValueType, output.Type, output.Collation, false) { BaseTable = output.BaseTable });
                scope.Sources.Add(new ScopeSource(rangeName, null, scoped, offset, -1, source));
                sources.Add(source);
                offset += source.Width;
                return source;
            }
            case JoinSource join:
            {
                // Left binds before right, so offsets follow the written order and the join's
                // offset is its left side's.
                var left = BindFrom(join.Left, scope, sources, ref offset);
                var right = BindFrom(join.Right, scope, sources, ref offset);
                // ON binds after both sides are in the scope, so it can name either side and any
                // source added before them.
                var condition = join.Condition is null ? null : BindCondition(join.Condition, scope, "ON");
                return new BoundJoin { Left = left, Right = right, Kind = join.Kind, Condition = condition, Offset = left.Offset };
            }
            default:
                throw new InvalidOperationException(node.GetType().Name);
        }
    }

    /// <summary>Binds a view reference: the view's own query, planned as a derived source, its columns renamed by the view's list.</summary>
    private BoundDerivedSource BindView(ResolvedView resolved, TableReference reference, Scope scope,
        List<BoundSource> sources, ref int offset)
    {
        var view = resolved.View;
        // The counter rises before binding and falls in the finally block, so a chain of 33 views,
        // each selecting from the next, exceeds MaxViewDepth.
        if (++_viewDepth > MaxViewDepth)
            throw SqlErrors.At(reference.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlViewTooDeep, view.Name, MaxViewDepth);
        // If binding fails with a SQL-kind error, it is raised again at the reference with the
        // inner message nested; other engine errors pass through unchanged.
        BoundQuery bound;
        var outer = _ctes;
        try
        {
            // A view is a closed query: it must not see the referencing statement's own CTEs.
            _ctes = null;
            // A parent-less scope keeps the view body from reaching columns of the query that uses
            // it.
            bound = BindQuery(view.Statement.Select, new Scope(null));
        }
        catch (EngineException error) when (error.Kind == EngineErrorKind.Sql)
        {
            // A failing definition is reported at the reference, naming the view.
            throw SqlErrors.At(reference.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlViewInvalid, view.Name, error.Message);
        }
        finally { _viewDepth--; _ctes = outer; }

        var outputs = bound.Columns;
        var names = view.Statement.Columns;
        // A column list renames the outputs, and its length must equal the body's output count,
        // checked at each reference.
        if (names.Count > 0)
        {
            if (names.Count != outputs.Count)
                throw SqlErrors.At(reference.Position, SqlErrorCode.ColumnCountMismatch, EngineMessages.SqlViewColumnCount, view.Name, names.Count, outputs.Count);
            var renamed = new List<BoundOutputColumn>(outputs.Count);
            for (var i = 0; i < outputs.Count; i++) renamed.Add(outputs[i] with { Name = names[i] });
            outputs = renamed;
        }

        // The view is planned afresh for each reference.
        var plan = _planner.PlanQuery(bound);
        var name = reference.Alias ?? view.Name;
        RequireUniqueName(scope, name, reference.Position);
        var source = new BoundDerivedSource { Name = name, Plan = plan, Columns = outputs, Offset = offset };
        var scoped = new List<ScopeColumn>(outputs.Count);
        foreach (var output in outputs)
            scoped.Add(new ScopeColumn(output.Name, output.ValueType, output.Type, output.Collation, false) { BaseTable = output.BaseTable });
        // Unlike a derived table, the view source carries its database alias, so a
        // schema-qualified column reference can match it.
        scope.Sources.Add(new ScopeSource(name, resolved.DatabaseAlias, scoped, offset, -1, source));
        sources.Add(source);
        offset += source.Width;
        return source;
    }

    /// <summary>Two sources in one scope cannot share a name.</summary>
    private static void RequireUniqueName(Scope scope, string name, SourcePosition position)
    {
        // Case-insensitive across every source already in this scope, including those added by
        // earlier joins; outer scopes are not checked.
        foreach (var source in scope.Sources)
            if (source.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                throw SqlErrors.At(position, SqlErrorCode.InvalidClause, EngineMessages.SqlDuplicateSourceName, name);
    }

    /// <summary>Whether an (upper-cased) name is a window function, which needs <c>OVER</c>.</summary>
    private static bool IsWindowOnly(string name) => WindowFunctionOf(name) is not null;

    /// <summary>The window function a name spells, or <c>null</c> for any other name.</summary>
    private static WindowFunction? WindowFunctionOf(string name) => name switch
    {
        "ROW_NUMBER" => WindowFunction.RowNumber,
        "RANK" => WindowFunction.Rank,
        "DENSE_RANK" => WindowFunction.DenseRank,
        "PERCENT_RANK" => WindowFunction.PercentRank,
        "CUME_DIST" => WindowFunction.CumeDist,
        "NTILE" => WindowFunction.Ntile,
        "LAG" => WindowFunction.Lag,
        "LEAD" => WindowFunction.Lead,
        "FIRST_VALUE" => WindowFunction.FirstValue,
        "LAST_VALUE" => WindowFunction.LastValue,
        "NTH_VALUE" => WindowFunction.NthValue,
        _ => null
    };

    /// <summary>Whether an expression uses <c>OVER</c> anywhere.</summary>
    public static bool ContainsWindow(SqlExpression expression) =>
        SqlAstWalker.Any(expression, e => e is FunctionCallExpression call && call.Over is not null, out _);

    /// <summary>Binds <c>name(args) OVER (...)</c>, registering the window with the query. Its arguments,
    /// partition and order are checked here; window calls may not nest.</summary>
    private BoundExpression BindWindowCall(FunctionCallExpression call, Scope scope)
    {
        var spec = call.Over!;
        // A window call inside another window's arguments, partition or order, or inside an
        // aggregate's argument, is rejected.
        if (scope.InWindowArgument || scope.InAggregateArgument)
            throw SqlErrors.At(call.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlWindowNested);
        var bindings = scope.Windows;
        // BindCore sets a registry only while binding the select list and ORDER BY, so a window in
        // WHERE, ON, GROUP BY or HAVING is rejected, naming that clause.
        if (bindings is null)
            throw SqlErrors.At(call.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlWindowNotAllowed, scope.Clause);
        if (call.Distinct)
            throw SqlErrors.At(call.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported, EngineMessages.SqlFeatureWindowDistinct);

        var function = WindowFunctionOf(call.Name);
        var aggregate = AggregateKind.Count;
        // A name that is no window function must be an aggregate, which runs as the window
        // function Aggregate; otherwise aggregate stays Count and is not used.
        if (function is null)
        {
            if (!FunctionRegistry.TryGetAggregate(call.Name, call.Arguments.Count, call.Star, out aggregate))
                throw SqlErrors.At(call.Position, SqlErrorCode.UnknownFunction, EngineMessages.SqlWindowUnknown, call.Name);
            function = WindowFunction.Aggregate;
        }
        else if (call.Star)
            throw SqlErrors.At(call.Position, SqlErrorCode.UnknownFunction, EngineMessages.SqlUnknownFunction, call.Name + "(*)");

        // Allowed argument counts per function: lag and lead take one to three, nth_value exactly
        // two, ntile, first_value and last_value one, and ranking functions none.
        var (minimum, maximum) = function.Value switch
        {
            WindowFunction.Aggregate => aggregate switch
            {
                AggregateKind.CountStar => (0, 0),
                AggregateKind.GroupConcat => (1, 2),
                _ => (1, 1)
            },
            WindowFunction.Ntile or WindowFunction.FirstValue or WindowFunction.LastValue => (1, 1),
            WindowFunction.Lag or WindowFunction.Lead => (1, 3),
            WindowFunction.NthValue => (2, 2),
            _ => (0, 0)
        };
        var count = call.Arguments.Count;
        if (count < minimum || count > maximum)
            throw minimum != maximum
                ? SqlErrors.At(call.Position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlArgumentCountRange,
                    call.Name, minimum, maximum, count)
                : SqlErrors.At(call.Position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlArgumentCount,
                    call.Name, minimum, count);

        var arguments = new List<BoundExpression>(count);
        var partition = new List<BoundExpression>(spec.PartitionBy.Count);
        var order = new List<BoundWindowOrder>(spec.OrderBy.Count);
        var clause = scope.Clause;
        // Arguments, partition keys and order terms bind in the current mode, so in an aggregated
        // query they must be group keys or aggregates. The flag and the clause name are restored
        // in the finally block.
        scope.InWindowArgument = true;
        try
        {
            foreach (var argument in call.Arguments) arguments.Add(Bind(argument, scope));
            scope.Clause = "PARTITION BY";
            foreach (var key in spec.PartitionBy) partition.Add(Bind(key, scope));
            scope.Clause = "ORDER BY";
            foreach (var term in spec.OrderBy)
            {
                var bound = Bind(term.Expression, scope);
                // Only text ordering terms keep their collation.
                order.Add(new BoundWindowOrder(bound, term.Descending, bound.Type == DravonixType.Text ? bound.Collation : CollationKind.Binary));
            }
        }
        finally { scope.InWindowArgument = false; scope.Clause = clause; }

        // Value functions report the type, declared type and collation of their first argument.
        ColumnType? declared = null;
        var collation = CollationKind.Binary;
        DravonixType valueType;
        switch (function.Value)
        {
            case WindowFunction.RowNumber or WindowFunction.Rank or WindowFunction.DenseRank:
                valueType = DravonixType.Integer;
                break;
            case WindowFunction.PercentRank or WindowFunction.CumeDist:
                valueType = DravonixType.Real;
                break;
            // ntile's bucket count must be an integer.
            case WindowFunction.Ntile:
                FunctionTypes.RequireInteger(call.Name, arguments, 0);
                valueType = DravonixType.Integer;
                break;
            case WindowFunction.Lag or WindowFunction.Lead:
                // The offset is an integer; the value and its default must meet one class.
                if (count > 1) FunctionTypes.RequireInteger(call.Name, arguments, 1);
                // With a default, the result is the common type of value and default. The declared
                // type survives only when that common type equals the value's own type.
                valueType = count > 2
                    ? FunctionTypes.Common(call.Name, arguments[0].Type, arguments[2].Type, arguments[2].Position)
                    : arguments[0].Type;
                declared = valueType == arguments[0].Type ? arguments[0].DeclaredType : null;
                collation = arguments[0].Collation;
                break;
            case WindowFunction.FirstValue or WindowFunction.LastValue or WindowFunction.NthValue:
                // nth_value's position must be an integer; these functions return their first
                // argument's type, declared type and collation.
                if (function.Value == WindowFunction.NthValue) FunctionTypes.RequireInteger(call.Name, arguments, 1);
                valueType = arguments[0].Type;
                declared = arguments[0].DeclaredType;
                collation = arguments[0].Collation;
                break;
            default:
                (valueType, declared) = AggregateType(aggregate, call, arguments);
                if (aggregate is AggregateKind.Min or AggregateKind.Max) collation = arguments[0].Collation;
                break;
        }

        // Without a frame, the window runs from the partition's start to the current row's peers.
        var unit = FrameUnit.Range;
        var startKind = FrameBoundKind.UnboundedPreceding;
        var endKind = FrameBoundKind.CurrentRow;
        BoundExpression? startOffset = null, endOffset = null;
        if (spec.Frame is { } frame)
        {
            unit = frame.Unit;
            startKind = frame.Start.Kind;
            endKind = frame.End.Kind;
            // RANGE with an offset bound, such as RANGE 2 PRECEDING, is not supported; ROWS may
            // use offsets.
            if (unit == FrameUnit.Range && (frame.Start.Offset is not null || frame.End.Offset is not null))
                throw SqlErrors.At(frame.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported,
                    EngineMessages.SqlFeatureRangeOffset);
            // Each offset binds in an empty scope, so it cannot name a column.
            startOffset = FrameOffset(frame.Start);
            endOffset = FrameOffset(frame.End);
        }

        // The window joins the core's registry, and its index there identifies it.
        bindings.Windows.Add(new BoundWindow
        {
            Function = function.Value, Aggregate = aggregate, Arguments = arguments, PartitionBy = partition, OrderBy = order,
            Unit = unit, StartKind = startKind, StartOffset = startOffset, EndKind = endKind, EndOffset = endOffset,
            ResultType = valueType, Collation = collation, Name = call.Name, Position = call.Position
        });
        // The call becomes a column that reads the window just added, by its index. A non-binary
        // collation gets column strength; otherwise strength is binary.
        return new BoundWindowColumn(call.Position, bindings, bindings.Windows.Count - 1, valueType, call.Name)
        {
            Collation = collation,
            CollationStrength = collation == CollationKind.Binary ? CollationStrength.Binary : CollationStrength.Column,
            DeclaredType = declared
        };
    }

    /// <summary>Binds a frame bound's offset, with no columns in scope: an integer or <c>NULL</c>, or null when the bound has none.</summary>
    private BoundExpression? FrameOffset(FrameBound bound)
    {
        if (bound.Offset is null) return null;
        // Errors name the OVER clause, and with no sources any column reference fails as not
        // found.
        var value = Bind(bound.Offset, new Scope(null) { Clause = "OVER" });
        if (value.Type != DravonixType.Null && value.Type != DravonixType.Integer)
            throw SqlErrors.At(value.Position, SqlErrorCode.TypeMismatch,
                EngineMessages.SqlWindowFrameOffset, SqlFormatter.Format(bound.Offset));
        return value;
    }

    /// <summary>The type and declared type an aggregate yields over a window: <c>min</c> and <c>max</c> keep their argument's,
    /// <c>group_concat</c> yields text and requires a text separator.</summary>
    private static (DravonixType Type, ColumnType? Declared) AggregateType(AggregateKind kind, FunctionCallExpression call, List<BoundExpression> arguments)
    {
        // count(*) has no argument, so its value type is NULL.
        var first = arguments.Count > 0 ? arguments[0] : null;
        var valueType = first?.Type ?? DravonixType.Null;
        switch (kind)
        {
            case AggregateKind.CountStar or AggregateKind.Count: return (DravonixType.Integer, null);
            case AggregateKind.Sum:
                FunctionTypes.RequireNumeric(call.Name, arguments, 0);
                return (valueType, null);
            case AggregateKind.Avg:
                FunctionTypes.RequireNumeric(call.Name, arguments, 0);
                return (valueType == DravonixType.Real ? DravonixType.Real : valueType == DravonixType.Null ? DravonixType.Null : DravonixType.Decimal, null);
            case AggregateKind.Min or AggregateKind.Max:
                return (valueType, first!.DeclaredType);
            default:
                // A group_concat separator must be text or NULL-typed here.
                if (arguments.Count > 1)
                    FunctionTypes.Require(call.Name, arguments, 1, arguments[1].Type is DravonixType.Null or DravonixType.Text, EngineMessages.SqlExpectedText);
                return (DravonixType.Text, null);
        }
    }
}
