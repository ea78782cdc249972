/*
 * Closes the window when the Cancel button is clicked or when the view model raises
 * CloseRequested.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class IndexDesignerWindow : Window
{
    public IndexDesignerWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
        // Hooked on DataContext changes so that a view model assigned after construction still
        // gets its CloseRequested wired to Close.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is IndexDesignerViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
