/*
 * Wraps a constant that is held as an DravonixValue rather than as its source text.
 */
using TalleLin.Records;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A constant value: an integer, real, string, blob, or <c>NULL</c>.</summary>
internal sealed class LiteralExpression(SourcePosition position, DravonixValue value) : SqlExpression(position)
{
    public DravonixValue Value { get; } = value;
}
