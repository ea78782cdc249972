/*
 * Code-behind for the update dialog: once the window opens, it subscribes to the view model's
 * close request and starts the update check, and the Close button cancels any download before
 * closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();

        Opened += async (_, _) =>
        {
            if (DataContext is UpdateViewModel vm)
            {
                vm.CloseRequested += (_, closeStudio) =>
                {
                    Close();
                    // When closeStudio is true, the classic desktop lifetime's main window is
                    // closed too; under any other lifetime, only this dialog closes.
                    if (closeStudio && Avalonia.Application.Current?.ApplicationLifetime
                            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
                    {
                        life.MainWindow?.Close();
                    }
                };
                await vm.CheckAsync().ConfigureAwait(true);
            }
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UpdateViewModel vm)
        {
            vm.CancelDownloadCommand.Execute(null);
        }
        Close();
    }
}
