/*
 * Wraps one query result for its grid. The owner builds it with a result set, a display number and
 * an optional edit session, then fills the init-only hooks for export, charting, save-as-view,
 * cell editing, link following, saving and discarding. The grid reads Header and VisibleCount, and
 * calls ApplyView after changing the filter or sort state in View. It asks ForeignKeyAt per column
 * to offer link navigation against SourceTable. Header is raised again whenever the row collection
 * changes, so rows added inline or removed on revert update its counts.
 */
using System.Windows.Input;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>
///     One result grid: a <see cref="ResultSet" /> plus its filter/sort
///     <see cref="View" />, its header counter, and — when the result is editable —
///     the <see cref="RowEditSession" /> behind Save / Revert.
/// </summary>
public sealed partial class ResultViewModel : ObservableObject
{
    public ResultSet Result { get; }

    /// <summary>
    /// Display number of the result, formatted into both header strings.
    /// </summary>
    public int Number { get; }

    /// <summary>The exact statement this result ran.</summary>
    public string? SourceSql { get; init; }

    /// <summary>First view column named in the FROM clause (aliases skipped).</summary>
    public int ViewFirstColumn { get; init; }

    /// <summary>Owner hook that opens the "save this exploration as a view" flow with this
    /// result — null when the owner offers none.</summary>
    public ICommand? SaveAsViewCommand { get; init; }

    /// <summary>
    /// False unless both the statement and the owner's hook are present.
    /// </summary>
    public bool CanSaveAsView => SourceSql is not null && SaveAsViewCommand is not null;

    /// <summary>Owner hook that opens a cell in the full document viewer.</summary>
    public ICommand? CellEditorCommand { get; init; }

    /// <summary>Exports the result to a file — the command parameter names the format.
    /// The owner supplies the exporter; null disables the command rather than promising
    /// a dead button.</summary>
    public Func<ResultViewModel, string, Task>? Exporter { get; init; }

    public bool CanExport => Exporter is not null;

    /// <summary>
    /// Disabled when no exporter is set; if invoked anyway, the null check returns a completed task
    /// instead of throwing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    public Task ExportAsync(string format) =>
        Exporter is { } export ? export(this, format) : Task.CompletedTask;

    /// <summary>Owner hook that charts this result.</summary>
    public ICommand? ChartCommand { get; init; }

    /// <summary>The result's source table (with its foreign keys) — present only for
    /// single-table results. Null otherwise.</summary>
    public SchemaTable? SourceTable { get; init; }

    /// <summary>Owner hook that follows a foreign-key cell to its referenced row.</summary>
    public ICommand? FollowLinkCommand { get; init; }

    /// <summary>The grid's on-demand FK probe — the <see cref="SourceTable"/> foreign key
    /// column <paramref name="column"/> belongs to, or null when it is not one. No
    /// queries: the FK set is already on the opened table.</summary>
    public SchemaForeignKey? ForeignKeyAt(int column)
    {
        var table = SourceTable;
        // A null table means there is no single source table; an out-of-range index also yields
        // null instead of throwing on the column lookup.
        if (table is null || column < 0 || column >= Result.Columns.Count)
        {
            return null;
        }

        var name = Result.Columns[column];
        // Matches the column name case-insensitively against every From column, so a composite key
        // is returned for any of its columns, and the first key in ForeignKeys order wins; for
        // example column customer_id matches a key whose From holds Customer_Id.
        foreach (var fk in table.ForeignKeys)
        {
            foreach (var from in fk.From)
            {
                if (string.Equals(from, name, StringComparison.OrdinalIgnoreCase))
                {
                    return fk;
                }
            }
        }

        return null;
    }

    /// <summary>Rows the current filter shows (for the header and the grid).</summary>
    public int VisibleCount => View.Count(Result.Rows.Count);

    /// <summary>Re-derives the visible rows from <see cref="View"/> and tells the grid.</summary>
    public void ApplyView()
    {
        // Passes the edit session's IsNew, or null when the result is not editable; Header and
        // VisibleCount both depend on the refreshed view, so both are raised afterwards.
        View.Refresh(Result.Rows, EditSession is { } session ? session.IsNew : null);
        // Example: with 100 rows loaded and a filter showing 3, Header is formatted from Number, 3
        // and 100; without a filter, from Number and 100.
        OnPropertyChanged(nameof(Header));
        OnPropertyChanged(nameof(VisibleCount));
    }

    /// <summary>The grid's filter/sort state.</summary>
    public ResultView View { get; } = new();

    /// <summary>The grid's edit session — null hides editing entirely.</summary>
    public RowEditSession? EditSession { get; }

    /// <summary>
    /// Editing is offered exactly when a session reached the constructor, and EditSession is never
    /// reassigned afterwards.
    /// </summary>
    public bool IsEditable => EditSession is not null;

    /// <summary>Owner hooks: post pending rows / discard pending inserts and
    /// local edits.</summary>
    public ICommand? SaveCommand { get; init; }
    public ICommand? DiscardCommand { get; init; }

    /// <summary>The header counts the <em>visible</em> rows: the loaded count when no
    /// filter is active, the filter's count plus the loaded total when one is.</summary>
    public string Header => View.HasFilters
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.ResultHeaderFiltered, Number, View.Count(Result.Rows.Count),
            Result.Rows.Count)
        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.ResultHeader, Number, Result.Rows.Count);

    public ResultViewModel(ResultSet result, int number, RowEditSession? editSession = null)
    {
        Result = result;
        Number = number;
        EditSession = editSession;
        // The grid's inline new row grows the set directly — every change (growth or
        // Revert) refreshes the header, so its counts stay live.
        result.Rows.CollectionChanged += (_, _) =>
        {
            // Runs on every collection change, including a reset, with no filtering by change
            // kind.
            OnPropertyChanged(nameof(Header));
        };
    }
}

/// <summary>One cell of a result grid: the result, its row and its column.</summary>
public sealed record CellRef(ResultViewModel Result, int Row, int Column);
