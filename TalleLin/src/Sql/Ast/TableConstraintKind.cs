/*
 * Kind tag carried by each TableConstraint record, PrimaryKey being the default.
 */
namespace TalleLin.Sql.Ast;

internal enum TableConstraintKind
{
    PrimaryKey,
    Unique,
    Check,
    ForeignKey
}
