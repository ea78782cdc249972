using TalleLin.Records;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A SQLite <c>CAST(operand AS type)</c> expression.</summary>
internal sealed class CastExpression(SourcePosition position, SqlExpression operand, ColumnType type)
    : SqlExpression(position)
{
    /// <summary>The value being converted.</summary>
    public SqlExpression Operand { get; } = operand;

    /// <summary>The target storage class.</summary>
    public ColumnType Type { get; } = type;
}
