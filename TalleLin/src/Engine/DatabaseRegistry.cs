/*
 * Keeps one shared database instance per normalized file path or memory name, with a reference
 * count of handles. Acquire returns the existing instance and raises its count, or opens a new one
 * and registers it. Release lowers the count and closes the database at zero. Every access to the
 * map happens under _lock. The shared registry also closes every database still open when the
 * process exits. Metric totals are read from here at collection time.
 */
using System.IO;
using TalleLin.Resources;

namespace TalleLin.Engine;

/// <summary>
/// The open databases in the process, one per file.
/// </summary>
internal sealed class DatabaseRegistry
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _open = new(PathComparer);

    public static DatabaseRegistry Shared { get; } = CreateShared();
    /// <summary>
    /// Paths compare case-insensitively on Windows and macOS, and ordinally elsewhere.
    /// </summary>
    public static StringComparer PathComparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// The prefix keeps in-memory keys apart from normalized file paths in the same map.
    /// </summary>
    private const string MemoryPrefix = "memory:";

    /// <summary>Databases currently open.</summary>
    public int Count
    {
        get { lock (_lock) return _open.Count; }
    }

    /// <summary>Is a database open over this path?</summary>
    public bool IsOpen(string path)
    {
        var full = NormalizePath(path);
        lock (_lock)
            return _open.ContainsKey(full);
    }

    /// <summary>The absolute path without a trailing separator, as used for the registry key.</summary>
    public static string NormalizePath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>The single open database for this path, creating it if there is none.</summary>
    /// <exception cref="EngineException">The file is already open read-only and a writable open was requested.</exception>
    public DravonixDatabase Acquire(string path, DravonixOptions options)
    {
        // Relative paths resolve against the current directory, and a trailing separator is
        // removed, so different spellings of one file share a key.
        var key = NormalizePath(path);
        lock (_lock)
        {
            if (TryReuse(key, options, out var existing))
                return existing;

            // The open runs while the lock is held, so a concurrent Acquire for the same path
            // waits and then reuses this instance.
            var database = DravonixDatabase.OpenFile(key, options, this);
            _open.Add(key, new Entry(database));
            return database;
        }
    }

    /// <summary>The async form. The open itself runs outside the lock.</summary>
    public async ValueTask<DravonixDatabase> AcquireAsync(string path, DravonixOptions options, CancellationToken cancellationToken)
    {
        var fullPath = NormalizePath(path);
        lock (_lock)
        {
            if (TryReuse(fullPath, options, out var existing))
                return existing;
        }
        // The lock is not held here, so other acquires and releases can proceed during the open.
        var database = await DravonixDatabase.OpenFileAsync(fullPath, options, this, cancellationToken).ConfigureAwait(false);
        DravonixDatabase reusable;
        lock (_lock)
        {
            // Another acquire may have registered this path while the open ran.
            bool reused;
            try { reused = TryReuse(fullPath, options, out reusable); }
            catch
            {
                database.Close();
                throw;
            }
            if (!reused)
            {
                _open.Add(fullPath, new Entry(database));
                return database;
            }
        }
        database.Close();
        return reusable;
    }

    /// <summary>The in-memory database for a name.</summary>
    public DravonixDatabase AcquireMemory(string name, DravonixOptions options)
    {
        var key = MemoryPrefix + name;
        lock (_lock)
        {
            if (TryReuse(key, options, out var existing))
                return existing;

            var database = DravonixDatabase.OpenMemory(options, this, key);
            _open.Add(key, new Entry(database));
            return database;
        }
    }

    /// <summary>Called when a handle closes. The last one closes the database too.</summary>
    public void Release(DravonixDatabase database)
    {
        lock (_lock)
        {
            // A database that is not registered, or that has been replaced by another instance
            // under its path, is ignored.
            if (!_open.TryGetValue(database.Path, out var entry) || !ReferenceEquals(entry.Database, database))
                return;

            // Only the last release removes the entry and closes the database, both while the lock
            // is still held.
            if (--entry.References > 0)
                return;

            _open.Remove(database.Path);
            database.Close();
        }
    }

    /// <summary>Drop a database that was closed without being released, so the registry does not close it again.</summary>
    internal void Forget(DravonixDatabase database)
    {
        lock (_lock)
        {
            if (_open.TryGetValue(database.Path, out var entry) && ReferenceEquals(entry.Database, database))
                _open.Remove(database.Path);
        }
    }

    /// <summary>Page-cache hits, misses and WAL occupancy summed over every open database.</summary>
    internal (long Hits, long Misses, long WalFrames) Totals()
    {
        long hits = 0, misses = 0, frames = 0;
        lock (_lock)
            foreach (var entry in _open.Values)
            {
                // Closed databases still in the map add nothing to the totals.
                if (entry.Database.IsClosed) continue;
                var cache = entry.Database.Store.SharedCache;
                hits += cache.Hits;
                misses += cache.Misses;
                frames += entry.Database.Store.WalFrameCount;
            }
        return (hits, misses, frames);
    }

    /// <summary>Close every open database - process shutdown.</summary>
    public void CloseAll()
    {
        lock (_lock)
        {
            foreach (var entry in _open.Values)
            {
                // These failures are ignored so one bad file does not stop the rest from closing.
                // The map is cleared either way.
                try { entry.Database.Close(); }
                catch (Exception exception) when (exception is IOException or EngineException or UnauthorizedAccessException) { }
            }
            _open.Clear();
        }
    }

    private static DatabaseRegistry CreateShared()
    {
        var registry = new DatabaseRegistry();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => registry.CloseAll();
        return registry;
    }

    /// <summary>Reuse an entry for the same key, or refuse - the lock is already held by the caller.</summary>
    private bool TryReuse(string key, DravonixOptions options, out DravonixDatabase database)
    {
        if (_open.TryGetValue(key, out var entry))
        {
            // A read-only instance cannot serve a writable request, but a writable instance can
            // serve a read-only one.
            if (entry.Database.IsReadOnly && !options.ReadOnly)
                throw EngineException.General(EngineMessages.DatabaseOpenedReadOnly, key);
            // The password is checked before the count is raised, so a failed check leaves the
            // reference count unchanged.
            entry.Database.Store.ValidatePassword(options.Password);
            entry.References++;
            database = entry.Database;
            return true;
        }
        database = null!;
        return false;
    }

    private sealed class Entry(DravonixDatabase database)
    {
        public DravonixDatabase Database { get; } = database;
        /// <summary>
        /// Starts at 1 for the caller whose acquire opened the database.
        /// </summary>
        public int References { get; set; } = 1;
    }
}
