/*
 * The icon names the explorer's nodes show; each name is a key of Views/Icons.
 */
namespace TalleLin.Studio.ViewModels;

/// <summary>Icon names of the explorer's nodes; each name is a key of Icons.</summary>
public enum FluentIcon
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
