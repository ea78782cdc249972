/*
 * Code-behind for the snippets dialog, which fits itself to the screen, closes when its view model
 * raises CloseRequested, and saves through the view model on every close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Janela de gerência de snippets SQL.
/// Salva automaticamente ao fechar (X ou botão Fechar).
/// </summary>
public sealed partial class SnippetsWindow : Window
{
    public SnippetsWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
        DataContextChanged += (_, _) =>
        {
            // A DataContext of any other type gets no close handler.
            if (DataContext is SnippetsViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
        // Qualquer forma de fechar (X, Alt+F4, BtnFechar) persiste no disco.
        Closing += (_, _) => (DataContext as SnippetsViewModel)?.SaveCommand.Execute(null);
    }

    /// <summary>
    /// Close raises Closing, so this button also saves.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
