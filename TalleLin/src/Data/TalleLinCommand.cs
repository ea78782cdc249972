/*
 * Runs SQL text against an open TalleLin connection. Start checks the connection and transaction,
 * prepares the script through the session cache, fills parameter values into a name-keyed
 * dictionary, and builds the token that carries both the timeout and the caller's cancellation.
 * The reader built from these does the execution, and the non-query and scalar calls are loops
 * over that reader. One timeout source is reused across executions and is stopped by Finished when
 * the reader is done; Translate turns its cancellation into a timeout error.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;

namespace TalleLin.Data;

/// <summary>TalleLin command. Only text commands are supported; SQL text is prepared and
/// cached on the connection's session.</summary>
public sealed class TalleLinCommand : DbCommand
{
    private readonly TalleLinParameterCollection _parameters = new();
    /// <summary>
    /// Parameter values keyed by name, ignoring case; refilled from _parameters on each execution
    /// and shared with the reader.
    /// </summary>
    private readonly Dictionary<string, DravonixValue> _values = new(StringComparer.OrdinalIgnoreCase);
    private TalleLinConnection? _connection;
    private string _commandText = string.Empty;
    private int _timeout = 30;
    /// <summary>
    /// Timer for CommandTimeout, kept between executions and reset rather than recreated when
    /// possible.
    /// </summary>
    private CancellationTokenSource? _timeoutSource;
    /// <summary>
    /// Joins the caller's token with the timer, when there is one. It is the source Cancel acts
    /// on; Start sets it and Finished clears it.
    /// </summary>
    private CancellationTokenSource? _linked;

    public TalleLinCommand()
    {
    }

    public TalleLinCommand(string commandText)
    {
        CommandText = commandText;
    }

    public TalleLinCommand(string commandText, TalleLinConnection? connection)
    {
        CommandText = commandText;
        Connection = connection;
        // The connection's timeout is taken only here; assigning Connection later keeps the
        // current timeout.
        if (connection is not null) _timeout = connection.DefaultTimeout;
    }

    public override string CommandText
    {
        get => _commandText;
        // Null is stored as empty, which RequireText then rejects.
        [param: AllowNull] set => _commandText = value ?? string.Empty;
    }

    public override int CommandTimeout
    {
        get => _timeout;
        // Zero is allowed and means no execution limit in Start.
        set => _timeout = value >= 0
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), EngineMessages.CommandTimeoutInvalid);
    }

    public override CommandType CommandType
    {
        get => CommandType.Text;
        set
        {
            // Setting Text is accepted and changes nothing.
            if (value != CommandType.Text) throw new NotSupportedException(value.ToString());
        }
    }

    public new TalleLinConnection? Connection
    {
        get => _connection;
        set => _connection = value;
    }

    public new TalleLinTransaction? Transaction { get; set; }

    public new TalleLinParameterCollection Parameters => _parameters;

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.None;

    protected override DbConnection? DbConnection
    {
        get => _connection;
        set => _connection = (TalleLinConnection?)value;
    }

    protected override DbParameterCollection DbParameterCollection => _parameters;

    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (TalleLinTransaction?)value;
    }

    /// <summary>
    /// Once Finished has cleared _linked, this does nothing.
    /// </summary>
    public override void Cancel() => _linked?.Cancel();

    public override int ExecuteNonQuery()
    {
        using var reader = ExecuteReader();
        // Reads every row of every result so that all statements in the script run before
        // RecordsAffected is taken.
        do { } while (reader.Read() || reader.NextResult());
        reader.Close();
        return reader.RecordsAffected;
    }

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        var reader = (TalleLinDataReader)await ExecuteDbDataReaderAsync(
            CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        await using var _ = reader.ConfigureAwait(false);
        do { } while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
                      await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));
        await reader.CloseAsync().ConfigureAwait(false);
        return reader.RecordsAffected;
    }

    public override object? ExecuteScalar()
    {
        using var reader = ExecuteReader();
        // First column of the first row; null, not DBNull, when there are no rows or no columns.
        return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
    }

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        var reader = (TalleLinDataReader)await ExecuteDbDataReaderAsync(
            CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        await using var _ = reader.ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) && reader.FieldCount > 0
            ? reader.GetValue(0)
            : null;
    }

    public new TalleLinDataReader ExecuteReader() =>
        (TalleLinDataReader)ExecuteDbDataReader(CommandBehavior.Default);

    public new TalleLinDataReader ExecuteReader(CommandBehavior behavior) =>
        (TalleLinDataReader)ExecuteDbDataReader(behavior);

    /// <summary>Parses and caches the entire command text on the connection, without
    /// executing it.</summary>
    public override void Prepare()
    {
        var connection = CheckConnection();
        // Engine errors are translated; the parsed script is cached on the session, where Start's
        // own Prepare call can find it.
        try { connection.Session.Prepare(RequireText()); }
        catch (EngineException exception) { throw ExceptionTranslator.Translate(exception); }
    }

    protected override DbParameter CreateDbParameter() => new TalleLinParameter();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var (connection, script, token) = Start(CancellationToken.None);
        var scope = CommandScope.Start(_commandText, connection);
        // From here the reader holds the token and the command scope.
        var reader = new TalleLinDataReader(this, connection, script, _values, behavior, token, scope);
        try
        {
            reader.Start();
        }
        catch (Exception exception)
        {
            // The reader is told of the failure before the error is translated and thrown.
            reader.Fail(exception);
            throw Translate(exception);
        }
        return reader;
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken)
    {
        var (connection, script, token) = Start(cancellationToken);
        var scope = CommandScope.Start(_commandText, connection);
        var reader = new TalleLinDataReader(this, connection, script, _values, behavior, token, scope);
        try
        {
            await reader.StartAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            reader.Fail(exception);
            throw Translate(exception);
        }
        return reader;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the timer is disposed here; _linked is disposed by Finished or by the next
            // Start.
            _timeoutSource?.Dispose();
            _timeoutSource = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>Stops execution-limit tracking when the reader reaches a terminal state.</summary>
    internal void Finished()
    {
        _linked?.Dispose();
        _linked = null;
        // Moves the timer out to never, so it cannot fire after the reader ends and TryReset can
        // reuse the source on the next run.
        _timeoutSource?.CancelAfter(Timeout.InfiniteTimeSpan);
    }

    internal Exception Translate(Exception exception)
    {
        // Any cancellation after the timer has fired counts as a timeout, even when the caller
        // also cancelled.
        if (exception is OperationCanceledException && _timeoutSource?.IsCancellationRequested == true)
            return ProviderErrors.Create(EngineMessages.CommandTimedOut, _timeout);
        return ProviderErrors.Translate(exception);
    }

    private (TalleLinConnection Connection, CachedScript Script, CancellationToken Token) Start(
        CancellationToken cancellationToken)
    {
        var connection = CheckConnection();
        // A transaction set on the command must be the connection's current one.
        if (Transaction is not null && !ReferenceEquals(Transaction, connection.Transaction))
            throw ProviderErrors.InvalidOperation(EngineMessages.CommandTransactionMismatch);
        CachedScript script;
        try
        {
            script = connection.Session.Prepare(RequireText());
            // Parameter values are filled into _values before the reader is built, so the reader
            // sees this call's values.
            _parameters.Fill(_values);
        }
        catch (EngineException exception)
        {
            throw ExceptionTranslator.Translate(exception);
        }
        var timer = CancellationToken.None;
        if (_timeout > 0)
        {
            // TryReset fails once the source has been cancelled, for example after a previous
            // timeout; a fresh source then replaces it.
            if (_timeoutSource is null || !_timeoutSource.TryReset())
            {
                _timeoutSource?.Dispose();
                _timeoutSource = new CancellationTokenSource();
            }
            // Example: CommandTimeout 30 arms the timer for 30 seconds from this call.
            _timeoutSource.CancelAfter(TimeSpan.FromSeconds(_timeout));
            timer = _timeoutSource.Token;
        }
        // Cancel acts on a linked source of its own, also with no time limit, so a cancel is not
        // taken for the timer firing.
        _linked?.Dispose();
        _linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer);
        return (connection, script, _linked.Token);
    }

    private TalleLinConnection CheckConnection()
    {
        if (_connection is not { } connection)
            throw ProviderErrors.InvalidOperation(EngineMessages.CommandConnectionRequired);
        if (connection.State != ConnectionState.Open)
            throw ProviderErrors.InvalidOperation(EngineMessages.ConnectionNotOpen);
        return connection;
    }

    private string RequireText()
    {
        // Whitespace-only text is rejected as well as empty text.
        if (string.IsNullOrWhiteSpace(_commandText))
            throw ProviderErrors.InvalidOperation(EngineMessages.CommandTextRequired);
        return _commandText;
    }
}
