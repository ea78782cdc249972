/*
 * Renders a bound expression tree as text in one recursive walk that serves two uses. Format
 * passes no signer and cuts long output to 200 characters for diagnostics. Signature passes a
 * Signer whose offset and width mark the slice of the row the expression may read, and columns are
 * written as positions relative to that slice. Any parameter, subquery, nondeterministic call,
 * out-of-slice or outer column, or unhandled node marks the signer invalid, and the caller then
 * gets null instead of a signature. The signer is the only state shared across the recursion.
 */
using System.Text;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Records;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Bound;

/// <summary>Diagnostic SQL and a purity signer over the same walk.</summary>
internal static class BoundFormatter
{
    /// <summary>
    /// Cap on diagnostic output; signatures are never capped.
    /// </summary>
    private const int MaxLength = 200;

    public static string Format(BoundExpression expression)
    {
        var text = new StringBuilder();
        Write(text, expression, null);
        // Write stops descending once the buffer passes the cap, but it can overshoot by whatever
        // piece it is appending, so the result is cut here: 197 characters plus "..." gives
        // exactly 200.
        return text.Length > MaxLength ? string.Concat(text.ToString(0, MaxLength - 3), "...") : text.ToString();
    }

    /// <summary>
    /// Returns null when the expression depends on anything outside the given column slice; with
    /// offset 3 and width 4, ordinals 3 to 6 are accepted and written as #0 to #3.
    /// </summary>
    public static string? Signature(BoundExpression expression, int offset, int width)
    {
        var signer = new Signer(offset, width);
        var text = new StringBuilder();
        // The walk keeps going after Invalid is set, and the partial text is then discarded.
        Write(text, expression, signer);
        return signer.Invalid ? null : text.ToString();
    }

    private static void Write(StringBuilder text, BoundExpression e, Signer? signer)
    {
        // Only diagnostic output stops early; a signature always covers the whole tree.
        if (signer is null && text.Length > MaxLength)
        {
            return;
        }

        switch (e)
        {
            // Text literals are quoted with embedded quotes doubled, so it's becomes 'it''s'.
            case BoundLiteral literal when literal.Value.Type == DravonixType.Text:
                text.Append('\'').Append(literal.Value.AsString().Replace("'", "''", StringComparison.Ordinal))
                    .Append('\'');
                break;
            case BoundLiteral literal:
                // Other literals use their value's text form, and a null value prints NULL.
                text.Append(!literal.Value.IsNull ? ValueOps.ToText(literal.Value) : "NULL");
                break;
            case BoundParameter parameter:
                // A parameter's value is not part of the tree, so a signature containing one is
                // refused.
                if (signer is not null)
                {
                    signer.Invalid = true;
                }

                text.Append('@').Append(parameter.Name);
                break;
            case BoundColumn column when signer is not null:
                // Only depth-0 columns inside [Offset, Offset + Width) pass; with offset 3 and
                // width 4, ordinal 7 fails because 7 >= 3 + 4. The relative number is still
                // written for a failing column.
                if (column.Depth > 0 || column.Ordinal < signer.Offset ||
                    column.Ordinal >= signer.Offset + signer.Width)
                {
                    signer.Invalid = true;
                }

                // Relative numbering gives the same expression over the same slice the same
                // signature wherever the slice sits in the row.
                text.Append('#').Append(column.Ordinal - signer.Offset);
                break;
            case BoundColumn column:
                text.Append(column.Depth > 0 ? "outer." : string.Empty).Append(column.Name);
                break;
            // With a signer, subqueries and nondeterministic calls invalidate and write nothing;
            // without one they fall through to the cases below.
            case BoundSubquery when signer is not null:
                signer.Invalid = true;
                break;
            case BoundCall call when signer is not null && !call.Function.Deterministic:
                signer.Invalid = true;
                break;
            case BoundUnary unary:
                text.Append(unary.Operator == UnaryOperator.Negate ? "-" :
                    unary.Operator == UnaryOperator.Not ? "NOT " : "+");
                Write(text, unary.Operand, signer);
                break;
            case BoundBinary binary:
                // Binary operations are always parenthesised, so nesting reads unambiguously
                // without precedence rules, as in (a + (b * c)).
                text.Append('(');
                Write(text, binary.Left, signer);
                text.Append(' ').Append(Symbol(binary.Operator)).Append(' ');
                Write(text, binary.Right, signer);
                text.Append(')');
                break;
            case BoundLike like:
                Write(text, like.Operand, signer);
                text.Append(like.Negated ? " NOT LIKE " : " LIKE ");
                Write(text, like.Pattern, signer);
                if (like.Escape is not null)
                {
                    text.Append(" ESCAPE ");
                    Write(text, like.Escape, signer);
                }
                break;
            case BoundBetween between:
                Write(text, between.Operand, signer);
                text.Append(between.Negated ? " NOT BETWEEN " : " BETWEEN ");
                Write(text, between.Low, signer);
                text.Append(" AND ");
                Write(text, between.High, signer);
                break;
            case BoundInList list:
                Write(text, list.Operand, signer);
                text.Append(list.Negated ? " NOT IN (" : " IN (");
                for (int i = 0; i < list.Values.Count; i++)
                {
                    text.Append(i > 0 ? ", " : string.Empty);
                    Write(text, list.Values[i], signer);
                }

                text.Append(')');
                break;
            case BoundIsNull isNull:
                Write(text, isNull.Operand, signer);
                text.Append(isNull.Negated ? " IS NOT NULL" : " IS NULL");
                break;
            case BoundCast cast:
                text.Append("CAST(");
                Write(text, cast.Operand, signer);
                text.Append(" AS ").Append(cast.Target.ToSql()).Append(')');
                break;
            case BoundCall call:
                text.Append(call.Function.Name).Append('(');
                for (int i = 0; i < call.Arguments.Count; i++)
                {
                    text.Append(i > 0 ? ", " : string.Empty);
                    Write(text, call.Arguments[i], signer);
                }

                text.Append(')');
                break;
            case BoundSubquery subquery:
                if (subquery.Operand is not null)
                {
                    Write(text, subquery.Operand, signer);
                    text.Append(subquery.Negated ? " NOT IN " : " IN ");
                }

                // The child plan is never rendered; only its kind is shown.
                text.Append(subquery.Kind == SubqueryKind.Exists ? "EXISTS(subquery)" : "(subquery)");
                break;
            case BoundCollate collate:
                Write(text, collate.Operand, signer);
                // The collation is written under its SQL name, such as ES_CI_AI.
                text.Append(" COLLATE ").Append(Collation.GetName(collate.Collation));
                break;
            default:
                // Any node type without a case here, such as a CASE expression, invalidates a
                // signature and prints only CASE....
                if (signer is not null)
                {
                    signer.Invalid = true;
                }

                text.Append("CASE...");
                break;
        }
    }

    /// <summary>
    /// Operators without an entry print as "||".
    /// </summary>
    private static string Symbol(BinaryOperator op) => op switch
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
        _ => "||"
    };

    /// <summary>
    /// Mutable state for one Signature call, passed through every recursive Write; Invalid only
    /// ever goes from false to true.
    /// </summary>
    private sealed class Signer
    {
        public Signer(int offset, int width)
        {
            Offset = offset;
            Width = width;
        }

        public int Offset { get; }

        public int Width { get; }

        public bool Invalid { get; set; }
    }
}
