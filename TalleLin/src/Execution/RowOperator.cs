/*
 * Adapts a one-row-at-a-time source to the batch interface: Next calls MoveNext into each next
 * writable slot until the batch is full or the source ends.
 */
using TalleLin.Records;

namespace TalleLin.Execution;

/// <summary>
/// An operator that produces one row at a time: <see cref="MoveNext"/> fills one row buffer, and
/// the batch is filled here until it is full or the rows run out.
/// </summary>
internal abstract class RowOperator : Operator
{
    private bool _done;

    /// <summary>Produces the next row into <paramref name="row"/>, or false when exhausted.</summary>
    protected abstract bool MoveNext(DravonixValue[] row);

    /// <summary>
    /// Count grows only after MoveNext succeeds, so a failed call's slot lies past Count; _done
    /// keeps MoveNext from being called again after exhaustion.
    /// </summary>
    public sealed override bool Next(RowBatch batch)
    {
        batch.Clear();
        while (!_done && !batch.IsFull)
        {
            if (!MoveNext(batch.Writable(batch.Count)))
            {
                _done = true;
                break;
            }

            batch.Count++;
        }

        return batch.Count > 0;
    }
}
