/*
 * Records edits, added rows and deleted rows against one loaded result and turns them into SQL.
 * Each edit writes straight into the shared row array and records the value by row and column
 * index, while added and deleted rows are kept as index sets. GenerateSql reads those three
 * collections, and Apply runs its output in one transaction and empties them afterwards. Row
 * indexes work as keys because RowCollection never removes or reorders rows, and a deleted row
 * stays in place with only a mark.
 */
using System.Globalization;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Services;

/// <summary>
/// The pending, not saved changes to one result's rows.
/// </summary>
/// <remarks>
/// <para>
/// The grid shows the result itself - there is no copy to keep in sync. Every edit changes
/// that row directly and only marks it here, so the row knows it has not been applied.
/// Saving generates the <c>UPDATE</c> <c>INSERT</c> and <c>DELETE</c> statements, runs them in
/// a transaction, and only then clears the marks.
/// </para>
/// <para>
/// Editing is only offered where it is safe: the result is a single table, so the statements
/// have an unambiguous target, and the row is identified by <c>rowid</c>, which every ordinary
/// table has. Generated columns are read only. A trigger turning the edit into a command of
/// its own is the database's business, not Studio's.
/// </para>
/// </remarks>
public sealed class RowEditSession
{
    public RowEditSession(SchemaTable table, ResultSet result)
    {
        Table = table;
        Result = result;
    }

    public SchemaTable Table { get; }

    public ResultSet Result { get; }

    /// <summary>
    /// Pending values keyed by row index, then by column index, where a null value stands for NULL.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, object?>> _changes = new();
    private readonly HashSet<int> _new = new();
    private readonly HashSet<int> _deleted = new();

    /// <summary>
    /// Both conditions are needed because marks can yield no statement. A row that was added and
    /// then deleted is one case, and a row added but never edited is another, so neither counts as
    /// a change.
    /// </summary>
    public bool HasChanges => (_changes.Count > 0 || _deleted.Count > 0) && GenerateSql().Count > 0;

    public bool IsChanged(int row, int column) =>
        _changes.TryGetValue(row, out var changes) && changes.ContainsKey(column);

    public bool IsNew(int row) => _new.Contains(row);

    public bool IsDeleted(int row) => _deleted.Contains(row);

    /// <summary>
    /// True only for a real column of the table. <c>rowid</c> and generated columns are not
    /// written by <c>INSERT</c> or <c>UPDATE</c>.
    /// </summary>
    public bool CanEdit(int column)
    {
        // Column 0 is where RowId reads the rowid, so it is never editable, and an index past the
        // result's columns is refused rather than throwing.
        if (column == 0 || column >= Result.Columns.Count)
            return false;
        var definition = ColumnOf(column);
        // A result column with no same-named table column (matched ignoring case) is not editable.
        return definition is not null && definition.Generated is null;
    }

    /// <summary>
    /// Appends a new row, empty, and marks it for insertion. Returns its index.
    /// </summary>
    public int AddRow()
    {
        // Every cell starts null, including column 0, so the new row carries no rowid.
        Result.Rows.Add(new object?[Result.Columns.Count]);
        var index = Result.Rows.Count - 1;
        _new.Add(index);
        return index;
    }

    public void ToggleDelete(int row)
    {
        if (row < 0 || row >= Result.Rows.Count)
            return;
        // Remove returns false when the row was not marked, so a second call on the same row
        // unmarks it.
        if (!_deleted.Remove(row))
            _deleted.Add(row);
        Result.Rows.Refresh(row);
    }

    /// <summary>
    /// Sets one cell from text as the user typed it. Returns an error, or <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// <c>NULL</c> is just <see langword="null"/>, whatever the column's type - an empty string
    /// is text, and that matters for a <c>TEXT</c> column. Anything else is parsed with the
    /// library's own rules; one that does not parse is refused here, not left to the database to
    /// reject later.
    /// </remarks>
    public string? SetText(int row, int column, string? text)
    {
        var definition = ColumnOf(column);
        if (definition is null || !CanEdit(column))
            return Strings.EditNotAllowed;

        object? value = null;
        if (text is not null)
        {
            // A null result from the parser counts as a failure, and the row is then left
            // untouched.
            value = TalleLin.Tools.ValueParser.Parse(text, definition.Type);
            if (value is null)
                return string.Format(CultureInfo.CurrentCulture, Strings.EditInvalidValue,
                    text, definition.Name, definition.Type);
        }

        if (!_changes.TryGetValue(row, out var changes))
            _changes[row] = changes = new Dictionary<int, object?>();
        changes[column] = value;
        // The grid shows this same array, so this write is what the user sees, and Refresh raises
        // the Replace event that redraws it.
        Result.Rows[row][column] = value;
        Result.Rows.Refresh(row);
        return null;
    }

    /// <summary>
    /// Sets one cell to an already typed value. Text goes through <see cref="SetText"/>, so it
    /// is checked the same way as any edit.
    /// </summary>
    public string? SetValue(int row, int column, object? value)
    {
        // Null and strings take the text path, so a string is parsed against the column type
        // rather than stored as given.
        if (value is null or string)
            return SetText(row, column, (string?)value);

        if (ColumnOf(column) is null || !CanEdit(column))
            return Strings.EditNotAllowed;

        if (!_changes.TryGetValue(row, out var changes))
            _changes[row] = changes = new Dictionary<int, object?>();
        changes[column] = value;
        Result.Rows[row][column] = value;
        Result.Rows.Refresh(row);
        return null;
    }

    /// <summary>
    /// The statements that would apply the pending changes.
    /// </summary>
    /// <remarks>
    /// <c>INSERT</c>s are returned last.
    /// </remarks>
    public List<string> GenerateSql()
    {
        // The result holds deletes first, then updates, then inserts, each group in ascending row
        // index. For example, with row 3 deleted, row 1 edited and row 5 added, it returns the
        // DELETE for row 3, the UPDATE for row 1, then the INSERT for row 5.
        var statements = new List<string>();

        var deleted = new List<int>(_deleted);
        deleted.Sort();
        foreach (var row in deleted)
        {
            if (_new.Contains(row))
                continue; // Never saved, so there is nothing to delete.
            statements.Add($"DELETE FROM {Table.QualifiedName} WHERE rowid = {RowId(row)}");
        }

        var changed = new List<int>(_changes.Keys);
        changed.Sort();
        foreach (var row in changed)
        {
            // The DELETE supersedes a deleted row's edits, so they are dropped.
            if (_deleted.Contains(row))
                continue;
            var columns = new List<int>(_changes[row].Keys);
            columns.Sort();

            if (_new.Contains(row))
            {
                // Only the cells the user set are named, so every other column takes the table's
                // own default.
                var names = new List<string>();
                var values = new List<string>();
                foreach (var column in columns)
                {
                    names.Add(TalleLin.Tools.ValueText.Identifier(Result.Columns[column]));
                    values.Add(TalleLin.Tools.ValueText.Literal(_changes[row][column] ?? DBNull.Value));
                }
                statements.Add(
                    $"INSERT INTO {Table.QualifiedName} ({string.Join(", ", names)}) " +
                    $"VALUES ({string.Join(", ", values)})");
                continue;
            }

            var assignments = new List<string>();
            foreach (var column in columns)
                assignments.Add(
                    TalleLin.Tools.ValueText.Identifier(Result.Columns[column]) + " = " +
                    TalleLin.Tools.ValueText.Literal(_changes[row][column] ?? DBNull.Value));
            statements.Add(
                $"UPDATE {Table.QualifiedName} SET {string.Join(", ", assignments)} " +
                $"WHERE rowid = {RowId(row)}");
        }

        // At this point the list holds only DELETE, UPDATE and INSERT statements, so the prefix
        // picks out exactly the inserts, and moving them keeps their row order.
        var inserts = statements.FindAll(s => s.StartsWith("INSERT", StringComparison.Ordinal));
        statements.RemoveAll(s => s.StartsWith("INSERT", StringComparison.Ordinal));
        statements.AddRange(inserts);
        return statements;
    }

    /// <summary>
    /// Runs the pending changes in one transaction, and clears the marks only on success.
    /// </summary>
    public void Apply(TalleLin.Data.TalleLinConnection connection, string database = "")
    {
        var statements = GenerateSql();
        // If a statement throws, Commit and the clearing below are never reached, so every mark
        // survives for another attempt.
        using var transaction = connection.BeginTransaction();
        foreach (var sql in statements)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            // Each statement is logged before it runs, so a failing one still appears in the log;
            // database is used only here.
            SqlLog.Shared.Add(SqlLogSource.Studio, database, sql);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        _changes.Clear();
        _deleted.Clear();
        _new.Clear();
    }

    /// <summary>
    /// The rowid is read from column 0 and written with invariant digits, so the SQL text does not
    /// depend on the current culture.
    /// </summary>
    private string RowId(int row) =>
        Convert.ToInt64(Result.Rows[row][0], CultureInfo.InvariantCulture)
            .ToString(CultureInfo.InvariantCulture);

    private SchemaColumn? ColumnOf(int column)
    {
        var name = Result.Columns[column];
        foreach (var definition in Table.Columns)
            if (string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase))
                return definition;
        return null;
    }
}
