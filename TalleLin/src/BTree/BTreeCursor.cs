/*
 * Iterates the entries of one b-tree in key order and holds exactly one pinned leaf page at a
 * time. First, Last and Seek descend from the root, pinning and releasing each interior page, then
 * settle on a leaf entry. Next and Previous move within the leaf and cross to neighbouring leaves
 * through the leaf links, checking each link before following it. On a writable pager every
 * settled key is copied aside together with the tree version, so once the version changes, any
 * later move or read re-seeks that key first. Dispose releases the held leaf.
 */
namespace TalleLin.BTree;

using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Storage;

/// <summary>
/// Moves through a <see cref="BTree"/> leaf by leaf through Right and Prev.
/// </summary>
internal sealed class BTreeCursor : IDisposable
{
    private readonly BTree _tree;
    /// <summary>
    /// The pinned leaf the cursor stands on, or null when none is held; every path that replaces it
    /// releases the old page first.
    /// </summary>
    private Page? _leaf;
    private int _index;
    /// <summary>
    /// Tree version recorded at the last positioning; a mismatch with the tree's current version
    /// makes reads and moves re-locate the saved key.
    /// </summary>
    private long _version;
    /// <summary>
    /// Copy of the current key, reused across moves and grown on demand; only the first _keyLength
    /// bytes are meaningful.
    /// </summary>
    private byte[] _key = new byte[64];
    private int _keyLength;
    private readonly bool _readOnly;

    /// <summary>
    /// The read-only flag is taken from the pager once, at construction; when it is set, settled
    /// keys are never saved.
    /// </summary>
    internal BTreeCursor(BTree tree) => (_tree, _readOnly) = (tree, tree.Pager.IsReadOnly);

    /// <summary>Whether the cursor stands on an entry.</summary>
    public bool IsValid { get; private set; }

    /// <summary>
    /// Gets the current entry's key without copying it. The span points into the
    /// current page and is valid only until the next cursor operation.
    /// </summary>
    public ReadOnlySpan<byte> Key
    {
        get
        {
            // EnsureCurrent may re-seek, so _leaf and _index can change before the key span is
            // taken from the page.
            EnsureCurrent();
            var node = new Node(_leaf!);
            return node.Key(_index);
        }
    }

    /// <summary>Gets the logical value length of the current entry.</summary>
    public int ValueLength
    {
        get
        {
            EnsureCurrent();
            var node = new Node(_leaf!);
            var cell = node.Leaf(_index);
            return _tree.CheckedValueLength(in cell, _leaf!.Number);
        }
    }

    /// <summary>Moves to the first entry of the tree.</summary>
    public bool First() => MoveToEdge(last: false);

    /// <summary>Moves to the last entry of the tree.</summary>
    public bool Last() => MoveToEdge(last: true);

    /// <summary>
    /// Positions the cursor on the first entry with key greater than or equal
    /// to <paramref name="key"/>.
    /// </summary>
    public bool Seek(ReadOnlySpan<byte> key) => SeekCore(key, out bool _);

    /// <summary>Whether the cursor stands on <paramref name="key"/> exactly.</summary>
    public bool SeekExact(ReadOnlySpan<byte> key) => SeekCore(key, out bool found) && found;

    /// <summary>Advances to the following entry.</summary>
    public bool Next()
    {
        if (!IsValid) return false;
        if (_version != _tree.Version)
        {
            // The tree changed: re-locate the saved key.
            byte[] key = SavedKey();
            // A false seek means no key is at or after the saved one, so the walk ends with the
            // cursor already invalidated; an exact hit falls through so the increment below steps
            // past the saved key.
            if (!SeekCore(key, out bool found)) return false;
            if (!found) return true; // now points at the first key at or after it
        }
        _index++;
        return SettleForward();
    }

    /// <summary>Moves back to the previous entry.</summary>
    public bool Previous()
    {
        if (!IsValid) return false;
        if (_version != _tree.Version)
        {
            byte[] key = SavedKey();
            // No entry lies at or after the saved key, so the tree's last entry is the one before
            // it.
            if (!SeekCore(key, out _)) return Last();
            // SeekCore returned the first entry at or after the key, so the
            // previous entry is the answer either way.
        }
        // Reaching -1 is allowed; SettleBackward then continues on the previous leaf's last entry.
        _index--;
        return SettleBackward();
    }

    /// <summary>
    /// Gets the value stored locally in the current entry. The span must be
    /// consumed before the next call that touches the cache.
    /// </summary>
    public bool TryGetLocalValue(out ReadOnlySpan<byte> value)
    {
        EnsureCurrent();
        var node = new Node(_leaf!);
        var cell = node.Leaf(_index);
        value = node.LocalValue(cell, _tree.Layout);
        // Equal lengths mean the whole value is in the cell; a shorter span is only the local
        // prefix, and the rest sits in overflow pages that ReadValue reads.
        return value.Length == cell.ValueLength;
    }

    /// <summary>Copies the current entry's logical value into <paramref name="destination"/>.</summary>
    public void ReadValue(Span<byte> destination)
    {
        EnsureCurrent();
        var node = new Node(_leaf!);
        var cell = node.Leaf(_index);
        _tree.ReadValue(node, in cell, destination);
    }

    /// <summary>Reads the full logical value.</summary>
    public byte[] GetValue()
    {
        // ValueLength runs EnsureCurrent first, so any re-seek happens before the buffer is sized
        // and filled.
        var value = new byte[ValueLength];
        ReadValue(value);
        return value;
    }

    /// <summary>
    /// Gets the key and the locally stored value without copying. Both spans
    /// point into the current page and must be consumed before the next cursor
    /// operation. Returns <see langword="false"/> when the value has overflow.
    /// </summary>
    public bool TryGetCurrent(out ReadOnlySpan<byte> key, out ReadOnlySpan<byte> localValue)
    {
        EnsureCurrent();
        var node = new Node(_leaf!);
        var cell = node.Leaf(_index);
        key = node.LeafKey(cell);
        localValue = node.LocalValue(cell, _tree.Layout);
        return localValue.Length == cell.ValueLength;
    }

    /// <summary>Releases the pinned page.</summary>
    public void Dispose() => ReleaseLeaf();

    // ------------------------------------------------------------------

    private bool MoveToEdge(bool last)
    {
        // Any held leaf is released before descending; an empty tree, with root page 0, leaves the
        // cursor invalid.
        ReleaseLeaf();
        if (_tree.RootPage == 0)
        {
            IsValid = false;
            return false;
        }

        Page page = _tree.GetNodePage(_tree.RootPage);
        int depth = 0;
        while (true)
        {
            var node = new Node(page);
            if (node.IsLeaf) break;
            // depth counts interior levels already passed, so the 65th interior page in a row
            // counts as corruption, which also ends a cycle of interior pages; the page is
            // released before throwing so nothing stays pinned.
            if (depth++ >= BTree.MaxDepth)
            {
                _tree.Pager.Release(page);
                throw EngineException.Corrupt(
                    EngineMessages.BTreeCorrupt, [page.Number, "profundidad excesiva"]);
            }
            uint child = node.Child(last ? node.Count : 0);
            // Each interior page is released as soon as its child number is read, so only the
            // final leaf stays pinned.
            _tree.Pager.Release(page);
            page = _tree.GetNodePage(child);
        }

        _leaf = page;
        _version = _tree.Version;
        IsValid = true;
        // On an empty leaf, last gives index -1 and first gives 0 with Count 0; the settle call
        // then moves to a neighbouring leaf or invalidates.
        _index = last ? new Node(page).Count - 1 : 0;
        return last ? SettleBackward() : SettleForward();
    }

    private bool SeekCore(ReadOnlySpan<byte> key, out bool found)
    {
        ReleaseLeaf();
        if (_tree.RootPage == 0)
        {
            IsValid = false;
            found = false;
            return false;
        }

        Page page = _tree.GetNodePage(_tree.RootPage);
        int depth = 0;
        while (true)
        {
            var node = new Node(page);
            if (node.IsLeaf) break;
            if (depth++ >= BTree.MaxDepth)
            {
                _tree.Pager.Release(page);
                throw EngineException.Corrupt(
                    EngineMessages.BTreeCorrupt, [page.Number, "profundidad excesiva"]);
            }
            uint child = node.Child(node.ChildIndexFor(key));
            _tree.Pager.Release(page);
            page = _tree.GetNodePage(child);
        }

        _leaf = page;
        _version = _tree.Version;
        IsValid = true;
        // LowerBound gives the first slot whose key is at or above key and sets found on an exact
        // match; it may equal Count, which sends SettleForward to the next leaf.
        _index = new Node(page).LowerBound(key, out found);
        // Seek lands on the first entry at or after the key; when the leaf holds
        // nothing at or after it, the answer is the first entry of the next leaf.
        return SettleForward();
    }

    private bool SettleForward()
    {
        int hops = 0;
        while (true)
        {
            var node = new Node(_leaf!);
            if (_index < node.Count)
            {
                // Saving on every settle keeps the saved key in step with each position the cursor
                // reaches.
                if (!_readOnly) SaveKey(node.Key(_index));
                return true;
            }
            uint right = node.Right;
            // A read-only file does not check links, so a cycle of leaves would
            // walk the chain forever. One lap cannot exceed the file.
            if (right == 0 || ++hops > _tree.Pager.PageCount)
            {
                Invalidate();
                return false;
            }
            _leaf = StepTo(right, forward: true);
            _index = 0;
        }
    }

    private bool SettleBackward()
    {
        int hops = 0;
        while (true)
        {
            var node = new Node(_leaf!);
            // The lower check is needed because Previous and MoveToEdge can leave _index at -1.
            if (_index >= 0 && _index < node.Count)
            {
                if (!_readOnly) SaveKey(node.Key(_index));
                return true;
            }
            uint prev = node.Prev;
            if (prev == 0 || ++hops > _tree.Pager.PageCount)
            {
                Invalidate();
                return false;
            }
            _leaf = StepTo(prev, forward: false);
            // Count - 1 is -1 for an empty leaf, which makes the loop step back once more.
            _index = new Node(_leaf).Count - 1;
        }
    }

    /// <summary>
    /// Moves to the leaf a link points to, after checking that it really is the
    /// neighbour. A read-only file does not check links, so a link to a leaf
    /// that is not the neighbour would make a walk return keys out of order.
    /// </summary>
    private Page StepTo(uint pageNumber, bool forward)
    {
        Page current = _leaf!;
        Page next = _tree.GetNodePage(pageNumber);
        var node = new Node(next);
        var from = new Node(current);
        // The target must be a leaf whose opposite link points back at the held leaf: its Prev
        // when going forward, its Right when going backward.
        bool linked = node.IsLeaf && (forward ? node.Prev : node.Right) == current.Number;
        // Being linked, its keys must also lie on the right side of the held
        // leaf's keys: after them going forward, before them going backward.
        if (linked && node.Count > 0 && from.Count > 0)
        {
            linked = forward
                ? node.Key(0).SequenceCompareTo(from.Key(from.Count - 1)) > 0
                : from.Key(0).SequenceCompareTo(node.Key(node.Count - 1)) > 0;
        }

        // The held leaf is released in both outcomes; on success the caller stores the returned
        // page as the new _leaf.
        ReleaseLeaf();
        if (!linked)
        {
            _tree.Pager.Release(next);
            throw EngineException.Corrupt(EngineMessages.BTreeCorrupt,
                [pageNumber, EngineMessages.DetailLeafList]);
        }
        return next;
    }

    private void EnsureCurrent()
    {
        if (!IsValid) throw new InvalidOperationException("El cursor no está sobre ninguna entrada.");
        if (_version != _tree.Version)
        {
            // Re-locate the saved key: the tree changed under the cursor.
            byte[] key = SavedKey();
            // Reads need the exact entry, so a seek that lands on a successor or finds nothing
            // means the entry was removed.
            if (!SeekCore(key, out bool found) || !found)
            {
                Invalidate();
                throw new InvalidOperationException("La entrada actual del cursor ya no existe.");
            }
        }
    }

    private void SaveKey(ReadOnlySpan<byte> key)
    {
        // The buffer grows to at least double its old size: a 64-byte buffer and a 100-byte key
        // give 128 bytes, while a 300-byte key gives 300.
        if (_key.Length < key.Length) _key = new byte[Math.Max(key.Length, _key.Length * 2)];
        key.CopyTo(_key);
        _keyLength = key.Length;
    }

    /// <summary>
    /// A fresh copy is returned because SeekCore overwrites _key as it settles, which would change
    /// a span over the buffer in the middle of the search.
    /// </summary>
    private byte[] SavedKey() => _key.AsSpan(0, _keyLength).ToArray();

    private void Invalidate()
    {
        IsValid = false;
        ReleaseLeaf();
    }

    private void ReleaseLeaf()
    {
        if (_leaf is not null)
        {
            _tree.Pager.Release(_leaf);
            _leaf = null;
        }
    }
}
