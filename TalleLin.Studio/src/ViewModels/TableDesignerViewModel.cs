/*
 * Edits a draft table design and keeps a SQL preview in step with it. The constructor hooks every
 * existing column, foreign key and index, and also each of the three collections, so any edit or
 * structural change regenerates the preview through TableSqlGenerator. Commands add, remove and
 * reorder items and keep the selection on the item they touch. Apply runs the same generated
 * statements inside a single transaction. It then either reports success through the applied
 * callback and CloseRequested, or leaves the designer open with Error set.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>Editor of one table's design, with a live SQL preview.</summary>
public sealed partial class TableDesignerViewModel : ObservableObject
{
    private readonly StudioDatabase _database;
    /// <summary>
    /// Callback run only after a successful commit, before CloseRequested is raised.
    /// </summary>
    private readonly Action _applied;

    public TableDesignerViewModel(StudioDatabase database, TableDesign design,
        IReadOnlyList<string> tables, Action applied)
    {
        _database = database;
        _applied = applied;
        Design = design;
        TableName = design.Name;
        Tables = tables;
        // Items that already exist need their own PropertyChanged hook; OnCollectionChanged hooks
        // only items added later.
        foreach (var column in design.Columns) column.PropertyChanged += OnItemChanged;
        foreach (var foreignKey in design.ForeignKeys) foreignKey.PropertyChanged += OnItemChanged;
        foreach (var index in design.Indexes) index.PropertyChanged += OnItemChanged;
        design.Columns.CollectionChanged += OnCollectionChanged;
        design.ForeignKeys.CollectionChanged += OnCollectionChanged;
        design.Indexes.CollectionChanged += OnCollectionChanged;
        // Fills Preview at once so the first render shows either the pending statements or the
        // no-changes text.
        UpdatePreview();
    }

    /// <summary>Raised when the designer should close: applied or cancelled.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The draft being edited.</summary>
    public TableDesign Design { get; }

    /// <summary>The window title.</summary>
    public string Title => Design.IsNew
        ? Strings.DesignerNewTitle
        : string.Format(CultureInfo.CurrentCulture, Strings.DesignerEditTitle, Design.Original.Name);

    /// <summary>
    /// These pass through static lists on TableDesign, so every designer instance offers the same
    /// choices.
    /// </summary>
    public IReadOnlyList<string> Types => TableDesign.Types;
    public IReadOnlyList<string> Collations => TableDesign.Collations;
    public IReadOnlyList<string> Actions => TableDesign.Actions;
    /// <summary>The tables a foreign key can reference.</summary>
    public IReadOnlyList<string> Tables { get; }

    /// <summary>The table's name.</summary>
    [ObservableProperty]
    public partial string TableName { get; set; }

    partial void OnTableNameChanged(string value)
    {
        // Design.Name is written before the preview is rebuilt, so the generator sees the new
        // name.
        Design.Name = value;
        UpdatePreview();
    }

    /// <summary>The selected column.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveColumnCommand), nameof(MoveUpCommand), nameof(MoveDownCommand))]
    public partial ColumnDesign? SelectedColumn { get; set; }

    /// <summary>The selected foreign key.</summary>
    [ObservableProperty]
    public partial ForeignKeyDesign? SelectedForeignKey { get; set; }

    /// <summary>The selected index.</summary>
    [ObservableProperty]
    public partial IndexDesign? SelectedIndex { get; set; }

    /// <summary>The statements the current design would run.</summary>
    [ObservableProperty]
    public partial string Preview { get; set; } = string.Empty;

    /// <summary>The error the last Apply raised, or null.</summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    [RelayCommand]
    public void AddColumn()
    {
        // The default name uses the count before the add, so a table with 3 columns gets
        // "columna4".
        var column = new ColumnDesign
        {
            Name = "columna" + (Design.Columns.Count + 1).ToString(CultureInfo.InvariantCulture),
            Type = "TEXT",
        };
        Design.Columns.Add(column);
        // The selection is set after Add, so the collection event has already refreshed the
        // preview.
        SelectedColumn = column;
    }

    [RelayCommand(CanExecute = nameof(HasColumn))]
    public void RemoveColumn()
    {
        // The collection event rebuilds the preview after the removal.
        if (SelectedColumn is { } column) Design.Columns.Remove(column);
    }

    [RelayCommand(CanExecute = nameof(CanMove))]
    public void MoveUp() => Move(-1);

    [RelayCommand(CanExecute = nameof(CanMove))]
    public void MoveDown() => Move(1);

    [RelayCommand]
    public void AddForeignKey()
    {
        var foreignKey = new ForeignKeyDesign
        {
            ReferencedTable = Tables.Count > 0 ? Tables[0] : string.Empty,
            Columns = SelectedColumn?.Name ?? string.Empty,
        };
        Design.ForeignKeys.Add(foreignKey);
        SelectedForeignKey = foreignKey;
    }

    [RelayCommand]
    public void RemoveForeignKey()
    {
        // Only keys not marked IsExisting can be removed here; for an existing key the command
        // does nothing.
        if (SelectedForeignKey is { IsExisting: false } foreignKey)
            Design.ForeignKeys.Remove(foreignKey);
    }

    [RelayCommand]
    public void AddIndex()
    {
        var index = new IndexDesign { Columns = SelectedColumn?.Name ?? string.Empty };
        Design.Indexes.Add(index);
        SelectedIndex = index;
    }

    [RelayCommand]
    public void RemoveIndex()
    {
        if (SelectedIndex is { } index) Design.Indexes.Remove(index);
    }

    /// <summary>Persists the design against the open connection.</summary>
    [RelayCommand]
    public void Apply()
    {
        var statements = TableSqlGenerator.Generate(Design);
        // With no pending statements, the designer closes without touching the database or calling
        // the applied callback.
        if (statements.Count == 0)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        try
        {
            using (var transaction = _database.Connection.BeginTransaction())
            {
                foreach (var sql in statements)
                {
                    // Each statement gets its own command, enlisted in the shared transaction.
                    using var command = _database.Connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = sql;
                    // Each statement is logged before it executes, so a failing statement also
                    // appears in the log.
                    SqlLog.Shared.Add(SqlLogSource.Studio, _database.DisplayName, sql);
                    command.ExecuteNonQuery();
                }
                // Commit is reached only if every statement succeeded; otherwise the transaction
                // is disposed uncommitted.
                transaction.Commit();
            }
            Error = null;
            _applied();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (TalleLin.Data.TalleLinException exception)
        {
            // On failure the designer stays open and shows the message; _applied and
            // CloseRequested are skipped.
            Error = exception.Message;
        }
    }

    private void Move(int delta)
    {
        if (SelectedColumn is not { } column) return;
        var index = Design.Columns.IndexOf(column);
        var target = index + delta;
        // Moves past either end are ignored: moving up from index 0 gives target -1, and nothing
        // changes.
        if (target < 0 || target >= Design.Columns.Count) return;
        Design.Columns.Move(index, target);
        // The selection is set again after the move so it stays on the moved column.
        SelectedColumn = column;
    }

    private bool HasColumn() => SelectedColumn is not null;

    /// <summary>
    /// Reordering is offered only for new tables.
    /// </summary>
    private bool CanMove() => Design.IsNew && SelectedColumn is not null;

    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added items get hooked here; the preview is rebuilt for every kind of collection
        // change.
        if (e.NewItems is not null)
            foreach (INotifyPropertyChanged item in e.NewItems)
                item.PropertyChanged += OnItemChanged;
        UpdatePreview();
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        try
        {
            var statements = TableSqlGenerator.Generate(Design);
            // Statements are joined with a blank line and each ends with a semicolon: A and B
            // become "A;\n\nB;".
            Preview = statements.Count == 0 ? Strings.DesignerNoChanges : string.Join(";\n\n", statements) + ";";
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            // A design the generator rejects shows the exception message in place of SQL, instead
            // of throwing out of the change handler.
            Preview = ex.Message;
        }
    }
}
