/*
 * Finds, downloads and launches application updates. CheckAsync calls FetchAsync to read the
 * published VersionInfo as JSON and keeps it only when IsNewer finds it ahead of the running
 * version. PickPackage then chooses one package for the OS given by CurrentOs and HasDpkg,
 * DownloadAsync streams it to disk while hashing, and StartInstaller launches the verified file.
 * Each network method accepts an optional HttpClient; when none is given it creates its own with a
 * timeout and disposes it, leaving a caller's client open. Failures to reach or parse the service
 * come back as null, while download failures throw after the partial file is removed.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace TalleLin.Studio.Services;

/// <summary>
/// Queries the vendor's version service and downloads update packages.
/// A download whose SHA-256 does not match is rejected.
/// </summary>
public static class UpdateChecker
{
    public const string ProductCode = "TALLELIN";

    /// <summary>
    /// TALLELIN_UPDATE_URL, when set and not empty, points the check at another version service;
    /// otherwise the vendor's.
    /// </summary>
    public static string VersionUrl =>
        Environment.GetEnvironmentVariable("TALLELIN_UPDATE_URL") is { Length: > 0 } url
            ? url
            : "https://www.vendor.example/api/version/TALLELIN";

    /// <summary>Returns the published version only when it is strictly newer.</summary>
    public static async Task<VersionInfo?> CheckAsync(
        string currentVersion,
        CancellationToken cancellationToken = default,
        HttpClient? client = null)
    {
        // Any fetch failure already arrives here as null, so an unreachable service reads the same
        // as no update being available.
        var published = await FetchAsync(cancellationToken, client)
            .ConfigureAwait(false);

        return published is not null && IsNewer(published.Version, currentVersion)
            ? published
            : null;
    }

    public static async Task<VersionInfo?> FetchAsync(
        CancellationToken cancellationToken,
        HttpClient? client = null)
    {
        // This is recorded before the ??= below so that only a client created here is disposed in
        // finally; a caller-supplied client stays usable.
        var own = client is null;
        client ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        try
        {
            return await client.GetFromJsonAsync<VersionInfo>(VersionUrl, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException
                or System.Text.Json.JsonException or NotSupportedException)
        {
            // Network errors, timeouts and cancellation (both surface as TaskCanceledException),
            // malformed JSON and unsupported content all map to null; any other exception
            // propagates.
            return null;
        }
        finally
        {
            if (own) { client!.Dispose(); }
        }
    }

    /// <summary>Numeric comparison; ignores any suffix after "-" or "+".</summary>
    public static bool IsNewer(string candidate, string current)
    {
        static string Core(string version)
        {
            // "2.1.0-beta.1" and "2.1.0+build.5" all compare on the core.
            var cut = version.IndexOfAny(['-', '+']);
            return cut < 0 ? version : version[..cut];
        }

        // Both cores must parse as System.Version, otherwise the result is false. For example,
        // "2.10.0" against "2.9.3" compares 10 > 9 numerically and returns true. Equal cores such
        // as "2.1.0-beta" and "2.1.0" are not newer, and a missing part counts as lower, so
        // "2.1.0" is newer than "2.1".
        return Version.TryParse(Core(candidate), out var published)
            && Version.TryParse(Core(current), out var running)
            && published > running;
    }

    /// <summary>
    /// Chooses the one artifact appropriate for this machine, preferring the
    /// natural format for the platform.
    /// </summary>
    public static UpdatePackage? PickPackage(VersionInfo info, string os, bool hasDpkg)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (info.Packages is null) { return null; }

        // Formats are tried in this order, so an earlier format always wins over a later one. On
        // Linux with dpkg a deb is preferred, otherwise a tar.gz; any other os string gives an
        // empty order and therefore null.
        var order = os switch
        {
            "windows" => (string[])["msi", "instalador", "portable"],
            "linux" when hasDpkg => (string[])["deb", "tar.gz"],
            "linux" => ["tar.gz", "deb"],
            _ => []
        };

        foreach (var format in order)
        {
            // A package qualifies only if its Os matches case-insensitively, its Url is an
            // absolute https URI and its Sha256 has 64 characters, the length of a hex SHA-256
            // digest. When several entries of one format qualify, the first in the list is taken.
            var match = info.Packages.FirstOrDefault(p =>
                string.Equals(p.Os, os, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Format, format, StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(p.Url, UriKind.Absolute, out var productUri)
                && productUri.Scheme == Uri.UriSchemeHttps
                && p.Sha256.Length == 64);

            if (match is not null) { return match; }
        }

        return null;
    }

    /// <summary>
    /// These values are the exact os strings PickPackage switches on; every other platform gets
    /// null.
    /// </summary>
    public static string? CurrentOs() =>
        OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsLinux() ? "linux"
            : null;

    /// <summary>
    /// Only the presence of /usr/bin/dpkg is checked; PickPackage uses the result to prefer deb
    /// over tar.gz.
    /// </summary>
    public static bool HasDpkg() => OperatingSystem.IsLinux()
        && File.Exists("/usr/bin/dpkg");

    /// <summary>
    /// Streams the artifact to <paramref name="folder"/> and verifies its
    /// length and SHA-256 before returning the path.
    /// </summary>
    public static async Task<string> DownloadAsync(
        UpdatePackage package,
        string folder,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        Directory.CreateDirectory(folder);

        // Backslashes become slashes before GetFileName, so "a\b\setup.msi" yields "setup.msi" on
        // every platform and the file is written directly inside folder.
        var name = Path.GetFileName(package.FileName.Replace('\\', '/'));
        // An empty result, as for a name ending in a separator, is rejected before any request or
        // file is made.
        if (string.IsNullOrWhiteSpace(name)) { throw new InvalidDataException(package.FileName); }

        var target = Path.Combine(folder, name);
        var own = client is null;
        client ??= new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // the buffer instead of being held in memory.
            using var response = await client.GetAsync(
                package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            // The hash receives exactly the bytes written to the file, so the digest describes the
            // file without reading it back.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;

            // The file is closed at the end of this block, before the checks, so it can be deleted
            // on failure or opened by the installer afterwards.
            await using (var file = new FileStream(
                target, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 81_920, useAsync: true))
            {
                var buffer = new byte[81_920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    total += read;
                    // When Bytes is zero or less, no progress is reported. Otherwise the fraction
                    // is capped at 1, so 50,000 bytes read against 40,000 expected reports 1.0.
                    if (package.Bytes > 0)
                    {
                        progress?.Report(Math.Min(1, (double)total / package.Bytes));
                    }
                }
            }

            var digest = Convert.ToHexStringLower(sha.GetHashAndReset());
            // && binds tighter than ||, so the size check applies only when Bytes is known, while
            // the digest must always match. The digest is compared case-insensitively against the
            // lowercase hex.
            if (package.Bytes > 0 && total != package.Bytes
                || !string.Equals(digest, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(package.FileName);
            }

            return target;
        }
        catch
        {
            // Any failure, including cancellation and the mismatch thrown above, removes the
            // partial or rejected file before rethrowing, so StartInstaller never receives it from
            // here.
            TryDelete(target);
            throw;
        }
        finally
        {
            if (own) { client!.Dispose(); }
        }
    }

    /// <summary>
    /// Hands the verified artifact to the operating system. On Windows an MSI
    /// goes to msiexec; anything else is opened with the default handler.
    /// Returns true only when msiexec was started.
    /// </summary>
    public static bool StartInstaller(string path, UpdatePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (OperatingSystem.IsWindows()
            && string.Equals(package.Format, "msi", StringComparison.OrdinalIgnoreCase))
        {
            // ArgumentList passes the path as a single argument, so spaces in it need no manual
            // quoting.
            var msiexec = new ProcessStartInfo("msiexec.exe") { UseShellExecute = true };
            msiexec.ArgumentList.Add("/i");
            msiexec.ArgumentList.Add(path);
            Process.Start(msiexec)?.Dispose();
            return true;
        }

        // On Windows the file opens through its shell association; elsewhere xdg-open runs
        // directly with the path as its only argument.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(path) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        if (!OperatingSystem.IsWindows()) { start.ArgumentList.Add(path); }
        Process.Start(start)?.Dispose();
        // False means only that msiexec was not used, not that nothing was started.
        return false;
    }

    private static void TryDelete(string path)
    {
        // Deletion is best effort: IO and permission errors are swallowed so that DownloadAsync
        // rethrows its original exception.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
