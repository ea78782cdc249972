/*
 * The kinds of file the pickers filter for; DialogService turns each into its file types.
 */
namespace TalleLin.Studio.ViewModels;

public enum FileKind
{
    Database,
    Sql,
    Any,
    Image,
    Project,
    Pdf,
    ImportData,
    ExportData,
}
