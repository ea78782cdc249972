/*
 * Holds a titled name/value report whose header labels come from the caller rather than being
 * fixed.
 */
using System.Collections.ObjectModel;

namespace TalleLin.Studio.ViewModels;

public sealed record ReportRow(string Name, string Value);

/// <summary>A read-only name/value report with its own column headers.</summary>
public sealed class ReportViewModel(string title, string nameHeader, string valueHeader,
    IEnumerable<ReportRow> rows)
{
    public string Title { get; } = title;
    public string NameHeader { get; } = nameHeader;
    public string ValueHeader { get; } = valueHeader;
    /// <summary>
    /// The rows are copied once here, so later changes to the source sequence do not reach Rows.
    /// </summary>
    public ObservableCollection<ReportRow> Rows { get; } = [.. rows];
}
