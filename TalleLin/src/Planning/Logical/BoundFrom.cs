/*
 * Resolved FROM items form a tree whose nodes report a column width and an Offset into the
 * combined row. ORDER BY terms and compound SELECT tails are plain records.
 */
using TalleLin.Planning.Bound;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Logical;

/// <summary>A resolved FROM item; <see cref="Offset"/> is where its columns start in the joined row.</summary>
internal abstract class BoundFrom
{
    public abstract int Width { get; }

    public int Offset { get; init; }
}

internal sealed class BoundJoin : BoundFrom
{
    public required BoundFrom Left { get; init; }

    public required BoundFrom Right { get; init; }

    public required JoinKind Kind { get; init; }

    public BoundExpression? Condition { get; init; }

    /// <summary>
    /// A join's row holds both sides' columns, so its width is the sum of theirs.
    /// </summary>
    public override int Width => Left.Width + Right.Width;
}

/// <summary>One ORDER BY term.</summary>
internal sealed record BoundOrderTerm(int Index, bool Descending, TalleLin.Collations.CollationKind Collation);

/// <summary>One compound tail of a SELECT.</summary>
internal sealed record BoundCompoundPart(CompoundOperator Operator, BoundSelectCore Core);
