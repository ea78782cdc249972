/*
 * Keeps the coordinator's records as small UTF-8 text files, each written with a forced disk
 * flush. A super-journal is named after the first database plus a random GUID, and holds a magic
 * line and then one database path per line. Each database's marker holds a magic line, the journal
 * path, the WAL's two salts and its frame count. Recover and CleanUp both read markers through
 * TryReadMarker. A journal is deleted only when none of the databases it lists still has a marker
 * naming it.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TalleLin.Storage;

namespace TalleLin.Transactions;

// Atomic commit across several databases (and their attached file sets). The coordinator
// first drives every database through two-phase commit - each one's WAL is durable with a
// checkpoint-blocking hold from then on - and only then writes a durable super-journal
// naming them. A per-database marker, written at the end of that database's own
// checkpoint, lets the journal be deleted once all of them landed; if the process dies
// part-way, recovery finds the stale marker, verifies it belongs to a still-present
// journal, and trims the WAL of the database it names back to the frames the marker records.
static class SuperJournal
{
    const string Magic = "ORIONSUPERJOURNAL 1";
    const string MarkerMagic = "ORIONSUPERMARK 1";

    public static string MarkerPath(string database) => database + "-super";

    public static string Create(IReadOnlyList<string> databases)
    {
        // Indexing the first entry requires a non-empty list; the GUID gives each journal its own
        // name.
        var journal = databases[0] + "-mj-" + Guid.NewGuid().ToString("N");
        var sb = new StringBuilder();
        sb.Append(Magic).Append('\n');
        foreach (var database in databases)
            sb.Append(database).Append('\n');
        WriteDurable(journal, sb.ToString());
        return journal;
    }

    public static void WriteMarker(string database, string superJournal, (uint Salt1, uint Salt2, uint Frames) wal)
    {
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{MarkerMagic}\n{superJournal}\n{wal.Salt1}\n{wal.Salt2}\n{wal.Frames}\n");
        WriteDurable(MarkerPath(database), text);
    }

    public static void DeleteMarker(string database)
    {
        try { File.Delete(MarkerPath(database)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Resolves a stale marker left behind by an interrupted multi-database checkpoint. The
    // marker is only honoured when its journal still exists: that is what proves the commit
    // decision was made durable. Returns the recovery result for the WAL, possibly trimmed back.
    public static WalRecovery? Recover(string database, IStorageBackend wal, WalRecovery? recovery, bool readOnly)
    {
        if (!TryReadMarker(database, out var superJournal, out var salt1, out var salt2, out var frames))
            return recovery;
        // Trimming needs the journal to still exist and the salts to match; after a WAL reset the
        // salts differ, and the marker's frame count no longer describes this log.
        if (recovery is not null && File.Exists(superJournal)
            && recovery.Salt1 == salt1 && recovery.Salt2 == salt2
            && recovery.FramePages.Count > frames)
        {
            // The WAL holds more frames than the marker recorded: cut it back to them,
            // only in memory when the files must not be changed.
            if (readOnly)
                recovery = Trim(recovery, frames);
            else
            {
                // Truncates to the end of the recorded frame, using the header and frame-header
                // sizes: three frames of 4096-byte pages end at 32 + 3 * 4120 = 12392.
                wal.SetLength(32 + frames * (long)(24 + recovery.PageSize));
                wal.Flush(durable: true);
                // Re-scanned so the frame index and commit list match the shortened file.
                recovery = Wal.Recover(wal);
            }
        }
        // A read-only open leaves the marker and journal in place.
        if (!readOnly)
        {
            DeleteMarker(database);
            CleanUp(superJournal);
        }
        return recovery;
    }

    public static void CleanUp(string superJournal)
    {
        try
        {
            if (!File.Exists(superJournal))
                return;
            var lines = File.ReadAllLines(superJournal, Encoding.UTF8);
            // Starts after the magic line; any listed database that still holds a marker for this
            // journal keeps the journal alive.
            for (var i = 1; i < lines.Length; i++)
                if (lines[i].Length > 0 && TryReadMarker(lines[i], out var marked, out _, out _, out _)
                    && string.Equals(marked, superJournal, StringComparison.Ordinal))
                    return;
            File.Delete(superJournal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Keeps the first frames page entries and each commit whose cumulative frame count ends at or
    /// before that point.
    /// </summary>
    static WalRecovery Trim(WalRecovery recovery, uint frames)
    {
        var trimmed = new WalRecovery
        {
            PageSize = recovery.PageSize,
            Salt1 = recovery.Salt1,
            Salt2 = recovery.Salt2,
            Sequence = recovery.Sequence,
            Checksum = recovery.Checksum,
        };
        for (var i = 0; i < frames; i++)
            trimmed.FramePages.Add(recovery.FramePages[i]);
        foreach (var commit in recovery.Commits)
            if (commit.Item1 <= frames)
                trimmed.Commits.Add(commit);
        return trimmed;
    }

    static bool TryReadMarker(string database, out string superJournal, out uint salt1, out uint salt2, out uint frames)
    {
        superJournal = string.Empty;
        salt1 = salt2 = frames = 0;
        string path = MarkerPath(database);
        string[] lines;
        try
        {
            if (!File.Exists(path))
                return false;
            lines = File.ReadAllLines(path, Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        // NumberStyles.None accepts plain digits only, so a sign, a space or a fraction rejects
        // the marker.
        if (lines.Length < 5 || lines[0] != MarkerMagic
            || !uint.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out salt1)
            || !uint.TryParse(lines[3], NumberStyles.None, CultureInfo.InvariantCulture, out salt2)
            || !uint.TryParse(lines[4], NumberStyles.None, CultureInfo.InvariantCulture, out frames))
            return false;
        superJournal = lines[1];
        return true;
    }

    static void WriteDurable(string path, string text)
    {
        // FileMode.Create truncates an existing file, so rewriting a marker replaces it whole.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = Encoding.UTF8.GetBytes(text);
        file.Write(buffer);
        file.Flush(flushToDisk: true);
    }
}
