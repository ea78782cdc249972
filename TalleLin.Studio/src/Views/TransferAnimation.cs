/*
 * Draws a fixed 640×190 transfer scene (file icon, wire, server box, badge and captions) scaled to
 * fit the control, and animates it while the state is Running. A DispatcherTimer advances a shared
 * phase value about 30 times a second and asks for a redraw. Render reads that phase, and
 * DrawFile, DrawWire and DrawServer derive the ring, packet, dash and LED motion from it.
 * UpdateTimer starts the timer only while the control is running, visible and attached, and stops
 * it otherwise.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class TransferAnimation : Control
{
    public static readonly StyledProperty<TransferState> StateProperty =
        AvaloniaProperty.Register<TransferAnimation, TransferState>(nameof(State));
    public static readonly StyledProperty<string?> FileNameProperty =
        AvaloniaProperty.Register<TransferAnimation, string?>(nameof(FileName));
    public static readonly StyledProperty<string?> FileCaptionProperty =
        AvaloniaProperty.Register<TransferAnimation, string?>(nameof(FileCaption));
    public static readonly StyledProperty<string?> ServerNameProperty =
        AvaloniaProperty.Register<TransferAnimation, string?>(nameof(ServerName));
    public static readonly StyledProperty<string?> ServerHostProperty =
        AvaloniaProperty.Register<TransferAnimation, string?>(nameof(ServerHost));
    public static readonly StyledProperty<string?> StatusProperty =
        AvaloniaProperty.Register<TransferAnimation, string?>(nameof(Status));

    /// <summary>
    /// All drawing coordinates below are in this design space; Render maps it onto the real bounds
    /// with one uniform scale.
    /// </summary>
    private const double DesignWidth = 640;
    private const double DesignHeight = 190;
    private const int Packets = 6;
    /// <summary>
    /// Control points of the cubic wire; they must stay above Wire, because static readonly fields
    /// initialise in textual order and MakeWire reads them. At t=0.5 this cubic passes through
    /// (320,85), where the status badge is drawn.
    /// </summary>
    private static readonly Point P0 = new(150, 85);
    private static readonly Point P1 = new(250, 30);
    private static readonly Point P2 = new(390, 140);
    private static readonly Point P3 = new(490, 85);
    private static readonly Geometry Wire = MakeWire();
    /// <summary>
    /// WireLeft and WireRight leave the middle fraction 0.43–0.57 of the path undrawn, so the badge
    /// is not crossed by the line.
    /// </summary>
    private static readonly Geometry WireLeft = MakeWire(0, 0.43);
    private static readonly Geometry WireRight = MakeWire(0.57, 1);
    private static readonly Geometry FileBody = Geometry.Parse("M84 45 h38 l14 14 v62 h-52 z");
    private static readonly Geometry FileFold = Geometry.Parse("M122 45 v14 h14");
    private static readonly Geometry Cylinder = Geometry.Parse("M96 78 v22 a14 5 0 0 0 28 0 v-22 M96 89 a14 5 0 0 0 28 0");
    private static readonly Geometry ServerLines = Geometry.Parse("M508 66 h44 M508 94 h44");
    private static readonly Geometry Cross = Geometry.Parse("M313 78 l14 14 M327 78 l-14 14");
    private static readonly Geometry Check = Geometry.Parse("M312 85 l6 6 l11 -12");
    private static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#E5484D"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#D98E04"));
    private static readonly IBrush Success = new SolidColorBrush(Color.Parse("#2E9E44"));
    /// <summary>
    /// 33 ms gives roughly 30 ticks per second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private double _phase;

    static TransferAnimation() { AffectsRender<TransferAnimation>(StateProperty, FileNameProperty, FileCaptionProperty, ServerNameProperty, ServerHostProperty, StatusProperty); }

    /// <summary>
    /// Each tick adds 0.012, so the phase grows about 0.36 per second. It wraps at 1000 because
    /// 1000×0.7, 1000×0.9 and 1000×12 are whole numbers and 9000π is an even multiple of π, so
    /// every derived cycle is at the same point after the wrap and the motion shows no jump.
    /// </summary>
    public TransferAnimation() => _timer.Tick += (_, _) => { _phase = (_phase + 0.012) % 1000; InvalidateVisual(); };
    public TransferState State { get => GetValue(StateProperty); set => SetValue(StateProperty, value); }
    public string? FileName { get => GetValue(FileNameProperty); set => SetValue(FileNameProperty, value); }
    public string? FileCaption { get => GetValue(FileCaptionProperty); set => SetValue(FileCaptionProperty, value); }
    public string? ServerName { get => GetValue(ServerNameProperty); set => SetValue(ServerNameProperty, value); }
    public string? ServerHost { get => GetValue(ServerHostProperty); set => SetValue(ServerHostProperty, value); }
    public string? Status { get => GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

    /// <summary>
    /// Width is capped at the design width and height follows the 640:190 ratio; for example, 320
    /// available gives 320×95, and infinite width gives 640×190.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? DesignWidth : Math.Min(availableSize.Width, DesignWidth);
        return new(width, width * DesignHeight / DesignWidth);
    }
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); UpdateTimer(); }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { _timer.Stop(); base.OnDetachedFromVisualTree(e); }
    /// <summary>
    /// A change to IsVisible or State can start or stop the timer; other properties only re-render
    /// through AffectsRender.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) { base.OnPropertyChanged(change); if (change.Property == StateProperty || change.Property == IsVisibleProperty) UpdateTimer(); }

    public override void Render(DrawingContext context)
    {
        // Taking the smaller axis keeps the aspect ratio, and the leftover space is split evenly
        // by origin. For example, 800×190 bounds give scale 1 and origin (80,0). A zero-sized
        // control skips drawing.
        var scale = Math.Min(Bounds.Width / DesignWidth, Bounds.Height / DesignHeight);
        if (scale <= 0) return;
        var origin = new Point((Bounds.Width - DesignWidth * scale) / 2, (Bounds.Height - DesignHeight * scale) / 2);
        // Scale is applied before translation, so origin is in device pixels, not design units.
        using var _ = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(origin.X, origin.Y));
        // Both theme brushes fall back to fixed brushes when the resource is missing or is not a
        // brush.
        var accent = this.TryFindResource("Skin.Accent", ActualThemeVariant, out var accentValue) && accentValue is IBrush foundAccent ? foundAccent : Brushes.DodgerBlue;
        var text = GetValue(TextElement.ForegroundProperty) ?? Brushes.Gray;
        var panel = this.TryFindResource("Skin.Panel", ActualThemeVariant, out var panelValue) && panelValue is IBrush foundPanel ? foundPanel : Brushes.Transparent;
        var state = State;
        var running = state == TransferState.Running;
        DrawFile(context, accent, text, panel, running);
        DrawWire(context, accent, text, panel, state);
        DrawServer(context, text, panel, state);
        DrawText(context, FileName, 110, 148, 14, text, true);
        DrawText(context, FileCaption, 110, 168, 12, text, false, .65);
        DrawText(context, ServerName, 530, 148, 14, text, true);
        DrawText(context, ServerHost, 530, 168, 12, text, false, .65);
        var statusBrush = state switch { TransferState.Failed => Danger, TransferState.Cancelled => Warning, TransferState.Done => Success, _ => text };
        // While running, the status is normal weight at 75% opacity; any final state shows it bold
        // and fully opaque in its state colour.
        DrawText(context, Status, 320, 172, 12, statusBrush, state != TransferState.Running, state == TransferState.Running ? .75 : 1);
    }

    private void DrawFile(DrawingContext context, IBrush accent, IBrush text, IBrush panel, bool running)
    {
        if (running)
        {
            // The ring grows from radius 30 to 46 and fades as it grows. At phase 0.5, ring is
            // 0.35, radius is 35.6 and opacity is 0.39.
            var ring = (_phase * .7) % 1;
            using (context.PushOpacity(.6 * (1 - ring))) context.DrawEllipse(null, new Pen(accent, 2), new(110, 85), 30 + 16 * ring, 30 + 16 * ring);
        }
        var pen = new Pen(accent, 2.5);
        context.DrawGeometry(panel, pen, FileBody);
        context.DrawGeometry(null, pen, FileFold);
        context.DrawEllipse(null, new Pen(accent, 2), new(110, 78), 14, 5);
        context.DrawGeometry(null, new Pen(accent, 2), Cylinder);
    }

    private void DrawWire(DrawingContext context, IBrush accent, IBrush text, IBrush panel, TransferState state)
    {
        switch (state)
        {
            case TransferState.Running:
                using (context.PushOpacity(.35)) context.DrawGeometry(null, new Pen(text, 3), Wire);
                // The dash pattern is 3 on and 3 off, so the offset only needs a range of one
                // period of 6. C# % keeps the sign of the negative left side, so the offset runs
                // from 0 down towards -6 and the dashes march along.
                context.DrawGeometry(null, new Pen(accent, 2, new DashStyle(new[] { 3d, 3 }, -_phase * 12 % 6)), Wire);
                for (var i = 0; i < Packets; i++)
                {
                    // The six packets are spaced 1/6 apart along the path and all move at the same
                    // speed.
                    var p = (_phase * .9 + i / (double)Packets) % 1;
                    // Packets fade in over the first 8% of the path and out over the last 8%;
                    // p=0.04 gives opacity 0.5.
                    var opacity = p < .08 ? p / .08 : p > .92 ? (1 - p) / .08 : 1;
                    var point = PointAt(p);
                    using (context.PushOpacity(opacity)) context.DrawRectangle(accent, null, new Rect(point.X - 7, point.Y - 5, 14, 10), 2, 2);
                }
                break;
            case TransferState.Failed:
            case TransferState.Cancelled:
                // Failed and Cancelled share one drawing and differ only in colour.
                var stopColor = state == TransferState.Failed ? Danger : Warning;
                var stop = new Pen(stopColor, 3, new DashStyle(new[] { 1d, 2.5 }, 0));
                context.DrawGeometry(null, stop, WireLeft);
                context.DrawGeometry(null, stop, WireRight);
                context.DrawEllipse(null, new Pen(stopColor, 2.5), new(320, 85), 14, 14);
                context.DrawGeometry(null, new Pen(stopColor, 2.5, null, PenLineCap.Round), Cross);
                break;
            case TransferState.Done:
                context.DrawGeometry(null, new Pen(accent, 3), WireLeft);
                context.DrawGeometry(null, new Pen(accent, 3), WireRight);
                context.DrawEllipse(null, new Pen(Success, 2.5), new(320, 85), 14, 14);
                context.DrawGeometry(null, new Pen(Success, 2.5, null, PenLineCap.Round, PenLineJoin.Round), Check);
                break;
            // Any other state, including an idle one, shows only the faint wire with no badge.
            default:
                using (context.PushOpacity(.35)) context.DrawGeometry(null, new Pen(text, 3), Wire);
                break;
        }
    }

    private void DrawServer(DrawingContext context, IBrush text, IBrush panel, TransferState state)
    {
        using (context.PushOpacity(.75))
        {
            var pen = new Pen(text, 2.5);
            context.DrawRectangle(panel, pen, new Rect(500, 38, 60, 94), 6, 6);
            context.DrawGeometry(null, new Pen(text, 1.5), ServerLines);
            var slot = new Pen(text, 3, null, PenLineCap.Round);
            for (var i = 0; i < 3; i++) context.DrawLine(slot, new(514, 52 + 28 * i), new(532, 52 + 28 * i));
        }
        // The LEDs stay green for every state except Failed and Cancelled.
        var ledBrush = state switch { TransferState.Failed => Danger, TransferState.Cancelled => Warning, _ => Success };
        for (var i = 0; i < 3; i++)
        {
            // When running, each LED pulses between 0.35 and 1 opacity, and each one lags the one
            // above by 0.6 in the sine argument, so the pulse ripples downward. One full pulse
            // takes about 0.22 of phase, roughly 0.6 s. In other states the LEDs hold steady at
            // 0.9.
            var opacity = state == TransferState.Running ? .35 + .65 * (.5 + .5 * Math.Sin((_phase * 9 - i * .6) * Math.PI)) : .9;
            using (context.PushOpacity(opacity)) context.DrawEllipse(ledBrush, null, new(544, 52 + 28 * i), 3.5, 3.5);
        }
    }

    private static void DrawText(DrawingContext context, string? value, double centerX, double top, double size, IBrush brush, bool bold, double opacity = 1)
    {
        // Null or empty captions draw nothing, so unset properties leave their area blank.
        if (string.IsNullOrEmpty(value)) return;
        var typeface = new Typeface(FontFamily.Default, weight: bold ? FontWeight.SemiBold : FontWeight.Normal);
        var formatted = new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush)
        { MaxTextWidth = 220, Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        using var _ = context.PushOpacity(opacity);
        // centerX is the horizontal centre of the text; top is its top edge, not its baseline.
        context.DrawText(formatted, new(centerX - formatted.Width / 2, top));
    }

    /// <summary>
    /// This is the exact cubic curve, used where the whole wire is drawn.
    /// </summary>
    private static Geometry MakeWire()
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        ctx.BeginFigure(P0, false);
        ctx.CubicBezierTo(P1, P2, P3);
        ctx.EndFigure(false);
        return g;
    }

    private static Geometry MakeWire(double from, double to)
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        ctx.BeginFigure(PointAt(from), false);
        // The segment is approximated by 40 straight pieces sampled evenly between the from and to
        // fractions through PointAt.
        for (var i = 1; i <= 40; i++) ctx.LineTo(PointAt(from + (to - from) * i / 40));
        ctx.EndFigure(false);
        return g;
    }

    /// <summary>The point at fraction t (0–1) of the cubic wire P0..P3.</summary>
    private static Point PointAt(double t)
    {
        var u = 1 - t;
        return P0 * (u * u * u) + P1 * (3 * u * u * t) + P2 * (3 * u * t * t) + P3 * (t * t * t);
    }

    private void UpdateTimer()
    {
        // VisualRoot is null while the control is detached, which keeps a hidden or removed
        // control from ticking.
        if (State == TransferState.Running && IsVisible && VisualRoot is not null) _timer.Start();
        else _timer.Stop();
    }
}
