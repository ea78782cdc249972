/*
 * Holds the editable, change-notifying state of a table design: its columns, foreign keys and
 * indexes, each kept as an observable model that UI bindings can edit directly. TableDesign either
 * starts blank through New or is filled by From from a loaded SchemaTable. From copies each
 * column, foreign key and user-made index into these models and keeps the source objects, so later
 * steps can tell loaded items from new ones. Multi-column lists are held as one comma-joined
 * string, so editing them is plain text editing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>Observable model of a column being designed.</summary>
public sealed partial class ColumnDesign : ObservableObject
{
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>
    /// Starts as "TEXT", which is one of the entries in TableDesign.Types.
    /// </summary>
    [ObservableProperty]
    public partial string Type { get; set; } = "TEXT";

    [ObservableProperty]
    public partial bool NotNull { get; set; }

    /// <summary>Default-value expression.</summary>
    [ObservableProperty]
    public partial string Default { get; set; }

    [ObservableProperty]
    public partial bool PrimaryKey { get; set; }

    [ObservableProperty]
    public partial bool Unique { get; set; }

    /// <summary>
    /// Collation is not filled in by From. An empty value means the default collation, matching the
    /// first entry of TableDesign.Collations.
    /// </summary>
    [ObservableProperty]
    public partial string Collation { get; set; }

    /// <summary>Name the column had when the table was loaded; null for new ones.</summary>
    public string? OriginalName { get; init; }

    /// <summary>Column this one was taken from; null for new ones.</summary>
    public SchemaColumn? Original { get; init; }

    /// <summary>True for a loaded column, whose type and default the designer leaves as they are.</summary>
    public bool IsExisting => Original is not null;

    /// <summary>True when the original column is a generated one.</summary>
    public bool IsGenerated => Original?.Generated is not null;
}

/// <summary>Observable model of a foreign key being designed.</summary>
public sealed partial class ForeignKeyDesign : ObservableObject
{
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>Comma-separated local columns.</summary>
    [ObservableProperty]
    public partial string Columns { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReferencedTable { get; set; } = string.Empty;

    /// <summary>Comma-separated referenced columns.</summary>
    [ObservableProperty]
    public partial string ReferencedColumns { get; set; } = string.Empty;

    /// <summary>
    /// Both referential actions start at "NO ACTION", the first entry of TableDesign.Actions.
    /// </summary>
    [ObservableProperty]
    public partial string OnDelete { get; set; } = "NO ACTION";

    [ObservableProperty]
    public partial string OnUpdate { get; set; } = "NO ACTION";

    /// <summary>True when it already existed in the loaded table.</summary>
    public bool IsExisting { get; init; }
}

/// <summary>Observable model of an index being designed.</summary>
public sealed partial class IndexDesign : ObservableObject
{
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>Comma-separated columns.</summary>
    [ObservableProperty]
    public partial string Columns { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool Unique { get; set; }

    /// <summary>Name the index had when the table was loaded; null for new ones.</summary>
    public string? OriginalName { get; init; }
}

/// <summary>Editable definition of a table.</summary>
public sealed class TableDesign
{
    /// <summary>Column types offered.</summary>
    public static readonly string[] Types =
    [
        "INTEGER", "BIGINT", "REAL", "DECIMAL(18,2)", "DECIMAL(10,2)", "TEXT", "VARCHAR(50)",
        "VARCHAR(100)", "VARCHAR(255)", "BLOB", "BOOLEAN", "DATETIME", "DATE", "GUID"
    ];

    /// <summary>Collations offered; empty keeps the default one.</summary>
    public static readonly string[] Collations = ["", "BINARY", "NOCASE", "ES_CI_AS", "ES_CI_AI"];

    /// <summary>Referential actions.</summary>
    public static readonly string[] Actions = ["NO ACTION", "RESTRICT", "CASCADE", "SET NULL"];

    /// <summary>Table currently being edited; null when creating a new one.</summary>
    public SchemaTable? Original { get; init; }

    /// <summary>True when it does not exist yet.</summary>
    public bool IsNew => Original is null;

    /// <summary>Name of the table.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Columns appear in the order they are added; From adds them in the loaded table's own order.
    /// </summary>
    public ObservableCollection<ColumnDesign> Columns { get; } = [];

    public ObservableCollection<ForeignKeyDesign> ForeignKeys { get; } = [];

    public ObservableCollection<IndexDesign> Indexes { get; } = [];

    /// <summary>Empty design to create a table from scratch.</summary>
    public static TableDesign New() => new()
    {
        Name = "nueva_tabla",
        Columns = { new ColumnDesign { Name = "id", Type = "INTEGER", PrimaryKey = true } }
    };

    /// <summary>Loads an existing table into an editable design.</summary>
    public static TableDesign From(SchemaTable table)
    {
        // Setting Original is what makes IsNew false for a loaded design.
        TableDesign design = new() { Original = table, Name = table.Name };

        // A single-column unique index is the UNIQUE of that column; it goes by the column.
        HashSet<string> uniqueColumns = new(StringComparer.OrdinalIgnoreCase);
        // This first pass only gathers column names, so the column loop below can set Unique by
        // lookup. The set ignores case to match SQLite's name rules.
        foreach (SchemaIndex index in table.Indexes)
        {
            // An index with origin "u" over one column, such as ["email"], marks the email column
            // as Unique. A "u" index over two or more columns is neither placed on a column nor
            // added to Indexes.
            if (index.Origin == "u" && index.Columns.Count == 1)
                uniqueColumns.Add(index.Columns[0]);
        }

        foreach (SchemaColumn column in table.Columns)
        {
            // OriginalName and Original are kept apart from Name, so the loaded name stays known
            // after the user renames the column in the editor.
            design.Columns.Add(new ColumnDesign
            {
                OriginalName = column.Name,
                Original = column,
                Name = column.Name,
                Type = column.Type,
                NotNull = column.NotNull,
                Default = column.Default,
                PrimaryKey = column.IsPrimaryKey,
                Unique = uniqueColumns.Contains(column.Name)
            });
        }

        // Loaded keys get no Name; their From and To lists are joined with ", ", so ["a","b"]
        // becomes "a, b".
        foreach (SchemaForeignKey foreignKey in table.ForeignKeys)
        {
            design.ForeignKeys.Add(new ForeignKeyDesign
            {
                IsExisting = true,
                Columns = string.Join(", ", foreignKey.From),
                ReferencedTable = foreignKey.Table,
                ReferencedColumns = string.Join(", ", foreignKey.To),
                OnDelete = foreignKey.OnDelete,
                OnUpdate = foreignKey.OnUpdate
            });
        }

        // Only indexes with origin "c" are copied. Primary-key and unique-constraint indexes are
        // skipped here, because they show through the columns' PrimaryKey and Unique flags
        // instead.
        foreach (SchemaIndex index in table.Indexes)
        {
            // Constraint-generated indexes belong to the constraint, not here.
            if (index.Origin != "c")
                continue;

            // OriginalName records the loaded index name, so a later step can tell a renamed index
            // from one that was newly added.
            design.Indexes.Add(new IndexDesign
            {
                OriginalName = index.Name,
                Name = index.Name,
                Columns = string.Join(", ", index.Columns),
                Unique = index.IsUnique
            });
        }

        return design;
    }
}
