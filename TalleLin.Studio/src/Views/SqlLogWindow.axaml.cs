/*
 * Hosts the SQL log window and rewires it whenever its DataContext changes, so the view model can
 * close the window and every log change queues a row reload on the UI thread. The log handler is
 * removed when the view model changes or the window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Janela do log SQL (não-modal). Re-renderiza quando o log muda (`Changed`)
/// e delega as ações à <see cref="SqlLogViewModel"/>.
/// </summary>
public sealed partial class SqlLogWindow : Window
{
    private SqlLogViewModel? _viewModel;

    public SqlLogWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);

        DataContextChanged += (_, _) =>
        {
            // Unhooks the previous view model's log first, so a replaced log stops triggering
            // reloads here.
            Detach();
            _viewModel = DataContext as SqlLogViewModel;
            if (_viewModel is not null)
            {
                _viewModel.CloseRequested += (_, _) => Close();
                _viewModel.Log.Changed += OnLogChanged;
            }
        };
        // After closing, log changes no longer reach this window.
        Closed += (_, _) => Detach();
    }

    private void Detach()
    {
        if (_viewModel is not null)
        {
            _viewModel.Log.Changed -= OnLogChanged;
        }
    }

    // Recarrega a vista quando chega uma entrada nova.
    private void OnLogChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => _viewModel?.Reload());

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    /// <summary>
    /// A double-tap on a row runs the same command as the Open button.
    /// </summary>
    private void OnOpen(object? sender, TappedEventArgs e) => _viewModel?.OpenCommand.Execute(null);
}
