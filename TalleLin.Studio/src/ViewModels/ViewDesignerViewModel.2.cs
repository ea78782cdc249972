/*
 * Holds the state behind the view designer screen: the current ViewDesign, the status line, the
 * selected join or table, the output columns, the SQL text and the preview, all bound by the XAML.
 * The toolkit generates change notification for each property, so assigning one updates its bound
 * controls. Properties with private setters are shown by the view but changed only from inside
 * this class. Typing in the source search box rebuilds FilteredSources from Design.Sources.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Services;
using TalleLin.Studio.Utils;

namespace TalleLin.Studio.ViewModels;

public partial class ViewDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Commands are created once here and never replaced, so their bindings stay valid. Check all
    /// and Uncheck all share ToggleAllOutputs and differ only in the flag they pass.
    /// </summary>
    public ViewDesignerViewModel()
    {
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        AddTableCommand = new AsyncRelayCommand(AddTableAsync);
        RemoveTableCommand = new RelayCommand(RemoveSelectedTable);
        CheckAllCommand = new RelayCommand(() => ToggleAllOutputs(true));
        UncheckAllCommand = new RelayCommand(() => ToggleAllOutputs(false));
        RemoveOutputCommand = new RelayCommand<DesignOutput>(RemoveOutput);
        RemoveJoinCommand = new RelayCommand(RemoveSelectedJoin);
    }

    public DatabaseConnection? DbConnection { get; set; }

    #region === Commands ===

    public IRelayCommand SaveCommand { get; }
    public IRelayCommand AddTableCommand { get; }
    public IRelayCommand RemoveTableCommand { get; }
    public IRelayCommand CheckAllCommand { get; }
    public IRelayCommand UncheckAllCommand { get; }
    /// <summary>
    /// Each output row's ✕ button passes its own DesignOutput as the parameter, so the command
    /// knows which row to remove.
    /// </summary>
    public IRelayCommand<DesignOutput?> RemoveOutputCommand { get; }
    public IRelayCommand RemoveJoinCommand { get; }

    #endregion

    #region === Status ===

    /// <summary>
    /// The toolbar shows StatusText in grey when StatusIsOk is true and in bold red when
    /// StatusIsError is true. The two flags are kept separate so that both can be false and no
    /// status is shown.
    /// </summary>
    [ObservableProperty]
    public partial string? StatusText { get; private set; }

    [ObservableProperty]
    public partial bool StatusIsOk { get; private set; }

    [ObservableProperty]
    public partial bool StatusIsError { get; private set; }

    #endregion

    #region === ViewDesign ===

    [ObservableProperty]
    public partial ViewDesign? Design { get; private set; }

    #endregion

    #region === Source filtering ===

    [ObservableProperty]
    public partial string SourceFilter { get; set; } = "";

    /// <summary>
    /// The toolkit calls this on every change of SourceFilter, so the list is filtered live as the
    /// user types.
    /// </summary>
    partial void OnSourceFilterChanged(string value) => RefreshFilteredSources();

    /// <summary>
    /// The same collection instance is cleared and refilled rather than replaced, so the bound
    /// ListBox keeps its ItemsSource and only sees the item changes.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<DesignSource> FilteredSources { get; private set; } = [];

    private void RefreshFilteredSources()
    {
        // Clearing comes first, so when Design is null the list ends up empty instead of keeping
        // stale sources.
        FilteredSources.Clear();

        if (Design is null)
            return;

        // Trimming means a filter of spaces shows every source, and a filter of " ord " matches
        // "Orders" and "order_totals" because the comparison ignores case.
        var filter = SourceFilter.Trim();
        foreach (var source in Design.Sources)
        {
            if (!string.IsNullOrEmpty(filter) &&
                !source.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;

            FilteredSources.Add(source);
        }
    }

    [ObservableProperty]
    public partial DesignSource? SelectedSource { get; set; }

    #endregion

    #region ==== TABS ====

    #region === Edit tab selections ===

    /// <summary>
    /// Starts as true so the hint text shows before any table or join has been selected.
    /// </summary>
    [ObservableProperty]
    public partial bool HasNoSelection { get; private set; } = true;

    // ---- Join selection ----

    [ObservableProperty]
    public partial bool IsJoinSelected { get; private set; }

    [ObservableProperty]
    public partial string? JoinTitle { get; private set; }

    [ObservableProperty]
    public partial bool JoinIsInner { get; set; }

    [ObservableProperty]
    public partial bool JoinIsLeft { get; set; }

    [ObservableProperty]
    public partial bool JoinIsRight { get; set; }

    [ObservableProperty]
    public partial string? JoinLeftText { get; private set; }

    [ObservableProperty]
    public partial string? JoinRightText { get; private set; }

    [ObservableProperty]
    public partial string? JoinCondition { get; private set; }

    // ---- Table selection ----

    [ObservableProperty]
    public partial DesignTable? SelectedTable { get; set; }

    [ObservableProperty]
    public partial bool IsTableSelected { get; private set; }

    [ObservableProperty]
    public partial string? SelectedTableTitle { get; set; }

    [ObservableProperty]
    public partial string? SelectedTableKind { get; private set; }

    [ObservableProperty]
    public partial string? SelectedTableSummary { get; private set; }

    #endregion --- Edit tab selections ---

    #region === Design tab ===

    [ObservableProperty]
    public partial bool Distinct { get; set; }

    [ObservableProperty]
    public partial string? LimitText { get; set; }

    /// <summary>
    /// Two-way bound to the TabControl, where 0 is Design, 1 is SQL and 2 is the preview tab.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedTab { get; set; }

    [ObservableProperty]
    public partial string? ColumnsHeader { get; private set; }

    [ObservableProperty]
    public partial ObservableCollection<DesignOutput> Outputs { get; set; } = [];

    [ObservableProperty]
    public partial DesignOutput? SelectedOutput { get; set; }

    #endregion --- === Design tab ===

    #region === SQL tab ===

    /// <summary>
    /// Bound to the "SQL edited manually" check box on the SQL tab.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSqlEdited { get; set; }

    [ObservableProperty]
    public partial string? Sql { get; set; }

    #endregion --- === SQL tab ===

    #region === Preview tab ===

    [ObservableProperty]
    public partial string? PreviewHeader { get; private set; }

    [ObservableProperty]
    public partial ResultViewModel? Preview { get; set; }

    #endregion --- === Preview tab ===

    #endregion --- ==== TABS ====
}
