/*
 * Paints a ChartData onto this control on every render, with no retained visuals. Render builds a
 * palette for the current light or dark theme, fills the background and hands off to either the
 * pie path or the shared-axis path for bar, line and scatter charts. Pointer events only store the
 * pointer position in _pointer and request a repaint. Each render then works out the hovered point
 * or slice again from that position, highlights it and draws the tooltip last so it sits above the
 * series.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.Views;

/// <summary>Chart renderer: line/bar/scatter with a shared axis, pie with a side legend, tooltips and a legend.</summary>
public sealed class ChartCanvas : Control
{
	/// <summary>
	/// Registered with AffectsRender in the static constructor, so assigning new data repaints the
	/// control.
	/// </summary>
	public static readonly StyledProperty<ChartData> DataProperty =
		AvaloniaProperty.Register<ChartCanvas, ChartData>(nameof(Data));

	/// <summary>
	/// Built fresh inside Render, so a theme change needs only a repaint and no cached brushes.
	/// </summary>
	private sealed record Palette(SolidColorBrush Surface, SolidColorBrush Text, SolidColorBrush Muted, Pen Grid, Pen Axis, Color[] Colors);

	/// <summary>
	/// Indexed by series position in the cartesian path and by slice position, with wrap-around, in
	/// SliceColor.
	/// </summary>
	private static readonly Color[] LightPalette =
	{
		Color.Parse("#257de0"), Color.Parse("#f47230"), Color.Parse("#00b894"), Color.Parse("#f2a600"),
		Color.Parse("#ee7fac"), Color.Parse("#008a17"), Color.Parse("#6a4ce2"), Color.Parse("#ec4647")
	};

	/// <summary>
	/// Uses the same index order as LightPalette, so a series keeps its slot when the theme
	/// switches.
	/// </summary>
	private static readonly Color[] DarkPalette =
	{
		Color.Parse("#338ced"), Color.Parse("#e76624"), Color.Parse("#00a888"), Color.Parse("#d28e05"),
		Color.Parse("#e24d8b"), Color.Parse("#0aac23"), Color.Parse("#9887ef"), Color.Parse("#eb6263")
	};

	private static readonly Typeface Regular = new(FontFamily.Default, FontStyle.Normal, FontWeight.Normal);
	private static readonly Typeface Bold = new(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold);

	private const double FontSize = 12;
	/// <summary>
	/// Last pointer position in control coordinates, or null once the pointer has left. Hover,
	/// DrawPie and tooltip placement all read it.
	/// </summary>
	private Point? _pointer;

	static ChartCanvas() => AffectsRender<ChartCanvas>(DataProperty);

	public ChartCanvas()
	{
		// The hovered pie slice grows outward by 4 pixels, and clipping keeps such drawing inside
		// the control.
		ClipToBounds = true;
		// The palette depends on ActualThemeVariant, so a theme switch must trigger a redraw.
		ActualThemeVariantChanged += (_, __) => InvalidateVisual();
	}

	public ChartData? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
	/// <summary>
	/// A plain property: changing it does not repaint by itself.
	/// </summary>
	public bool ForceLight { get; set; }

	private bool Dark => !ForceLight && ActualThemeVariant == ThemeVariant.Dark;

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		// The hover state is not stored here; the next Render computes it again from this
		// position.
		_pointer = e.GetPosition(this);
		InvalidateVisual();
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		base.OnPointerExited(e);
		// With no pointer, Hover returns -1 and pie hit-testing is skipped, so the highlight and
		// tooltip disappear.
		_pointer = null;
		InvalidateVisual();
	}

	public override void Render(DrawingContext context)
	{
		bool dark = Dark;
		var theme = new Palette(
			new SolidColorBrush(dark ? Color.Parse("#191919") : Colors.White),
			new SolidColorBrush(dark ? Color.Parse("#efefef") : Color.Parse("#191919")),
			new SolidColorBrush(dark ? Color.Parse("#9c9c9c") : Color.Parse("#666666")),
			new Pen(new SolidColorBrush(dark ? Color.Parse("#333333") : Color.Parse("#e6e6e6"))),
			new Pen(new SolidColorBrush(dark ? Color.Parse("#555555") : Color.Parse("#b3b3b3"))),
			dark ? DarkPalette : LightPalette);

		var bounds = new Rect(Bounds.Size);
		context.FillRectangle(theme.Surface, bounds);

		ChartData? data = Data;
		// Empty data or a control too small to lay out shows only the background.
		if (data == null || data.IsEmpty || bounds.Width < 120 || bounds.Height < 100)
			return;

		if (data.Kind == ChartKind.Pie)
			DrawPie(context, data, theme, bounds);
		else
			DrawCartesian(context, data, theme, bounds);
	}

	private void DrawCartesian(DrawingContext context, ChartData data, Palette theme, Rect bounds)
	{
		double top = FontSize;
		// A legend appears only with several series. DrawLegend returns the height it used, and 8
		// more pixels of gap push the plot down.
		if (data.Series.Count > 1)
			top += DrawLegend(context, data.Series.Select(s => s.Name).ToArray(), theme, new Point(FontSize, 10.0), bounds.Width - FontSize * 2) + 8;

		// NaN stands for NULL cells, and infinities would break scaling, so the scan skips both.
		double min = double.PositiveInfinity, max = double.NegativeInfinity;
		foreach (ChartSeries series in data.Series)
		{
			foreach (double v in series.Values)
			{
				if (double.IsNaN(v) || double.IsInfinity(v))
					continue;
				if (v < min) min = v;
				if (v > max) max = v;
			}
		}
		// min can only still be infinite if every value was NaN or infinite, so nothing can be
		// scaled.
		if (double.IsInfinity(min))
			return;
		// Bars grow from zero, so zero must lie in the range: values 5 to 20 become 0 to 20.
		if (data.Kind == ChartKind.Bar)
		{
			min = Math.Min(0, min);
			max = Math.Max(0, max);
		}
		// "Nice" scale: ticks a human recognises as round numbers, and a chart that starts at its axis.
		double[] ticks = ChartData.NiceTicks(min, max, 6);
		// The range snaps to the outer ticks, so the top and bottom grid lines sit on the plot
		// edges.
		min = ticks[0];
		max = ticks[^1];

		var yTicks = ticks.Select(ChartData.FormatNumber).ToArray();
		// The left margin fits the widest y label plus the 8-pixel gap used when the labels are
		// drawn.
		double left = FontSize + yTicks.Max(l => Measure(l, Regular).Width) + 8;
		// The 44 pixels at the bottom hold the x tick labels (at +6) and the x title (at +24). The
		// 10-pixel minimum keeps the rectangle valid.
		var plot = new Rect(left, top, Math.Max(10, bounds.Width - left - 16), Math.Max(10, bounds.Height - top - 44));

		// Screen y grows downward, so larger values map higher. With min 0, max 100, top 10 and
		// height 200, the value 50 lands at 210 - 100 = 110.
		double Y(double v) => plot.Bottom - (v - min) / (max - min) * plot.Height;
		for (int i = 0; i < ticks.Length; i++)
		{
			// Rounding and adding half a pixel centres the 1-pixel line on a pixel row, so it
			// stays sharp.
			double py = Math.Round(Y(ticks[i])) + 0.5;
			// The zero line uses the stronger axis pen, so the baseline stands out from the grid.
			context.DrawLine(ticks[i] == 0 ? theme.Axis : theme.Grid, new Point(plot.Left, py), new Point(plot.Right, py));
			FormattedText label = Format(yTicks[i], Regular, theme.Muted);
			context.DrawText(label, new Point(plot.Left - 8 - label.Width, py - label.Height / 2));
		}

		// Category positions are spread evenly; other positions follow their X values.
		bool categorical = data.XKind == ChartAxisKind.Category;
		double xMin = 0, xMax = 1;
		double[] xTicks = Array.Empty<double>();
		if (!categorical)
		{
			xMin = data.X.Min();
			xMax = data.X.Max();
			// Aims for about one tick per 100 pixels, at least two: a 550-pixel plot asks for 5.
			int tickCount = Math.Max(2, (int)(plot.Width / 100));
			if (data.XKind == ChartAxisKind.Date)
			{
				// Dates keep their own range with a small margin on both sides.
				double margin = Math.Max(0.5, (xMax - xMin) * 0.03);
				xTicks = ChartData.DateTicks(xMin, xMax, tickCount);
				xMin -= margin;
				xMax += margin;
			}
			else
			{
				// Numeric x values snap to round ticks the same way as the y axis.
				xTicks = ChartData.NiceTicks(xMin, xMax, tickCount);
				xMin = xTicks[0];
				xMax = xTicks[^1];
			}
		}
		// Max(1, ...) avoids dividing by zero. Bars and category labels always use these equal
		// bands.
		double band = plot.Width / Math.Max(1, data.Count);
		// With a band of 50, category 2 is centred at plot.Left + 125. Other axes map X linearly
		// between xMin and xMax.
		double X(int i) => categorical ? plot.Left + band * (i + 0.5) : plot.Left + (data.X[i] - xMin) / (xMax - xMin) * plot.Width;

		context.DrawLine(theme.Axis, new Point(plot.Left, plot.Bottom + 0.5), new Point(plot.Right, plot.Bottom + 0.5));
		if (categorical)
		{
			DrawCategoryLabels(context, data, theme, plot, band);
		}
		else
		{
			foreach (double tick in xTicks)
			{
				double px = plot.Left + (tick - xMin) / (xMax - xMin) * plot.Width;
				context.DrawLine(theme.Grid, new Point(px, plot.Top), new Point(px, plot.Bottom));
				// Labels are clamped horizontally so the outer ones stay inside the control.
				FormattedText label = Format(AxisText(data, tick, xTicks), Regular, theme.Muted);
				context.DrawText(label, new Point(Math.Clamp(px - label.Width / 2, 2, bounds.Width - label.Width - 4), plot.Bottom + 6));
			}
		}

		FormattedText xTitle = Format(data.XTitle, Regular, theme.Muted);
		context.DrawText(xTitle, new Point(plot.Left + (plot.Width - xTitle.Width) / 2, plot.Bottom + 24));

		// Hit-testing needs the finished plot rectangle and the X mapping, so it runs after
		// layout.
		int hover = Hover(data, plot, X, categorical, band);
		switch (data.Kind)
		{
			case ChartKind.Bar:
				DrawBars(context, data, theme, plot, band, Y, hover);
				break;
			case ChartKind.Line:
				DrawLines(context, data, theme, plot, X, Y, hover);
				break;
			default:
				DrawScatter(context, data, theme, X, Y, hover);
				break;
		}

		if (hover >= 0)
		{
			// The first line is the point's label and has no swatch. DrawTooltip sets it in bold.
			var lines = new List<(string Text, Color? Color)> { (data.Labels[hover], null) };
			for (int s = 0; s < data.Series.Count; s++)
			{
				double value = data.Series[s].Values[hover];
				lines.Add((data.Series[s].Name + ": " + (double.IsNaN(value) ? "NULL" : value.ToString("#,##0.####", CultureInfo.CurrentCulture)), theme.Colors[s]));
			}

			// hover is only non-negative when _pointer was set, so the null-forgiving access holds
			// here.
			DrawTooltip(context, theme, bounds, _pointer!.Value, lines);
		}
	}

	private int Hover(ChartData data, Rect plot, Func<int, double> x, bool categorical, double band)
	{
		// The plot is widened by 6 pixels, so points on the edges can still be picked.
		if (_pointer is not { } at || !plot.Inflate(6).Contains(at) || data.Count == 0)
			return -1;
		if (categorical)
			return Math.Clamp((int)((at.X - plot.Left) / band), 0, data.Count - 1);

		int best = -1;
		double distance = double.MaxValue;
		for (int i = 0; i < data.Count; i++)
		{
			// Only horizontal distance counts, and the strict comparison keeps the earlier index
			// on a tie.
			double d = Math.Abs(x(i) - at.X);
			if (d < distance)
			{
				distance = d;
				best = i;
			}
		}
		// A pointer more than 24 pixels from every point selects nothing.
		return distance <= 24 ? best : -1;
	}

	private static void DrawCategoryLabels(DrawingContext context, ChartData data, Palette theme, Rect plot, double band)
	{
		double widest = 0;
		FormattedText[] texts = new FormattedText[data.Count];
		for (int i = 0; i < data.Count; i++)
		{
			texts[i] = Format(Shorten(data.Labels[i], 18), Regular, theme.Muted);
			widest = Math.Max(widest, texts[i].Width);
		}

		// Skips labels so none overlap: with the widest label at 70 and band 20, step = ceil(80 /
		// 20) = 4, so every fourth label is drawn.
		int step = Math.Max(1, (int)Math.Ceiling((widest + 10) / band));
		for (int i = 0; i < data.Count; i += step)
		{
			double center = plot.Left + band * (i + 0.5);
			context.DrawText(texts[i], new Point(center - texts[i].Width / 2, plot.Bottom + 6));
		}
	}

	private static void DrawBars(DrawingContext context, ChartData data, Palette theme, Rect plot, double band, Func<double, double> y, int hover)
	{
		if (hover >= 0)
			context.FillRectangle(new SolidColorBrush(theme.Muted.Color, 0.12), new Rect(plot.Left + band * hover, plot.Top, band, plot.Height));

		int count = data.Series.Count;
		// The bar group fills 80% of the band and is centred in it.
		double group = band * 0.8;
		// Grouped bars are coloured by series, so the legend maps directly onto the chart.
		double gap = count > 1 && group / count > 6 ? 2 : 0;
		// With band 50 and two series, group is 40, each share 20 exceeds 6, gap is 2 and each bar
		// is (40 - 2) / 2 = 19 wide.
		double width = Math.Max(1, (group - gap * (count - 1)) / count);
		double zero = y(0);
		for (int i = 0; i < data.Count; i++)
		{
			double start = plot.Left + band * i + (band - group) / 2;
			for (int s = 0; s < count; s++)
			{
				double value = data.Series[s].Values[i];
				// NULL and zero values draw nothing, so no 1-pixel stubs appear.
				if (double.IsNaN(value) || value == 0)
					continue;

				double x = start + s * (width + gap);
				// Covers both signs: the top edge is the baseline for negative values and the
				// value for positive ones.
				double top = Math.Min(zero, y(value));
				double height = Math.Max(1, Math.Abs(y(value) - zero));
				var brush = new SolidColorBrush(theme.Colors[s]);
				// The radius is capped at half the width and at the height, so the arcs never
				// cross.
				double radius = Math.Min(4, Math.Min(width / 2, height));
				context.DrawGeometry(brush, null, BarGeometry(new Rect(x, top, width, height), radius, value > 0));
			}
		}
	}

	// Rounded away from the baseline, square against it.
	private static StreamGeometry BarGeometry(Rect r, double radius, bool up)
	{
		// Draws one closed, filled figure. The upward case starts at the bottom-left and runs
		// clockwise over the rounded top.
		var geometry = new StreamGeometry();
		using StreamGeometryContext ctx = geometry.Open();
		var corner = new Size(radius, radius);
		if (up)
		{
			ctx.BeginFigure(new Point(r.Left, r.Bottom), true);
			ctx.LineTo(new Point(r.Left, r.Top + radius));
			ctx.ArcTo(new Point(r.Left + radius, r.Top), corner, 0, false, SweepDirection.Clockwise);
			ctx.LineTo(new Point(r.Right - radius, r.Top));
			ctx.ArcTo(new Point(r.Right, r.Top + radius), corner, 0, false, SweepDirection.Clockwise);
			ctx.LineTo(new Point(r.Right, r.Bottom));
		}
		else
		{
			ctx.BeginFigure(new Point(r.Left, r.Top), true);
			ctx.LineTo(new Point(r.Right, r.Top));
			ctx.LineTo(new Point(r.Right, r.Bottom - radius));
			ctx.ArcTo(new Point(r.Right - radius, r.Bottom), corner, 0, false, SweepDirection.Clockwise);
			ctx.LineTo(new Point(r.Left + radius, r.Bottom));
			ctx.ArcTo(new Point(r.Left, r.Bottom - radius), corner, 0, false, SweepDirection.Clockwise);
		}
		ctx.EndFigure(true);
		return geometry;
	}

	private static void DrawLines(DrawingContext context, ChartData data, Palette theme, Rect plot, Func<int, double> x, Func<double, double> y, int hover)
	{
		if (hover >= 0)
			context.DrawLine(theme.Axis, new Point(x(hover), plot.Top), new Point(x(hover), plot.Bottom));

		const double radius = 3.5;
		// Dense series skip markers and show only the hovered one.
		bool markPoints = data.Count <= 60;
		for (int s = 0; s < data.Series.Count; s++)
		{
			Color color = theme.Colors[s];
			var pen = new Pen(new SolidColorBrush(color), 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
			double[] values = data.Series[s].Values;
			var geometry = new StreamGeometry();
			using (StreamGeometryContext ctx = geometry.Open())
			{
				bool started = false;
				for (int i = 0; i < values.Length; i++)
				{
					// A NULL ends the current figure, so a missing value leaves a gap and is not
					// bridged.
					if (double.IsNaN(values[i]))
					{
						if (started) ctx.EndFigure(false);
						started = false;
						continue;
					}

					var point = new Point(x(i), y(values[i]));
					if (!started)
					{
						// Figures stay open and unfilled, so only the stroke is drawn.
						ctx.BeginFigure(point, false);
						started = true;
					}
					else
					{
						ctx.LineTo(point);
					}
				}
				if (started) ctx.EndFigure(false);
			}
			context.DrawGeometry(null, pen, geometry);

			for (int i = 0; i < values.Length; i++)
			{
				if (double.IsNaN(values[i]))
					continue;
				if (!markPoints && i != hover)
					continue;
				// The hovered point gets a dot 1.5 pixels larger.
				DrawDot(context, theme, color, new Point(x(i), y(values[i])), i == hover ? radius + 1.5 : radius);
			}
		}
	}

	private static void DrawScatter(DrawingContext context, ChartData data, Palette theme, Func<int, double> x, Func<double, double> y, int hover)
	{
		for (int s = 0; s < data.Series.Count; s++)
		{
			double[] values = data.Series[s].Values;
			for (int i = 0; i < values.Length; i++)
			{
				if (double.IsNaN(values[i]))
					continue;
				// Every series gets a dot at the hovered index, drawn larger.
				DrawDot(context, theme, theme.Colors[s], new Point(x(i), y(values[i])), i == hover ? 6 : 4);
			}
		}
	}

	private static void DrawDot(DrawingContext context, Palette theme, Color color, Point center, double radius)
	{
		// The outline in the surface colour separates dots that overlap.
		context.DrawEllipse(new SolidColorBrush(color), new Pen(theme.Surface, 2), center, radius, radius);
	}

	private void DrawPie(DrawingContext context, ChartData data, Palette theme, Rect bounds)
	{
		// A pie uses only the first series.
		double[] values = data.Series[0].Values;
		double total = values.Sum();
		var labels = new string[data.Count];
		for (int i = 0; i < data.Count; i++)
			labels[i] = Shorten(data.Labels[i], 28) + "  " + (values[i] / total).ToString("P1", CultureInfo.CurrentCulture);

		// The legend takes at most 45% of the width, and the pie gets what is left.
		double legend = Math.Min(bounds.Width * 0.45, labels.Max(l => Measure(l, Regular).Width) + FontSize * 2);
		// The radius fits both the leftover width and the height minus 32, and is never below 20.
		double radius = Math.Max(20, Math.Min((bounds.Width - legend - FontSize * 4) / 2, (bounds.Height - 32) / 2));
		var center = new Point(16 + radius, bounds.Height / 2);

		int hover = -1;
		if (_pointer is { } at)
		{
			double dx = at.X - center.X, dy = at.Y - center.Y;
			if (dx * dx + dy * dy <= radius * radius)
			{
				// Slices run clockwise from the top, matching how they are drawn below.
				double angle = (Math.Atan2(dy, dx) + Math.PI / 2 + 2 * Math.PI) % (2 * Math.PI);
				double start = 0;
				for (int i = 0; i < values.Length; i++)
				{
					// Cumulative end angles: the first slice whose end reaches the pointer angle
					// is the hovered one.
					start += values[i] / total * 2 * Math.PI;
					if (angle <= start)
					{
						hover = i;
						break;
					}
				}
			}
		}

		// Drawing starts at the top, to match the hit-test above.
		double angleStart = -Math.PI / 2;
		var border = new Pen(theme.Surface, 2);
		for (int i = 0; i < values.Length; i++)
		{
			double sweep = values[i] / total * 2 * Math.PI;
			double slice = i == hover ? radius + 4 : radius;
			var brush = new SolidColorBrush(SliceColor(data, theme, i));
			if (values.Length == 1)
			{
				// A single slice is drawn as a full circle, since an arc back to its own start
				// point would be empty.
				context.DrawEllipse(brush, null, center, slice, slice);
			}
			else
			{
				var geometry = new StreamGeometry();
				using (StreamGeometryContext ctx = geometry.Open())
				{
					ctx.BeginFigure(center, true);
					ctx.LineTo(new Point(center.X + slice * Math.Cos(angleStart), center.Y + slice * Math.Sin(angleStart)));
					double angleEnd = angleStart + sweep;
					// The large-arc flag is needed once a slice covers more than half the circle.
					ctx.ArcTo(new Point(center.X + slice * Math.Cos(angleEnd), center.Y + slice * Math.Sin(angleEnd)), new Size(slice, slice), 0, sweep > Math.PI, SweepDirection.Clockwise);
					ctx.EndFigure(true);
				}
				context.DrawGeometry(brush, border, geometry);
			}
			angleStart += sweep;
		}

		// The 22-pixel rows are centred on the pie, but never start above FontSize.
		double legendTop = Math.Max(FontSize, center.Y - data.Count * 22 / 2.0);
		double legendLeft = center.X + radius + 32;
		for (int i = 0; i < data.Count; i++)
		{
			context.DrawRectangle(new SolidColorBrush(SliceColor(data, theme, i)), null,
				new Rect(legendLeft, legendTop + 3, FontSize, FontSize), 3, 3);
			context.DrawText(Format(labels[i], i == hover ? Bold : Regular, theme.Text), new Point(legendLeft + FontSize + 6, legendTop));
			legendTop += 22;
		}

		if (hover >= 0)
		{
			DrawTooltip(context, theme, bounds, _pointer!.Value, new List<(string, Color?)>
			{
				(data.Labels[hover], null),
				(data.Series[0].Name + ": " + values[hover].ToString("#,##0.####", CultureInfo.CurrentCulture), SliceColor(data, theme, hover))
			});
		}
	}

	private static double DrawLegend(DrawingContext context, string[] names, Palette theme, Point origin, double width)
	{
		double left = origin.X, top = origin.Y;
		for (int i = 0; i < names.Length; i++)
		{
			FormattedText text = Format(Shorten(names[i], 30), Regular, theme.Text);
			double itemWidth = FontSize + 6 + text.Width + 16;
			// An item wraps to a new row when it would overflow, but the first item on a row never
			// wraps.
			if (left > origin.X && left + itemWidth > origin.X + width)
			{
				left = origin.X;
				top += 20;
			}
			context.DrawRectangle(new SolidColorBrush(theme.Colors[i]), null, new Rect(left, top + 3, FontSize, FontSize), 3, 3);
			context.DrawText(text, new Point(left + FontSize + 6, top));
			left += itemWidth;
		}
		// One row returns 18 and two rows return 38, which is the height the caller reserves.
		return top - origin.Y + 18;
	}

	private static void DrawTooltip(DrawingContext context, Palette theme, Rect bounds, Point at, IReadOnlyList<(string Text, Color? Color)> lines)
	{
		FormattedText[] texts = lines.Select((l, i) => Format(Shorten(l.Text, 60), i == 0 ? Bold : Regular, theme.Text)).ToArray();
		// The extra 36 pixels cover the swatch and the padding.
		double width = texts.Max(t => t.Width) + 20 + 16;
		int height = texts.Length * 18 + 12;
		// The box sits 14 pixels right of the pointer and flips to the left side if it would pass
		// the right edge.
		double left = at.X + 14 + width > bounds.Width ? at.X - 14 - width : at.X + 14;
		// The box is centred on the pointer vertically and clamped 2 pixels inside the control.
		double top = Math.Clamp(at.Y - height / 2, 2, Math.Max(2, bounds.Height - height - 2));
		// Max(2, ...) stops a flipped box from leaving through the left edge.
		var box = new Rect(Math.Max(2, left), top, width, height);
		context.DrawRectangle(theme.Surface, theme.Axis, box, 6, 6);
		for (int i = 0; i < texts.Length; i++)
		{
			var p = new Point(box.Left + 8, box.Top + 6 + i * 18);
			if (lines[i].Color is { } color)
				context.DrawRectangle(new SolidColorBrush(color), null, new Rect(p.X, p.Y + 3, FontSize - 2, FontSize - 2), 2, 2);
			context.DrawText(texts[i], new Point(p.X + (lines[i].Color == null ? 0 : FontSize + 4), p.Y));
		}
	}

	private static Color SliceColor(ChartData data, Palette theme, int index)
	{
		// The grouped "Other" slice is neutral, not another data colour.
		return index == ChartData.MaxPieSlices - 1 && data.Count == ChartData.MaxPieSlices && data.Labels[index] == Strings.ChartOthers
			? (theme.Colors == DarkPalette ? Color.Parse("#6b6b6b") : Color.Parse("#a3a3a3"))
			: theme.Colors[index % theme.Colors.Length];
	}

	static string AxisText(ChartData data, double value, double[] ticks)
	{
		if (data.XKind == ChartAxisKind.Date)
		{
			// Tick values on a date axis are OLE Automation dates.
			DateTime date = DateTime.FromOADate(value);
			// From a monthly tick spacing upwards the month is enough; below that each tick shows the date.
			return ticks.Length > 1 && ticks[1] - ticks[0] >= 28
				? date.ToString("MMM yyyy", CultureInfo.CurrentCulture)
				: date.ToString("d", CultureInfo.CurrentCulture);
		}
		return ChartData.FormatNumber(value);
	}

	/// <summary>
	/// Keeps max - 1 characters and adds an ellipsis, so a 20-character label with max 18 becomes
	/// 17 characters plus "…".
	/// </summary>
	private static string Shorten(string text, int max) => text.Length > max ? text[..(max - 1)] + "…" : text;

	private static FormattedText Format(string text, Typeface typeface, IBrush brush)
		=> new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, brush);

	/// <summary>
	/// The brush does not change the size, so any brush works for measuring.
	/// </summary>
	private static FormattedText Measure(string text, Typeface typeface) => Format(text, typeface, Brushes.Black);
}
