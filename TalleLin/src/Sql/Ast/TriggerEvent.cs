/*
 * Row events a trigger can fire on: insert, update or delete.
 */
namespace TalleLin.Sql.Ast;

internal enum TriggerEvent
{
    Insert,
    Update,
    Delete
}
