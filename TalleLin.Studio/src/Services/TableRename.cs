/*
 * Supports renaming a table or view. It lists the tables, views and triggers that refer to the
 * object, checks a proposed name against the existing objects in the same attached database, and
 * builds the SQL that performs the rename. Every lookup first finds the database by alias through
 * DatabaseOf, and all name comparisons ignore case. Searches over view and trigger definitions use
 * SqlWords, a small scanner that matches whole identifiers while skipping quoted strings and line
 * comments.
 */
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// Renaming tables and views: validating the new name, listing the objects that
/// depend on the table, and building the statements.
/// </summary>
internal static class TableRename
{
    /// <summary>The designer's objects cannot take this prefix.</summary>
    private const string ReservedPrefix = "dravonix_";

    /// <summary>Tables whose foreign key points at this one, then the views and triggers that use it.</summary>
    public static List<string> ReferencedBy(DatabaseSchema schema, SchemaTable table)
    {
        List<string> names = [];

        // When no database has this alias, the loop runs over an empty list and UsedBy also
        // returns nothing, so the result is empty.
        SchemaDatabase? database = DatabaseOf(schema, table.Schema);
        foreach (SchemaTable candidate in database?.Tables ?? [])
        {
            // The table itself is skipped, so a self-referencing foreign key never lists the table
            // as depending on itself.
            if (candidate.Name.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (SchemaForeignKey foreignKey in candidate.ForeignKeys)
            {
                if (!foreignKey.Table.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Adding the name and breaking out lists each referencing table once, even when it
                // has several foreign keys pointing at this table.
                names.Add(candidate.Name);
                break;
            }
        }

        // Referencing tables come first in the list, followed by views and then triggers, in that
        // order.
        names.AddRange(UsedBy(schema, table.Schema, table.Name));
        return names;
    }

    /// <summary>
    /// Views and triggers whose body names the table. A body is free text, so this is
    /// not a proof, only a list to show.
    /// </summary>
    public static List<string> UsedBy(DatabaseSchema schema, string alias, string name)
    {
        List<string> names = [];

        SchemaDatabase? database = DatabaseOf(schema, alias);
        if (database is null)
            return names;

        foreach (SchemaView view in database.Views)
        {
            // A view whose name equals the searched name is skipped, so a view is never reported
            // as using itself.
            if (view.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the select is scanned, so the view's own CREATE VIEW header cannot produce a
            // false match.
            if (SqlWords.Mentions(ViewBody(view.Sql), name))
                names.Add(view.Name);
        }

        foreach (SchemaTrigger trigger in database.Triggers)
        {
            // A trigger on the table names it in its header; only its body counts.
            string body = trigger.Table.Equals(name, StringComparison.OrdinalIgnoreCase)
                ? TriggerBody(trigger.Sql)
                : trigger.Sql;

            if (SqlWords.Mentions(body, name))
                names.Add(trigger.Name);
        }

        return names;
    }

    /// <summary>Why the name is not usable, or null when it is.</summary>
    public static string? Validate(DatabaseSchema schema, SchemaTable table, string newName)
    {
        return ValidateName(schema, table.Schema, table.Name, newName);
    }

    /// <summary>Validation shared by tables and views.</summary>
    public static string? ValidateName(DatabaseSchema schema, string alias, string currentName, string newName)
    {
        // A null, empty or all-whitespace name becomes empty and is rejected with RenameEmpty.
        string name = newName?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return TalleLin.Studio.Resources.Strings.RenameEmpty;

        // The prefix check comes before the same-name check, so a current name that starts with
        // the reserved prefix is also refused.
        if (name.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, TalleLin.Studio.Resources.Strings.RenameReserved, name);

        // Keeping the same name, or changing only its case (for example "Users" to "users"), is
        // accepted without checking for conflicts.
        if (currentName is not null && name.Equals(currentName, StringComparison.OrdinalIgnoreCase))
            return null;

        // An unknown alias gives no objects to compare against, so the name is accepted.
        SchemaDatabase? database = DatabaseOf(schema, alias);
        if (database is null)
            return null;

        // Checks run in this order: tables and their indexes, then views, then triggers. The first
        // conflict found decides the message.
        foreach (SchemaTable table in database.Tables)
        {
            if (table.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, TalleLin.Studio.Resources.Strings.RenameExistsTable, name);

            // Index names are schema-wide in SQLite, so a table cannot take one either.
            foreach (SchemaIndex index in table.Indexes)
            {
                if (index.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return string.Format(System.Globalization.CultureInfo.CurrentCulture, TalleLin.Studio.Resources.Strings.RenameExistsIndex, name, table.Name);
            }
        }

        foreach (SchemaView view in database.Views)
        {
            if (view.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, TalleLin.Studio.Resources.Strings.ExistsView, name);
        }

        foreach (SchemaTrigger trigger in database.Triggers)
        {
            if (trigger.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, TalleLin.Studio.Resources.Strings.ExistsTrigger, name);
        }

        return null;
    }

    public static string Sql(SchemaTable table, string newName)
    {
        // The old name comes from QualifiedName, and the new one is trimmed and quoted by
        // ValueText.Identifier. Calling Trim on a null newName throws, so callers pass a name that
        // has already been through Validate.
        return "ALTER TABLE " + table.QualifiedName + " RENAME TO " + ValueText.Identifier(newName.Trim()) + ";";
    }

    /// <summary>Drops the view and creates it again under the new name, in one transaction.</summary>
    public static string Sql(SchemaView view, string newName)
    {
        // The drop and the create are wrapped in BEGIN and COMMIT, so the script applies both or
        // neither. The new view reuses the old select taken through ViewBody, in the old view's
        // database.
        return "BEGIN;\n"
            + "DROP VIEW " + view.QualifiedName + ";\n"
            + "CREATE VIEW " + ValueText.Identifier(view.Schema) + "." + ValueText.Identifier(newName.Trim()) + " AS\n"
            + ViewBody(view.Sql) + ";\n"
            + "COMMIT;";
    }

    /// <summary>The select of a view's own definition.</summary>
    public static string ViewBody(string sql)
    {
        return ViewDesign.SelectOf(sql);
    }

    /// <summary>From the trigger's action to the end; what may mention the table.</summary>
    private static string TriggerBody(string sql)
    {
        // The first whole-word BEGIN outside strings and comments marks where the body starts. If
        // there is none, the whole text is returned.
        int at = SqlWords.IndexOfWord(sql, "BEGIN");
        return at < 0 ? sql : sql[at..];
    }

    private static SchemaDatabase? DatabaseOf(DatabaseSchema schema, string alias)
    {
        // The first database whose alias matches, ignoring case, is returned.
        foreach (SchemaDatabase database in schema.Databases)
        {
            if (database.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))
                return database;
        }

        return null;
    }
}

/// <summary>Boundary-aware matching over SQL text, skipping strings and line comments.</summary>
internal static class SqlWords
{
    /// <summary>
    /// True when the word appears as its own identifier, not inside a longer one or
    /// inside a string or a line comment. Identifiers inside brackets or quotes still count.
    /// </summary>
    public static bool Mentions(string sql, string name)
    {
        return IndexOfWord(sql, name) >= 0;
    }

    /// <summary>
    /// Returns the start index of the first whole-identifier match, or -1. For a quoted identifier,
    /// the index is that of its opening quote.
    /// </summary>
    public static int IndexOfWord(string sql, string word)
    {
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];

            if (c == '\'')
            {
                i = Skip(sql, i, '\'');
                continue;
            }

            // A line comment is skipped up to its newline; the loop then resumes at the newline
            // character.
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n')
                    i++;
                continue;
            }

            // A quoted identifier is compared as a whole, so [Order Items] matches the name "Order
            // Items".
            if (c is '"' or '[' or '`')
            {
                char closing = c == '[' ? ']' : c;
                int end = sql.IndexOf(closing, i + 1);
                // An identifier quote that never closes ends the search with no match, even when
                // the word appears later in the text.
                if (end < 0)
                    return -1;

                if (sql.AsSpan(i + 1, end - i - 1).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return i;

                i = end + 1;
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                // A bare token runs through letters, digits and underscores, so "users_old" is one
                // token and does not match "users".
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_'))
                    i++;

                if (sql.AsSpan(start, i - start).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return start;

                // No increment is needed here, because i already points past the token.
                continue;
            }

            i++;
        }

        return -1;
    }

    /// <summary>Past a quoted string; returns the index after it.</summary>
    private static int Skip(string sql, int at, char quote)
    {
        // Starts after the opening quote.
        int i = at + 1;
        while (i < sql.Length)
        {
            if (sql[i] == quote)
            {
                // Doubled quote inside the string is an escape, not the end of it.
                if (i + 1 < sql.Length && sql[i + 1] == quote)
                    i += 2;
                else
                    return i + 1;
            }
            else
            {
                i++;
            }
        }

        // An unterminated string returns the length of the text, which ends the caller's scan.
        return i;
    }
}
