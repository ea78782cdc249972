/*
 * Marks whether a seek key is an equality, a lower or an upper bound.
 */
namespace TalleLin.Execution;

internal enum SeekRole
{
    Equal = 0,
    Lower = 1,
    Upper = 2
}
