/*
 * Draws each table of the view designer as a draggable box with one row per column, and draws the
 * joins between columns on an overlay layer. Moves, selections and new joins are written back into
 * the view model. Attach builds the boxes and rows and keeps them in _boxes and _rows, keyed by
 * the model objects, and rebuilds them when the data context or the table list changes. A press on
 * a header or a column row starts a move or a join drag and captures the pointer to the canvas, so
 * the canvas move and release handlers finish the drag. JoinLayer reads the boxes, rows and
 * Pending back through Anchor to paint curves, badges and the dashed drag line.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// The Access-style diagram: a table box per table (header with the table name,
/// one row per column) and lines between the joined columns. It paints from the
/// view designer and writes back through it.
/// </summary>
public sealed class ViewDiagram : Canvas
{
    /// <summary>
    /// Every box gets this fixed width, and UpdateExtent uses it as well, so changing it changes
    /// both the box size and the scroll extent.
    /// </summary>
    private const double BoxWidth = 210;
    private const double RowHeight = 22;
    /// <summary>
    /// A table whose column list is taller than this scrolls inside its box, which is why Anchor
    /// clamps rows that are out of view.
    /// </summary>
    private const double MaxRowsHeight = 230;

    private readonly JoinLayer _layer;
    /// <summary>
    /// These two maps and Children must be pruned together, or ColumnAt and Anchor would find rows
    /// whose boxes are no longer on the canvas.
    /// </summary>
    private readonly Dictionary<DesignTable, Border> _boxes = [];
    private readonly Dictionary<DesignColumn, Control> _rows = [];

    private ViewDesignerViewModel? _viewModel;
    /// <summary>
    /// In the move handler a pending move takes precedence over a join drag; the release handler
    /// clears both.
    /// </summary>
    private DesignTable? _moving;
    /// <summary>
    /// Pointer position relative to the table's top-left corner at the moment of the press, so the
    /// box keeps the same grip point while it is dragged.
    /// </summary>
    private Point _moveOffset;
    private DesignColumn? _joinFrom;

    internal ViewDesignerViewModel? ViewModel => _viewModel;
    internal IReadOnlyDictionary<DesignTable, Border> Boxes => _boxes;
    /// <summary>
    /// The column a join drag started from and the current pointer point, for drawing the dashed
    /// line; null when no join drag is in flight.
    /// </summary>
    internal (DesignColumn From, Point To)? Pending { get; private set; }

    /// <summary>
    /// The join layer sits above the boxes (ZIndex 1); the transparent background lets presses on
    /// bare canvas reach OnCanvasPressed.
    /// </summary>
    public ViewDiagram()
    {
        _layer = new JoinLayer(this) { ZIndex = 2 };
        Children.Add(_layer);
        Background = Brushes.Transparent;
        DataContextChanged += OnDataContextChanged;
        PointerPressed += OnCanvasPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        LayoutUpdated += OnLayoutUpdated;
    }

    /// <summary>
    /// Unsubscribes from the previous view model and removes its boxes before subscribing, so
    /// rebuilding with the same model, as Reset does, does not subscribe twice; a null model leaves
    /// an empty canvas.
    /// </summary>
    private void Attach(ViewDesignerViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.Design.Tables.CollectionChanged -= OnTablesChanged;
            _viewModel.DiagramChanged -= OnDiagramChanged;
        }
        foreach (var box in _boxes.Values)
        {
            Children.Remove(box);
        }
        _boxes.Clear();
        _rows.Clear();

        _viewModel = viewModel;
        if (viewModel is null)
        {
            return;
        }
        viewModel.Design.Tables.CollectionChanged += OnTablesChanged;
        viewModel.DiagramChanged += OnDiagramChanged;
        foreach (var table in viewModel.Design.Tables)
        {
            AddBox(table);
        }
        UpdateExtent();
    }

    /// <summary>
    /// Re-syncs every existing box's position from its table and marks the selected table with the
    /// accent border; it neither adds nor removes boxes.
    /// </summary>
    private void OnDiagramChanged(object? sender, EventArgs e)
    {
        foreach (var (table, box) in _boxes)
        {
            Canvas.SetLeft(box, table.X);
            Canvas.SetTop(box, table.Y);
            box.BorderBrush = ReferenceEquals(table, _viewModel?.SelectedTable)
                ? Brush("Skin.Accent")
                : Brush("Skin.Border");
        }
        UpdateExtent();
        _layer.InvalidateVisual();
    }

    private void OnTablesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset carries no OldItems, so the only way to drop the stale boxes is a full rebuild.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            Attach(_viewModel);
            return;
        }
        if (e.OldItems is not null)
        {
            foreach (DesignTable table in e.OldItems)
            {
                if (_boxes.Remove(table, out var box))
                {
                    Children.Remove(box);
                }
                // The column rows of a removed table must go too, or ColumnAt could still hit
                // them.
                foreach (var column in table.Columns)
                {
                    _rows.Remove(column);
                }
            }
        }
        if (e.NewItems is not null)
        {
            foreach (DesignTable table in e.NewItems)
            {
                AddBox(table);
            }
        }
        UpdateExtent();
        _layer.InvalidateVisual();
    }

    /// <summary>
    /// Builds a box with a header bar (kind icon, title, remove button) above a scrolling list of
    /// column rows, registers it in _boxes and places it at the table's X and Y.
    /// </summary>
    private void AddBox(DesignTable table)
    {
        var title = new TextBlock
        {
            Text = table.Title,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 0, 0),
        };
        var remove = new Button
        {
            Content = new Image { Source = Icons.Get("Close"), Width = 12, Height = 12 },
            Padding = new Thickness(3),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(remove, Strings.DesignerRemoveTable);
        // The button only asks the design to remove the table; the box goes away when the Tables
        // collection reports the removal.
        remove.Click += (_, _) => _viewModel?.Design.RemoveTable(table);

        var header = new DockPanel { Margin = new Thickness(6, 4, 2, 4) };
        DockPanel.SetDock(remove, Dock.Right);
        header.Children.Add(remove);
        var kind = new Image
        {
            Source = Icons.Get(table.IsView ? "View" : "Table"),
            Width = 16,
            Height = 16,
        };
        DockPanel.SetDock(kind, Dock.Left);
        header.Children.Add(kind);
        // The title is added last so that it fills the space left between the icon and the button.
        header.Children.Add(title);

        var bar = new Border
        {
            Child = header,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            CornerRadius = new CornerRadius(6, 6, 0, 0),
        };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Skin.Header"));
        // Only the header bar starts a move; presses on column rows start joins instead.
        bar.PointerPressed += (_, e) => StartMove(table, e);

        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 4) };
        foreach (var column in table.Columns)
        {
            stack.Children.Add(Row(column));
        }
        var scroll = new ScrollViewer
        {
            Content = stack,
            MaxHeight = MaxRowsHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Scrolling moves the rows relative to the canvas, so the join lines must be repainted.
        scroll.ScrollChanged += (_, _) => _layer.InvalidateVisual();

        var content = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        content.Children.Add(scroll);

        var box = new Border
        {
            Width = BoxWidth,
            Child = content,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            BoxShadow = BoxShadows.Parse("0 2 8 0 #30000000"),
            ZIndex = 1,
        };
        box.Bind(Border.BackgroundProperty, box.GetResourceObservable("Skin.Panel"));
        box.BorderBrush = Brush("Skin.Border");
        // Header and row presses mark the event handled and so do not reach this handler, which is
        // why StartMove sets the selected table itself.
        box.PointerPressed += (_, _) =>
        {
            if (_viewModel is not null)
            {
                _viewModel.SelectedTable = table;
                OnDiagramChanged(this, EventArgs.Empty);
            }
        };
        Canvas.SetLeft(box, table.X);
        Canvas.SetTop(box, table.Y);
        _boxes[table] = box;
        Children.Add(box);
    }

    /// <summary>
    /// Builds one column row with a checkbox, a key icon for key columns, the name and the type,
    /// and registers the row in _rows for hit testing and anchoring.
    /// </summary>
    private Control Row(DesignColumn column)
    {
        var check = new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Two-way, so ticking the box writes column.IsSelected and a change made in the model
        // shows in the row.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Source = column, Mode = BindingMode.TwoWay });
        ToolTip.SetTip(check, Strings.DesignerCheckColumn);

        var key = new Image
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 4, 0),
            Source = column.IsKey ? Icons.Get("ChangePassword") : null
        };
        var name = new TextBlock
        {
            Text = column.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var type = new TextBlock
        {
            Text = column.Type,
            Opacity = 0.6,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 8, 0),
        };

        // The transparent background makes the whole row hit-testable, including the gaps between
        // the texts, so a press anywhere on it can start a join.
        var row = new DockPanel
        {
            Height = RowHeight,
            Background = Brushes.Transparent,
            Tag = column,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        DockPanel.SetDock(check, Dock.Left);
        DockPanel.SetDock(key, Dock.Left);
        DockPanel.SetDock(type, Dock.Right);
        row.Children.Add(check);
        row.Children.Add(key);
        row.Children.Add(type);
        row.Children.Add(name);
        ToolTip.SetTip(row, Strings.DesignerDragToJoin);
        row.PointerPressed += (_, e) =>
        {
            // The click on the check is the checkbox's business, not a join
            if (e.Source is Visual v && v.FindAncestorOfType<CheckBox>(true) is not null)
            {
                return;
            }
            // The pointer is captured to the canvas so that move and release reach the diagram
            // even after the pointer leaves the row.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                _joinFrom = column;
                Pending = (column, e.GetPosition(this));
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        };
        _rows[column] = row;
        return row;
    }

    /// <summary>
    /// Example: a table at (100, 50) pressed at (130, 60) stores the offset (30, 10); a later
    /// pointer at (200, 120) puts the table at (170, 110).
    /// </summary>
    private void StartMove(DesignTable table, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        var at = e.GetPosition(this);
        _moving = table;
        _moveOffset = new Point(at.X - table.X, at.Y - table.Y);
        e.Pointer.Capture(this);
        e.Handled = true;
        if (_viewModel is not null)
        {
            _viewModel.SelectedTable = table;
        }
    }

    /// <summary>
    /// Only the model coordinates are written here, clamped at 0 so a box cannot leave the top or
    /// left edge; box positions are updated from the model in OnDiagramChanged.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        var at = e.GetPosition(this);
        if (_moving is { } table)
        {
            table.X = Math.Max(0, at.X - _moveOffset.X);
            table.Y = Math.Max(0, at.Y - _moveOffset.Y);
        }
        else if (_joinFrom is not null)
        {
            Pending = (_joinFrom, at);
            _layer.InvalidateVisual();
        }
    }

    /// <summary>
    /// A join is made only when the drop lands on a row of another table; a drop on the same table
    /// or on empty space just ends the drag. The drag state and the capture are reset in every
    /// case.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_joinFrom is { } from && _viewModel is not null)
        {
            var to = ColumnAt(e.GetPosition(this));
            if (to is not null && !ReferenceEquals(to.Table, from.Table))
            {
                _viewModel.Join(from, to);
            }
        }
        _moving = null;
        _joinFrom = null;
        Pending = null;
        e.Pointer.Capture(null);
        _layer.InvalidateVisual();
    }

    /// <summary>
    /// Returns the first visible row whose bounds, translated to canvas coordinates, contain the
    /// point, or null when no row does.
    /// </summary>
    private DesignColumn? ColumnAt(Point point)
    {
        foreach (var (column, row) in _rows)
        {
            if (row.IsEffectivelyVisible
                && row.TranslatePoint(default, this) is { } at
                && new Rect(at, row.Bounds.Size).Contains(point)
                && row.FindAncestorOfType<ScrollViewer>() is { } scroll
                && scroll.TranslatePoint(default, this) is { } view
                && new Rect(view, scroll.Bounds.Size).Contains(point))
            {
                return column;
            }
        }
        return null;
    }

    /// <summary>
    /// Where a join line leaves the given column: at its row height, on the side
    /// of its table that faces the line. Off-screen rows (scrolled with the table
    /// body) clamp to the box, so the line still aims the right way.
    /// </summary>
    internal Point? Anchor(DesignColumn column, bool rightSide)
    {
        // Null when the column has no row or its table has no box, and the renderer then skips
        // that join.
        if (!_rows.TryGetValue(column, out var row) || !_boxes.TryGetValue(column.Table, out var box))
        {
            return null;
        }
        var left = Canvas.GetLeft(box);
        var top = Canvas.GetTop(box);
        // This is the middle of the row in canvas coordinates; if the translation fails, the point
        // falls back to near the top of the box.
        var y = row.TranslatePoint(new Point(0, row.Bounds.Height / 2), this) is { } at
            ? at.Y
            : top + 12;
        // Keeps y below the header and above the bottom edge: for a box at top 100 that is 200
        // tall, y lies between 130 and 292, so a row scrolled up to 60 anchors at 130.
        y = Math.Clamp(y, top + 30, top + box.Bounds.Height - 8);
        return new Point(rightSide ? left + box.Bounds.Width : left, y);
    }

    /// <summary>
    /// Boxes get a 40-pixel margin on the right and bottom, and a box not yet measured counts as
    /// 120 tall. For example, a table at X 300 needs a width of at least 550.
    /// </summary>
    private void UpdateExtent()
    {
        double width = 0;
        double height = 0;
        foreach (var (table, box) in _boxes)
        {
            width = Math.Max(width, table.X + BoxWidth + 40);
            height = Math.Max(height, table.Y + Math.Max(box.Bounds.Height, 120) + 40);
        }
        MinWidth = width;
        MinHeight = height;
        _layer.Width = Math.Max(width, Bounds.Width);
        _layer.Height = Math.Max(height, Bounds.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The canvas may shrink, but never below what holds the tables: the
        // scrollviewer scrolls to it instead of squeezing the layout
        _layer.Width = Math.Max(MinWidth, finalSize.Width);
        _layer.Height = Math.Max(MinHeight, finalSize.Height);
        return base.ArrangeOverride(finalSize);
    }

    /// <summary>
    /// Looks the key up for the current theme variant and returns gray when the resource is absent
    /// or is not a brush.
    /// </summary>
    internal static IBrush Brush(string key)
    {
        return Application.Current?.TryFindResource(key, Application.Current.ActualThemeVariant, out var found) == true
            && found is IBrush brush ? brush : Brushes.Gray;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        Attach(DataContext as ViewDesignerViewModel);
    }

    private void OnCanvasPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on bare canvas has the canvas itself as its source; presses inside boxes
        // leave the selection alone.
        if (ReferenceEquals(e.Source, this) && _viewModel is not null)
        {
            _viewModel.SelectedTable = null;
            _viewModel.SelectedJoin = null;
        }
    }

    /// <summary>
    /// Rows move on every layout pass and anchors come from rendered bounds, so the lines are
    /// repainted after each pass.
    /// </summary>
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        _layer.InvalidateVisual();
    }

    /// <summary>
    /// Lines between joined columns and the in flight drag. It hit tests only its
    /// join badges - anywhere else the pointer goes to the tables below.
    /// </summary>
    private sealed class JoinLayer(ViewDiagram diagram) : Control, ICustomHitTest
    {
        /// <summary>
        /// Refilled on every render; hit testing and presses use the rectangles last painted, so
        /// before the first render no badge can be clicked.
        /// </summary>
        private readonly List<(Rect At, DesignJoin Join)> _badges = [];

        protected override void OnPointerPressed(PointerPressedEventArgs e) => OnPressed(this, e);

        public bool HitTest(Point point)
        {
            foreach (var (at, _) in _badges)
            {
                if (at.Inflate(2).Contains(point))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first badge under the pointer wins: the right button removes its join, any other
        /// button selects it.
        /// </summary>
        private void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            var at = e.GetPosition(this);
            foreach (var (rect, join) in _badges)
            {
                if (!rect.Inflate(2).Contains(at) || diagram.ViewModel is not ViewDesignerViewModel viewModel)
                {
                    continue;
                }
                if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
                {
                    viewModel.RemoveJoin(join);
                }
                else
                {
                    viewModel.SelectedJoin = join;
                }
                e.Handled = true;
                return;
            }
        }

        public override void Render(DrawingContext context)
        {
            _badges.Clear();
            if (diagram.ViewModel is not { } viewModel)
            {
                return;
            }
            var accent = Brush("Skin.Accent");
            var pen = new Pen(accent, 2);
            var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

            foreach (var join in viewModel.Design.Joins)
            {
                if (!diagram.Boxes.TryGetValue(join.Left.Table, out var leftBox)
                    || !diagram.Boxes.TryGetValue(join.Right.Table, out var rightBox))
                {
                    continue;
                }
                var leftCenter = Canvas.GetLeft(leftBox) + leftBox.Bounds.Width / 2;
                var rightCenter = Canvas.GetLeft(rightBox) + rightBox.Bounds.Width / 2;
                // Lines leave from the facing sides, from the right edge of the left-hand table to
                // the left edge of the other; when the boxes swap sides, the ends swap too.
                var fromRight = leftCenter <= rightCenter;
                if (diagram.Anchor(join.Left, fromRight) is not { } from
                    || diagram.Anchor(join.Right, !fromRight) is not { } to)
                {
                    continue;
                }
                // Control points 50 pixels outward make the curve leave each box horizontally
                // before bending.
                var pull = fromRight ? 50.0 : -50.0;
                var one = new Point(from.X + pull, from.Y);
                var two = new Point(to.X - pull, to.Y);

                var curve = new StreamGeometry();
                using (var ctx = curve.Open())
                {
                    ctx.BeginFigure(from, false);
                    ctx.CubicBezierTo(one, two, to);
                }
                context.DrawGeometry(null, pen, curve);
                context.DrawEllipse(accent, null, from, 3.5, 3.5);
                context.DrawEllipse(accent, null, to, 3.5, 3.5);
                // The ring sits on the Left column's end for a Left join and on the Right column's
                // end for a Right join; other types get none.
                if (join.Type == DesignJoinType.Left)
                {
                    context.DrawEllipse(null, pen, from, 7, 7);
                }
                else if (join.Type == DesignJoinType.Right)
                {
                    context.DrawEllipse(null, pen, to, 7, 7);
                }

                // The badge at the middle of the curve
                var mid = new Point(
                    (from.X + 3 * one.X + 3 * two.X + to.X) / 8,
                    (from.Y + 3 * one.Y + 3 * two.Y + to.Y) / 8);
                // mid is the curve's point at t = 0.5, where the cubic Bézier weights are 1, 3, 3,
                // 1 over 8.
                var symbol = new FormattedText(join.Badge, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, 11, Brushes.White);
                // Centres the badge on mid, with 7 pixels of padding beside the text and 3 above
                // and below.
                var rect = new Rect(mid.X - symbol.Width / 2 - 7, mid.Y - symbol.Height / 2 - 3,
                    symbol.Width + 14, symbol.Height + 6);
                var selected = ReferenceEquals(join, viewModel.SelectedJoin);
                // A selected badge is drawn 2 pixels larger with an outline, while the recorded
                // hit rectangle stays the unselected size.
                context.DrawRectangle(accent, selected ? new Pen(Brush("Skin.Text"), 2) : null,
                    selected ? rect.Inflate(2) : rect, 9, 9);
                context.DrawText(symbol, new Point(rect.X + 7, rect.Y + 3));
                _badges.Add((rect, join));
            }

            // The dashed line always starts from the right side of the origin table, wherever the
            // pointer is.
            if (diagram.Pending is { } pending
                && diagram.Anchor(pending.From, true) is { } start)
            {
                var rubber = new Pen(accent, 2, new DashStyle([4, 3], 0));
                context.DrawLine(rubber, start, pending.To);
            }
        }
    }
}
