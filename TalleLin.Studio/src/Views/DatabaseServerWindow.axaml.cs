/*
 * Sizes itself to the screen when constructed and gives the markup's lists the item layouts built
 * in code (ItemTemplates, BuildDatabaseRow), then closes whenever its DatabaseServerViewModel
 * raises CloseRequested.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using TalleLin.Studio.Interop;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class DatabaseServerWindow : Window
{
    public DatabaseServerWindow()
    {
        InitializeComponent();
        StepList.ItemsPanel = new FuncTemplate<Panel?>(ItemTemplates.CreateItemsPanel);
        StepList.ItemTemplate = new FuncDataTemplate<ServerRunStep>((_, _) => ItemTemplates.CreateStepItem());
        DialectBox.ItemTemplate = new FuncDataTemplate<IDatabaseDialect>((_, _) => ItemTemplates.CreateMessageItem());
        TableList.ItemTemplate = new FuncDataTemplate<ServerTableChoice>((_, _) => ItemTemplates.CreateOptionItem());
        OutcomeList.ItemTemplate = new FuncDataTemplate<ServerTableOutcome>((_, _) => BuildDatabaseRow());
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
