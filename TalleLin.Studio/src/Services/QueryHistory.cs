/*
 * Keeps a newest-first list of submitted SQL for one database file. The list is loaded from a JSON
 * file by For and written back in full after every Add or Clear. Search filters the live Entries
 * list without changing it.
 */
namespace TalleLin.Studio.Services;

/// <param name="WhenUtc">When the query finished, UTC.</param>
/// <param name="Sql">The submitted text, trimmed.</param>
/// <param name="Failed">Whether the query reported an error.</param>
/// <param name="Milliseconds">How long the query took.</param>
public sealed record HistoryEntry(DateTime WhenUtc, string Sql, bool Failed, double Milliseconds);

/// <summary>
/// Per-database query history. Keyed by a hash of the full path rather than the file
/// name, so two databases with the same name in different folders keep separate histories.
/// </summary>
public sealed class QueryHistory
{
    public const int MaxEntries = 500;

    private readonly string _file;

    private QueryHistory(string file, List<HistoryEntry> entries)
    {
        _file = file;
        Entries = entries;
    }

    /// <summary>
    /// Newest first. Only Add and Clear save to disk, so changing this list directly leaves the
    /// file out of step until the next save.
    /// </summary>
    public List<HistoryEntry> Entries { get; }

    public static QueryHistory For(string databasePath)
    {
        // Upper-casing before hashing makes paths that differ only in case share one history; the
        // first 16 hex characters (8 bytes of the SHA-256) name the file.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(databasePath.ToUpperInvariant()))).Substring(0, 16);
        string file = Path.Combine("history", hash + ".json");
        Directory.CreateDirectory(Path.Combine(StudioPaths.Root, "history"));
        return new QueryHistory(file, JsonStore.Load<List<HistoryEntry>>(file));
    }

    public void Add(string sql, bool failed, double milliseconds)
    {
        sql = sql.Trim();
        if (sql.Length == 0)
        {
            return;
        }

        // Re-running a statement moves it to the top instead of adding a duplicate.
        Entries.RemoveAll(e => e.Sql == sql);
        Entries.Insert(0, new HistoryEntry(DateTime.UtcNow, sql, failed, milliseconds));
        if (Entries.Count > MaxEntries)
        {
            // Drops the oldest entries past MaxEntries from the end of the list.
            Entries.RemoveRange(MaxEntries, Entries.Count - MaxEntries);
        }

        JsonStore.Save(_file, Entries);
    }

    /// <summary>Filters as the user types in the history panel.</summary>
    public List<HistoryEntry> Search(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Returns a copy, so the caller cannot reorder or trim the history itself.
            return Entries.ToList();
        }

        var matches = new List<HistoryEntry>();
        foreach (HistoryEntry entry in Entries)
        {
            // A case-insensitive substring match anywhere in the statement.
            if (entry.Sql.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(entry);
            }
        }

        return matches;
    }

    public void Clear()
    {
        Entries.Clear();
        JsonStore.Save(_file, Entries);
    }
}
