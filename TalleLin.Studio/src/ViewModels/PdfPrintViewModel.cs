/*
 * Holds the print dialog's choices and turns them into a PdfPrintRequest when the user confirms.
 * The view binds the printer, the copies and the page-selection options. The caller reads Result
 * after the window closes, and null means nothing was confirmed.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// What to print and how: the printer, the number of copies and which pages.
/// </summary>
public sealed partial class PdfPrintViewModel : ObservableObject
{
    public PdfPrintViewModel(
        IReadOnlyList<string> printers,
        string? preferred,
        int pageCount,
        int currentPage)
    {
        Printers = printers;
        PageCount = pageCount;
        CurrentPage = currentPage;
        // Falls back to the first listed printer when the preferred one is null or not in the
        // list; with an empty list, Printer is null.
        Printer = preferred is not null && printers.Contains(preferred)
            ? preferred
            : printers.FirstOrDefault();
        // The range defaults to the whole document, from 1 to the last page.
        ToPage = pageCount;
    }

    public IReadOnlyList<string> Printers { get; }
    public int PageCount { get; }
    public int CurrentPage { get; }

    public string CurrentPageText => string.Format(
        CultureInfo.CurrentCulture, Strings.PdfPrintCurrent, CurrentPage);

    [ObservableProperty] public partial string? Printer { get; set; }
    [ObservableProperty] public partial decimal Copies { get; set; } = 1;

    [ObservableProperty] public partial bool AllPages { get; set; } = true;
    [ObservableProperty] public partial bool OnlyCurrent { get; set; }
    [ObservableProperty] public partial bool Range { get; set; }
    [ObservableProperty] public partial decimal FromPage { get; set; } = 1;
    [ObservableProperty] public partial decimal ToPage { get; set; }

    /// <summary>The job, once confirmed; <c>null</c> when cancelled.</summary>
    public PdfPrintRequest? Result { get; private set; }

    /// <summary>
    /// Returns false and leaves Result null while no printer is chosen. OnlyCurrent takes
    /// precedence over Range, and any other choice prints every page.
    /// </summary>
    public bool Confirm()
    {
        if (string.IsNullOrEmpty(Printer))
            return false;

        int first, last;
        if (OnlyCurrent)
        {
            first = last = CurrentPage;
        }
        else if (Range)
        {
            // A reversed range is accepted by ordering its two ends, e.g. from 7 to 3 prints 3 to
            // 7; the decimal casts drop any fraction.
            first = (int)Math.Min(FromPage, ToPage);
            last = (int)Math.Max(FromPage, ToPage);
        }
        else
        {
            first = 1;
            last = PageCount;
        }

        // Copies below 1 become 1, and both ends are clamped into 1..PageCount, e.g. a To of 50 in
        // a 20-page document becomes 20.
        Result = new PdfPrintRequest(
            Printer, (int)Math.Max(1, Copies),
            Math.Clamp(first, 1, PageCount), Math.Clamp(last, 1, PageCount));
        return true;
    }
}
