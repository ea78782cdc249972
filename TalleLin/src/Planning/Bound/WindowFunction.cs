/*
 * Window function kinds, with Aggregate first and so the default value.
 */
namespace TalleLin.Planning.Bound;

internal enum WindowFunction
{
    Aggregate,
    RowNumber,
    Rank,
    DenseRank,
    PercentRank,
    CumeDist,
    Ntile,
    Lag,
    Lead,
    FirstValue,
    LastValue,
    NthValue
}
