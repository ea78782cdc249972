/*
 * Immutable per-table sync tally; record equality compares the Warnings list by reference, not by
 * its contents.
 */
using System.Collections.Generic;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Outcome of syncing one table: how many rows were inserted, updated,
/// deleted, or left untouched, whether the table was created, why it was
/// skipped (if it was), and any warnings.
/// </summary>
public sealed record TableSyncResult(
    string Table,
    long Inserted,
    long Updated,
    long Deleted,
    long Unchanged,
    bool Created,
    SyncSkipReason Skipped,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Any reason other than None counts as skipped, so a result with zero row counts is not
    /// skipped by itself.
    /// </summary>
    public bool IsSkipped => Skipped != SyncSkipReason.None;
}
