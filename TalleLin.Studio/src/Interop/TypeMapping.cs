namespace TalleLin.Studio.Interop;

/// <summary>The TalleLin column type chosen for a source column, with an optional warning about
/// what the mapping loses.</summary>
public sealed record TypeMapping(string Type, string? Warning = null);
