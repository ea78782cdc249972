/*
 * Whether a trigger runs before or after its event.
 */
namespace TalleLin.Sql.Ast;

internal enum TriggerTiming
{
    Before,
    After
}
