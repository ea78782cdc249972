namespace TalleLin.Studio.Interop;

/// <summary>The progress of a copy, table by table.</summary>
/// <param name="Table">The table being copied.</param>
/// <param name="TableNumber">Its position in the copy, from one.</param>
/// <param name="TableCount">How many tables the copy has.</param>
/// <param name="Rows">The rows copied of the table so far.</param>
public sealed record ExportProgress(string Table, int TableNumber, int TableCount, long Rows);
