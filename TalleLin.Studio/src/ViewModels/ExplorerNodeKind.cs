/*
 * What a node of the explorer tree stands for.
 */
namespace TalleLin.Studio.ViewModels;

public enum ExplorerNodeKind
{
    Database,
    Folder,
    Table,
    SystemTable,
    Column,
    Index,
    ForeignKey,
    View,
    Trigger,
}
