/*
 * Keeps a working copy of the snippet library for the dialog. Add and Remove change only the
 * Snippets collection, and the library sees those changes only when Save copies the collection
 * back and persists it. The selection always falls back to the first snippet, or null when none
 * are left, and that value enables or disables Remove and Insert.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// The snippet manager. Insert saves the library and hands the selected
/// snippet's SQL to the caller, then asks the window to close.
/// Edits are written to the library by Save.
/// </summary>
public sealed partial class SnippetsViewModel : ObservableObject
{
    private readonly SnippetLibrary _library;
    private readonly Action<string> _insert;

    public SnippetsViewModel(SnippetLibrary library, Action<string> insert)
    {
        _library = library;
        _insert = insert;

        // Filled from the library only once, so adding or removing snippets here leaves the
        // library's list unchanged until Save runs.
        Snippets = new ObservableCollection<Snippet>(library.Snippets);
        SelectedSnippet = Snippets.Count > 0 ? Snippets[0] : null;
    }

    public event EventHandler? CloseRequested;

    public ObservableCollection<Snippet> Snippets { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    [NotifyCanExecuteChangedFor(nameof(InsertCommand))]
    private Snippet? _selectedSnippet;

    [RelayCommand]
    public void Add()
    {
        var snippet = new Snippet
        {
            Name = Strings.SnippetNew,
            Sql = "SELECT 1;"
        };

        Snippets.Add(snippet);
        SelectedSnippet = snippet;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void Remove()
    {
        if (SelectedSnippet == null)
        {
            return;
        }

        Snippets.Remove(SelectedSnippet);
        // After a removal the first remaining snippet becomes selected; an empty list gives null,
        // which disables Remove and Insert.
        SelectedSnippet = Snippets.Count > 0 ? Snippets[0] : null;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void Insert()
    {
        if (SelectedSnippet == null)
        {
            return;
        }

        // Saving first means the library holds every edit before the callback runs and the window
        // closes.
        Save();
        _insert(SelectedSnippet.Sql);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public void Save()
    {
        // Clear followed by AddRange makes the library's list match this collection exactly, in
        // its current order and including removals.
        _library.Snippets.Clear();
        _library.Snippets.AddRange(Snippets);
        _library.Save();
    }

    private bool HasSelection() => SelectedSnippet != null;
}
