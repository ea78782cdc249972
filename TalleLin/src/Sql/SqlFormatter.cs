/*
 * Converts statement and expression trees into query text by appending to one StringBuilder that
 * every helper receives and extends in order. The two Format entry points create that builder.
 * Statement dispatches on the node type to per-clause helpers, and every expression goes through
 * Expression, which recurses with a minimum binding strength and adds parentheses when Precedence
 * reports a weaker one. QuoteName and Name decide for each identifier whether double quotes are
 * needed, and Literal writes each value type in a form that lexes back as that type. An
 * unrecognised statement, expression or value type throws InvalidOperationException carrying the
 * type name.
 */
using System.Globalization;
using System.Text;
using TalleLin.Collations;
using TalleLin.Records;
using TalleLin.Sql.Ast;

namespace TalleLin.Sql;

/// <summary>
/// Renders an AST back to text whose precedence-parsing yields the same tree that `SqlParser`
/// produced. Parentheses are inserted only where binding strength requires them.
/// </summary>
internal static class SqlFormatter
{
    // Binding strengths — higher binds tighter : a subexpression whose strength is below the
    // one the parser demands is parenthesised.
    private const int PrecOr = 1;

    /// <summary>
    /// AND binds tighter than OR, so in (a OR b) AND c the OR operand gets parentheses, while a OR
    /// b AND c needs none.
    /// </summary>
    private const int PrecAnd = 2;

    /// <summary>
    /// NOT sits just above AND and below every predicate, so NOT a = b is written without
    /// parentheses.
    /// </summary>
    private const int PrecNot = 3;

    /// <summary>
    /// Comparisons, LIKE, BETWEEN, IN and IS NULL share this level, together with any binary
    /// operator not mapped to another level in Precedence.
    /// </summary>
    private const int PrecPredicate = 4;

    private const int PrecAdditive = 5;

    private const int PrecMultiplicative = 6;

    /// <summary>
    /// Concatenation binds tighter than multiplication here, so a * (b || c) is written as a * b ||
    /// c with no parentheses.
    /// </summary>
    private const int PrecConcat = 7;

    /// <summary>
    /// Unary minus and plus, and negative numeric literals, which Literal prints with a leading
    /// minus sign.
    /// </summary>
    private const int PrecUnary = 8;

    /// <summary>
    /// Only COLLATE's own operand demands this level, so anything below it, such as a || b, gets
    /// wrapped before COLLATE is appended.
    /// </summary>
    private const int PrecCollate = 9;

    /// <summary>
    /// Level for everything else: literals, parameters, column references, calls, CASE, CAST and
    /// parenthesised subqueries, none of which ever need extra parentheses.
    /// </summary>
    private const int PrecPrimary = 10;

    public static string Format(SqlStatement statement)
    {
        // Statements are never parenthesised as a whole; parentheses come only from the expression
        // helpers, which every clause calls with a minimum strength of 0.
        var sb = new StringBuilder();
        Statement(sb, statement);
        return sb.ToString();
    }

    public static string Format(SqlExpression expression)
    {
        // A minimum strength of 0 is below every level, so the outermost expression is never
        // wrapped; only nested operands can be.
        var sb = new StringBuilder();
        Expression(sb, expression, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Identifier text as written : escaped with double quotes only when it wouldn't lex back as
    /// itself.
    /// </summary>
    public static string QuoteName(string name)
    {
        // A name stays bare only when all three hold: it is non-empty, its first character is an
        // identifier start, and the keyword table does not report it as reserved. The empty string
        // therefore always gets quotes.
        if (name.Length > 0 && SqlLexer.IsIdentifierStart(name[0]) && !SqlKeywords.IsReserved(name))
        {
            var plain = true;
            // Stops at the first character the lexer rejects as an identifier part; one such
            // character is enough to force quoting.
            foreach (var c in name)
            {
                if (!SqlLexer.IsIdentifierPart(c))
                {
                    plain = false;
                    break;
                }
            }

            if (plain)
                return name;
        }

        // Inside the quotes each embedded double quote is doubled, so a"b is written as "a""b".
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static void Statement(StringBuilder sb, SqlStatement statement)
    {
        // Each case writes its keywords in a fixed order with single spaces; optional parts such
        // as IF EXISTS or an alias add their own leading or trailing space, so absent parts leave
        // no doubled spaces.
        switch (statement)
        {
            case SelectStatement select:
                Select(sb, select);
                break;
            case InsertStatement insert:
                Insert(sb, insert);
                break;
            case UpdateStatement update:
                sb.Append("UPDATE ").Append(Name(update.Table));
                Alias(sb, update.Alias);
                sb.Append(" SET ");
                Assignments(sb, update.Assignments);
                Where(sb, update.Where);
                Returning(sb, update.Returning);
                break;
            case DeleteStatement delete:
                sb.Append("DELETE FROM ").Append(Name(delete.Table));
                Alias(sb, delete.Alias);
                Where(sb, delete.Where);
                Returning(sb, delete.Returning);
                break;
            case CreateTableStatement create:
                CreateTable(sb, create);
                break;
            case DropTableStatement drop:
                sb.Append("DROP TABLE ").Append(drop.IfExists ? "IF EXISTS " : string.Empty)
                  .Append(Name(drop.Table));
                break;
            case CreateIndexStatement index:
                // The index name goes through Name and may carry a schema prefix, but the table is
                // a plain string and goes through QuoteName, so it is written unqualified.
                sb.Append("CREATE ").Append(index.Unique ? "UNIQUE " : string.Empty)
                  .Append("INDEX ")
                  .Append(index.IfNotExists ? "IF NOT EXISTS " : string.Empty)
                  .Append(Name(index.Index)).Append(" ON ").Append(QuoteName(index.Table))
                  .Append(' ');
                IndexedColumns(sb, index.Columns);
                // A partial index's predicate follows the column list; it is written at minimum
                // strength 0 because WHERE delimits it.
                if (index.Where is not null)
                {
                    sb.Append(" WHERE ");
                    Expression(sb, index.Where, 0);
                }

                break;
            case ReindexStatement reindex:
                sb.Append("REINDEX");
                if (reindex.Target is not null)
                    sb.Append(' ').Append(Name(reindex.Target));
                break;
            case DropIndexStatement drop:
                sb.Append("DROP INDEX ").Append(drop.IfExists ? "IF EXISTS " : string.Empty)
                  .Append(Name(drop.Index));
                break;
            case AlterTableStatement alter:
                sb.Append("ALTER TABLE ").Append(Name(alter.Table)).Append(' ');
                AlterAction(sb, alter.Action);
                break;
            case BeginStatement:
                sb.Append("BEGIN");
                break;
            case CommitStatement:
                sb.Append("COMMIT");
                break;
            case RollbackStatement rollback:
                sb.Append("ROLLBACK");
                // Without a savepoint this writes a bare ROLLBACK.
                if (rollback.Savepoint is not null)
                    sb.Append(" TO SAVEPOINT ").Append(QuoteName(rollback.Savepoint));
                break;
            case SavepointStatement savepoint:
                sb.Append("SAVEPOINT ").Append(QuoteName(savepoint.Name));
                break;
            case ReleaseStatement release:
                sb.Append("RELEASE SAVEPOINT ").Append(QuoteName(release.Name));
                break;
            case PragmaStatement pragma:
                Pragma(sb, pragma);
                break;
            case ExplainStatement explain:
                sb.Append("EXPLAIN ");
                // Recursion writes the inner statement right after the EXPLAIN keyword.
                Statement(sb, explain.Statement);
                break;
            case VacuumStatement vacuum:
                sb.Append("VACUUM");
                // The schema and the INTO target are independent, so any of the four combinations
                // can be written.
                if (vacuum.Schema is not null)
                    sb.Append(' ').Append(QuoteName(vacuum.Schema));
                if (vacuum.Into is not null)
                {
                    sb.Append(" INTO ");
                    Expression(sb, vacuum.Into, 0);
                }

                break;
            case CheckpointStatement:
                sb.Append("CHECKPOINT");
                break;
            case AnalyzeStatement analyze:
                sb.Append("ANALYZE");
                if (analyze.Table is not null)
                    sb.Append(' ').Append(Name(analyze.Table));
                break;
            case AttachStatement attach:
                sb.Append("ATTACH DATABASE ");
                // The file and key are arbitrary expressions, while the alias is an identifier and
                // goes through QuoteName.
                Expression(sb, attach.File, 0);
                sb.Append(" AS ").Append(QuoteName(attach.Alias));
                if (attach.Key is not null)
                {
                    sb.Append(" KEY ");
                    Expression(sb, attach.Key, 0);
                }

                break;
            case DetachStatement detach:
                sb.Append("DETACH DATABASE ").Append(QuoteName(detach.Alias));
                break;
            case CreateViewStatement view:
                sb.Append("CREATE VIEW ")
                  .Append(view.IfNotExists ? "IF NOT EXISTS " : string.Empty)
                  .Append(Name(view.View));
                // An empty column list writes nothing, and the view's columns then come from the
                // SELECT.
                if (view.Columns.Count > 0)
                {
                    sb.Append(' ');
                    NameList(sb, view.Columns);
                }

                sb.Append(" AS ");
                Select(sb, view.Select);
                break;
            case DropViewStatement drop:
                sb.Append("DROP VIEW ").Append(drop.IfExists ? "IF EXISTS " : string.Empty)
                  .Append(Name(drop.View));
                break;
            case CreateTriggerStatement trigger:
                CreateTrigger(sb, trigger);
                break;
            case DropTriggerStatement drop:
                sb.Append("DROP TRIGGER ").Append(drop.IfExists ? "IF EXISTS " : string.Empty)
                  .Append(Name(drop.Trigger));
                break;
            default:
                // Any statement node without a case ends formatting with an exception naming its
                // type, rather than producing partial text.
                throw new InvalidOperationException(statement.GetType().Name);
        }
    }

    private static void CreateTrigger(StringBuilder sb, CreateTriggerStatement trigger)
    {
        // Any event other than Insert or Update is written as DELETE, and any timing other than
        // Before as AFTER.
        sb.Append("CREATE TRIGGER ").Append(trigger.IfNotExists ? "IF NOT EXISTS " : string.Empty)
          .Append(Name(trigger.Trigger))
          .Append(trigger.Timing == TriggerTiming.Before ? " BEFORE " : " AFTER ")
          .Append(trigger.Event switch
          {
              TriggerEvent.Insert => "INSERT",
              TriggerEvent.Update => "UPDATE",
              _ => "DELETE",
          });
        // The OF column list is written only when columns were recorded, separated by commas after
        // the first one.
        if (trigger.UpdateColumns.Count > 0)
        {
            sb.Append(" OF ");
            for (var i = 0; i < trigger.UpdateColumns.Count; i++)
                sb.Append(i > 0 ? ", " : string.Empty).Append(QuoteName(trigger.UpdateColumns[i]));
        }

        sb.Append(" ON ").Append(QuoteName(trigger.Table)).Append(" FOR EACH ROW");
        if (trigger.When is not null)
        {
            sb.Append(" WHEN ");
            Expression(sb, trigger.When, 0);
        }

        // The body is written one statement per line, each indented two spaces and ended with a
        // semicolon, between BEGIN and END on their own lines.
        sb.Append("\nBEGIN\n");
        foreach (var body in trigger.Body)
        {
            sb.Append("  ");
            // Each body statement goes through the same Statement dispatch as a top-level one.
            Statement(sb, body);
            sb.Append(";\n");
        }

        sb.Append("END");
    }

    private static void Select(StringBuilder sb, SelectStatement select)
    {
        // Each common table expression is written as name, an optional column list, then AS and
        // its full SELECT in parentheses, with commas between entries.
        if (select.With is { } with)
        {
            sb.Append(with.Recursive ? "WITH RECURSIVE " : "WITH ");
            for (var i = 0; i < with.Tables.Count; i++)
            {
                var cte = with.Tables[i];
                if (i > 0)
                    sb.Append(", ");
                sb.Append(QuoteName(cte.Name));
                if (cte.Columns.Count > 0)
                    NameList(sb, cte.Columns);
                sb.Append(" AS (");
                Select(sb, cte.Select);
                sb.Append(')');
            }

            sb.Append(' ');
        }

        // The first core and every compound part go through SelectCore, which writes no WITH,
        // ORDER BY or LIMIT. Those clauses appear once for the whole compound: WITH before the
        // first core, ORDER BY and LIMIT after the last part.
        SelectCore(sb, select);
        foreach (var part in select.Compound)
        {
            // Any operator other than the three named ones is written as INTERSECT.
            sb.Append(part.Operator switch
            {
                CompoundOperator.Union => " UNION ",
                CompoundOperator.UnionAll => " UNION ALL ",
                CompoundOperator.Except => " EXCEPT ",
                _ => " INTERSECT ",
            });
            SelectCore(sb, part.Select);
        }

        if (select.OrderBy.Count > 0)
        {
            sb.Append(" ORDER BY ");
            for (var i = 0; i < select.OrderBy.Count; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                Expression(sb, select.OrderBy[i].Expression, 0);
                if (select.OrderBy[i].Descending)
                    sb.Append(" DESC");
            }
        }

        // OFFSET is written only inside the LIMIT branch, so it appears only together with LIMIT.
        if (select.Limit is not null)
        {
            sb.Append(" LIMIT ");
            Expression(sb, select.Limit, 0);
            if (select.Offset is not null)
            {
                sb.Append(" OFFSET ");
                Expression(sb, select.Offset, 0);
            }
        }
    }

    /// <summary>
    /// Writes the OVER clause as PARTITION BY, ORDER BY and the frame, in that order, skipping any
    /// that are absent; OVER () results when all three are absent.
    /// </summary>
    private static void Window(StringBuilder sb, WindowSpec over)
    {
        sb.Append(" OVER (");
        // Records whether an earlier part was written, so the next part gets a separating space
        // only when it follows something.
        var any = false;
        if (over.PartitionBy.Count > 0)
        {
            sb.Append("PARTITION BY ");
            ExpressionList(sb, over.PartitionBy);
            any = true;
        }

        if (over.OrderBy.Count > 0)
        {
            sb.Append(any ? " ORDER BY " : "ORDER BY ");
            for (var i = 0; i < over.OrderBy.Count; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                Expression(sb, over.OrderBy[i].Expression, 0);
                if (over.OrderBy[i].Descending)
                    sb.Append(" DESC");
            }

            any = true;
        }

        // Emit an explicit frame only when the parser recorded one.
        if (over.Frame is { } frame)
        {
            if (any)
                sb.Append(' ');
            // Both bounds are always written in BETWEEN ... AND ... form, even if the parser saw a
            // single-bound frame.
            sb.Append(frame.Unit == FrameUnit.Rows ? "ROWS BETWEEN " : "RANGE BETWEEN ");
            FrameBoundText(sb, frame.Start);
            sb.Append(" AND ");
            FrameBoundText(sb, frame.End);
        }

        sb.Append(')');
    }

    private static void FrameBoundText(StringBuilder sb, FrameBound bound)
    {
        // The three fixed bounds are keywords. Every other kind is treated as an offset bound:
        // Offset is assumed non-null, and only Preceding gives PRECEDING while every other kind
        // gives FOLLOWING.
        switch (bound.Kind)
        {
            case FrameBoundKind.UnboundedPreceding:
                sb.Append("UNBOUNDED PRECEDING");
                break;
            case FrameBoundKind.UnboundedFollowing:
                sb.Append("UNBOUNDED FOLLOWING");
                break;
            case FrameBoundKind.CurrentRow:
                sb.Append("CURRENT ROW");
                break;
            default:
                Expression(sb, bound.Offset!, 0);
                sb.Append(bound.Kind == FrameBoundKind.Preceding
                    ? " PRECEDING"
                    : " FOLLOWING");
                break;
        }
    }

    private static void SelectCore(StringBuilder sb, SelectStatement select)
    {
        // Writes one SELECT core in clause order: columns, FROM, WHERE, GROUP BY, HAVING. Absent
        // clauses leave no text.
        sb.Append("SELECT ");
        if (select.Distinct)
            sb.Append("DISTINCT ");
        SelectItems(sb, select.Columns);
        if (select.From is not null)
        {
            sb.Append(" FROM ");
            Source(sb, select.From);
        }

        Where(sb, select.Where);
        if (select.GroupBy.Count > 0)
        {
            sb.Append(" GROUP BY ");
            ExpressionList(sb, select.GroupBy);
        }

        if (select.Having is not null)
        {
            sb.Append(" HAVING ");
            Expression(sb, select.Having, 0);
        }
    }

    private static void SelectItems(StringBuilder sb, IReadOnlyList<SelectItem> items)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            var item = items[i];
            // A star item writes * or table.* and never an alias; any other item is assumed to
            // have an expression.
            if (item.IsStar)
            {
                if (item.StarTable is not null)
                    sb.Append(QuoteName(item.StarTable)).Append('.');
                sb.Append('*');
            }
            else
            {
                Expression(sb, item.Expression!, 0);
                Alias(sb, item.Alias);
            }
        }
    }

    /// <summary>
    /// Joins are written left to right by recursing into the left source first, so a left-nested
    /// join tree comes out in its written order without parentheses.
    /// </summary>
    private static void Source(StringBuilder sb, TableSource source)
    {
        switch (source)
        {
            case TableReference table:
                sb.Append(Name(table.Table));
                Alias(sb, table.Alias);
                break;
            case SubquerySource sub:
                // A derived table keeps its own parentheses around the full SELECT, which may
                // include WITH, ORDER BY and LIMIT.
                sb.Append('(');
                Select(sb, sub.Select);
                sb.Append(')');
                Alias(sb, sub.Alias);
                break;
            case JoinSource join:
                Source(sb, join.Left);
                // A cross join flagged as a comma join prints as a comma, keeping FROM a, b in
                // that form; every kind other than Left and Cross is written as a plain JOIN.
                sb.Append(join.Kind switch
                {
                    JoinKind.Left => " LEFT JOIN ",
                    JoinKind.Cross => join.Comma ? ", " : " CROSS JOIN ",
                    _ => " JOIN ",
                });
                Source(sb, join.Right);
                // Only a join with a condition gets ON; cross and comma joins normally have none.
                if (join.Condition is not null)
                {
                    sb.Append(" ON ");
                    Expression(sb, join.Condition, 0);
                }

                break;
        }
    }

    private static void Insert(StringBuilder sb, InsertStatement insert)
    {
        // Any conflict mode other than Ignore or Replace writes a plain INSERT INTO.
        sb.Append(insert.Conflict switch
        {
            InsertConflict.Ignore => "INSERT OR IGNORE INTO ",
            InsertConflict.Replace => "INSERT OR REPLACE INTO ",
            _ => "INSERT INTO ",
        }).Append(Name(insert.Table));
        if (insert.Columns.Count > 0)
        {
            sb.Append(' ');
            NameList(sb, insert.Columns);
        }

        // The row source is chosen in a fixed order: VALUES rows when present, otherwise a SELECT,
        // otherwise DEFAULT VALUES. If both Values and Select were set, only the VALUES rows would
        // be written.
        if (insert.Values is not null)
        {
            sb.Append(" VALUES ");
            // Each row is written as its own parenthesised list, with commas between rows, e.g.
            // VALUES (1, 2), (3, 4).
            for (var i = 0; i < insert.Values.Count; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.Append('(');
                ExpressionList(sb, insert.Values[i]);
                sb.Append(')');
            }
        }
        else if (insert.Select is not null)
        {
            sb.Append(' ');
            Select(sb, insert.Select);
        }
        else
        {
            sb.Append(" DEFAULT VALUES");
        }

        if (insert.OnConflict is { } conflict)
        {
            sb.Append(" ON CONFLICT");
            if (conflict.TargetColumns.Count > 0)
            {
                sb.Append(' ');
                NameList(sb, conflict.TargetColumns);
            }

            // DO NOTHING and DO UPDATE exclude each other; the assignments and their optional
            // WHERE appear only in the update branch.
            if (conflict.DoNothing)
            {
                sb.Append(" DO NOTHING");
            }
            else
            {
                sb.Append(" DO UPDATE SET ");
                Assignments(sb, conflict.Assignments);
                Where(sb, conflict.Where);
            }
        }

        Returning(sb, insert.Returning);
    }

    private static void CreateTable(StringBuilder sb, CreateTableStatement create)
    {
        sb.Append("CREATE ").Append(create.Temporary ? "TEMP " : string.Empty).Append("TABLE ")
          .Append(create.IfNotExists ? "IF NOT EXISTS " : string.Empty)
          .Append(Name(create.Table));
        // CREATE TABLE AS SELECT returns before the parenthesised definition, so any column or
        // constraint lists are not written.
        if (create.AsSelect is not null)
        {
            sb.Append(" AS ");
            Select(sb, create.AsSelect);
            return;
        }

        sb.Append(" (");
        var first = true;
        foreach (var column in create.Columns)
        {
            if (!first)
                sb.Append(", ");
            first = false;
            ColumnDefinition(sb, column);
        }

        // Table constraints come after all column definitions, each with a leading comma.
        foreach (var constraint in create.Constraints)
        {
            sb.Append(", ");
            TableConstraint(sb, constraint);
        }

        sb.Append(')');
    }

    private static void ColumnDefinition(StringBuilder sb, ColumnDefinition column)
    {
        sb.Append(QuoteName(column.Name));
        // The type is optional; when present its text comes from the type's ToSql method.
        if (column.Type is { } type)
            sb.Append(' ').Append(type.ToSql());
        foreach (var constraint in column.Constraints)
        {
            sb.Append(' ');
            if (constraint.Name is not null)
                sb.Append("CONSTRAINT ").Append(QuoteName(constraint.Name)).Append(' ');
            // Each constraint is written in its stored order, with a space before it and an
            // optional CONSTRAINT name prefix.
            switch (constraint.Kind)
            {
                case ColumnConstraintKind.NotNull:
                    sb.Append("NOT NULL");
                    break;
                case ColumnConstraintKind.Null:
                    sb.Append("NULL");
                    break;
                case ColumnConstraintKind.Default:
                    sb.Append("DEFAULT ");
                    DefaultValue(sb, constraint.Expression!);
                    break;
                case ColumnConstraintKind.Collate:
                    sb.Append("COLLATE ").Append(Collation.GetName(constraint.Collation));
                    break;
                case ColumnConstraintKind.PrimaryKey:
                    sb.Append("PRIMARY KEY")
                      .Append(constraint.Descending ? " DESC" : string.Empty)
                      .Append(constraint.Autoincrement ? " AUTOINCREMENT" : string.Empty);
                    break;
                case ColumnConstraintKind.Unique:
                    sb.Append("UNIQUE");
                    break;
                case ColumnConstraintKind.Check:
                    sb.Append("CHECK (");
                    Expression(sb, constraint.Expression!, 0);
                    sb.Append(')');
                    break;
                case ColumnConstraintKind.References:
                    ForeignKey(sb, constraint.Reference!);
                    break;
                case ColumnConstraintKind.Generated:
                    // ShortForm selects the AS (...) spelling over GENERATED ALWAYS AS (...);
                    // STORED is added only when flagged.
                    sb.Append(constraint.ShortForm ? "AS (" : "GENERATED ALWAYS AS (");
                    Expression(sb, constraint.Expression!, 0);
                    sb.Append(constraint.Stored ? ") STORED" : ")");
                    break;
            }
        }
    }

    /// <summary>
    /// A DEFAULT value is a defaultValue production, not a bare expression : keywords and unary
    /// operators must be parenthesised to round-trip.
    /// </summary>
    private static void DefaultValue(StringBuilder sb, SqlExpression value)
    {
        // Only literals, parameters, calls, CAST, CASE, and a unary minus or plus applied directly
        // to a literal are written bare. So DEFAULT 0, DEFAULT -1 and DEFAULT CURRENT_VALUE() stay
        // bare, while DEFAULT (a + 1), DEFAULT (NOT x) and DEFAULT (- (1)) get parentheses.
        var simple = value is LiteralExpression or ParameterExpression or FunctionCallExpression
            or CastExpression or CaseExpression || value is UnaryExpression
        {
            Operator: UnaryOperator.Negate or UnaryOperator.Plus,
            Operand: LiteralExpression,
        };
        if (simple)
        {
            Expression(sb, value, 0);
            return;
        }

        // Inside the added parentheses the expression starts again at minimum strength 0.
        sb.Append('(');
        Expression(sb, value, 0);
        sb.Append(')');
    }

    private static void TableConstraint(StringBuilder sb, TableConstraint constraint)
    {
        if (constraint.Name is not null)
            sb.Append("CONSTRAINT ").Append(QuoteName(constraint.Name)).Append(' ');
        switch (constraint.Kind)
        {
            case TableConstraintKind.PrimaryKey:
                sb.Append("PRIMARY KEY ");
                IndexedColumns(sb, constraint.Columns);
                break;
            case TableConstraintKind.Unique:
                sb.Append("UNIQUE ");
                IndexedColumns(sb, constraint.Columns);
                break;
            case TableConstraintKind.Check:
                sb.Append("CHECK (");
                Expression(sb, constraint.Expression!, 0);
                sb.Append(')');
                break;
            case TableConstraintKind.ForeignKey:
                sb.Append("FOREIGN KEY ");
                // A foreign key's local columns keep only their names; any collation or DESC on
                // them is not written.
                NameList(sb, [.. constraint.Columns.Select(c => c.Name)]);
                sb.Append(' ');
                ForeignKey(sb, constraint.Reference!);
                break;
        }
    }

    private static void ForeignKey(StringBuilder sb, ForeignKeyClause reference)
    {
        // Any action value not matched here is written as NO ACTION.
        static string Action(ReferentialAction action) => action switch
        {
            ReferentialAction.Cascade => "CASCADE",
            ReferentialAction.SetNull => "SET NULL",
            ReferentialAction.Restrict => "RESTRICT",
            _ => "NO ACTION",
        };
        sb.Append("REFERENCES ").Append(QuoteName(reference.Table));
        if (reference.Columns.Count > 0)
        {
            sb.Append(' ');
            NameList(sb, reference.Columns);
        }

        // NO ACTION clauses are left out because the value is compared against NoAction first, so
        // a clause is written only for a non-default action.
        if (reference.OnDelete != ReferentialAction.NoAction)
            sb.Append(" ON DELETE ").Append(Action(reference.OnDelete));
        if (reference.OnUpdate != ReferentialAction.NoAction)
            sb.Append(" ON UPDATE ").Append(Action(reference.OnUpdate));
    }

    private static void IndexedColumns(StringBuilder sb, IReadOnlyList<IndexedColumn> columns)
    {
        sb.Append('(');
        for (var i = 0; i < columns.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            // Calls and casts are written bare because they carry their own parentheses. Any other
            // expression is wrapped, e.g. a + b becomes (a + b). A column with no expression is
            // written as its quoted name.
            if (columns[i].Expression is FunctionCallExpression or CastExpression)
                Expression(sb, columns[i].Expression!, 0);
            else
                sb.Append(columns[i].Expression is { } expression
                    ? "(" + Format(expression) + ")"
                    : QuoteName(columns[i].Name));
            // The collation is written before DESC, and each is added only when present.
            if (columns[i].Collation is { } collation)
                sb.Append(" COLLATE ").Append(Collation.GetName(collation));
            if (columns[i].Descending)
                sb.Append(" DESC");
        }

        sb.Append(')');
    }

    private static void AlterAction(StringBuilder sb, AlterTableAction action)
    {
        // The quoted column name is computed once for every action that uses it. It is empty when
        // no column was given, which the actions that need a column do not expect.
        var column = action.Column is null ? string.Empty : QuoteName(action.Column);
        switch (action.Kind)
        {
            case AlterTableActionKind.AddColumn:
                sb.Append("ADD COLUMN ");
                ColumnDefinition(sb, action.NewColumn!);
                break;
            case AlterTableActionKind.DropColumn:
                sb.Append("DROP COLUMN ").Append(column);
                break;
            case AlterTableActionKind.RenameTable:
                sb.Append("RENAME TO ").Append(QuoteName(action.NewName!));
                break;
            case AlterTableActionKind.RenameColumn:
                sb.Append("RENAME COLUMN ").Append(column)
                  .Append(" TO ").Append(QuoteName(action.NewName!));
                break;
            case AlterTableActionKind.AlterColumnType:
                sb.Append("ALTER COLUMN ").Append(column)
                  .Append(" TYPE ").Append(action.Type.ToSql());
                break;
            case AlterTableActionKind.SetNotNull:
                sb.Append("ALTER COLUMN ").Append(column).Append(" SET NOT NULL");
                break;
            case AlterTableActionKind.DropNotNull:
                sb.Append("ALTER COLUMN ").Append(column).Append(" DROP NOT NULL");
                break;
            case AlterTableActionKind.SetDefault:
                sb.Append("ALTER COLUMN ").Append(column).Append(" SET DEFAULT ");
                DefaultValue(sb, action.Expression!);
                break;
            case AlterTableActionKind.DropDefault:
                sb.Append("ALTER COLUMN ").Append(column).Append(" DROP DEFAULT");
                break;
            case AlterTableActionKind.SetCollate:
                sb.Append("ALTER COLUMN ").Append(column)
                  .Append(" SET COLLATE ").Append(Collation.GetName(action.Collation));
                break;
            case AlterTableActionKind.AddConstraint:
                sb.Append("ADD ");
                TableConstraint(sb, action.Constraint!);
                break;
            case AlterTableActionKind.DropConstraint:
                // The constraint's name is stored in the action's Column slot and goes through
                // QuoteName like a column.
                sb.Append("DROP CONSTRAINT ").Append(column);
                break;
        }
    }

    private static void Pragma(StringBuilder sb, PragmaStatement pragma)
    {
        sb.Append("PRAGMA ");
        if (pragma.Schema is not null)
            sb.Append(QuoteName(pragma.Schema)).Append('.');
        sb.Append(QuoteName(pragma.Name));
        if (pragma.Value is null)
            return;
        sb.Append(pragma.IsCall ? "(" : " = ");
        // A word-like value parsed as a column reference is written from its column text alone,
        // bare if it passes IsBareWord and quoted otherwise; any schema or table qualifier on it
        // is not written.
        if (pragma.Value is ColumnExpression word)
            sb.Append(IsBareWord(word.Column) ? word.Column : QuoteName(word.Column));
        else
            Expression(sb, pragma.Value, 0);
        if (pragma.IsCall)
            sb.Append(')');

        // Unlike QuoteName, this test does not check reserved words. It rejects TRUE and FALSE in
        // any case so they are quoted and not read back as boolean literals.
        static bool IsBareWord(string text) =>
            text.Length > 0 && SqlLexer.IsIdentifierStart(text[0])
                && text.All(SqlLexer.IsIdentifierPart)
            && !text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Schema and object name are quoted separately, so a qualified name becomes schema.name with a
    /// dot that is never inside quotes.
    /// </summary>
    private static string Name(ObjectName name) =>
        name.Schema is null
            ? QuoteName(name.Name)
            : QuoteName(name.Schema) + "." + QuoteName(name.Name);

    /// <summary>
    /// Aliases are always written with an explicit AS.
    /// </summary>
    private static void Alias(StringBuilder sb, string? alias)
    {
        if (alias is not null)
            sb.Append(" AS ").Append(QuoteName(alias));
    }

    private static void Where(StringBuilder sb, SqlExpression? where)
    {
        if (where is not null)
        {
            sb.Append(" WHERE ");
            Expression(sb, where, 0);
        }
    }

    /// <summary>
    /// An empty RETURNING list writes nothing.
    /// </summary>
    private static void Returning(StringBuilder sb, IReadOnlyList<SelectItem> items)
    {
        if (items.Count > 0)
        {
            sb.Append(" RETURNING ");
            SelectItems(sb, items);
        }
    }

    private static void Assignments(StringBuilder sb, IReadOnlyList<Assignment> assignments)
    {
        for (var i = 0; i < assignments.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            // Each assignment is column = value, with the value at strength 0 because the comma
            // and SET delimit it.
            sb.Append(QuoteName(assignments[i].Column)).Append(" = ");
            Expression(sb, assignments[i].Value, 0);
        }
    }

    private static void NameList(StringBuilder sb, IReadOnlyList<string> names)
    {
        // The parentheses are written even for an empty list, giving ().
        sb.Append('(');
        for (var i = 0; i < names.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            sb.Append(QuoteName(names[i]));
        }

        sb.Append(')');
    }

    private static void ExpressionList(StringBuilder sb, IReadOnlyList<SqlExpression> list)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            Expression(sb, list[i], 0);
        }
    }

    private static void Expression(StringBuilder sb, SqlExpression expression, int minPrecedence)
    {
        // Parenthesising is decided once, before the node is written, from its own strength
        // against the caller's minimum. The closing parenthesis is written after the switch, so
        // every case is wrapped the same way.
        var parenthesised = Precedence(expression) < minPrecedence;
        if (parenthesised)
            sb.Append('(');
        switch (expression)
        {
            case LiteralExpression literal:
                Literal(sb, literal.Value);
                break;
            case ParameterExpression parameter:
                // The parameter name is appended exactly as stored, without quoting.
                sb.Append('@').Append(parameter.Name);
                break;
            case ColumnExpression column:
                // Each qualifier part is quoted separately, so schema.table.column keeps its dots
                // outside the quotes.
                if (column.Schema is not null)
                    sb.Append(QuoteName(column.Schema)).Append('.');
                if (column.Table is not null)
                    sb.Append(QuoteName(column.Table)).Append('.');
                sb.Append(QuoteName(column.Column));
                break;
            case UnaryExpression unary:
                // The operator keeps a trailing space so that a negative operand cannot run into
                // it: the negation of -5 is written as - -5.
                sb.Append(unary.Operator switch
                {
                    UnaryOperator.Negate => "- ",
                    UnaryOperator.Not => "NOT ",
                    _ => "+ ",
                });
                // NOT accepts operands down to the NOT level, so NOT a = b needs no parentheses.
                // Minus and plus demand the unary level, so negating a + b is written as - (a +
                // b).
                Expression(sb, unary.Operand, unary.Operator == UnaryOperator.Not ? PrecNot : PrecUnary);
                break;
            case BinaryExpression binary:
            {
                // Left operands may match this node's strength; right ones must bind tighter. For
                // example, with subtraction (strength 5), (a - b) - c is written as a - b - c,
                // while a - (b - c) keeps its parentheses because 5 is below 6. Comparisons
                // instead require additive strength on the right, so a = (b = c) stays
                // parenthesised.
                var strength = Precedence(binary);
                // Operators associate to the left, so the right operand demands one tighter.
                var rightMin = strength == PrecPredicate ? PrecAdditive : strength + 1;
                Expression(sb, binary.Left, strength);
                sb.Append(' ').Append(Operator(binary.Operator)).Append(' ');
                Expression(sb, binary.Right, rightMin);
                break;
            }
            case LikeExpression like:
                // The tested operand may itself be a predicate, while the pattern and escape must
                // be additive or tighter. So a LIKE (b = c) gets parentheses around b = c.
                Expression(sb, like.Operand, PrecPredicate);
                sb.Append(like.Negated ? " NOT LIKE " : " LIKE ");
                Expression(sb, like.Pattern, PrecAdditive);
                if (like.Escape is not null)
                {
                    sb.Append(" ESCAPE ");
                    Expression(sb, like.Escape, PrecAdditive);
                }

                break;
            case BetweenExpression between:
                Expression(sb, between.Operand, PrecPredicate);
                sb.Append(between.Negated ? " NOT BETWEEN " : " BETWEEN ");
                // Both bounds demand additive strength, so an AND inside a bound is parenthesised
                // and cannot be mistaken for the BETWEEN separator.
                Expression(sb, between.Low, PrecAdditive);
                sb.Append(" AND ");
                Expression(sb, between.High, PrecAdditive);
                break;
            case InExpression inList:
                Expression(sb, inList.Operand, PrecPredicate);
                sb.Append(inList.Negated ? " NOT IN (" : " IN (");
                // The list parentheses come from the keyword text, so a subquery or value list is
                // never wrapped twice.
                if (inList.Subquery is not null)
                    Select(sb, inList.Subquery);
                else
                    ExpressionList(sb, inList.Values!);
                sb.Append(')');
                break;
            case IsNullExpression isNull:
                Expression(sb, isNull.Operand, PrecPredicate);
                sb.Append(isNull.Negated ? " IS NOT NULL" : " IS NULL");
                break;
            case CaseExpression caseExpression:
                sb.Append("CASE");
                // The operand, conditions, results and ELSE are all written at strength 0 because
                // CASE, WHEN, THEN, ELSE and END delimit them.
                if (caseExpression.Operand is not null)
                {
                    sb.Append(' ');
                    Expression(sb, caseExpression.Operand, 0);
                }

                foreach (var when in caseExpression.Whens)
                {
                    sb.Append(" WHEN ");
                    Expression(sb, when.When, 0);
                    sb.Append(" THEN ");
                    Expression(sb, when.Then, 0);
                }

                if (caseExpression.Else is not null)
                {
                    sb.Append(" ELSE ");
                    Expression(sb, caseExpression.Else, 0);
                }

                sb.Append(" END");
                break;
            // Matches only calls named exactly RAISE whose first argument is a text literal; any
            // other RAISE call falls through to the general call case below.
            case FunctionCallExpression { Name: "RAISE", Arguments.Count: >= 1 } raise
            when raise.Arguments[0] is LiteralExpression { Value.Type: DravonixType.Text } action:
                // RAISE(IGNORE) / RAISE(ABORT, 'msg') compiles to a call, but it must print back
                // as keywords : the argument is a name, not an expression.
                sb.Append("RAISE(").Append(action.Value.AsString());
                // Arguments after the first, such as a message, are ordinary expressions and keep
                // their literal quoting.
                for (var i = 1; i < raise.Arguments.Count; i++)
                {
                    sb.Append(", ");
                    Expression(sb, raise.Arguments[i], 0);
                }

                sb.Append(')');
                break;
            case FunctionCallExpression call:
                // The function name is appended as stored, without quoting, before its argument
                // list.
                sb.Append(call.Name).Append('(');
                // A star call writes only *, and any DISTINCT flag or argument list is not written
                // in that case.
                if (call.Star)
                    sb.Append('*');
                else
                {
                    if (call.Distinct)
                        sb.Append("DISTINCT ");
                    ExpressionList(sb, call.Arguments);
                }

                sb.Append(')');
                // A window specification follows the closing parenthesis of the call.
                if (call.Over is { } over)
                    Window(sb, over);
                break;
            case CastExpression cast:
                sb.Append("CAST(");
                Expression(sb, cast.Operand, 0);
                sb.Append(" AS ").Append(cast.Type.ToSql()).Append(')');
                break;
            case ExistsExpression exists:
                sb.Append("EXISTS (");
                Select(sb, exists.Subquery);
                sb.Append(')');
                break;
            case SubqueryExpression subquery:
                sb.Append('(');
                Select(sb, subquery.Subquery);
                sb.Append(')');
                break;
            case CollateExpression collate:
                // The operand must be at collate strength or tighter, so (a || b) COLLATE x keeps
                // its parentheses, and so does a negative literal, as in (-5) COLLATE x.
                Expression(sb, collate.Operand, PrecCollate);
                sb.Append(" COLLATE ").Append(Collation.GetName(collate.Collation));
                break;
            default:
                // An expression node without a case throws with its type name; an opening
                // parenthesis already appended stays in the builder, which is discarded because
                // the exception leaves Format.
                throw new InvalidOperationException(expression.GetType().Name);
        }

        if (parenthesised)
            sb.Append(')');
    }

    /// <summary>
    /// Order matters: the specific binary operator patterns come before the catch-all
    /// BinaryExpression arm that gives comparisons the predicate level, and the negative literal
    /// arm comes before the primary default.
    /// </summary>
    private static int Precedence(SqlExpression expression) => expression switch
    {
        BinaryExpression { Operator: BinaryOperator.Or } => PrecOr,
        BinaryExpression { Operator: BinaryOperator.And } => PrecAnd,
        BinaryExpression { Operator: BinaryOperator.Add or BinaryOperator.Subtract }
            => PrecAdditive,
        BinaryExpression
        {
            Operator: BinaryOperator.Multiply or BinaryOperator.Divide or BinaryOperator.Modulo,
        } => PrecMultiplicative,
        BinaryExpression { Operator: BinaryOperator.Concat } => PrecConcat,
        BinaryExpression => PrecPredicate,
        UnaryExpression { Operator: UnaryOperator.Not } => PrecNot,
        UnaryExpression => PrecUnary,
        LikeExpression or BetweenExpression or InExpression or IsNullExpression => PrecPredicate,
        CollateExpression => PrecCollate,
        // A negative numeric literal is emitted as a unary minus, so it must be
        // parenthesised where only a primary is allowed.
        LiteralExpression { Value: var value } when IsNegative(in value) => PrecUnary,
        _ => PrecPrimary,
    };

    /// <summary>
    /// Only numeric types can be negative; every other type reports false. For Real,
    /// double.IsNegative is also true for negative zero, which prints as -0 and needs the same
    /// treatment.
    /// </summary>
    private static bool IsNegative(in DravonixValue value) => value.Type switch
    {
        DravonixType.Integer => value.AsInt64() < 0,
        DravonixType.Decimal => value.AsDecimal() < 0m,
        DravonixType.Real => double.IsNegative(value.AsDouble()),
        _ => false,
    };

    /// <summary>
    /// Concatenation is the only operator without its own arm, so it and any unmapped operator
    /// print as ||.
    /// </summary>
    private static string Operator(BinaryOperator op) => op switch
    {
        BinaryOperator.Or => "OR",
        BinaryOperator.And => "AND",
        BinaryOperator.Equal => "=",
        BinaryOperator.NotEqual => "<>",
        BinaryOperator.Less => "<",
        BinaryOperator.LessOrEqual => "<=",
        BinaryOperator.Greater => ">",
        BinaryOperator.GreaterOrEqual => ">=",
        BinaryOperator.Add => "+",
        BinaryOperator.Subtract => "-",
        BinaryOperator.Multiply => "*",
        BinaryOperator.Divide => "/",
        BinaryOperator.Modulo => "%",
        _ => "||",
    };

    private static void Literal(StringBuilder sb, in DravonixValue value)
    {
        switch (value.Type)
        {
            case DravonixType.Null:
                sb.Append("NULL");
                break;
            case DravonixType.Integer:
                // Integers and decimals use the invariant culture, so the decimal separator is
                // always a dot whatever the thread's culture.
                sb.Append(value.AsInt64().ToString(CultureInfo.InvariantCulture));
                break;
            case DravonixType.Decimal:
                sb.Append(value.AsDecimal().ToString(CultureInfo.InvariantCulture));
                break;
            case DravonixType.Real:
            {
                // The round-trip R format keeps every digit. For example, 1.0 prints as 1 and
                // becomes 1E0, and 2.5 becomes 2.5E0, while 1E+20 already has an exponent and is
                // left unchanged.
                var text = value.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                sb.Append(text);
                // Keep it lexically a REAL : without an exponent a round value
                // would come back as an INTEGER.
                if (!text.Contains('E', StringComparison.Ordinal))
                    sb.Append("E0");
                break;
            }
            case DravonixType.Boolean:
                sb.Append(value.AsBoolean() ? "TRUE" : "FALSE");
                break;
            case DravonixType.Text:
                // Embedded single quotes are doubled, so it's is written as 'it''s'.
                sb.Append('\'').Append(value.AsString().Replace("'", "''",
                    StringComparison.Ordinal)).Append('\'');
                break;
            case DravonixType.Blob:
                // Convert.ToHexString gives uppercase hex with two digits per byte, so bytes 0x0A
                // 0xFF are written as X'0AFF'; an empty blob gives X''.
                sb.Append("X'").Append(Convert.ToHexString(value.AsBlob())).Append('\'');
                break;
            default:
                throw new InvalidOperationException(value.Type.ToString());
        }
    }
}
