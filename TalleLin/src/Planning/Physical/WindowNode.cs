/*
 * Reads every child row into a wider array and then runs each window specification in turn. For
 * each window, a Window object evaluates the partition and order keys once per row, sorts row
 * indexes, splits them into partitions and writes one result per row into its own slot. All
 * windows share the same row arrays, and each one writes only its own column. The order returned
 * by the last window becomes the output order. The operator does all this work on the first Next
 * call; later calls only hand out rows in that order, one batch at a time.
 */
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Functions;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using Aggregates = TalleLin.Execution.Aggregates;

namespace TalleLin.Planning.Physical;

/// <summary>
/// Evaluates window functions.
///
/// The node is blocking: a frame can look at rows that precede the one being
/// computed, and several windows can share the operator, so the whole input is
/// materialised, partitioned and ordered once per window, and the results are
/// written back into the rows. The output schema is the input columns plus one
/// slot per window function.
/// </summary>
internal sealed class WindowNode : PlanNode
{
    public required PlanNode Child { get; init; }

    /// <summary>
    /// One entry per window function; entry w writes column Child.Width + w.
    /// </summary>
    public required WindowSpecPlan[] Windows { get; init; }

    /// <summary>
    /// The child's columns come first, then one result slot per window, matching the arrays Compute
    /// allocates.
    /// </summary>
    public override int Width => Child.Width + Windows.Length;

    public override IEnumerable<PlanNode> Children { get { return [Child]; } }

    public override string Describe()
    {
        return FormattableString.Invariant($"WINDOW ({Windows.Length} {(Windows.Length == 1 ? "function" : "functions")})");
    }

    public override Operator Open(Execution.ExecutionContext context)
    {
        return new WindowOperator(this, context);
    }

    private sealed class WindowOperator : Operator
    {
        private readonly WindowNode _node;

        private readonly Execution.ExecutionContext _context;

        private readonly Operator _child;

        /// <summary>
        /// Null until the first Next. It then holds every input row in arrival order, each row
        /// sized to the node's full width.
        /// </summary>
        private List<DravonixValue[]>? _rows;

        /// <summary>
        /// Replaced by each window's sorted order in turn, so only the last window's order decides
        /// what Next emits.
        /// </summary>
        private int[] _order;

        /// <summary>
        /// The next position in _order to emit; it only grows, so each row goes out once.
        /// </summary>
        private int _index;

        public WindowOperator(WindowNode node, Execution.ExecutionContext context)
        {
            _node = node;
            _context = context;
            // The child is opened in the constructor and disposed together with this operator.
            _child = node.Child.Open(context);
            _order = [];
        }

        public override bool Next(RowBatch batch)
        {
            // The first call drains the whole child before any row is returned, which is what
            // makes the node blocking.
            if (_rows == null) { Compute(); }

            batch.Clear();
            // Fills the batch with references to the row arrays until it is full or all rows are
            // out; once _index reaches the end, every later call returns false.
            while (_index < _order.Length && !batch.IsFull) { batch.Set(batch.Count++, _rows![_order[_index++]]); }
            return batch.Count > 0;
        }

        public override void Dispose() { _child.Dispose(); }

        private void Compute()
        {
            int childWidth = _node.Child.Width;
            List<DravonixValue[]> rows = [];
            RowBatch batch = new(childWidth);
            while (_child.Next(batch))
            {
                for (int i = 0; i < batch.Count; i++)
                {
                    // Rows are allocated at full output width so the window slots past childWidth
                    // exist before any window fills them; the copy also detaches the row from the
                    // batch, which the loop hands back to the child on every call.
                    DravonixValue[] row = new DravonixValue[_node.Width];
                    Array.Copy(batch[i], row, childWidth);
                    rows.Add(row);
                }
            }

            _rows = rows;
            _order = new int[rows.Count];
            // Identity order, so with no windows the rows come out in arrival order.
            for (int i = 0; i < _order.Length; i++) { _order[i] = i; }

            for (int w = 0; w < _node.Windows.Length; w++)
            {
                // Each window sorts its own index array over the arrival order of rows,
                // independently of earlier windows.
                Window window = new(_node.Windows[w], rows, childWidth + w, _context);
                _order = window.Run();
            }
        }
    }

    /// <summary>One window specification over the materialised, unsorted rows.</summary>
    private sealed class Window
    {
        private readonly WindowSpecPlan _spec;

        private readonly List<DravonixValue[]> _rows;

        /// <summary>
        /// The output slot this window writes: childWidth plus the window's position.
        /// </summary>
        private readonly int _column;

        private readonly Execution.ExecutionContext _context;

        /// <summary>
        /// Per row, indexed by arrival position: partition key values followed by order key values,
        /// computed once so sorting never re-evaluates expressions.
        /// </summary>
        private DravonixValue[][] _keys;

        /// <summary>
        /// Frame offsets after validation and clamping; 0 when the bound has no offset expression.
        /// </summary>
        private int _startOffset;

        private int _endOffset;

        public Window(WindowSpecPlan spec, List<DravonixValue[]> rows, int column, Execution.ExecutionContext context)
        {
            _spec = spec;
            _rows = rows;
            _column = column;
            _context = context;
            _keys = [];
        }

        /// <summary>Writes the function into the column and returns the new row order.</summary>
        public int[] Run()
        {
            int n = _rows.Count;
            int p = _spec.Partition.Length;
            int k = _spec.Order.Length;
            _keys = new DravonixValue[n][];
            for (int i = 0; i < n; i++)
            {
                DravonixValue[] key = new DravonixValue[p + k];
                for (int j = 0; j < p; j++) { key[j] = _spec.Partition[j](_rows[i], _context); }
                for (int j = 0; j < k; j++) { key[p + j] = _spec.Order[j](_rows[i], _context); }
                _keys[i] = key;
            }

            // Offsets are evaluated once per window, not per row or per partition.
            _startOffset = Offset(_spec.StartOffset);
            _endOffset = Offset(_spec.EndOffset);

            int[] order = new int[n];
            for (int i = 0; i < n; i++) { order[i] = i; }
            // Compare falls back to the arrival index, so ties keep arrival order even though
            // Array.Sort is not stable.
            Array.Sort(order, Compare);

            int segment = 0;
            while (segment < n)
            {
                // Cancellation is checked once per partition.
                _context.ThrowIfCancelled();
                int end = segment + 1;
                // Extends the partition while the partition-key prefix matches; with no PARTITION
                // BY (p = 0), the comparison always returns 0 and the whole input is one
                // partition.
                while (end < n && CompareRange(_keys[order[segment]], _keys[order[end]], 0, p) == 0) { end++; }
                Partition(order, segment, end);
                segment = end;
            }

            return order;
        }

        private int Offset(Evaluator? evaluator)
        {
            if (evaluator == null) { return 0; }

            // The offset expression is evaluated against an empty row.
            DravonixValue value = evaluator([], _context);
            if (value.IsNull || value.AsInt64() < 0)
            {
                throw SqlErrors.At(_spec.Position, SqlErrorCode.InvalidArgument, EngineMessages.SqlWindowFrameOffset, value.IsNull ? "NULL" : ValueOps.ToText(in value));
            }

            // Large offsets are capped at 2^29 - 1 (536870911) before the cast to int; for
            // example, 10^12 becomes 536870911.
            return (int)Math.Min(value.AsInt64(), (1L << 29) - 1);
        }

        private int Compare(int left, int right)
        {
            DravonixValue[] a = _keys[left];
            DravonixValue[] b = _keys[right];
            int p = _spec.Partition.Length;
            int result = CompareRange(a, b, 0, p);
            if (result != 0) { return result; }

            result = CompareRange(a, b, p, _spec.Order.Length);
            // The arrival index is the final tie-breaker, so two different rows never compare
            // equal.
            return result != 0 ? result : left.CompareTo(right);
        }

        private int CompareRange(DravonixValue[] a, DravonixValue[] b, int from, int count)
        {
            int p = _spec.Partition.Length;
            for (int i = from; i < from + count; i++)
            {
                DravonixValue x = a[i];
                DravonixValue y = b[i];
                int result;
                // NULLs equal each other and sort below any value: ascending keys put them first,
                // and a descending order key puts them last. Partition keys are never reversed.
                if (x.IsNull || y.IsNull) { result = x.IsNull == y.IsNull ? 0 : x.IsNull ? -1 : 1; }
                else
                {
                    // Positions below p are partition keys; the rest index OrderCollations and
                    // Descending at i - p.
                    CollationKind collation = i < p ? _spec.PartitionCollations[i] : _spec.OrderCollations[i - p];
                    result = ValueOps.Compare(x, y, collation, _spec.Position);
                }

                if (result != 0) { return i < p || !_spec.Descending[i - p] ? result : -result; }
            }

            return 0;
        }

        /// <summary>Runs the function over one partition and writes the results into that segment's column.</summary>
        private void Partition(int[] index, int start, int end)
        {
            // Maps a position inside the partition to its row in _rows.
            DravonixValue[] Row(int i)
            {
                return _rows[index[start + i]];
            }

            int n = end - start;
            int p = _spec.Partition.Length;
            int k = _spec.Order.Length;

            // Peers share an order key - rank, the groups RANGE refers to and the running
            // aggregate over an ordered window all need its extent before the rows are walked.
            int[] peerStart = new int[n];
            int[] peerEnd = new int[n];
            int[] denseRank = new int[n];
            int runStart = 0;
            int dense = 1;
            // i == n closes the final run. For order keys 10, 10, 20 this gives peerStart 0,0,2,
            // peerEnd 1,1,2 and denseRank 1,1,2. With no ORDER BY (k = 0), all rows are peers.
            for (int i = 1; i <= n; i++)
            {
                if (i != n && CompareRange(_keys[index[start + runStart]], _keys[index[start + i]], p, k) == 0) { continue; }

                for (int j = runStart; j < i; j++) { peerStart[j] = runStart; peerEnd[j] = i - 1; denseRank[j] = dense; }
                runStart = i; dense++;
            }

            switch (_spec.Function)
            {
                case WindowFunction.RowNumber:
                    for (int i = 0; i < n; i++) { Row(i)[_column] = DravonixValue.FromInt64(i + 1); }
                    break;

                case WindowFunction.Rank:
                    // One past the first peer's position: keys 10, 10, 20 rank 1, 1, 3.
                    for (int i = 0; i < n; i++) { Row(i)[_column] = DravonixValue.FromInt64(peerStart[i] + 1); }
                    break;

                case WindowFunction.DenseRank:
                    for (int i = 0; i < n; i++) { Row(i)[_column] = DravonixValue.FromInt64(denseRank[i]); }
                    break;

                case WindowFunction.PercentRank:
                    // Computed as (rank - 1) / (n - 1), with 0 for a one-row partition to avoid
                    // dividing by zero; keys 10, 10, 20 give 0, 0, 1.
                    for (int i = 0; i < n; i++) { Row(i)[_column] = DravonixValue.FromDouble(n > 1 ? (double)peerStart[i] / (n - 1) : 0); }
                    break;

                case WindowFunction.CumeDist:
                    // The share of rows up to and including the last peer: keys 10, 10, 20 give
                    // 2/3, 2/3, 1.
                    for (int i = 0; i < n; i++) { Row(i)[_column] = DravonixValue.FromDouble((peerEnd[i] + 1d) / n); }
                    break;

                case WindowFunction.Ntile:
                {
                    // The bucket count is evaluated once, against the partition's first row, which
                    // always exists because partitions are never empty.
                    DravonixValue buckets = _spec.Arguments[0](Row(0), _context);
                    if (buckets.IsNull) { Fill(index, start, n, DravonixValue.Null); break; }
                    if (buckets.AsInt64() <= 0) { throw SqlErrors.At(_spec.Position, SqlErrorCode.InvalidArgument, EngineMessages.SqlWindowIntegerArgument, 1, _spec.Name, 1); }

                    // More buckets than rows collapses to one row per tile, which also keeps the
                    // int cast in range.
                    int count = (int)Math.Min(buckets.AsInt64(), n);
                    int size = n / count;
                    int large = n % count;
                    int split = large * (size + 1);
                    for (int i = 0; i < n; i++)
                    {
                        // The first `large` tiles hold size + 1 rows and the rest hold size rows.
                        // For n = 10 and 3 buckets: size 3, large 1, split 4, so positions 0-3 are
                        // tile 1, 4-6 tile 2 and 7-9 tile 3.
                        int tile = i < split ? i / (size + 1) + 1 : large + (i - split) / size + 1;
                        Row(i)[_column] = DravonixValue.FromInt64(tile);
                    }

                    break;
                }

                case WindowFunction.Lag:
                case WindowFunction.Lead:
                    for (int i = 0; i < n; i++)
                    {
                        DravonixValue[] row = Row(i);
                        long offset = 1;
                        if (_spec.Arguments.Length > 1)
                        {
                            DravonixValue value = _spec.Arguments[1](row, _context);
                            // The offset is evaluated per row; a NULL offset makes only this row
                            // NULL.
                            if (value.IsNull) { row[_column] = DravonixValue.Null; continue; }

                            offset = value.AsInt64();
                            if (offset < 0) { throw SqlErrors.At(_spec.Position, SqlErrorCode.InvalidArgument, EngineMessages.SqlWindowIntegerArgument, 2, _spec.Name, 0); }
                        }

                        // An offset of 0 reads the current row; sources are only looked up inside
                        // the partition.
                        long source = _spec.Function == WindowFunction.Lag ? i - offset : i + offset;
                        // Inside the partition, the value expression runs on the source row;
                        // outside it, the third argument (evaluated on the current row) is used,
                        // or NULL if there is none.
                        DravonixValue shifted = source >= 0 && source < n ? _spec.Arguments[0](Row((int)source), _context) : _spec.Arguments.Length > 2 ? _spec.Arguments[2](row, _context) : DravonixValue.Null;
                        row[_column] = Convert(in shifted);
                    }

                    break;

                case WindowFunction.FirstValue:
                case WindowFunction.LastValue:
                case WindowFunction.NthValue:
                    for (int i = 0; i < n; i++)
                    {
                        DravonixValue[] row = Row(i);
                        (int first, int last) = Frame(i, peerStart[i], peerEnd[i], n);
                        // For FIRST_VALUE and LAST_VALUE, the target is simply the frame edge.
                        int target = _spec.Function == WindowFunction.FirstValue ? first : last;
                        if (_spec.Function == WindowFunction.NthValue)
                        {
                            DravonixValue index_ = _spec.Arguments[1](row, _context);
                            if (index_.IsNull) { row[_column] = DravonixValue.Null; continue; }
                            if (index_.AsInt64() <= 0) { throw SqlErrors.At(_spec.Position, SqlErrorCode.InvalidArgument, EngineMessages.SqlWindowIntegerArgument, 2, _spec.Name, 1); }

                            // An index above the partition size maps to n, which always lies past
                            // the frame and so yields NULL; this also avoids an overflowing cast.
                            // For a frame of 2..5 and index 3, the target is 4.
                            target = index_.AsInt64() > n ? n : first + (int)index_.AsInt64() - 1;
                        }

                        // An empty frame, or a target past the frame's end, yields NULL.
                        row[_column] = first > last || target < first || target > last ? DravonixValue.Null : _spec.Arguments[0](Row(target), _context);
                    }

                    break;

                default:
                    Aggregate(index, start, n, peerStart, peerEnd);
                    break;
            }
        }

        private void Fill(int[] index, int start, int count, DravonixValue value)
        {
            for (int i = 0; i < count; i++) { _rows[index[start + i]][_column] = value; }
        }

        private DravonixValue Convert(in DravonixValue value)
        {
            // NULL, a value already of the result type, or a Null result type pass through
            // unchanged; anything else is converted by FunctionTypes.ToCommon.
            return value.IsNull || value.Type == _spec.ResultType || _spec.ResultType == DravonixType.Null ? value : FunctionTypes.ToCommon(in value, _spec.ResultType, _spec.Position);
        }

        /// <summary>
        /// The inclusive frame of row <paramref name="k"/> as row-number indexes, already clipped
        /// to the partition; an empty frame is reported as last &lt; first.
        /// </summary>
        private (int First, int Last) Frame(int k, int groupStart, int groupEnd, int n)
        {
            // Only CURRENT ROW depends on the unit: ROWS uses the row itself, while any other unit
            // widens it to the peer group's bounds. Offsets always count rows.
            bool rows = _spec.Unit == FrameUnit.Rows;
            // An unrecognised start kind yields n and an unrecognised end kind yields -1; either
            // one makes the frame empty.
            int first = _spec.StartKind switch
            {
                FrameBoundKind.UnboundedPreceding => 0,
                FrameBoundKind.Preceding => k - _startOffset,
                FrameBoundKind.CurrentRow => rows ? k : groupStart,
                FrameBoundKind.Following => k + _startOffset,
                _ => n,
            };
            int last = _spec.EndKind switch
            {
                FrameBoundKind.UnboundedFollowing => n - 1,
                FrameBoundKind.Following => k + _endOffset,
                FrameBoundKind.CurrentRow => rows ? k : groupEnd,
                FrameBoundKind.Preceding => k - _endOffset,
                _ => -1,
            };

            // Clipping can leave last < first: at k = 0 with 2 PRECEDING to 1 PRECEDING, first -2
            // becomes 0 while last stays -1, which is an empty frame.
            return (Math.Max(first, 0), Math.Min(last, n - 1));
        }

        /// <summary>
        /// Aggregates over the frame. A growing frame (whose start never moves) and a growing
        /// suffix are computed incrementally in one pass; anything else restarts its state at
        /// every row, which is O(n * frame) but exact.
        /// </summary>
        private void Aggregate(int[] index, int start, int n, int[] groupStart, int[] groupEnd)
        {
            bool countStar = _spec.Aggregate == AggregateKind.CountStar;
            // COUNT(*) needs no argument values, so the array is empty and the precompute loop
            // below does nothing.
            DravonixValue[] values = new DravonixValue[countStar ? 0 : n];
            // Separators are stored per row only when GROUP_CONCAT has a second argument.
            DravonixValue[]? separators = _spec.Aggregate == AggregateKind.GroupConcat && _spec.Arguments.Length > 1 ? new DravonixValue[n] : null;

            DravonixValue[] Row(int i)
            {
                return _rows[index[start + i]];
            }

            void Feed(Aggregates.AggregateState state, int y)
            {
                // A window aggregate has no FILTER clause, so only NULL input is skipped, and the
                // JSON array keeps even that as a null element.
                if (countStar) { state.Step(DravonixValue.Null, _spec.Position); return; }

                DravonixValue value = values[y];
                if (value.IsNull && _spec.Aggregate != AggregateKind.JsonGroupArray) { return; }

                // Each row's separator is set just before its Step, so rows may carry different
                // separators.
                if (separators != null) { ((Aggregates.GroupConcatState)state).Separator = separators[y].IsNull ? string.Empty : separators[y].AsString(); }
                state.Step(value, _spec.Position);
            }

            // Argument expressions run once per row up front, so the paths below that feed rows
            // repeatedly never re-evaluate them.
            for (int y = 0; y < values.Length; y++)
            {
                DravonixValue[] row = Row(y);
                values[y] = _spec.Arguments[0](row, _context);
                if (separators != null) { separators[y] = _spec.Arguments[1](row, _context); }
            }

            // With the start fixed at 0, a single state is fed forward up to each row's frame end.
            // Frame ends never decrease with k for the kinds Frame produces, so no row ever needs
            // removing. With RANGE and CURRENT ROW over keys 10, 10, 20, rows 0-1 are fed before
            // row 0's result, so both peers get the same value.
            if (_spec.StartKind == FrameBoundKind.UnboundedPreceding)
            {
                Aggregates.AggregateState state = NewState();
                int fed = 0;
                for (int k = 0; k < n; k++)
                {
                    (_, int last) = Frame(k, groupStart[k], groupEnd[k], n);
                    while (fed <= last) { Feed(state, fed++); }
                    Row(k)[_column] = state.Result();
                }

                return;
            }

            // The suffix walk feeds rows backwards, which would reverse GROUP_CONCAT's and the
            // JSON group array's output, so it is off for those aggregates.
            if (_spec.EndKind == FrameBoundKind.UnboundedFollowing && _spec.Aggregate != AggregateKind.GroupConcat && _spec.Aggregate != AggregateKind.JsonGroupArray)
            {
                Aggregates.AggregateState state = NewState();
                // Walks from the partition's end toward row 0, feeding rows down to each frame
                // start. Frame starts never increase as k falls, so the walk only ever adds rows.
                int fed = n;
                for (int k = n - 1; k >= 0; k--)
                {
                    (int first, _) = Frame(k, groupStart[k], groupEnd[k], n);
                    while (fed > first) { Feed(state, --fed); }
                    Row(k)[_column] = state.Result();
                }

                return;
            }

            // For any other frame, each row gets a fresh state over its clipped frame; an empty
            // frame leaves the state unfed.
            for (int k = 0; k < n; k++)
            {
                (int first, int last) = Frame(k, groupStart[k], groupEnd[k], n);
                Aggregates.AggregateState state = NewState();
                for (int f = first; f <= last; f++) { Feed(state, f); }
                Row(k)[_column] = state.Result();
            }
        }

        private Aggregates.AggregateState NewState()
        {
            // Min and Max carry the window's collation, AVG reuses the sum state with its flag
            // set, and any unlisted kind falls through to GROUP_CONCAT.
            return _spec.Aggregate switch
            {
                AggregateKind.CountStar or AggregateKind.Count => new Aggregates.CountState(),
                AggregateKind.Sum => new Aggregates.SumState(false),
                AggregateKind.Avg => new Aggregates.SumState(true),
                AggregateKind.Min => new Aggregates.ExtremeState(false, _spec.Collation),
                AggregateKind.Max => new Aggregates.ExtremeState(true, _spec.Collation),
                AggregateKind.JsonGroupArray => new Aggregates.JsonArrayState(),
                _ => new Aggregates.GroupConcatState(),
            };
        }
    }
}
