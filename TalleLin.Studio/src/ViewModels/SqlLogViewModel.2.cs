/*
 * Presents the shared SqlLog entries; Entries is the same collection as SqlLog.Entries, so
 * clearing the log or adding statements elsewhere shows up here directly. Copy and CopyAll write
 * to the main window's clipboard, and Open publishes the selected entry's target in
 * NavigationRequested for the view to act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using TalleLin.Studio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalleLin.Studio.ViewModels;

public partial class SqlLogViewModel : ObservableObject
{
    public ObservableCollection<SqlLogEntry> Entries { get; } = SqlLog.Entries;
    public IReadOnlyList<string> Filters { get; } = ["All", "Query", "Change", "Error"];

    [ObservableProperty] private SqlLogEntry? _selectedEntry;
    [ObservableProperty] private int _filterIndex;
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// Null when the app is not running a classic desktop lifetime or has no main window yet, and
    /// then both copy commands do nothing.
    /// </summary>
    private static IClipboard? Clipboard => (App.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;

    public IRelayCommand ClearCommand => new RelayCommand(() => SqlLog.Clear());

    public IAsyncRelayCommand CopyCommand => new AsyncRelayCommand(async () =>
    {
        if (SelectedEntry != null && Clipboard != null) await Clipboard.SetTextAsync(SelectedEntry.Sql);
    });

    public IAsyncRelayCommand CopyAllCommand => new AsyncRelayCommand(async () =>
    {
        // Each statement gets a trailing semicolon before joining; an empty log copies an empty
        // string.
        if (Clipboard != null) await Clipboard.SetTextAsync(string.Join(";\n\n", Entries.Select(item => item.Sql + ";")));
    });

    public IRelayCommand OpenCommand => new RelayCommand(() =>
    {
        var selected = SelectedEntry;
        // Entries without an open target are ignored, and NavigationRequested keeps its previous
        // value.
        if (selected?.OpenTarget == null) return;
        NavigationRequested = selected.OpenTarget;
    });

    /// <summary>
    /// Holds the connection, name and sheet of the entry to open, and is set without a change
    /// notification.
    /// </summary>
    public (string Connection, string Name, string Sheet)? NavigationRequested { get; private set; }
}
