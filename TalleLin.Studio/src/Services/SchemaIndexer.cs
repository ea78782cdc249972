/*
 * Immutable records hold one attached database's tables, views and triggers, with columns, indexes
 * and foreign keys nested under each table. Tables, views and triggers build their display names
 * by the same rule, and a database record picks out its triggers by table name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using TalleLin;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

public sealed record SchemaForeignKey(
    int Id,
    string Table,
    IReadOnlyList<string> From,
    IReadOnlyList<string> To,
    string OnUpdate,
    string OnDelete);

public sealed record SchemaTable(
    string Schema,
    string Name,
    bool IsSystem,
    IReadOnlyList<SchemaColumn> Columns,
    IReadOnlyList<SchemaIndex> Indexes,
    IReadOnlyList<SchemaForeignKey> ForeignKeys,
    string Sql)
{
    /// <summary>
    /// Names in schema "main" or "temp" are left unqualified: "main" with "t" gives only
    /// ValueText.Identifier("t"), while "aux" with "t" joins both converted parts with a dot.
    /// </summary>
    public string QualifiedName =>
        Schema is "main" or "temp"
            ? ValueText.Identifier(Name)
            : ValueText.Identifier(Schema) + "." + ValueText.Identifier(Name);
}

public sealed record SchemaView(
    string Schema,
    string Name,
    string Sql,
    IReadOnlyList<SchemaColumn> Columns)
{
    public string QualifiedName =>
        Schema is "main" or "temp"
            ? ValueText.Identifier(Name)
            : ValueText.Identifier(Schema) + "." + ValueText.Identifier(Name);
}

public sealed record SchemaTrigger(
    string Schema,
    string Name,
    string Table,
    string Timing,
    string Event,
    string Sql)
{
    public string QualifiedName =>
        Schema is "main" or "temp"
            ? ValueText.Identifier(Name)
            : ValueText.Identifier(Schema) + "." + ValueText.Identifier(Name);
}

public sealed record SchemaDatabase(
    string Alias,
    string File,
    IReadOnlyList<SchemaTable> Tables)
{
    /// <summary>
    /// Views and Triggers default to empty arrays, so a record built without them yields empty
    /// lists rather than null.
    /// </summary>
    public IReadOnlyList<SchemaView> Views { get; init; } = Array.Empty<SchemaView>();

    public IReadOnlyList<SchemaTrigger> Triggers { get; init; } = Array.Empty<SchemaTrigger>();

    /// <summary>
    /// A new list is built on each call, so callers may change it without touching Triggers. Names
    /// are matched ordinally ignoring case, so "Users" and "users" pick the same triggers. The
    /// trigger's schema is not compared, and a table with no triggers gives an empty list.
    /// </summary>
    public List<SchemaTrigger> TriggersOf(string table)
    {
        var matching = new List<SchemaTrigger>();
        foreach (var tr in Triggers)    /* every trigger whose subject table matches */
            if (tr.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
                matching.Add(tr);
        return matching;
    }
}
