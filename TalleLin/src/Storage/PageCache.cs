/*
 * Holds pages in a dictionary by key, and threads only the evictable ones (unpinned and clean)
 * through an intrusive doubly linked list. The newest page is at _head and the oldest at _tail.
 * Pin, Unpin and SetDirty move a page off or onto that list. Add and Unpin then call Trim, which
 * removes pages from the tail until the count is back at Capacity or no evictable page is left.
 * Removal returns the page buffer to the pool, so a removed page must not be used afterwards.
 */
namespace TalleLin.Storage;

/// <summary>
/// Bounded cache of <see cref="Page"/> instances keyed by page number.
/// Eviction follows LRU order but never discards a page a snapshot has pinned
/// or one that has unflushed changes.
/// </summary>
internal sealed class PageCache
{
    private readonly Dictionary<ulong, Page> _pages;
    private Page? _head;
    private Page? _tail;

    /// <param name="capacity">Maximum number of idle pages to retain.</param>
    public PageCache(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
        // The initial dictionary size is capped at 4096, so a large capacity does not preallocate
        // a large table.
        _pages = new Dictionary<ulong, Page>(Math.Min(capacity, 4096));
    }

    /// <summary>Maximum number of idle pages retained before the least recently used one is released.</summary>
    public int Capacity { get; }

    /// <summary>Number of pages currently cached.</summary>
    public int Count => _pages.Count;

    /// <summary>Lookups that found the page already in memory.</summary>
    public long Hits { get; private set; }

    /// <summary>Lookups that had to page it in from the file.</summary>
    public long Misses { get; private set; }

    public bool TryGet(ulong key, out Page? page)
    {
        if (_pages.TryGetValue(key, out page))
        {
            Hits++;
            return true;
        }

        Misses++;
        return false;
    }

    public void Add(Page page)
    {
        // Dictionary.Add throws on a duplicate key, so a page number can be cached only once.
        _pages.Add(page.Key, page);
        UpdateEvictable(page);
        Trim();
    }

    /// <summary>
    /// Marks a page in use: it cannot be evicted while pinned.
    /// </summary>
    public void Pin(Page page)
    {
        page.PinCount++;
        // Unlinking takes the page out of eviction. A page already off the list is ignored by
        // Unlink's InLru check.
        Unlink(page);
    }

    public void Unpin(Page page)
    {
        // The check prevents the count from going negative on an unbalanced Unpin.
        if (page.PinCount <= 0)
            throw new InvalidOperationException($"La página {page.Number} no está fijada.");

        page.PinCount--;
        // Only when the count reaches 0 and the page is clean does it rejoin the list, at the head
        // as most recently used.
        UpdateEvictable(page);
        Trim();
    }

    public void SetDirty(Page page, bool dirty)
    {
        page.IsDirty = dirty;
        // Clearing the flag on an unpinned page puts it at the head, but nothing is trimmed until
        // the next Add or Unpin.
        UpdateEvictable(page);
    }

    public void Remove(Page page)
    {
        // A page whose key is not in the dictionary keeps its buffer and links.
        if (_pages.Remove(page.Key))
        {
            Unlink(page);
            page.ReturnBuffer();
        }
    }

    /// <summary>
    /// Drops idle pages, least recently used first, until the cache is back
    /// under <see cref="Capacity"/>. Pages that are pinned or dirty are skipped
    /// rather than stalling on them.
    /// </summary>
    public void Trim()
    {
        // Count includes pinned and dirty pages, which are never on the list. With capacity 2 and
        // three pinned pages, the loop stops at once with _tail null and the cache stays over
        // capacity.
        while (_pages.Count > Capacity && _tail is not null)
            Remove(_tail);
    }

    public void Clear()
    {
        // Buffers are returned whatever the pin or dirty state.
        foreach (Page page in _pages.Values)
        {
            page.ReturnBuffer();
            page.Prev = null;
            page.Next = null;
            page.InLru = false;
        }
        _pages.Clear();
        _head = null;
        _tail = null;
    }

    private void UpdateEvictable(Page page)
    {
        // Pinned and dirty pages are kept off the LRU so they are never evicted.
        bool evictable = page.PinCount == 0 && !page.IsDirty;
        // A page already on the list keeps its position; only a newly evictable page goes to the
        // head.
        if (evictable && !page.InLru)
            LinkAtHead(page);
        else if (!evictable)
            Unlink(page);
    }

    private void LinkAtHead(Page page)
    {
        page.Prev = null;
        page.Next = _head;
        if (_head is not null)
            _head.Prev = page;
        _head = page;
        // The first page linked into an empty list is both head and tail.
        _tail ??= page;
        page.InLru = true;
    }

    private void Unlink(Page page)
    {
        if (!page.InLru)
            return;

        if (page.Prev is not null) page.Prev.Next = page.Next;
        else _head = page.Next;

        if (page.Next is not null) page.Next.Prev = page.Prev;
        else _tail = page.Prev;

        page.Prev = null;
        page.Next = null;
        page.InLru = false;
    }
}
