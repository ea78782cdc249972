/*
 * Implements physical operators that produce query rows. Each PlanNode describes itself for plan
 * output and, on Open, returns an Operator that fills a RowBatch on each Next call until Next
 * returns false. A recursive CTE reruns its recursive branch against a working table, and the rows
 * for that table pass through shared ExecutionContext state. Set operations and distinct recursion
 * drop duplicates by comparing encoded hash keys. Sorting reads all of its input on the first
 * Next. Table scans drive a B-tree cursor by point row ids, by a row-id range or by a full pass.
 */
using TalleLin.BTree;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Functions;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Physical;

/// <summary>
/// Emits the anchor rows, then reruns Recursive over the rows the previous round produced until a
/// round adds none. With Distinct, a row whose key appeared in any earlier round is dropped, so
/// cyclic data still ends once no new keys appear.
/// </summary>
internal sealed class RecursiveCteNode : PlanNode
{
    public required PlanNode Anchor { get; init; }
    public required PlanNode Recursive { get; init; }
    /// <summary>
    /// Leaf inside Recursive that reads the previous round's rows; the operator registers the
    /// shared Rows holder under this node in the context.
    /// </summary>
    public required WorkingTableNode Working { get; init; }
    public required bool Distinct { get; init; }
    public required HashKeyColumn[] Columns { get; init; }
    public override int Width => Columns.Length;
    public override IEnumerable<PlanNode> Children => [Anchor, Recursive];
    public override string Describe() => Distinct ? "RECURSIVE CTE " + Working.Name + " (UNION)" : "RECURSIVE CTE " + Working.Name + " (UNION ALL)";

    public override Operator Open(ExecutionContext context) => new RecursiveOperator(this, context);

    private sealed class RecursiveOperator : Operator
    {
        private readonly RecursiveCteNode _node;
        private readonly ExecutionContext _context;
        private readonly WorkingTableNode.Rows _working = new();
        /// <summary>
        /// Keys of every row emitted so far, across all rounds; null for UNION ALL, which keeps
        /// duplicates.
        /// </summary>
        private readonly HashSet<byte[]>? _seen;
        private readonly RowBatch _input;
        private Operator _current;
        /// <summary>
        /// Rows emitted in the current round, which become the working table for the next round.
        /// </summary>
        private List<DravonixValue[]> _next = new();
        private bool _done;

        public RecursiveOperator(RecursiveCteNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
            _seen = node.Distinct ? new(ByteArrayComparer.Instance) : null;
            _input = new RowBatch(node.Width);
            // Must happen before any recursive branch is opened, because WorkingTableNode.Open
            // looks this state up in the context.
            context.SetState(node.Working, _working);
            _current = node.Anchor.Open(context);
        }

        public override bool Next(RowBatch batch)
        {
            batch.Clear();
            while (!_done)
            {
                if (_current.Next(_input))
                {
                    for (int i = 0; i < _input.Count; i++)
                    {
                        DravonixValue[] row = _input[i];
                        if (_seen is null || _seen.Add(HashKey.Encode(row.AsSpan(0, _node.Columns.Length), _node.Columns)))
                        {
                            // The input batch is refilled by the next child call, so rows kept for
                            // the next round need their own arrays.
                            var copy = new DravonixValue[_node.Width];
                            Array.Copy(row, copy, _node.Width);
                            _next.Add(copy);
                            Array.Copy(copy, batch.Writable(batch.Count), _node.Width);
                            batch.Count++;
                        }
                    }
                    // If every row in the input was a duplicate, the loop pulls again rather than
                    // returning an empty batch that would look like the end.
                    if (batch.Count > 0) return true;
                    continue;
                }
                _current.Dispose();
                // Cleared so that Dispose does not release the finished operator a second time if
                // the loop stops here.
                _current = null!;
                _context.ThrowIfCancelled();
                // A round with no new rows ends the recursion. For example, anchor 1 with step n+1
                // WHERE n<3 gives rounds {1}, {2}, {3}, {} and then stops.
                if (_next.Count == 0)
                {
                    _done = true;
                    break;
                }
                // Current is replaced before Open because WorkingOperator captures the list when
                // it is opened; a fresh list then collects this round's output.
                _working.Current = _next;
                _next = new();
                _current = _node.Recursive.Open(_context);
            }
            return false;
        }

        public override void Dispose() => _current?.Dispose();
    }
}

/// <summary>
/// Scans the rows that the enclosing RecursiveCteNode stored for the previous round; Open only
/// succeeds while that operator's Rows state is registered in the context.
/// </summary>
internal sealed class WorkingTableNode : PlanNode
{
    public required string Name { get; init; }
    public required int Columns { get; init; }
    public override int Width => Columns;
    public override string Describe() => "SCAN RECURSIVE " + Name;
    public override Operator Open(ExecutionContext context) => new WorkingOperator(((Rows)context.GetState(this)).Current, Columns);

    /// <summary>
    /// Mutable holder, so the CTE operator can swap in each round's list while every opened scan
    /// keeps reading the list it captured.
    /// </summary>
    internal sealed class Rows { public List<DravonixValue[]> Current { get; set; } = new(); }

    private sealed class WorkingOperator(List<DravonixValue[]> rows, int width) : Operator
    {
        private int _index;
        public override bool Next(RowBatch batch)
        {
            batch.Clear();
            // Copies at most one batch per call and resumes from _index on the next call.
            while (_index < rows.Count && !batch.IsFull)
            {
                Array.Copy(rows[_index++], batch.Writable(batch.Count), width);
                batch.Count++;
            }
            return batch.Count > 0;
        }
    }
}

/// <summary>
/// UNION ALL streams left then right unchanged, and UNION streams both sides keeping the first row
/// for each key. EXCEPT and INTERSECT first gather the right side's keys, then stream only the left
/// side, keeping distinct rows whose key is absent from or present in that set. Width comes from
/// Left.
/// </summary>
internal sealed class SetOperationNode : PlanNode
{
    public required PlanNode Left { get; init; }
    public required PlanNode Right { get; init; }
    public required CompoundOperator Operator { get; init; }
    public required HashKeyColumn[] Columns { get; init; }
    public override int Width => Left.Width;
    public override IEnumerable<PlanNode> Children => [Left, Right];
    public override string Describe() => Operator switch
    {
        CompoundOperator.Union => "UNION",
        CompoundOperator.UnionAll => "UNION ALL",
        CompoundOperator.Except => "EXCEPT",
        _ => "INTERSECT",
    };

    public override Operator Open(ExecutionContext context) => new SetOperator(this, context);

    private sealed class SetOperator : Operator
    {
        private SetOperationNode _node;
        private ExecutionContext _context;
        private readonly HashSet<byte[]>? _seen;
        private HashSet<byte[]>? _right;
        private Operator? _current;
        private bool _onRight;

        public SetOperator(SetOperationNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
            // UNION ALL is the only case without a seen set; EXCEPT and INTERSECT also drop
            // duplicate left rows.
            _seen = node.Operator == CompoundOperator.UnionAll ? null : new(ByteArrayComparer.Instance);
        }

        public override bool Next(RowBatch batch)
        {
            if (_current is null)
            {
                // The right input is read completely and disposed before the left is opened, since
                // no left row can be judged until every right key is known.
                if (_node.Operator is CompoundOperator.Except or CompoundOperator.Intersect)
                {
                    _right = new(ByteArrayComparer.Instance);
                    using Operator operation = _node.Right.Open(_context);
                    var input = new RowBatch(_node.Right.Width);
                    while (operation.Next(input))
                        for (int i = 0; i < input.Count; i++)
                            _right.Add(Key(input[i]));
                }
                _current = _node.Left.Open(_context);
            }
            while (true)
            {
                if (!_current.Next(batch))
                {
                    // Only the union variants go on to the right input; for EXCEPT and INTERSECT
                    // the right side was used only as a key set.
                    if (_onRight || _node.Operator is CompoundOperator.Except or CompoundOperator.Intersect)
                        return false;
                    _current.Dispose();
                    _current = _node.Right.Open(_context);
                    _onRight = true;
                    continue;
                }
                if (_seen is null)
                    return true;
                // Compacts the batch in place by swapping kept rows to the front and cutting
                // Count. For example, EXCEPT with right keys {b} and a left batch a, b, a keeps
                // only the first a, so Count becomes 1.
                int output = 0;
                for (int i = 0; i < batch.Count; i++)
                {
                    byte[] key = Key(batch[i]);
                    bool eligible = _node.Operator switch
                    {
                        CompoundOperator.Except => !_right!.Contains(key),
                        CompoundOperator.Intersect => _right!.Contains(key),
                        _ => true,
                    };
                    if (!eligible || !_seen.Add(key))
                        continue;
                    if (output != i) batch.Swap(output, i);
                    output++;
                }
                // If every row was rejected, another batch is fetched rather than returning an
                // empty one.
                if (output > 0)
                {
                    batch.Count = output;
                    return true;
                }
            }
        }

        /// <summary>
        /// Encodes only the leading Columns.Length values, so rows that are equal in those columns
        /// share one key.
        /// </summary>
        private byte[] Key(DravonixValue[] row) => HashKey.Encode(row.AsSpan(0, _node.Columns.Length), _node.Columns);

        public override void Dispose() => _current?.Dispose();
    }
}

/// <summary>
/// Produces exactly one zero-width row on the first Next and nothing after that. The shared
/// Instance holds no state, and every Open makes a fresh operator that yields the row again.
/// </summary>
internal sealed class SingleRowNode : PlanNode
{
    public static readonly SingleRowNode Instance = new SingleRowNode { EstimatedRows = 1 };
    public override int Width => 0;
    public override string Describe() => "SCAN CONSTANT ROW";
    public override Operator Open(ExecutionContext context) => new SingleRowOperator();

    private sealed class SingleRowOperator : Operator
    {
        private bool _done;

        public override bool Next(RowBatch batch)
        {
            batch.Clear();
            if (_done)
                return false;
            _done = true;
            batch.Append();
            return true;
        }
    }
}

/// <summary>
/// Orders the child's rows by Keys. When TopCount gives a small enough limit, a bounded heap keeps
/// only that many leading rows instead of sorting everything.
/// </summary>
internal sealed class SortNode : PlanNode
{
    public required PlanNode Child { get; init; }
    public required SortKey[] Keys { get; init; }
    public Evaluator? TopCount { get; init; }
    public override int Width => Child.Width;
    public override IEnumerable<PlanNode> Children => [Child];
    public override string Describe() => FormattableString.Invariant($"SORT ({Keys.Length} {(Keys.Length == 1 ? "column" : "columns")}){(TopCount is not null ? " TOP-N" : string.Empty)}");
    public override Operator Open(ExecutionContext context) => new SortOperator(this, context);

    private sealed class SortOperator : Operator
    {
        private SortNode _node;
        private ExecutionContext _context;
        /// <summary>
        /// Filled on the first Next, after the whole child input has been read.
        /// </summary>
        private List<DravonixValue[]>? _rows;
        private int _index;

        public SortOperator(SortNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
        }

        public override bool Next(RowBatch batch)
        {
            _rows ??= Load();
            batch.Clear();
            while (_index < _rows.Count && !batch.IsFull)
            {
                batch.Set(batch.Count++, _rows[_index]);
                // The slot is cleared once the row is handed out, so the sorted list stops holding
                // rows the consumer already has.
                _rows[_index++] = null!;
            }
            return batch.Count > 0;
        }

        private List<DravonixValue[]> Load()
        {
            // A null or negative TopCount leaves the limit unbounded, which always takes the
            // full-sort path.
            long count = long.MaxValue;
            if (_node.TopCount is not null)
            {
                // The limit expression is evaluated once, with an empty row.
                var value = _node.TopCount([], _context);
                if (!value.IsNull && value.AsInt64() >= 0)
                    count = value.AsInt64();
            }
            var comparer = new RowComparer(_node.Keys);
            var input = new RowBatch(_node.Child.Width);
            using Operator child = _node.Child.Open(_context);
            // Limits up to 100,000 use the heap, which never holds more than limit rows; the cast
            // to int cannot overflow here.
            if (count <= 100_000) return TopN(child, input, comparer, (int)count);
            var rows = new List<DravonixValue[]>();
            while (child.Next(input))
                for (int i = 0; i < input.Count; i++)
                    rows.Add((DravonixValue[])input[i].Clone());
            var order = new int[rows.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Sorting positions and breaking ties by original position makes the order stable, so
            // rows with equal keys keep their input order.
            Array.Sort(order, (a, b) =>
            {
                int result = comparer.Compare(rows[a], rows[b]);
                return result != 0 ? result : a.CompareTo(b);
            });
            var sorted = new List<DravonixValue[]>(rows.Count);
            foreach (int index in order) sorted.Add(rows[index]);
            return sorted;
        }

        private static List<DravonixValue[]> TopN(Operator child, RowBatch input, RowComparer comparer, int limit)
        {
            // The comparer is reversed, so the queue's head is the row that sorts last, with ties
            // going to the later arrival; the head is therefore always the row to evict.
            var queue = new PriorityQueue<DravonixValue[], (DravonixValue[] Row, long Sequence)>(Comparer<(DravonixValue[] Row, long Sequence)>.Create((a, b) =>
            {
                int result = comparer.Compare(b.Row, a.Row);
                return result != 0 ? result : b.Sequence.CompareTo(a.Sequence);
            }));
            long sequence = 0;
            // A zero limit returns before reading any child row; Load's using still disposes the
            // child.
            if (limit == 0) return [];
            while (child.Next(input))
            {
                for (int i = 0; i < input.Count; i++)
                {
                    var row = input[i];
                    if (queue.Count == limit)
                    {
                        queue.TryPeek(out _, out var worst);
                        // A row that does not sort strictly before the current worst is skipped,
                        // so among equal rows the earlier ones survive; the sequence still
                        // advances to keep arrival numbering.
                        if (comparer.Compare(row, worst.Row) >= 0) { sequence++; continue; }
                        queue.Dequeue();
                    }
                    var copy = (DravonixValue[])row.Clone();
                    queue.Enqueue(copy, (copy, sequence++));
                }
            }
            var result = new List<DravonixValue[]>(queue.Count);
            while (queue.Count > 0) result.Add(queue.Dequeue());
            // Dequeuing yields the worst row first, so reversing gives sort order. For example,
            // limit 2 over 5, 3, 4 ascending: the queue holds 5 and 3, then 4 evicts 5, dequeue
            // gives 4, 3, and reversal gives 3, 4.
            result.Reverse();
            return result;
        }
    }
}

/// <summary>
/// Base class for leaf nodes whose rows come from a SourceCursor, adapted to the operator interface
/// one row at a time.
/// </summary>
internal abstract class SourceNode : PlanNode
{
    public required int RowWidth { get; init; }
    public override int Width => RowWidth;
    public abstract SourceCursor OpenCursor(ExecutionContext context);

    public override Operator Open(ExecutionContext context) => new SourceOperator(OpenCursor(context), RowWidth);

    private sealed class SourceOperator(SourceCursor cursor, int width) : RowOperator
    {
        private bool _started;

        protected override bool MoveNext(DravonixValue[] row)
        {
            // Reset runs once, on the first row request, with a new array of RowWidth default
            // values as the row its expressions are evaluated against.
            if (!_started)
            {
                _started = true;
                cursor.Reset(new DravonixValue[width]);
            }
            return cursor.MoveNext(row);
        }

        public override void Dispose() => cursor.Dispose();
    }
}

/// <summary>
/// Describes how one table is read in a query: which database pager and table to open, and the
/// settings handed to TableDecoder.
/// </summary>
internal sealed class TableAccess
{
    public required string Database { get; init; }
    public required TableInfo Table { get; init; }
    public required string Alias { get; init; }
    public required int Offset { get; init; }
    public required int[] DecodeOrdinals { get; init; }
    public required Evaluator[] Defaults { get; init; }
    public required (int Ordinal, Evaluator Function)[] Virtuals { get; init; }

    /// <summary>
    /// Builds the decoder's per-column template. A column with a default expression gets that
    /// value, evaluated once with an empty row and converted to the column's type; every other
    /// column gets Null. Defaults needs one entry per table column.
    /// </summary>
    public TableDecoder CreateDecoder(ExecutionContext context)
    {
        var template = new DravonixValue[Table.Columns.Count];
        for (int i = 0; i < template.Length; i++)
            template[i] = Defaults[i] is null
                ? DravonixValue.Null
                : Execution.Assignment.Convert(Defaults[i]([], context), Table.Columns[i]);
        return new TableDecoder(Table, Offset, DecodeOrdinals, template, Virtuals);
    }
}

/// <summary>
/// Reads a table B-tree in one of three ways: point lookups for RowIds, a row-id range between Low
/// and High, or a full pass. Range and full passes run descending when Reverse is set. Predicate
/// then filters the decoded rows.
/// </summary>
internal sealed class TableScanNode : SourceNode
{
    public required TableAccess Access { get; init; }
    public Func<DravonixValue[], ExecutionContext, bool>? Predicate { get; init; }
    public string? PredicateText { get; init; }
    public Evaluator[]? RowIds { get; init; }
    public Evaluator? Low { get; init; }
    public bool LowInclusive { get; init; }
    public Evaluator? High { get; init; }
    public bool HighInclusive { get; init; }
    public bool Reverse { get; init; }

    public override string Describe()
    {
        string table = Access.Alias;
        string access = RowIds is not null
            ? "SEARCH " + table + " USING ROWID (rowid=?)"
            : Low is null && High is null ? Reverse ? "SCAN " + table + " DESC" : "SCAN " + table : $"SEARCH {table} USING ROWID RANGE ({(Low is null ? string.Empty : "rowid>?")}{(Low != null && High != null ? " AND " : string.Empty)}{(High is null ? string.Empty : "rowid<?")})";
        return PredicateText is null ? access : FormattableString.Invariant($"{access} FILTER {PredicateText}");
    }

    public override SourceCursor OpenCursor(ExecutionContext context) => new Cursor(this, context);

    private sealed class Cursor(TableScanNode node, ExecutionContext context) : SourceCursor
    {
        private readonly TableDecoder _decoder = node.Access.CreateDecoder(context);
        private readonly BTreeCursor _cursor = new BTree.BTree(context.GetPager(node.Access.Database), node.Access.Table.RootPage, BTreeKind.Table).OpenCursor();
        /// <summary>
        /// Position in the sorted _rowIds list.
        /// </summary>
        private int _rowIdIndex;
        private bool _started;
        private bool _done;
        /// <summary>
        /// Inclusive row-id limits set by Reset; long.MinValue and long.MaxValue mean unbounded.
        /// </summary>
        private long _high;
        private long _low;
        /// <summary>
        /// Counts visited rows so cancellation is checked only periodically.
        /// </summary>
        private int _count;
        private readonly List<long> _rowIds = new();
        /// <summary>
        /// Reused buffer for the 8-byte encoded row-id seek key.
        /// </summary>
        private readonly byte[] _key = new byte[KeyEncoder.RowIdLength];

        public override void Reset(DravonixValue[] row)
        {
            _started = false;
            _done = false;
            _rowIdIndex = 0;
            _low = long.MinValue;
            _high = long.MaxValue;
            // Each RowIds value goes through an integer equality seek, and only results of kind
            // Value are kept. Sorting the ids lets duplicates be skipped and makes the seeks move
            // forward.
            if (node.RowIds is not null)
            {
                _rowIds.Clear();
                foreach (var evaluator in node.RowIds)
                {
                    bool inclusive = true;
                    var seek = IndexKeys.PrepareSeek(evaluator(row, context), DravonixType.Integer, SeekRole.Equal, out var id, ref inclusive);
                    if (seek == SeekValue.Exact) _rowIds.Add(id.AsInt64());
                }
                _rowIds.Sort();
                return;
            }
            // A bound that can never match leaves the cursor done without touching the tree.
            if (node.Low is not null && !Bound(node.Low, row, SeekRole.Lower, node.LowInclusive, ref _low))
                _done = true;
            if (node.High is not null && !Bound(node.High, row, SeekRole.Upper, node.HighInclusive, ref _high))
                _done = true;
        }

        /// <summary>
        /// Narrows target to an inclusive limit. An exclusive bound moves one step inward: rowid
        /// &gt; 5 gives 6 and rowid &lt; 5 gives 4. An exclusive bound already at the edge of the
        /// long range matches nothing. PrepareSeek may rewrite inclusive, and other result kinds
        /// leave target unbounded.
        /// </summary>
        private bool Bound(Evaluator evaluator, DravonixValue[] row, SeekRole role, bool inclusive, ref long target)
        {
            var seek = IndexKeys.PrepareSeek(evaluator(row, context), DravonixType.Integer, role, out var id, ref inclusive);
            if (seek == SeekValue.NoMatch)
                return false;
            if (seek == SeekValue.Exact)
            {
                long value = id.AsInt64();
                if (!inclusive)
                {
                    if (role == SeekRole.Lower ? value == long.MaxValue : value == long.MinValue) return false;
                    value += role == SeekRole.Lower ? 1 : -1;
                }
                target = value;
            }
            return true;
        }

        public override bool MoveNext(DravonixValue[] row)
        {
            while (!_done && Advance())
            {
                // Checks for cancellation once every 1024 visited rows, including rows the
                // predicate rejects.
                if ((++_count & 1023) == 0) context.ThrowIfCancelled();
                bool hasLocalValue = _cursor.TryGetCurrent(out var key, out var storedValue);
                long rowId = KeyEncoder.DecodeRowId(key);
                // Only the far end of the range is tested here, because Advance applied the near
                // end when it first positioned the cursor. In row-id mode both limits stay
                // unbounded, so this never stops early.
                if (node.Reverse ? rowId < _low : rowId > _high) break;
                // Decodes the value returned with the key when there is one; otherwise reads the
                // value from the cursor.
                if (hasLocalValue) _decoder.Decode(storedValue, rowId, row, context);
                else _decoder.Decode(_cursor.GetValue(), rowId, row, context);
                if (node.Predicate is null || node.Predicate(row, context))
                    return true;
            }
            // Once exhausted, later calls return false without moving the cursor until Reset.
            _done = true;
            return false;
        }

        private bool Advance()
        {
            // Visits each distinct id once, skipping an id equal to the previous entry and any id
            // with no row in the table.
            if (node.RowIds is not null)
            {
                while (_rowIdIndex < _rowIds.Count)
                {
                    long value = _rowIds[_rowIdIndex++];
                    if (_rowIdIndex > 1 && _rowIds[_rowIdIndex - 2] == value) continue;
                    KeyEncoder.EncodeRowId(value, _key);
                    if (_cursor.SeekExact(_key))
                        return true;
                }
                return false;
            }
            if (_started)
                return node.Reverse ? _cursor.Previous() : _cursor.Next();
            _started = true;
            // Seek may land past _high, so the cursor then steps back once. For example, with keys
            // 1, 3, 7 and _high 5 it lands on 7 and moves to 3. If Seek fails, scanning starts
            // from the last row.
            if (node.Reverse)
            {
                if (_high == long.MaxValue)
                    return _cursor.Last();
                KeyEncoder.EncodeRowId(_high, _key);
                if (!_cursor.Seek(_key)) return _cursor.Last();
                return KeyEncoder.DecodeRowId(_cursor.Key) <= _high || _cursor.Previous();
            }
            // Forward scans start at the first row, or at the seek position for the encoded _low.
            if (_low == long.MinValue)
                return _cursor.First();
            KeyEncoder.EncodeRowId(_low, _key);
            return _cursor.Seek(_key);
        }

        public override void Dispose() => _cursor.Dispose();
    }
}

/// <summary>
/// Narrows each child row to its first Count values, passing through one child batch per call.
/// </summary>
internal sealed class TrimNode : PlanNode
{
    public required PlanNode Child { get; init; }
    public required int Count { get; init; }
    public override int Width => Count;
    public override IEnumerable<PlanNode> Children => [Child];
    public override string Describe() => "TRIM";
    public override Operator Open(ExecutionContext context) => new TrimOperator(Child.Open(context), Child.Width, Count);

    private sealed class TrimOperator(Operator child, int inputWidth, int count) : Operator
    {
        private readonly RowBatch _input = new(inputWidth);

        public override bool Next(RowBatch batch)
        {
            batch.Clear();
            if (!child.Next(_input))
                return false;
            for (int i = 0; i < _input.Count; i++)
                Array.Copy(_input[i], batch.Writable(i), count);
            batch.Count = _input.Count;
            return true;
        }

        public override void Dispose() => child.Dispose();
    }
}

/// <summary>
/// Holds one window function call for the executor: function or aggregate kind, argument
/// evaluators, partition and order expressions with collations and directions, frame unit with
/// start and end bounds and optional offset expressions, and the result type and collation.
/// </summary>
internal sealed class WindowSpecPlan
{
    public required WindowFunction Function { get; init; }
    public AggregateKind Aggregate { get; init; }
    public required Evaluator[] Arguments { get; init; }
    public required Evaluator[] Partition { get; init; }
    public required CollationKind[] PartitionCollations { get; init; }
    public required Evaluator[] Order { get; init; }
    public required bool[] Descending { get; init; }
    public required CollationKind[] OrderCollations { get; init; }
    public FrameUnit Unit { get; init; }
    public FrameBoundKind StartKind { get; init; }
    public Evaluator? StartOffset { get; init; }
    public FrameBoundKind EndKind { get; init; }
    public Evaluator? EndOffset { get; init; }
    public DravonixType ResultType { get; init; }
    public CollationKind Collation { get; init; }
    public required string Name { get; init; }
    public SourcePosition Position { get; init; }
}
