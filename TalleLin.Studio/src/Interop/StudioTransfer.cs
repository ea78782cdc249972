/*
 * Records where an interrupted export or sync stopped, so a rerun can continue from that table
 * with the results already finished. ServerRunException wraps the failure with the failing table's
 * position and a resume record.
 */
namespace TalleLin.Studio.Interop;

public sealed record ExportResume(int Table, int ForeignKey, IReadOnlyList<TableExportResult> Done);
public sealed record SyncResume(int Table, IReadOnlyList<TableSyncResult> Done);

public sealed class ServerRunException : Exception
{
    /// <summary>
    /// These constructors leave Table empty and resume from table zero with no finished results.
    /// </summary>
    public ServerRunException()
    {
        Table = string.Empty;
        Resume = new SyncResume(0, Array.Empty<TableSyncResult>());
    }

    public ServerRunException(string message) : base(message)
    {
        Table = string.Empty;
        Resume = new SyncResume(0, Array.Empty<TableSyncResult>());
    }

    public ServerRunException(string message, Exception innerException) : base(message, innerException)
    {
        Table = string.Empty;
        Resume = new SyncResume(0, Array.Empty<TableSyncResult>());
    }

    /// <summary>
    /// The message is taken from the inner exception; Resume is typed object and holds whichever
    /// resume record the caller passes.
    /// </summary>
    public ServerRunException(string table, int tableNumber, int tableCount, object resume, Exception innerException) : base(innerException.Message, innerException)
    {
        Table = table;
        TableNumber = tableNumber;
        TableCount = tableCount;
        Resume = resume;
    }

    public string Table { get; }
    public int TableNumber { get; }
    public int TableCount { get; }
    public object Resume { get; }
    public bool IsCancelled => InnerException is OperationCanceledException;
}
