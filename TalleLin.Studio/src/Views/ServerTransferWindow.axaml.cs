/*
 * Loads the window markup, fits the window to the screen, and closes the window whenever the bound
 * ServerTransferViewModel raises CloseRequested.
 */
using System;
using TalleLin.Studio.Resources;
using Avalonia.Controls;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class ServerTransferWindow : Window
{
    public ServerTransferWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ServerTransferViewModel vm)
        {
            // The view model asks for the window to close by raising an event, and this handler
            // closes it.
            vm.CloseRequested += (_, _) => Close();
        }
    }
}
