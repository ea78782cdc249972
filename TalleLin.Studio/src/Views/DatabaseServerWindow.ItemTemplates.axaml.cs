/*
 * Builds the controls for each item kind in the database server window, in code rather than
 * markup. The panel factory gives a wrap layout, so items flow onto new lines as the window
 * narrows. Each item factory binds its parts by property name to whatever item object becomes the
 * DataContext. The step item also turns the status classes on or off so that styles can colour its
 * mark.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalleLin.Studio.Views;

public sealed partial class DatabaseServerWindow : Window
{
    private static class ItemTemplates
    {
        public static Panel CreateItemsPanel()
        {
            // A WrapPanel moves items onto a new line once the current line runs out of width.
            return new WrapPanel();
        }

        public static Control CreateStepItem()
        {
            // The right margin of 18 spaces out step items that sit side by side on one wrapped
            // line.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(0, 2, 18, 2)
            };

            var mark = new TextBlock();
            panel.Children.Add(mark);
            mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
            mark.Classes.Add("mark");
            // Each class is present only while its bound flag is true, so styles that target
            // "mark" together with one of these classes set the look for each state.
            mark.BindClass("done", new Binding("IsDone"), null);
            mark.BindClass("failed", new Binding("IsFailed"), null);
            mark.BindClass("running", new Binding("IsRunning"), null);

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.FontWeight = FontWeight.SemiBold;

            var detail = new TextBlock();
            panel.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Classes.Add("hint");

            return panel;
        }

        public static Control CreateMessageItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        public static Control CreateOptionItem()
        {
            // The checkbox gets a fixed 30-pixel column, and the name and description split the
            // remaining width equally.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(30, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Thickness(0, 1, 0, 1)
            };

            var check = new CheckBox();
            // With no column set, the checkbox stays in column 0.
            grid.Children.Add(check);
            // CheckBox.IsChecked binds two-way by default, so a click writes back to Include.
            check.Bind(CheckBox.IsCheckedProperty, new Binding("Include"));

            var name = new TextBlock();
            grid.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.VerticalAlignment = VerticalAlignment.Center;

            var description = new TextBlock();
            grid.Children.Add(description);
            Grid.SetColumn(description, 2);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Classes.Add("hint");
            description.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }
    }
}
