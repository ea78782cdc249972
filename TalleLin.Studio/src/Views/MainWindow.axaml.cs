/*
 * Code-behind for the main window that keeps the explorer column's layout in step with the view
 * model's IsExplorerVisible flag and routes tree and recent-list input to view model commands.
 * Subscriptions move to each new view model when DataContext changes, so only one view model
 * drives the window. Closing is cancelled first and the view model is asked to confirm. After
 * confirmation a flag is set and Close is called again. A restart request sets _restart before
 * closing, so OnClosed can launch the same executable again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set only after the user confirms discarding, so the second Close call passes through
    /// OnClosing without asking again.
    /// </summary>
    private bool _closingConfirmed;
    // Remembered width of the explorer column so collapsing/expanding
    // restores wherever the user had put their splitter.
    private GridLength _explorerWidth = new GridLength(340);
    /// <summary>
    /// Kept apart from DataContext so the previous view model can still be unsubscribed after
    /// DataContext already points elsewhere.
    /// </summary>
    private MainWindowViewModel? _observed;
    /// <summary>
    /// Cleared when the user declines to discard, so a cancelled close leaves no pending restart
    /// for a later plain exit.
    /// </summary>
    private bool _restart;

    public MainWindow()
    {
        InitializeComponent();
        // The tree may mark a double-tap as handled while toggling expansion,
        // so listen for handled events too. Opening the table's top rows is
        // idempotent, so a repeated delivery does no harm.
        ExplorerTree.AddHandler(
            InputElement.DoubleTappedEvent,
            OnExplorerDoubleTapped,
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unsubscribing first stops a replaced view model from resizing this window or triggering
        // restarts.
        if (_observed is not null)
        {
            _observed.PropertyChanged -= OnViewModelPropertyChanged;
            _observed.RestartRequested -= OnRestartRequested;
        }

        _observed = ViewModel;

        if (_observed is not null)
        {
            _observed.PropertyChanged += OnViewModelPropertyChanged;
            _observed.RestartRequested += OnRestartRequested;
            // Applied at once, because no PropertyChanged fires for the value the new view model
            // already holds.
            ApplyExplorerLayout(_observed.IsExplorerVisible);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsExplorerVisible) && _observed is not null)
        {
            ApplyExplorerLayout(_observed.IsExplorerVisible);
        }
    }

    private void ApplyExplorerLayout(bool visible)
    {
        var explorerColumn = WorkArea.ColumnDefinitions[0];
        var splitterColumn = WorkArea.ColumnDefinitions[1];

        if (visible)
        {
            explorerColumn.Width = _explorerWidth;
            splitterColumn.Width = new GridLength(5);
        }
        else
        {
            // Only an absolute width is remembered. Hiding an already collapsed Auto column keeps
            // the earlier width instead of storing Auto.
            if (explorerColumn.Width.IsAbsolute)
            {
                _explorerWidth = explorerColumn.Width;
            }

            // Auto fits the small rail button's own measured width.
            explorerColumn.Width = GridLength.Auto;
            splitterColumn.Width = new GridLength(3);
        }
    }

    private void OnExplorerRailPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is not { } model)
        {
            return;
        }

        model.IsExplorerVisible = true;
        // Marked handled so parent controls do not also process this press.
        e.Handled = true;
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        if (_closingConfirmed || ViewModel is not { } model)
        {
            return;
        }

        // Cancel is set before the await, because the handler returns to the caller at its first
        // await. The real close is reissued after confirmation.
        e.Cancel = true;

        // ConfigureAwait(true) resumes on the UI thread, where Close is called.
        var shouldClose = await model.ConfirmDiscardAsync().ConfigureAwait(true);
        if (!shouldClose)
        {
            _restart = false;
            return;
        }

        _closingConfirmed = true;
        Close();
    }

    private void OnRestartRequested(object? sender, EventArgs e)
    {
        _restart = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        if (!_restart)
        {
            return;
        }

        // ProcessPath can be null; then no new process is started and the app only closes.
        var executablePath = Environment.ProcessPath;
        if (executablePath is not null)
        {
            // UseShellExecute false starts the executable directly rather than through the shell.
            Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = false });
        }
    }

    private void OnExit(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnRecentOpen(object? sender, TappedEventArgs e) => OpenSelectedRecent();

    private void OnRecentKey(object? sender, KeyEventArgs e)
    {
        // Only Return opens an item; other keys stay unhandled so list navigation keeps working.
        if (e.Key != Key.Return)
        {
            return;
        }

        OpenSelectedRecent();
        e.Handled = true;
    }

    private void OpenSelectedRecent()
    {
        // Nothing happens when no item is selected or the selection is not a string.
        if (RecentList.SelectedItem is string path)
        {
            ViewModel?.OpenRecentCommand.Execute(path);
        }
    }

    private void OnExplorerDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only table nodes open, and only when the command currently allows it.
        if (ViewModel is { SelectedNode: { IsAnyTable: true } } model && model.SelectTopCommand.CanExecute(null))
        {
            model.SelectTopCommand.Execute(null);
        }
    }

    private void OnExplorerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Context menus anchor to the control, not the pointer: select first so
        // the menu's DataContext is the node that was right-clicked.
        if (!e.GetCurrentPoint(ExplorerTree).Properties.IsRightButtonPressed || ViewModel is not { } model)
        {
            return;
        }

        // The source may be a visual nested inside the item, so walk up to the enclosing
        // TreeViewItem. A right-click on empty tree space leaves the selection unchanged.
        if (e.Source is Control source
            && source.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext is ExplorerNode node)
        {
            model.SelectedNode = node;
        }
    }
}
