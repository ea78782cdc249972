/*
 * Keeps a result's rows in load order and raises collection-change events so a bound grid follows
 * rows as they arrive or are redrawn. Rows are only appended, through Add or AddRange, and never
 * removed or reordered, so a row's index stays valid for the collection's lifetime and can serve
 * as a key elsewhere. The non-generic IList members that would change the list throw, so the two
 * append methods and Refresh are the only ways in.
 */
using System.Collections;
using System.Collections.Specialized;

namespace TalleLin.Studio.Services;

/// <summary>
/// The live, readonly view over a result's rows.
/// </summary>
public sealed class RowCollection : IList, IReadOnlyList<object[]>, INotifyCollectionChanged
{
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    private readonly List<object[]> _rows = [];

    public object[] this[int index] => _rows[index];

    public int Count => _rows.Count;

    public void AddRange(IList<object[]> rows)
    {
        // An empty batch raises no event at all.
        if (rows.Count == 0)
            return;
        var first = _rows.Count;
        _rows.AddRange(rows);
        // A single Add event covers the whole batch and starts at the old count: with 100 rows
        // already held and 20 added, it reports index 100 with 20 items. The items are copied into
        // a new list, so the caller may reuse its own list.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add, new List<object[]>(rows), first));
    }

    public void Add(object[] row)
    {
        _rows.Add(row);
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add, new List<object[]> { row }, _rows.Count - 1));
    }

    /// <summary>
    /// Tells the grid that one of the rows changed in place, so it is redrawn.
    /// </summary>
    public void Refresh(int index)
    {
        var row = _rows[index];
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Replace, (object)row, (object)row, index));
    }

    public IEnumerator<object[]> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _rows.GetEnumerator();

    public bool IsReadOnly => true;
    public bool IsFixedSize => false;
    public bool IsSynchronized => false;
    public object SyncRoot => this;

    object? IList.this[int index]
    {
        get => _rows[index];
        set => throw new NotSupportedException();
    }

    public bool Contains(object? value) => value is object[] row && _rows.Contains(row);

    public int IndexOf(object? value) => value is object[] row ? _rows.IndexOf(row) : -1;

    public void CopyTo(Array array, int index) => ((ICollection)_rows).CopyTo(array, index);

    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
}
