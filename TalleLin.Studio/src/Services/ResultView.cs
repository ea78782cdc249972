/*
 * Keeps the sort column and per-column filter text for a result tab. It turns that state into a
 * list of cached row indexes that the grid and the exporters follow. `Refresh` must run after any
 * filter or sort change: it parses each filter into a `Condition`, keeps matching rows, sorts them
 * stably, and appends pinned rows. `CompareValues` orders mixed cell values, and `ViewSql` turns
 * the same filters and sort into a CREATE VIEW statement. `Condition` carries one filter both as
 * an in-memory predicate and as SQL.
 */
using System.Globalization;
using System.Text;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// The display state of one result tab: the sort and the per column filter. The cached
/// rows never change; the view computes, in memory, the displayed order, and generates
/// SQL from the same state so the rows match persisted against the engine.
/// </summary>
public sealed class ResultView
{
    /// <summary>
    /// Filter text by column index; the array grows only when a filter is set on a column beyond
    /// its end.
    /// </summary>
    private string[] _filters = [];
    /// <summary>
    /// Null means no view is applied and display rows map one to one onto cached rows.
    /// </summary>
    private int[]? _order;
    /// <summary>
    /// The cached row count at the last `Refresh`. `DataRow` uses it to place rows added later:
    /// with 10 cached rows and an order of [3, 1, 7], view row 3 maps to cached row 10.
    /// </summary>
    private int _rowCount;

    /// <summary>
    /// -1 means unsorted.
    /// </summary>
    public int SortColumn { get; private set; } = -1;
    public bool SortDescending { get; private set; }

    public bool IsActive => SortColumn >= 0 || HasFilters;
    public bool HasFilters
    {
        get
        {
            foreach (var filter in _filters) if (!string.IsNullOrWhiteSpace(filter)) return true;
            return false;
        }
    }

    /// <summary>
    /// Columns that were never given a filter read as empty.
    /// </summary>
    public string Filter(int column) => column < _filters.Length ? _filters[column] : string.Empty;

    public void SetFilter(int column, string text)
    {
        // Growing to reach a far column leaves the skipped slots null, which `Parse` and
        // `HasFilters` both treat as no filter.
        if (column >= _filters.Length) Array.Resize(ref _filters, column + 1);
        _filters[column] = text ?? string.Empty;
    }

    /// <summary>
    /// Like the other setters, this only changes state; the displayed order stays as it was until
    /// `Refresh` runs.
    /// </summary>
    public void ClearFilters() => _filters = [];

    /// <summary>Ascending, then descending, then back to the original order.</summary>
    public void ToggleSort(int column)
    {
        // Clicking a new column starts ascending, a second click on it goes descending, and a
        // third clears the sort.
        if (SortColumn != column) { SortColumn = column; SortDescending = false; }
        else if (!SortDescending) SortDescending = true;
        else { SortColumn = -1; SortDescending = false; }
    }

    /// <summary>Number of rows the view displays.</summary>
    public int Count(int rows) => _order is null ? rows : _order.Length + Math.Max(0, rows - _rowCount);

    /// <summary>
    /// The cached row a view row shows. The pending insert rows ride along behind the
    /// displayed ones while a view is applied, like they do with none.
    /// </summary>
    public int DataRow(int viewRow) => _order is null ? viewRow
        : viewRow < _order.Length ? _order[viewRow] : _rowCount + (viewRow - _order.Length);

    public IReadOnlyList<int>? Order => _order;

    /// <summary>
    /// Recomputes the displayed order from the cached rows: filtered, then sorted, both
    /// stable and in memory. <paramref name="pinned"/> names cached rows that bypass
    /// the filter and keep their place behind the displayed ones, like the pending
    /// inserts a filter would otherwise hide.
    /// </summary>
    public void Refresh(IReadOnlyList<object?[]> rows, Func<int, bool>? pinned = null)
    {
        // The row count is recorded even when the view is inactive, so `DataRow` stays consistent
        // whichever branch returns.
        _rowCount = rows.Count;
        // With no sort and no non-blank filter the order is dropped entirely rather than kept as
        // an identity list.
        if (!IsActive) { _order = null; return; }

        // Filters are parsed once per refresh, and blank or operand-less ones yield no condition
        // and are skipped.
        var conditions = new List<(int Column, Condition Condition)>();
        for (var column = 0; column < _filters.Length; column++)
        {
            var condition = Condition.Parse(_filters[column]);
            if (condition is not null) conditions.Add((column, condition));
        }

        var order = new List<int>(rows.Count);
        var keep = new List<int>();
        for (var row = 0; row < rows.Count; row++)
        {
            // Pinned rows skip filtering and sorting and are collected in their cached order.
            if (pinned is not null && pinned(row)) { keep.Add(row); continue; }
            var cells = rows[row];
            var matches = true;
            foreach (var (column, condition) in conditions)
                if (!condition.Matches(column < cells.Length ? cells[column] : null)) { matches = false; break; }
            if (matches) order.Add(row);
        }

        // `Array.Sort` is not stable, so ties are broken by cached index. Descending negates only
        // the value comparison, so equal values keep their original order in both directions.
        if (SortColumn >= 0)
        {
            var column = SortColumn;
            var descending = SortDescending;
            var array = order.ToArray();
            Array.Sort(array, (a, b) =>
            {
                var comparison = CompareValues(Cell(rows[a], column), Cell(rows[b], column));
                if (descending) comparison = -comparison;
                return comparison == 0 ? a.CompareTo(b) : comparison;
            });
            order = [.. array];
        }

        // Pinned rows always end up behind the filtered and sorted rows.
        order.AddRange(keep);
        _order = order.ToArray();
    }

    /// <summary>
    /// Reads a cell, treating a column past the end of a short row as null.
    /// </summary>
    private static object? Cell(object?[] row, int column) => column < row.Length ? row[column] : null;

    /// <summary>
    /// One generic, human ordering: values of a kind order by value, different kinds by
    /// kind (numbers, text, dates, booleans, other, bytes), and NULL sorts first. Cell
    /// text collation would put 9 after 10 and false after true.
    /// </summary>
    public static int CompareValues(object? a, object? b)
    {
        // Null sorts first: a null against any value returns -1, two nulls are equal.
        if (a is null || b is null) return a is not null ? 1 : b is not null ? -1 : 0;

        // Any two numbers compare as doubles whatever their storage type, so a long 9 sorts before
        // a decimal 10.5.
        if (ValueText.IsNumber(a) && ValueText.IsNumber(b))
            return ToDouble(a).CompareTo(ToDouble(b));

        // Values of different kinds order by rank, so any string sorts before any date.
        var rank = Rank(a).CompareTo(Rank(b));
        if (rank != 0) return rank;

        // Same-rank values of different types, such as a `DateTime` and a `DateOnly` or any
        // `DateTimeOffset`, fall through to case-insensitive text comparison. Byte arrays order by
        // length only.
        return a switch
        {
            DateTime x when b is DateTime y => x.CompareTo(y),
            DateOnly x when b is DateOnly y => x.CompareTo(y),
            bool x when b is bool y => x.CompareTo(y),
            byte[] x when b is byte[] y => x.Length.CompareTo(y.Length),
            _ => string.Compare(ValueText.Plain(a), ValueText.Plain(b), StringComparison.CurrentCultureIgnoreCase),
        };
    }

    /// <summary>
    /// Folds each numeric storage type to a double so mixed numbers compare on one scale.
    /// </summary>
    private static double ToDouble(object value) => value switch
    {
        long v => v,
        decimal v => (double)v,
        double v => v,
        _ => 0,
    };

    /// <summary>
    /// Unlisted types rank between booleans and byte arrays.
    /// </summary>
    private static int Rank(object value) => value switch
    {
        long or decimal or double => 0,
        string => 1,
        DateTime or DateOnly or DateTimeOffset => 2,
        bool => 3,
        byte[] => 5,
        _ => 4,
    };

    /// <summary>
    /// A CREATE VIEW statement over the base query: the columns from
    /// <paramref name="firstColumn"/> on (or all of them), filtered and sorted with the
    /// same state the grid displays.
    /// </summary>
    public string ViewSql(string viewName, string baseSql, IReadOnlyList<string> columns, IReadOnlyList<string> types, int firstColumn = 0)
    {
        // Surrounding whitespace and trailing semicolons are removed so the base query can nest as
        // a subquery, e.g. `SELECT 1;;` becomes `SELECT 1`.
        var inner = baseSql.Trim().TrimEnd(';').TrimEnd();
        // When leading columns are hidden, the remaining ones are listed explicitly as `q.`
        // columns; otherwise `*` keeps every column.
        var sql = new StringBuilder("CREATE VIEW ").Append(ValueText.Identifier(viewName.Trim())).Append(" AS\nSELECT ")
            .Append(firstColumn > 0
                ? string.Join(", ", Enumerable.Range(firstColumn, columns.Count - firstColumn).Select(column => "q." + ValueText.Identifier(columns[column])))
                : "*")
            .Append(" FROM (\n").Append(inner).Append("\n) AS q");

        // Filters on every column are ANDed, including columns before `firstColumn`, matching the
        // in-memory filter, which also covers all columns.
        var first = true;
        for (var column = 0; column < columns.Count; column++)
        {
            var condition = Condition.Parse(Filter(column));
            if (condition is null) continue;
            sql.Append(first ? "\nWHERE " : "\n  AND ")
                .Append(condition.ToSql("q." + ValueText.Identifier(columns[column]), IsNumericType(column < types.Count ? types[column] : string.Empty)));
            first = false;
        }

        // A sort column beyond the given column list is left out of the SQL.
        if (SortColumn >= 0 && SortColumn < columns.Count)
            sql.Append("\nORDER BY q.").Append(ValueText.Identifier(columns[SortColumn])).Append(SortDescending ? " DESC" : string.Empty);

        return sql.Append(';').ToString();
    }

    /// <summary>
    /// The type name matches by substring, case-insensitively, so BIGINT, NUMERIC and DOUBLE
    /// PRECISION all count as numeric.
    /// </summary>
    public static bool IsNumericType(string type)
    {
        var name = type.ToUpperInvariant();
        return name.Contains("INT", StringComparison.Ordinal) || name.Contains("REAL", StringComparison.Ordinal)
            || name.Contains("DEC", StringComparison.Ordinal) || name.Contains("NUM", StringComparison.Ordinal)
            || name.Contains("FLOAT", StringComparison.Ordinal) || name.Contains("DOUBLE", StringComparison.Ordinal);
    }

    /// <summary>One column filter: an operator (or a value, for contains) against a displayed value.</summary>
    internal sealed class Condition
    {
        /// <summary>
        /// The operand is also kept as a number when it parses under the invariant or the current
        /// culture, so `12.5` gives a `Number` of 12.5 for numeric comparisons.
        /// </summary>
        private Condition(string op, string text)
        {
            Op = op;
            Text = text;
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
                Number = number;
        }

        public string Op { get; }
        public string Text { get; }
        public decimal? Number { get; }

        /// <summary>
        /// Reads one filter box: a leading <c>=</c> <c>&lt;&gt;</c> <c>&lt;</c> <c>&lt;=</c> <c>&gt;</c> <c>&gt;=</c>
        /// compares against the rest, a bare <c>NULL</c> or <c>NOT NULL</c> names its nulls, and anything else is a
        /// case insensitive contains match.
        /// </summary>
        public static Condition? Parse(string filter)
        {
            // A null filter is read as empty and yields no condition.
            var text = filter?.Trim() ?? string.Empty;
            if (text.Length == 0) return null;

            // `NULL`, `NOT NULL` and `!NULL` are recognized only as the whole filter, in any case.
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return new Condition("NULL", string.Empty);
            if (text.Equals("NOT NULL", StringComparison.OrdinalIgnoreCase) || text.Equals("!NULL", StringComparison.OrdinalIgnoreCase))
                return new Condition("NOT NULL", string.Empty);

            // Two-character operators are tried before their one-character prefixes, so `<=5` is
            // not read as `<` with operand `=5`; `!=` is stored as `<>`.
            foreach (var op in (string[])["<>", "!=", ">=", "<=", "=", ">", "<"])
            {
                if (!text.StartsWith(op, StringComparison.Ordinal)) continue;
                var operand = text[op.Length..].Trim();
                return operand.Length == 0 ? null : new Condition(op == "!=" ? "<>" : op, operand);
            }

            // Any other text, including text that merely contains an operator later, becomes a
            // contains match.
            return new Condition("LIKE", text);
        }

        public bool Matches(object? value)
        {
            switch (Op)
            {
                // The null tests look only at a null reference.
                case "NULL": return value is null;
                case "NOT NULL": return value is not null;
            }
            // Every comparison and contains match excludes null cells.
            if (value is null) return false;

            if (Op == "LIKE")
                return (ValueText.Plain(value) ?? string.Empty).Contains(Text, StringComparison.CurrentCultureIgnoreCase);

            // Numeric comparison applies only when the operand parsed and the cell is a number:
            // `>5` against a long 12 compares 12 with 5. Otherwise the text forms are compared,
            // culture-aware and case-insensitively.
            var compared = Number is { } number && ValueText.IsNumber(value)
                ? value switch { long v => ((decimal)v).CompareTo(number), decimal v => v.CompareTo(number), double v => v.CompareTo((double)number), _ => 0 }
                : string.Compare(ValueText.Plain(value), Text, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);

            // The remaining operator can only be `<=`, so the default arm handles it.
            return Op switch
            {
                "=" => compared == 0,
                "<>" => compared != 0,
                ">" => compared > 0,
                ">=" => compared >= 0,
                "<" => compared < 0,
                _ => compared <= 0,
            };
        }

        /// <summary>
        /// The same condition in SQL over the quoted column: numbers compare as numbers when the
        /// column is numeric, everything else is compared as lower cased text.
        /// </summary>
        public string ToSql(string column, bool numericColumn) => Op switch
        {
            "NULL" => column + " IS NULL",
            "NOT NULL" => column + " IS NOT NULL",
            "LIKE" => "LOWER(CAST(" + column + " AS TEXT)) LIKE " + ValueText.Quote("%" + Text.ToLowerInvariant()
                .Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%") + " ESCAPE '\\'",
            _ when numericColumn && Number is { } number => column + " " + Op + " " + number.ToString(CultureInfo.InvariantCulture),
            _ => "LOWER(CAST(" + column + " AS TEXT)) " + Op + " " + ValueText.Quote(Text.ToLowerInvariant()),
        };
    }
}
