/*
 * Produces SQLite statements to create, drop, rename and rebuild indexes on a SchemaTable. Create
 * builds a new definition from column specs. Rename and Rebuild drop the index, then recreate it
 * from its stored SQL inside one BEGIN/COMMIT script. Identifiers are quoted by
 * ValueText.Identifier, and only the index name carries the schema.
 */
using System.Text;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>One column of a standard table index and its order.</summary>
public readonly record struct IndexColumnSpec(string Name, bool Descending);

/// <summary>
/// Builds and edits SQLite index DDL. SQLite cannot alter an
/// index in place, so an edit is DROP + CREATE in one transaction.
/// </summary>
public static class IndexSql
{
    /// <summary>
    /// Only indexes with stored SQL can be edited, because Recreate rebuilds the statement from
    /// that text.
    /// </summary>
    public static bool IsEditable(SchemaIndex index) => index.Sql is not null;

    /// <summary>
    /// Main-schema indexes get a bare name and others get schema.name, because SQLite takes the
    /// schema on the index name and leaves the ON table unqualified.
    /// </summary>
    public static string QualifiedName(SchemaTable table, string indexName) =>
        table.Schema.Equals("main", StringComparison.OrdinalIgnoreCase)
            ? ValueText.Identifier(indexName)
            : ValueText.Identifier(table.Schema) + "." + ValueText.Identifier(indexName);

    /// <summary>
    /// Non-letter, non-digit characters become '_' and the result is lowercased, so table "Order
    /// Items" with columns Id and Date gives ix_order_items_id_date.
    /// </summary>
    public static string SuggestName(SchemaTable table, IReadOnlyList<IndexColumnSpec> columns, bool unique)
    {
        var value = new StringBuilder(unique ? "ux_" : "ix_").Append(table.Name);
        foreach (var column in columns) value.Append('_').Append(column.Name);
        var raw = value.ToString();
        var safe = new StringBuilder(raw.Length);
        foreach (var ch in raw) safe.Append(char.IsLetterOrDigit(ch) || ch == '_' ? char.ToLowerInvariant(ch) : '_');
        return safe.ToString();
    }

    public static string Create(SchemaTable table, string indexName, bool unique, IReadOnlyList<IndexColumnSpec> columns)
    {
        var value = new StringBuilder("CREATE ");
        if (unique) value.Append("UNIQUE ");
        value.Append("INDEX ").Append(QualifiedName(table, indexName.Trim()))
            .Append(" ON ").Append(ValueText.Identifier(table.Name)).Append(" (");
        for (var i = 0; i < columns.Count; i++)
        {
            if (i > 0) value.Append(", ");
            value.Append(ValueText.Identifier(columns[i].Name));
            if (columns[i].Descending) value.Append(" DESC");
        }
        return value.Append(");").ToString();
    }

    public static string Drop(SchemaTable table, SchemaIndex index) =>
        "DROP INDEX " + QualifiedName(table, index.Name) + ";";

    public static string Recreate(SchemaTable table, SchemaIndex index, string indexName)
    {
        var original = index.Sql ?? throw new InvalidOperationException(index.Name);
        // Everything from ON onward is reused unchanged (table, column list, any WHERE clause),
        // and only the CREATE header is rebuilt. Missing SQL or a missing ON throws.
        var onAt = SqlWords.IndexOfWord(original, "ON");
        if (onAt < 0) throw new InvalidOperationException(original);
        return "CREATE " + (index.IsUnique ? "UNIQUE " : "") +
            "INDEX " + QualifiedName(table, indexName.Trim()) + " " +
            original[onAt..].TrimEnd().TrimEnd(';') + ";";
    }

    /// <summary>
    /// The drop comes first so the recreated index can take its place. This matters for Rebuild,
    /// which keeps the same name.
    /// </summary>
    public static string Rename(SchemaTable table, SchemaIndex index, string newName) =>
        "BEGIN;\n" + Drop(table, index) + "\n" + Recreate(table, index, newName) + "\nCOMMIT;";

    public static string Rebuild(SchemaTable table, SchemaIndex index) =>
        "BEGIN;\n" + Drop(table, index) + "\n" + Recreate(table, index, index.Name) + "\nCOMMIT;";
}
