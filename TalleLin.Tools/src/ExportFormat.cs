/*
 * The file formats of the Studio's import and export.
 */
namespace TalleLin.Tools;

/// <summary>The file formats rows are exported to and imported from.</summary>
public enum ExportFormat
{
    Csv,
    Json,
    Excel,
    InsertScript,
}
