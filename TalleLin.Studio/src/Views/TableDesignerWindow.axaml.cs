/*
 * Shows the table designer window and closes it either when the bound view model raises
 * CloseRequested or when the Cancel button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class TableDesignerWindow : Window
{
    public TableDesignerWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is TableDesignerViewModel viewModel)
                viewModel.CloseRequested += (_, _) => Close();
        };
    }

    /// <summary>
    /// Cancel closes the window directly and never goes through the view model.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
