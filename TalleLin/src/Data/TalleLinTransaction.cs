/*
 * The connection's explicit transaction. Commit, Rollback and the savepoint calls go to the
 * session; Commit or Rollback ends the transaction and clears it from the connection, and Dispose
 * rolls back one that is still open. Once ended, also by SQL COMMIT or ROLLBACK in a command, every
 * call throws TransactionCompleted.
 */
using System.Data;
using System.Data.Common;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Data;

/// <summary>A transaction on a <see cref="TalleLinConnection"/>, begun by BeginTransaction.</summary>
public sealed class TalleLinTransaction : DbTransaction
{
    /// <summary>
    /// Null once the transaction has ended.
    /// </summary>
    private TalleLinConnection? _connection;
    private readonly IsolationLevel _isolationLevel;

    internal TalleLinTransaction(TalleLinConnection connection, IsolationLevel isolationLevel)
    {
        _connection = connection;
        _isolationLevel = isolationLevel;
    }

    public override IsolationLevel IsolationLevel => _isolationLevel;

    protected override DbConnection? DbConnection => _connection;

    public override void Commit()
    {
        var session = Active();
        try { session.CommitTransaction(); }
        catch (EngineException exception) { throw ExceptionTranslator.Translate(exception); }
        // A failed commit has rolled everything back, so the transaction is over either way.
        finally { End(); }
    }

    public override async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        var session = Active();
        try { await session.CommitTransactionAsync(cancellationToken).ConfigureAwait(false); }
        catch (EngineException exception) { throw ExceptionTranslator.Translate(exception); }
        finally { End(); }
    }

    public override void Rollback()
    {
        var session = Active();
        try { session.RollbackTransaction(); }
        catch (EngineException exception) { throw ExceptionTranslator.Translate(exception); }
        finally { End(); }
    }

    public override void Save(string savepointName) => Run(session => session.Savepoint(savepointName));

    /// <summary>Undoes the work after the savepoint; the savepoint stays open.</summary>
    public override void Rollback(string savepointName) => Run(session => session.RollbackToSavepoint(savepointName));

    public override void Release(string savepointName) => Run(session => session.ReleaseSavepoint(savepointName));

    protected override void Dispose(bool disposing)
    {
        if (disposing && _connection is { } connection)
        {
            try
            {
                if (connection.Session.InTransaction) connection.Session.RollbackTransaction();
            }
            catch (EngineException exception) { throw ExceptionTranslator.Translate(exception); }
            finally { End(); }
        }
        base.Dispose(disposing);
    }

    private void Run(Action<DravonixSession> action)
    {
        var session = Active();
        try { action(session); }
        catch (EngineException exception) { throw ExceptionTranslator.Translate(exception); }
    }

    /// <summary>
    /// The session, while its explicit transaction is still the one this object began; a SQL COMMIT
    /// or ROLLBACK run through a command ends it without this object, which then ends as well.
    /// </summary>
    private DravonixSession Active()
    {
        if (_connection is { } connection && connection.Session.InTransaction) return connection.Session;
        End();
        throw ProviderErrors.InvalidOperation(EngineMessages.TransactionCompleted);
    }

    private void End()
    {
        if (_connection is { } connection && ReferenceEquals(connection.Transaction, this)) connection.Transaction = null;
        _connection = null;
    }
}
