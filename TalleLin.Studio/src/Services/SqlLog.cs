/*
 * Keeps one process-wide list of executed SQL text, shared across threads and capped at MaxEntries
 * with the oldest dropped first, and raises Changed after every addition or clear. Statements
 * arrive either as text or as a DbCommand, whose parameters are appended as a trailing comment
 * with secret-looking ones masked. Entries hands out copies taken under the lock, and Script turns
 * any sequence of entries into a replayable script.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// Every statement the studio sends to the database, for replay and debugging.
/// Shared across all connections: one run log for the whole application.
/// </summary>
public sealed class SqlLog
{
    /// <summary>
    /// Cap on kept entries; once it is reached, each addition drops the oldest.
    /// </summary>
    public const int MaxEntries = 2000;

    public event EventHandler? Changed;

    public static SqlLog Shared { get; } = new();

    readonly List<SqlLogEntry> _entries = new();
    readonly Lock _lock = new();

    public int Count
    {
        get { using (_lock.EnterScope()) return _entries.Count; }
    }

    public void Add(SqlLogSource source, string database, string sql)
    {
        // Blank or whitespace-only text is dropped without raising Changed.
        if (string.IsNullOrWhiteSpace(sql))
            return;
        using (_lock.EnterScope())
        {
            _entries.Add(new(DateTime.Now, source, database, sql.Trim()));
            // Trimming happens inside the lock, so the 2001st entry removes index 0 before any
            // reader can see a count of 2001.
            if (_entries.Count > MaxEntries)
                _entries.RemoveRange(0, _entries.Count - MaxEntries);
        }
        // Raised after the lock is released, on whichever thread made the call.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The statement as sent, with its parameters inlined as comments.</summary>
    public void Add(SqlLogSource source, string database, DbCommand command)
    {
        if (command.Parameters.Count == 0)
        {
            Add(source, database, command.CommandText);
            return;
        }
        var sb = new StringBuilder(command.CommandText.Trim()).Append(" /*");
        foreach (DbParameter parameter in command.Parameters)
        {
            // Masking goes by name only: any parameter whose name contains key or password in any
            // case, such as @key or @Password, is written as '***', and every other value appears
            // in the log.
            bool secret = parameter.ParameterName.Contains("key", StringComparison.OrdinalIgnoreCase)
                || parameter.ParameterName.Contains("password", StringComparison.OrdinalIgnoreCase);
            sb.Append(' ').Append(parameter.ParameterName).Append(" = ")
                .Append(secret ? "'***'" : parameter.Value is null or DBNull ? "NULL" : ValueText.Literal(parameter.Value));
        }
        Add(source, database, sb.Append(" */").ToString());
    }

    public List<SqlLogEntry> Entries(SqlLogSource? source = null)
    {
        using (_lock.EnterScope())
            return source is null ? [.. _entries] : _entries.FindAll(e => e.Source == source);
    }

    public void Clear()
    {
        using (_lock.EnterScope())
            _entries.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Replayable script: each statement preceded by a comment with its origin.</summary>
    public static string Script(IEnumerable<SqlLogEntry> entries)
    {
        var sb = new StringBuilder();
        foreach (SqlLogEntry entry in entries)
        {
            string sql = entry.Sql.TrimEnd();
            sb.Append("-- ").Append(entry.When.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append(' ').Append(entry.Source == SqlLogSource.User ? "user" : "studio")
                .Append(" · ").Append(entry.Database).AppendLine();
            // A missing terminating semicolon is added, so SELECT 1 is written as SELECT 1; and
            // followed by a blank line before the next header.
            sb.Append(sql).Append(sql.EndsWith(';') ? string.Empty : ";").AppendLine().AppendLine();
        }
        return sb.ToString();
    }
}
