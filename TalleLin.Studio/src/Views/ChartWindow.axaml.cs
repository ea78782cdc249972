/*
 * Renders the window's current chart to a PNG file when the view model raises its export event.
 * The data-context handler keeps the window subscribed to exactly one view model at a time. Export
 * copies the chart data onto a separate light-themed canvas, lays it out at on-screen size and
 * renders it at double pixel density. File and render failures become the view model's Error text.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class ChartWindow : Window
{
    private ChartViewModel? _viewModel;

    public ChartWindow()
    {
        InitializeComponent();
        WindowFit.FitToScreen(this);

        DataContextChanged += (_, _) =>
        {
            // Unsubscribing first stops a replaced view model from still triggering exports
            // through this window.
            if (_viewModel is not null)
                _viewModel.ExportRequested -= OnExport;
            _viewModel = DataContext as ChartViewModel;
            if (_viewModel is not null)
                _viewModel.ExportRequested += OnExport;
        };
    }

    // Render the chart onto a fresh off-screen canvas at double resolution and
    // write it out as PNG.
    private void OnExport(object? sender, string path)
    {
        var size = Canvas.Bounds.Size;
        // A canvas that has not been laid out yet has no area, so no file is written.
        if (size.Width < 1 || size.Height < 1) return;

        var export = new ChartCanvas
        {
            Data = Canvas.Data,
            ForceLight = true,
            Width = size.Width,
            Height = size.Height
        };
        // The export canvas is not in the visual tree, so it needs its own layout pass before it
        // can render.
        export.Measure(size);
        export.Arrange(new Rect(size));

        try
        {
            // For example, an 800×500 canvas becomes 1600×1000 pixels at 192 DPI, which is twice
            // the 96 default.
            using var bitmap = new RenderTargetBitmap(
                new PixelSize((int)(size.Width * 2), (int)(size.Height * 2)),
                new Vector(192, 192));
            bitmap.Render(export);
            bitmap.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // OnExport is only subscribed through _viewModel, so it is set whenever this handler
            // runs.
            _viewModel!.Error = string.Format(CultureInfo.CurrentCulture, TalleLin.Studio.Resources.Strings.ChartExportFailed, ex.Message);
        }
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
