/*
 * Wraps one PageStore, plus a lock file for on-disk databases, as a database handle. Open sends
 * the :memory: path to a private in-memory store with no registry and no lock, and every other
 * path to the shared DatabaseRegistry, which builds handles through OpenFile or OpenFileAsync.
 * Those check that the file exists unless it may be created, take the lock file, and then open or
 * create the store. Transactions and rekeying first check the closed flag and then start a pager
 * on the store. Close and Abandon each end the handle once, always releasing the lock after the
 * store. The schema reader and the versioned catalog cache share one lock.
 */
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Planning.Binding;
using TalleLin.Storage;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>
/// A handle over a database. It is obtained through <see cref="DatabaseRegistry"/> so that every
/// handle of the same file shares a single <see cref="PageStore"/>. Closing releases the portion
/// of the reference count that the handle holds; the store closes only when the count reaches 0.
/// </summary>
internal sealed class DravonixDatabase : IDisposable
{
    public const string MemoryPath = ":memory:";

    /// <summary>
    /// Null for handles opened without a registry, such as the :memory: path of Open; Dispose then
    /// closes the handle directly.
    /// </summary>
    private readonly DatabaseRegistry? _registry;
    /// <summary>
    /// Null for in-memory handles; Close and Abandon dispose it only after the store has been
    /// handled.
    /// </summary>
    private readonly LockFile? _lock;
    /// <summary>
    /// Set by whichever of Close or Abandon runs first; both return early once it is set, and
    /// ThrowIfClosed reads it.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Holds only the last catalog cached, together with the schema version it was built for.
    /// Example: after CacheCatalog(7, c), GetCachedCatalog(7) returns c and GetCachedCatalog(8)
    /// returns null.
    /// </summary>
    private (uint Version, SchemaCatalog Catalog)? _catalog;
    private SqlSchemaReader? _schemaReader;
    /// <summary>
    /// Guards both _catalog and _schemaReader.
    /// </summary>
    private readonly System.Threading.Lock _catalogLock = new();

    internal SqlSchemaReader GetSchemaReader(CollationKind defaultCollation)
    {
        lock (_catalogLock)
        {
            // The reader is built on the first call; later calls return that same reader and
            // ignore their defaultCollation argument.
            return _schemaReader ??= new SqlSchemaReader(defaultCollation, Binder.InferGeneratedType);
        }
    }

    internal SchemaCatalog? GetCachedCatalog(uint version)
    {
        lock (_catalogLock)
        {
            return _catalog is { } cached && cached.Version == version ? cached.Catalog : null;
        }
    }

    internal void CacheCatalog(uint version, SchemaCatalog catalog)
    {
        lock (_catalogLock)
        {
            // Overwrites any earlier entry, so a lookup for an older version misses after this.
            _catalog = (version, catalog);
        }
    }

    private DravonixDatabase(string path, DravonixOptions options, PageStore store, LockFile? lockFile, DatabaseRegistry? registry)
    {
        Path = path;
        Options = options;
        Store = store;
        _lock = lockFile;
        _registry = registry;
    }

    /// <summary>The database path, or <see cref="MemoryPath"/> for an in-memory one.</summary>
    public string Path { get; }

    public DravonixOptions Options { get; }

    public PageStore Store { get; }

    public bool IsReadOnly => Store.IsReadOnly;

    public bool IsClosed => _closed;

    /// <summary>
    /// Opens a database handle. A file path goes through <see cref="DatabaseRegistry"/>, so handles
    /// of the same file share the store; <c>:memory:</c> always creates a private database.
    /// </summary>
    public static DravonixDatabase Open(string path, DravonixOptions? options = null)
    {
        options ??= new DravonixOptions();
        // Only the exact string :memory: skips the registry; any other string is treated as a file
        // path.
        return path == MemoryPath ? OpenMemory(options, registry: null) : DatabaseRegistry.Shared.Acquire(path, options);
    }

    /// <summary>
    /// The asynchronous variant of <see cref="Open"/>: the lock file is acquired asynchronously.
    /// </summary>
    public static ValueTask<DravonixDatabase> OpenAsync(string path, DravonixOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new DravonixOptions();
        return path == MemoryPath
            ? ValueTask.FromResult(OpenMemory(options, registry: null))
            : DatabaseRegistry.Shared.AcquireAsync(path, options, cancellationToken);
    }

    public Transaction BeginRead()
    {
        ThrowIfClosed();
        return new Transaction(Store.BeginRead());
    }

    public Transaction BeginWrite(TimeSpan? timeout = null)
    {
        ThrowIfClosed();
        return new Transaction(Store.BeginWrite(timeout));
    }

    public async ValueTask<Transaction> BeginWriteAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        ThrowIfClosed();
        return new Transaction(await Store.BeginWriteAsync(timeout, cancellationToken).ConfigureAwait(false));
    }

    public CheckpointResult Checkpoint() => Store.Checkpoint();

    public ValueTask<CheckpointResult> CheckpointAsync(CancellationToken cancellationToken = default)
        => Store.CheckpointAsync(cancellationToken: cancellationToken);

    /// <summary>
    /// Replaces every encrypted page of the file with a newly encrypted copy.
    /// </summary>
    public void Rekey(string newPassword, TimeSpan? timeout = null)
    {
        ThrowIfClosed();
        using Pager w = Store.BeginWrite(timeout);
        // The write pager from the using declaration above is disposed after Commit, or as soon as
        // Rekey or Commit throws.
        w.Rekey(newPassword);
        w.Commit();
    }

    public void Dispose()
    {
        // With a registry, the handle is passed to Release instead, and the store closes only when
        // its reference count reaches 0.
        if (_registry is null) Close();
        else _registry.Release(this);
    }

    internal static DravonixDatabase OpenMemory(DravonixOptions options, DatabaseRegistry? registry = null, string path = MemoryPath)
    {
        // Every call creates its own MemoryStorageBackend and store, so two in-memory handles do
        // not share a store.
        var store = PageStore.Create(new MemoryStorageBackend(), options.ToPagerOptions());
        return new DravonixDatabase(path, options, store, lockFile: null, registry);
    }

    internal static DravonixDatabase OpenFile(string fullPath, DravonixOptions options, DatabaseRegistry registry)
    {
        // Runs before the lock is taken, so a missing file that may not be created fails without
        // acquiring a lock file.
        ThrowIfMissing(fullPath, options);
        // The lock wait uses the same timeout as operations; with the default of 30 it waits up to
        // 30 seconds.
        var lockFile = LockFile.Acquire(fullPath, options.ReadOnly, TimeSpan.FromSeconds(options.DefaultTimeoutSeconds));
        try
        {
            return new DravonixDatabase(fullPath, options, OpenStore(fullPath, options), lockFile, registry);
        }
        catch
        {
            // If opening the store or constructing the handle throws, the lock taken above is
            // released before the exception is rethrown.
            lockFile.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The asynchronous creation of a file handle: the lock file is acquired asynchronously.
    /// </summary>
    internal static async ValueTask<DravonixDatabase> OpenFileAsync(string fullPath, DravonixOptions options, DatabaseRegistry registry, CancellationToken cancellationToken)
    {
        ThrowIfMissing(fullPath, options);
        var lockFile = await LockFile.AcquireAsync(fullPath, options.ReadOnly, TimeSpan.FromSeconds(options.DefaultTimeoutSeconds), cancellationToken).ConfigureAwait(false);
        try
        {
            // Same order as OpenFile, with only the lock acquisition awaited; opening the store
            // itself is synchronous.
            return new DravonixDatabase(fullPath, options, OpenStore(fullPath, options), lockFile, registry);
        }
        catch
        {
            lockFile.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Closes the handle for good: the store closes only with the last handle of the file.
    /// </summary>
    internal void Close()
    {
        // Makes repeated calls harmless; the flag is set before disposal, so the handle counts as
        // closed even if Store.Dispose throws.
        if (_closed) return;
        _closed = true;
        try
        {
            Store.Dispose();
        }
        finally
        {
            // The finally block releases the lock even when disposing the store throws.
            _lock?.Dispose();
        }
    }

    /// <summary>
    /// Releases the lock file without closing again what <see cref="DatabaseRegistry"/> has already
    /// closed after a fatal error.
    /// </summary>
    internal void Abandon()
    {
        if (_closed) return;
        _closed = true;
        // Removes the handle from the registry before the store is abandoned.
        _registry?.Forget(this);
        try
        {
            Store.Abandon();
        }
        finally
        {
            _lock?.Dispose();
        }
    }

    private static PageStore OpenStore(string fullPath, DravonixOptions options)
    {
        var pagerOptions = options.ToPagerOptions();
        // A new file is created only when it is missing, CreateIfMissing is true and ReadOnly is
        // false; in every other case the existing file is opened with the ReadOnly flag.
        if (!File.Exists(fullPath) && options.CreateIfMissing && !options.ReadOnly)
        {
            return PageStore.Create(FileStorageBackend.Create(fullPath), pagerOptions);
        }

        return PageStore.Open(FileStorageBackend.Open(fullPath, options.ReadOnly), pagerOptions);
    }

    private static void ThrowIfMissing(string fullPath, DravonixOptions options)
    {
        // Fails exactly when the create branch of OpenStore could not apply. Example: file
        // missing, CreateIfMissing true, ReadOnly true, so this throws.
        if (!File.Exists(fullPath) && (!options.CreateIfMissing || options.ReadOnly))
            throw EngineException.General(Resources.EngineMessages.DatabaseFileNotFound, fullPath);
    }

    private void ThrowIfClosed() => ObjectDisposedException.ThrowIf(_closed, this);
}
