/*
 * A table column as DbCatalog reads it from PRAGMA table_info.
 */
namespace TalleLin.Tools;

/// <summary>One row of PRAGMA table_info: the column's name, declared type and whether it is generated.</summary>
public sealed record ColumnInfo(string Name, string Type, bool IsGenerated);
