/*
 * Stores a B+ tree of byte-string keys in pager pages. Leaf pages hold key/value cells and are
 * linked both ways through Right and Prev. Interior pages hold (child page, key) cells plus a
 * Right pointer to their last child. Writers descend from the fixed root page and record each
 * interior page and the child index taken, then walk that path back up to split overfull pages or
 * merge underfull ones. The root keeps its page number because its halves are copied into new
 * pages. Each page handle is released exactly once, and several methods hand that duty to the
 * method they call. A separate builder fills an empty tree from strictly increasing keys by
 * appending leaves, stacking interior levels until one page remains, and moving that page into the
 * root.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Storage;

namespace TalleLin.BTree;

/// <summary>Árbol-B+ almacenado en <see cref="Pager"/>. Las páginas hoja están enlazadas para recorrido simple y reverso.</summary>
internal sealed class BTree
{
    /// <summary>
    /// Bounds both the stack-allocated descent path and the recursion in FreeSubtree, so a deeper
    /// or cyclic tree is reported as corrupt instead of overrunning the path span.
    /// </summary>
    public const int MaxDepth = 64;

    private readonly Pager _pager;

    public BTree(Pager pager, uint rootPage, BTreeKind kind)
    {
        _pager = pager;
        RootPage = rootPage;
        Kind = kind;
        // Layout is derived only from the pager's usable page size and decides cell sizes, how
        // much of a value stays in the leaf, and the maximum key size.
        Layout = new BTreeLayout(pager.UsableSize);
        LeafType = kind.LeafType();
        InteriorType = kind.InteriorType();
    }

    public uint RootPage { get; }

    public BTreeKind Kind { get; }

    public BTreeLayout Layout { get; }

    /// <summary>
    /// Incremented by every insert, replace, delete, clear, drop and bulk build, so it changes
    /// whenever the tree's contents may have changed.
    /// </summary>
    public long Version { get; private set; }

    internal Pager Pager => _pager;

    internal PageType LeafType { get; }

    internal PageType InteriorType { get; }

    /// <summary>
    /// Formats a freshly allocated page as an empty leaf of the given kind and returns its number,
    /// which callers use as RootPage; the page handle is released whether or not formatting
    /// succeeds.
    /// </summary>
    public static uint Create(Pager pager, BTreeKind kind)
    {
        var root = pager.AllocatePage();
        try
        {
            new Node(root).Initialize(kind.LeafType());
            return root.Number;
        }
        finally
        {
            pager.Release(root);
        }
    }

    /// <returns><see langword="true"/> si la llave no existía; <see langword="false"/> si existía y <paramref name="overwrite"/> es falso.</returns>
    public bool Insert(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, bool overwrite = false)
    {
        ValidateKey(key);
        // One entry per interior level, holding the page and the child index followed, because
        // pages store no parent pointers and splits must climb back up.
        Span<PathEntry> path = stackalloc PathEntry[MaxDepth];
        var page = DescendToLeaf(key, path, out var depth);
        try
        {
            var leaf = new Node(page);
            // LowerBound gives the position of an equal key, or where the key would be inserted,
            // and reports through found whether it is already present.
            var index = leaf.LowerBound(key, out var found);
            if (found)
            {
                if (!overwrite) return false;
                // On replace, the old cell's overflow chain is freed and the cell removed first,
                // so the new cell goes into the same slot and may split the leaf if it is larger.
                _pager.MarkDirty(page);
                FreeOverflow(leaf, index);
                leaf.RemoveCell(index, Layout);
            }

            var size = Layout.LeafCellSize(key.Length, value.Length);
            byte[]? rented = null;
            // Cells of up to 1024 bytes are built on the stack; larger ones use a pooled array
            // sliced to the exact size, because Rent can return a longer buffer.
            Span<byte> cell = size <= 1024 ? stackalloc byte[size] : (rented = ArrayPool<byte>.Shared.Rent(size)).AsSpan(0, size);
            try
            {
                // Any overflow pages for a long value are allocated and written here, before the
                // leaf insert happens.
                BuildLeafCell(cell, key, value);
                Version++;
                InsertIntoNode(path, depth, page, index, cell);
                // InsertIntoNode releases the leaf on every path, including splits, so clearing
                // the local keeps the finally block from releasing it a second time.
                page = null;   // la propiedad de la página pasó a InsertIntoNode
            }
            finally
            {
                if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
            }

            // Reached both for a new key and for a replaced one.
            return true;
        }
        finally
        {
            if (page is not null) _pager.Release(page);
        }
    }

    public bool Delete(ReadOnlySpan<byte> key)
    {
        Span<PathEntry> path = stackalloc PathEntry[MaxDepth];
        // The leaf handle is not released here on success: Rebalance takes ownership of it and
        // releases it on every path.
        var page = DescendToLeaf(key, path, out var depth);
        var leaf = new Node(page);
        var index = leaf.LowerBound(key, out var found);
        if (!found)
        {
            _pager.Release(page);
            return false;
        }

        _pager.MarkDirty(page);
        FreeOverflow(leaf, index);
        leaf.RemoveCell(index, Layout);
        Version++;
        // The leaf may now be underfull; Rebalance may merge it with a sibling and continue
        // merging up the recorded path.
        Rebalance(path, depth, page);
        return true;
    }

    public bool ContainsKey(ReadOnlySpan<byte> key)
    {
        Span<PathEntry> path = stackalloc PathEntry[MaxDepth];
        var page = DescendToLeaf(key, path, out _);
        try
        {
            new Node(page).LowerBound(key, out var found);
            return found;
        }
        finally
        {
            _pager.Release(page);
        }
    }

    public byte[]? GetValue(ReadOnlySpan<byte> key)
    {
        Span<PathEntry> path = stackalloc PathEntry[MaxDepth];
        var page = DescendToLeaf(key, path, out _);
        try
        {
            var leaf = new Node(page);
            var index = leaf.LowerBound(key, out var found);
            if (!found) return null;

            var cell = leaf.Leaf(index);
            // The length is checked before the array is allocated. For example, with 10 pages in
            // the file and 1000 bytes per overflow page, a cell claiming more than 10000 overflow
            // bytes is treated as corrupt.
            var value = new byte[CheckedValueLength(cell, page.Number)];
            ReadValue(leaf, cell, value);
            return value;
        }
        finally
        {
            _pager.Release(page);
        }
    }

    public BTreeCursor OpenCursor() => new(this);

    public void Clear()
    {
        // Frees every child page and every overflow chain but keeps the root page, which is then
        // reformatted as an empty leaf so RootPage stays valid.
        FreeSubtree(RootPage, freeSelf: false, depth: 0);
        var root = _pager.GetPage(RootPage);
        try
        {
            _pager.MarkDirty(root);
            new Node(root).Initialize(LeafType);
        }
        finally
        {
            _pager.Release(root);
        }
        Version++;
    }

    public void Drop()
    {
        // The root page is freed too, so afterwards RootPage refers to a freed page.
        FreeSubtree(RootPage, freeSelf: true, depth: 0);
        Version++;
    }

    public BTreeStats Verify() => new BTreeVerifier(this).Run();

    internal void MarkModified() => Version++;

    internal int CheckedValueLength(in LeafCell cell, uint pageNumber)
    {
        // The overflow part is the total length minus the bytes kept in the leaf. The bound is
        // computed in long so that PageCount times the overflow capacity cannot overflow an int.
        var fromOverflow = (long)cell.ValueLength - Layout.LocalValueLength(cell.KeyLength, cell.ValueLength);
        if (fromOverflow > (long)_pager.PageCount * Layout.OverflowCapacity)
            throw EngineException.Corrupt(EngineMessages.OverflowCorrupt, pageNumber, EngineMessages.DetailValueTooLong);
        return cell.ValueLength;
    }

    /// <summary>
    /// The destination must hold at least ValueLength bytes. The leaf-local bytes are copied first,
    /// and the rest is read from the chain whose first page number is stored after them.
    /// </summary>
    internal void ReadValue(Node node, in LeafCell cell, Span<byte> destination)
    {
        var local = node.LocalValue(cell, Layout);
        local.CopyTo(destination);
        if (local.Length < cell.ValueLength)
            OverflowChain.Read(_pager, node.OverflowPage(cell, Layout), destination[local.Length..cell.ValueLength], Layout);
    }

    /// <summary>
    /// Rejects pages that are not this tree's leaf or interior type and releases them before
    /// rethrowing, so callers only ever own validated pages.
    /// </summary>
    internal Page GetNodePage(uint pageNumber)
    {
        var page = _pager.GetPage(pageNumber);
        try
        {
            new Node(page).Validate(LeafType, InteriorType);
            return page;
        }
        catch
        {
            _pager.Release(page);
            throw;
        }
    }

    /// <summary>Extrae la llave de una celda hoja sin decodificar todo el registro.</summary>
    internal static ReadOnlySpan<byte> LeafCellKey(ReadOnlySpan<byte> cell)
    {
        // A leaf cell is laid out as a varint key length, a varint value length, the key, the
        // local value bytes and, when the value spills, a 4-byte little-endian overflow page; the
        // value length is read only to skip it.
        var offset = Varint.ReadInt32(cell, out var keyLength);
        offset += Varint.ReadInt32(cell[offset..], out _);
        return cell.Slice(offset, keyLength);
    }

    internal static ReadOnlySpan<byte> InteriorCellKey(ReadOnlySpan<byte> cell)
    {
        // An interior cell is a 4-byte little-endian child page followed by a varint key length
        // and the key.
        var offset = 4 + Varint.ReadInt32(cell[4..], out var keyLength);
        return cell.Slice(offset, keyLength);
    }

    /// <summary>
    /// Splits use this with the left half as child and the first key of the right half as key.
    /// </summary>
    internal static byte[] BuildInteriorCell(uint child, ReadOnlySpan<byte> key)
    {
        var cell = new byte[BTreeLayout.InteriorCellSize(key.Length)];
        BinaryPrimitives.WriteUInt32LittleEndian(cell, child);
        var offset = 4 + Varint.Write(cell.AsSpan(4), (ulong)key.Length);
        key.CopyTo(cell.AsSpan(offset));
        return cell;
    }

    internal void BuildLeafCell(Span<byte> cell, ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        // The cell must have been sized by LeafCellSize for the same lengths. Only the first local
        // bytes of the value are stored inline.
        var local = Layout.LocalValueLength(key.Length, value.Length);
        var offset = Varint.Write(cell, (ulong)key.Length);
        offset += Varint.Write(cell[offset..], (ulong)value.Length);
        key.CopyTo(cell[offset..]);
        offset += key.Length;
        value[..local].CopyTo(cell[offset..]);
        offset += local;
        if (local < value.Length)
        {
            // The remainder goes to a new overflow chain, and its first page number is appended
            // after the local bytes.
            var chain = OverflowChain.Write(_pager, value[local..], Layout);
            BinaryPrimitives.WriteUInt32LittleEndian(cell[offset..], chain);
        }
    }

    /// <summary>Escribe como página efectiva la secuencia indicada de celdas. Usado al dividir y por el constructor bottom-up.</summary>
    internal void WriteNode(Page page, PageType type, List<byte[]> cells, int from, int to, uint right, uint prev)
    {
        _pager.MarkDirty(page);
        var node = new Node(page);
        node.Initialize(type);
        node.Right = right;
        node.Prev = prev;
        for (var i = from; i < to; i++)
            if (!node.TryInsertCell(i - from, cells[i], Layout))
                throw new InvalidOperationException($"Las celdas no caben en la página {page.Number}.");
    }

    private void ValidateKey(ReadOnlySpan<byte> key)
    {
        if (key.Length > Layout.MaxKeySize)
            throw EngineException.General(EngineMessages.KeyTooLarge, key.Length, Layout.MaxKeySize);
        // Table trees accept only 8-byte keys, whatever MaxKeySize allows.
        if (Kind == BTreeKind.Table && key.Length != sizeof(long))
            throw new ArgumentException("La llave de una tabla debe ser un rowid codificado de 8 bytes.", nameof(key));
    }

    /// <summary>
    /// Each interior page is released before its child is fetched, so only one page is held at a
    /// time; the returned leaf belongs to the caller, and path[depth - 1] is its parent.
    /// </summary>
    private Page DescendToLeaf(ReadOnlySpan<byte> key, Span<PathEntry> path, out int depth)
    {
        var page = RootPage;
        depth = 0;
        while (true)
        {
            var node = GetNodePage(page);
            if (new Node(node).IsLeaf) return node;
            // The check comes before the path write, so the span of MaxDepth entries is never
            // indexed past its end.
            if (depth >= MaxDepth)
            {
                _pager.Release(node);
                throw EngineException.Corrupt(EngineMessages.BTreeCorrupt, page, "profundidad excesiva");
            }

            var index = new Node(node).ChildIndexFor(key);
            path[depth++] = new PathEntry(page, index);
            page = new Node(node).Child(index);
            _pager.Release(node);
        }
    }

    /// <summary>
    /// Owns the page and releases it on every path. On a split it inserts a separator into the
    /// parent by recursing one level up the path.
    /// </summary>
    private void InsertIntoNode(Span<PathEntry> path, int level, Page page, int index, ReadOnlySpan<byte> cell)
    {
        _pager.MarkDirty(page);
        var node = new Node(page);
        if (node.TryInsertCell(index, cell, Layout))
        {
            _pager.Release(page);
            return;
        }

        // La página no cabe: dividir. Si el punto de inserción es el final de la última hoja, la celda nueva pasa sola
        // a la página nueva; en otro caso se divide por la mitad de los bytes.
        var countBefore = node.Count;
        // Every cell is copied out, and the new one added, because WriteNode reinitializes the
        // page before the halves are rewritten.
        var cells = new List<byte[]>(countBefore + 1);
        for (var i = 0; i < countBefore; i++)
            cells.Add(node.Cell(i, Layout).ToArray());
        cells.Insert(index, cell.ToArray());

        var isLeaf = node.IsLeaf;
        var oldRight = node.Right;
        var oldPrev = node.Prev;
        // This favors ascending appends. If the rightmost leaf holds 50 cells and the insert index
        // is 50, splitAt is 50, so the old leaf stays full and the new leaf gets only the new
        // cell.
        var sequentialTail = isLeaf && index == countBefore && oldRight == 0;
        var splitAt = sequentialTail
            ? countBefore                       // la celda nueva queda en su propia página
            : BalancedSplit(cells, isLeaf);

        // Splitting in place would give the root a new sibling and change which page is the top,
        // so SplitRoot moves both halves into new pages instead.
        if (page.Number == RootPage)
        {
            SplitRoot(page, cells, splitAt, isLeaf, oldRight);
            return;
        }

        var newPage = _pager.AllocatePage();
        byte[] separatorKey;
        try
        {
            if (isLeaf)
            {
                // B+ style: the separator is a copy of the right half's first key, and that cell
                // stays in the right leaf. The left half keeps its page number and its old Prev
                // link, and the old right neighbor's Prev is repointed to the new page.
                separatorKey = LeafCellKey(cells[splitAt]).ToArray();
                WriteNode(page, LeafType, cells, 0, splitAt, newPage.Number, oldPrev);
                WriteNode(newPage, LeafType, cells, splitAt, cells.Count, oldRight, page.Number);
                if (oldRight != 0) SetPrev(oldRight, newPage.Number);
            }
            else
            {
                // The cell at splitAt is promoted. Its key goes to the parent, its child becomes
                // the left half's Right pointer, and the cell itself is kept in neither half.
                separatorKey = InteriorCellKey(cells[splitAt]).ToArray();
                var promotedChild = BinaryPrimitives.ReadUInt32LittleEndian(cells[splitAt]);
                WriteNode(page, InteriorType, cells, 0, splitAt, promotedChild, 0);
                WriteNode(newPage, InteriorType, cells, splitAt + 1, cells.Count, oldRight, 0);
            }
        }
        finally
        {
            _pager.Release(newPage);
        }

        // The page numbers are captured before release so the handles are not touched afterwards.
        var leftPage = page.Number;
        var rightPage = newPage.Number;
        _pager.Release(page);

        // The root is handled above, so level is at least 1 here and the parent entry exists.
        var parentEntry = path[level - 1];
        var parentPage = GetNodePage(parentEntry.Page);
        _pager.MarkDirty(parentPage);
        // El padre pasa a apuntar a la mitad derecha; la celda separadora insertada delante apunta a la mitad izquierda.
        new Node(parentPage).SetChild(parentEntry.Index, rightPage);
        // The parent may split in turn, up to SplitRoot.
        InsertIntoNode(path, level - 1, parentPage, parentEntry.Index, BuildInteriorCell(leftPage, separatorKey));
    }

    /// <summary>
    /// Takes ownership of root and releases it. Root becomes an interior page with one cell
    /// pointing to left and a Right pointer to right; a root leaf has no siblings, so the outer
    /// leaf links are 0.
    /// </summary>
    private void SplitRoot(Page root, List<byte[]> cells, int splitAt, bool isLeaf, uint oldRight)
    {
        // La raíz conserva su número de página: el catálogo y toda referencia externa siguen válidos.
        var left = _pager.AllocatePage();
        var right = _pager.AllocatePage();
        try
        {
            byte[] separatorKey;
            if (isLeaf)
            {
                separatorKey = LeafCellKey(cells[splitAt]).ToArray();
                WriteNode(left, LeafType, cells, 0, splitAt, right.Number, 0);
                WriteNode(right, LeafType, cells, splitAt, cells.Count, 0, left.Number);
            }
            else
            {
                separatorKey = InteriorCellKey(cells[splitAt]).ToArray();
                var promotedChild = BinaryPrimitives.ReadUInt32LittleEndian(cells[splitAt]);
                WriteNode(left, InteriorType, cells, 0, splitAt, promotedChild, 0);
                WriteNode(right, InteriorType, cells, splitAt + 1, cells.Count, oldRight, 0);
            }

            WriteNode(root, InteriorType, [BuildInteriorCell(left.Number, separatorKey)], 0, 1, right.Number, 0);
        }
        finally
        {
            _pager.Release(left);
            _pager.Release(right);
            _pager.Release(root);
        }
    }

    /// <summary>
    /// Counts each cell plus 2 bytes. With four 100-byte cells, total is 408 and half is 204; the
    /// running sum reaches 102, then 204, then would pass 204, so the split index is 2.
    /// </summary>
    private static int BalancedSplit(List<byte[]> cells, bool isLeaf)
    {
        var total = 0;
        foreach (var c in cells) total += c.Length + 2;
        var acc = 0;
        var index = 0;
        while (index < cells.Count && acc + cells[index].Length + 2 <= total / 2)
        {
            acc += cells[index].Length + 2;
            index++;
        }

        // For an interior split with 3 cells, max is 1: one cell on the left, the promoted cell,
        // and one on the right.
        var max = isLeaf ? cells.Count - 1 : cells.Count - 2;     // debe quedar al menos una celda y, en interior, un puntero promovido
        return Math.Clamp(index, 1, max);
    }

    /// <summary>
    /// Owns page and releases it on every path. A non-root page that is empty or under a quarter
    /// full is merged with an adjacent sibling when both fit in one page; otherwise it stays
    /// underfull.
    /// </summary>
    private void Rebalance(Span<PathEntry> path, int level, Page page)
    {
        var node = new Node(page);
        if (page.Number == RootPage)
        {
            // An interior root with no cells has only its Right child, so one level can be
            // removed.
            if (!node.IsLeaf && node.Count == 0) TryCollapseRoot(page);
            _pager.Release(page);
            return;
        }

        if (node.Count > 0 && node.UsedBytes >= node.Capacity / 4)
        {
            _pager.Release(page);
            return;
        }

        var parentEntry = path[level - 1];
        var parentPage = GetNodePage(parentEntry.Page);
        var parent = new Node(parentPage);
        var childIndex = parentEntry.Index;
        Page leftPage, rightPage;
        int separatorIndex;
        // An index below Count has a right sibling under the same parent. An index equal to Count
        // is the Right-pointer child, so it merges with its left sibling.
        if (childIndex < parent.Count) { separatorIndex = childIndex; leftPage = page; rightPage = GetNodePage(parent.Child(childIndex + 1)); }
        else if (childIndex > 0) { separatorIndex = childIndex - 1; leftPage = GetNodePage(parent.Child(childIndex - 1)); rightPage = page; }
        else { _pager.Release(page); _pager.Release(parentPage); return; }    // raíz degenerada; el colapso se trata en el caso raíz

        var left = new Node(leftPage);
        var right = new Node(rightPage);
        var separator = parent.Key(separatorIndex).ToArray();
        var combined = left.UsedBytes + right.UsedBytes;
        // In an interior merge the separator comes down as an extra cell, so its size plus 2 bytes
        // is counted.
        if (!left.IsLeaf) combined += BTreeLayout.InteriorCellSize(separator.Length) + 2;
        // If the merged contents would not fit, all three pages are left unchanged.
        if (combined > left.Capacity)
        {
            _pager.Release(leftPage);
            _pager.Release(rightPage);
            _pager.Release(parentPage);
            return;
        }

        _pager.MarkDirty(leftPage);
        var insertAt = left.Count;
        if (!left.IsLeaf)
            left.TryInsertCell(insertAt++, BuildInteriorCell(left.Right, separator), Layout);
        for (var i = 0; i < right.Count; i++)
            if (!left.TryInsertCell(insertAt++, right.Cell(i, Layout), Layout))
                throw new InvalidOperationException("La fusión no cabe en la página.");

        var emptiedPage = rightPage.Number;
        var newRight = right.Right;
        // The merged page takes right's Right, meaning the next leaf or right's last child, and
        // for leaves that neighbor's Prev is repointed.
        left.Right = newRight;
        if (left.IsLeaf && newRight != 0) SetPrev(newRight, leftPage.Number);
        var leftPageNumber = leftPage.Number;
        _pager.Release(leftPage);
        _pager.Release(rightPage);
        // Freed only after its handle is released; its overflow chains now belong to cells in the
        // left page.
        _pager.FreePage(emptiedPage);

        _pager.MarkDirty(parentPage);
        // Removing the separator shifts the next slot into its index, and that slot is then
        // pointed at the merged page. For example, with cells (A,k1) and (B,k2) and Right C,
        // merging B into C through index 1 leaves (A,k1) with Right set to B.
        parent.RemoveCell(separatorIndex, Layout);
        parent.SetChild(separatorIndex, leftPageNumber);
        // The parent lost a cell and may now be underfull itself, up to the root collapse.
        Rebalance(path, level - 1, parentPage);
    }

    /// <summary>
    /// Copies the single child into the root page so the root keeps its number and the tree loses
    /// one level, then frees the child's page.
    /// </summary>
    private void TryCollapseRoot(Page root)
    {
        var node = new Node(root);
        var only = node.Right;                  // la raíz de un nodo interior solo tiene puntero derecho
        var child = GetNodePage(only);
        try
        {
            var childNode = new Node(child);
            if (childNode.UsedBytes > node.Capacity) return;        // no cabe fusionada; queda una raíz degenerada inofensiva
            var cells = new List<byte[]>(childNode.Count);
            for (var i = 0; i < childNode.Count; i++)
                cells.Add(childNode.Cell(i, Layout).ToArray());
            var childLeaf = childNode.IsLeaf;
            // A leaf copied into the root becomes the only leaf, so its Right link is 0; an
            // interior child keeps its last-child pointer.
            WriteNode(root, childNode.Type, cells, 0, cells.Count, childLeaf ? 0 : childNode.Right, 0);
        }
        finally
        {
            _pager.Release(child);
        }
        _pager.FreePage(only);
    }

    /// <summary>
    /// Repoints a leaf's backward link after a split or merge changes its left neighbor.
    /// </summary>
    private void SetPrev(uint pageNumber, uint prev)
    {
        var page = GetNodePage(pageNumber);
        try
        {
            _pager.MarkDirty(page);
            new Node(page).Prev = prev;
        }
        finally
        {
            _pager.Release(page);
        }
    }

    private void FreeOverflow(Node node, int index)
    {
        var cell = node.Leaf(index);
        // An overflow page of 0 means the value is stored entirely in the leaf. The count passed
        // is the number of bytes held in the chain.
        var overflow = node.OverflowPage(cell, Layout);
        if (overflow != 0)
            OverflowChain.Free(_pager, overflow, cell.ValueLength - Layout.LocalValueLength(cell.KeyLength, cell.ValueLength), Layout);
    }

    /// <summary>Recorre el subárbol liberando cada página y todas las cadenas de desbordamiento.</summary>
    private void FreeSubtree(uint pageNumber, bool freeSelf, int depth)
    {
        // Guards against cycles or corrupt depth, since recursion goes one level per call.
        if (depth > MaxDepth)
            throw EngineException.Corrupt(EngineMessages.BTreeCorrupt, pageNumber, "profundidad excesiva");

        var node = GetNodePage(pageNumber);
        var children = new List<uint>();
        try
        {
            var view = new Node(node);
            if (view.IsLeaf)
            {
                for (var i = 0; i < view.Count; i++)
                    FreeOverflow(view, i);
            }
            else
            {
                // An interior page has Count + 1 children; index Count is its Right pointer.
                for (var i = 0; i <= view.Count; i++)
                    children.Add(view.Child(i));
            }
        }
        finally
        {
            // The child numbers are collected and the page released before recursing, so only one
            // page is held at a time.
            _pager.Release(node);
        }

        foreach (var child in children)
            FreeSubtree(child, freeSelf: true, depth + 1);
        if (freeSelf) _pager.FreePage(pageNumber);
    }

    /// <summary>
    /// Index is the child slot taken at Page; a value equal to the page's cell count means its
    /// Right pointer.
    /// </summary>
    private readonly record struct PathEntry(uint Page, int Index);
}

/// <summary>Llena un árbol-B+ vacío a partir de una fuente ya ordenada, sin inserciones guiadas, dejando espacio libre
/// para futuras escrituras.</summary>
internal sealed class BTreeBuilder : IDisposable
{
    /// <summary>
    /// Pages are filled to about 90% so later inserts can land without splitting at once.
    /// </summary>
    public const double DefaultFillFactor = 0.9;

    private readonly BTree _tree;
    private readonly Pager _pager;
    /// <summary>
    /// A byte budget per page: data length minus 16, times the fill factor. For example, a
    /// 4096-byte page at 0.9 gives 3672.
    /// </summary>
    private readonly int _fillTarget;
    /// <summary>
    /// Each page of the level being built, with its first key, which becomes its separator one
    /// level up.
    /// </summary>
    private readonly List<(uint Page, byte[] FirstKey)> _level = [];    // páginas del nivel actual, en orden
    /// <summary>
    /// Holds the previous key for the order check; a length of -1 means nothing has been added yet.
    /// </summary>
    private readonly byte[] _lastKey;
    private int _lastKeyLength = -1;
    /// <summary>
    /// The leaf being filled is held across Add calls and released by StartLeaf, Finish or Dispose.
    /// </summary>
    private Page? _current;
    private bool _finished;

    public BTreeBuilder(BTree tree, double fillFactor = DefaultFillFactor)
    {
        _tree = tree;
        _pager = tree.Pager;
        FillFactor = fillFactor;
        _lastKey = new byte[tree.Layout.MaxKeySize];
        var root = tree.GetNodePage(tree.RootPage);
        try
        {
            var node = new Node(root);
            // The builder writes new pages and then overwrites the root, so any existing content
            // would be lost.
            if (!node.IsLeaf || node.Count != 0)
                throw new InvalidOperationException("La construcción bottom-up requiere un árbol vacío.");
            _fillTarget = (int)((root.Data.Length - 16) * fillFactor);
        }
        finally
        {
            _pager.Release(root);
        }
    }

    public double FillFactor { get; }

    public long Count { get; private set; }

    /// <summary>Agrega una entrada; <paramref name="key"/> debe ser estrictamente mayor que la anterior.</summary>
    public void Add(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        // Equal keys are rejected as well as smaller ones, so duplicates never reach the leaves.
        if (_lastKeyLength >= 0 && key.SequenceCompareTo(_lastKey.AsSpan(0, _lastKeyLength)) <= 0)
            throw EngineException.General(EngineMessages.BuilderKeysNotSorted);

        var size = _tree.Layout.LeafCellSize(key.Length, value.Length);
        byte[]? rented = null;
        Span<byte> cell = size <= 1024 ? stackalloc byte[size] : (rented = ArrayPool<byte>.Shared.Rent(size)).AsSpan(0, size);
        try
        {
            if (key.Length > _tree.Layout.MaxKeySize)
                throw EngineException.General(EngineMessages.KeyTooLarge, key.Length, _tree.Layout.MaxKeySize);
            _tree.BuildLeafCell(cell, key, value);
            // Short-circuiting means TryInsertCell only runs once the cell fits within the fill
            // target, and then it performs the insert itself.
            if (_current is null || new Node(_current).UsedBytes + size + 2 > _fillTarget
                || !new Node(_current).TryInsertCell(new Node(_current).Count, cell, _tree.Layout))
            {
                // Nueva hoja: la anterior ya quedó atrás y nunca recibe más celdas.
                StartLeaf(key);
                new Node(_current!).TryInsertCell(0, cell, _tree.Layout);
            }
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }

        // Copied only after the cell is stored; the length check above keeps it within the
        // MaxKeySize buffer.
        key.CopyTo(_lastKey);
        _lastKeyLength = key.Length;
        Count++;
    }

    /// <summary>Enlaza el último nivel de interiores a la raíz. Al terminar, el builder no puede reutilizarse.</summary>
    public void Finish()
    {
        // Repeated calls do nothing.
        if (_finished) return;
        _finished = true;
        if (_current is null) return;              // árbol vacío; la raíz sigue siendo la hoja inicial
        _pager.Release(_current);
        _current = null;

        var level = _level;
        var fromLeaves = true;
        // Each pass groups the pages into parents until one page is left; fromLeaves records
        // whether that page is a leaf.
        while (level.Count > 1)
        {
            level = BuildInteriorLevel(level);
            fromLeaves = false;
        }

        MoveTopIntoRoot(level[0].Page, fromLeaves);
        _tree.MarkModified();
    }

    /// <summary>
    /// Releases only the held leaf without calling Finish, so leaves already written are not
    /// attached to the root.
    /// </summary>
    public void Dispose()
    {
        if (_current is not null)
        {
            _pager.Release(_current);
            _current = null;
        }
    }

    /// <summary>
    /// Links the previous leaf to the new one in both directions before releasing it, and records
    /// the new leaf with its first key for the interior levels.
    /// </summary>
    private void StartLeaf(ReadOnlySpan<byte> firstKey)
    {
        var page = _pager.AllocatePage();
        new Node(page).Initialize(_tree.LeafType);
        if (_current is not null)
        {
            _pager.MarkDirty(_current);
            new Node(_current).Right = page.Number;
            new Node(page).Prev = _current.Number;
            _pager.Release(_current);
        }

        _current = page;
        _level.Add((page.Number, firstKey.ToArray()));
    }

    /// <summary>
    /// Each group starts with one child. Every later child adds a cell pairing the previous child
    /// with the current child's first key, and the group's last child becomes Right. For children
    /// P1, P2, P3 with first keys a, b, c, the parent gets (P1,b) and (P2,c), Right P3, and first
    /// key a.
    /// </summary>
    private List<(uint Page, byte[] FirstKey)> BuildInteriorLevel(List<(uint Page, byte[] FirstKey)> children)
    {
        var parents = new List<(uint Page, byte[] FirstKey)>();
        var index = 0;
        while (index < children.Count)
        {
            var page = _pager.AllocatePage();
            try
            {
                var node = new Node(page);
                node.Initialize(_tree.InteriorType);
                parents.Add((page.Number, children[index].FirstKey));
                var groupStart = index++;
                for (; index < children.Count; index++)
                {
                    var cell = BTree.BuildInteriorCell(children[index - 1].Page, children[index].FirstKey);
                    // Counts the children from this one to the end, including the one about to be
                    // placed.
                    var remainingAfter = children.Count - index;
                    // El cierre por llenado solo ocurre si el grupo ya tiene al menos dos hijos y no deja un único hijo
                    // para el grupo siguiente.
                    var overFillTarget = node.UsedBytes + cell.Length + 2 > _fillTarget && remainingAfter > 1 && index - groupStart > 1;
                    if (overFillTarget || !node.TryInsertCell(node.Count, cell, _tree.Layout))
                        break;
                }
                // El puntero derecho es el último hijo del grupo.
                node.Right = children[index - 1].Page;
            }
            finally
            {
                _pager.Release(page);
            }
        }

        return parents;
    }

    /// <summary>
    /// If the top page fits, its cells are copied into the root page and the top page is freed. A
    /// single leaf gets Right 0, since it has no siblings.
    /// </summary>
    private void MoveTopIntoRoot(uint topPage, bool isLeaf)
    {
        Page? top = _tree.GetNodePage(topPage);
        var root = _tree.GetNodePage(_tree.RootPage);
        try
        {
            var topNode = new Node(top);
            var rootNode = new Node(root);
            if (topNode.UsedBytes <= rootNode.Capacity)
            {
                var cells = new List<byte[]>(topNode.Count);
                for (var i = 0; i < topNode.Count; i++)
                    cells.Add(topNode.Cell(i, _tree.Layout).ToArray());
                _tree.WriteNode(root, topNode.Type, cells, 0, cells.Count, isLeaf ? 0 : topNode.Right, 0);
                _pager.Release(top);
                // Cleared so the finally block does not release the freed page a second time.
                top = null;
                _pager.FreePage(topPage);
            }
            else
            {
                // El nivel superior no cabe en la raíz: la raíz queda como interior vacío que apunta a él.
                _tree.WriteNode(root, _tree.InteriorType, [], 0, 0, topPage, 0);
            }
        }
        finally
        {
            if (top is not null) _pager.Release(top);
            _pager.Release(root);
        }
    }
}
