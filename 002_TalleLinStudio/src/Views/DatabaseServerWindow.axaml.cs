/*
 * Sizes itself to the screen when constructed, then closes whenever its DatabaseServerViewModel
 * raises CloseRequested.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class DatabaseServerWindow : Window
{
    public DatabaseServerWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A DataContext of any other type gets no close hook, so nothing from it can close the
        // window.
        if (DataContext is DatabaseServerViewModel vm)
            vm.CloseRequested += (_, _) => Close();
    }
}
