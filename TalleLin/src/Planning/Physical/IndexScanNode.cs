/*
 * Reads table rows through a secondary index, turning the equality and range terms into encoded
 * byte-key ranges and walking them in index order. Describe renders the plan line, and OpenCursor
 * builds a Cursor that holds an index B-tree cursor plus, unless the scan is covering, a table
 * B-tree cursor. Reset must run before MoveNext: it evaluates the term values against the current
 * row, expands them into a sorted list of KeyRange entries, and drops repeats. MoveNext then
 * positions on each range in turn, loads each matching row, and applies the full predicate. A term
 * whose value cannot be encoded makes the scan fall back to one range over the whole index.
 */
using System.Globalization;
using System.Text;
using TalleLin.BTree;
using TalleLin.Catalog;
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>A table found through one of its secondary indexes and bounded ranges over it.
/// Equality terms bind the leading index columns; the optional range constrains the first
/// unbound. A covering scan reads its values from the index alone, and the optional full
/// filter verifies the complete predicate.</summary>
internal sealed class IndexScanNode : SourceNode
{
    public required TableAccess Access { get; init; }
    public required IndexInfo Index { get; init; }

    /// <summary>Table column of each indexed column, in index order.</summary>
    public required int[] KeyColumns { get; init; }

    /// <summary>Type of each indexed column, in index order.</summary>
    public required DravonixType[] KeyTypes { get; init; }

    /// <summary>One evaluator per alternative value of each leading column. More than one value
    /// is the disjunction a column has after precomputed IN operands collapse into it.</summary>
    public required Evaluator[][] Equalities { get; init; }

    public Evaluator? Low { get; init; }
    public bool LowInclusive { get; init; }
    public Evaluator? High { get; init; }
    public bool HighInclusive { get; init; }

    /// <summary>ORDER BY ... DESC traversed in reverse instead of sorted.</summary>
    public bool Reverse { get; init; }

    /// <summary>Indexed columns the query needs, in index position. Null when the table row
    /// itself must be fetched.</summary>
    public bool[]? IndexOnlyColumns { get; init; }

    /// <summary>Complete predicate as SQL text, retained for EXPLAIN QUERY PLAN.</summary>
    public new string? PredicateText { get; init; }

    /// <summary>Complete predicate. Null when every conjunct is covered by the encoded ranges.</summary>
    public new Func<DravonixValue[], ExecutionContext, bool>? Predicate { get; init; }

    public override string Describe()
    {
        var detail = new StringBuilder();
        // The text starts with SEARCH and is switched to SCAN below when no term bounds the index,
        // for example "SEARCH t USING INDEX i (a=? AND b>?)".
        detail.Append(CultureInfo.InvariantCulture, $"SEARCH {Access.Alias} USING {(IndexOnlyColumns is null ? "" : "COVERING ")}INDEX {Index.Name}");
        if (Equalities.Length > 0 || Low is not null || High is not null)
        {
            detail.Append(" (");
            for (var index = 0; index < Equalities.Length; index++)
            {
                _ = detail.Append(index > 0 ? " AND " : "").Append(Index.Columns[index].Name).Append(Equalities[index].Length > 1 ? " IN (...)" : "=?");
            }

            // The range always constrains the index column right after the equality columns; when
            // equalities already cover every index column, the name is left empty.
            var rangeColumn = Equalities.Length < Index.Columns.Count ? Index.Columns[Equalities.Length].Name : "";
            if (Low is not null)
            {
                _ = detail.Append(Equalities.Length > 0 ? " AND " : "").Append(rangeColumn).Append(LowInclusive ? ">=?" : ">?");
            }
            if (High is not null)
            {
                _ = detail.Append(Equalities.Length > 0 || Low is not null ? " AND " : "").Append(rangeColumn).Append(HighInclusive ? "<=?" : "<?");
            }
            _ = detail.Append(')');
        }
        else
        {
            // Replaces only the first six characters, which are always the leading SEARCH written
            // above.
            _ = detail.Replace("SEARCH", "SCAN", 0, 6);
        }
        if (Reverse)
        {
            _ = detail.Append(" DESC");
        }
        if (PredicateText is not null)
        {
            _ = detail.Append(" FILTER ").Append(PredicateText);
        }
        return detail.ToString();
    }

    public override SourceCursor OpenCursor(ExecutionContext context) => new Cursor(this, context);

    /// <summary>The resolved key constraint for one combination of the equality values.</summary>
    private sealed record KeyRange(byte[] Prefix, byte[]? Low, bool LowInclusive, byte[]? High, bool HighInclusive);

    private sealed class Cursor : SourceCursor
    {
        private readonly IndexScanNode _node;
        private readonly ExecutionContext _context;
        /// <summary>
        /// Both the leading and the range terms are encoded into this index's keys; the table
        /// cursor exists only when IndexOnlyColumns is null and rows must be fetched by row id.
        /// </summary>
        private readonly BTreeCursor _index;
        private readonly BTreeCursor? _table;
        private readonly TableDecoder _decoder;
        /// <summary>
        /// Holds one encoded value per equality column plus one extra slot for the range column, so
        /// a bound key is built from the same prefix values followed by the bound.
        /// </summary>
        private readonly DravonixValue[] _values;
        private readonly List<KeyRange> _ranges = [];
        /// <summary>
        /// Reused buffer for the 8-byte encoded row id sent to the table B-tree.
        /// </summary>
        private readonly byte[] _rowIdKey = new byte[KeyEncoder.RowIdLength];
        private bool _fallback;
        /// <summary>
        /// Index into _ranges of the range being walked: -1 before the first MoveNext, and
        /// _ranges.Count once all ranges are used.
        /// </summary>
        private int _range = -1;
        private bool _positioned;
        private int _count;

        public Cursor(IndexScanNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
            var pager = context.GetPager(node.Access.Database);
            _decoder = node.Access.CreateDecoder(context);
            _index = new BTree.BTree(pager, node.Index.RootPage, BTreeKind.Index).OpenCursor();
            if (node.IndexOnlyColumns is null)
            {
                _table = new BTree.BTree(pager, node.Access.Table.RootPage, BTreeKind.Table).OpenCursor();
            }
            _values = new DravonixValue[node.Equalities.Length + 1];
        }

        public override void Reset(DravonixValue[] row)
        {
            _ranges.Clear();
            _range = -1;
            _positioned = false;
            // The disjuncts are evaluated once per scan, ahead of any cursor work. Several of
            // them bind the same leading column; the combinations of one value from every
            // column are the ranges that still need to be visited.
            var equalities = _node.Equalities;
            var values = new DravonixValue[equalities.Length][];
            for (var position = 0; position < equalities.Length; position++)
            {
                values[position] = new DravonixValue[equalities[position].Length];
                for (var j = 0; j < equalities[position].Length; j++)
                {
                    // Evaluated against the caller's row, so correlated terms pick up the current
                    // outer values on every Reset.
                    values[position][j] = equalities[position][j](row, _context);
                }
            }
            _fallback = false;
            // A column with no alternatives produces no range at all, and the scan then returns
            // nothing.
            Expand(values, 0, row);
            if (_fallback)
            {
                _ranges.Clear();
                // An empty prefix with no bounds makes StartForward call First and StartReverse
                // call Last, so the whole index is read and the predicate filters it.
                _ranges.Add(new KeyRange(Array.Empty<byte>(), null, true, null, true));
                return;
            }
            // The combinations arrive in a value-major order that is not the ascending column
            // order. Visiting them ascending keeps a reverse scan descending overall and keeps
            // each range's cursor at or after the previous one's position.
            var byLow = Comparer<KeyRange>.Create((a, b) => (a.Low ?? a.Prefix).AsSpan().SequenceCompareTo(b.Low ?? b.Prefix));
            _ranges.Sort(byLow);
            if (_node.Reverse)
            {
                _ranges.Reverse();
            }
            // A later range repeating the prefix and bounds of the one before it would trace the
            // same rows a second time.
            for (var index = _ranges.Count - 1; index > 0; index--)
            {
                if (_ranges[index].Prefix.AsSpan().SequenceEqual(_ranges[index - 1].Prefix)
                    && ByteArrayComparer.Instance.Equals(_ranges[index].Low, _ranges[index - 1].Low)
                    && ByteArrayComparer.Instance.Equals(_ranges[index].High, _ranges[index - 1].High)
                    && _ranges[index].LowInclusive == _ranges[index - 1].LowInclusive
                    && _ranges[index].HighInclusive == _ranges[index - 1].HighInclusive)
                {
                    _ranges.RemoveAt(index);
                }
            }
        }

        /// <summary>One key range for each combination of one value per equality column.</summary>
        private void Expand(DravonixValue[][] alternatives, int position, DravonixValue[] row)
        {
            // Reached once per full combination; with two columns holding 2 and 3 alternatives
            // this calls AddRange 6 times.
            if (position == alternatives.Length)
            {
                AddRange(alternatives.Length, row);
                return;
            }
            foreach (var value in alternatives[position])
            {
                if (_fallback)
                {
                    return;
                }
                var inclusive = true;
                var seek = IndexKeys.PrepareSeek(value, ColumnType(position), SeekRole.Equal, out var prepared, ref inclusive);
                if (seek == SeekValue.NoMatch)
                {
                    // A value that can match no key, such as a NULL equality term, removes only
                    // this branch of the combinations.
                    continue;
                }
                if (seek != SeekValue.Exact)
                {
                    // No query value belongs to the column's own type, so the term cannot
                    // correspond to an indexed entry. The complete predicate still verifies it.
                    _fallback = true;
                    return;
                }
                // Each recursion level overwrites its own slot, so _values holds the current
                // combination when AddRange runs.
                _values[position] = prepared;
                Expand(alternatives, position + 1, row);
            }
        }

        private DravonixType ColumnType(int indexColumn) => _node.KeyTypes[indexColumn];

        /// <summary>Appends the range for one combination of equality values.</summary>
        private void AddRange(int equalities, DravonixValue[] row)
        {
            var columns = _node.Index.Columns;
            var prefix = IndexKeys.Prefix(columns, _values.AsSpan(0, equalities));
            byte[]? low = null;
            byte[]? high = null;
            var lowInclusive = true;
            var highInclusive = true;
            // Bounds are added only when every equality column has a value; an unprepared bound
            // leaves that side open and the predicate checks it.
            if (row is not null && equalities == _node.Equalities.Length && (_node.Low is not null || _node.High is not null))
            {
                var descending = columns[equalities].Descending;
                // A bound that can match nothing drops the whole range, so that combination yields
                // no rows.
                if (_node.Low is not null && !this.Bound(_node.Low, row, SeekRole.Lower, _node.LowInclusive, equalities, ref low, out lowInclusive))
                {
                    return;
                }
                if (_node.High is not null && !this.Bound(_node.High, row, SeekRole.Upper, _node.HighInclusive, equalities, ref high, out highInclusive))
                {
                    return;
                }
                // A descending term's high bound gives the smaller encoded key.
                if (descending)
                {
                    (low, high) = (high, low);
                    (lowInclusive, highInclusive) = (highInclusive, lowInclusive);
                }
            }
            _ranges.Add(new KeyRange(prefix, low, lowInclusive, high, highInclusive));
        }

        private bool Bound(
            Evaluator evaluator, DravonixValue[] row, SeekRole role, bool inclusive,
            int position, ref byte[]? key, out bool resultInclusive)
        {
            resultInclusive = inclusive;
            // PrepareSeek may adjust the inclusive flag, which is why the result is passed back
            // through resultInclusive.
            var seek = IndexKeys.PrepareSeek(evaluator(row, _context), ColumnType(position), role, out var bound, ref resultInclusive);
            switch (seek)
            {
                case SeekValue.NoMatch:
                    return false;

                case SeekValue.Exact:
                    _values[position] = bound;
                    // The key is the equality prefix followed by the bound value, in the column's
                    // index encoding.
                    key = IndexKeys.Prefix(_node.Index.Columns, _values.AsSpan(0, position + 1));
                    return true;

                default:
                    // Any other outcome leaves key null, so this side of the range stays open.
                    return true;
            }
        }

        /// <summary>Advances through the current range, then through each following range.</summary>
        public override bool MoveNext(DravonixValue[] row)
        {
            while (true)
            {
                // On the first call _range is -1, so the loop goes straight to positioning range
                // 0.
                if (_range < 0 || !Step())
                {
                    if (++_range >= _ranges.Count)
                    {
                        // Clamped so later calls keep returning false instead of moving _range
                        // further.
                        _range = _ranges.Count;
                        return false;
                    }
                    _positioned = false;
                    if (!Step())
                    {
                        // An empty range moves on to the next one without returning.
                        continue;
                    }
                }
                // The cancellation signal is polled once every 1024 rows.
                if ((++_count & 1023) == 0)
                {
                    _context.ThrowIfCancelled();
                }
                if (!Load(row))
                {
                    // Rows the full predicate rejects are skipped here, and the loop keeps
                    // advancing the same range.
                    continue;
                }
                if (_node.Predicate is null || _node.Predicate(row, _context))
                {
                    return true;
                }
            }
        }

        private bool Step()
        {
            // Guards a call made after every range is used.
            if (_range >= _ranges.Count)
            {
                return false;
            }
            var range = _ranges[_range];
            if (!_positioned)
            {
                _positioned = true;
                if (!(_node.Reverse ? this.StartReverse(range) : this.StartForward(range)))
                {
                    return false;
                }
            }
            else if (!(_node.Reverse ? _index.Previous() : _index.Next()))
            {
                return false;
            }
            var key = _index.Key;
            // Leaving the prefix ends the range, since keys under one prefix are adjacent in the
            // index.
            if (!key.StartsWith(range.Prefix))
            {
                return false;
            }
            if (_node.Reverse)
            {
                // For a reverse scan, a key beginning with the low bound is within range only if
                // the bound is inclusive; otherwise it must sort strictly after it.
                return range.Low is null || (key.StartsWith(range.Low) ? range.LowInclusive : key.SequenceCompareTo(range.Low) > 0);
            }
            // For a forward scan, a key beginning with the high bound is within range only if the
            // bound is inclusive; otherwise it must sort strictly before it.
            return range.High is null
                ? true
                : key.StartsWith(range.High) ? range.HighInclusive : key.SequenceCompareTo(range.High) < 0;
        }

        private bool StartForward(KeyRange range)
        {
            if (range.Low is null)
            {
                // With no low bound the scan starts at the first key that has the prefix, or at
                // the first index key when the prefix is empty.
                return range.Prefix.Length == 0 ? _index.First() : _index.Seek(range.Prefix);
            }
            if (!_index.Seek(range.Low))
            {
                return false;
            }
            if (!range.LowInclusive)
            {
                // An exclusive low bound skips every key whose bytes begin with the bound, which
                // covers all entries holding that exact value.
                while (_index.Key.StartsWith(range.Low))
                {
                    if (!_index.Next())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private bool StartReverse(KeyRange range)
        {
            // A reverse scan starts just before the first key past the prefix, or past the high
            // bound when there is one, which is the last key in the range.
            var successor = range.High is null ? Successor(range.Prefix) : range.HighInclusive ? Successor(range.High) : range.High;
            if (successor is null)
            {
                return _index.Last();
            }
            // If no key sorts at or after the successor, the last key of the index is the last one
            // under the prefix.
            return _index.Seek(successor) ? _index.Previous() : _index.Last();
        }

        /// <summary>The smallest byte string greater than every extension of the prefix, or null
        /// when the prefix is all 0xFF bytes and has no such bound.</summary>
        private static byte[]? Successor(byte[] prefix)
        {
            // Increments the last byte below 0xFF and drops the bytes after it; for example {0x01,
            // 0xFF} gives {0x02}, and an empty prefix gives null.
            var successor = (byte[])prefix.Clone();
            for (var position = successor.Length - 1; position >= 0; position--)
            {
                if (successor[position] != 0xFF)
                {
                    successor[position]++;
                    return successor.AsSpan(0, position + 1).ToArray();
                }
            }
            return null;
        }

        private bool Load(DravonixValue[] row)
        {
            var key = _index.Key;
            // The row id is read from the index entry itself, so both the covering and the
            // fetching paths use it.
            var rowId = IndexKeys.RowIdOf(key);
            var covering = _node.IndexOnlyColumns;
            if (covering is not null)
            {
                var decoder = new KeyDecoder(key);
                var table = _node.Access.Table;
                var offset = _node.Access.Offset;
                // Key columns must be read or skipped in index order, because each one advances
                // the decoder past its own encoded bytes.
                for (var ordinal = 0; ordinal < covering.Length; ordinal++)
                {
                    var tableColumn = _node.KeyColumns[ordinal];
                    if (covering[ordinal])
                    {
                        // Only the region for this table, starting at Access.Offset in the shared
                        // row, is written.
                        row[offset + tableColumn] = IndexKeys.Read(ref decoder, table.Columns[tableColumn], _node.Index.Columns[ordinal]);
                    }
                    else
                    {
                        IndexKeys.Skip(ref decoder, table.Columns[tableColumn], _node.Index.Columns[ordinal]);
                    }
                }
                _decoder.Finish(rowId, row, _context);
                return true;
            }
            KeyEncoder.EncodeRowId(rowId, _rowIdKey);
            // Every index entry must point to a table row; a missing row is reported as corruption
            // and not skipped.
            if (!_table!.SeekExact(_rowIdKey))
            {
                throw Engine.EngineException.Corrupt(Resources.EngineMessages.IndexEntryWithoutRow, _node.Index.Name, rowId);
            }
            // Decodes straight from the page when the value is available there, and otherwise
            // through GetValue.
            if (_table.TryGetLocalValue(out var local))
            {
                _decoder.Decode(local, rowId, row, _context);
            }
            else
            {
                _decoder.Decode(_table.GetValue(), rowId, row, _context);
            }
            return true;
        }

        public override void Dispose()
        {
            _index.Dispose();
            _table?.Dispose();
        }
    }
}
