/*
 * Builds the About layout, fits it on screen, and handles the close and website buttons.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Small About window with application identity and a close button.
/// </summary>
public sealed partial class AboutWindow : Window
{
    private readonly IDialogService _dialogs;

    public AboutWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
    }

    /// <summary>
    /// Chains to the parameterless constructor so layout and fitting run first.
    /// </summary>
    public AboutWindow(IDialogService dialogs) : this() => _dialogs = dialogs;

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Without a dialog service the link does nothing.
    /// </summary>
    private void OnSite(object? sender, RoutedEventArgs e) => _dialogs?.OpenUrl("https://vendor-site.example");
}
