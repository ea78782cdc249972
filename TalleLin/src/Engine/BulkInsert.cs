/*
 * Feeds rows straight into one open TableWriter. Each row is built from column ordinals and
 * inserted, and the session's last insert rowid is updated. Completion flushes sequences, runs the
 * scope's deferred foreign-key checks, then asks the session to end the bulk insert as successful.
 * Any failure on that path ends it as unsuccessful instead, and the exception is rethrown. Dispose
 * without completion ends it as unsuccessful.
 */
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Records;

namespace TalleLin.Engine;

/// <summary>Fast insert path over an open table writer.</summary>
internal sealed class BulkInsert : IDisposable
{
    private readonly DravonixSession _session;
    private readonly WriteScope _scope;
    private readonly SequenceStore _sequences;
    private readonly TableWriter _writer;
    private bool _ended;

    internal BulkInsert(DravonixSession session, ExecutionContext context, WriteScope scope, SequenceStore sequences, TableWriter writer)
    {
        _session = session;
        Context = context;
        _scope = scope;
        _sequences = sequences;
        _writer = writer;
    }

    internal ExecutionContext Context { get; }
    public IReadOnlyList<Catalog.ColumnInfo> Columns => _writer.Target.Table.Columns;
    public string TableName => _writer.Target.Table.Name;
    public long Count { get; private set; }

    public void Add(DravonixValue[] values, int[] ordinals)
    {
        Context.ThrowIfCancelled();
        var row = _writer.NewRow();
        // values[i] goes to column slot ordinals[i]. Slots not listed keep what NewRow put there,
        // before Prepare fills the rest.
        for (var i = 0; i < ordinals.Length; i++) row[ordinals[i]] = values[i];
        _writer.Prepare(row, true);
        _writer.Insert(row);
        // The rowid is read after Insert, so it holds the value the insert assigned.
        Context.LastInsertRowId = row[_writer.Target.RowIdSlot].AsInt64();
        Count++;
    }

    public void Complete()
    {
        Close();
        // If ending as successful fails, the session is told to end unsuccessfully before the
        // exception propagates.
        try { _session.EndBulkInsert(this, true); }
        catch { _session.EndBulkInsert(this, false); throw; }
    }

    public async ValueTask CompleteAsync(CancellationToken cancellationToken)
    {
        Close();
        try { await _session.EndBulkInsertAsync(this, cancellationToken).ConfigureAwait(false); }
        catch { _session.EndBulkInsert(this, false); throw; }
    }

    private void Close()
    {
        // A second Complete, or a Complete after Dispose, throws ObjectDisposedException. A
        // Dispose after completion does nothing.
        ObjectDisposedException.ThrowIf(_ended, this);
        _ended = true;
        try
        {
            _sequences.Flush();
            _scope.Finish();
        }
        catch
        {
            _session.EndBulkInsert(this, false);
            throw;
        }
    }

    public void Dispose()
    {
        if (!_ended)
        {
            _ended = true;
            _session.EndBulkInsert(this, false);
        }
    }
}
