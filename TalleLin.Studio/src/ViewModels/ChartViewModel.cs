/*
 * Charts one query result in the chart window. The user picks the chart kind, the X column and
 * the value columns; every change rebuilds Chart through ChartData.Build over the rows the result
 * grid shows, in its order. Hint tells of rows and series the chart left out, Error of why nothing
 * is drawn. Export asks for a PNG file and hands its path to the window, which renders it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

public sealed partial class ChartViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly ResultViewModel _result;
    /// <summary>Result column of each entry of XColumns and YColumns (columns hidden by the grid are left out).</summary>
    private readonly int[] _columns;
    private readonly int[] _rows;
    private readonly bool _hasNumeric;

    public ChartViewModel(IDialogService dialogs, ResultViewModel result)
    {
        _dialogs = dialogs;
        _result = result;
        Title = string.Format(CultureInfo.CurrentCulture, Strings.ChartWindowTitle, result.Header);
        ChartKinds = [Strings.ChartKindBar, Strings.ChartKindLine, Strings.ChartKindScatter, Strings.ChartKindPie];
        var set = result.Result;
        _columns = Enumerable.Range(result.ViewFirstColumn, set.Columns.Count - result.ViewFirstColumn).ToArray();
        _rows = Enumerable.Range(0, result.VisibleCount).Select(result.View.DataRow).ToArray();
        XColumns = _columns.Select(c => set.Columns[c]).ToList();
        // X defaults to the first column that is not numeric (a label), and the values to every
        // numeric column besides it.
        var numeric = _columns.Select(c => ChartData.IsNumericColumn(set, _rows, c)).ToArray();
        _hasNumeric = numeric.Contains(true);
        SelectedXIndex = Math.Max(0, Array.IndexOf(numeric, false));
        foreach (var (c, i) in _columns.Select((c, i) => (c, i)))
        {
            var option = new ChartColumnOption(set.Columns[c]) { IsSelected = numeric[i] && i != SelectedXIndex };
            option.PropertyChanged += (_, _) => Rebuild();
            YColumns.Add(option);
        }
        Rebuild();
    }

    /// <summary>Raised with the chosen PNG path; the window renders the chart into it.</summary>
    public event EventHandler<string>? ExportRequested;

    public string Title { get; }
    public IReadOnlyList<string> ChartKinds { get; }
    public IReadOnlyList<string> XColumns { get; }
    public ObservableCollection<ChartColumnOption> YColumns { get; } = [];

    /// <summary>Index into ChartKinds, in ChartKind order.</summary>
    [ObservableProperty]
    public partial int SelectedKindIndex { get; set; }

    [ObservableProperty]
    public partial int SelectedXIndex { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanExport)), NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    public partial ChartData? Chart { get; set; }

    [ObservableProperty]
    public partial string ChartTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? Hint { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    public bool CanExport => Chart is { IsEmpty: false };

    partial void OnSelectedKindIndexChanged(int value) => Rebuild();

    partial void OnSelectedXIndexChanged(int value) => Rebuild();

    [RelayCommand(CanExecute = nameof(CanExport))]
    public async Task ExportAsync()
    {
        var path = await _dialogs.SaveFileAsync(Strings.ChartExport, FileKind.Image, Strings.ChartFileName + ".png");
        if (path is not null) ExportRequested?.Invoke(this, path);
    }

    private void Rebuild()
    {
        // Runs for the first time once the constructor has filled YColumns.
        if (YColumns.Count == 0 || SelectedXIndex < 0) return;
        var values = YColumns.Select((option, i) => (option, i)).Where(p => p.option.IsSelected).Select(p => _columns[p.i]).ToList();
        Chart = ChartData.Build((ChartKind)SelectedKindIndex, _result.Result, _rows, _columns[SelectedXIndex], values);
        ChartTitle = string.Format(CultureInfo.CurrentCulture, Strings.ChartHeading,
            string.Join(", ", values.Select(c => _result.Result.Columns[c])), XColumns[SelectedXIndex]);
        Error = Chart.Error is null || _hasNumeric ? Chart.Error : Strings.ChartNoNumeric;
        var notes = new List<string>();
        if (Chart.HiddenSeries > 0)
            notes.Add(string.Format(CultureInfo.CurrentCulture, Strings.ChartHiddenSeries, Chart.HiddenSeries));
        if (Chart.Omitted > 0)
            notes.Add(string.Format(CultureInfo.CurrentCulture, Strings.ChartOmitted, Chart.Omitted));
        Hint = notes.Count == 0 ? null : string.Join(' ', notes);
    }
}

/// <summary>One value column the chart may plot.</summary>
public sealed partial class ChartColumnOption(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
