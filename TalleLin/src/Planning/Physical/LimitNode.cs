/*
 * Applies LIMIT and OFFSET to a child operator batch by batch, skipping leading rows and cutting
 * the last batch short. Both bounds are evaluated once when the operator opens, and once the limit
 * is used up the child is not read again.
 */
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>LIMIT and OFFSET bounds. The input is no longer read once the limit is satisfied.</summary>
internal sealed class LimitNode : PlanNode
{
    public required PlanNode Child { get; init; }
    public Evaluator? Limit { get; init; }
    public Evaluator? Offset { get; init; }

    public override int Width => this.Child.Width;

    public override IEnumerable<PlanNode> Children => [this.Child];

    public override string Describe()
    {
        return this.Offset is null ? "LIMIT" : "LIMIT OFFSET";
    }

    public override Operator Open(ExecutionContext context)
    {
        // A missing limit means no limit and a missing offset means zero.
        var limit = Evaluate(this.Limit, context, long.MaxValue);
        var offset = Evaluate(this.Offset, context, 0);
        return new LimitOperator(this.Child.Open(context), limit, offset);
    }

    private static long Evaluate(Evaluator? evaluator, ExecutionContext context, long fallback)
    {
        if (evaluator is null)
        {
            return fallback;
        }
        // Evaluated against an empty row, so the expression can rely on no column values.
        var value = evaluator([], context);
        // A NULL or negative value falls back to the default, for example LIMIT -1 reads every
        // row.
        return !value.IsNull && value.AsInt64() >= 0 ? value.AsInt64() : fallback;
    }

    private sealed class LimitOperator : Operator
    {
        private readonly Operator child;
        private long _skip;
        private long _left;

        public LimitOperator(Operator child, long limit, long offset)
        {
            this.child = child;
            _skip = offset;
            _left = limit;
        }

        public override bool Next(RowBatch batch)
        {
            while (_left > 0 && child.Next(batch))
            {
                var skipped = 0;
                // The offset may span several batches; a batch fully skipped has nothing left to
                // take, so the loop reads the next one.
                if (_skip > 0)
                {
                    skipped = (int)Math.Min(_skip, batch.Count);
                    _skip -= skipped;
                }
                // With offset 3, limit 5 and a 10-row batch: skipped is 3, take is min(7, 5) = 5,
                // rows 3 to 7 move to 0 to 4, and _left becomes 0.
                var take = (int)Math.Min(batch.Count - skipped, _left);
                if (take > 0)
                {
                    for (var index = 0; index < take; index++)
                    {
                        if (skipped > 0)
                        {
                            batch.Swap(index, skipped + index);
                        }
                    }
                    batch.Count = take;
                    _left -= take;
                    return true;
                }
            }
            // Leaves the caller with an empty batch when input runs out or the limit is reached.
            batch.Clear();
            return false;
        }

        public override void Dispose() => this.child.Dispose();
    }
}
