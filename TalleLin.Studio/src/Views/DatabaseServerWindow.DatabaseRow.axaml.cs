/*
 * Builds, in code, one grid row for the database list. BuildDatabaseRow lays out six columns and
 * calls AddBoundText once per cell, which adds a TextBlock, places it, and binds its text to a
 * path on the inherited data context. Two blocks share the last column, and HasWarning decides
 * which one shows.
 */
namespace TalleLin.Studio.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

public sealed partial class DatabaseServerWindow : Window
{
    private static Control BuildDatabaseRow()
    {
        // Four value columns are fixed at 90 pixels, and the rest is split 2:3. At a width of 680,
        // 320 is left, giving the name 128 and the message 192.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,90,90,90,90,3*"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        AddBoundText(grid, 0, "Table");

        AddBoundText(grid, 1, "Rows").HorizontalAlignment = HorizontalAlignment.Right;
        AddBoundText(grid, 2, "Updated").HorizontalAlignment = HorizontalAlignment.Right;
        AddBoundText(grid, 3, "Deleted").HorizontalAlignment = HorizontalAlignment.Right;
        AddBoundText(grid, 4, "Unchanged").HorizontalAlignment = HorizontalAlignment.Right;

        var hint = AddBoundText(grid, 5, "Note");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.Classes.Add("hint");
        // The "!" negates HasWarning, so exactly one of the two overlapping message blocks is
        // visible.
        hint.Bind(Visual.IsVisibleProperty, new Binding("!HasWarning"));

        var error = AddBoundText(grid, 5, "Note");
        error.TextWrapping = TextWrapping.Wrap;
        error.Margin = new Thickness(12, 0, 0, 0);
        error.Foreground = new ImmutableSolidColorBrush(4290804224);
        error.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));

        return grid;
    }

    private static TextBlock AddBoundText(Grid grid, int column, string path)
    {
        var textBlock = new TextBlock();
        grid.Children.Add(textBlock);
        // Column 0 is the grid default, so it needs no explicit setting.
        if (column != 0)
        {
            Grid.SetColumn(textBlock, column);
        }

        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }
}
