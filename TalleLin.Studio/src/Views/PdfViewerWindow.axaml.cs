/*
 * Code-behind for the PDF viewer: on opening it tells the view model the screen's render scaling
 * and shows the first pages; every scroll, resize or zoom reports the visible range so pages near
 * view are rendered; the page buttons scroll to a page's offset, Fit width passes the viewport's
 * width, and closing the window disposes the view model and its document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class PdfViewerWindow : Window
{
    public PdfViewerWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);
        Opened += (_, _) =>
        {
            Model?.SetRenderScaling(RenderScaling);
            ShowVisible();
        };
        // Offset, viewport and extent changes all arrive here, so a zoom re-renders too.
        Scroller.ScrollChanged += (_, _) => ShowVisible();
        Closed += (_, _) => Model?.Dispose();
    }

    private PdfViewerViewModel? Model => DataContext as PdfViewerViewModel;

    private void ShowVisible() =>
        Model?.ShowRange(Scroller.Offset.Y, Scroller.Offset.Y + Scroller.Viewport.Height);

    private void OnFitWidth(object? sender, RoutedEventArgs e) => Model?.FitWidth(Scroller.Viewport.Width);

    private void OnPreviousPage(object? sender, RoutedEventArgs e) => GoTo(-1);

    private void OnNextPage(object? sender, RoutedEventArgs e) => GoTo(+1);

    private void GoTo(int step)
    {
        if (Model is not { PageCount: > 0 } vm)
            return;
        var page = Math.Clamp(vm.CurrentPage + step, 1, vm.PageCount);
        Scroller.Offset = new Vector(Scroller.Offset.X, vm.OffsetOf(page));
    }
}
