/*
 * Prefix operators: arithmetic negation, unary plus and logical NOT.
 */
namespace TalleLin.Sql.Ast;

internal enum UnaryOperator
{
    Negate,
    Plus,
    Not
}
