/*
 * Presents a PDF as a vertical stack of pages whose on-screen sizes come from each page's size in
 * points, converted at 96/72 and multiplied by the zoom. The view calls ShowRange with the
 * scrolled viewport's top and bottom, which updates the page indicator, starts background renders
 * for pages near view and drops bitmaps elsewhere. Renders run on the thread pool and hand the
 * bitmap back on the captured synchronization context, and each page's Rendering and RenderedScale
 * properties keep work from being duplicated. A zoom change resizes every page at once, but
 * bitmaps are redrawn only when ShowRange next reaches them. Saving a copy and printing both work
 * from the one document opened at construction.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// One page of the viewer: its size in points, its size on screen at the
/// current zoom, and the bitmap — rendered only when the page comes close to
/// view and thrown away again once it has scrolled well out of it.
/// </summary>
public sealed partial class PdfPageViewModel : ObservableObject
{
    /// <summary>
    /// Takes the page's zero-based index and its size in points as read from the document; the
    /// display size is filled in later by the viewer's ApplyZoom.
    /// </summary>
    internal PdfPageViewModel(int index, double widthPt, double heightPt)
    {
        Index = index;
        WidthPt = widthPt;
        HeightPt = heightPt;
    }

    /// <summary>
    /// Zero-based position in the document, passed to the renderer; the page indicator shows it
    /// plus one.
    /// </summary>
    public int Index { get; }

    public double WidthPt { get; }
    public double HeightPt { get; }

    /// <summary>Size on screen at the current zoom, in device-independent pixels.</summary>
    [ObservableProperty] public partial double DisplayWidth { get; set; }
    [ObservableProperty] public partial double DisplayHeight { get; set; }

    /// <summary>The zoom-times-DPI scaling the bitmap was rendered at; zero when no bitmap is held.</summary>
    internal double RenderedScale { get; set; }

    /// <summary>Whether a render is already running, so scrolling does not queue the same page twice.</summary>
    internal bool Rendering { get; set; }

    /// <summary>
    /// Set by a finished render on the captured context, and set to null when the page leaves the
    /// render window or the viewer is disposed.
    /// </summary>
    [ObservableProperty] public partial Bitmap? Image { get; set; }
}

/// <summary>
/// The PDF document viewer: every page one above the other in a scroll viewer,
/// with zoom, a page indicator, saving a copy and printing.
///
/// <para>
/// The document is opened once — its size in points is what the layout is
/// built from. Pages are rasterized as they come into view and dropped again
/// once they have scrolled past. Every page uses the zoom, so the pages keep
/// one scale.
/// </para>
/// </summary>
public sealed partial class PdfViewerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// OnZoomChanged enforces these bounds, so any assignment to Zoom ends up between 50% and 300%.
    /// </summary>
    public const double MinZoom = 0.5;
    public const double MaxZoom = 3.0;

    /// <summary>The space between two pages, in device-independent pixels.</summary>
    public const double PageGap = 12.0;

    private readonly IDialogService _dialogs;
    private readonly PdfiumDocument _document;
    private readonly string _fileName;

    /// <summary>The ratio of device pixels to device-independent pixels on this screen.</summary>
    private double _renderScaling = 1.0;

    /// <summary>
    /// Opens the file at once and reads every page size up front, so the full scroll height is
    /// known before anything is rendered; any exception from opening is not caught here.
    /// </summary>
    public PdfViewerViewModel(IDialogService dialogs, string path, string title)
    {
        ArgumentNullException.ThrowIfNull(dialogs);

        _dialogs = dialogs;
        // Only the file name is kept, as the suggested name when saving a copy.
        _fileName = Path.GetFileName(path);
        Title = title;

        _document = PdfiumDocument.Open(path);

        for (var index = 0; index < _document.PageCount; index++)
        {
            var (width, height) = _document.PageSize(index);
            Pages.Add(new PdfPageViewModel(index, width, height));
        }

        // Gives every page its display size at the initial zoom of 1.0.
        ApplyZoom();
    }

    public string Title { get; }
    public ObservableCollection<PdfPageViewModel> Pages { get; } = new();
    public int PageCount => Pages.Count;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomText))]
    public partial double Zoom { get; set; } = 1.0;

    public string ZoomText => Zoom.ToString("P0", System.Globalization.CultureInfo.CurrentCulture);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageText))]
    public partial int CurrentPage { get; set; } = 1;

    public string PageText => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        Strings.PdfPageOf, CurrentPage, PageCount);

    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>Records the ratio of device pixels to device-independent pixels on this screen.</summary>
    public void SetRenderScaling(double scaling) =>
        _renderScaling = scaling <= 0 ? 1.0 : scaling;

    /// <summary>
    /// Assigning the clamped value re-enters this handler with an in-range value, which then
    /// applies the zoom; returning here avoids resizing twice. Example: 4.0 is reset to 3.0 and the
    /// pages are sized at 3.0.
    /// </summary>
    partial void OnZoomChanged(double value)
    {
        var clamped = Math.Clamp(value, MinZoom, MaxZoom);
        if (Math.Abs(clamped - value) > double.Epsilon)
        {
            Zoom = clamped;
            return;
        }

        ApplyZoom();
    }

    /// <summary>
    /// Steps are 0.25 and are rounded to two decimals so repeated steps do not drift, e.g. 1.25
    /// becomes 1.5; at the bound the value stays put.
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Round(Math.Min(MaxZoom, Zoom + 0.25), 2);

    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Round(Math.Max(MinZoom, Zoom - 0.25), 2);

    [RelayCommand]
    private void ActualSize() => Zoom = 1.0;

    /// <summary>Fits the pages' width to the viewport: the zoom that makes the widest page meet its edges.</summary>
    public void FitWidth(double viewportWidth)
    {
        // With no pages, a fixed width of 612 points is used.
        var widest = Pages.Count == 0
            ? 612.0
            : Pages.Max(p => p.WidthPt);
        // The viewport width less 24 is divided by the widest page's width in DIPs; e.g. an
        // 840-wide viewport and a 612 pt page (816 DIPs) give a zoom of 1.0, and the result is
        // clamped to the zoom range.
        Zoom = Math.Clamp((viewportWidth - 24) / (widest * 96.0 / 72.0), MinZoom, MaxZoom);
    }

    /// <summary>
    /// Reacts to scrolling: shows which page the top of the viewport is on and
    /// renders the pages that come close to view, releasing those that have
    /// scrolled well out of it.
    /// </summary>
    public void ShowRange(double top, double bottom)
    {
        // Pages are laid out with a gap before the first page and after each page. A page counts
        // as visible when any part of it overlaps top..bottom; e.g. two 1000-high pages span
        // 12–1012 and 1024–2024, so a viewport of 1020–1500 sees only the second.
        var offset = PageGap;
        var firstVisible = -1;
        var lastVisible = -1;
        for (var index = 0; index < Pages.Count; index++)
        {
            var end = offset + Pages[index].DisplayHeight;
            if (end > top && offset <= bottom)
            {
                firstVisible = firstVisible < 0 ? index : firstVisible;
                lastVisible = index;
            }
            offset = end + PageGap;
        }

        // When nothing overlaps, for example with no pages or a range past the end, the indicator
        // and the bitmaps are left unchanged.
        if (firstVisible < 0)
            return;

        // The indicator follows the first overlapping page, shown 1-based.
        CurrentPage = firstVisible + 1;

        for (var index = 0; index < Pages.Count; index++)
        {
            var page = Pages[index];
            // One page beyond each end of the visible run is rendered ahead so it is ready when
            // scrolled in; every other page gives up its bitmap, and its RenderedScale is reset so
            // a later render is not skipped.
            if (index >= firstVisible - 1 && index <= lastVisible + 1)
                Render(page);
            else if (page.Image is { } dropped)
            {
                page.Image = null;
                dropped.Dispose();
                page.RenderedScale = 0;
            }
        }
    }

    /// <summary>The offset of a page's top edge from the top of the scrolled content, in device-independent pixels.</summary>
    public double OffsetOf(int number)
    {
        // Adds the height and gap of each page before the requested 1-based page, then subtracts
        // one gap, so the result sits one PageGap above where ShowRange places that page's top:
        // page 1 gives 0 and page 2 gives the first page's height plus 12. Numbers past the last
        // page give the position after the last page.
        var offset = PageGap;
        for (var index = 0; index < Math.Min(number - 1, Pages.Count); index++)
            offset += Pages[index].DisplayHeight + PageGap;
        return offset - PageGap;
    }

    [RelayCommand]
    private async Task SaveCopyAsync()
    {
        // A null path means the dialog was cancelled.
        var target = await _dialogs.SaveFileAsync(Strings.PdfCopyTitle, FileKind.Pdf, _fileName)
            .ConfigureAwait(true);
        if (target is null)
            return;

        try
        {
            // Writes the document's bytes as held in memory; only file-system and permission
            // errors are shown in a message, and others propagate.
            await File.WriteAllBytesAsync(target, _document.Content.ToArray()).ConfigureAwait(true);
            Status = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.PdfCopySaved, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogs.ShowMessageAsync(Strings.PdfCopyTitle, ex.Message, isError: true)
                .ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // With no printers the user is told so, and no dialog is shown.
        var (printers, preferred) = PdfPrinting.ListPrinters();
        if (printers.Count == 0)
        {
            await _dialogs.ShowMessageAsync(
                    Strings.PdfPrintTitle, Strings.PdfNoPrinters, isError: true)
                .ConfigureAwait(true);
            return;
        }

        // The dialog gets the current page so it can offer printing just that page; its Result
        // stays null unless Confirm succeeded.
        var options = new PdfPrintViewModel(printers, preferred, PageCount, CurrentPage);
        await _dialogs.ShowWindowAsync(options).ConfigureAwait(true);
        if (options.Result is not { } request)
            return; // Cancelled.

        // The status shows progress during the print and is cleared if it fails, so no stale
        // message is left behind.
        Status = Strings.PdfPrinting;
        try
        {
            await PdfPrinting.PrintAsync(_document, request).ConfigureAwait(true);
            Status = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.PdfPrinted, request.Printer);
        }
        catch (Exception ex)
            when (ex is InvalidOperationException or IOException
                    or System.ComponentModel.Win32Exception
                    or System.Runtime.InteropServices.ExternalException)
        {
            Status = null;
            await _dialogs.ShowMessageAsync(
                    Strings.PdfPrintTitle,
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Strings.PdfPrintFailed, ex.Message),
                    isError: true)
                .ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Bitmaps are released before the document itself is disposed.
    /// </summary>
    public void Dispose()
    {
        foreach (var page in Pages)
            page.Image = null;

        _document.Dispose();
    }

    /// <summary>
    /// Converts points to DIPs at 96/72, applies the zoom and rounds to whole DIPs; e.g. 612 pt at
    /// zoom 1.5 becomes 1224. Only the sizes change here.
    /// </summary>
    private void ApplyZoom()
    {
        foreach (var page in Pages)
        {
            page.DisplayWidth = Math.Round(page.WidthPt * 96 / 72 * Zoom);
            page.DisplayHeight = Math.Round(page.HeightPt * 96 / 72 * Zoom);
        }
    }

    private void Render(PdfPageViewModel page)
    {
        // The pixel scale combines the zoom with the screen's scaling. A render is skipped if one
        // is already running or if the held bitmap was made at this scale within 0.001.
        var scale = Zoom * _renderScaling;
        if (page.Rendering || (page.Image is not null
                && Math.Abs(page.RenderedScale - scale) < 0.001))
            return;

        page.Rendering = true;

        // Each pixel dimension is at least 1; e.g. 612 pt at zoom 1 on a screen with scaling 2
        // becomes 1632 pixels wide.
        var width = Math.Max(1, (int)Math.Round(page.WidthPt * 96 / 72 * scale));
        var height = Math.Max(1, (int)Math.Round(page.HeightPt * 96 / 72 * scale));
        // The bitmap's DPI is scaled the same way, so at 192 DPI those 1632 pixels lay out as 816
        // DIPs, which matches DisplayWidth at zoom 1.
        var dpi = 96 * _renderScaling;

        // Rasterization runs on the thread pool and writes straight into the locked bitmap memory,
        // using its row stride.
        _ = Task.Run(() =>
        {
            var bitmap = new WriteableBitmap(
                new PixelSize(width, height),
                new Vector(dpi, dpi),
                PixelFormat.Bgra8888,
                AlphaFormat.Opaque);
            using (var target = bitmap.Lock())
                _document.Render(
                    page.Index,
                    target.Address,
                    width,
                    height,
                    target.RowBytes,
                    false);
            return bitmap;
        }).ContinueWith(t =>
        {
            // The continuation runs on the synchronization context captured at the call, so Image
            // and the flags change there; without a context it falls back to the current
            // scheduler.
            page.Rendering = false;
            if (!t.IsCompletedSuccessfully)
                return; // Left blank rather than crashing the viewer.

            // This is the scale captured when the render started, so if the zoom changed
            // meanwhile, the next ShowRange sees the mismatch and renders again.
            page.RenderedScale = scale;
            page.Image = t.Result;
        }, SynchronizationContext.Current is null
                          ? TaskScheduler.Current
                          : TaskScheduler.FromCurrentSynchronizationContext());
    }
}
