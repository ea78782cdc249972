/*
 * Changes a table's definition by rebuilding it from its stored CREATE TABLE text. AlterTable
 * parses that text, checks that nothing else blocks the change, and edits the column, constraint
 * and index definitions for one action. It also records how each old column name maps to its new
 * name, or to null when the column is dropped. Rebuild then reads every row, drops the table,
 * recreates it with its indexes and triggers, and reinserts the rows through that mapping,
 * converting types as needed. Foreign keys are checked only after every row is back in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using TalleLin.Catalog;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Storage;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>A connection to an in-process database engine.</summary>
/// <remarks>A session owns transaction and statement metadata, but its long-lived storage resources belong to the process database registry. It resolves schema at execution time from the appropriate persistent or temporary catalog, so changes made by DDL are visible to later statements in that session. A session is usage-state only and serialises the logical work submitted through it.</remarks>
internal sealed partial class DravonixSession : IStatementDatabases, ISchemaResolver, IDisposable
{
    public const string StatisticsTableName = "dravonix_stat";
    /// <summary>
    /// Creates the table named by StatisticsTableName; the name in this text must stay equal to
    /// that constant.
    /// </summary>
    private const string StatisticsSql = "CREATE TABLE dravonix_stat (tbl TEXT NOT NULL, idx TEXT, stat TEXT NOT NULL)";
    private bool _deferFinish;
    public const string MainAlias = "main";
    public const string TempAlias = "temp";
    private readonly DatabaseRegistry _registry;
    private bool _disposed;
    private WriteScope? _dmlScope;
    private SequenceStore? _dmlSequences;
    private bool _dmlScopeInUse;
    /// <summary>
    /// Holds the write scope and sequence store as one optional pair, so either both are set or
    /// neither is.
    /// </summary>
    private (WriteScope, SequenceStore)? _activeScope;
    /// <summary>
    /// Two trigger sets and a list of ints held together as one optional value.
    /// </summary>
    private (TriggerSet, TriggerSet, List<int>)? _rowTriggers;
    private const int MaxCachedScripts = 256;
    private List<(string, uint)>? _dependencies;
    private QueryResult? _openResult;
    private int _attachEpoch;
    private ExecutionContext? _context;
    private bool _contextInUse;
    private bool _openResultOwnsContext;
    /// <summary>
    /// Statement savepoint name, prefixed with a control character.
    /// </summary>
    private const string StatementSavepoint = "\u0001statement";
    private bool _explicit;
    private bool _startedBySavepoint;
    private bool _inStatement;
    private const int MaxTriggerDepth = 32;
    private const int MaxTriggerPrograms = 256;
    private const string NewPrefix = "dravonix_new_";
    private const string OldPrefix = "dravonix_old_";

    /// <summary>Rebuilds a table under the active transaction.</summary>
    private void AlterTable(AlterTableStatement alter, ExecutionContext context)
    {
        var existing = FindExisting(alter.Table);
        if (existing is null)
        {
            throw SqlErrors.At(alter.Table.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, alter.Table.Name);
        }

        var (db, table) = existing.Value;
        SchemaCatalog catalog = GetCatalog(db);
        var action = alter.Action;
        // The catalog keeps a table's definition as SQL text, so it is parsed back into a CREATE
        // TABLE tree to be edited. The cast expects that text to be a CREATE TABLE statement.
        var originalStatement = (CreateTableStatement)SqlParser.ParseStatement(table.Sql);
        var columns = new List<ColumnDefinition>(originalStatement.Columns);
        var constraints = new List<TableConstraint>(originalStatement.Constraints);
        string renamedTable = table.Name;
        var indexes = new List<CreateIndexStatement>();
        // Only indexes that are not automatic are carried over as parsed statements.
        foreach (IndexInfo index in catalog.GetIndexes(table.Name))
        {
            if (!index.IsAutomatic)
            {
                indexes.Add((CreateIndexStatement)SqlParser.ParseStatement(index.Sql));
            }
        }

        // Starts as the identity mapping from each old column name to itself, matched without
        // regard to case. The action below may point an entry at a new name, or set it to null
        // when the column is dropped. Rebuild uses it to place each old value.
        var mapping = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (ColumnInfo column in table.Columns)
        {
            mapping[column.Name] = column.Name;
        }

        SourcePosition position = action.Position;

        // The first pass only checks dependents and changes nothing, so a refused action leaves
        // the definitions untouched.
        switch (action.Kind)
        {
            case AlterTableActionKind.RenameTable:
                RequireNoDependents(catalog, table.Name, null, false, position, EngineMessages.SqlRenameUsedBy);
                // Rebuild copies each trigger body unchanged and only retargets its table. A
                // trigger body that names this table would therefore keep the old name, so the
                // rename is refused.
                foreach (TriggerInfo trigger in catalog.GetTriggers(table.Name))
                {
                    if (SqlDependencies.Objects(trigger.Statement).Contains(table.Name))
                    {
                        throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlRenameUsedBy, table.Name, trigger.Name, string.Empty);
                    }
                }

                break;
            case AlterTableActionKind.DropColumn:
            case AlterTableActionKind.RenameColumn:
                RequireNoDependents(catalog, table.Name, action.Column, true, position, EngineMessages.SqlColumnUsedBy);
                break;
        }

        switch (action.Kind)
        {
            case AlterTableActionKind.AddColumn:
                columns.Add(action.NewColumn!);
                break;
            case AlterTableActionKind.DropColumn:
            {
                // ColumnIndex throws UnknownColumn when the column does not exist, so the later
                // steps can assume a valid position.
                int ordinal = ColumnIndex(columns, action.Column!, table.Name, position);
                // A table with one column cannot lose it, because the result would have no
                // columns.
                if (columns.Count == 1)
                {
                    throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlDropLastColumn, table.Name);
                }

                // Every table constraint, other column's CHECK, generated expression and foreign
                // key to this table, index WHERE clause, indexed column and indexed expression is
                // checked for the column. The drop fails on the first use, because the rebuilt
                // definition would refer to a missing column.
                foreach (TableConstraint constraint in constraints)
                {
                    if (Uses(constraint, action.Column!) || ReferencesColumn(constraint.Reference, table.Name, action.Column!))
                    {
                        throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlColumnInConstraint, action.Column!, constraint.Name ?? constraint.Kind.ToString());
                    }
                }

                for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                {
                    // The dropped column's own constraints go with it.
                    if (columnIndex == ordinal)
                    {
                        continue;
                    }

                    foreach (ColumnConstraint constraint in columns[columnIndex].Constraints)
                    {
                        if ((constraint.Kind != ColumnConstraintKind.Default && constraint.Expression is not null && ExpressionUses(constraint.Expression, action.Column!)) || ReferencesColumn(constraint.Reference, table.Name, action.Column!))
                        {
                            throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlColumnInConstraint, action.Column!, constraint.Name ?? constraint.Kind.ToString());
                        }
                    }
                }

                foreach (CreateIndexStatement index in indexes)
                {
                    if (index.Where is not null && ExpressionUses(index.Where, action.Column!))
                    {
                        throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlColumnInIndex, action.Column!, index.Index.Name);
                    }

                    foreach (var indexed in index.Columns)
                    {
                        if (indexed.Expression is null ? indexed.Name.Equals(action.Column, StringComparison.OrdinalIgnoreCase) : ExpressionUses(indexed.Expression, action.Column!))
                        {
                            throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlColumnInIndex, action.Column!, index.Index.Name);
                        }
                    }
                }

                // The mapping key is the stored spelling of the name; the dictionary ignores case,
                // so it matches the entry built from table.Columns.
                mapping[columns[ordinal].Name] = null;
                columns.RemoveAt(ordinal);
                break;
            }
            case AlterTableActionKind.RenameTable:
                renamedTable = action.NewName!;
                // Renaming to the same name, even with different case, skips the duplicate check.
                if (!renamedTable.Equals(table.Name, StringComparison.OrdinalIgnoreCase) && catalog.TryGetEntry(renamedTable, out _))
                {
                    throw SqlErrors.At(position, SqlErrorCode.ObjectExists, EngineMessages.ObjectAlreadyExists, renamedTable);
                }

                if (IsReferenced(catalog, table))
                {
                    throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlRenameReferenced, table.Name);
                }

                break;
            case AlterTableActionKind.RenameColumn:
            {
                int index = ColumnIndex(columns, action.Column!, table.Name, position);
                string from = columns[index].Name;
                string to = action.NewName!;
                // A change of case only, for example "id" to "ID", is allowed. Any other new name
                // must not already belong to a column.
                if (!from.Equals(to, StringComparison.OrdinalIgnoreCase) && ColumnIndexOrNone(columns, to) >= 0)
                {
                    throw SqlErrors.At(position, SqlErrorCode.ObjectExists, EngineMessages.SqlDuplicateColumn, to!, table.Name);
                }

                if (IsReferenced(catalog, table))
                {
                    throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlRenameReferenced, table.Name);
                }

                mapping[from] = to;
                // Every column is rewritten, not only the target, because another column's CHECK
                // or generated expression, or a foreign key to this same table, may name the old
                // column. Only the target's own name changes.
                for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                {
                    columns[columnIndex] = RenameIn(columns[columnIndex], from, to, columnIndex == index, table.Name);
                }

                for (int constraintIndex = 0; constraintIndex < constraints.Count; constraintIndex++)
                {
                    constraints[constraintIndex] = RenameIn(constraints[constraintIndex], from, to, table.Name);
                }

                for (int indexIndex = 0; indexIndex < indexes.Count; indexIndex++)
                {
                    // Index keys and partial-index WHERE clauses get the same rename, so the
                    // recreated indexes still refer to real columns.
                    indexes[indexIndex] = WithColumns(indexes[indexIndex], RenameColumns(indexes[indexIndex].Columns, from, to), indexes[indexIndex].Table, indexes[indexIndex].Where is null ? null : RenameExpression(indexes[indexIndex].Where!, from, to));
                }

                break;
            }
            case AlterTableActionKind.AlterColumnType:
            {
                int index = ColumnIndex(columns, action.Column!, table.Name, position);
                ColumnDefinition column = columns[index];
                // Only the declared type changes and the constraints are kept. Stored values are
                // converted later in Rebuild.
                columns[index] = new ColumnDefinition(column.Position, column.Name, action.Type, column.Constraints);
                break;
            }
            case AlterTableActionKind.SetNotNull:
                // Replace also removes any explicit NULL constraint, so the column never carries
                // both NULL and NOT NULL.
                columns[ColumnIndex(columns, action.Column!, table.Name, position)] = Replace(columns[ColumnIndex(columns, action.Column!, table.Name, position)], ColumnConstraintKind.NotNull, new ColumnConstraint(position, ColumnConstraintKind.NotNull));
                break;
            case AlterTableActionKind.DropNotNull:
                columns[ColumnIndex(columns, action.Column!, table.Name, position)] = Replace(columns[ColumnIndex(columns, action.Column!, table.Name, position)], ColumnConstraintKind.NotNull, null);
                break;
            case AlterTableActionKind.SetDefault:
                columns[ColumnIndex(columns, action.Column!, table.Name, position)] = Replace(columns[ColumnIndex(columns, action.Column!, table.Name, position)], ColumnConstraintKind.Default, new ColumnConstraint(position, ColumnConstraintKind.Default) { Expression = action.Expression });
                break;
            case AlterTableActionKind.DropDefault:
                columns[ColumnIndex(columns, action.Column!, table.Name, position)] = Replace(columns[ColumnIndex(columns, action.Column!, table.Name, position)], ColumnConstraintKind.Default, null);
                break;
            case AlterTableActionKind.SetCollate:
                columns[ColumnIndex(columns, action.Column!, table.Name, position)] = Replace(columns[ColumnIndex(columns, action.Column!, table.Name, position)], ColumnConstraintKind.Collate, new ColumnConstraint(position, ColumnConstraintKind.Collate) { Collation = action.Collation });
                break;
            case AlterTableActionKind.AddConstraint:
                constraints.Add(action.Constraint!);
                break;
            case AlterTableActionKind.DropConstraint:
                // For this action, action.Column holds the constraint name. The call gets both
                // lists and returns false when nothing matched, which becomes an error.
                if (!DropConstraint(columns, constraints, action.Column!))
                {
                    throw SqlErrors.At(position, SqlErrorCode.UnknownObject, EngineMessages.SqlConstraintNotFound, action.Column!, table.Name);
                }

                break;
        }

        // The new name has no schema qualifier. Self-referencing foreign keys follow the rename,
        // so a table that refers to itself still points at itself.
        var newStatement = new CreateTableStatement(originalStatement.Position)
        {
            Table = new ObjectName(originalStatement.Table.Position, null, renamedTable),
            Columns = RenameSelfReferences(columns, table.Name, renamedTable),
            Constraints = RenameSelfReferences(constraints, table.Name, renamedTable),
        };
        // Every carried index is pointed at the final table name, including when the table was not
        // renamed.
        for (int indexIndex = 0; indexIndex < indexes.Count; indexIndex++)
        {
            indexes[indexIndex] = WithColumns(indexes[indexIndex], indexes[indexIndex].Columns, renamedTable);
        }

        Rebuild(db, table, newStatement, indexes, mapping, context);
    }

    private void Rebuild(SessionDatabase db, TableInfo table, CreateTableStatement statement, List<CreateIndexStatement> indexes, Dictionary<string, string?> mapping, ExecutionContext context)
    {
        SchemaCatalog catalog = GetCatalog(db);
        WriteScope oldScope = new(context, GetWriteTarget, new SequenceStore(this));
        // All rows are read into memory before the drop, because the old storage is gone after
        // catalog.Drop. Each row holds the column values followed by the row id.
        List<DravonixValue[]> rows = oldScope.Writer(GetWriteTarget(db.Alias, table)).ReadAll();
        // Triggers are captured before the drop, which removes them along with the table.
        List<TriggerInfo> oldTriggers = catalog.GetTriggers(table.Name);
        catalog.Drop(table.Name);
        TableInfo newTable = CreateTableCore(db, catalog, statement, 0);
        foreach (CreateIndexStatement index in indexes)
        {
            CreateIndexCore(db, catalog, newTable, index, context);
        }

        foreach (TriggerInfo trigger in oldTriggers)
        {
            CreateTriggerStatement sourceStatement = trigger.Statement;
            // Only the target table changes. Timing, event, WHEN clause and body are reused, and
            // the stored SQL is regenerated from the new tree.
            var recreated = new CreateTriggerStatement(sourceStatement.Position) { Trigger = sourceStatement.Trigger, Timing = sourceStatement.Timing, Event = sourceStatement.Event, UpdateColumns = sourceStatement.UpdateColumns, Table = newTable.Name, When = sourceStatement.When, Body = sourceStatement.Body };
            catalog.CreateTrigger(new TriggerInfo(trigger.Name, newTable.Name, SqlFormatter.Format(recreated), recreated));
        }

        // Maps each old column position to its new position, or to -1 when nothing is copied.
        // Example: old (a, b, c) with b dropped gives mapping b → null, so oldToNew = [0, -1, 1].
        // A column that is generated in the new table also gets -1, so its old value is never
        // copied.
        var oldToNew = new int[table.Columns.Count];
        for (int index = 0; index < oldToNew.Length; index++)
        {
            string? name = mapping[table.Columns[index].Name];
            int ordinal = name is null ? -1 : newTable.GetOrdinal(name);
            oldToNew[index] = ordinal >= 0 && newTable.Columns[ordinal].IsGenerated ? -1 : ordinal;
        }

        bool previousForeignKeys = context.ForeignKeys;
        // Foreign key checks are off while rows are reinserted, so a row can refer to a row not
        // yet reinserted, such as a later row in a self-referencing table.
        context.ForeignKeys = false;
        WriteScope scope = new(context, GetWriteTarget, new SequenceStore(this));
        TableWriter writer = scope.Writer(GetWriteTarget(db.Alias, newTable));
        var rebuilt = new List<DravonixValue[]>(rows.Count);
        try
        {
            foreach (DravonixValue[] values in rows)
            {
                context.ThrowIfCancelled();
                // Starts from a fresh row from the writer. Slots that no old column maps to keep
                // whatever NewRow supplied.
                DravonixValue[] converted = writer.NewRow();
                for (int index = 0; index < oldToNew.Length; index++)
                {
                    if (oldToNew[index] >= 0)
                    {
                        DravonixValue value = values[index];
                        ColumnType targetType = newTable.Columns[oldToNew[index]].Type;
                        // Nulls and values whose old and new types match are copied as they are.
                        // Otherwise the value is cast. For example, after an INTEGER column
                        // becomes TEXT, each non-null value is cast to TEXT, and a cast that fails
                        // stops the rebuild.
                        converted[oldToNew[index]] = value.IsNull || table.Columns[index].Type == targetType ? value : ValueOps.Cast(in value, targetType, SourcePosition.Start);
                    }
                }
                // Copies the old row id from the slot after the last old column into the new row
                // id slot, so row ids survive the rebuild.
                converted[writer.Target.RowIdSlot] = values[table.Columns.Count];
                writer.Prepare(converted, true);
                writer.Insert(converted);
                // Keeps the inserted rows so their foreign keys can be checked after the loop.
                rebuilt.Add(converted);
            }
        }
        finally
        {
            // Restores the caller's setting even when an insert or cast fails.
            context.ForeignKeys = previousForeignKeys;
        }
        // Parents are checked only after all rows are in, so a row that refers to another row of
        // the same table finds it. If checks were off before the rebuild, none are made.
        if (previousForeignKeys)
        {
            foreach (DravonixValue[] stored in rebuilt)
            {
                writer.VerifyParents(stored);
            }
        }
        scope.Finish();
    }

    /// <summary>
    /// Does a linear search that ignores case and returns -1 when the name is missing; ColumnIndex
    /// turns -1 into an error.
    /// </summary>
    private static int ColumnIndexOrNone(List<ColumnDefinition> columns, string name)
    {
        for (int index = 0; index < columns.Count; index++)
        {
            if (columns[index].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    private static int ColumnIndex(List<ColumnDefinition> columns, string name, string table, SourcePosition position)
    {
        int index = ColumnIndexOrNone(columns, name);
        return index < 0 ? throw SqlErrors.At(position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable, name, table) : index;
    }

    /// <summary>
    /// Returns a copy of the column without any constraint of the given kind, then adds the
    /// replacement if there is one. A null replacement just removes that kind. Setting or dropping
    /// NOT NULL also removes an explicit NULL constraint.
    /// </summary>
    private static ColumnDefinition Replace(ColumnDefinition column, ColumnConstraintKind kind, ColumnConstraint? replacement)
    {
        var constraints = new List<ColumnConstraint>();
        foreach (ColumnConstraint constraint in column.Constraints)
        {
            if (constraint.Kind != kind && (kind != ColumnConstraintKind.NotNull || constraint.Kind != ColumnConstraintKind.Null))
            {
                constraints.Add(constraint);
            }
        }

        if (replacement is not null)
        {
            constraints.Add(replacement);
        }

        return new ColumnDefinition(column.Position, column.Name, column.Type, constraints);
    }

    /// <summary>
    /// A table constraint uses the column if one of its listed columns has that name, ignoring
    /// case, or if its expression mentions it.
    /// </summary>
    private static bool Uses(TableConstraint constraint, string column)
    {
        foreach (TalleLin.Sql.Ast.IndexedColumn indexed in constraint.Columns)
        {
            if (indexed.Name.Equals(column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return constraint.Expression is not null && ExpressionUses(constraint.Expression, column);
    }

    /// <summary>
    /// A foreign key to this same table that lists the column among the columns it refers to.
    /// </summary>
    private static bool ReferencesColumn(ForeignKeyClause? reference, string table, string column)
        => reference is not null && reference.Table.Equals(table, StringComparison.OrdinalIgnoreCase)
            && reference.Columns.Any(name => name.Equals(column, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Works on tokens from the expression's formatted SQL text rather than on the tree, so every
    /// identifier in the expression is checked the same way.
    /// </summary>
    private static bool ExpressionUses(SqlExpression expression, string column)
    {
        List<Token> tokens = SqlLexer.Tokenize(SqlFormatter.Format(expression));
        for (int index = 0; index < tokens.Count; index++)
        {
            if (IsColumnToken(tokens, index, column))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A match must be an identifier equal to the column name, ignoring case. An unquoted reserved
    /// word never matches. A name followed by "(" is a function call and a name followed by "." is
    /// a qualifier, so for column "lower", neither lower(x) nor lower.x counts as a use.
    /// </summary>
    private static bool IsColumnToken(List<Token> tokens, int i, string column)
    {
        Token token = tokens[i];
        if (token.Kind != TokenKind.Identifier || !token.Text.Equals(column, StringComparison.OrdinalIgnoreCase) || (!token.Quoted && SqlKeywords.IsReserved(token.Text)))
        {
            return false;
        }

        TokenKind next = i + 1 < tokens.Count ? tokens[i + 1].Kind : TokenKind.EndOfInput;
        return next is not TokenKind.LeftParen and not TokenKind.Dot;
    }

    /// <summary>
    /// Rebuilds the formatted text and replaces each matching token with the quoted new name,
    /// copying everything between matches unchanged, then parses the result back into an
    /// expression.
    /// </summary>
    private static SqlExpression RenameExpression(SqlExpression expression, string from, string to)
    {
        string text = SqlFormatter.Format(expression);
        List<Token> tokens = SqlLexer.Tokenize(text);
        var result = new StringBuilder(text.Length + 16);
        int copied = 0;
        for (int index = 0; index < tokens.Count; index++)
        {
            if (IsColumnToken(tokens, index, from))
            {
                Token token = tokens[index];
                // A quoted token's text has its inner quotes undone, so its length in the source
                // is the text with each quote doubled, plus the two outer quotes. Example: text
                // a"b gives 4 + 2 = 6 characters.
                int length = token.Quoted ? token.Text.Replace("\"", "\"\"", StringComparison.Ordinal).Length + 2 : token.Text.Length;
                result.Append(text, copied, token.Position.Offset - copied).Append(SqlFormatter.QuoteName(to));
                copied = token.Position.Offset + length;
            }
        }

        result.Append(text, copied, text.Length - copied);
        return SqlParser.ParseExpressionText(result.ToString());
    }

    /// <summary>
    /// Copies a column definition with column from renamed to to. Foreign keys that point at this
    /// same table get their column list renamed, and every expression except a DEFAULT is
    /// rewritten. A constraint that needs no change is reused as it is. Only the target column gets
    /// the new name.
    /// </summary>
    private static ColumnDefinition RenameIn(ColumnDefinition column, string from, string to, bool isTarget, string table)
    {
        var constraints = new List<ColumnConstraint>(column.Constraints.Count);
        foreach (ColumnConstraint constraint in column.Constraints)
        {
            ForeignKeyClause? reference = constraint.Reference;
            if (reference is not null && reference.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
            {
                var columns = new List<string>(reference.Columns.Count);
                foreach (string name in reference.Columns)
                {
                    columns.Add(name.Equals(from, StringComparison.OrdinalIgnoreCase) ? to : name);
                }

                reference = new ForeignKeyClause(reference.Position, reference.Table, columns, reference.OnDelete, reference.OnUpdate);
            }

            bool rewriteExpression = constraint.Expression is not null && constraint.Kind != ColumnConstraintKind.Default;
            constraints.Add(!rewriteExpression && ReferenceEquals(reference, constraint.Reference) ? constraint : CopyConstraint(constraint, rewriteExpression ? RenameExpression(constraint.Expression!, from, to) : constraint.Expression, reference));
        }

        return new ColumnDefinition(column.Position, isTarget ? to : column.Name, column.Type, constraints);
    }

    private static ColumnConstraint CopyConstraint(ColumnConstraint c, SqlExpression? expression, ForeignKeyClause? reference)
        => new(c.Position, c.Kind) { Name = c.Name, Expression = expression, Collation = c.Collation, Reference = reference, Descending = c.Descending, Autoincrement = c.Autoincrement, Stored = c.Stored, ShortForm = c.ShortForm };

    /// <summary>
    /// The fast path needs an exact match, so a change that differs only in case still rewrites the
    /// references. Each column's constraint list is copied only when one of its foreign keys points
    /// at the old table name, and unchanged columns are reused.
    /// </summary>
    private static List<ColumnDefinition> RenameSelfReferences(List<ColumnDefinition> columns, string from, string to)
    {
        if (from.Equals(to, StringComparison.Ordinal))
        {
            return columns;
        }

        var result = new List<ColumnDefinition>(columns.Count);
        foreach (ColumnDefinition column in columns)
        {
            List<ColumnConstraint>? constraints = null;
            for (int index = 0; index < column.Constraints.Count; index++)
            {
                ColumnConstraint constraint = column.Constraints[index];
                ForeignKeyClause? reference = constraint.Reference;
                if (reference is not null && reference.Table.Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    constraints ??= new List<ColumnConstraint>(column.Constraints);
                    constraints[index] = CopyConstraint(constraint, constraint.Expression, new ForeignKeyClause(reference.Position, to, reference.Columns, reference.OnDelete, reference.OnUpdate));
                }
            }

            result.Add(constraints is null ? column : new ColumnDefinition(column.Position, column.Name, column.Type, constraints));
        }

        return result;
    }

    /// <summary>
    /// Unlike the column version, this always builds a new constraint. The listed columns are
    /// renamed, the expression is rewritten, and foreign key columns are renamed only when the
    /// constraint refers to this same table.
    /// </summary>
    private static TableConstraint RenameIn(TableConstraint constraint, string from, string to, string table)
    {
        ForeignKeyClause? reference = constraint.Reference;
        if (reference is not null && reference.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
        {
            var columns = new List<string>(reference.Columns.Count);
            foreach (string name in reference.Columns)
            {
                columns.Add(name.Equals(from, StringComparison.OrdinalIgnoreCase) ? to : name);
            }

            reference = new ForeignKeyClause(reference.Position, reference.Table, columns, reference.OnDelete, reference.OnUpdate);
        }

        return new TableConstraint(constraint.Position, constraint.Kind) { Name = constraint.Name, Columns = RenameColumns(constraint.Columns, from, to), Expression = constraint.Expression is null ? null : RenameExpression(constraint.Expression, from, to), Reference = reference };
    }
}
