/*
 * Streams rows from an IDataReader into an TalleLin table through the session's bulk-insert API,
 * beginning one bulk insert for each batch of BatchSize rows. The DataTable and DataRow[]
 * overloads turn their input into a reader. The sync and async paths share Start to check and
 * split the destination name, StartTimeout for the overall time limit, and Translate to map
 * failures. CopyState resolves the column mapping once, on the first batch, and keeps the row
 * total that drives RowsCopied notifications.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using TalleLin.Catalog;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;

namespace TalleLin.Data;

/// <summary>
/// Efficient, allocation-conscious insertion of a reader's rows into an TalleLin table.
/// Rows are streamed to the engine in batches; notification events, cancellation and
/// timeouts are supported.
/// </summary>
public sealed class TalleLinBulkCopy : IDisposable
{
    /// <summary>
    /// Used as given; only when _ownsConnection is set does this class open or dispose it.
    /// </summary>
    private readonly TalleLinConnection _connection;
    /// <summary>
    /// True only for the connection-string constructor, so Copy opens the connection when needed
    /// and Dispose disposes it.
    /// </summary>
    private readonly bool _ownsConnection;
    /// <summary>
    /// Rows per bulk insert; each batch is completed before the next one begins.
    /// </summary>
    private int _batchSize = 10_000;
    /// <summary>
    /// Zero turns notifications off.
    /// </summary>
    private int _notifyAfter;
    /// <summary>
    /// Seconds for the whole copy across all batches, not per batch; zero means no limit.
    /// </summary>
    private int _timeout = 30;
    private bool _disposed;

    public TalleLinBulkCopy(TalleLinConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
    }

    public TalleLinBulkCopy(string connectionString)
    {
        ArgumentNullException.ThrowIfNull(connectionString);
        // The connection is created here but not opened; the first copy opens it.
        _connection = new TalleLinConnection(connectionString);
        _ownsConnection = true;
    }

    public event EventHandler<TalleLinRowsCopiedEventArgs>? RowsCopied;

    /// <summary>Destination table. A schema prefix is optional and may be quoted with one
    /// of: square brackets, double quotes or back-ticks.</summary>
    public string? DestinationTableName { get; set; }

    public int BatchSize
    {
        get => _batchSize;
        // Zero and negative values are rejected, so every bulk insert that is begun receives at
        // least one row.
        set => _batchSize = value > 0
            ? value
            : throw ProviderErrors.Argument(nameof(BatchSize), EngineMessages.BulkCopyBatchSizeInvalid);
    }

    public int NotifyAfter
    {
        get => _notifyAfter;
        set
        {
            // Zero is allowed and disables notifications in Notify.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _notifyAfter = value;
        }
    }

    /// <summary>Seconds. Zero means no limit.</summary>
    public int BulkCopyTimeout
    {
        get => _timeout;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _timeout = value;
        }
    }

    /// <summary>
    /// Read by CopyState.Resolve when the first batch starts; later changes have no effect on a
    /// copy already under way.
    /// </summary>
    public TalleLinBulkCopyColumnMappingCollection ColumnMappings { get; } = new();

    public void WriteToServer(IDataReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Copy(reader, default);
    }

    public void WriteToServer(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The reader is disposed when the copy ends or fails.
        using var reader = table.CreateDataReader();
        Copy(reader, default);
    }

    public void WriteToServer(DataRow[] rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // An empty array returns before ToTable, which takes its schema from the first row.
        if (rows.Length == 0) return;
        using var table = ToTable(rows);
        WriteToServer(table);
    }

    public Task WriteToServerAsync(IDataReader reader, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reader);
        return CopyAsync(reader, cancellationToken);
    }

    public async Task WriteToServerAsync(DataTable table, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        using var reader = table.CreateDataReader();
        await CopyAsync(reader, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteToServerAsync(DataRow[] rows, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (rows.Length == 0) return;
        using var table = ToTable(rows);
        await WriteToServerAsync(table, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Repeated calls are no-ops, and a connection passed in by the caller is never disposed
        // here.
        if (_disposed) return;
        _disposed = true;
        if (_ownsConnection) _connection.Dispose();
    }

    private void Copy(IDataReader reader, CancellationToken cancellationToken)
    {
        // Validates before touching the connection, so a missing destination or a disposed
        // instance fails without opening anything.
        var (schema, table) = Start();
        if (_ownsConnection && _connection.State != ConnectionState.Open)
            _connection.Open();
        var session = _connection.Session;
        var timeout = StartTimeout(cancellationToken, out var token);
        try
        {
            // The first row is read before any bulk insert is begun, so an empty reader never
            // begins one.
            var more = reader.Read();
            var state = new CopyState();
            while (more)
            {
                // Checked at each batch boundary; inside a batch, only the calls that receive the
                // token can see cancellation.
                token.ThrowIfCancellationRequested();
                // Each batch gets its own bulk insert, which is disposed at the end of the loop
                // iteration whether or not Complete ran.
                using var bulk = session.BeginBulkInsert(schema, table, token);
                // Only the first call does any work; later batches reuse the resolved mapping.
                state.Resolve(this, reader, bulk);
                // The read sits in the increment, so when a batch fills up the reader is already
                // on the first row of the next batch and 'more' records whether that row exists.
                // Example: BatchSize 2 with 5 rows gives batches of 2, 2 and 1.
                for (var inBatch = 0; more && inBatch < _batchSize; more = reader.Read(), inBatch++)
                {
                    state.AddRow(reader, bulk);
                    Notify(state.Total);
                }
                bulk.Complete();
            }
        }
        catch (Exception exception)
        {
            // Every failure leaves through Translate, including an abort raised by a RowsCopied
            // handler.
            throw Translate(exception, timeout, cancellationToken);
        }
        finally
        {
            // Null when the timeout is zero.
            timeout?.Dispose();
        }
    }

    private async Task CopyAsync(IDataReader reader, CancellationToken cancellationToken)
    {
        var (schema, table) = Start();
        if (_ownsConnection && _connection.State != ConnectionState.Open)
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var session = _connection.Session;
        // Only DbDataReader offers ReadAsync; any other IDataReader is read synchronously.
        var async = reader as DbDataReader;
        var timeout = StartTimeout(cancellationToken, out var token);
        try
        {
            var more = async is null ? reader.Read() : await async.ReadAsync(token).ConfigureAwait(false);
            var state = new CopyState();
            while (more)
            {
                token.ThrowIfCancellationRequested();
                using var bulk = await session
                    .BeginBulkInsertAsync(schema, table, token).ConfigureAwait(false);
                state.Resolve(this, reader, bulk);
                // Same batching as Copy, but the next row is read at the end of the body so that
                // the read can be awaited.
                for (var inBatch = 0; more && inBatch < _batchSize; inBatch++)
                {
                    state.AddRow(reader, bulk);
                    Notify(state.Total);
                    more = async is null ? reader.Read() : await async.ReadAsync(token).ConfigureAwait(false);
                }
                // Unlike the synchronous Complete, completion here observes the token.
                await bulk.CompleteAsync(token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            throw Translate(exception, timeout, cancellationToken);
        }
        finally
        {
            timeout?.Dispose();
        }
    }

    private (string? Schema, string Table) Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(DestinationTableName))
            throw ProviderErrors.InvalidOperation(EngineMessages.BulkCopyDestinationRequired);
        return ParseName(DestinationTableName);
    }

    private CancellationTokenSource? StartTimeout(
        CancellationToken cancellationToken, out CancellationToken token)
    {
        // With no limit, the caller's token is used directly and there is nothing to dispose.
        if (_timeout == 0)
        {
            token = cancellationToken;
            return null;
        }
        // Linked so that either the caller's token or the timer cancels the copy; Translate tells
        // the two apart.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(TimeSpan.FromSeconds(_timeout));
        token = source.Token;
        return source;
    }

    /// <summary>Raises the row-copied event every <see cref="NotifyAfter"/> rows. When the
    /// handler sets <see cref="TalleLinRowsCopiedEventArgs.Abort"/>, the copy stops with an
    /// error.</summary>
    private void Notify(long total)
    {
        // Called after every row with the running total, so with NotifyAfter 500 the event fires
        // at 500, 1000 and so on, counted across batches.
        if (NotifyAfter == 0 || total % NotifyAfter != 0) return;
        // Copied to a local so the null check and the invocation see the same delegate.
        var handler = RowsCopied;
        if (handler is null) return;
        var notification = new TalleLinRowsCopiedEventArgs(total);
        handler(this, notification);
        // Thrown inside the copy loop, so it passes through Translate like any other failure.
        if (notification.Abort)
            throw ProviderErrors.Create(EngineMessages.BulkCopyAborted);
    }

    private Exception Translate(
        Exception exception, CancellationTokenSource? timeout, CancellationToken cancellationToken)
    {
        // Reported as a timeout only when the timer fired and the caller had not also cancelled; a
        // caller cancellation is translated as is.
        if (exception is OperationCanceledException &&
            timeout is not null && timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            return ProviderErrors.Create(EngineMessages.BulkCopyTimedOut, _timeout);
        return ProviderErrors.Translate(exception);
    }

    private static DataTable ToTable(DataRow[] rows)
    {
        // Clone copies the first row's table schema without its rows, and every row is imported
        // into that schema.
        var table = rows[0].Table.Clone();
        foreach (var row in rows) table.ImportRow(row);
        return table;
    }

    /// <summary>Splits [schema].[table], "schema"."table" and `schema`.`table`. Quoting
    /// is honoured while locating the separating dot, so a quoted name may contain dots.</summary>
    internal static (string? Schema, string Table) ParseName(string name)
    {
        // Index of the last dot seen outside quotes, so a.b.c splits into schema "a.b" and table
        // "c".
        var split = -1;
        var quote = '\0';
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // Inside quotes only the closing character matters; a doubled quote such as "a""b"
            // closes and at once reopens, so the scan stays inside the name.
            if (quote is not '\0') { if (c == quote) quote = '\0'; continue; }
            if (c is '"' or '`') { quote = c; continue; }
            // A bracket closes on ']' rather than on the character that opened it.
            if (c == '[') { quote = ']'; continue; }
            if (c == '.') split = i;
        }
        return split < 0
            ? (null, Unquote(name))
            : (Unquote(name[..split]), Unquote(name[(split + 1)..]));
    }

    private static string Unquote(string part)
    {
        // Trimming lets spaces around the separating dot be ignored.
        part = part.Trim();
        // Inside double quotes or back-ticks a doubled quote collapses to one, so "a""b" becomes
        // a"b; bracketed parts only lose their brackets.
        if (part.Length >= 2 &&
            ((part[0] == '"' && part[^1] == '"') ||
             (part[0] == '`' && part[^1] == '`')))
            return part[1..^1].Replace(new string(part[0], 2), part[0].ToString(), StringComparison.Ordinal);
        return part.Length >= 2 && part[0] == '[' && part[^1] == ']' ? part[1..^1] : part;
    }

    /// <summary>Per-copy resolved mapping and reusable conversion buffer.</summary>
    private sealed class CopyState
    {
        /// <summary>
        /// Null until Resolve runs; once _target is set, the mapping counts as resolved.
        /// </summary>
        private int[] _source = null!;
        private int[] _target = null!;
        /// <summary>
        /// Holds one row of raw reader values, sized to the reader's full field count so GetValues
        /// can fill every field.
        /// </summary>
        private object?[] _buffer = null!;
        /// <summary>
        /// One converted value per mapped column, in mapping order, reused for every row.
        /// </summary>
        private DravonixValue[] _values = null!;
        /// <summary>
        /// Rows added across all batches; this is the total passed to Notify.
        /// </summary>
        public long Total { get; private set; }

        public void Resolve(TalleLinBulkCopy owner, IDataReader reader, BulkInsert bulk)
        {
            if (_target is not null) return;
            var columns = bulk.Columns;
            int[] source, target;
            if (owner.ColumnMappings.Count == 0)
            {
                // With no mappings, each reader field is matched to a table column by name,
                // ignoring case.
                var count = reader.FieldCount;
                source = new int[count];
                target = new int[count];
                // Stays true only while every field so far has matched; after the first miss the
                // remaining fields are not looked up and the whole mapping falls back to position.
                // Example: fields Id, Name against columns id, name, created map to 0 and 1 by
                // name, while Id, Label map to 0 and 1 by position.
                var byName = true;
                for (var i = 0; i < count; i++)
                {
                    source[i] = i;
                    target[i] = byName ? FindColumn(bulk, reader.GetName(i)) : -1;
                    byName = target[i] >= 0;
                }
                if (!byName)
                {
                    // The positional fallback needs a column for every field, so four reader
                    // fields against a three-column table throw here.
                    if (count > columns.Count)
                        throw ProviderErrors.Create(
                            EngineMessages.BulkCopyColumnCountMismatch, reader.FieldCount, bulk.TableName, columns.Count);
                    for (var i = 0; i < count; i++) target[i] = i;
                }
            }
            else
            {
                source = new int[owner.ColumnMappings.Count];
                target = new int[owner.ColumnMappings.Count];
                for (var i = 0; i < owner.ColumnMappings.Count; i++)
                {
                    source[i] = SourceOrdinal(reader, owner.ColumnMappings[i]);
                    target[i] = TargetOrdinal(bulk, owner.ColumnMappings[i]);
                }
            }

            // Holds for both mapping modes: a target that is a generated column stops the copy
            // before any row is added.
            foreach (var ordinal in target)
                if (columns[ordinal].IsGenerated)
                    throw ProviderErrors.Create(EngineMessages.BulkCopyGeneratedColumn, columns[ordinal].Name);
            _source = source;
            _target = target;
            _buffer = new object?[reader.FieldCount];
            _values = new DravonixValue[target.Length];
        }

        public void AddRow(IDataReader reader, BulkInsert bulk)
        {
            // Reads every field of the current row at once; _source then picks out only the mapped
            // ones.
            reader.GetValues(_buffer);
            for (var i = 0; i < _values.Length; i++)
                _values[i] = ParameterValues.FromObject(_buffer[_source[i]]);
            // _target tells the bulk insert which table column each value in _values belongs to.
            bulk.Add(_values, _target);
            Total++;
        }

        private static int FindColumn(BulkInsert bulk, string name)
        {
            var columns = bulk.Columns;
            for (var i = 0; i < columns.Count; i++)
                if (string.Equals(columns[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static int SourceOrdinal(IDataReader reader, TalleLinBulkCopyColumnMapping mapping)
        {
            // A name takes precedence over the ordinal when both are set.
            if (mapping.SourceColumn is { } name)
            {
                for (var i = 0; i < reader.FieldCount; i++)
                    if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
                throw ProviderErrors.Create(EngineMessages.BulkCopySourceColumnNotFound, name);
            }
            // Still -1 here means the mapping has neither a name nor an ordinal.
            if (mapping.SourceOrdinal < 0)
                throw ProviderErrors.InvalidOperation(EngineMessages.BulkCopyMappingIncomplete);
            if (mapping.SourceOrdinal >= reader.FieldCount)
                throw ProviderErrors.Create(EngineMessages.BulkCopySourceColumnNotFound, mapping.SourceOrdinal);
            return mapping.SourceOrdinal;
        }

        private static int TargetOrdinal(BulkInsert bulk, TalleLinBulkCopyColumnMapping mapping)
        {
            // Same rule on the destination side: a name wins over the ordinal.
            if (mapping.DestinationColumn is { } name)
            {
                var ordinal = FindColumn(bulk, name);
                if (ordinal < 0)
                    throw ProviderErrors.Create(
                        EngineMessages.BulkCopyColumnNotFound, name, bulk.TableName);
                return ordinal;
            }
            if (mapping.DestinationOrdinal < 0)
                throw ProviderErrors.InvalidOperation(EngineMessages.BulkCopyMappingIncomplete);
            if (mapping.DestinationOrdinal >= bulk.Columns.Count)
                throw ProviderErrors.Create(
                    EngineMessages.BulkCopyColumnNotFound, mapping.DestinationOrdinal, bulk.TableName);
            return mapping.DestinationOrdinal;
        }
    }
}

/// <summary>Maps one source column to a destination column by name and/or ordinal.</summary>
public sealed class TalleLinBulkCopyColumnMapping
{
    public TalleLinBulkCopyColumnMapping()
    {
    }

    public TalleLinBulkCopyColumnMapping(string sourceColumn, string destinationColumn)
    {
        SourceColumn = sourceColumn;
        DestinationColumn = destinationColumn;
    }

    public TalleLinBulkCopyColumnMapping(int sourceOrdinal, int destinationOrdinal)
    {
        SourceOrdinal = sourceOrdinal;
        DestinationOrdinal = destinationOrdinal;
    }

    public TalleLinBulkCopyColumnMapping(int sourceOrdinal, string destinationColumn)
    {
        SourceOrdinal = sourceOrdinal;
        DestinationColumn = destinationColumn;
    }

    public TalleLinBulkCopyColumnMapping(string sourceColumn, int destinationOrdinal)
    {
        SourceColumn = sourceColumn;
        DestinationOrdinal = destinationOrdinal;
    }

    public string? SourceColumn { get; set; }
    public string? DestinationColumn { get; set; }
    /// <summary>
    /// -1 marks an ordinal as unset; Resolve rejects a mapping that has neither a name nor an
    /// ordinal.
    /// </summary>
    public int SourceOrdinal { get; set; } = -1;
    public int DestinationOrdinal { get; set; } = -1;
}

/// <summary>Explicit source-to-destination mappings. When empty, columns are matched
/// by name, or by position when the names don't all match.</summary>
public sealed class TalleLinBulkCopyColumnMappingCollection :
    System.Collections.ObjectModel.Collection<TalleLinBulkCopyColumnMapping>
{
    internal TalleLinBulkCopyColumnMappingCollection()
    {
    }

    public TalleLinBulkCopyColumnMapping Add(string sourceColumn, string destinationColumn) =>
        AddMapping(new TalleLinBulkCopyColumnMapping(sourceColumn, destinationColumn));

    public TalleLinBulkCopyColumnMapping Add(int sourceOrdinal, int destinationOrdinal) =>
        AddMapping(new TalleLinBulkCopyColumnMapping(sourceOrdinal, destinationOrdinal));

    public TalleLinBulkCopyColumnMapping Add(int sourceOrdinal, string destinationColumn) =>
        AddMapping(new TalleLinBulkCopyColumnMapping(sourceOrdinal, destinationColumn));

    public TalleLinBulkCopyColumnMapping Add(string sourceColumn, int destinationOrdinal) =>
        AddMapping(new TalleLinBulkCopyColumnMapping(sourceColumn, destinationOrdinal));

    protected override void InsertItem(int index, TalleLinBulkCopyColumnMapping item)
    {
        // Collection<T>.Add goes through InsertItem, so null mappings are rejected on every add
        // path.
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
    }

    protected override void SetItem(int index, TalleLinBulkCopyColumnMapping item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.SetItem(index, item);
    }

    private TalleLinBulkCopyColumnMapping AddMapping(TalleLinBulkCopyColumnMapping mapping)
    {
        // The new mapping is returned so the caller can set more properties on it.
        base.Add(mapping);
        return mapping;
    }
}
