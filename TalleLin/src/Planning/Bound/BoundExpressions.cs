/*
 * Defines the base of every bound expression node and the CASE node. The base fixes source
 * position and static type at construction. Collation, collation strength and declared type are
 * init-only, so the binder sets them once when it creates the node, and ResultType falls back to a
 * type-derived default.
 */
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Bound;

/// <summary>
/// Position and Type are constructor-fixed, while the collation fields may be set separately by
/// each creator.
/// </summary>
internal abstract class BoundExpression(SourcePosition position, DravonixType type)
{
    /// <summary>
    /// Keeps the source location so later diagnostics can point at the expression.
    /// </summary>
    public SourcePosition Position { get; } = position;
    /// <summary>The static storage type of this expression's value.</summary>
    public DravonixType Type { get; } = type;
    /// <summary>The collation this expression's value carries for text comparison, grouping and DISTINCT.</summary>
    public CollationKind Collation { get; init; }
    /// <summary>How strongly <see cref="Collation"/> attaches: explicit (COLLATE, or a column's declared collation) is decisive in any operation; implied (a pragma or clause default) yields by role precedence when a column side also has one.</summary>
    public CollationStrength CollationStrength { get; init; }
    /// <summary>The declared storage type of the result when it differs from the Type's default; null elsewhere, then <see cref="ResultType"/> is the Type's default.</summary>
    public ColumnType? DeclaredType { get; init; }
    /// <summary>The declared storage type of the result: <see cref="DeclaredType"/> when set, else the Type's default.</summary>
    public ColumnType ResultType => DeclaredType ?? BoundTypes.Of(Type);
}

/// <summary>A CASE expression: an optional operand, WHEN/result pairs, and an optional ELSE result.</summary>
internal sealed class BoundCase(
    SourcePosition position,
    BoundExpression operand,
    IReadOnlyList<(BoundExpression When, BoundExpression Result)> whens,
    BoundExpression elseResult,
    DravonixType type) : BoundExpression(position, type)
{
    /// <summary>
    /// Set only for a simple CASE, whose WHEN values are compared against it using
    /// CompareCollation.
    /// </summary>
    public BoundExpression Operand => operand;
    public IReadOnlyList<(BoundExpression When, BoundExpression Result)> Whens => whens;
    /// <summary>
    /// Holds the optional ELSE result.
    /// </summary>
    public BoundExpression Else => elseResult;
    /// <summary>A simple CASE's operand/WHEN comparison collation (the binder lets an explicit,
    /// decisive collation on either side win by the shared precedence, COLLATE decisive); the result
    /// values still carry the usual text collation.</summary>
    public CollationKind CompareCollation { get; init; }
}
