/*
 * Lets the user add data sources to the diagram from the source list by double-click, Enter or
 * drag. The pointer handlers on the list share three fields. A left-button press records the item
 * and the start point, and a move past the threshold turns on dragging and sets the cursor by
 * whether the pointer is over the diagram scroller. A release over the scroller adds the source at
 * the drop point, and every release resets the fields. The window closes when the view model
 * raises CloseRequested.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Editor de vistas en dos paneles: fuentes disponibles y diagrama.
/// Arrastrar de la primera al segundo añade la fuente.
/// </summary>
public sealed partial class ViewDesignerWindow : Window
{
    // Umbral de movimiento para distinguir arrastre de clic.
    private const double DragThreshold = 6;

    private DesignSource? _dragSource;
    private Avalonia.Point _dragStart;
    private bool _dragging;

    // Set by the pane builders of InitializeComponent (ViewDesignerWindow.Layout).
    private ListBox SourceList = null!;
    private ViewDiagram Diagram = null!;
    private ScrollViewer DiagramScroller = null!;

    public ViewDesignerWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);

        // El VM llega después (DataContext asignado por el llamador): suscribir al cambiar.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ViewDesignerViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };

        // Capturamos siempre (handledEventsToo): el ListBox marca los eventos como handled.
        SourceList.AddHandler(PointerPressedEvent, OnSourcePressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        SourceList.AddHandler(PointerMovedEvent, OnSourceMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        SourceList.AddHandler(PointerReleasedEvent, OnSourceReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        SourceList.AddHandler(DoubleTappedEvent, OnSourceDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: true);
        SourceList.KeyDown += (_, e) =>
        {
            // When the command cannot execute, Enter is left unhandled for the list.
            if (e.Key == Key.Enter && (ViewModel?.AddTableCommand.CanExecute(null) ?? false))
            {
                ViewModel.AddTableCommand.Execute(null);
                e.Handled = true;
            }
        };
    }

    private ViewDesignerViewModel? ViewModel => DataContext as ViewDesignerViewModel;

    private static DesignSource? SourceOf(RoutedEventArgs e)
    {
        if (e.Source is not Avalonia.Visual visual) return null;
        // Passing true includes the visual itself, so a hit on the item or on any child inside it
        // resolves the same way.
        var item = visual.FindAncestorOfType<ListBoxItem>(true);
        return item?.DataContext as DesignSource;
    }

    private void OnSourceDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var source = SourceOf(e);
        // Null coordinates are passed here, whereas a drop passes the pointer position.
        if (source != null) ViewModel?.AddSource(source.Name, null, null);
    }

    private void OnSourcePressed(object? sender, PointerPressedEventArgs e)
    {
        // A non-left press clears the source, so later moves and the release do nothing.
        _dragSource = e.GetCurrentPoint(SourceList).Properties.IsLeftButtonPressed ? SourceOf(e) : null;
        _dragStart = e.GetPosition(this);
        _dragging = false;
    }

    private void OnSourceMoved(object? sender, PointerEventArgs e)
    {
        if (_dragSource == null) return;
        var pos = e.GetPosition(this);
        if (!_dragging && (Math.Abs(pos.X - _dragStart.X) > DragThreshold || Math.Abs(pos.Y - _dragStart.Y) > DragThreshold))
            _dragging = true;

        if (_dragging)
            Cursor = new Cursor(OverDiagram(e) ? StandardCursorType.DragCopy : StandardCursorType.No);
    }

    private void OnSourceReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragging && _dragSource != null && OverDiagram(e) && ViewModel is { } vm)
        {
            // Centramos la caja bajo el cursor.
            var drop = e.GetPosition(Diagram);
            // A pointer at (100, 50) in diagram coordinates places the box at (80, 38).
            vm.AddSource(_dragSource.Name, drop.X - 20, drop.Y - 12);
        }
        // These resets run on every release, even a failed drop, so the next press starts clean
        // and the cursor is restored.
        _dragSource = null;
        _dragging = false;
        Cursor = Cursor.Default;
    }

    private bool OverDiagram(PointerEventArgs e)
    {
        // Only the scroller's visible area counts, so a point at (-3, 10) is outside.
        var p = e.GetPosition(DiagramScroller);
        return p.X >= 0 && p.Y >= 0 && p.X <= DiagramScroller.Bounds.Width && p.Y <= DiagramScroller.Bounds.Height;
    }

    // Output-grid row: the layout in ViewDesignerWindow.axaml.
    private static Control BuildOutputItem() => new ViewDesignerOutputRow();
}

/// <summary>One row of the designer's output grid, laid out in ViewDesignerWindow.axaml.</summary>
public sealed partial class ViewDesignerOutputRow : Grid
{
    public ViewDesignerOutputRow() => InitializeComponent();
}
