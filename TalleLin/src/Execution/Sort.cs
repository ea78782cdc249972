/*
 * Orders rows for ORDER BY by comparing the key columns in turn; the first key that differs
 * decides, and rows equal on every key compare as 0.
 */
using TalleLin.BTree;
using TalleLin.Collations;
using TalleLin.Records;
using TalleLin.Sql;

namespace TalleLin.Execution;

/// <summary>
/// The engine's private ordering comparer: each ORDER BY key's collation decides its ordering,
/// and NULL sorts lowest. Never type-mixed — keys are column values of declared types; each key's
/// collation tailors the comparison of two non-null values.
/// </summary>
internal sealed class RowComparer(SortKey[] keys) : IComparer<DravonixValue[]>
{
    public int Compare(DravonixValue[] x, DravonixValue[] y)
    {
        foreach (var (index, descending, collation) in keys)
        {
            var a = x[index];
            var b = y[index];
            // DESC reverses the NULL ordering too: it carries nulls to the end.
            var ordering = a.IsNull || b.IsNull
                ? (a.IsNull ? b.IsNull ? 0 : -1 : 1)
                : ValueOps.Compare(in a, in b, collation, SourcePosition.Start);
            if (ordering != 0) return descending ? -ordering : ordering;
        }

        return 0;
    }
}

/// <summary>One ORDER BY key: the column index, its direction, and its collation.</summary>
internal readonly record struct SortKey(int Index, bool Descending, CollationKind Collation);
