namespace TalleLin.Execution;

/// <summary>
/// A pull operator in the volcano model: <see cref="Next"/> fills a batch and reports whether it
/// produced any rows. Operators are called once per batch, so the virtual dispatch is per-batch,
/// not per-row.
/// </summary>
internal abstract class Operator : IDisposable
{
    /// <summary>
    /// Produces up to a batch of rows. Returns <c>false</c> once the stream is exhausted; the batch
    /// is empty exactly then, so callers stop the moment this returns false.
    /// </summary>
    public abstract bool Next(RowBatch batch);

    /// <summary>Releases any resources the operator holds (e.g. an open table cursor).</summary>
    public virtual void Dispose() { }
}
