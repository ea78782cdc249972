/*
 * Gathers every table and view name a statement reaches. It drives two stacks, one of statements
 * and one of expressions, until both are empty. Statements push their target table, their nested
 * statements and their expressions. Expressions are walked through SqlAstWalker.Children, and any
 * subquery they hold is pushed back as a statement. CTE names are collected along the way and
 * removed at the end, so only real schema objects remain.
 */
using TalleLin.Sql.Ast;

namespace TalleLin.Sql;

/// <summary>Names a statement reads or writes, the input to schema-cache invalidation and routing choices.</summary>
internal static class SqlDependencies
{
    /// <summary>Table and view names reached anywhere in the statement, writes included.</summary>
    public static HashSet<string> Objects(SqlStatement statement)
    {
        // Names compare case-insensitively, so "Users" and "users" count as one object.
        var objects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Gathered from every WITH clause in the tree, not only the outermost one.
        var cteNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var statements = new Stack<SqlStatement>();
        var expressions = new Stack<SqlExpression>();
        statements.Push(statement);
        // Pending expressions are drained before the next statement is popped. Either order
        // reaches every node, because both stacks are checked until empty.
        while (statements.Count > 0 || expressions.Count > 0)
        {
            if (expressions.Count > 0)
            {
                var expression = expressions.Pop();
                switch (expression)
                {
                    // Subqueries are queued as statements. The walker's Children does not enter
                    // them, so this is the only way their tables get reached.
                    case SubqueryExpression { Subquery: var subquery }:
                        statements.Push(subquery);
                        break;
                    case ExistsExpression { Subquery: var subquery }:
                        statements.Push(subquery);
                        break;
                    case InExpression { Subquery: { } subquery }:
                        statements.Push(subquery);
                        break;
                }
                // Children are still walked for subquery nodes. This reaches, for example, the
                // operand of an IN with a subquery.
                foreach (var child in SqlAstWalker.Children(expression))
                {
                    expressions.Push(child);
                }

                continue;
            }

            switch (statements.Pop())
            {
                case SelectStatement select:
                    // Each CTE body is walked like any other statement, so tables it reads are
                    // recorded. Only the CTE's own name is set aside.
                    if (select.With is { } withClause)
                    {
                        foreach (var cte in withClause.Tables)
                        {
                            cteNames.Add(cte.Name);
                            statements.Push(cte.Select);
                        }
                    }

                    AddSelect(select, objects, statements, expressions);
                    break;
                case InsertStatement insert:
                    // The write target is always recorded, even when no expression reads from it.
                    objects.Add(insert.Table.Name);
                    if (insert.Select is not null)
                    {
                        statements.Push(insert.Select);
                    }
                    if (insert.Values is not null)
                    {
                        foreach (var row in insert.Values)
                        {
                            Push(expressions, row);
                        }
                    }
                    // The upsert's assignment values and WHERE clause are scanned for subqueries,
                    // like any other expression.
                    if (insert.OnConflict is { } upsert)
                    {
                        PushAssignments(expressions, upsert.Assignments);
                        Push(expressions, upsert.Where);
                    }
                    PushItems(expressions, insert.Returning);
                    break;
                case UpdateStatement update:
                    objects.Add(update.Table.Name);
                    PushAssignments(expressions, update.Assignments);
                    Push(expressions, update.Where);
                    PushItems(expressions, update.Returning);
                    break;
                case DeleteStatement delete:
                    objects.Add(delete.Table.Name);
                    Push(expressions, delete.Where);
                    PushItems(expressions, delete.Returning);
                    break;
                // Only the view's SELECT is walked. The name being created is not itself added.
                case CreateViewStatement view:
                    statements.Push(view.Select);
                    break;
                // Only the WHEN condition and the body statements are walked here.
                case CreateTriggerStatement trigger:
                    Push(expressions, trigger.When);
                    foreach (var body in trigger.Body)
                    {
                        statements.Push(body);
                    }

                    break;
            }
        }

        // Removal is by name across the whole statement. In WITH t AS (SELECT 1) SELECT * FROM t,
        // "t" is dropped and the result is empty. A real table named like any CTE in the statement
        // is dropped as well.
        objects.ExceptWith(cteNames);
        return objects;
    }

    /// <summary>Whether the select lists an asterisk, what tells a fresh connection which tables grew invisible columns.</summary>
    public static bool UsesStar(SelectStatement select)
    {
        // Checks the select's own column list and its compound parts recursively. It does not look
        // inside subqueries, derived tables or CTE bodies.
        foreach (var column in select.Columns)
        {
            if (column.IsStar)
            {
                return true;
            }
        }

        foreach (var part in select.Compound)
        {
            if (UsesStar(part.Select))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The FROM clause is a join tree, so it gets its own stack. Leaf tables are recorded directly,
    /// and derived tables go back onto the statement stack.
    /// </summary>
    private static void AddSelect(SelectStatement select, HashSet<string> names, Stack<SqlStatement> statements, Stack<SqlExpression> expressions)
    {
        PushItems(expressions, select.Columns);
        if (select.From is not null)
        {
            var sources = new Stack<TableSource>();
            sources.Push(select.From);
            while (sources.Count > 0)
            {
                switch (sources.Pop())
                {
                    case TableReference table:
                        names.Add(table.Table.Name);
                        break;
                    case SubquerySource derived:
                        statements.Push(derived.Select);
                        break;
                    case JoinSource join:
                        // Both sides of a join are explored, and the ON condition goes to the
                        // expression stack.
                        sources.Push(join.Left);
                        sources.Push(join.Right);
                        Push(expressions, join.Condition);
                        break;
                }
            }
        }

        Push(expressions, select.Where);
        // GroupBy is a list, so this picks the list overload. Where and Having are single,
        // possibly null, expressions.
        Push(expressions, select.GroupBy);
        Push(expressions, select.Having);
        foreach (var part in select.Compound)
        {
            // Each compound part, for example the right side of a UNION, is processed as a
            // separate statement.
            statements.Push(part.Select);
        }
        foreach (var term in select.OrderBy)
        {
            Push(expressions, term.Expression);
        }
        Push(expressions, select.Limit);
        Push(expressions, select.Offset);
    }

    /// <summary>
    /// A null expression is skipped here, so callers pass optional clauses without checking them.
    /// </summary>
    private static void Push(Stack<SqlExpression> stack, SqlExpression? expression)
    {
        if (expression is not null)
        {
            stack.Push(expression);
        }
    }

    private static void Push(Stack<SqlExpression> stack, IReadOnlyList<SqlExpression> list)
    {
        foreach (var expression in list)
        {
            stack.Push(expression);
        }
    }

    /// <summary>
    /// A select item may carry no expression, such as a star column. The nullable overload then
    /// ignores it.
    /// </summary>
    private static void PushItems(Stack<SqlExpression> stack, IReadOnlyList<SelectItem> items)
    {
        foreach (var item in items)
        {
            Push(stack, item.Expression);
        }
    }

    private static void PushAssignments(Stack<SqlExpression> stack, IReadOnlyList<Assignment> assignments)
    {
        foreach (var assignment in assignments)
        {
            stack.Push(assignment.Value);
        }
    }
}
