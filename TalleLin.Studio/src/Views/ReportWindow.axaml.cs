/*
 * Code-behind for the report dialog that closes it, or copies each row of the bound report view
 * model to the clipboard as its name, a tab and its value on one line.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class ReportWindow : Window
{
    public ReportWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        // Nothing is copied when no report view model is bound or no clipboard is available.
        if (DataContext is not ReportViewModel viewModel || Clipboard is null) return;
        var builder = new System.Text.StringBuilder();
        // A row named Pages with value 12 becomes "Pages", a tab, "12" and a line break.
        foreach (var row in viewModel.Rows)
            builder.Append(row.Name).Append('\t').AppendLine(row.Value);
        // ConfigureAwait(true) resumes on the UI thread after the clipboard call.
        await Clipboard.SetTextAsync(builder.ToString()).ConfigureAwait(true);
    }
}
