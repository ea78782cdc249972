/*
 * Runs the update check and download against a local version service: a python3 script started by
 * each test as a child process. Publish writes a random package into the test folder, starts the
 * script, and reads two lines from its standard output: the service URL, which goes into
 * TALLELIN_UPDATE_URL, and the path of a PEM certificate. It then replaces the HTTP client with
 * one that accepts only that certificate. Model wires an UpdateViewModel to UpdateChecker through
 * that client. Dispose stops the service before the base class deletes the folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Tools;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>The update check and download against the stand-in version service of stubs/, started by each test.</summary>
public sealed class UpdateTests : StudioTest
{
    /// <summary>
    /// Null until Publish starts the script; Dispose kills and releases it only if it was started.
    /// </summary>
    Process? _service;
    /// <summary>
    /// Publish replaces this client. Model's lambdas read the field when they run, so they use
    /// whichever client is in place at that time.
    /// </summary>
    HttpClient _client = new();

    string Package => PathOf("tallelin.deb");

    public override void Dispose()
    {
        // The service is stopped before base.Dispose deletes Folder, which was passed to the
        // script as its --dir.
        _service?.Kill();
        _service?.Dispose();
        base.Dispose();
    }

    /// <summary>Starts the service publishing a version and the package; the client trusts the service's certificate alone.</summary>
    void Publish(string version)
    {
        // Random bytes make every write different. The tampered case depends on this: it rewrites
        // the package after the check, and the new bytes must differ from those published.
        File.WriteAllBytes(Package, RandomNumberGenerator.GetBytes(50_000));
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // Port 0 asks for any free port, and the script reports the address it bound on its first
        // output line. The English and Spanish notes let the check pick the note for the UI
        // culture.
        foreach (var argument in new[] { Path.Combine(PdfViewerTests.Stubs, "version-service.py"), "--version", version,
                     "--note", "en=Faster imports", "--note", "es=Importación más rápida", "--port", "0", "--dir", Folder, Package })
            start.ArgumentList.Add(argument);
        _service = Process.Start(start)!;
        // Split with a count of 2 keeps everything after the first '=', so a value that itself
        // contains '=' stays whole; "key=a=b" gives "a=b".
        Environment.SetEnvironmentVariable("TALLELIN_UPDATE_URL", _service.StandardOutput.ReadLine()!.Split('=', 2)[1]);
        var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(_service.StandardOutput.ReadLine()!.Split('=', 2)[1]));
        // The callback ignores the chain and name errors it is passed. It compares only the
        // presented certificate's raw bytes with those read from the PEM file, so only that
        // certificate is accepted.
        _client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented!.RawData.SequenceEqual(certificate.RawData),
        });
    }

    /// <summary>
    /// Each model downloads into Folder/download. The test supplies the install callback, which
    /// receives the downloaded file's path.
    /// </summary>
    UpdateViewModel Model(Func<string, UpdatePackage, bool> install) => new(new FakeDialogs(),
        ct => UpdateChecker.FetchAsync(ct, _client),
        (package, progress, ct) => UpdateChecker.DownloadAsync(package, PathOf("download"), progress, ct, _client),
        install, "linux", true);

    /// <summary>
    /// "99.0.0" is newer than the product, so an update is Available. "0.0.1" is older and ""
    /// publishes the product's own version; both give UpToDate. null publishes "99.0.0" and then
    /// kills the service, so the check finds no server and reports Offline.
    /// </summary>
    [Theory]
    [InlineData("99.0.0", UpdateState.Available)]
    [InlineData("0.0.1", UpdateState.UpToDate)]
    [InlineData("", UpdateState.UpToDate)]
    [InlineData(null, UpdateState.Offline)]
    public async Task CheckShowsANewerVersionWithItsNotesOrUpToDateOrOffline(string? version, UpdateState state)
    {
        // With English as the UI culture, only the "en" note, "Faster imports", is shown.
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        Publish(version is "" ? ProductInfo.Version : version ?? "99.0.0");
        if (version is null)
        {
            // Killing the whole process tree and waiting for exit ensures nothing is listening
            // when the checks run.
            _service!.Kill(true);
            _service.WaitForExit();
        }
        var update = Model((_, _) => true);

        // The start-up banner's check and the dialog's.
        var banner = await UpdateChecker.CheckAsync(ProductInfo.Version, default, _client);
        await update.CheckAsync();

        Assert.Equal(state, update.State);
        // The start-up check returns a package whose version is "99.0.0" only in the Available
        // case.
        Assert.Equal(state == UpdateState.Available, banner?.Version == "99.0.0");
        Assert.Equal(state == UpdateState.Available ? ["Faster imports"] : [], update.Notes);
        Assert.Equal(state == UpdateState.Available, update.InstallCommand.CanExecute(null));
    }

    /// <summary>
    /// With tampered set, the package on disk is overwritten after CheckAsync. The downloaded bytes
    /// then differ from those the check saw, so the install callback must never run and no file may
    /// stay in the download folder.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DownloadReachesTheInstallerOnlyWhenTheSha256Matches(bool tampered)
    {
        Publish("99.0.0");
        string? installed = null;
        // The callback records the path it was given and returns true. installed stays null if the
        // callback is never reached.
        var update = Model((file, _) => (installed = file) is not null);
        await update.CheckAsync();
        if (tampered)
            File.WriteAllBytes(Package, RandomNumberGenerator.GetBytes(50_000));

        await update.InstallCommand.ExecuteAsync(null);

        // DownloadAsync keeps the package's file name under the download folder it was given.
        var downloaded = Path.Combine(Folder, "download", "tallelin.deb");
        Assert.Equal(tampered ? null : downloaded, installed);
        Assert.Equal(!tampered, File.Exists(downloaded));
        Assert.Equal(tampered ? Strings.UpdateBadHash : Strings.UpdateStarting, update.Message);
    }
}
