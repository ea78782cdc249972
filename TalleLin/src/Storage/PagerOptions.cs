/*
 * Immutable settings read when a store and its pagers are opened. Defaults cover page and cache
 * size, file growth, sync mode, checkpoint frequency, busy timeout and KDF iterations, and any of
 * them can be changed through a with-expression.
 */
using TalleLin.Resources;
using TalleLin.Transactions;

namespace TalleLin.Storage;

/// <summary>Opciones estáticas de apertura de un pager mediante un método <c>with</c>.</summary>
internal sealed record PagerOptions
{
    /// <summary>
    /// Growth step of 1024 × 1024 bytes.
    /// </summary>
    public const long DefaultGrowthBytes = 1024 * 1024;
    public const int DefaultAutoCheckpointFrames = 1000;

    public int PageSize { get; init; } = FormatConstants.DefaultPageSize;
    public int CacheSize { get; init; } = FormatConstants.DefaultCacheSize;
    public long GrowthBytes { get; init; } = DefaultGrowthBytes;
    public SynchronousMode Synchronous { get; init; } = SynchronousMode.Full;
    public int AutoCheckpointFrames { get; init; } = DefaultAutoCheckpointFrames;
    public TimeSpan BusyTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Null unless the caller sets a creation time.
    /// </summary>
    public DateTime? CreatedUtc { get; init; }
    /// <summary>Contraseña de cifrado de la base; nula si no es encriptada.</summary>
    public string? Password { get; init; }
    /// <summary>Iteraciones PBKDF2 usadas al crear una base cifrada.</summary>
    public int KdfIterations { get; init; } = FormatConstants.DefaultKdfIterations;

    /// <summary>
    /// Reports only whether a password is set and never the password itself.
    /// </summary>
    public override string ToString()
        => $"PagerOptions {{ PageSize = {PageSize}, CacheSize = {CacheSize}, Synchronous = {Synchronous}, Encrypted = {!string.IsNullOrEmpty(Password)} }}";
}
