/*
 * Builds the whole view-designer window in code, wiring every control by path binding to the
 * ViewDesignerViewModel that the constructor sets as data context. InitializeComponent creates one
 * name scope, adds window-local styles, and then fills a DockPanel with a toolbar, a status footer
 * and a split workspace. The workspace holds a source list, a scrollable diagram and a properties
 * pane above a tabbed area with output columns, SQL text and results. Small static helpers build
 * panes, captions, icons, command buttons and one-line bindings, so each Build method reads as a
 * list of controls. Named controls are registered in the shared scope before that scope is
 * completed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class ViewDesignerWindow : Window
{
    /// <summary>
    /// Comma-separated fallback list handed to FontFamily: the first installed family is used, and
    /// the generic monospace family is the last resort. Used by the join condition box and the SQL
    /// editor.
    /// </summary>
    private const string MonoFont = "Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace";

    /// <summary>
    /// The view model is assigned before the tree is built, so each path Binding created in
    /// InitializeComponent resolves against it as soon as it is attached.
    /// </summary>
    public ViewDesignerWindow(ViewDesignerViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Shared by the Cancel button. It closes the window without running any command, so no pending
    /// design changes are saved.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Stands in for markup loading. It creates the name scope that the pane builders register
    /// into, binds the title, sets size limits and builds the layout. Children are added in a fixed
    /// order: the toolbar docks top and the footer docks bottom, so the workspace, added last,
    /// fills the remaining space as the DockPanel's last child. SetNameScope and Complete run only
    /// after every Build method has registered its names.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        Name = "Root";
        nameScope.Register("Root", this);

        this.Bind(TitleProperty, new Binding("Title"));
        Width = 1360;
        Height = 880;
        MinWidth = 980;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Skin.Window"));

        AddStyles();

        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildToolbar());
        root.Children.Add(BuildFooter());
        root.Children.Add(BuildWorkspace(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// All colours come from DynamicResourceExtension lookups such as Skin.Border, so they follow
    /// theme resource changes while the window is open.
    /// </summary>
    private void AddStyles()
    {
        // Flat toolbar buttons: no border or background of their own, with a 26-pixel minimum
        // height so icon-only and labelled buttons share one row height.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 3)),
                new Setter(Layoutable.MinHeightProperty, 26d),
            },
        });

        // A 1-pixel-wide vertical rule. Its height comes from the toolbar row it sits in.
        Styles.Add(new Style(x => x.OfType<Rectangle>().Class("toolsep"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 3)),
                new Setter(Shape.FillProperty, new DynamicResourceExtension("Skin.Border")),
            },
        });

        // Framed panels with a 4-pixel radius. Pane() applies this class to each of the four
        // workspace areas.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pane"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Skin.Panel")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Skin.Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
            },
        });

        // Header strip whose top corners match the pane radius and whose bottom corners stay
        // square, so it sits flush inside a pane's top edge.
        Styles.Add(new Style(x => x.OfType<Border>().Class("caption"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Skin.Header")),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 5)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4, 4, 0, 0)),
            },
        });

        // Bold, vertically centred text for captions and section headings.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Dimmed field labels with 10 pixels above and 4 below, which separates one field group
        // from the next in the properties pane.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.75),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 4)),
            },
        });

        // Setting MinHeight to 0 overrides the theme's default item height, so rows in the outputs
        // grid are only as tall as their content.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("grid").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        });

        // Or matches either editor type inside the grid. Both get the same minimum height and
        // padding, so text boxes and combo boxes in one row line up.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<ListBox>().Class("grid").Descendant().OfType<TextBox>(),
            x.OfType<ListBox>().Class("grid").Descendant().OfType<ComboBox>()))
        {
            // 26 pixels matches the tool button height used elsewhere in the window.
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)),
            },
        });

        // The ":focus" pseudo-class limits the watermark to the focused filter box, so unfocused
        // empty filter cells show no hint text.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("filter").Class(":focus"))
        {
            Setters =
            {
                new Setter(TextBox.WatermarkProperty, Strings.ViewGridFilterHint),
            },
        });

        // Source rows get a slightly taller padding than grid rows and a hand cursor over each
        // item.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sources").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });

        // Used by AddColumnHeader for the outputs grid header row.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("colhead"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Child() limits this to tab items belonging directly to the bottom TabControl, not tab
        // items nested deeper inside its content.
        Styles.Add(new Style(x => x.OfType<TabControl>().Class("bottom").Child().OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
            },
        });

        // Fixed green brush, not a theme resource. It applies both to the footer check mark and to
        // the status text while StatusIsOk is true.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("ok"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50))),
            },
        });
    }

    /// <summary>
    /// The toolbar docks to the top of the root DockPanel. Its WrapPanel moves buttons onto a
    /// second line when the window is too narrow for one row.
    /// </summary>
    private Control BuildToolbar()
    {
        var toolbar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 5),
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        toolbar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Skin.Toolbar"));
        toolbar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Skin.Border"));

        var tools = new WrapPanel { Orientation = Orientation.Horizontal };
        toolbar.Child = tools;

        tools.Children.Add(new TextBlock
        {
            Text = Strings.ViewDesignerName,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });

        // TextBox.Text binds two-way by default, so typing updates ViewName directly.
        tools.Children.Add(Bound(new TextBox
        {
            Width = 240,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBox.TextProperty, "ViewName"));

        // The first separator gets wider horizontal margins to set the name field apart from the
        // command buttons.
        var firstSeparator = ToolSeparator();
        firstSeparator.Margin = new Thickness(10, 3);
        tools.Children.Add(firstSeparator);

        // The F5 hot key clicks this button, which runs RunPreviewCommand through its command
        // binding.
        var preview = ToolButton("Preview", Strings.ViewDesignerPreview, "RunPreviewCommand");
        preview.HotKey = KeyGesture.Parse("F5");
        tools.Children.Add(preview);

        tools.Children.Add(ToolButton("Arrange", Strings.ViewDesignerArrange, "ArrangeCommand"));

        tools.Children.Add(ToolSeparator());

        // The tooltip carries the longer explanation of this command, since the button itself
        // shows only a short label.
        var applySql = ToolButton("ApplySql", Strings.ViewDesignerApplySql, "ApplySqlCommand");
        ToolTip.SetTip(applySql, Strings.ViewDesignerApplySqlTip);
        tools.Children.Add(applySql);

        return toolbar;
    }

    /// <summary>
    /// The button stack is docked right and added first. The status panel, added last, then fills
    /// the remaining width, which is where its ellipsis trimming takes effect.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new DockPanel { Margin = new Thickness(10, 6, 10, 10) };
        DockPanel.SetDock(footer, Dock.Bottom);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);

        // IsCancel makes Escape click this button, which closes the window through OnClose.
        var cancel = new Button
        {
            Content = Icon("Close", Strings.ButtonCancel),
            IsCancel = true,
        };
        cancel.Click += OnClose;
        buttons.Children.Add(cancel);

        // Only runs SaveCommand. Nothing here closes the window after a save.
        var save = CommandButton(Icon("Save", Strings.ViewDesignerSave), "SaveCommand");
        save.Classes.Add("accent");
        buttons.Children.Add(save);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        footer.Children.Add(status);

        // The check mark is visible only while StatusIsOk is true.
        status.Children.Add(Bound(new TextBlock
        {
            Text = "✓",
            Classes = { "ok" },
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        }, Visual.IsVisibleProperty, "StatusIsOk"));

        var statusText = Bound(new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.TextProperty, "StatusText");
        // Classes follow three flags independently. With StatusIsError false and StatusIsOk true, both
        // "hint" and "ok" are set and the text turns green. With StatusIsError true, only "error" is
        // set, unless StatusIsOk is also true. The "!" prefix negates the bound value.
        statusText.BindClass("error", new Binding("StatusIsError"), null);
        statusText.BindClass("ok", new Binding("StatusIsOk"), null);
        statusText.BindClass("hint", new Binding("!StatusIsError"), null);
        status.Children.Add(statusText);

        return footer;
    }

    /// <summary>
    /// Rows "1.4*,6,*" share height 1.4 to 1 around a 6-pixel splitter row. Worked example: 806
    /// pixels of rows leaves 800, giving about 467 to the top and 333 to the bottom. Columns
    /// "230,6,*,6,300" fix the side panes. At the default 1360 width, minus the 20 pixels of
    /// margin, the diagram gets 1340−542 = 798 pixels.
    /// </summary>
    private Control BuildWorkspace(INameScope nameScope)
    {
        var workspace = new Grid
        {
            RowDefinitions = new RowDefinitions("1.4*,6,*"),
            Margin = new Thickness(10, 10, 10, 0),
        };

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("230,6,*,6,300") };
        workspace.Children.Add(top);

        var sources = BuildSourcesPane(nameScope);
        Grid.SetColumn(sources, 0);
        top.Children.Add(sources);

        // Splitters sit in the 6-pixel gutter columns. A transparent brush, unlike a null
        // background, still receives pointer input, so the gutter stays invisible yet draggable.
        var leftSplitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent,
        };
        Grid.SetColumn(leftSplitter, 1);
        top.Children.Add(leftSplitter);

        var diagram = BuildDiagramPane(nameScope);
        Grid.SetColumn(diagram, 2);
        top.Children.Add(diagram);

        var rightSplitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent,
        };
        Grid.SetColumn(rightSplitter, 3);
        top.Children.Add(rightSplitter);

        var properties = BuildPropertiesPane();
        Grid.SetColumn(properties, 4);
        top.Children.Add(properties);

        // Sits in the 6-pixel middle row and trades height between the top area and the bottom
        // tabs.
        var rowSplitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Rows,
            Background = Brushes.Transparent,
        };
        Grid.SetRow(rowSplitter, 1);
        workspace.Children.Add(rowSplitter);

        var bottom = BuildBottomPane();
        Grid.SetRow(bottom, 2);
        workspace.Children.Add(bottom);

        return workspace;
    }

    /// <summary>
    /// Docking order matters here: caption and search go top, the footer goes bottom, and the list
    /// is added last so it takes the remaining height and scrolls within it.
    /// </summary>
    private Control BuildSourcesPane(INameScope nameScope)
    {
        var panel = new DockPanel();
        panel.Children.Add(Caption("Table", Strings.ViewDesignerSources));

        var search = Bound(new TextBox
        {
            Watermark = Strings.ViewDesignerSearch,
            Margin = new Thickness(6, 6, 6, 4),
        }, TextBox.TextProperty, "SourceFilter");
        DockPanel.SetDock(search, Dock.Top);
        panel.Children.Add(search);

        var footer = new DockPanel { Margin = new Thickness(8, 4, 6, 6) };
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        // Passing null text leaves the button icon-only, so the tooltip is its only label.
        var addTable = ToolButton("AddTable", null, "AddTableCommand");
        DockPanel.SetDock(addTable, Dock.Right);
        ToolTip.SetTip(addTable, Strings.ViewDesignerAddTable);
        footer.Children.Add(addTable);

        footer.Children.Add(new TextBlock
        {
            Text = Strings.ViewDesignerSourcesHint,
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The template builds a fresh row control for each DesignSource. ItemsSource follows
        // FilteredSources, so the list changes with the search text, and SelectedItem binds
        // two-way to SelectedSource. The name is registered so the control can be found by
        // "SourceList".
        var sourceList = new ListBox
        {
            Name = "SourceList",
            Classes = { "sources" },
            Background = Brushes.Transparent,
            ItemTemplate = new FuncDataTemplate<DesignSource>((_, _) => BuildSourceItem()),
        };
        nameScope.Register("SourceList", sourceList);
        SourceList = sourceList;
        sourceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredSources"));
        sourceList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSource"));
        panel.Children.Add(sourceList);

        return Pane(panel);
    }

    /// <summary>
    /// The caption carries an extra trimmed hint line after the title.
    /// </summary>
    private Control BuildDiagramPane(INameScope nameScope)
    {
        var panel = new DockPanel();
        panel.Children.Add(Caption("Join", Strings.ViewDesignerDiagram, new TextBlock
        {
            Text = Strings.ViewDesignerDiagramHint,
            Classes = { "hint" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }));

        // The diagram sits in a ScrollViewer whose scroll bars appear when the diagram is larger
        // than the visible area. Both controls are registered by name in the window's scope.
        var diagram = new ViewDiagram { Name = "Diagram" };
        var scroller = new ScrollViewer
        {
            Name = "DiagramScroller",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = diagram,
        };
        nameScope.Register("DiagramScroller", scroller);
        nameScope.Register("Diagram", diagram);
        Diagram = diagram;
        DiagramScroller = scroller;
        panel.Children.Add(scroller);

        return Pane(panel);
    }

    /// <summary>
    /// Join details, table details and a no-selection hint share one StackPanel. Their IsVisible
    /// bindings decide which one shows, and hidden sections take no space. The distinct and limit
    /// options below them are always shown.
    /// </summary>
    private Control BuildPropertiesPane()
    {
        var panel = new DockPanel();
        panel.Children.Add(Caption("Info", Strings.ViewDesignerProperties));

        var content = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
        panel.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content,
        });

        // Shown only while HasNoSelection is true.
        content.Children.Add(Bound(new TextBlock
        {
            Text = Strings.ViewDesignerNoSelection,
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        }, Visual.IsVisibleProperty, "HasNoSelection"));

        content.Children.Add(BuildJoinProperties());
        content.Children.Add(BuildTableProperties());

        var rule = new Rectangle
        {
            Height = 1,
            Margin = new Thickness(0, 16, 0, 10),
        };
        rule.Bind(Shape.FillProperty, new DynamicResourceExtension("Skin.Border"));
        content.Children.Add(rule);

        content.Children.Add(new TextBlock { Text = Strings.ViewDesignerOptions, Classes = { "title" } });

        // IsChecked binds two-way to Distinct.
        content.Children.Add(Bound(new CheckBox
        {
            Content = Strings.ViewDesignerDistinct,
            Margin = new Thickness(0, 8, 0, 0),
        }, ToggleButton.IsCheckedProperty, "Distinct"));

        content.Children.Add(new TextBlock { Text = Strings.ViewDesignerLimit, Classes = { "label" } });

        // The limit is bound as raw text both ways, not as a number.
        content.Children.Add(Bound(new TextBox
        {
            Watermark = Strings.ViewDesignerLimitHint,
            Width = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
        }, TextBox.TextProperty, "LimitText"));

        return Pane(panel);
    }

    /// <summary>
    /// The whole section is hidden unless IsJoinSelected is true.
    /// </summary>
    private Control BuildJoinProperties()
    {
        var join = Bound(new StackPanel(), Visual.IsVisibleProperty, "IsJoinSelected");

        join.Children.Add(IconHeader("Join", new TextBlock { Text = Strings.ViewDesignerJoin, Classes = { "title" } }));

        join.Children.Add(Bound(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        }, TextBlock.TextProperty, "JoinTitle"));

        join.Children.Add(new TextBlock { Text = Strings.ViewDesignerJoinType, Classes = { "label" } });

        // The shared GroupName makes the three radio buttons mutually exclusive. Checking one
        // clears the others, and their two-way IsChecked bindings carry that to JoinIsInner,
        // JoinIsLeft and JoinIsRight.
        join.Children.Add(Bound(new RadioButton
        {
            GroupName = "JoinType",
            Content = new TextBlock
            {
                Text = Strings.ViewDesignerJoinInner,
                TextWrapping = TextWrapping.Wrap,
            },
        }, ToggleButton.IsCheckedProperty, "JoinIsInner"));

        // The left and right labels come from bound text properties, while the inner join label is
        // a fixed string.
        join.Children.Add(Bound(new RadioButton
        {
            GroupName = "JoinType",
            Margin = new Thickness(0, 4, 0, 0),
            Content = Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "JoinLeftText"),
        }, ToggleButton.IsCheckedProperty, "JoinIsLeft"));

        join.Children.Add(Bound(new RadioButton
        {
            GroupName = "JoinType",
            Margin = new Thickness(0, 4, 0, 0),
            Content = Bound(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "JoinRightText"),
        }, ToggleButton.IsCheckedProperty, "JoinIsRight"));

        join.Children.Add(new TextBlock { Text = Strings.ViewDesignerJoinOn, Classes = { "label" } });

        // Read-only and bound OneWay, so this box shows the condition but never writes back.
        join.Children.Add(Bound(new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily(MonoFont),
            FontSize = 12,
        }, TextBox.TextProperty, "JoinCondition", BindingMode.OneWay));

        // Bound to RemoveJoinCommand with an icon and label.
        var removeJoin = CommandButton(Icon("Remove", Strings.ViewDesignerRemoveJoin), "RemoveJoinCommand");
        removeJoin.Margin = new Thickness(0, 10, 0, 0);
        join.Children.Add(removeJoin);

        return join;
    }

    /// <summary>
    /// Visible only while IsTableSelected is true. The heading binds the nested path
    /// SelectedTable.Title, so it updates when SelectedTable is replaced as well as when its
    /// name changes.
    /// </summary>
    private Control BuildTableProperties()
    {
        var table = Bound(new StackPanel(), Visual.IsVisibleProperty, "IsTableSelected");

        table.Children.Add(IconHeader("Table", Bound(new TextBlock
        {
            Classes = { "title" },
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, TextBlock.TextProperty, "SelectedTable.Title")));

        table.Children.Add(Bound(new TextBlock
        {
            Classes = { "hint" },
            Margin = new Thickness(0, 2, 0, 0),
        }, TextBlock.TextProperty, "SelectedTableKind"));

        table.Children.Add(Bound(new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
        }, TextBlock.TextProperty, "SelectedTableSummary"));

        var checks = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        table.Children.Add(checks);

        // Both bulk buttons sit in a WrapPanel, so they stack when the 300-pixel pane is too
        // narrow for both.
        var checkAll = CommandButton(Strings.ViewDesignerCheckAll, "CheckAllCommand");
        checkAll.Margin = new Thickness(0, 0, 6, 6);
        checks.Children.Add(checkAll);

        var uncheckAll = CommandButton(Strings.ViewDesignerUncheckAll, "UncheckAllCommand");
        uncheckAll.Margin = new Thickness(0, 0, 6, 6);
        checks.Children.Add(uncheckAll);

        table.Children.Add(CommandButton(Icon("RemoveTable", Strings.ViewDesignerRemoveTable), "RemoveTableCommand"));

        return table;
    }

    /// <summary>
    /// The tab order fixes the meaning of SelectedTab: 0 is outputs, 1 is SQL and 2 is the
    /// result. Inserting or reordering tabs shifts those indices.
    /// </summary>
    private Control BuildBottomPane()
    {
        var tabs = new TabControl
        {
            Classes = { "bottom" },
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 4, 4),
        };
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTab"));

        var outputsTab = Bound(new TabItem(), HeaderedContentControl.HeaderProperty, "ColumnsHeader");
        var outputsPanel = new DockPanel();
        outputsTab.Content = outputsPanel;

        // Eight fixed-width columns, with the filter column taking the remaining width. Headers
        // fill columns 0 to 6, and the final 34-pixel column has no header text.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("170,170,150,60,90,*,120,34") };
        AddColumnHeader(headerGrid, 0, Strings.ViewGridColumn);
        AddColumnHeader(headerGrid, 1, Strings.ViewGridTable);
        AddColumnHeader(headerGrid, 2, Strings.ViewGridAlias);
        AddColumnHeader(headerGrid, 3, Strings.ViewGridOutput);
        AddColumnHeader(headerGrid, 4, Strings.ViewGridSort);
        AddColumnHeader(headerGrid, 5, Strings.ViewGridFilter);
        AddColumnHeader(headerGrid, 6, Strings.ViewGridGroup);

        // A local CornerRadius of 0 overrides the caption style's rounded top, because a local
        // value wins over a style setter.
        var headerRow = new Border
        {
            Classes = { "caption" },
            CornerRadius = new CornerRadius(0),
            Child = headerGrid,
        };
        DockPanel.SetDock(headerRow, Dock.Top);
        outputsPanel.Children.Add(headerRow);

        // Rows are built by the item template from Design.Outputs. SelectedItem binds two-way to
        // SelectedOutput.
        var outputs = new ListBox
        {
            Classes = { "grid" },
            Background = Brushes.Transparent,
            ItemTemplate = new FuncDataTemplate<DesignOutput>((_, _) => BuildOutputItem()),
        };
        outputs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Design.Outputs"));
        outputs.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOutput"));
        outputsPanel.Children.Add(outputs);

        tabs.Items.Add(outputsTab);

        var sqlPanel = new DockPanel();
        // A notice above the editor, shown only while IsSqlEdited is true.
        var sqlEdited = Bound(new TextBlock
        {
            Text = Strings.ViewDesignerSqlEdited,
            Classes = { "hint" },
            Margin = new Thickness(8, 4, 8, 0),
        }, Visual.IsVisibleProperty, "IsSqlEdited");
        DockPanel.SetDock(sqlEdited, Dock.Top);
        sqlPanel.Children.Add(sqlEdited);

        // A multi-line editor bound two-way to Sql. NoWrap keeps each SQL line on one row and
        // scrolls long lines sideways.
        sqlPanel.Children.Add(Bound(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily(MonoFont),
            FontSize = 13,
        }, TextBox.TextProperty, "Sql"));

        tabs.Items.Add(new TabItem
        {
            Header = Strings.ViewDesignerSql,
            Content = sqlPanel,
        });

        // The tab header comes from PreviewHeader, and the grid's Result property binds to the view
        // model's Preview.
        var resultTab = Bound(new TabItem(), HeaderedContentControl.HeaderProperty, "PreviewHeader");
        resultTab.Content = Bound(new ResultGrid(), ResultGrid.ResultProperty, "Preview");
        tabs.Items.Add(resultTab);

        return Pane(tabs);
    }

    /// <summary>
    /// Places one bold header in the given column of the outputs header grid.
    /// </summary>
    private static void AddColumnHeader(Grid grid, int column, string text)
    {
        var header = new TextBlock { Classes = { "colhead" }, Text = text };
        Grid.SetColumn(header, column);
        grid.Children.Add(header);
    }

    /// <summary>
    /// Wraps content in the rounded, framed "pane" style.
    /// </summary>
    private static Border Pane(Control content) => new Border
    {
        Classes = { "pane" },
        Child = content,
    };

    /// <summary>
    /// Builds a top-docked caption strip with an icon, a title and an optional extra control. It
    /// must be added to a DockPanel before that panel's filling child.
    /// </summary>
    private static Border Caption(string icon, string title, Control? extra = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new ContentControl
        {
            Content = Icon(icon),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock { Text = title, Classes = { "title" } });
        if (extra != null)
            row.Children.Add(extra);

        var caption = new Border { Classes = { "caption" }, Child = row };
        DockPanel.SetDock(caption, Dock.Top);
        return caption;
    }

    /// <summary>
    /// Like Caption but without the strip: it is an icon and title row used as a section heading
    /// inside the properties pane.
    /// </summary>
    private static StackPanel IconHeader(string icon, TextBlock title)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new ContentControl
        {
            Content = Icon(icon),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(title);
        return row;
    }

    /// <summary>
    /// A fresh rectangle on each call, because one control cannot appear at two places in the tree.
    /// </summary>
    private static Rectangle ToolSeparator() => new Rectangle { Classes = { "toolsep" } };

    /// <summary>
    /// A command button with icon content plus the flat "tool" class.
    /// </summary>
    private static Button ToolButton(string icon, string? text, string commandPath)
    {
        var button = CommandButton(Icon(icon, text), commandPath);
        button.Classes.Add("tool");
        return button;
    }

    /// <summary>
    /// The content may be a plain string or an icon object. The command is bound by path, so the
    /// button follows the command's enabled state.
    /// </summary>
    private static Button CommandButton(object content, string commandPath)
    {
        var button = new Button { Content = content };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Text is set only when one is given, so a null text produces an icon with no label. The value
    /// returned by ProvideValue is used directly as control content.
    /// </summary>
    private static object Icon(string name, string? text = null)
    {
        var icon = new IconExtension(name);
        if (text != null)
            icon.Text = text;
        return icon.ProvideValue(null!);
    }

    /// <summary>
    /// BindingMode.Default uses each property's own default mode: two-way for text box text and
    /// list selection, one-way for text block text. This returns the target so controls can be
    /// built, bound and added in one expression.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
        where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path) { Mode = mode });
        return target;
    }
}
