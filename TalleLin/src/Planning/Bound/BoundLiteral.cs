/*
 * Holds one constant value; two literals are equal when their values are.
 */
using TalleLin.Sql;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>A constant value.</summary>
internal sealed class BoundLiteral(SourcePosition position, DravonixValue value) : BoundExpression(position, value.Type)
{
    public DravonixValue Value { get; } = value;
}
