/*
 * Code-behind for the history dialog: it fits the window to the screen, closes it when the view
 * model raises CloseRequested, and sends list double-taps to the view model's OpenCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);

        // DataContext is usually assigned after construction, so the close hookup waits for a
        // HistoryViewModel to arrive.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is HistoryViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnOpen(object? sender, TappedEventArgs e)
    {
        // Double-tap runs the same command as the Open button.
        if (DataContext is HistoryViewModel vm) vm.OpenCommand.Execute(null);
    }
}
