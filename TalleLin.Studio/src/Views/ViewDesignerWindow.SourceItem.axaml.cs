/*
 * Builds in code the row shown for each database object in the designer's list; its bindings name
 * no source, so every value comes from the row's data context, which must expose IsView and Name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalleLin.Studio.Views;

public sealed partial class ViewDesignerWindow : Window
{
    // List entry for a database object: a table or view icon followed by the object's name.
    private static Control BuildSourceItem()
    {
        // A transparent background, unlike no background, lets the whole row take pointer input,
        // including the gaps between its children.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Background = Brushes.Transparent
        };

        var tableIcon = new ContentControl
        {
            Content = new IconExtension("Table").ProvideValue(null!)
        };
        // BoolConverters.Not, paired with the plain IsView binding below, leaves exactly one of
        // the two icons visible for a boolean IsView.
        tableIcon.Bind(Visual.IsVisibleProperty, new Binding("IsView") { Converter = BoolConverters.Not });
        tableIcon.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(tableIcon);

        var viewIcon = new ContentControl
        {
            Content = new IconExtension("View").ProvideValue(null!)
        };
        viewIcon.Bind(Visual.IsVisibleProperty, new Binding("IsView"));
        viewIcon.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(viewIcon);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(nameText);

        return panel;
    }
}
