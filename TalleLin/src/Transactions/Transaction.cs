/*
 * Owns a pager until Finish detaches and disposes it; every operation reaches the pager through
 * the Pager property, which throws once the transaction has ended. A commit is split into the
 * pager's commit step and a durability wait on its store. Finish runs between the two, so the
 * transaction ends even when committing throws. Savepoint names are kept in a list whose indexes
 * match the pager's savepoint stack.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Storage;

namespace TalleLin.Transactions;

// A unit of work against a pager, in the spirit of System.Data.Common.DbTransaction
// and Npgsql's NpgsqlTransaction: a write transaction mutates pages on a tracked
// timeline and must end in Commit or Rollback (Dispose rolls back if neither ran).
// A read-only transaction pins one committed snapshot for its whole lifetime.
sealed class Transaction : IDisposable
{
    Pager? _pager;
    readonly List<string> _savepoints = [];

    internal Transaction(Pager pager)
    {
        _pager = pager;
        IsReadOnly = pager.IsReadOnly;
    }

    public bool IsReadOnly { get; }

    // False once the transaction has ended; the connection uses this to drop its
    // current-transaction state after work that committed or rolled back on its own.
    public bool IsActive => _pager != null;

    public Pager Pager => _pager ?? throw Fail();

    public void Commit()
    {
        // The store is captured first because Finish clears the pager reference.
        var pager = Pager;
        var store = pager.Store;
        // Read-only commits keep position zero and write nothing.
        long position = 0;
        try
        {
            if (!IsReadOnly)
                position = pager.CommitNoWait();
        }
        finally
        {
            Finish();
        }
        store.WaitDurable(position);
    }

    public async ValueTask CommitAsync(CancellationToken cancellationToken = default)
    {
        var pager = Pager;
        var store = pager.Store;
        long position = 0;
        try
        {
            if (!IsReadOnly)
                position = await pager.CommitNoWaitAsync(cancellationToken).ConfigureAwait(false); // Finish() in finally: the transaction must not leak past a cancelled commit
        }
        finally
        {
            Finish();
        }
        store.WaitDurable(position);
    }

    // First phase of a cross-database commit: the transaction is fully decided and its WAL/
    // journal is durable, but not visible yet. The owner resolves it with either
    // CommitPrepared or AbortPrepared exactly once.
    internal PreparedCommit? Prepare() => IsReadOnly ? null : Pager.PrepareTwoPhase();

    internal void CommitPrepared(PreparedCommit? prepared)
    {
        var pager = Pager;
        try
        {
            // A null prepared commit, as returned for read-only transactions, only ends the
            // transaction.
            if (prepared is not null)
                pager.PublishTwoPhase(prepared);
        }
        finally
        {
            Finish();
        }
    }

    internal void AbortPrepared(PreparedCommit? prepared) => Pager.AbortTwoPhase(prepared);

    public void Rollback()
    {
        // Touching Pager throws on an ended transaction, so a second Rollback fails where a second
        // Dispose does nothing.
        _ = Pager;
        Finish();
    }

    // Savepoints nest like nested transactions: Save opens a named one, RollbackTo
    // undoes back to it (keeping it open), Release folds it into what came before.
    public void Save(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ThrowIfReadOnly();
        Pager.CreateSavepoint();
        _savepoints.Add(name);
    }

    public void Release(string name)
    {
        var index = Find(name);
        Pager.ReleaseSavepoint(index);
        // Drops the named savepoint and every inner one: with [a, b, c], releasing b leaves [a].
        _savepoints.RemoveRange(index, _savepoints.Count - index);
    }

    public void RollbackTo(string name)
    {
        var index = Find(name);
        Pager.RollbackToSavepoint(index);
        // Keeps the named savepoint open: with [a, b, c], rolling back to b leaves [a, b].
        _savepoints.RemoveRange(index + 1, _savepoints.Count - index - 1);
    }

    public void Dispose()
    {
        if (_pager is not null)
            Finish();
    }

    /// <summary>
    /// Returns an index into both the name list and the pager's savepoints; an unknown name throws.
    /// </summary>
    int Find(string name)
    {
        ThrowIfReadOnly();
        _ = Pager;
        // Innermost match wins; SQL names are case-insensitive.
        for (var i = _savepoints.Count - 1; i >= 0; i--)
            if (string.Equals(_savepoints[i], name, StringComparison.OrdinalIgnoreCase))
                return i;
        throw EngineException.General(EngineMessages.SavepointNotFound, name);
    }

    void ThrowIfReadOnly()
    {
        if (IsReadOnly)
            throw EngineException.General(EngineMessages.TransactionReadOnly);
    }

    void Finish()
    {
        // The reference is cleared before disposing, so Dispose and later calls see the
        // transaction as ended even if disposing the pager throws.
        var pager = _pager;
        _pager = null;
        _savepoints.Clear();
        pager?.Dispose();
    }

    static Exception Fail() => EngineException.General(EngineMessages.TransactionFinished);
}
