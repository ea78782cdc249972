/*
 * Shows the query history in a dialog. The history's entries are copied when the dialog is built,
 * and that copy is rebuilt whenever the search text changes. Opening an entry hands its SQL to the
 * caller's callback and then asks the dialog to close.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>The query-history dialog — what ran, when, how long it took, and what happened.</summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly QueryHistory _history;
    private readonly Action<string> _open;

    public HistoryViewModel(QueryHistory history, Action<string> open)
    {
        _history = history;
        _open = open;
        // This is a copy, not a live view, so later additions to the history show only after the
        // search text changes.
        Entries = new ObservableCollection<HistoryEntry>(history.Entries);
    }

    /// <summary>The history, most recent first; filtered by <see cref="SearchText"/>.</summary>
    public ObservableCollection<HistoryEntry> Entries { get; }

    [ObservableProperty]
    public partial string? SearchText { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    public partial HistoryEntry? SelectedEntry { get; set; }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void Open()
    {
        if (SelectedEntry is not null)
        {
            // The callback runs before CloseRequested is raised, so the SQL is handed over while
            // the dialog still exists.
            _open(SelectedEntry.Sql);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    public void Clear()
    {
        _history.Clear();
        // Both must be emptied, because the shown list is a separate copy that would otherwise
        // keep stale rows.
        Entries.Clear();
    }

    /// <summary>Raised when the dialog should close (after opening an entry).</summary>
    public event EventHandler? CloseRequested;

    private bool HasSelection() => SelectedEntry is not null;

    partial void OnSearchTextChanged(string? value)
    {
        // The whole list is replaced on every change of the search text, and a null text is passed
        // to Search as it is.
        Entries.Clear();
        foreach (var entry in _history.Search(value))
        {
            Entries.Add(entry);
        }
    }
}
