/*
 * Draws a small line chart of Values with a smoothed curve, an optional gradient fill under it and
 * a marker on the last point. OnRender maps each value to a point, with evenly spaced x and y
 * scaled against the largest value. It then passes those points to BuildSmoothPath twice: open for
 * the stroke, and closed down to a baseline for the fill. Assigning a new Values collection
 * triggers a redraw, but the property system does not observe changes made inside an existing
 * collection.
 */
using System.Windows;
using System.Windows.Media;

namespace TimeTrackAI.Controls;

public sealed class SparklineControl : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IEnumerable<double>), typeof(SparklineControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentColorProperty =
        DependencyProperty.Register(nameof(AccentColor), typeof(Color), typeof(SparklineControl),
            new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#FFFFFF")!, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowFillProperty =
        DependencyProperty.Register(nameof(ShowFill), typeof(bool), typeof(SparklineControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<double>? Values { get => (IEnumerable<double>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public Color AccentColor { get => (Color)GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }
    public bool ShowFill { get => (bool)GetValue(ShowFillProperty); set => SetValue(ShowFillProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The sequence is copied once so that Max, Count and indexing all read the same snapshot;
        // fewer than two points cannot form a line.
        var values = Values?.ToList();
        if (values == null || values.Count < 2 || ActualWidth < 8 || ActualHeight < 8) return;

        const double inset = 3;
        var width = ActualWidth - inset * 2;
        var height = ActualHeight - inset * 2;
        // The scale floor of 1 stops small series from being stretched to full height: values 0.2
        // and 0.5 plot at 20% and 50% of the height, and negative values clamp to the bottom.
        var max = Math.Max(1, values.Max());
        // With 100 px of usable width and 5 values, step is 25 and the points fall at x 3, 28, 53,
        // 78 and 103.
        var step = width / (values.Count - 1);
        var points = values.Select((value, index) => new Point(
            inset + index * step,
            inset + height - (Math.Clamp(value / max, 0, 1) * height))).ToList();

        var path = BuildSmoothPath(points, closeToBaseline: false);

        if (ShowFill)
        {
            // The fill path closes along the bottom inset line, so the shaded area lies between
            // the curve and that baseline.
            var fillPath = BuildSmoothPath(points, closeToBaseline: true, baseline: ActualHeight - inset);
            // The gradient is vertical, fading from a faint accent at the top to fully transparent
            // at the bottom.
            var fillBrush = new LinearGradientBrush(
                Color.FromArgb(0x2E, AccentColor.R, AccentColor.G, AccentColor.B),
                Color.FromArgb(0, AccentColor.R, AccentColor.G, AccentColor.B),
                new Point(0, 0), new Point(0, 1));
            fillBrush.Freeze();
            dc.DrawGeometry(fillBrush, null, fillPath);
        }

        var accentBrush = new SolidColorBrush(AccentColor);
        accentBrush.Freeze();
        var pen = new Pen(accentBrush, 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, pen, path);

        var last = points[^1];
        var glow = new SolidColorBrush(Color.FromArgb(50, AccentColor.R, AccentColor.G, AccentColor.B));
        glow.Freeze();
        dc.DrawEllipse(glow, null, last, 4.2, 4.2);
        dc.DrawEllipse(accentBrush, null, last, 1.9, 1.9);
    }

    /// <summary>
    /// Converts the points to a Catmull-Rom-style chain of cubic Béziers, with each control point
    /// offset by one sixth of the chord between neighbours; at the ends, the missing neighbour is
    /// replaced by the endpoint itself. For the points (0,0), (10,10), (20,0), the first segment
    /// gets controls (1.67,1.67) and (6.67,10).
    /// </summary>
    private static StreamGeometry BuildSmoothPath(IReadOnlyList<Point> points, bool closeToBaseline, double baseline = 0)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // When closing, the figure is filled and closed, so the two baseline LineTo calls plus
            // the implicit closing edge back to points[0] enclose the area under the curve.
            ctx.BeginFigure(points[0], closeToBaseline, closeToBaseline);
            for (var i = 0; i < points.Count - 1; i++)
            {
                var p0 = i == 0 ? points[i] : points[i - 1];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = i + 2 < points.Count ? points[i + 2] : p2;
                var control1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var control2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                ctx.BezierTo(control1, control2, p2, true, false);
            }
            if (closeToBaseline)
            {
                ctx.LineTo(new Point(points[^1].X, baseline), true, false);
                ctx.LineTo(new Point(points[0].X, baseline), true, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }
}
