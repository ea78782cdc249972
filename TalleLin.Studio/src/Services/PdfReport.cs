/*
 * Lays out report content from the top of each page downward, keeping one running vertical cursor,
 * _y, that every drawing method advances and checks against Bottom. Heading, Paragraph, Code and
 * Table each reserve the height they are about to use. When a block would cross into the footer
 * area, a fresh page is started and the cursor returns to the top margin. The static helpers
 * measure column widths and wrap text so callers can prepare content ahead of time. Finish must
 * come last, because footers need the total page count, which is only known once all content is
 * placed.
 */
namespace TalleLin.Studio.Services;

/// <summary>
/// Builds a simple multi-page PDF: a heading, then any number of tables or paragraphs,
/// each table repeating its header and never splitting a row across two pages. Every page ends
/// with a footer carrying its number and the report title.
/// </summary>
public sealed class PdfReport
{
    /// <summary>
    /// Every drawing call lands on the selected page, which StartPage keeps as the newest page
    /// until Finish revisits each page in turn.
    /// </summary>
    private readonly PdfDocument _pdf;
    /// <summary>
    /// Cursor in points measured down from the top edge: it is reset to Margin on each new page and
    /// content is kept at or above Bottom.
    /// </summary>
    private double _y;

    private const double Margin = 40;
    /// <summary>
    /// Space reserved above the bottom margin for the footer that Finish draws, so body content
    /// never runs into it.
    /// </summary>
    private const double FooterHeight = 24;
    private const double CellPadding = 3;

    public PdfReport(string title, bool landscape = false)
    {
        // A4 in points, with width and height swapped for landscape.
        _pdf = landscape
            ? new PdfDocument(PdfDocument.A4Height, PdfDocument.A4Width)
            : new PdfDocument(PdfDocument.A4Width, PdfDocument.A4Height);
        _pdf.Title = title;
        Title = title;
        // The first page exists from construction, so content can be added straight away.
        StartPage();
    }

    public string Title { get; }

    public double ContentWidth => _pdf.Width - Margin * 2;

    public int PageCount => _pdf.PageCount;

    /// <summary>
    /// The width of a portrait A4 page's text area, for preparing wrapped lines before the
    /// report's orientation is known.
    /// </summary>
    public static double PortraitContentWidth => PdfDocument.A4Width - Margin * 2;

    /// <summary>
    /// Lowest point body content may reach; on a portrait page, 841.89 − 40 − 24 = 777.89.
    /// </summary>
    private double Bottom => _pdf.Height - Margin - FooterHeight;

    public void Heading(string text, double size = 13)
    {
        // Reserves the heading's whole advance (size + 6 before the text, 6 after) plus 2 points
        // of slack before moving the cursor.
        Ensure(size + 14);
        // Text is placed by its baseline, so the cursor moves down past the glyph height first.
        _y += size + 6;
        _pdf.Text(Margin, _y, PdfDocument.Fit(text, PdfFont.Bold, size, ContentWidth), PdfFont.Bold, size, 0);
        _y += 6;
    }

    public void Paragraph(string text, double size = 9, double gray = 0.25)
    {
        // Each wrapped line checks for space on its own, so a long paragraph flows across pages
        // line by line.
        foreach (string line in Wrap(text, PdfFont.Regular, size, ContentWidth))
        {
            Ensure(size + 4);
            _y += size + 3;
            _pdf.Text(Margin, _y, line, PdfFont.Regular, size, gray);
        }

        _y += 4;
    }

    /// <summary>Monospace block on a shaded background.</summary>
    public void Code(string text, double size = 8)
    {
        // Characters per row, assuming each monospace glyph is 0.6 × size wide; at size 8 on a
        // portrait page, (515.28 − 12) / 4.8 gives 104, and never fewer than 10.
        int charsPerRow = Math.Max(10, (int)((ContentWidth - CellPadding * 4) / (0.6 * size)));
        var lines = new List<string>();
        foreach (string raw in text.Replace("\r\n", "\n", StringComparison.Ordinal)
                                   .Replace('\t', ' ').Split('\n'))
        {
            // Cut hard at the printable width rather than wrapping, so column alignment
            // within the block is kept.
            for (int i = 0; i < raw.Length || i == 0; i += charsPerRow)
            {
                // The i == 0 condition lets an empty source line through once as a blank row, and
                // the break stops it there; a 250-character line at 104 per row yields pieces of
                // 104, 104 and 42.
                lines.Add(raw.Length == 0 ? string.Empty : raw.Substring(i, Math.Min(charsPerRow, raw.Length - i)));
                if (raw.Length == 0)
                {
                    break;
                }
            }
        }

        double lineHeight = size + 2.5;
        foreach (string line in lines)
        {
            Ensure(lineHeight + 4);
            // The shading is drawn before the text so the text sits on top of it.
            _pdf.Fill(Margin, _y + 1, ContentWidth, lineHeight, 0.95);
            _y += lineHeight;
            _pdf.Text(Margin + CellPadding * 2, _y - 2, line, PdfFont.Mono, size, 0.1);
        }

        _y += 8;
    }

    /// <summary>Vertical white space, in points.</summary>
    public void Space(double points) => _y += points;

    /// <summary>
    /// Rows are drawn after a header; when the next row would cross Bottom, a new page is started
    /// and the header is repeated, so a row is never split. Cells missing from a short row are
    /// treated like nulls.
    /// </summary>
    public void Table(
        IReadOnlyList<string> headers,
        IEnumerable<string[]> rows,
        IReadOnlyList<bool>? numeric = null,
        double size = 8)
    {
        // Two passes (measure, then draw) make this need the rows in memory.
        IReadOnlyList<string[]> materialised = rows as IReadOnlyList<string[]> ?? new List<string[]>(rows);
        // Widths are fixed once for the whole table, so the columns line up on every page it
        // spans.
        double[] widths = ColumnWidths(headers, materialised, size, ContentWidth);
        // At size 8: 8 + 3 × 2 + 1 = 15 points per row.
        double rowHeight = size + CellPadding * 2 + 1;
        DrawHeader(headers, widths, size, rowHeight);

        int number = 0;
        foreach (string[] row in materialised)
        {
            if (_y + rowHeight > Bottom)
            {
                NewPage();
                DrawHeader(headers, widths, size, rowHeight);
            }

            // Zebra rows keep a wide table readable across a page.
            if (number++ % 2 == 1)
            {
                // Only the second, fourth and later even-numbered rows are shaded; the count
                // carries on across page breaks.
                _pdf.Fill(Margin, _y, Sum(widths), rowHeight, 0.965);
            }

            double x = Margin;
            for (int i = 0; i < widths.Length; i++)
            {
                string? value = i < row.Length ? row[i] : null;
                // Text is clipped to the cell's inner width, and null or missing values print the
                // literal NULL.
                string text = PdfDocument.Fit(value ?? "NULL", PdfFont.Regular, size, widths[i] - CellPadding * 2);
                // Right alignment needs the column to be flagged numeric and the value to be
                // non-null, so NULL stays left-aligned; columns beyond the flags list count as
                // text.
                double tx = numeric is not null && i < numeric.Count && numeric[i] && value is not null
                    ? x + widths[i] - CellPadding - PdfDocument.Measure(text, PdfFont.Regular, size)
                    : x + CellPadding;
                // Nulls are printed in gray so they stand apart from real text.
                _pdf.Text(tx, _y + rowHeight - CellPadding - 1.5, text, PdfFont.Regular, size, value is null ? 0.55 : 0);
                x += widths[i];
            }

            _y += rowHeight;
            _pdf.Line(Margin, _y, Margin + Sum(widths), _y, 0.85, 0.3);
        }

        _y += 10;
    }

    /// <summary>
    /// pageOf receives the 1-based page number and the total and returns the footer label, e.g. (2,
    /// 5) for the second of five pages.
    /// </summary>
    public byte[] Finish(Func<int, int, string> pageOf)
    {
        for (int i = 0; i < _pdf.PageCount; i++)
        {
            _pdf.SelectPage(i);
            // The baseline sits inside the bottom margin, with the rule 12 points above it.
            double baseline = _pdf.Height - Margin + 6;
            _pdf.Line(Margin, baseline - 12, _pdf.Width - Margin, baseline - 12, 0.75, 0.4);
            string number = pageOf(i + 1, _pdf.PageCount);
            // The title is limited to 70% of the width, so it cannot run into the page label on
            // the right.
            _pdf.Text(Margin, baseline, PdfDocument.Fit(Title, PdfFont.Regular, 8, ContentWidth * 0.7), PdfFont.Regular, 8, 0.4);
            _pdf.Text(_pdf.Width - Margin - PdfDocument.Measure(number, PdfFont.Regular, 8), baseline, number, PdfFont.Regular, 8, 0.4);
        }

        return _pdf.ToBytes();
    }

    /// <summary>
    /// Sizes each column to its longest cell (header included), capped so long text is
    /// clipped rather than allowed to take over the page. Without an available width the natural
    /// widths are returned, so a caller can tell whether they fit.
    /// </summary>
    public static double[] ColumnWidths(IReadOnlyList<string> headers, IReadOnlyList<string[]> rows, double size, double available = double.PositiveInfinity)
    {
        var widths = new double[headers.Count];
        for (int i = 0; i < widths.Length; i++)
        {
            // Headers are measured in bold because they are drawn in bold.
            widths[i] = PdfDocument.Measure(headers[i], PdfFont.Bold, size);
        }

        // Only the first 300 rows are measured; a wider value further down is clipped rather than
        // widening its column.
        int sample = Math.Min(rows.Count, 300);
        for (int r = 0; r < sample; r++)
        {
            for (int c = 0; c < widths.Length && c < rows[r].Length; c++)
            {
                widths[c] = Math.Max(widths[c], PdfDocument.Measure(rows[r][c] ?? "NULL", PdfFont.Regular, size));
            }
        }

        for (int i = 0; i < widths.Length; i++)
        {
            // Text width is capped at 220, then 3 points of padding each side plus 2 are added, so
            // the widest column is 228.
            widths[i] = Math.Min(220, widths[i]) + CellPadding * 2 + 2;
        }

        // A wide table can ask for more columns than a page holds. Cap first, then give
        // back what the narrow columns did not need, and shrink everything proportionally
        // if it still does not fit.
        if (Sum(widths) > available)
        {
            // E.g. available 500 and widths [50, 228, 228, 228]: equal is 125, the first column
            // keeps 50, and the other three share 450, giving 150 each.
            double equal = available / widths.Length;
            double used = 0;
            int tightColumns = 0;
            foreach (double width in widths)
            {
                if (width <= equal)
                {
                    used += width;
                }
                else
                {
                    tightColumns++;
                }
            }

            double capped = tightColumns == 0 ? equal : (available - used) / tightColumns;
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = tightColumns == 0 ? equal : Math.Min(widths[i], capped);
            }

            // As a last step, every column shrinks by the same ratio when the total still exceeds
            // the available width.
            double fit = available / Sum(widths);
            if (fit < 1)
            {
                for (int i = 0; i < widths.Length; i++)
                {
                    widths[i] *= fit;
                }
            }
        }

        return widths;
    }

    /// <summary>Wraps on spaces, fitting a word that is itself wider than a line.</summary>
    public static List<string> Wrap(string text, PdfFont font, double size, double width)
    {
        var result = new List<string>();
        // Each source line wraps separately, and an empty one yields an empty output line, so
        // blank lines survive.
        foreach (string paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = string.Empty;
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                // A break happens only when the line already holds text, so the first word is
                // always placed even if it is too wide.
                if (line.Length > 0 && PdfDocument.Measure(candidate, font, size) > width)
                {
                    result.Add(line);
                    // A single word wider than the line is passed through Fit at the full width.
                    line = PdfDocument.Fit(word, font, size, width);
                }
                else
                {
                    line = PdfDocument.Fit(candidate, font, size, width);
                }
            }

            // Flushes the paragraph's final, partly filled line.
            result.Add(line);
        }

        return result;
    }

    private void DrawHeader(IReadOnlyList<string> headers, double[] widths, double size, double rowHeight)
    {
        // Needs room for the header and at least one row, so a header is never left alone at the
        // foot of a page.
        Ensure(rowHeight * 2);
        _pdf.Fill(Margin, _y, Sum(widths), rowHeight, 0.86);
        double x = Margin;
        for (int i = 0; i < widths.Length; i++)
        {
            _pdf.Text(x + CellPadding, _y + rowHeight - CellPadding - 1.5,
                PdfDocument.Fit(headers[i], PdfFont.Bold, size, widths[i] - CellPadding * 2),
                PdfFont.Bold, size, 0);
            x += widths[i];
        }

        _y += rowHeight;
    }

    /// <summary>
    /// Starts a new page when height more points would pass Bottom. It does not check whether
    /// height fits on an empty page.
    /// </summary>
    private void Ensure(double height)
    {
        if (_y + height > Bottom)
        {
            NewPage();
        }
    }

    private void NewPage() => StartPage();

    private void StartPage()
    {
        _pdf.NewPage();
        // Selects the newly added page so the following draws land on it.
        _pdf.SelectPage(_pdf.PageCount - 1);
        _y = Margin;
    }

    private static double Sum(double[] values)
    {
        double total = 0;
        foreach (double value in values)
        {
            total += value;
        }

        return total;
    }
}
