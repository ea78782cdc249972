/*
 * Defines a row source that is re-armed with Reset for each outer row and then read with MoveNext
 * until it returns false, so one instance serves every outer row of a statement.
 */
using TalleLin.Records;

namespace TalleLin.Execution;

/// <summary>
/// A rewindable per-outer-row row source inside one query statement: <see cref="Reset"/> arms it
/// at the start of each outer row, then <see cref="MoveNext"/> produces rows until it is exhausted.
/// One instance is used sequentially per statement, so a correlated subquery pays its setup once,
/// not per outer row.
/// </summary>
internal abstract class SourceCursor : IDisposable
{
    /// <summary>Arms the cursor for one start: the outer row's carried values, if any.</summary>
    public abstract void Reset(DravonixValue[] row);

    /// <summary>Produces the next row into <paramref name="row"/>, or false when exhausted.</summary>
    public abstract bool MoveNext(DravonixValue[] row);

    /// <summary>
    /// The default Dispose releases nothing; a cursor that holds resources overrides it.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
