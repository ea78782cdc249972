/*
 * Kinds of constraint that can be attached to a single column definition.
 */
namespace TalleLin.Sql.Ast;

internal enum ColumnConstraintKind
{
    NotNull,
    Null,
    Default,
    Collate,
    PrimaryKey,
    Unique,
    Check,
    References,
    Generated
}
