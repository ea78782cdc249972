/*
 * Drives the update dialog by fetching the release feed and comparing its version with the running
 * one. When the feed version is newer, it fills the release notes and picks an installer package
 * for the current OS. The install command downloads that package into a temp subfolder, reporting
 * progress as it goes. It then hands the file to the install delegate and raises CloseRequested
 * with that delegate's result. CheckAsync must run first, because it is the only place that sets
 * _package and _info.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>Update check + in-app install. The work lives in
/// <see cref="UpdateChecker"/>; this view model is the MVVM wrapper that
/// drives the progress bar and the buttons. The download/install delegates
/// are injectable so tests drive the whole flow without a network.</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    /// <summary>
    /// A null result means the feed could not be read, and CheckAsync reports that as Offline.
    /// </summary>
    private readonly Func<CancellationToken, Task<VersionInfo?>> _fetch;
    /// <summary>
    /// Returns the path of the downloaded file; reported progress is multiplied by 100 in
    /// InstallAsync, so 0.5 shows as 50.
    /// </summary>
    private readonly Func<UpdatePackage, IProgress<double>, CancellationToken, Task<string>> _download;
    /// <summary>
    /// Takes the downloaded file path and its package and returns whether the studio should close.
    /// </summary>
    private readonly Func<string, UpdatePackage, bool> _install;

    /// <summary>
    /// Non-null only while InstallAsync runs, so CancelDownload does nothing outside a download.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private VersionInfo? _info;
    private UpdatePackage? _package;

    /// <summary>
    /// Downloads go to a fixed subfolder of the system temp path, and the OS and dpkg check are
    /// read once here.
    /// </summary>
    public UpdateViewModel(IDialogService dialogs) : this(
        dialogs,
        ct => UpdateChecker.FetchAsync(ct),
        (p, progress, ct) => UpdateChecker.DownloadAsync(p,
            Path.Combine(Path.GetTempPath(), "TalleLin-update"), progress, ct),
        UpdateChecker.StartInstaller,
        UpdateChecker.CurrentOs(),
        UpdateChecker.HasDpkg())
    {
    }

    internal UpdateViewModel(IDialogService dialogs,
        Func<CancellationToken, Task<VersionInfo?>> fetch,
        Func<UpdatePackage, IProgress<double>, CancellationToken, Task<string>> download,
        Func<string, UpdatePackage, bool> install,
        string os, bool hasDpkg)
    {
        _dialogs = dialogs;
        _fetch = fetch;
        _download = download;
        _install = install;
        Os = os;
        HasDpkg = hasDpkg;
    }

    internal string Os { get; }

    internal bool HasDpkg { get; }

    /// <summary>Raised once the installer has been started. Argument:
    /// whether the studio should close.</summary>
    public event EventHandler<bool>? CloseRequested;

    public string CurrentVersion => string.Format(
        global::System.Globalization.CultureInfo.CurrentCulture,
        Strings.UpdateCurrent, ProductInfo.Version);

    /// <summary>
    /// Each change refreshes the install command's CanExecute and notifies the derived flags below,
    /// so the buttons and progress bar follow State alone.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand)),
     NotifyPropertyChangedFor(nameof(IsChecking), nameof(IsAvailable),
         nameof(IsDownloading), nameof(CanInstall))]
    private UpdateState _state = UpdateState.Checking;

    [ObservableProperty] private string _message = Strings.UpdateChecking;
    [ObservableProperty] private string? _newVersion;
    [ObservableProperty] private double _progress;

    public List<string> Notes { get; } = [];

    public bool HasNotes => Notes.Count > 0;
    public bool IsChecking => State == UpdateState.Checking;
    public bool IsAvailable => State == UpdateState.Available;
    public bool IsDownloading => State == UpdateState.Downloading;
    /// <summary>
    /// _package raises no change notification of its own; it is set before State becomes Available,
    /// so that State notification also covers it.
    /// </summary>
    public bool CanInstall => State == UpdateState.Available && _package != null;
    public bool HasPage => _info?.Url != null;

    /// <summary>Fetches the version feed and settles into one of:
    /// UpToDate, Available, Offline. Whether a version counts as newer is
    /// decided by <see cref="UpdateChecker.IsNewer"/>.</summary>
    public async Task CheckAsync()
    {
        State = UpdateState.Checking;
        Message = Strings.UpdateChecking;
        // No token is passed, so the check itself cannot be cancelled; ConfigureAwait(true) keeps
        // the property updates on the UI context.
        _info = await _fetch(CancellationToken.None).ConfigureAwait(true);
        if (_info == null) { State = UpdateState.Offline; Message = Strings.UpdateOffline; return; }
        if (!UpdateChecker.IsNewer(_info.Version, ProductInfo.Version))
        {
            State = UpdateState.UpToDate;
            Message = string.Format(
                global::System.Globalization.CultureInfo.CurrentCulture,
                Strings.UpdateUpToDate, ProductInfo.Version);
            return;
        }

        NewVersion = _info.Version;
        // Notes is a plain list that raises no change events, so the bindings are notified by hand
        // after it is refilled.
        Notes.Clear();
        Notes.AddRange(_info.NotesFor(global::System.Globalization.CultureInfo.CurrentUICulture));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(HasPage));
        // A null package still leaves the update shown as Available, but CanInstall stays false.
        _package = UpdateChecker.PickPackage(_info, Os, HasDpkg);
        // Size is shown in MiB, so 52,428,800 bytes displays as 50.
        Message = _package == null
            ? string.Format(global::System.Globalization.CultureInfo.CurrentCulture,
                Strings.UpdateAvailableNoPackage, _info.Version)
            : string.Format(global::System.Globalization.CultureInfo.CurrentCulture,
                Strings.UpdateAvailableSize, _info.Version, _package.FileName,
                _package.Bytes / 1_048_576.0);
        // Set last so that the CanExecute refresh already sees the new _package.
        State = UpdateState.Available;
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        if (_package == null) return;
        _cancel = new CancellationTokenSource();
        State = UpdateState.Downloading;
        Progress = 0;
        Message = string.Format(global::System.Globalization.CultureInfo.CurrentCulture,
            Strings.UpdateDownloading, _package.FileName);
        try
        {
            // Progress<double> posts its callback to the context captured here, so Progress is
            // updated on the UI thread.
            var progress = new Progress<double>(p => Progress = p * 100);
            var file = await _download(_package, progress, _cancel.Token).ConfigureAwait(true);
            Message = Strings.UpdateStarting;
            // If the installer leaves the studio open, the user is told where the file is before
            // CloseRequested fires with false.
            var closeStudio = _install(file, _package);
            if (!closeStudio)
                await _dialogs.ShowMessageAsync(Strings.UpdateTitle,
                    string.Format(global::System.Globalization.CultureInfo.CurrentCulture,
                        Strings.UpdateOpened, file)).ConfigureAwait(true);
            CloseRequested?.Invoke(this, closeStudio);
        }
        catch (OperationCanceledException)
        {
            // A cancel returns the dialog to Available, so Install can be pressed again.
            State = UpdateState.Available;
            Message = Strings.UpdateCancelled;
        }
        catch (InvalidDataException)
        {
            // An InvalidDataException from the download is shown with the bad-hash message.
            State = UpdateState.Failed;
            Message = Strings.UpdateBadHash;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   or UnauthorizedAccessException
                                   or System.ComponentModel.Win32Exception)
        {
            // Only network, file-access and process-start errors are caught here; any other
            // exception propagates out of the command.
            State = UpdateState.Failed;
            Message = string.Format(global::System.Globalization.CultureInfo.CurrentCulture,
                Strings.UpdateFailed, ex.Message);
        }
        finally
        {
            // Runs on every path, so a later CancelDownload never touches a disposed source.
            _cancel?.Dispose();
            _cancel = null;
        }
    }

    /// <summary>
    /// Only signals the token; the state reset happens in InstallAsync's cancel handler.
    /// </summary>
    [RelayCommand]
    private void CancelDownload() => _cancel?.Cancel();

    /// <summary>
    /// Falls back to a fixed vendor page when the feed has no URL; HasPage is false in that case.
    /// </summary>
    [RelayCommand]
    private void OpenPage()
        => _dialogs.OpenUrl(_info?.Url ?? "https://vendor.example");
}
