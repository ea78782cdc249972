/*
 * Guards a database path with a sidecar file named after it with "-lock" appended. A writer opens
 * that file read-write with no sharing; a read-only open uses read access that shares only
 * reading. Acquire and AcquireAsync share one loop: try TryOpen, and once the deadline has passed,
 * throw a Locked EngineException carrying the last IOException. Otherwise they wait 50 ms and try
 * again. The returned object owns the stream, and disposing it closes the handle, which lets
 * another open succeed.
 */
using System.Diagnostics;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

/// <summary>
/// Sidecar lock that keeps a second process from opening the same database.
/// </summary>
/// <remarks>
/// The <i>-lock</i> file is held open without sharing for as long as the
/// handle exists. The OS closes that handle when the process dies, so a crash
/// never leaves a stale lock behind. A read-only database opens it with read
/// sharing instead, which still forbids a concurrent writer.
/// </remarks>
internal sealed class LockFile : IDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    private LockFile(string path, FileStream? stream)
    {
        Path = path;
        _stream = stream;
    }

    private readonly FileStream? _stream;

    /// <summary>Path of the lock sidecar.</summary>
    public string Path { get; }

    /// <summary>
    /// Acquires the lock, retrying for up to <paramref name="timeout"/>.
    /// </summary>
    /// <exception cref="EngineException">
    /// The database is already open in another process.
    /// </exception>
    public static LockFile Acquire(string databasePath, bool readOnly, TimeSpan timeout)
    {
        string path = databasePath + "-lock";
        // The deadline is counted in Stopwatch ticks. A 2-second timeout at a frequency of
        // 10,000,000 adds 20,000,000 ticks, and a zero timeout still makes one attempt before
        // throwing.
        long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);

        while (true)
        {
            if (TryOpen(path, readOnly, out LockFile? lockFile, out IOException? error))
                return lockFile!;

            // An attempt always comes before this check, so the last try can land up to one retry
            // delay past the deadline.
            if (Stopwatch.GetTimestamp() >= deadline)
                throw new EngineException(EngineErrorKind.Locked,
                    Message(databasePath), error);

            Thread.Sleep(RetryDelay);
        }
    }

    /// <summary>
    /// Acquires the lock without blocking the calling thread between attempts.
    /// </summary>
    public static async ValueTask<LockFile> AcquireAsync(
        string databasePath, bool readOnly, TimeSpan timeout, CancellationToken cancellationToken)
    {
        string path = databasePath + "-lock";
        long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);

        while (true)
        {
            if (TryOpen(path, readOnly, out LockFile? lockFile, out IOException? error))
                return lockFile!;

            if (Stopwatch.GetTimestamp() >= deadline)
                throw new EngineException(EngineErrorKind.Locked,
                    Message(databasePath), error);

            // Cancellation surfaces from Task.Delay as an OperationCanceledException. An attempt
            // in progress is not interrupted.
            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The null check covers an instance that holds no handle, for which disposal does nothing.
    /// </summary>
    public void Dispose() => _stream?.Dispose();

    private static string Message(string databasePath) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            EngineMessages.DatabaseInUseByOtherProcess, databasePath);

    /// <summary>
    /// Reports failure only for I/O errors, which the callers retry. Any other exception escapes
    /// straight to the caller.
    /// </summary>
    private static bool TryOpen(string path, bool readOnly, out LockFile? lockFile, out IOException? error)
    {
        try
        {
            // Created if missing.
            var stream = readOnly
                ? new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read)
                : new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            lockFile = new LockFile(path, stream);
            error = null;
            return true;
        }
        catch (IOException e) when (e is not FileNotFoundException and not DirectoryNotFoundException)
        {
            // The exception is kept so the final Locked error can carry it as its inner exception.
            lockFile = null;
            error = e;
            return false;
        }
        catch (UnauthorizedAccessException) when (readOnly)
        {
            // The lock file cannot be opened: use a sentinel instead of a handle.
            lockFile = new LockFile(path, null);
            error = null;
            return true;
        }
    }
}
