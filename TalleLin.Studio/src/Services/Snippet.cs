/*
 * A mutable template whose properties default to empty strings, so shortcut lookups never see
 * null.
 */
namespace TalleLin.Studio.Services;

/// <summary>A named query template, inserted with Ctrl+J.</summary>
public sealed class Snippet
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Typed before Ctrl+J to expand instead of opening the picker.</summary>
    public string Shortcut { get; set; } = string.Empty;

    public string Sql { get; set; } = string.Empty;
}
