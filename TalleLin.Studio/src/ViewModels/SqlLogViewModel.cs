/*
 * Shows the SQL log's entries in the reverse of the order the log returns them, narrowed by a
 * filter index that maps to a SqlLogSource, or to none for all entries. Filter changes and Clear
 * both go through Reload. Reload rebuilds Entries, keeps the previous selection only if it is
 * still listed, and refreshes the count text. Copy and Open act on the selected entry. CopyAll
 * builds a script from the filtered entries with SqlLog.Script.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// The SQL history dialog.
/// </summary>
public sealed partial class SqlLogViewModel : ObservableObject
{
    private readonly SqlLog _log;
    private readonly IDialogService _dialogs;
    private readonly Action<string> _open;

    public SqlLogViewModel(SqlLog log, IDialogService dialogs, Action<string> open)
    {
        _log = log;
        _dialogs = dialogs;
        _open = open;

        // Positions matter here: Source maps index 0 to all entries, 1 to User and 2 to Studio.
        Filters = new[]
        {
            Strings.SqlLogAll, Strings.SqlLogUser, Strings.SqlLogStudio
        };

        // The field already holds 0, so this assignment raises no change and never triggers
        // Reload, which is why the constructor calls Reload itself.
        FilterIndex = 0;
        Reload();
    }

    public event EventHandler? CloseRequested;

    public SqlLog Log => _log;

    public ObservableCollection<SqlLogEntry> Entries { get; } = new ObservableCollection<SqlLogEntry>();

    public IReadOnlyList<string> Filters { get; }

    [ObservableProperty]
    private int _filterIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    private SqlLogEntry? _selectedEntry;

    [ObservableProperty]
    private string _summary = string.Empty;

    partial void OnFilterIndexChanged(int value) => Reload();

    public void Reload()
    {
        var previous = SelectedEntry;
        var entries = _log.Entries(Source);

        Entries.Clear();
        // Walks the log's list backwards, so if the log returns a, b, c, the dialog shows c, b, a.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            Entries.Add(entries[i]);
        }

        // The selection survives a refilter only if that same entry is still listed; otherwise it
        // becomes null, which disables Copy and Open.
        SelectedEntry = previous != null && Entries.Contains(previous) ? previous : null;
        Summary = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                Strings.SqlLogCount, Entries.Count);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public Task CopyAsync()
    {
        return SelectedEntry == null ? Task.CompletedTask : _dialogs.SetClipboardAsync(SelectedEntry.Sql);
    }

    [RelayCommand]
    public Task CopyAllAsync()
    {
        // Queries the log again instead of using Entries, so the script follows the log's own
        // order rather than the reversed display order.
        var entries = _log.Entries(Source);
        return _dialogs.SetClipboardAsync(SqlLog.Script(entries));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void Open()
    {
        if (SelectedEntry != null)
        {
            _open(SelectedEntry.Sql);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    public void Clear()
    {
        _log.Clear();
        Reload();
    }

    /// <summary>
    /// Any index other than 1 or 2, including 0 or an out-of-range value, means no source filter.
    /// </summary>
    private SqlLogSource? Source => FilterIndex switch
    {
        1 => SqlLogSource.User,
        2 => SqlLogSource.Studio,
        _ => (SqlLogSource?)null
    };

    private bool HasSelection() => SelectedEntry != null;
}
