/*
 * Checks one b-tree in a single recursive walk from the root. Each node's cells must sit inside
 * the content area without overlapping, and keys must rise strictly within the bounds the parent
 * passes down. All leaves must share one depth, and no page may be reached twice, whether as a
 * node or as an overflow page. Leaves are recorded in the left-to-right order the walk meets them,
 * and a second pass checks the sibling links against that order. Any fault throws at once; a clean
 * walk returns the counts as BTreeStats.
 */
namespace TalleLin.BTree;

using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Storage;

/// <summary>
/// Walks a b-tree and reports every structural fault it finds.
/// </summary>
internal sealed class BTreeVerifier(BTree tree)
{
    private readonly BTree _tree = tree;
    /// <summary>
    /// Holds both tree pages and overflow pages, so a page used by two nodes, two chains, or a node
    /// and a chain is caught.
    /// </summary>
    private readonly HashSet<uint> _visited = [];
    private readonly List<uint> _leaves = [];
    private long _entries;
    private int _interiorPages;
    private int _overflowPages;
    /// <summary>
    /// Stays -1 until the first leaf fixes the depth every other leaf must match; Run reports this
    /// depth plus one.
    /// </summary>
    private int _leafDepth = -1;

    public BTreeStats Run()
    {
        // The root starts with open bounds; its parentHasKeys value has no effect because an empty
        // leaf at the root page is always accepted.
        VerifyNode(_tree.RootPage, depth: 0, lower: null, upper: null, parentHasKeys: true);
        VerifyLeafChain();
        return new BTreeStats(
            _leafDepth + 1, _entries, _leaves.Count, _interiorPages, _overflowPages);
    }

    private void VerifyNode(
        uint pageNumber, int depth, byte[]? lower, byte[]? upper, bool parentHasKeys)
    {
        if (depth > BTree.MaxDepth)
            throw Fail(pageNumber, "profundidad excesiva");
        if (!_visited.Add(pageNumber))
            throw Fail(pageNumber, EngineMessages.DetailPageTwice);

        Page page = _tree.GetNodePage(pageNumber);
        // Children are gathered with their key bounds and visited only after this page is
        // released, so the recursion keeps at most one page pinned.
        var children = new List<(uint Child, byte[]? Lower, byte[]? Upper)>();
        bool leaf;
        int count;
        try
        {
            var node = new Node(page);
            leaf = node.IsLeaf;
            count = node.Count;
            VerifyCellLayout(page, node);

            byte[]? previous = null;
            for (int i = 0; i < count; i++)
            {
                byte[] key = node.Key(i).ToArray();
                // Keys must rise strictly, stay at or above lower, and stay below upper.
                if (previous is not null && previous.AsSpan().SequenceCompareTo(key) >= 0)
                    throw Fail(pageNumber,
                        EngineException.Detail(EngineMessages.DetailKeysOutOfOrder, [i]));
                if (lower is not null && key.AsSpan().SequenceCompareTo(lower) < 0)
                    throw Fail(pageNumber,
                        EngineException.Detail(EngineMessages.DetailKeyBelowParent, [i]));
                if (upper is not null && key.AsSpan().SequenceCompareTo(upper) >= 0)
                    throw Fail(pageNumber,
                        EngineException.Detail(EngineMessages.DetailKeyAboveParent, [i]));

                if (leaf)
                    VerifyOverflow(node, i);
                else
                    children.Add((node.Child(i), previous ?? lower, key));

                previous = key;
            }

            if (leaf)
            {
                _entries += count;
                _leaves.Add(pageNumber);
                if (_leafDepth == -1) _leafDepth = depth;
                else if (_leafDepth != depth)
                    throw Fail(pageNumber,
                        $"hoja a profundidad {depth}; se esperaba {_leafDepth}");
                // An empty leaf is legal only as the root or as the lone child
                // of a parent without keys.
                if (count == 0 && pageNumber != _tree.RootPage && parentHasKeys)
                    throw Fail(pageNumber, EngineMessages.DetailEmptyLeaf);
            }
            else
            {
                _interiorPages++;
                // The Right child takes everything from the last key up to this node's own upper
                // bound.
                children.Add((node.Right, previous ?? lower, upper));
            }
        }
        finally
        {
            _tree.Pager.Release(page);
        }

        foreach (var (child, childLower, childUpper) in children)
            VerifyNode(child, depth + 1, childLower, childUpper, count > 0);
    }

    private void VerifyCellLayout(Page page, Node node)
    {
        int count = node.Count;
        var cells = new List<(int Offset, int Size)>(count);
        int occupied = 0;
        for (int i = 0; i < count; i++)
        {
            int offset = node.CellOffset(i);
            int size = node.CellSize(i, _tree.Layout);
            if (offset < node.ContentStart)
                throw Fail(page.Number,
                    EngineException.Detail(EngineMessages.DetailCellBeforeArea, [i]));
            cells.Add((offset, size));
            occupied += size;
        }

        // Cells must not overlap.
        cells.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        for (int i = 1; i < cells.Count; i++)
        {
            if (cells[i - 1].Offset + cells[i - 1].Size > cells[i].Offset)
                throw Fail(page.Number, "celdas solapadas");
        }

        // Everything not used by a cell must be reachable as fragmented bytes.
        if (occupied + node.Fragmented != page.Data.Length - node.ContentStart)
            throw Fail(page.Number, EngineMessages.DetailCellSpace);
    }

    private void VerifyOverflow(Node node, int index)
    {
        LeafCell cell = node.Leaf(index);
        uint first = node.OverflowPage(cell, _tree.Layout);
        // An overflow page number of 0 means the value is stored entirely in the cell.
        if (first == 0) return;

        int localLength = _tree.Layout.LocalValueLength(cell.KeyLength, cell.ValueLength);
        // The chain must carry exactly the value bytes that are not stored locally.
        foreach (uint number in OverflowChain.Enumerate(
                     _tree.Pager, first, cell.ValueLength - localLength, _tree.Layout))
        {
            if (!_visited.Add(number))
                throw Fail(number, EngineMessages.DetailOverflowTwice);
            _overflowPages++;
        }
    }

    private void VerifyLeafChain()
    {
        // The links must agree with the tree's left-to-right order.
        for (int i = 0; i < _leaves.Count; i++)
        {
            Page page = _tree.GetNodePage(_leaves[i]);
            try
            {
                var node = new Node(page);
                // The first leaf must have no Prev and the last leaf no Right; every other link
                // must name the neighbour found during the walk.
                uint expectedPrev = i == 0 ? 0 : _leaves[i - 1];
                uint expectedRight = i == _leaves.Count - 1 ? 0 : _leaves[i + 1];
                if (node.Prev != expectedPrev || node.Right != expectedRight)
                    throw Fail(page.Number, EngineException.Detail(
                        EngineMessages.DetailLeafLinks, [node.Prev, node.Right]));
            }
            finally
            {
                _tree.Pager.Release(page);
            }
        }
    }

    private static EngineException Fail(uint page, string detail) =>
        EngineException.Corrupt(EngineMessages.BTreeCorrupt, [page, detail]);
}
