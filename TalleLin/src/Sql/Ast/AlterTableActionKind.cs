/*
 * Kinds of ALTER TABLE action, covering columns, renames, nullability, defaults, collation and
 * constraints.
 */
namespace TalleLin.Sql.Ast;

internal enum AlterTableActionKind
{
    AddColumn,
    DropColumn,
    RenameTable,
    RenameColumn,
    AlterColumnType,
    SetNotNull,
    DropNotNull,
    SetDefault,
    DropDefault,
    SetCollate,
    AddConstraint,
    DropConstraint
}
