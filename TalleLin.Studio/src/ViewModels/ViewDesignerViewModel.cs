/*
 * Backs the view designer window: it keeps a ViewDesign model, the SQL text and the Avalonia
 * bindings consistent in both directions. Model edits (tables, joins, outputs, DISTINCT, LIMIT)
 * flow through collection and property handlers into Regenerate, which rewrites Sql. Hand edits to
 * Sql are validated with EXPLAIN on every change and reach the model only through ApplySql. The
 * shared _generating flag marks writes made by the code itself, so those writes neither loop back
 * into the model nor count as hand edits. DiagramChanged tells the window to redraw, RunPreview
 * reads the first rows, and Save swaps the view inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>Visual designer for VIEW objects</summary>
public sealed partial class ViewDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on rows read into the preview; one more row is read only to detect truncation.
    /// </summary>
    public const int PreviewRows = 100;

    private readonly StudioDatabase _database;
    private readonly DatabaseSchema _schema;
    /// <summary>
    /// Null when creating a new view; IsNew, SaveScript, Save and ValidateName all branch on it.
    /// </summary>
    private readonly SchemaView _existing;
    /// <summary>
    /// Called after a successful save, before the window is asked to close.
    /// </summary>
    private readonly Action _refresh;
    /// <summary>
    /// True while the code itself writes Sql, Distinct, LimitText or column flags. Handlers then
    /// return early, so those writes are not pushed back into the model and are not marked as hand
    /// edits.
    /// </summary>
    private bool _generating;

    public ViewDesignerViewModel(StudioDatabase database, DatabaseSchema schema, SchemaView? existing, Action refresh)
    {
        _database = database;
        _schema = schema;
        _existing = existing!;
        _refresh = refresh;

        Design = new ViewDesign(schema);
        Sources = Design.Sources(existing?.Name);
        FilteredSources = new ObservableCollection<DesignSource>(Sources);
        ViewName = existing?.Name ?? NewName();

        // Subscribed before TryLoad, so tables loaded from an existing definition get their move
        // and column handlers too.
        Design.Tables.CollectionChanged += OnTablesChanged;
        Design.Joins.CollectionChanged += OnItemsChanged;
        Design.Outputs.CollectionChanged += OnItemsChanged;

        if (existing != null)
        {
            // SELECT de la definición existente — con su FROM, WHERE o GROUP BY
            // intactos
            var select = ViewDesign.SelectOf(existing.Sql);
            // Suppresses Regenerate and the hand-edit flag during loading, so the original SELECT
            // text is kept as written instead of being replaced by the model's output.
            _generating = true;
            if (!Design.TryLoad(select)) Message = Strings.DesignerSqlOnly;
            Sql = select;
            _generating = false;
            // Runs after _generating is cleared; SyncOptions raises the flag for its own writes.
            SyncOptions();
        }
        Validate();
    }

    /// <summary>Asks the window to close after a successful save</summary>
    public event EventHandler? CloseRequested;

    /// <summary>True when the designer is creating a new view</summary>
    public bool IsNew => _existing == null;

    /// <summary>Window title</summary>
    public string Title => IsNew
        ? Strings.ViewDesignerNew
        : string.Format(CultureInfo.CurrentCulture, Strings.ViewDesignerEdit, _existing!.Name);

    /// <summary>DDL for the generated view</summary>
    public string SaveScript()
    {
        // Trailing semicolons are stripped and one is added back, so "SELECT 1;;" becomes "...
        // AS\nSELECT 1;". This builds the same statements that Save executes, but as a single
        // script.
        var create = CreateSql();
        return _existing == null ? create + ";" : "DROP VIEW " + _existing.QualifiedName + ";\n" + create + ";";
    }

    /// <summary>The CREATE VIEW statement, in the edited view's own database when there is one.</summary>
    private string CreateSql()
        => "CREATE VIEW " + (_existing == null ? string.Empty : ValueText.Identifier(_existing.Schema) + ".")
           + ValueText.Identifier(ViewName.Trim()) + " AS\n" + Sql.Trim().TrimEnd(';');

    public ViewDesign Design { get; }
    public IReadOnlyList<DesignSource> Sources { get; }
    public ObservableCollection<DesignSource> FilteredSources { get; }
    public IReadOnlyList<string> Sorts => ViewDesign.Sorts;
    public IReadOnlyList<string> Aggregates => ViewDesign.Aggregates;

    [ObservableProperty] private string viewName = string.Empty;
    [ObservableProperty] private string sourceFilter = string.Empty;

    partial void OnSourceFilterChanged(string value)
    {
        // An empty or blank filter restores every source; otherwise the match is a
        // case-insensitive substring. The list is rebuilt in the order of Sources.
        var text = value.Trim();
        FilteredSources.Clear();
        foreach (var source in Sources)
            if (text.Length == 0 || source.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                FilteredSources.Add(source);
    }

    [NotifyCanExecuteChangedFor(nameof(AddTableCommand))]
    [ObservableProperty] private DesignSource? selectedSource;

    private bool CanAddTable() => SelectedSource != null;

    [RelayCommand(CanExecute = nameof(CanAddTable))]
    public void AddTable()
    {
        var source = SelectedSource;
        if (source != null) AddSource(source.Name);
    }

    /// <summary>Adds a table at a position — also used by the diagram drop</summary>
    public DesignTable? AddSource(string name, double? x = null, double? y = null)
    {
        try
        {
            var table = Design.AddTable(name);
            // Position is applied only when both coordinates are given, and each is clamped at
            // zero: (-20, 15) becomes (0, 15).
            if (x is { } dx && y is { } dy)
            {
                table.X = Math.Max(0d, dx);
                table.Y = Math.Max(0d, dy);
            }
            // Selecting the new table also clears any selected join through
            // OnSelectedTableChanged.
            SelectedTable = table;
            Error = null;
            DiagramChanged?.Invoke(this, EventArgs.Empty);
            return table;
        }
        catch (ViewDesignException e)
        {
            // A model refusal is shown as Error and reported to the diagram drop as null.
            Error = e.Message;
            return null;
        }
    }

    [NotifyCanExecuteChangedFor(nameof(RemoveTableCommand), nameof(CheckAllCommand), nameof(UncheckAllCommand))]
    [NotifyPropertyChangedFor(nameof(IsTableSelected), nameof(HasNoSelection), nameof(SelectedTableKind),
                              nameof(SelectedTableSummary))]
    [ObservableProperty] private DesignTable? selectedTable;

    partial void OnSelectedTableChanged(DesignTable? value)
    {
        // Table and join selection exclude each other. Only a non-null value clears the other one,
        // so the two handlers never bounce back and forth.
        if (value != null) SelectedJoin = null;
        DiagramChanged?.Invoke(this, EventArgs.Empty);
    }

    [NotifyCanExecuteChangedFor(nameof(RemoveJoinCommand))]
    [NotifyPropertyChangedFor(nameof(IsJoinSelected), nameof(HasNoSelection), nameof(JoinTitle), nameof(JoinLeftText),
                              nameof(JoinRightText), nameof(JoinIsInner), nameof(JoinIsLeft), nameof(JoinIsRight),
                              nameof(JoinCondition))]
    [ObservableProperty] private DesignJoin? selectedJoin;

    partial void OnSelectedJoinChanged(DesignJoin? value)
    {
        if (value != null) SelectedTable = null;
        DiagramChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsTableSelected => SelectedTable != null;
    public bool IsJoinSelected => SelectedJoin != null;
    public bool HasNoSelection => SelectedTable == null && SelectedJoin == null;

    /// <summary>Kind of the selected table: base table or view</summary>
    public string? SelectedTableKind =>
        SelectedTable is not { } table ? null
        : table.IsView ? Strings.ViewDesignerKindView
        : Strings.ViewDesignerKindTable;

    /// <summary>«N columns, M selected»</summary>
    public string? SelectedTableSummary
    {
        get
        {
            if (SelectedTable is not { } table) return null;
            var selected = 0;
            // Counts the checked columns, so 5 columns with 2 checked pass (5, 2) to the format.
            foreach (var column in table.Columns) selected += column.IsSelected ? 1 : 0;
            return string.Format(CultureInfo.CurrentCulture, Strings.ViewDesignerColumnCount, table.Columns.Count,
                                 selected);
        }
    }

    // Cabecera del panel de propiedades: los dos nombres calificados y el sentido
    // del junte, en palabras y no solo con el icono
    public string? JoinTitle => SelectedJoin is not { } j
        ? null : j.Left.Table.Title + "  ⟷  " + j.Right.Table.Title;
    public string? JoinLeftText => SelectedJoin is not { } j
        ? null : string.Format(CultureInfo.CurrentCulture, Strings.ViewDesignerJoinAllOf, j.Left.Table.Title, "LEFT");
    public string? JoinRightText => SelectedJoin is not { } j
        ? null : string.Format(CultureInfo.CurrentCulture, Strings.ViewDesignerJoinAllOf, j.Right.Table.Title, "RIGHT");
    public string? JoinCondition => SelectedJoin?.Condition;

    // RadioButton del panel de propiedades — lo que se pinta y el tipo que sigue
    // al enlace deben contestar la misma pregunta
    public bool JoinIsInner { get => SelectedJoin?.Type == DesignJoinType.Inner; set => SetJoinType(value, DesignJoinType.Inner); }
    public bool JoinIsLeft { get => SelectedJoin?.Type == DesignJoinType.Left; set => SetJoinType(value, DesignJoinType.Left); }
    public bool JoinIsRight { get => SelectedJoin?.Type == DesignJoinType.Right; set => SetJoinType(value, DesignJoinType.Right); }

    private void SetJoinType(bool on, DesignJoinType type)
    {
        // Radio buttons also report false for the one that is being unchecked. Only the true value
        // applies a type, and choosing the current type does nothing.
        if (!on || SelectedJoin is not { } join || join.Type == type) return;
        join.Type = type;   // el enlace propaga y regenera el SQL
        // All three are raised because changing the type flips two radio states at once.
        OnPropertyChanged(nameof(JoinIsInner));
        OnPropertyChanged(nameof(JoinIsLeft));
        OnPropertyChanged(nameof(JoinIsRight));
    }

    [ObservableProperty] private bool distinct;
    [ObservableProperty] private string limitText = string.Empty;

    /// <summary>Header of the Columns tab — with the number of columns it contains</summary>
    public string ColumnsHeader => string.Format(CultureInfo.CurrentCulture,
                                                  Strings.ViewDesignerColumnsTab, Design.Outputs.Count);

    /// <summary>Active tab index — 2 displays the preview</summary>
    [ObservableProperty] private int selectedTab;

    /// <summary>Header of the Preview tab — «Preview» or «Preview · N rows»</summary>
    public string PreviewHeader =>
        PreviewStatus == null ? Strings.ViewDesignerPreviewPane : Strings.ViewDesignerPreviewPane + " · " + PreviewStatus;

    partial void OnDistinctChanged(bool value)
    {
        // Skips the write while SyncOptions copies the model's value into the box.
        if (_generating) return;
        Design.Distinct = value;
        Regenerate();
    }

    partial void OnLimitTextChanged(string value)
    {
        if (_generating) return;
        var text = value.Trim();
        if (text.Length == 0)
        {
            Design.Limit = null;
            Error = null;
        }
        else if (long.TryParse(text, NumberStyles.None, CultureInfo.CurrentCulture, out var limit) && limit > 0)
        {
            Design.Limit = limit;
            Error = null;
        }
        else
        {
            Error = Strings.ViewDesignerLimitInvalid;
            // An invalid limit leaves Design.Limit and the SQL as they were.
            return;
        }
        Regenerate();
    }

    /// <summary>Mensaje que se muestra en vez del resultado de validación</summary>
    public string? StatusText => Error ?? Message ?? SqlProblem
        ?? (Sql.Trim().Length > 0 ? Strings.ViewDesignerSqlValid : null);

    /// <summary>
    /// A Message is shown without being flagged as an error, and it hides any SqlProblem.
    /// </summary>
    public bool StatusIsError => Error != null || (Message == null && SqlProblem != null);
    public bool StatusIsOk => StatusText != null && Error == null && Message == null && SqlProblem == null;

    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusIsError), nameof(StatusIsOk))]
    [ObservableProperty] private string? sqlProblem;

    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusIsError), nameof(StatusIsOk))]
    [ObservableProperty] private string? message;

    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusIsError), nameof(StatusIsOk))]
    [ObservableProperty] private string? error;

    [ObservableProperty] private DesignOutput? selectedOutput;

    [RelayCommand]
    public void RemoveOutput(DesignOutput? output)
    {
        // A command with no parameter falls back to the output selected in the grid. Removal goes
        // through unchecking the column in the model.
        output ??= SelectedOutput;
        if (output != null) Design.Toggle(output.Column, false);
    }

    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusIsError), nameof(StatusIsOk))]
    [ObservableProperty] private string sql = string.Empty;

    /// <summary>True when the SQL was edited by hand and has not been applied to the diagram yet</summary>
    [ObservableProperty] private bool isSqlEdited;

    partial void OnSqlChanged(string value)
    {
        // Every change is validated, including generated SQL, so each edit runs an EXPLAIN on the
        // connection.
        if (!_generating) IsSqlEdited = true;
        Validate();
    }

    [RelayCommand]
    public void ApplySql()
    {
        // Keeps the SQL assignments below from marking a hand edit, and stops model events raised
        // by TryLoad from regenerating over the typed text.
        _generating = true;
        try
        {
            if (Design.TryLoad(Sql))
            {
                IsSqlEdited = false;
                Message = null;
                // The typed text is replaced by the model's own rendering of it.
                Sql = Design.ToSql();   // normalizado por el propio modelo
                SyncOptions();
            }
            else
            {
                // When loading fails, the typed SQL and IsSqlEdited stay as they were, and only
                // the notice is set.
                Message = Strings.DesignerSqlOnly;
            }
        }
        catch (ViewDesignException e)
        {
            Message = e.Message;
        }
        finally
        {
            _generating = false;
        }
        // Raised whether or not loading succeeded.
        DiagramChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>First rows of the view, shown in the preview tab</summary>
    [ObservableProperty] private ResultViewModel? preview;

    /// <summary>Status of the preview execution</summary>
    [NotifyPropertyChangedFor(nameof(PreviewHeader))]
    [ObservableProperty] private string? previewStatus;

    [RelayCommand]
    public void RunPreview()
    {
        Error = null;
        if (Sql.Trim().Length == 0)
        {
            // Empty SQL means either no tables or a generation problem. The generator's Message is
            // preferred over the generic no-columns text.
            Error = Design.Tables.Count == 0 ? Strings.DesignerNoTables : Message ?? Strings.DesignerNoColumns;
            Preview = null;
            PreviewStatus = null;
            return;
        }
        try
        {
            using var command = _database.Connection.CreateCommand();
            command.CommandText = Sql;
            using var reader = command.ExecuteReader();
            var headers = new List<string>(reader.FieldCount);
            var types = new List<string>(reader.FieldCount);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                headers.Add(reader.GetName(index));
                types.Add(reader.GetDataTypeName(index));
            }
            var result = new ResultSet(headers, types);
            var rows = new List<object?[]>();
            // The count is checked before Read, so no row past the limit is consumed inside the
            // loop.
            while (rows.Count < PreviewRows && reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var index = 0; index < row.Length; index++)
                {
                    var value = reader.GetValue(index);
                    row[index] = value is DBNull ? null : value;
                }
                rows.Add(row);
            }
            // Truncated only when the limit was reached and one more row exists. Exactly 100 rows
            // gives false and the plain row-count text.
            result.IsTruncated = rows.Count == PreviewRows && reader.Read();
            result.Rows.AddRange(rows);

            Preview = new ResultViewModel(result, 1);
            // Index 2 is the preview tab.
            SelectedTab = 2;
            PreviewStatus = string.Format(CultureInfo.CurrentCulture,
                result.IsTruncated ? Strings.PreviewFirstRows : Strings.PreviewRows, rows.Count);
        }
        catch (TalleLinException e)
        {
            // On failure, the previous preview stays on screen.
            Error = e.Message;
        }
    }

    /// <summary>Lays out the tables again</summary>
    [RelayCommand]
    public void Arrange()
    {
        Design.Arrange();
        DiagramChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Joins two selected columns</summary>
    public void Join(DesignColumn from, DesignColumn to) =>
        Design.Join(from, to, DesignJoinType.Inner);

    /// <summary>Removes a join from the model</summary>
    public void RemoveJoin(DesignJoin join)
    {
        // Clears the selection before removal so the properties panel never shows a join that is
        // gone; OnItemsChanged would clear it as well.
        if (SelectedJoin == join) SelectedJoin = null;
        Design.Joins.Remove(join);
    }

    /// <summary>True when a table is selected</summary>
    private bool HasTable() => SelectedTable != null;

    [RelayCommand(CanExecute = nameof(HasTable))]
    public void CheckAll() => CheckColumns(true);

    [RelayCommand(CanExecute = nameof(HasTable))]
    public void UncheckAll() => CheckColumns(false);

    private void CheckColumns(bool selected)
    {
        if (SelectedTable is not { } table) return;
        foreach (var column in table.Columns)
        {
            // Each column goes through the model rather than through IsSelected, so outputs are
            // added or removed directly.
            Design.Toggle(column, selected);
        }
        // Raised explicitly because toggling through the model may not change the selected table
        // itself.
        OnPropertyChanged(nameof(SelectedTableSummary));
    }

    private bool HasJoin() => SelectedJoin != null;

    /// <summary>Deletes the selected join</summary>
    [RelayCommand(CanExecute = nameof(HasJoin))]
    public void RemoveJoin()
    {
        if (SelectedJoin is { } join) RemoveJoin(join);
    }

    private bool CanRemoveTable() => SelectedTable != null;

    [RelayCommand(CanExecute = nameof(CanRemoveTable))]
    public void RemoveTable()
    {
        if (SelectedTable is not { } table) return;
        // Cleared before removal so the selection-dependent properties stop pointing at a table
        // that is gone.
        SelectedTable = null;
        Design.RemoveTable(table);
    }

    [RelayCommand]
    public void Save()
    {
        var name = ViewName.Trim();
        var problem = ValidateName(name);
        // Checks run in order: name, then non-empty SQL. The first problem found is shown and
        // nothing is executed.
        if (problem != null) { Error = problem; return; }

        if (Sql.Trim().Length == 0) { Error = Strings.DesignerNoColumns; return; }

        try
        {
            // The DROP and CREATE run in one transaction, and Commit is reached only if both
            // statements succeed.
            using var transaction = _database.Connection.BeginTransaction();
            if (_existing != null) Run("DROP VIEW " + _existing.QualifiedName, transaction);
            Run(CreateSql(), transaction);
            transaction.Commit();
        }
        catch (TalleLinException e)
        {
            Error = e.Message;
            return;
        }
        // The refresh callback and the close request happen only after a commit.
        _refresh();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Run(string sql, TalleLinTransaction transaction)
    {
        using var command = _database.Connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Each statement is logged to the shared SQL log before it is executed.
        SqlLog.Shared.Add(SqlLogSource.Studio, _database.DisplayName, sql);
        command.ExecuteNonQuery();
    }

    /// <summary>Name validation for a new view or a rename</summary>
    public string? ValidateName(string name) =>
        TableRename.ValidateName(_schema, _existing?.Schema ?? "main",
                                 _existing?.Name, name);

    private void Validate()
    {
        // Empty SQL clears any problem without a round trip to the database.
        if (Sql.Trim().Length == 0) { SqlProblem = null; return; }
        try
        {
            using var command = _database.Connection.CreateCommand();
            // EXPLAIN checks the statement without running it. Trailing semicolons are removed so
            // the prefix still forms one statement.
            command.CommandText = "EXPLAIN " + Sql.Trim().TrimEnd(';');
            using var reader = command.ExecuteReader();
            SqlProblem = null;
        }
        catch (TalleLinException e)
        {
            SqlProblem = e.Message;
        }
    }

    /// <summary>Asks the window to regenerate the diagram after a mouse operation</summary>
    public event EventHandler? DiagramChanged;

    private void OnTablesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset, or the removal of the selected table, clears the selection.
        if (e.Action == NotifyCollectionChangedAction.Reset
            || (SelectedTable != null && (e.OldItems?.Contains(SelectedTable) ?? false)))
            SelectedTable = null;
        if (e.NewItems != null)
            foreach (DesignTable table in e.NewItems)
            {
                // Mover una tabla solo cambia una corrdenada del modelo: se regenera
                // el diagrama, pero no el SQL
                table.PropertyChanged += OnTableMoved;
                // Column checkbox changes are watched from the moment a table is added.
                foreach (var column in table.Columns) column.PropertyChanged += OnColumnChanged;
            }
        Regenerate();
        DiagramChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnTableMoved(object? sender, PropertyChangedEventArgs e) => DiagramChanged?.Invoke(this, EventArgs.Empty);

    // Seleccionar se hace tanto con la casilla de la lista como marcando las líneas de abajo
    private void OnColumnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected matters, and writes made during generation are ignored.
        if (e.PropertyName != nameof(DesignColumn.IsSelected) || sender is not DesignColumn column || _generating) return;
        // A toggle happens only when the checkbox disagrees with whether the model has an output
        // for the column, so a flag that already matches causes no further change.
        if (column.IsSelected != (Design.Find(column) != null)) Design.Toggle(column, column.IsSelected);
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (INotifyPropertyChanged item in e.NewItems) item.PropertyChanged += OnItemChanged;
        if (e.OldItems != null)
            foreach (INotifyPropertyChanged item in e.OldItems)
            {
                item.PropertyChanged -= OnItemChanged;
                // Un enlace o una columna borrado por fuera de la lateral —
                // separados con el ratón— no deja tras de sí el seleccionado,
                // su panel de propiedades y su caja de selección
                if (ReferenceEquals(item, SelectedJoin)) SelectedJoin = null;
                // When an output's column has no output left, its checkbox is unchecked to match.
                // That write reaches OnColumnChanged already consistent, so it does nothing.
                if (item is DesignOutput output && Design.Find(output.Column) == null) output.Column.IsSelected = false;
            }
        // A Reset carries no OldItems, so the selected join is cleared here instead.
        if (e.Action == NotifyCollectionChangedAction.Reset && ReferenceEquals(sender, Design.Joins))
            SelectedJoin = null;
        Regenerate();
        // Ordenar, limitar o seleccionar columnas cambia líneas del SQL, no el diagrama
        if (ReferenceEquals(sender, Design.Joins)) DiagramChanged?.Invoke(this, EventArgs.Empty);
        else { OnPropertyChanged(nameof(ColumnsHeader)); OnPropertyChanged(nameof(SelectedTableSummary)); }
    }

    // Todo lo mueve el ratón sobre el diagrama; el SQL se regenera igual
    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change on a join or output regenerates. Join changes also redraw and
        // refresh the radio buttons, since a type set from the diagram must show in the panel.
        Regenerate();
        if (sender is DesignJoin)
        {
            DiagramChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(JoinIsInner));
            OnPropertyChanged(nameof(JoinIsLeft));
            OnPropertyChanged(nameof(JoinIsRight));
        }
    }

    /// <summary>DISTINCT y LIMIT cambian el SQL, no las columnas ni los joins</summary>
    private void SyncOptions()
    {
        // Saves and restores the flag rather than clearing it, so calls from within ApplySql keep
        // suppression active afterwards. The Distinct and LimitText handlers therefore return
        // early and do not write back or regenerate.
        var saved = _generating;
        _generating = true;
        Distinct = Design.Distinct;
        LimitText = Design.Limit?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        _generating = saved;
    }

    private void Regenerate()
    {
        // Guards against re-entry: assigning Sql below raises handlers that could otherwise call
        // back here.
        if (_generating) return;
        _generating = true;
        try
        {
            // With no tables, the SQL is simply empty and ToSql is not called.
            Sql = Design.Tables.Count == 0 ? string.Empty : Design.ToSql();
            // Regeneration discards any pending hand edit, so the flag is reset along with the
            // text.
            IsSqlEdited = false;
            Message = null;
        }
        catch (ViewDesignException e)
        {
            // When the model cannot produce SQL, the text is emptied and the reason is shown as
            // Message. RunPreview later reuses that Message as its error.
            Sql = string.Empty;
            IsSqlEdited = false;
            Message = e.Message;
        }
        finally { _generating = false; }
    }

    /// <summary>First free vista1, vista2…</summary>
    private string NewName()
    {
        // Counts up until ValidateName accepts a name, so with vista1 and vista2 taken it returns
        // vista3.
        for (var index = 1; ; index++)
        {
            var name = "vista" + index.ToString(CultureInfo.InvariantCulture);
            if (ValidateName(name) == null) return name;
        }
    }
}
