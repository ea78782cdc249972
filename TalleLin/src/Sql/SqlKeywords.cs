/*
 * The reserved words, matched case-insensitively. They are the words the parser reads as clause,
 * join or operator keywords where a name could also stand (after an optional alias, at the start of
 * an expression or a column definition), so an unquoted one is never taken as a name and the
 * formatter quotes any name spelled like one. Words the parser tests only where no name can appear
 * (types, PRAGMA names, trigger timing, frame bounds, MATCH, REPLACE, ...) stay free for names.
 */
namespace TalleLin.Sql;

/// <summary>The words that an unquoted identifier may not be.</summary>
internal static class SqlKeywords
{
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "ALL", "ALTER", "AND", "AS", "ASC", "BETWEEN", "BY", "CASE", "CAST", "CHECK", "COLLATE", "CONSTRAINT",
        "CREATE", "CROSS", "DEFAULT", "DELETE", "DESC", "DISTINCT", "DROP", "ELSE", "END", "ESCAPE", "EXCEPT",
        "EXISTS", "FALSE", "FOREIGN", "FROM", "FULL", "GROUP", "HAVING", "IN", "INDEX", "INNER", "INSERT",
        "INTERSECT", "INTO", "IS", "JOIN", "KEY", "LEFT", "LIKE", "LIMIT", "NATURAL", "NOT", "NULL", "OFFSET",
        "ON", "OR", "ORDER", "OUTER", "PRIMARY", "REFERENCES", "RETURNING", "RIGHT", "SELECT", "SET", "TABLE",
        "THEN", "TRIGGER", "TRUE", "UNION", "UNIQUE", "UPDATE", "USING", "VALUES", "VIEW", "WHEN", "WHERE", "WITH",
    };

    /// <summary>Whether <paramref name="word"/>, unquoted, is a keyword and never a name.</summary>
    public static bool IsReserved(string word) => Reserved.Contains(word);
}
