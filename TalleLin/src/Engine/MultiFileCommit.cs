/*
 * Commits a transaction that touched several databases. Participants are split into file-backed
 * ones with uncommitted changes and all others. When more than one file changed, those files go
 * through a two-phase commit coordinated by a super-journal: each is marked and prepared, then the
 * journal is deleted, then each prepared commit is applied. Otherwise every participant commits
 * directly.
 */
using TalleLin.Storage;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>
/// What a committing transaction does when it wrote to more than one file, in one place,
/// for both the synchronous and the asynchronous commit path.
/// </summary>
internal static class MultiFileCommit
{
    /// <summary>
    /// AsyncLocal scopes the hook to the current async flow, so setting it does not affect
    /// concurrent commits.
    /// </summary>
    private static readonly AsyncLocal<Action<int>?> AfterPrepareHook = new();

    /// <summary>Called once per file after it is prepared and before the next one.</summary>
    internal static Action<int>? AfterPrepare { get => AfterPrepareHook.Value; set => AfterPrepareHook.Value = value; }

    /// <summary>Commit every participant; when several files changed, a failure undoes whatever was prepared.</summary>
    public static void Commit(IReadOnlyList<SessionDatabase> writers)
    {
        // Files with uncommitted changes go through the super-journal; the rest commit directly.
        List<SessionDatabase> files = [];
        List<SessionDatabase> direct = [];
        foreach (var participant in writers)
        {
            var pager = participant.Transaction.Pager;
            if (pager.Store.FilePath is not null && pager.HasUncommittedChanges)
                files.Add(participant);
            else
                direct.Add(participant);
        }
        if (files.Count > 1) CommitFiles(files);
        else direct.InsertRange(0, files);
        foreach (var participant in direct)
            participant.Transaction.Commit();
    }

    private static void CommitFiles(List<SessionDatabase> files)
    {
        var paths = new List<string>(files.Count);
        foreach (var participant in files)
            paths.Add(participant.Transaction.Pager.Store.FilePath!);

        // The super-journal listing every path exists before any file is marked or prepared.
        var superJournal = SuperJournal.Create(paths);
        var prepared = new List<(SessionDatabase Participant, PreparedCommit? Prep)>(files.Count);
        try
        {
            for (var index = 0; index < files.Count; index++)
            {
                var transaction = files[index].Transaction;
                // This file's marker goes first, then its prepared commit.
                SuperJournal.WriteMarker(paths[index], superJournal, transaction.Pager.Store.WalState);
                // The marker is written before Prepare, so any prepared file already points at the
                // super-journal.
                prepared.Add((files[index], transaction.Prepare()));
                AfterPrepare?.Invoke(index);
            }
            // The journal is deleted only after every file is prepared, and before any prepared
            // commit is applied.
            File.Delete(superJournal);
        }
        catch
        {
            // Undo runs in reverse order. If aborting one file fails with these errors, its marker
            // is left in place and the loop moves on.
            for (var undo = prepared.Count - 1; undo >= 0; undo--)
            {
                if (prepared[undo].Prep is { } preparedCommit)
                {
                    try { prepared[undo].Participant.Transaction.AbortPrepared(preparedCommit); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or EngineException) { continue; }
                }
                SuperJournal.DeleteMarker(paths[undo]);
            }
            SuperJournal.CleanUp(superJournal);
            throw;
        }
        // Each prepared commit is applied, then that file's marker is removed.
        for (var i = 0; i < prepared.Count; i++)
        {
            prepared[i].Participant.Transaction.CommitPrepared(prepared[i].Prep!);
            SuperJournal.DeleteMarker(paths[i]);
        }
    }
}
