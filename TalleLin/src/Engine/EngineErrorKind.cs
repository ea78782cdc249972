/*
 * Broad engine error categories; General is zero and so the default value.
 */
namespace TalleLin.Engine;

internal enum EngineErrorKind
{
    General = 0,
    Corrupt = 1,
    Locked = 2,
    Constraint = 3,
    Sql = 4,
    KeyRequired = 5
}
