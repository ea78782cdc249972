/*
 * Holds the init-only settings for opening a database, each with a default. ToPagerOptions copies
 * the storage settings into PagerOptions for the page store. CreateIfMissing, ReadOnly and
 * ForeignKeys are not copied; DravonixDatabase reads the first two itself when it opens a file.
 */
using TalleLin.Storage;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>
/// Options for opening an TalleLin database (file or <c>:memory:</c> path).
/// </summary>
internal sealed class DravonixOptions
{
    /// <summary>Default page size in bytes (4096).</summary>
    public const int DefaultPageSize = 4096;

    /// <summary>Create the file if it doesn't exist.</summary>
    public bool CreateIfMissing { get; init; }

    /// <summary>Open the database in read-only mode.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>Page cache size in number of pages (default 2_000).</summary>
    public int CacheSize { get; init; } = 2_000;

    /// <summary>Default timeout of operations, in seconds.</summary>
    public int DefaultTimeoutSeconds { get; init; } = 30;

    /// <summary>Foreign key enforcement (default <c>true</c>).</summary>
    public bool ForeignKeys { get; init; } = true;

    /// <summary>Synchronous mode (default <see cref="SynchronousMode.Full"/>).</summary>
    public SynchronousMode Synchronous { get; init; } = SynchronousMode.Full;

    /// <summary>
    /// Number of WAL frames before an automatic checkpoint.
    /// </summary>
    public int AutoCheckpointFrames { get; init; } = 1000;

    /// <summary>PBKDF2 iteration count for the password-derived key (default OWASP recommendation).</summary>
    public int KdfIterations { get; init; } = 600_000;

    /// <summary>Password used to derive the encryption key when the file is encrypted.</summary>
    public string? Password { get; init; }

    /// <summary>
    /// Builds a new PagerOptions on each call and turns the timeout from seconds into a TimeSpan,
    /// so 30 becomes 30 seconds. PageSize is declared below, but init-only values are already set
    /// by the time this runs.
    /// </summary>
    internal PagerOptions ToPagerOptions() => new()
    {
        Password = Password,
        KdfIterations = KdfIterations,
        PageSize = PageSize,
        CacheSize = CacheSize,
        BusyTimeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds),
        Synchronous = Synchronous,
        AutoCheckpointFrames = AutoCheckpointFrames,
    };

    /// <summary>Page size in bytes for new files (default 4096).</summary>
    public int PageSize { get; init; } = DefaultPageSize;
}
