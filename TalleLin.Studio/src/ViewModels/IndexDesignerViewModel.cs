/*
 * Builds a CREATE INDEX statement from a table's columns and runs it. Each column becomes a
 * choice, and its inclusion, direction and place in the list decide the index's columns. Any
 * change to a choice, to the uniqueness or to the name calls Refresh, which rebuilds the preview
 * and re-suggests the name until the user sets one. Create requires at least one column and a
 * valid name. It then runs the same statement builder that the preview uses, and on success it
 * calls the applied callback and asks the dialog to close.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>A column that may be indexed, with its name, type and sort order for the index being built.</summary>
public sealed partial class IndexColumnChoice : ObservableObject
{
    /// <summary>The column's name.</summary>
    public required string Name { get; init; }

    /// <summary>The column's declared type.</summary>
    public required string Type { get; init; }

    /// <summary>Whether the column takes part in the index.</summary>
    [ObservableProperty]
    public partial bool Included { get; set; }

    /// <summary>Whether the column is sorted descending rather than ascending.</summary>
    [ObservableProperty]
    public partial bool Descending { get; set; }
}

/// <summary>Designs one index on a table — its name, its uniqueness, and the columns to include: which, in
/// what order, and ascending or descending. The CREATE statement shown as a preview is the same one that gets
/// run.</summary>
public sealed partial class IndexDesignerViewModel : ObservableObject
{
    private readonly StudioDatabase _database;
    private readonly DatabaseSchema _schema;
    private readonly SchemaTable _table;
    private readonly Action _applied;
    /// <summary>
    /// Becomes true the first time the name changes other than through Refresh. It is never reset,
    /// so from then on the suggestion is frozen.
    /// </summary>
    private bool _nameTouched;
    /// <summary>
    /// True only while Refresh itself writes IndexName, so OnIndexNameChanged can tell that write
    /// from one made by the user.
    /// </summary>
    private bool _settingName;

    public IndexDesignerViewModel(StudioDatabase database, DatabaseSchema schema, SchemaTable table, Action applied)
    {
        _database = database;
        _schema = schema;
        _table = table;
        _applied = applied;
        foreach (var column in table.Columns)
        {
            var choice = new IndexColumnChoice { Name = column.Name, Type = column.Type };
            // Any property change on a choice, such as Included or Descending, triggers a Refresh
            // of the name and preview.
            choice.PropertyChanged += OnColumnChanged;
            Columns.Add(choice);
        }

        // Runs once so the dialog opens with a suggested name and a preview before any column is
        // included.
        Refresh();
    }

    /// <summary>Raised when the dialog should close (after the index is created).</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The designer's window title.</summary>
    public string Title => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        Strings.IndexDesignerTitle, _table.Name);

    /// <summary>The columns that may be indexed, in the order they are built.</summary>
    public ObservableCollection<IndexColumnChoice> Columns { get; } = new();

    /// <summary>The column the move buttons act on.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveDownCommand))]
    public partial IndexColumnChoice? SelectedColumn { get; set; }

    /// <summary>The index's name.</summary>
    [ObservableProperty]
    public partial string IndexName { get; set; } = string.Empty;

    /// <summary>Whether the index is unique.</summary>
    [ObservableProperty]
    public partial bool Unique { get; set; }

    /// <summary>The CREATE INDEX statement the selection produces.</summary>
    [ObservableProperty]
    public partial string Preview { get; set; } = string.Empty;

    /// <summary>
    /// Null until a Create fails. It then holds the validation or database message, and a later
    /// successful Create clears it.
    /// </summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    /// <summary>The included columns' specs, in the order they are to be indexed.</summary>
    public List<IndexColumnSpec> Selected()
    {
        var specs = new List<IndexColumnSpec>();
        // Order follows Columns, not the table's declared order. With table columns a, b, c, after
        // c is moved to the top and a and c are included, the specs are c then a.
        foreach (var column in Columns)
        {
            if (column.Included)
            {
                specs.Add(new IndexColumnSpec(column.Name, column.Descending));
            }
        }

        return specs;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void MoveUp() => Move(-1);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public void MoveDown() => Move(1);

    /// <summary>Creates the index with the current selection, or says why it cannot.</summary>
    [RelayCommand]
    public void Create()
    {
        var columns = Selected();
        if (columns.Count == 0)
        {
            Error = Strings.IndexNoColumns;
            return;
        }

        // Uses the same name check as a table rename, with no current name passed in.
        var nameError = TableRename.ValidateName(_schema, _table.Schema, currentName: null, IndexName);
        if (nameError is not null)
        {
            Error = nameError;
            return;
        }

        try
        {
            _database.Execute(IndexSql.Create(_table, IndexName, Unique, columns));
            // Cleared only after the statement runs without throwing. On an TalleLinException the
            // message is shown and the dialog stays open.
            Error = null;
            _applied();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (TalleLinException ex)
        {
            Error = ex.Message;
        }
    }

    private bool HasSelection() => SelectedColumn is not null;

    /// <summary>Swaps the selected column with its neighbour (−1 up, +1 down) — the order is the order the
    /// index is built in.</summary>
    private void Move(int delta)
    {
        var selected = SelectedColumn;
        if (selected is null)
        {
            return;
        }

        var index = Columns.IndexOf(selected);
        // For the first column, MoveUp gives target −1 and for the last, MoveDown gives Count.
        // Both are ignored, so the ends do nothing.
        var target = index + delta;
        if (target < 0 || target >= Columns.Count)
        {
            return;
        }

        Columns.Move(index, target);
        // Reselects the moved choice. Refresh is needed because moving a choice raises no
        // PropertyChanged on it, so the preview would otherwise keep the old order.
        SelectedColumn = selected;
        Refresh();
    }

    private void OnColumnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    /// <summary>Re-suggests the name while the user has not picked one, and regenerates the preview.</summary>
    private void Refresh()
    {
        var columns = Selected();
        if (!_nameTouched)
        {
            _settingName = true;
            // This write raises OnIndexNameChanged, which calls Refresh again. The inner call
            // suggests the same name, the property sees no change and raises nothing, so the
            // recursion stops after one level.
            IndexName = IndexSql.SuggestName(_table, columns, Unique);
            _settingName = false;
        }

        Preview = columns.Count == 0
            ? Strings.IndexNoColumns
            : IndexSql.Create(_table, IndexName.Length == 0 ? "?" : IndexName, Unique, columns);
    }

    partial void OnIndexNameChanged(string value)
    {
        if (!_settingName)
        {
            // Any outside change marks the name as the user's, even clearing it. An empty name
            // then previews as "?" and is left to ValidateName when Create runs.
            _nameTouched = true;
        }

        Refresh();
    }

    /// <summary>
    /// Uniqueness is passed to SuggestName, so toggling it can change an untouched suggested name
    /// as well as the preview.
    /// </summary>
    partial void OnUniqueChanged(bool value) => Refresh();
}
