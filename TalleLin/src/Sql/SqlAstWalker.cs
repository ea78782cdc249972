/*
 * Gives one shared definition of which expressions sit directly under an expression node. Children
 * yields those operands for each node kind. Any then uses them for a depth-first search that stops
 * at the first node the predicate accepts. Subquery bodies are statements, so Children never
 * yields them. Callers that must reach inside subqueries use IsSubquery to spot those nodes and
 * walk the statement themselves.
 */
using TalleLin.Sql.Ast;

namespace TalleLin.Sql;

/// <summary>Traversal used by compilation, feature gates, and dependency checks so syntax changes keep one walking contract.</summary>
internal static class SqlAstWalker
{
    /// <summary>Whether any expression in the tree satisfies the predicate, reporting it.</summary>
    public static bool Any(this SqlExpression expression, Func<SqlExpression, bool> predicate, out SqlExpression? found)
    {
        // An explicit stack replaces recursion, so very deep nesting cannot overflow the call
        // stack. Children are pushed in order and popped in reverse, so siblings are visited
        // last-first.
        var pending = new Stack<SqlExpression>();
        pending.Push(expression);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            // The predicate sees a node before its children. The reported node is the first match
            // popped, not necessarily the leftmost one.
            if (predicate(node))
            {
                found = node;
                return true;
            }

            foreach (var child in Children(node))
            {
                pending.Push(child);
            }
        }

        // The search only returns false after every reachable node has been tested. That includes
        // the root.
        found = null;
        return false;
    }

    /// <summary>Every expression directly inside the node; subquery bodies are statements, not children here.</summary>
    public static IEnumerable<SqlExpression> Children(SqlExpression node)
    {
        // Kinds not listed here yield nothing, which makes them leaves. Subquery and EXISTS nodes
        // are among them.
        switch (node)
        {
            case UnaryExpression unary:
                yield return unary.Operand;
                break;
            case BinaryExpression binary:
                yield return binary.Left;
                yield return binary.Right;
                break;
            case LikeExpression like:
                yield return like.Operand;
                yield return like.Pattern;
                if (like.Escape is not null)
                {
                    yield return like.Escape;
                }
                break;
            case BetweenExpression between:
                yield return between.Operand;
                yield return between.Low;
                yield return between.High;
                break;
            case InExpression inList:
                yield return inList.Operand;
                // Values may be null. Only the operand is yielded then, and any subquery in the
                // node is left to IsSubquery callers.
                if (inList.Values is not null)
                {
                    foreach (var value in inList.Values)
                    {
                        yield return value;
                    }
                }
                break;
            case IsNullExpression isNull:
                yield return isNull.Operand;
                break;
            case CaseExpression caseExpression:
                if (caseExpression.Operand is not null)
                {
                    yield return caseExpression.Operand;
                }
                foreach (var whenThen in caseExpression.Whens)
                {
                    yield return whenThen.When;
                    yield return whenThen.Then;
                }
                if (caseExpression.Else is not null)
                {
                    yield return caseExpression.Else;
                }
                break;
            case FunctionCallExpression call:
                foreach (var argument in call.Arguments)
                {
                    yield return argument;
                }
                // Window PARTITION BY keys, ORDER BY terms and frame offsets count as children of
                // the call. A search therefore finds expressions inside OVER clauses too.
                if (call.Over is { } window)
                {
                    foreach (var key in window.PartitionBy)
                    {
                        yield return key;
                    }
                    foreach (var term in window.OrderBy)
                    {
                        yield return term.Expression;
                    }
                    // A frame bound contributes an expression only when it carries an Offset.
                    // Bounds without an offset add nothing.
                    if (window.Frame?.Start.Offset is { } startOffset)
                    {
                        yield return startOffset;
                    }
                    if (window.Frame?.End.Offset is { } endOffset)
                    {
                        yield return endOffset;
                    }
                }
                break;
            case CastExpression cast:
                yield return cast.Operand;
                break;
            case CollateExpression collate:
                yield return collate.Operand;
                break;
        }
    }

    /// <summary>Whether the node introduces its own statement tree.</summary>
    public static bool IsSubquery(SqlExpression e)
    {
        // An IN node counts only when its Subquery is set. Plain value-list IN is an ordinary
        // expression.
        return e is SubqueryExpression or ExistsExpression || e is InExpression { Subquery: not null };
    }
}
