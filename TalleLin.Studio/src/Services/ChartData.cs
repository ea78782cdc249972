/*
 * Projects selected rows of a ResultSet into chart series. Build picks a series cap per chart
 * kind, resolves the x axis, and walks the given row indexes once, converting cells with ToNumber,
 * ToDate and Text and skipping rows that yield nothing plottable. Pie charts branch to BuildPie,
 * which sums values per label instead of keeping one point per row. Omitted and HiddenSeries are
 * set through init when each instance is created, so every result carries its own drop counts, and
 * Failed yields an empty instance holding only an error. NiceTicks, DateTicks and FormatNumber are
 * standalone helpers for axis ticks and labels.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Services;

/// <summary>How the series are drawn.</summary>
public enum ChartKind { Bar, Line, Scatter, Pie }

/// <summary>What the x axis holds: category positions, numbers, or dates.</summary>
public enum ChartAxisKind { Category, Number, Date }

/// <summary>One plottable series; <see cref="Values"/> is parallel to
/// <see cref="ChartData.Labels"/> so drawing code never re-reads the result.</summary>
public sealed record ChartSeries(string Name, double[] Values);

/// <summary>
/// A chart-ready projection of a <see cref="ResultSet"/>. This builder caps
/// points and series and reports how many rows/series it had to drop.
/// </summary>
public sealed class ChartData
{
    /// <summary>Up to eight series share one chart.</summary>
    public const int MaxSeries = 8;
    /// <summary>Scatter overlays at most three metric pairs.</summary>
    public const int MaxScatterSeries = 3;
    /// <summary>A pie is meaningless beyond eight slices.</summary>
    public const int MaxPieSlices = 8;
    /// <summary>A bar chart holds at most 500 bars.</summary>
    public const int MaxBars = 500;
    /// <summary>Line and scatter charts hold at most five thousand points.</summary>
    public const int MaxPoints = 5000;

    /// <summary>
    /// Private, so instances come only from Build, BuildPie and Failed, which keep Labels, X and
    /// every series' Values the same length.
    /// </summary>
    ChartData(ChartKind kind, string xTitle, ChartAxisKind xKind, string[] labels, double[] x,
        IReadOnlyList<ChartSeries> series)
    {
        Kind = kind;
        XTitle = xTitle;
        XKind = xKind;
        Labels = labels;
        X = x;
        Series = series;
    }

    public ChartKind Kind { get; }
    public string XTitle { get; }
    public ChartAxisKind XKind { get; }
    /// <summary>Category labels, one per populated row — the hover text.</summary>
    public string[] Labels { get; }
    /// <summary>Numeric x coordinate per row: value, OLE Automation date, or row ordinal.</summary>
    public double[] X { get; }
    public IReadOnlyList<ChartSeries> Series { get; }
    /// <summary>Rows dropped because their x or value columns held no usable value, or over the point cap.</summary>
    public int Omitted { get; private init; }
    /// <summary>Selected value columns dropped because they exceed the series cap.</summary>
    public int HiddenSeries { get; private init; }
    /// <summary>Why nothing could be drawn, when that is the case.</summary>
    public string? Error { get; private init; }
    /// <summary>
    /// A Failed instance is always empty because Error is set; a built one is empty when no row
    /// survived.
    /// </summary>
    public bool IsEmpty => Error is not null || Labels.Length == 0 || Series.Count == 0;
    public int Count => Labels.Length;

    public static ChartData Failed(ChartKind kind, string error) =>
        new(kind, string.Empty, ChartAxisKind.Category, Array.Empty<string>(), Array.Empty<double>(),
            Array.Empty<ChartSeries>())
        { Error = error };

    /// <summary>
    /// Builds chart data from the given (already filtered/sorted) row indexes.
    /// Rows whose value columns carry no number at all are skipped — never
    /// defaulted to zero — and counted in <see cref="Omitted"/>.
    /// </summary>
    public static ChartData Build(ChartKind kind, ResultSet result, IReadOnlyList<int> rows,
        int xColumn, IReadOnlyList<int> yColumns)
    {
        // Without a value column there is nothing to plot, so this fails before the x column is
        // read.
        if (yColumns.Count == 0)
            return Failed(kind, Strings.ChartNoValues);

        // Scatter keeps three value columns, pie one, bar and line eight; the rest are counted,
        // not plotted. Example: ten selected columns on a bar chart give eight series and
        // HiddenSeries = 2.
        int seriesCap = kind switch { ChartKind.Scatter => MaxScatterSeries, ChartKind.Pie => 1, _ => MaxSeries };
        var shown = yColumns.Take(seriesCap).ToArray();
        int hidden = yColumns.Count - shown.Length;
        string xTitle = result.Columns[xColumn];
        var axis = ChartAxisKind.Category;
        // Only line and scatter read an axis kind from the data; bars and pies always use category
        // positions, and a scatter with a category x fails here.
        if (kind is ChartKind.Line or ChartKind.Scatter)
        {
            axis = AxisKindOf(result, rows, xColumn);
            if (kind == ChartKind.Scatter && axis == ChartAxisKind.Category)
                return Failed(kind, Strings.ChartScatterNeedsNumber);
        }

        if (kind == ChartKind.Pie)
            return BuildPie(result, rows, xColumn, shown[0], xTitle);

        int cap = kind == ChartKind.Bar ? MaxBars : MaxPoints;
        var labels = new List<string>();
        var xs = new List<double>();
        var ys = new List<double>[shown.Length];
        for (int s = 0; s < ys.Length; s++) ys[s] = new List<double>();
        int dropped = 0;
        foreach (int row in rows)
        {
            object?[] values = result.Rows[row];
            double x = labels.Count;            // category axis: running ordinal
            if (axis == ChartAxisKind.Number)
            {
                // A row whose x cell cannot be read as a number, or as a date below, has no
                // position on the axis and is dropped.
                if (ToNumber(values[xColumn]) is not { } xv) { dropped++; continue; }
                x = xv;
            }
            else if (axis == ChartAxisKind.Date)
            {
                if (ToDate(values[xColumn]) is not { } d) { dropped++; continue; }
                x = d.ToOADate();
            }

            bool any = false;
            var vals = new double[shown.Length];
            for (int s = 0; s < shown.Length; s++)
            {
                // Missing values become NaN so each series keeps one slot per kept row; the row
                // survives if at least one shown column holds a number.
                vals[s] = ToNumber(values[shown[s]]) ?? double.NaN;
                any |= !double.IsNaN(vals[s]);
            }
            if (!any) { dropped++; continue; }
            // The cap is checked after the value check, so rows past the cap are also counted in
            // Omitted: 520 valid rows on a bar chart keep 500 and add 20.
            if (labels.Count >= cap) { dropped++; continue; }

            labels.Add(Text(values[xColumn]));
            xs.Add(x);
            for (int s = 0; s < shown.Length; s++) ys[s].Add(vals[s]);
        }

        // Line charts require x ascending; category bars keep grid order.
        var order = Enumerable.Range(0, labels.Count).ToArray();
        // OrderBy is stable, so rows with equal x keep their grid order; the same permutation is
        // applied to labels, x and every series so they stay aligned.
        if (kind == ChartKind.Line && axis != ChartAxisKind.Category)
            order = order.OrderBy(i => xs[i]).ToArray();

        var series = new ChartSeries[shown.Length];
        for (int s = 0; s < shown.Length; s++)
        {
            var col = ys[s];
            series[s] = new ChartSeries(result.Columns[shown[s]],
                order.Select(i => col[i]).ToArray());
        }

        return new ChartData(kind, xTitle, axis,
            order.Select(i => labels[i]).ToArray(),
            order.Select(i => xs[i]).ToArray(),
            series)
        { Omitted = dropped, HiddenSeries = hidden };
    }

    /// <summary>
    /// Only strictly positive finite values become slices; zero, negative, infinite and non-numeric
    /// cells are counted in Omitted, and rows sharing a label are summed into one slice.
    /// </summary>
    static ChartData BuildPie(ResultSet result, IReadOnlyList<int> rows, int xColumn, int yColumn,
        string xTitle)
    {
        // Label -> accumulated value over the displayed rows, in first-seen order.
        var totals = new Dictionary<string, double>(StringComparer.Ordinal);
        var order = new List<string>();
        int dropped = 0;
        foreach (int row in rows)
        {
            object?[] values = result.Rows[row];
            if (ToNumber(values[yColumn]) is not { } v || v <= 0 || double.IsInfinity(v))
            {
                dropped++;
                continue;
            }
            string label = Text(values[xColumn]);
            if (totals.TryGetValue(label, out double prev)) totals[label] = prev + v;
            else { totals[label] = v; order.Add(label); }
        }

        // Slices run largest first; OrderByDescending is stable, so equal totals keep first-seen
        // order.
        var sorted = order.Select(l => (Label: l, Value: totals[l])).OrderByDescending(s => s.Value).ToList();
        // Beyond eight slices the seven largest stay and the rest merge: twelve labels become
        // seven slices plus one Others slice holding the sum of the remaining five.
        if (sorted.Count > MaxPieSlices)
        {
            double other = sorted.Skip(MaxPieSlices - 1).Sum(s => s.Value);
            sorted = sorted.Take(MaxPieSlices - 1).ToList();
            sorted.Add((Strings.ChartOthers, other));
        }

        // X holds slice ordinals 0, 1, 2 and so on, since a pie has no numeric axis.
        return new ChartData(ChartKind.Pie, xTitle, ChartAxisKind.Category,
            sorted.Select(s => s.Label).ToArray(),
            Enumerable.Range(0, sorted.Count).Select(i => (double)i).ToArray(),
            new[] { new ChartSeries(result.Columns[yColumn], sorted.Select(s => s.Value).ToArray()) })
        { Omitted = dropped };
    }

    /// <summary>True when every non-null value in <paramref name="column"/> is numeric.</summary>
    public static bool IsNumericColumn(ResultSet result, IReadOnlyList<int> rows, int column)
    {
        // An all-null column or an empty row list returns false, and one unparseable value ends
        // the scan at once.
        bool any = false;
        foreach (int row in rows)
        {
            object? value = result.Rows[row][column];
            if (value is null) continue;
            if (ToNumber(value) is null) return false;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Number when every non-null x value is numeric, Date when every one reads as a date, and
    /// Category otherwise, including a column that holds only nulls.
    /// </summary>
    static ChartAxisKind AxisKindOf(ResultSet result, IReadOnlyList<int> rows, int column)
    {
        if (IsNumericColumn(result, rows, column)) return ChartAxisKind.Number;
        bool any = false;
        foreach (int row in rows)
        {
            object? value = result.Rows[row][column];
            if (value is null) continue;
            if (ToDate(value) is null) return ChartAxisKind.Category;
            any = true;
        }
        return any ? ChartAxisKind.Date : ChartAxisKind.Category;
    }

    /// <summary>
    /// Booleans become 1 or 0, NaN is rejected, and strings are trimmed and parsed with invariant
    /// culture, so " 3.5 " gives 3.5 while "3,5" gives null; unlisted types give null.
    /// </summary>
    public static double? ToNumber(object? value) => value switch
    {
        null => null,
        bool b => b ? 1 : 0,
        double d => double.IsNaN(d) ? null : d,
        float f => float.IsNaN(f) ? null : f,
        decimal m => (double)m,
        long or int or short or byte or sbyte or ulong or uint or ushort
            => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            && !double.IsNaN(d) ? d : null,
        _ => null
    };

    /// <summary>
    /// Strings count only when at least ten characters long with '-' as the fifth and eighth
    /// characters, so plain numbers are never read as dates; a DateTimeOffset keeps its clock time
    /// and loses its offset, and a DateOnly becomes midnight.
    /// </summary>
    public static DateTime? ToDate(object? value) => value switch
    {
        DateTime d => d,
        DateTimeOffset o => o.DateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        string s when s.Length >= 10 && s[4] == '-' && s[7] == '-'
            && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime d) => d,
        _ => null
    };

    /// <summary>
    /// Null shows as the text NULL, and formattable values use the current culture, so labels
    /// follow the user's locale while ToNumber parsing stays invariant.
    /// </summary>
    public static string Text(object? value) => value switch
    {
        null => "NULL",
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>Round tick positions spanning [min,max] at ~1-2-5 steps.</summary>
    public static double[] NiceTicks(double min, double max, int maxTicks = 6)
    {
        // Non-finite bounds yield a fixed 0 to 1 axis.
        if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max))
            return new[] { 0d, 1 };
        if (max < min) (min, max) = (max, min);
        // A zero-width range is padded by 10% either side, or by 1 around zero: 50..50 becomes
        // 45..55.
        if (max == min)
        {
            double pad = min == 0 ? 1 : Math.Abs(min) * 0.1;
            min -= pad; max += pad;
        }

        // The step is the smallest of 1, 2, 2.5, 5 or 10 times a power of ten that covers the raw
        // interval. Example: 0..97 with six ticks gives raw 19.4, magnitude 10, step 20, start 0
        // and count round(100/20)+1 = 6, so 0, 20, 40, 60, 80, 100.
        double raw = (max - min) / Math.Max(1, maxTicks - 1);
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double step = magnitude * 10;
        foreach (double f in new[] { 1d, 2, 2.5, 5, 10 })
        {
            if (f * magnitude >= raw) { step = f * magnitude; break; }
        }

        double start = Math.Floor(min / step) * step;
        int count = (int)Math.Round((Math.Ceiling(max / step) * step - start) / step) + 1;
        var ticks = new double[count];
        // Rounding to ten decimals removes floating-point drift from start + i * step, so ticks
        // compare and print as round values.
        for (int i = 0; i < count; i++) ticks[i] = Math.Round(start + i * step, 10);
        return ticks;
    }

    /// <summary>Ticks on calendar boundaries for a date axis holding OLE Automation dates.</summary>
    public static double[] DateTicks(double min, double max, int maxTicks = 6)
    {
        var first = DateTime.FromOADate(min);
        var last = DateTime.FromOADate(max);
        double spanDays = (last - first).TotalDays;
        // Under sixty days NiceTicks runs on whole-day OA values, and the filter keeps only
        // integer ticks inside the data, so a 2.5-day step loses its half-day ticks.
        if (spanDays < 60)
        {
            // Short spans: day-granular ticks at the nice step, clipped to the data.
            return NiceTicks(Math.Floor(min), Math.Ceiling(max), maxTicks)
                .Where(t => t >= Math.Floor(min) && t <= max + 1e-9 && t == Math.Floor(t)).ToArray();
        }

        // Month steps of 1, 2, 3, 6 and 12 are tried in turn; if even 12 leaves maxTicks or more
        // steps, the step becomes whole years. Example: 120 months with six ticks passes no
        // candidate, so the step is ceil(120/12/6)*12 = 24 months.
        int months = (last.Year - first.Year) * 12 + (last.Month - first.Month);
        int stepMonths = 12;
        foreach (int candidate in new[] { 1, 2, 3, 6, 12 })
        {
            if (months / candidate < maxTicks) { stepMonths = candidate; break; }
        }
        if (stepMonths == 12) stepMonths = Math.Max(12, (int)Math.Ceiling(months / 12.0 / maxTicks) * 12);

        // Ticks start from January of the first year and advance by the step past the first data
        // date, so they fall on month boundaries aligned to that January.
        var cursor = new DateTime(first.Year, 1, 1);
        while (cursor < first) cursor = cursor.AddMonths(stepMonths);
        var ticks = new List<double>();
        for (var t = cursor; t <= last; t = t.AddMonths(stepMonths)) ticks.Add(t.ToOADate());
        return ticks.ToArray();
    }

    /// <summary>Compact number formatting for axis labels.</summary>
    public static string FormatNumber(double value)
    {
        // Values from ten thousand up are scaled to k, M or G with at most two decimals: 25000
        // shows as 25 k and 1500000 as 1.5 M; smaller values keep up to four decimals.
        double a = Math.Abs(value);
        if (a >= 1_000_000_000) return (value / 1_000_000_000).ToString("0.##", CultureInfo.CurrentCulture) + " G";
        if (a >= 1_000_000) return (value / 1_000_000).ToString("0.##", CultureInfo.CurrentCulture) + " M";
        if (a >= 10_000) return (value / 1_000).ToString("0.##", CultureInfo.CurrentCulture) + " k";
        return value.ToString("0.####", CultureInfo.CurrentCulture);
    }
}
