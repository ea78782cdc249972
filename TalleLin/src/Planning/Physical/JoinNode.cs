/*
 * Pairs every row from the left operator with each row the right source cursor yields for it,
 * emitting left-join rows padded with NULL when nothing matches. Each left row is copied into the
 * shared output row, and the right cursor is Reset with that row, so its terms can read the left
 * values before it fills its own region.
 */
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>Joins each left row with the right source's rows. Output rows reuse the left
/// operator's batch in place and extend it through the shared row buffer.</summary>
internal sealed class JoinNode : PlanNode
{
    public required PlanNode Left { get; init; }
    public required SourceNode Right { get; init; }
    public required bool IsLeftJoin { get; init; }

    /// <summary>Offset of the right source's region within the shared row.</summary>
    public required int RightOffset { get; init; }
    public required int RightWidth { get; init; }

    public override int Width => this.Left.Width;

    public override IEnumerable<PlanNode> Children => [this.Left, this.Right];

    public override string Describe()
    {
        return this.IsLeftJoin ? "LEFT JOIN" : "JOIN";
    }

    public override Operator Open(ExecutionContext context) => new JoinOperator(this, context);

    private sealed class JoinOperator : RowOperator
    {
        /// <summary>
        /// The state below persists across MoveNext calls: _index is the current left row in
        /// _batch, and _active means the right cursor is still running for that row.
        /// </summary>
        private JoinNode node;
        private readonly Operator _left;
        private readonly SourceCursor _right;
        private readonly RowBatch _batch;
        private int _index;
        private bool _active;
        private bool _matched;
        private bool _done;

        public JoinOperator(JoinNode node, ExecutionContext context)
        {
            this.node = node;
            _left = this.node.Left.Open(context);
            _right = this.node.Right.OpenCursor(context);
            _batch = new RowBatch(this.node.Left.Width);
            // Starts at -1 so the first increment moves past the empty batch and asks the left
            // operator for rows.
            _index = -1;
        }

        protected override bool MoveNext(DravonixValue[] row)
        {
            while (!_done)
            {
                if (!_active)
                {
                    if (++_index >= _batch.Count)
                    {
                        if (!_left.Next(_batch))
                        {
                            _done = true;
                            return false;
                        }
                        _index = 0;
                    }
                    // Copies the left width, which covers the whole shared row including the right
                    // region, before the right cursor writes its values.
                    Array.Copy(_batch[_index], row, this.node.Width);
                    _right.Reset(row);
                    _active = true;
                    _matched = false;
                }
                else
                {
                    // Restores the left row's values in the output before the right cursor moves
                    // to its next match.
                    Array.Copy(_batch[_index], row, this.node.Width);
                }
                if (_right.MoveNext(row))
                {
                    _matched = true;
                    return true;
                }
                _active = false;
                if (node.IsLeftJoin && !_matched)
                {
                    // Only the right source's slots are set to NULL; the left values stay in place
                    // for the single padded row.
                    Array.Fill(row, DravonixValue.Null, node.RightOffset, node.RightWidth);
                    return true;
                }
            }
            return false;
        }

        public override void Dispose()
        {
            _left.Dispose();
            _right.Dispose();
        }
    }
}
