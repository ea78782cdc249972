/*
 * Aggregate kinds; CountStar is kept apart from Count, which takes an argument.
 */
namespace TalleLin.Functions;

internal enum AggregateKind
{
    CountStar,
    Count,
    Sum,
    Avg,
    Min,
    Max,
    GroupConcat,
    JsonGroupArray
}
