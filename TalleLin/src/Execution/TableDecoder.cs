/*
 * Finishes a table's slice of a shared row after the stored columns have been decoded. It writes
 * the row identifier into a system slot just past the declared columns, and into the alias column
 * if one exists. It then computes each virtual column from the completed slice.
 */
using TalleLin.Catalog;
using TalleLin.Records;

namespace TalleLin.Execution;

/// <summary>
/// Completes a decoded table row before it is handed up the operator tree.
/// Each table scan writes at its own offset in the shared row, so a joined row
/// carries the values of every table side by side.
/// </summary>
internal sealed class TableDecoder
{
    private readonly int _offset;
    private readonly int[] _ordinals;
    private readonly int _rowIdAlias;
    private readonly int _rowIdSlot;
    private readonly DravonixValue[] _defaults;
    private readonly (int Ordinal, Evaluator Evaluator)[] _virtuals;
    private readonly DravonixValue[]? _local;

    public TableDecoder(TableInfo table, int offset, int[] ordinals, DravonixValue[] defaults,
        (int Ordinal, Evaluator Evaluator)[] virtuals)
    {
        _offset = offset;
        _ordinals = ordinals;
        _rowIdAlias = table.RowIdOrdinal;
        // The system slot sits at the table's column count. For example, a three-column table at
        // offset 5 uses row[8].
        _rowIdSlot = table.Columns.Count;
        _defaults = defaults;
        _virtuals = virtuals;
        // Virtual-column evaluators index by table ordinal. When the table starts past position 0,
        // its slice is copied into this zero-based buffer. The extra element holds the row
        // identifier slot.
        _local = virtuals.Length > 0 && offset > 0 ? new DravonixValue[table.Columns.Count + 1] : null;
    }

    /// <summary>
    /// Decodes the wanted columns of a stored record into the table's slice of the row, then
    /// finishes it. A record holds one value per table column in table order; a column added after
    /// the record was written is missing from it and takes its stored default.
    /// </summary>
    public void Decode(ReadOnlySpan<byte> record, long rowId, DravonixValue[] row, ExecutionContext context)
    {
        var count = RecordReader.ReadColumnCount(record);
        var reader = new RecordReader(record, count <= 64 ? stackalloc RecordColumn[count] : new RecordColumn[count]);
        foreach (var ordinal in _ordinals)
            row[_offset + ordinal] = ordinal < reader.ColumnCount ? reader.GetValue(ordinal) : _defaults[ordinal];
        Finish(rowId, row, context);
    }

    /// <summary>
    /// Completes the row the table decoder just wrote: the rowid system slot and 
    /// alias if any, then the virtual columns.
    /// </summary>
    public void Finish(long rowId, DravonixValue[] row, ExecutionContext context)
    {
        DravonixValue rid = DravonixValue.FromInt64(rowId);
        row[_offset + _rowIdSlot] = rid;
        // A negative ordinal means no column aliases the row identifier.
        if (_rowIdAlias >= 0)
        {
            row[_offset + _rowIdAlias] = rid;
        }

        if (_virtuals.Length == 0)
        {
            return;
        }

        // The row identifier is written before this step, so the evaluators always see it in their
        // input.
        DravonixValue[] input = row;
        if (_local is not null)
        {
            // With offset 5 and three columns, this copies row[5] through row[8] into positions 0
            // to 3.
            Array.Copy(row, _offset, _local, 0, _local.Length);
            input = _local;
        }

        foreach ((int ordinal, Evaluator evaluator) in _virtuals)
        {
            row[_offset + ordinal] = evaluator(input, context);
        }
    }
}
