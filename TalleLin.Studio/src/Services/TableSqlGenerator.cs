/*
 * Turns a visual table design into SQL text, without running it. Generate picks Create for a new
 * table and Alter for an existing one. Both build column text through ColumnDefinition and index
 * text through CreateIndex. Create returns the CREATE TABLE statement followed by one CREATE INDEX
 * per index. Alter compares the design with the original SchemaTable and returns the statements in
 * an order that keeps earlier ones valid: drops, column changes, keys, indexes, and the table
 * rename last.
 */
using System.Text;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// Compiles a <see cref="TableDesign"/> into SQL. When creating, that is <c>CREATE TABLE</c> plus its
/// indexes. When altering, it is the <c>ALTER TABLE</c> statements against the original schema.
/// </summary>
public static class TableSqlGenerator
{
    public static List<string> Generate(TableDesign design)
    {
        // A design that is not new must carry its Original schema, because Alter reads it without
        // a null check.
        return design.IsNew ? Create(design) : Alter(design, design.Original!);
    }

    public static List<string> Create(TableDesign design)
    {
        string table = ValueText.Identifier(design.Name.Trim());
        // Primary-key columns are collected first because their count decides the layout. With one
        // key column the key is written inline on that column. With two or more, a table-level
        // PRIMARY KEY clause is added after the columns, for example "PRIMARY KEY (a, b)".
        var pk = new List<string>();
        foreach (var c in design.Columns)
        {
            if (c.PrimaryKey) pk.Add(ValueText.Identifier(c.Name.Trim()));
        }

        var create = new StringBuilder("CREATE TABLE ").Append(table).Append(" (");
        bool first = true;
        foreach (var column in design.Columns)
        {
            create.Append(first ? "\n    " : ",\n    ");
            first = false;
            create.Append(ColumnDefinition(column, inlinePrimaryKey: pk.Count == 1));
        }
        if (pk.Count > 1)
        {
            create.Append(",\n    PRIMARY KEY (").Append(string.Join(", ", pk)).Append(')');
        }
        foreach (var fk in design.ForeignKeys)
        {
            create.Append(",\n    ").Append(ForeignKeyClause(fk));
        }
        create.Append("\n)");

        var statements = new List<string> { create.ToString() };
        foreach (var index in design.Indexes)
        {
            // Index names fall back to the untrimmed design name, and CreateIndex trims it.
            statements.Add(CreateIndex(design.Name, index));
        }
        return statements;
    }

    public static List<string> Alter(TableDesign design, SchemaTable original)
    {
        var statements = new List<string>();
        string table = ValueText.Identifier(original.Name);
        string prefix = "ALTER TABLE " + table + " ";

        // Design columns are matched to original columns by OriginalName, ignoring case. Original
        // columns that no design column claims are dropped first, while every name still refers to
        // the original schema.
        var keptNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in design.Columns)
        {
            if (column.OriginalName is not null) keptNames.Add(column.OriginalName);
        }
        foreach (var column in original.Columns)
        {
            if (!keptNames.Contains(column.Name))
            {
                statements.Add(prefix + "DROP COLUMN " + ValueText.Identifier(column.Name));
            }
        }

        bool hadPrimaryKey = false;
        // ADD PRIMARY KEY is emitted further down only when the original table had no primary-key
        // column at all.
        foreach (var column in original.Columns) hadPrimaryKey |= column.IsPrimaryKey;
        var keyColumns = new List<string>();

        foreach (var column in design.Columns)
        {
            string name = column.Name.Trim();
            string identifier = ValueText.Identifier(name);
            if (column.PrimaryKey) keyColumns.Add(identifier);

            // A column with no Original is new. It is added with forAdd set, so UNIQUE is not
            // written inline but as a separate constraint named "uq_" plus the table name, an
            // underscore and the column name, for example "uq_users_email".
            if (column.Original is null)
            {
                statements.Add(prefix + "ADD COLUMN " + ColumnDefinition(column, inlinePrimaryKey: false, forAdd: true));
                if (column.Unique)
                {
                    statements.Add(prefix + "ADD CONSTRAINT " + ValueText.Identifier("uq_" + original.Name + "_" + name) +
                        " UNIQUE (" + identifier + ")");
                }
                continue;
            }

            var before = column.Original;
            // The name comparison is ordinal, so a change of case alone, such as "Email" to
            // "email", still produces a RENAME COLUMN.
            if (!string.Equals(before.Name, name, StringComparison.Ordinal))
            {
                statements.Add(prefix + "RENAME COLUMN " + ValueText.Identifier(before.Name) + " TO " + identifier);
            }

            // Generated columns derive their type and default from an expression, so only their
            // name can change.
            if (column.IsGenerated) continue;

            string type = column.Type.Trim();
            // The type comparison ignores case, so changing "integer" to "INTEGER" emits nothing.
            if (!string.Equals(before.Type, type, StringComparison.OrdinalIgnoreCase))
            {
                statements.Add(prefix + "ALTER COLUMN " + identifier + " TYPE " + type);
            }
            if (before.NotNull != column.NotNull && !column.PrimaryKey)
            {
                statements.Add(prefix + "ALTER COLUMN " + identifier +
                    (column.NotNull ? " SET NOT NULL" : " DROP NOT NULL"));
            }
            // Defaults go through Normalize on both sides, so an empty or blank default equals no
            // default. A default that becomes null yields DROP DEFAULT.
            string? def = Normalize(column.Default);
            if (!string.Equals(Normalize(before.Default), def, StringComparison.Ordinal))
            {
                statements.Add(prefix + "ALTER COLUMN " + identifier +
                    (def is null ? " DROP DEFAULT" : " SET DEFAULT " + def));
            }
            if (!string.IsNullOrWhiteSpace(column.Collation))
            {
                statements.Add(prefix + "ALTER COLUMN " + identifier + " SET COLLATE " + column.Collation.Trim());
            }
            // A UNIQUE constraint is added only when no single-column unique index already covered
            // the column under its original name.
            if (column.Unique && !WasUnique(original, before.Name))
            {
                statements.Add(prefix + "ADD CONSTRAINT " + ValueText.Identifier("uq_" + original.Name + "_" + name) +
                    " UNIQUE (" + identifier + ")");
            }
        }

        if (!hadPrimaryKey && keyColumns.Count > 0)
        {
            statements.Add(prefix + "ADD PRIMARY KEY (" + string.Join(", ", keyColumns) + ")");
        }

        foreach (var fk in design.ForeignKeys)
        {
            // Foreign keys that already exist are left alone. A new key without a name is called
            // "fk_" plus the table name, an underscore and the referenced table.
            if (fk.IsExisting) continue;
            string name = string.IsNullOrWhiteSpace(fk.Name) ? "fk_" + original.Name + "_" + fk.ReferencedTable.Trim() : fk.Name.Trim();
            statements.Add(prefix + "ADD CONSTRAINT " + ValueText.Identifier(name) + " " + ForeignKeyClause(fk));
        }

        var keptIndexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var index in design.Indexes)
        {
            if (index.OriginalName is not null) keptIndexes.Add(index.OriginalName);
        }
        foreach (var index in original.Indexes)
        {
            // Only original indexes whose Origin is "c" are eligible for dropping, and only when
            // no design index names them as its OriginalName. Design indexes with no OriginalName
            // are new and are created against the original table name.
            if (index.Origin == "c" && !keptIndexes.Contains(index.Name))
            {
                statements.Add("DROP INDEX " + ValueText.Identifier(index.Name));
            }
        }
        foreach (var index in design.Indexes)
        {
            if (index.OriginalName is null) statements.Add(CreateIndex(original.Name, index));
        }

        // The table rename is the last statement, because every earlier statement uses a prefix
        // built from the original name.
        if (!string.Equals(design.Name.Trim(), original.Name, StringComparison.Ordinal))
        {
            statements.Add(prefix + "RENAME TO " + ValueText.Identifier(design.Name.Trim()));
        }

        return statements;
    }

    /// <summary>
    /// Builds the name, type and constraint text for one column. For example, " email " of type
    /// TEXT, NotNull and Unique, with default "''", gives Identifier(email) followed by "TEXT NOT
    /// NULL UNIQUE DEFAULT ''".
    /// </summary>
    public static string ColumnDefinition(ColumnDesign column, bool inlinePrimaryKey, bool forAdd = false)
    {
        var ddl = new StringBuilder(ValueText.Identifier(column.Name.Trim())).Append(' ').Append(column.Type.Trim());
        if (column.PrimaryKey && inlinePrimaryKey) ddl.Append(" PRIMARY KEY");
        // NOT NULL is left out when the key is inline, and UNIQUE is left out for primary keys and
        // for ADD COLUMN, where Alter adds it as a separate constraint.
        if (column.NotNull && !(column.PrimaryKey && inlinePrimaryKey)) ddl.Append(" NOT NULL");
        if (column.Unique && !forAdd && !column.PrimaryKey) ddl.Append(" UNIQUE");
        string? def = Normalize(column.Default);
        if (def is not null) ddl.Append(" DEFAULT ").Append(def);
        if (!string.IsNullOrWhiteSpace(column.Collation)) ddl.Append(" COLLATE ").Append(column.Collation.Trim());
        return ddl.ToString();
    }

    private static string ForeignKeyClause(ForeignKeyDesign key)
    {
        var clause = new StringBuilder("FOREIGN KEY (").Append(Identifiers(key.Columns))
            .Append(") REFERENCES ").Append(ValueText.Identifier(key.ReferencedTable.Trim()));
        // The referenced column list is optional. An ON DELETE or ON UPDATE action is written only
        // when it is non-empty and not exactly "NO ACTION".
        if (!string.IsNullOrWhiteSpace(key.ReferencedColumns))
        {
            clause.Append(" (").Append(Identifiers(key.ReferencedColumns)).Append(')');
        }
        if (key.OnDelete is { Length: > 0 } onDelete and not "NO ACTION")
            clause.Append(" ON DELETE ").Append(onDelete);
        if (key.OnUpdate is { Length: > 0 } onUpdate and not "NO ACTION")
            clause.Append(" ON UPDATE ").Append(onUpdate);
        return clause.ToString();
    }

    private static string CreateIndex(string table, IndexDesign index)
    {
        // An unnamed index is called "ix_" plus the table name, an underscore and its first listed
        // column. For example, table "orders" with columns "customer_id, created DESC" gives
        // "ix_orders_customer_id".
        string name = string.IsNullOrWhiteSpace(index.Name)
            ? "ix_" + table.Trim() + "_" + index.Columns.Split(',')[0].Trim()
            : index.Name.Trim();
        return "CREATE " + (index.Unique ? "UNIQUE " : string.Empty) + "INDEX " + ValueText.Identifier(name) +
            " ON " + ValueText.Identifier(table.Trim()) + " (" + IndexColumns(index.Columns) + ")";
    }

    private static string Identifiers(string list)
    {
        var names = new List<string>();
        // The list is split on commas, each entry is trimmed and empty entries are dropped, so "a,
        // ,b" yields two identifiers.
        foreach (string part in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            names.Add(ValueText.Identifier(part));
        }
        return string.Join(", ", names);
    }

    private static string IndexColumns(string list)
    {
        var columns = new List<string>();
        foreach (string part in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Within each entry the first word is the column. DESC is kept only when it is the
            // last word, so "name ASC" becomes just the identifier for name.
            string[] tokens = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string name = ValueText.Identifier(tokens[0]);
            columns.Add(tokens.Length > 1 && tokens[^1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                ? name + " DESC"
                : name);
        }
        return string.Join(", ", columns);
    }

    private static bool WasUnique(SchemaTable table, string column)
    {
        foreach (var index in table.Indexes)
        {
            // Only unique indexes over exactly one column count, and the column name is compared
            // ignoring case.
            if (index.IsUnique && index.Columns.Count == 1 &&
                string.Equals(index.Columns[0], column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become null, and any other value is trimmed.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
