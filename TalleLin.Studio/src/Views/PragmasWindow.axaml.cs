using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Janela de configuração de pragmas.
/// </summary>
public sealed partial class PragmasWindow : Window
{
    public PragmasWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
        DataContextChanged += (_, _) =>
        {
            // Other DataContext types get no close hook, leaving only the cancel button to close
            // the window.
            if (DataContext is PragmasViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
