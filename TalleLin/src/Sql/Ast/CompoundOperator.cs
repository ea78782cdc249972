/*
 * Set operators that join SELECTs; UnionAll is kept apart from Union.
 */
namespace TalleLin.Sql.Ast;

internal enum CompoundOperator
{
    Union,
    UnionAll,
    Except,
    Intersect
}
