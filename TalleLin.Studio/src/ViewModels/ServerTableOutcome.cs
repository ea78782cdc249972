/*
 * One row of the database server window's results grid: the table, its counts as text (rows for an
 * export, inserted for a sync) and a note, flagged when it warns or the table was skipped.
 */
namespace TalleLin.Studio.ViewModels;

public sealed record ServerTableOutcome(string Table, string Rows, string Updated, string Deleted, string Unchanged, string Note, bool HasWarning);
