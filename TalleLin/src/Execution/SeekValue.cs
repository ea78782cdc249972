/*
 * Outcome of a seek value: exact, no match, unbounded or fallback, Exact being default.
 */
namespace TalleLin.Execution;

internal enum SeekValue
{
    Exact = 0,
    NoMatch = 1,
    Unbounded = 2,
    Fallback = 3
}
