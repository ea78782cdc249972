/*
 * Holds up to Capacity row buffers that are reused from one fill to the next. Writers fill a slot
 * through Writable or Append and raise Count. Clear resets Count but keeps the buffers, so the
 * next fill overwrites them in place.
 */
using TalleLin.Records;

namespace TalleLin.Execution;

/// <summary>
/// A reusable vector of rows: each slot is an independently owned <see cref="DravonixValue"/> array.
/// The engine allocates one batch per pipeline and cycles it, so steady-state operation allocates
/// nothing per row. A full scan reads straight into slots; a transforming operator (projection,
/// row normalization) writes its output into its own slots — both reached without copying a value
/// between buffers.
/// </summary>
internal sealed class RowBatch
{
    public const int Capacity = 1024;

    private const int InitialSize = 16;
    private DravonixValue[][] _rows;

    public RowBatch(int width)
    {
        // A batch grows toward Capacity as slots are first written: a query reading few rows never
        // holds row slots it does not use.
        _rows = new DravonixValue[InitialSize][];
        Width = width;
    }

    /// <summary>Number of columns per row.</summary>
    public int Width { get; }

    /// <summary>Rows currently in the batch.</summary>
    public int Count { get; set; }

    /// <summary>Whether the batch has reached capacity.</summary>
    public bool IsFull => Count == Capacity;

    /// <summary>The row at <paramref name="index"/>; only meaningful within <see cref="Count"/>.</summary>
    public DravonixValue[] this[int index] => _rows[index];

    /// <summary>The row buffer slot <paramref name="index"/>, (re)allocated to width.</summary>
    public DravonixValue[] Writable(int index)
    {
        EnsureSlot(index);
        var row = _rows[index];
        // A slot installed by Set with another width is replaced here, so a writer always gets
        // exactly Width columns. A reused buffer of the right width keeps its old values until
        // overwritten.
        if (row is null || row.Length != Width)
        {
            row = new DravonixValue[Width];
            _rows[index] = row;
        }

        return row;
    }

    /// <summary>Appends a row buffer and returns it.</summary>
    public DravonixValue[] Append() => Writable(Count++);

    /// <summary>Installs a whole row buffer at <paramref name="index"/>.</summary>
    public void Set(int index, DravonixValue[] row)
    {
        // Set stores the caller's array itself, so the batch and the caller share it from then on.
        EnsureSlot(index);
        _rows[index] = row;
    }

    /// <summary>Swaps the buffers of two rows — a pointer exchange, no values copied.</summary>
    public void Swap(int a, int b)
    {
        (_rows[a], _rows[b]) = (_rows[b], _rows[a]);
    }

    /// <summary>Empties the batch for reuse, keeping row buffers allocated.</summary>
    public void Clear() => Count = 0;

    /// <summary>
    /// For example, with 16 slots index 16 grows the array to max(17, 32) = 32, and growth stops at
    /// 1024, so any index used must stay below Capacity.
    /// </summary>
    private void EnsureSlot(int index)
    {
        // Slots grow by doubling, never beyond Capacity.
        if (index >= _rows.Length)
            Array.Resize(ref _rows, Math.Min(Capacity, Math.Max(index + 1, _rows.Length * 2)));
    }
}
