/*
 * Arguments of TalleLinBulkCopy.RowsCopied: the running row total, and an Abort flag the handler
 * sets to stop the copy.
 */
namespace TalleLin.Data;

/// <summary>Reports the rows a bulk copy has sent so far.</summary>
public sealed class TalleLinRowsCopiedEventArgs : EventArgs
{
    public TalleLinRowsCopiedEventArgs(long rowsCopied) => RowsCopied = rowsCopied;

    /// <summary>Rows copied since the copy began, across all batches.</summary>
    public long RowsCopied { get; }

    /// <summary>Set to true to stop the copy; it then fails with BulkCopyAborted.</summary>
    public bool Abort { get; set; }
}
