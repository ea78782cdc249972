/*
 * Defines the BETWEEN, binary-operator, scalar-call, CAST and COLLATE nodes. Each wraps its child
 * expressions read-only as passed in. The comparison nodes also carry the collation their operands
 * compare with.
 */
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Bound;

/// <summary>
/// Always typed Boolean. Its compare collation comes through the constructor, unlike BoundBinary
/// where it is an init property.
/// </summary>
internal sealed class BoundBetween(
    SourcePosition position,
    BoundExpression operand,
    BoundExpression low,
    BoundExpression high,
    bool negated,
    CollationKind compareCollation) : BoundExpression(position, DravonixType.Boolean)
{
    public BoundExpression Operand => operand;
    public BoundExpression Low => low;
    public BoundExpression High => high;
    /// <summary>
    /// True for NOT BETWEEN over the same operand and bounds.
    /// </summary>
    public bool Negated => negated;
    /// <summary>The collation the operand compares with both bounds (a side carrying a decisive explicit collation wins by the shared precedence, COLLATE decisive); BINARY when none.</summary>
    public CollationKind CompareCollation => compareCollation;
}

/// <summary>
/// The caller supplies the result type, because arithmetic and comparison operators share this
/// node.
/// </summary>
internal sealed class BoundBinary(
    SourcePosition position, BinaryOperator op, BoundExpression left, BoundExpression right, DravonixType type) : BoundExpression(position, type)
{
    /// <summary>
    /// IsComparison tests this operator, and CompareCollation applies only when that test passes.
    /// </summary>
    public BinaryOperator Operator => op;
    public BoundExpression Left => left;
    public BoundExpression Right => right;

    /// <summary>The collation the comparison operands compare with (a side carrying a decisive explicit collation wins by the shared precedence, COLLATE decisive, binary operator aliases included; BINARY when none); only meaningful when <see cref="IsComparison"/>.</summary>
    public CollationKind CompareCollation { get; init; }

    /// <summary>Comparison operators this binder accepts: =, !=, &lt;&gt;, &lt;, &gt;, &lt;=, &gt;=.</summary>
    public bool IsComparison => op is BinaryOperator.Equal or BinaryOperator.NotEqual
        or BinaryOperator.Less or BinaryOperator.Greater
        or BinaryOperator.LessOrEqual or BinaryOperator.GreaterOrEqual;
}

/// <summary>A scalar function call; see ScalarFunctions for the builtin table.</summary>
internal sealed class BoundCall(
    SourcePosition position, ScalarFunction function, IReadOnlyList<BoundExpression> arguments, DravonixType type) : BoundExpression(position, type)
{
    /// <summary>
    /// Refers to the resolved builtin, so no name lookup remains for planning.
    /// </summary>
    public ScalarFunction Function => function;
    /// <summary>
    /// Holds the arguments in call order.
    /// </summary>
    public IReadOnlyList<BoundExpression> Arguments => arguments;
}

/// <summary>
/// CAST from an expression to a storage type.
/// </summary>
internal sealed class BoundCast(
    SourcePosition position, BoundExpression operand, ColumnType target, DravonixType type) : BoundExpression(position, type)
{
    /// <summary>
    /// Holds the value being converted.
    /// </summary>
    public BoundExpression Operand => operand;
    /// <summary>
    /// Gives the target storage type, which the caller passes alongside the node's static Type.
    /// </summary>
    public ColumnType Target => target;
}

/// <summary>
/// COLLATE: the operand, retagged. Value unchanged, Type and DeclaredType
/// carried over; only Collation and CollationStrength change.
/// </summary>
internal sealed class BoundCollate(
    SourcePosition position, BoundExpression operand, CollationKind collation, CollationStrength strength) : BoundExpression(position, operand.Type)
{
    /// <summary>
    /// The base receives operand.Type, so retagging never changes the static type.
    /// </summary>
    public BoundExpression Operand => operand;
}
