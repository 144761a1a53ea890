/*
 * Draws a circular progress ring. A faint full circle is drawn as the track, then a gradient arc
 * runs clockwise from the top for the fraction of the circle given by Value. An optional soft glow
 * sits under the arc and an optional dot marks its leading end. Every property is registered with
 * AffectsRender, so setting any of them schedules a new OnRender pass. OnRender derives thickness,
 * centre and radius from the actual size and passes start and end angles to BuildArc, which uses
 * PointOnCircle to turn degrees into points.
 */
using System.Windows;
using System.Windows.Media;

namespace TimeTrackAI.Controls;

public sealed class RingControl : FrameworkElement
{
    /// <summary>
    /// CoerceValue clamps Value into 0..1, so a binding may pass any number; for example, 1.4 is
    /// stored as 1.0 and -0.2 as 0.0.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingControl),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, null, CoerceValue));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingControl),
            new FrameworkPropertyMetadata(7.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StartColorProperty =
        DependencyProperty.Register(nameof(StartColor), typeof(Color), typeof(RingControl),
            new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#FFFFFF")!, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EndColorProperty =
        DependencyProperty.Register(nameof(EndColor), typeof(Color), typeof(RingControl),
            new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#C9C9C9")!, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackColorProperty =
        DependencyProperty.Register(nameof(TrackColor), typeof(Color), typeof(RingControl),
            new FrameworkPropertyMetadata(Color.FromArgb(24, 255, 255, 255), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowDotProperty =
        DependencyProperty.Register(nameof(ShowDot), typeof(bool), typeof(RingControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGlowProperty =
        DependencyProperty.Register(nameof(ShowGlow), typeof(bool), typeof(RingControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Color StartColor { get => (Color)GetValue(StartColorProperty); set => SetValue(StartColorProperty, value); }
    public Color EndColor { get => (Color)GetValue(EndColorProperty); set => SetValue(EndColorProperty, value); }
    public Color TrackColor { get => (Color)GetValue(TrackColorProperty); set => SetValue(TrackColorProperty, value); }
    public bool ShowDot { get => (bool)GetValue(ShowDotProperty); set => SetValue(ShowDotProperty, value); }
    public bool ShowGlow { get => (bool)GetValue(ShowGlowProperty); set => SetValue(ShowGlowProperty, value); }

    private static object CoerceValue(DependencyObject d, object baseValue) =>
        Math.Clamp((double)baseValue, 0.0, 1.0);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The shorter side is used so the ring stays circular inside a non-square box; at 2 px or
        // less there is no room to draw.
        var min = Math.Min(ActualWidth, ActualHeight);
        if (min <= 2) return;

        // Thickness is capped at one pixel under half the short side; with min 20 and Thickness
        // 30, the stroke becomes 9.
        var thickness = Math.Min(Thickness, (min / 2.0) - 1);
        var center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
        // The radius is measured to the stroke's centre line, so half the stroke plus a 2 px
        // margin is subtracted to keep it inside the bounds; with min 60 and thickness 7, the
        // radius is 30 - 3.5 - 2 = 24.5.
        var radius = Math.Max(0, (min / 2.0) - (thickness / 2.0) - 2);

        var track = new SolidColorBrush(TrackColor);
        track.Freeze();
        var trackPen = new Pen(track, thickness);
        dc.DrawEllipse(null, trackPen, center, radius, radius);

        // 359.9 rather than 360 keeps the start and end points of a full ring apart, because an
        // arc between two identical points draws nothing; sweeps under 0.4 degrees stop after the
        // track.
        var sweep = Value * 359.9;
        if (sweep < 0.4) return;

        // -90 degrees is straight up, because screen Y grows downward, so the arc starts at twelve
        // o'clock.
        double start = -90, end = -90 + sweep;
        var geometry = BuildArc(center, radius, start, end);

        // The gradient maps diagonally across the arc geometry's bounding box, not along the
        // stroke.
        var brush = new LinearGradientBrush(StartColor, EndColor, new Point(0, 0), new Point(1, 1));
        brush.Freeze();

        // The glow is drawn first, with a pen 9 px wider (4.5 px per side) in a translucent end
        // colour, so the main stroke sits on top; it is skipped at Value 0.02 or below.
        if (ShowGlow && Value > 0.02)
        {
            var glowBrush = new SolidColorBrush(Color.FromArgb(34, EndColor.R, EndColor.G, EndColor.B));
            glowBrush.Freeze();
            var glow = new Pen(glowBrush, thickness + 9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, glow, geometry);
        }

        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, pen, geometry);

        // The dot has a translucent halo of radius 0.72 × thickness and a white core of 0.31 ×
        // thickness; with thickness 7, those are about 5.0 and 2.2 px.
        if (ShowDot)
        {
            var p = PointOnCircle(center, radius, end);
            var outer = new SolidColorBrush(Color.FromArgb(58, 255, 255, 255));
            outer.Freeze();
            dc.DrawEllipse(outer, null, p, thickness * 0.72, thickness * 0.72);
            dc.DrawEllipse(Brushes.White, null, p, thickness * 0.31, thickness * 0.31);
        }
    }

    private static StreamGeometry BuildArc(Point center, double radius, double startDegrees, double endDegrees)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var start = PointOnCircle(center, radius, startDegrees);
            var end = PointOnCircle(center, radius, endDegrees);
            ctx.BeginFigure(start, false, false);
            // The large-arc flag is set when the sweep exceeds 180 degrees; without it, a
            // 270-degree sweep would be drawn the short way, as 90 degrees.
            ctx.ArcTo(end, new Size(radius, radius), 0, endDegrees - startDegrees > 180, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// 0 degrees lies to the right of centre, and angles increase clockwise on screen because Y
    /// points down.
    /// </summary>
    private static Point PointOnCircle(Point center, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }
}
