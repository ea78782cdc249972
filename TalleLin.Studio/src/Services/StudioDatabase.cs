using System.Data.Common;
using System.Globalization;
using TalleLin.Data;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// A database opened in the studio: one connection held for the document's life.
/// </summary>
public sealed class StudioDatabase : IDisposable
{
    /// <summary>
    /// Data source value for a database held only in memory; it has no file, so the file operations
    /// below skip it.
    /// </summary>
    public const string MemoryPath = ":memory:";

    /// <summary>Options the engine reports on its own, in the order shown.</summary>
    public static readonly string[] PragmaNames =
        [ "foreign_keys", "synchronous", "cache_size", "page_size", "page_count",
          "freelist_count", "schema_version" ];

    StudioDatabase(TalleLinConnection connection, string path, string? password)
    {
        Connection = connection;
        Path = path;
        Password = password;
    }

    public TalleLinConnection Connection { get; }
    public string Path { get; }
    public bool IsMemory => Path == MemoryPath;
    public bool IsEncrypted => !string.IsNullOrEmpty(Password);
    /// <summary>
    /// Null, never empty, when there is no key: Open and Rekey both map an empty password to null.
    /// </summary>
    internal string? Password { get; private set; }

    public string DisplayName => IsMemory ? MemoryPath : System.IO.Path.GetFileName(Path);

    public static StudioDatabase Open(string path, string? password,
        DatabaseOpenOptions? options = null)
    {
        var builder = new TalleLinConnectionStringBuilder { ["Data Source"] = path };
        // Without options, the connection string carries only the data source and the key.
        if (options is { } chosen)
        {
            builder.Synchronous = chosen.Synchronous;
            builder.CacheSize = chosen.CacheSize;
            builder.ForeignKeys = chosen.ForeignKeys;
        }
        if (!string.IsNullOrEmpty(password))
            builder["Password"] = password;
        var connection = new TalleLinConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            // Touch the file: a wrong key only shows when a page is decrypted.
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA page_size";
            command.ExecuteScalar();
        }
        catch
        {
            // Any failure in opening or in the first read disposes the connection before
            // rethrowing, so a wrong key leaves no connection open.
            connection.Dispose();
            throw;
        }
        // A relative path is made absolute against the current directory at open time; the memory
        // marker is kept as it is.
        return new StudioDatabase(connection, path == MemoryPath ? path : System.IO.Path.GetFullPath(path),
            string.IsNullOrEmpty(password) ? null : password);
    }

    /// <summary>Create a new database file, replacing one if it exists.</summary>
    public static StudioDatabase Create(string path, string? password,
        DatabaseOpenOptions? options = null)
    {
        // Both the file and its -wal companion are removed, so nothing of an earlier database at
        // that path is reopened.
        if (path != MemoryPath)
            foreach (string leftover in new[] { path, path + "-wal" })
                if (File.Exists(leftover))
                    File.Delete(leftover);
        return Open(path, password, options);
    }

    /// <summary>Execute a statement; returns the number of rows affected.</summary>
    public int Execute(string sql)
    {
        // The entry is added before execution, so a statement that then throws is still logged.
        SqlLog.Shared.Add(SqlLogSource.Studio, DisplayName, sql);
        return ExecuteUnlogged(sql);
    }

    /// <summary>
    /// Used where the caller logs something else or nothing, such as the rekey statement and the
    /// dump run by CopyTo.
    /// </summary>
    int ExecuteUnlogged(string sql)
    {
        using TalleLinCommand command = Connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteNonQuery();
    }

    public object? Scalar(string sql)
    {
        using TalleLinCommand command = Connection.CreateCommand();
        command.CommandText = sql;
        object? result = command.ExecuteScalar();
        // A DBNull value and a query with no rows both come back as null.
        return result is DBNull ? null : result;
    }

    /// <summary>Run a query and return all rows as strings.</summary>
    public List<string?[]> Rows(string sql)
    {
        var rows = new List<string?[]>();
        using TalleLinCommand command = Connection.CreateCommand();
        command.CommandText = sql;
        using TalleLinDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            var row = new string?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = ValueText.Plain(reader.GetValue(i));
            rows.Add(row);
        }
        return rows;
    }

    public List<(string Name, string Type)> ResultColumns(string sql)
    {
        using TalleLinCommand command = Connection.CreateCommand();
        command.CommandText = sql;
        using TalleLinDataReader reader = command.ExecuteReader();
        var columns = new List<(string, string)>(reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
            columns.Add((reader.GetName(i), reader.GetDataTypeName(i)));
        return columns;
    }

    public DatabaseSchema LoadSchema() => SchemaLoader.Load(this);

    /// <summary>The values PRAGMA reports for each of <see cref="PragmaNames"/>, one row each.</summary>
    public List<(string Option, string Value)> Pragmas()
    {
        var rows = new List<(string, string)>();
        foreach (string name in PragmaNames)
            rows.Add((name, Convert.ToString(Scalar("PRAGMA " + name),
                CultureInfo.InvariantCulture) ?? string.Empty));
        return rows;
    }

    /// <summary>
    /// Turn foreign-key enforcement on or off for this document.
    /// </summary>
    public void SetForeignKeys(bool on) =>
        Execute("PRAGMA foreign_keys = " + (on ? "ON" : "OFF"));

    /// <summary>
    /// A null or zero result reads as off, since Convert.ToInt64 maps null to 0.
    /// </summary>
    public bool ForeignKeysEnabled =>
        Convert.ToInt64(Scalar("PRAGMA foreign_keys"), CultureInfo.InvariantCulture) != 0;

    /// <summary>Attached databases, main and temp excluded.</summary>
    public List<(string Schema, string Path)> AttachedDatabases()
    {
        var attached = new List<(string, string)>();
        foreach (string?[] row in Rows("PRAGMA database_list"))
            if (row.Length > 2 && row[1] is { } schema && schema is not ("main" or "temp")
                && !string.IsNullOrEmpty(row[2]))
                attached.Add((schema, row[2]!));
        return attached;
    }

    public List<(string Option, string Value)> Info()
    {
        var rows = new List<(string, string)>();
        foreach (string?[] row in Rows("PRAGMA database_info"))
            rows.Add((row[0] ?? string.Empty, row[1] ?? string.Empty));
        // File sizes exist only for file-backed databases; a missing -wal file shows as 0 B.
        if (!IsMemory)
        {
            rows.Add(("file_size", Bytes(new FileInfo(Path).Length)));
            string wal = Path + "-wal";
            rows.Add(("wal_size", File.Exists(wal) ? Bytes(new FileInfo(wal).Length) : "0 B"));
        }
        rows.Add(("cache_size", Convert.ToString(Scalar("PRAGMA cache_size"), CultureInfo.InvariantCulture) ?? string.Empty));
        rows.Add(("synchronous", Convert.ToString(Scalar("PRAGMA synchronous"), CultureInfo.InvariantCulture) ?? string.Empty));
        return rows;
    }

    /// <summary>
    /// Group separators follow the current culture, so 1234567 becomes 1,234,567 B under en-US.
    /// </summary>
    static string Bytes(long bytes) => bytes.ToString("N0", CultureInfo.CurrentCulture) + " B";

    /// <summary>Write a consistent copy of the database to <paramref name="target"/>.</summary>
    public void Backup(string target)
    {
        // An existing target is deleted first, so the copy is written to a fresh path.
        if (File.Exists(target))
            File.Delete(target);
        // The CHECKPOINT goes through Execute and so is logged before the copy.
        Execute("CHECKPOINT");
        using TalleLinCommand command = Connection.CreateCommand();
        command.CommandText = "VACUUM INTO @file";
        command.Parameters.AddWithValue("@file", target);
        // The DbCommand overload logs the statement with the target path inlined as a comment.
        SqlLog.Shared.Add(SqlLogSource.Studio, DisplayName, command);
        command.ExecuteNonQuery();
    }

    /// <summary>The engine's own integrity check, one entry per row it reports.</summary>
    public List<string> IntegrityCheck()
    {
        var issues = new List<string>();
        foreach (string?[] row in Rows("PRAGMA integrity_check"))
            issues.Add(row[0] ?? string.Empty);
        return issues;
    }

    /// <summary>Referential integrity: the rows PRAGMA foreign_key_check reports.</summary>
    public List<string?[]> ForeignKeyCheck() => Rows("PRAGMA foreign_key_check");

    /// <summary>
    /// Change this database's passphrase in place, or remove it when
    /// <paramref name="password"/> is empty.
    /// </summary>
    public void Rekey(string password)
    {
        // Only a placeholder is logged: '' when the key is removed and '***' otherwise, while the
        // real statement runs through ExecuteUnlogged.
        SqlLog.Shared.Add(SqlLogSource.Studio, DisplayName,
            "PRAGMA rekey = " + (string.IsNullOrEmpty(password) ? "''" : "'***'"));
        ExecuteUnlogged("PRAGMA rekey = " + ValueText.Quote(password ?? string.Empty));
        // Updated only after the rekey statement returned, so a failure leaves Password and
        // IsEncrypted unchanged.
        Password = string.IsNullOrEmpty(password) ? null : password;
    }

    /// <summary>
    /// Write a copy of this database with a different passphrase, by running a
    /// dump of its SQL on the target's connection.
    /// </summary>
    public void CopyTo(string target, string? password)
    {
        // Clears the target the same way Create does, so Open below starts a new target file.
        foreach (string leftover in new[] { target, target + "-wal" })
            if (File.Exists(leftover))
                File.Delete(leftover);
        var sql = new StringWriter(CultureInfo.InvariantCulture);
        // The whole dump is built as one string in memory before the target is opened.
        Dumper.Dump(Connection, null, sql);
        using StudioDatabase other = Open(target, password);
        // Only a comment naming the target is logged, under this database's name, not the dump
        // itself.
        SqlLog.Shared.Add(SqlLogSource.Studio, DisplayName, "-- " + System.IO.Path.GetFileName(target) + ": .dump");
        // The entire dump runs as one command text, followed by CHECKPOINT on the target.
        other.ExecuteUnlogged(sql.ToString());
        other.ExecuteUnlogged("CHECKPOINT");
    }

    /// <summary>
    /// Attach another database file under <paramref name="alias"/>. The KEY
    /// clause is included only when a password is supplied.
    /// </summary>
    public void Attach(string path, string alias, string? password = null)
    {
        using TalleLinCommand command = Connection.CreateCommand();
        // The alias is spliced in through ValueText.Identifier because a name in the statement's
        // syntax cannot be a parameter; the path and key are bound as parameters.
        command.CommandText = "ATTACH DATABASE @file AS " + ValueText.Identifier(alias)
            + (string.IsNullOrEmpty(password) ? string.Empty : " KEY @key");
        command.Parameters.AddWithValue("@file", path);
        if (!string.IsNullOrEmpty(password))
            command.Parameters.AddWithValue("@key", password);
        // The key parameter is named @key, so the logging overload writes its value as '***'.
        SqlLog.Shared.Add(SqlLogSource.Studio, DisplayName, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Logged through Execute, like SetForeignKeys.
    /// </summary>
    public void Detach(string alias) => Execute("DETACH DATABASE " + ValueText.Identifier(alias));

    /// <summary>EXPLAIN <paramref name="sql"/> as a plan tree, one node per row the
    /// engine returns.</summary>
    public List<PlanNode> Explain(string sql)
    {
        var byId = new Dictionary<int, PlanNode>();
        var roots = new List<PlanNode>();
        using TalleLinCommand command = Connection.CreateCommand();
        // Trailing semicolons are removed after trimming, so "SELECT 1;\n" becomes SELECT 1 behind
        // the EXPLAIN prefix.
        command.CommandText = "EXPLAIN " + sql.Trim().TrimEnd(';');
        using TalleLinDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns 0, 1 and 2 are read as node id, parent id and detail text.
            var node = new PlanNode(reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2));
            byId[node.Id] = node;
            // A node is attached to its parent only if the parent's row came earlier; otherwise,
            // including when no row has that parent id, it becomes a root.
            if (byId.TryGetValue(node.Parent, out PlanNode? parent))
                parent.Children.Add(node);
            else
                roots.Add(node);
        }
        return roots;
    }

    /// <summary>ANALYZE output, or an empty list when this database predates the
    /// table or has never been analyzed.</summary>
    public List<IndexStatistic> Statistics()
    {
        var result = new List<IndexStatistic>();
        // Any SqlException from the query, such as one for a missing dravonix_stat table, ends in the
        // empty list rather than an error.
        try
        {
            // Rows come sorted by table and then by index; the index name may be null.
            foreach (string?[] row in Rows("SELECT tbl, idx, stat FROM dravonix_stat ORDER BY tbl, idx"))
                result.Add(new(row[0] ?? string.Empty, row[1], row[2] ?? string.Empty));
        }
        catch (SqlException)
        {
            // No statistics recorded.
        }
        return result;
    }

    public void Dispose() => Connection.Dispose();
}

/// <summary>
/// Where the studio keeps what is not part of any one database file.
/// TALLELIN_STUDIO_HOME moves all of it.
/// </summary>
public static class StudioPaths
{
    /// <summary>
    /// Set by UseRoot; when non-null it wins over TALLELIN_STUDIO_HOME.
    /// </summary>
    static string? _overrideRoot;

    public static string Root
    {
        get
        {
            // The order is the UseRoot override, then the environment variable, then an TalleLin
            // Studio folder under the user's application data; an empty variable counts as unset.
            string? root = _overrideRoot
                ?? Environment.GetEnvironmentVariable("TALLELIN_STUDIO_HOME");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "TalleLin Studio");
            // Created on every read, so callers may write into the returned folder directly;
            // CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// <summary>
    /// Applies to every later read of Root.
    /// </summary>
    internal static void UseRoot(string root) => _overrideRoot = root;
}

/// <summary>
/// Another database file kept attached to a project's database under its own alias.
/// </summary>
public sealed class ProjectAttachment
{
    /// <summary>
    /// Filled by StudioProject.Save from Path, relative to the project file's folder.
    /// </summary>
    public string? RelativePath { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
