/*
 * Code-behind for the print options dialog, whose Enter and Escape keys reach OnPrint and OnCancel
 * through the buttons' IsDefault and IsCancel flags.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.Resources;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Dialog for PDF print options (printer / copies / pages). Print asks the
/// view-model to confirm and closes on success; cancel just closes.
/// </summary>
public sealed partial class PdfPrintWindow : Window
{
    public PdfPrintWindow()
    {
        InitializeComponent();
    }

    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        // A missing or different DataContext, or a false Confirm result, leaves the window open.
        if (DataContext is PdfPrintViewModel vm && vm.Confirm())
            Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
