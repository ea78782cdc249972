/*
 * Keeps an editable list of SQL snippets in which add and remove change only the in-memory
 * collection and the selection, and only SaveCommand writes the whole list through SnippetStore.
 * Insert publishes the selected snippet's SQL in InserRequested, or an empty string when nothing
 * is selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

public partial class SnippetsViewModel : ObservableObject
{
    [ObservableProperty] private Snippet? _selectedSnippet;

    public ObservableCollection<Snippet> Snippets { get; } = [];

    public IRelayCommand SaveCommand => new RelayCommand(() =>
    {
        SnippetStore.Save([.. Snippets]);
    });

    public IRelayCommand InsertCommand => new RelayCommand(() =>
    {
        InserRequested = SelectedSnippet?.Sql ?? "";
    });

    /// <summary>
    /// Set without a change notification, so callers read it after running InsertCommand.
    /// </summary>
    public string? InserRequested { get; private set; }

    public IRelayCommand AddCommand => new RelayCommand(() =>
    {
        var snippet = new Snippet { Name = "New snippet", Sql = "" };
        Snippets.Add(snippet);
        SelectedSnippet = snippet;
    });

    public IRelayCommand RemoveCommand => new RelayCommand(() =>
    {
        var current = SelectedSnippet;
        if (current == null) return;
        Snippets.Remove(current);
        // After a removal the first remaining snippet is selected, or nothing when the list is
        // empty.
        SelectedSnippet = Snippets.Count > 0 ? Snippets[0] : null;
    });
}
