/*
 * The query editor's completion list. Right after "name." it offers the columns of the table or
 * view that name stands for: the object of that name, or the one the editor's text gives that
 * alias (FROM orders o, JOIN orders AS o). Anywhere else it offers the schema's tables and views,
 * the SQL keywords and the engine's functions. Only entries that start with the word typed so far
 * are listed, each name once.
 */
using System.Text.RegularExpressions;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Tools;

namespace TalleLin.Studio.Views;

public static class SqlCompletion
{
    private static readonly string[] Keywords =
    [
        "ABORT", "ACTION", "ADD", "AFTER", "ALL", "ALTER", "ALWAYS", "ANALYZE", "AND", "AS", "ASC", "ATTACH",
        "AUTOINCREMENT", "BEFORE", "BEGIN", "BETWEEN", "BIGINT", "BLOB", "BOOLEAN", "BY", "CASCADE", "CASE",
        "CAST", "CHECK", "CHECKPOINT", "COLLATE", "COLUMN", "COMMIT", "CONFLICT", "CONSTRAINT", "CREATE",
        "CROSS", "CURRENT_DATE", "CURRENT_TIMESTAMP", "DATABASE", "DATETIME", "DECIMAL", "DEFAULT",
        "DEFERRABLE", "DELETE", "DESC", "DETACH", "DISTINCT", "DO", "DROP", "EACH", "ELSE", "END", "ESCAPE",
        "EXCEPT", "EXISTS", "EXPLAIN", "FAIL", "FALSE", "FILTER", "FOLLOWING", "FOR", "FOREIGN", "FROM",
        "FULL", "GENERATED", "GROUP", "GUID", "HAVING", "IF", "IGNORE", "IN", "INDEX", "INNER", "INSERT",
        "INSTEAD", "INTEGER", "INTERSECT", "INTO", "IS", "JOIN", "KEY", "LIKE", "LIMIT", "MATCH", "NATURAL",
        "NOT", "NOTHING", "NULL", "OF", "OFFSET", "ON", "OR", "ORDER", "OUTER", "OVER", "PARTITION", "PRAGMA",
        "PRECEDING", "PRIMARY", "RANGE", "RECURSIVE", "REFERENCES", "REINDEX", "RELEASE", "RENAME",
        "RESTRICT", "RETURNING", "ROLLBACK", "ROW", "ROWID", "ROWS", "SAVEPOINT", "SELECT", "SET", "STRICT",
        "TABLE", "TEMP", "TEXT", "THEN", "TO", "TRANSACTION", "TRIGGER", "TRUE", "UNBOUNDED", "UNION",
        "UNIQUE", "UPDATE", "USING", "VACUUM", "VALUES", "VARCHAR", "VIEW", "WHEN", "WHERE", "WITH", "WITHOUT",
    ];

    private static readonly string[] Functions =
    [
        "ABS", "ACOS", "ASIN", "ATAN", "ATAN2", "AVG", "CEILING", "CHANGES", "COALESCE", "CONCAT", "CONCAT_WS",
        "COS", "COUNT", "CUME_DIST", "DATE", "DATEADD", "DATEDIFF", "DAY", "DEGREES", "DENSE_RANK", "EOMONTH",
        "EXP", "FIRST_VALUE", "FLOOR", "FROM_BASE64", "FTS_HIGHLIGHT", "FTS_MATCH", "FTS_RANK", "GROUP_CONCAT",
        "HEX", "HOUR", "IFNULL", "IIF", "INSTR", "JSON", "JSON_ARRAY", "JSON_ARRAY_LENGTH", "JSON_EXTRACT",
        "JSON_GROUP_ARRAY", "JSON_INSERT", "JSON_OBJECT", "JSON_PRETTY", "JSON_QUERY", "JSON_QUOTE",
        "JSON_REMOVE", "JSON_REPLACE", "JSON_SET", "JSON_TYPE", "JSON_VALID", "LAG", "LAST_INSERT_ROWID",
        "LAST_VALUE", "LEAD", "LEFT", "LENGTH", "LN", "LOG", "LOG10", "LOG2", "LOWER", "LPAD", "LTRIM", "MAX",
        "MD5", "MIN", "MINUTE", "MOD", "MONTH", "NEWID", "NOW", "NTH_VALUE", "NTILE", "NULLIF", "PERCENT_RANK",
        "PI", "POWER", "RADIANS", "RAISE", "RANDOM", "RANK", "REGEXP_COUNT", "REGEXP_LIKE", "REGEXP_REPLACE",
        "REGEXP_SUBSTR", "REPEAT", "REPLACE", "REVERSE", "RIGHT", "ROUND", "ROW_NUMBER", "RPAD", "RTRIM",
        "SECOND", "SHA1", "SHA256", "SHA512", "SIGN", "SIN", "SPLIT_PART", "SQRT", "STRFTIME", "SUBSTR",
        "SUBSTRING", "SUM", "TAN", "TO_BASE64", "TRIM", "TRUNC", "TYPEOF", "UNIXEPOCH", "UPPER", "UUID", "UUID7",
        "YEAR",
    ];

    /// <summary>
    /// The entries for the word that starts at <paramref name="wordStart"/>; a dot just before it
    /// asks for columns.
    /// </summary>
    public static IList<ICompletionData> Items(DatabaseSchema? schema, TextDocument document, int wordStart, string word)
    {
        var items = new List<ICompletionData>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string text, string description)
        {
            if (text.StartsWith(word, StringComparison.OrdinalIgnoreCase) && seen.Add(text))
                items.Add(new Item(text, description));
        }

        if (wordStart > 0 && document.GetCharAt(wordStart - 1) == '.')
        {
            // Only columns after a dot: "o." in "FROM orders o" lists the columns of orders.
            var start = wordStart - 1;
            while (start > 0 && (char.IsLetterOrDigit(document.GetCharAt(start - 1)) || document.GetCharAt(start - 1) == '_'))
                start--;
            var name = document.GetText(start, wordStart - 1 - start);
            if (schema is not null && name.Length > 0 && Resolve(schema, document.Text, name) is { } source)
                foreach (var column in source.Columns)
                    Add(Name(column.Name), string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Strings.CompletionTableIn, source.Name));
            return items;
        }

        foreach (var table in schema?.AllTables ?? [])
            Add(Name(table.Name), Strings.CompletionTable);
        foreach (var view in schema?.AllViews ?? [])
            Add(Name(view.Name), Strings.CompletionTable);
        foreach (var keyword in Keywords)
            Add(keyword, Strings.CompletionKeyword);
        foreach (var function in Functions)
            Add(function, Strings.CompletionFunction);
        return items;
    }

    /// <summary>
    /// The table or view called <paramref name="name"/>, else the first one the text names right
    /// before it as an alias.
    /// </summary>
    private static (string Name, IReadOnlyList<SchemaColumn> Columns)? Resolve(DatabaseSchema schema, string text, string name)
    {
        var sources = schema.AllTables.Select(t => (t.Name, t.Columns))
            .Concat(schema.AllViews.Select(v => (v.Name, v.Columns))).ToList();
        var aliases = Regex.Matches(text, "(?:\"(?<t>[^\"]+)\"|(?<t>\\w+))\\s+(?:AS\\s+)?" + Regex.Escape(name) + "\\b",
            RegexOptions.IgnoreCase);
        foreach (var candidate in aliases.Select(m => m.Groups["t"].Value).Prepend(name))
            foreach (var source in sources)
                if (source.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                    return source;
        return null;
    }

    /// <summary>Plain names go in as they are; any other is quoted.</summary>
    private static string Name(string name) =>
        Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$") ? name : ValueText.Identifier(name);

    private sealed class Item(string text, string description) : ICompletionData
    {
        public IImage? Image => null;
        public string Text => text;
        public object Content => text;
        public object Description => description;
        public double Priority => 0;

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs) =>
            textArea.Document.Replace(completionSegment, Text);
    }
}
