/*
 * Binary operators grouped as logical, comparison, arithmetic and concatenation, with Or first.
 */
namespace TalleLin.Sql.Ast;

internal enum BinaryOperator
{
    Or,
    And,

    Equal,
    NotEqual,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,

    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo,

    Concat
}
