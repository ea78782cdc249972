/*
 * Keeps only the rows for which the predicate returns true, pulling batches from the child and
 * compacting each one in place. A batch with no surviving row is skipped, so a true result always
 * carries at least one row.
 */
using System;
using System.Collections.Generic;
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>
/// Evaluates a predicate against each row of its input. Only predicates that could
/// not be folded into the scan below arrive here: the join conditions, and any
/// WHERE clause with no usable index.
/// </summary>
internal sealed class FilterNode : PlanNode
{
    public required PlanNode Child { get; init; }

    /// <summary>
    /// The predicate is called once per row with the execution context; true keeps the row.
    /// </summary>
    public required Func<DravonixValue[], ExecutionContext, bool> Predicate { get; init; }

    public required string PredicateText { get; init; }

    public override int Width => Child.Width;

    public override IEnumerable<PlanNode> Children => [Child];

    public override string Describe() => "FILTER " + PredicateText;

    /// <summary>
    /// The child operator is opened here and is owned by the filter operator, which disposes it.
    /// </summary>
    public override Operator Open(ExecutionContext context) =>
        new FilterOperator(Child.Open(context), Predicate, context);

    private sealed class FilterOperator : Operator
    {
        private readonly Operator _child;
        private readonly Func<DravonixValue[], ExecutionContext, bool> _predicate;
        private readonly ExecutionContext _context;

        public FilterOperator(Operator child, Func<DravonixValue[], ExecutionContext, bool> predicate, ExecutionContext context)
        {
            _child = child;
            _predicate = predicate;
            _context = context;
        }

        public override bool Next(RowBatch batch)
        {
            while (_child.Next(batch))
            {
                var written = 0;
                for (var r = 0; r < batch.Count; r++)
                {
                    // With rows 0 to 3 where only rows 1 and 3 pass, row 1 is swapped to 0 and row
                    // 3 to 1, giving Count 2.
                    if (!_predicate(batch[r], _context)) continue;
                    if (written != r) batch.Swap(written, r);
                    written++;
                }

                // When no row in the batch passes, the loop reads the next batch and does not
                // return an empty one.
                if (written > 0)
                {
                    batch.Count = written;
                    return true;
                }
            }

            // At the end of the input the batch is cleared, so no rows are left over from the last
            // child batch.
            batch.Clear();
            return false;
        }

        public override void Dispose() => _child.Dispose();
    }
}
