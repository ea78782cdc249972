/*
 * Builds the list of storage-column sort keys for an ORDER BY, or returns null as soon as any term
 * cannot be served by the table's stored order. Each term's projection is unwrapped from COLLATE
 * and must be a depth-zero column inside the table's slot range. Row-id terms map to -1.
 */
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Planning.Bound;
using TalleLin.Planning.Logical;

namespace TalleLin.Planning;

/// <summary>
/// Maps resolved ORDER BY terms onto storage keys when the plan can both use
/// and produce that exact order.
/// </summary>
internal sealed class OrderRequest
{
    private OrderRequest(List<(int StorageOrdinal, bool Descending, CollationKind Collation)> terms)
        => Terms = terms;

    public IReadOnlyList<(int Column, bool Descending, CollationKind Collation)> Terms { get; }

    public static OrderRequest? Create(
        BoundSelectCore core,
        IReadOnlyList<BoundOrderTerm> orderBy,
        BoundTableSource table)
    {
        var terms = new List<(int, bool, CollationKind)>(orderBy.Count);
        foreach (var term in orderBy)
        {
            var projection = core.Projections[term.Index];
            while (projection is BoundCollate collate) projection = collate.Operand;
            if (projection is not BoundColumn column || column.Depth != 0)
                return null;

            if (column.Ordinal < table.Offset || column.Ordinal >= table.Offset + table.Width)
                return null;

            var storageOrdinal = column.Ordinal - table.Offset;
            // Both the bound row-id slot and the table column at RowIdOrdinal sort by row id, so
            // they are recorded as -1 with binary collation.
            if (storageOrdinal == table.RowIdSlot || storageOrdinal == table.Table.RowIdOrdinal)
            {
                terms.Add((-1, term.Descending, CollationKind.Binary));
                continue;
            }

            var declared = table.Table.Columns[storageOrdinal];
            if (declared.IsVirtual)
                return null;

            terms.Add((
                storageOrdinal,
                term.Descending,
                declared.Type.Type == TalleLin.Records.DravonixType.Text ? term.Collation : CollationKind.Binary));
        }

        return new OrderRequest(terms);
    }
}
