namespace TalleLin.Tools;

/// <summary>One row of dravonix_schema: a definition as the database stored it.</summary>
public sealed record SchemaEntry(string Type, string Name, string TableName, string? Sql);
