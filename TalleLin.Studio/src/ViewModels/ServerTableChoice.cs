/*
 * One local table in the database server window's list, with whether the run takes it; a table
 * without a primary key says so, since a sync skips it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalleLin.Studio.Interop;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.ViewModels;

public sealed partial class ServerTableChoice(DravonixTableInfo table) : ObservableObject
{
    public DravonixTableInfo Table { get; } = table;

    public string Name => Table.Name;

    public string? Description => Table.PrimaryKey.Count == 0 ? Strings.DbServerNoKey : null;

    [ObservableProperty]
    public partial bool Include { get; set; } = true;
}
