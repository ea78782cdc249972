/*
 * Loads the application's XAML, then, under a classic desktop lifetime, creates the main window,
 * restores saved state into its view model and makes it the main window. The files to reopen come
 * from the command-line arguments when there are any, and otherwise from the reopen list that the
 * update service loads.
 */
using System.Runtime.CompilerServices;
using Avalonia.Markup.Xaml;
using AvaloniaEdit.TextMate;
using TalleLin.Studio.Quick.Controls;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Studio.Views;
using TextMateSharp.Grammars;

namespace TalleLin.Studio;

public partial class App : Avalonia.Application
{
    #region " events "

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();

            if (window.DataContext is MainWindowViewModel vm)
            {
                string[] cli = [.. desktop.Args ?? []];
                // Command-line arguments replace the saved reopen list entirely; the two are never
                // merged.
                vm.ApplyState(AppState.Load(), [.. (cli.Length > 0 ? cli : [.. new AppUpdateService().Load().Reopen])]);
            }
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }

    #endregion
}
