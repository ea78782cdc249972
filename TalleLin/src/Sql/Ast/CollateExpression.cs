using TalleLin.Collations;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// An expression forced to a named collation: <c>x COLLATE BINARY</c>, <c>x COLLATE NOCASE</c>, or
/// <c>x COLLATE RTRIM</c>. Unlike a column's declared <c>COLLATE</c>, this is an expression form, and
/// like it it changes how the value is compared and ordered.
/// </summary>
internal sealed class CollateExpression(SourcePosition position, SqlExpression operand, CollationKind collation)
    : SqlExpression(position)
{
    /// <summary>The value whose comparisons are being forced.</summary>
    public SqlExpression Operand { get; } = operand;

    /// <summary>Which collation this expression forces.</summary>
    public CollationKind Collation { get; } = collation;
}
