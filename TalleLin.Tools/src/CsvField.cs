/*
 * One field of an imported record, with whether it was quoted in its source.
 */
namespace TalleLin.Tools;

/// <summary>One field of a record; Quoted marks text that must stay text, whatever it looks like.</summary>
public readonly record struct CsvField(string Text, bool Quoted);
