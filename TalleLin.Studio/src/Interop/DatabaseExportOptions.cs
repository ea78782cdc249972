namespace TalleLin.Studio.Interop;

/// <summary>Everything the UI decided, captured in one place.</summary>
public sealed record DatabaseExportOptions(
    bool IncludeData = true,
    bool Indexes = true,
    bool ForeignKeys = true,
    int BatchSize = 5000,
    IReadOnlyCollection<string>? Tables = null,
    ExportResume? Resume = null);

/// <summary>Rows moved and lossy decisions made, per table, for the job summary.</summary>
public sealed record TableExportResult(string Table, long Rows, IReadOnlyList<string> Warnings);
