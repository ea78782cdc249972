/*
 * Traverses and compares bound expression trees, all built on Children, which lists each node's
 * direct operands. All walks a whole tree through Children, and CollectColumns and
 * IsRowIndependent scan that walk. Same and SameChildren compare two trees recursively by pairing
 * their children in order. Subquery plans are never entered: only an IN subquery's outer operand
 * counts as a child, so columns and calls inside a child plan are invisible to these helpers.
 */
using TalleLin.Collations;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>Expression-tree traversal primitives.</summary>
internal static class BoundWalker
{
    /// <summary>Direct children in evaluation order.</summary>
    public static IEnumerable<BoundExpression> Children(BoundExpression node)
    {
        // Literals, parameters, columns and subqueries without an operand match no case and yield
        // nothing.
        switch (node)
        {
            case BoundUnary unary:
                yield return unary.Operand;
                break;
            case BoundBinary binary:
                yield return binary.Left;
                yield return binary.Right;
                break;
            case BoundLike like:
                yield return like.Operand;
                yield return like.Pattern;
                // The escape is a third child only when present, so LIKE with an escape never
                // equals LIKE without one in Same.
                if (like.Escape is not null)
                {
                    yield return like.Escape;
                }

                break;
            case BoundBetween between:
                yield return between.Operand;
                yield return between.Low;
                yield return between.High;
                break;
            case BoundInList list:
                yield return list.Operand;
                foreach (var value in list.Values)
                {
                    yield return value;
                }

                break;
            case BoundSubquery { Operand: not null } subquery:
                yield return subquery.Operand;
                break;
            case BoundIsNull isNull:
                yield return isNull.Operand;
                break;
            case BoundCase cs:
                if (cs.Operand is not null)
                {
                    yield return cs.Operand;
                }

                // Each WHEN yields its condition and then its result, pair by pair.
                foreach (var (when, then) in cs.Whens)
                {
                    yield return when;
                    yield return then;
                }

                if (cs.Else is not null)
                {
                    yield return cs.Else;
                }

                break;
            case BoundCast cast:
                yield return cast.Operand;
                break;
            case BoundCall call:
                foreach (var argument in call.Arguments)
                {
                    yield return argument;
                }

                break;
            case BoundCollate collate:
                yield return collate.Operand;
                break;
        }
    }

    /// <summary>
    /// Lazily yields every node of the tree, root first and each node before its descendants.
    /// </summary>
    public static IEnumerable<BoundExpression> All(BoundExpression root)
    {
        // An explicit stack replaces recursion, so tree depth is not limited by the call stack.
        // Children are pushed in order, so the last child is popped first: for (a + b) the order
        // is the sum, then b, then a.
        var stack = new Stack<BoundExpression>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            foreach (var child in Children(node))
            {
                stack.Push(child);
            }
        }
    }

    /// <summary>Collects the ordinals of column references at depth 0.</summary>
    public static void CollectColumns(BoundExpression root, HashSet<int> ordinals)
    {
        // Adds to the caller's set without clearing it, so repeated calls accumulate and duplicate
        // ordinals collapse. Outer references with depth above 0 are skipped.
        foreach (var node in All(root))
        {
            if (node is BoundColumn column && column.Depth == 0)
            {
                ordinals.Add(column.Ordinal);
            }
        }
    }

    /// <summary>True when the expression reads no current-row column, correlated subquery or nondeterministic call.</summary>
    public static bool IsRowIndependent(BoundExpression root)
    {
        // Returns false at the first offending node. Outer-scope columns and uncorrelated
        // subqueries do not count as row-dependent here.
        foreach (var node in All(root))
        {
            if (node is BoundColumn { Depth: 0 } ||
                (node is BoundSubquery { IsCorrelated: true }))
            {
                return false;
            }

            if (node is BoundCall { Function.Deterministic: false })
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Structural equality of two expression trees, for common-subexpression detection.</summary>
    public static bool Same(BoundExpression a, BoundExpression b)
    {
        // Runtime type, result type and collation must all match before any node-specific check;
        // for example, a BoundWindowColumn never equals a plain BoundColumn.
        if (a.GetType() != b.GetType() || a.Type != b.Type || a.Collation != b.Collation)
        {
            return false;
        }

        switch (a)
        {
            case BoundLiteral literal:
                return literal.Value.Equals(((BoundLiteral)b).Value);
            case BoundParameter parameter:
                // Parameter names match ignoring case, so @Id and @id are the same expression.
                return string.Equals(parameter.Name, ((BoundParameter)b).Name, StringComparison.OrdinalIgnoreCase);
            case BoundColumn column:
                var other = (BoundColumn)b;
                // Columns are equal by position and scope depth; their names are not compared.
                return column.Ordinal == other.Ordinal && column.Depth == other.Depth;
            case BoundUnary unary:
                return unary.Operator == ((BoundUnary)b).Operator && SameChildren(a, b);
            case BoundBinary binary:
                return binary.Operator == ((BoundBinary)b).Operator && SameChildren(a, b);
            case BoundLike like:
                return like.Negated == ((BoundLike)b).Negated && SameChildren(a, b);
            case BoundBetween between:
                return between.Negated == ((BoundBetween)b).Negated && SameChildren(a, b);
            case BoundInList list:
                return list.Negated == ((BoundInList)b).Negated && SameChildren(a, b);
            case BoundIsNull isNull:
                return isNull.Negated == ((BoundIsNull)b).Negated && SameChildren(a, b);
            case BoundCast cast:
                return cast.Target == ((BoundCast)b).Target && SameChildren(a, b);
            case BoundCall call:
                // Calls match only when both bind the same function object and it is
                // deterministic, so two nondeterministic calls are never merged, even when written
                // identically.
                return ReferenceEquals(call.Function, ((BoundCall)b).Function) && call.Function.Deterministic &&
                       SameChildren(a, b);
            // CASE also requires matching presence of operand and ELSE; COLLATE compares no extra
            // fields beyond the shared checks above; their children decide.
            case BoundCase caseExpression:
                return (caseExpression.Operand is null) == (((BoundCase)b).Operand is null) &&
                       (caseExpression.Else is null) == (((BoundCase)b).Else is null) && SameChildren(a, b);
            case BoundCollate:
                return SameChildren(a, b);
            default:
                // Every other node, including any subquery, is unequal to everything, even itself.
                return false;
        }
    }

    /// <summary>
    /// Walks both child sequences in lockstep, and a length mismatch means inequality: IN (1, 2)
    /// against IN (1, 2, 3) fails when only the right side has a third child.
    /// </summary>
    private static bool SameChildren(BoundExpression a, BoundExpression b)
    {
        using var left = Children(a).GetEnumerator();
        using var right = Children(b).GetEnumerator();
        while (true)
        {
            var hasLeft = left.MoveNext();
            var hasRight = right.MoveNext();
            if (hasLeft != hasRight)
            {
                return false;
            }

            // Both sequences ended together after every pair matched.
            if (!hasLeft)
            {
                return true;
            }

            if (!Same(left.Current, right.Current))
            {
                return false;
            }
        }
    }
}
