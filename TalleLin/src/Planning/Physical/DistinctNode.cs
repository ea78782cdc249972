/*
 * Passes on only the first occurrence of each distinct row, keeping a set of encoded row keys for
 * the life of the operator. Each child batch is compacted in place, so the new rows move to the
 * front in their original order. A batch made only of duplicates is never returned; the operator
 * pulls another one instead.
 */
using System;
using System.Collections.Generic;
using TalleLin.Execution;

namespace TalleLin.Planning.Physical;

/// <summary>
/// Removes duplicate rows from the whole projected output. Hash-based, so there
/// is no requirement that the input be sorted. Row equality uses
/// <see cref="HashKey"/>, which treats NULLs as equal and normalises the numeric
/// types, so two rows that <c>=</c> cannot both appear.
/// </summary>
internal sealed class DistinctNode : PlanNode
{
    public required PlanNode Child { get; init; }

    public required HashKeyColumn[] Columns { get; init; }

    public override int Width => Child.Width;

    public override IEnumerable<PlanNode> Children => [Child];

    public override string Describe() => "DISTINCT (HASH)";

    public override Operator Open(ExecutionContext context) =>
        new DistinctOperator(Child.Open(context), Columns);

    private sealed class DistinctOperator : Operator
    {
        private readonly Operator _child;
        private readonly HashKeyColumn[] _columns;
        /// <summary>
        /// This set grows with every distinct row and is never cleared, so its memory scales with
        /// the number of distinct rows.
        /// </summary>
        private readonly HashSet<byte[]> _seen;

        public DistinctOperator(Operator child, HashKeyColumn[] columns)
        {
            _child = child;
            _columns = columns;
            _seen = new HashSet<byte[]>(ByteArrayComparer.Instance);
        }

        public override bool Next(RowBatch batch)
        {
            while (_child.Next(batch))
            {
                var written = 0;
                for (var r = 0; r < batch.Count; r++)
                {
                    // Only the first Columns.Length values of a row form its key; HashSet.Add
                    // returns false when the key is already present.
                    if (!_seen.Add(HashKey.Encode(batch[r].AsSpan(0, _columns.Length), _columns))) continue;
                    // Swapping the kept row down to position written keeps the survivors at the
                    // front and in order.
                    if (written != r) batch.Swap(written, r);
                    written++;
                }

                // When written is zero, every row was a duplicate, so the loop reads the next
                // batch and a true result always carries rows.
                if (written > 0)
                {
                    batch.Count = written;
                    return true;
                }
            }

            // Clearing the batch means the caller sees an empty batch together with false.
            batch.Clear();
            return false;
        }

        public override void Dispose() => _child.Dispose();
    }
}
