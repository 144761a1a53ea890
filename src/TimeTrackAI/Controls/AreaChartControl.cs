/*
 * Draws a smoothed area chart of a numeric series spread evenly across the width, with dashed grid
 * rows, a baseline, a highlighted peak, an optional marker at the current clock hour and hour
 * labels. Every property is a dependency property flagged AffectsRender, so changing any of them
 * triggers OnRender again. OnRender maps the values to points, and BuildSmooth turns the same
 * points into an open curve for the stroke and a closed figure down to the baseline for the
 * gradient fill. Grid, axis, marker and label colors are read from ThemeService.IsLight at each
 * render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TimeTrackAI.Services;

namespace TimeTrackAI.Controls;

public sealed class AreaChartControl : FrameworkElement
{
    /// <summary>
    /// PadX is applied on both sides; PadBottom leaves room for the hour labels, which are drawn 8
    /// units below the plot's bottom edge.
    /// </summary>
    const double PadX = 8;
    const double PadTop = 14;
    const double PadBottom = 24;

    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IEnumerable<double>), typeof(AreaChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// StartHour and EndHour place only the marker and labels; value points are spaced by their
    /// count, so the two line up only when the count minus one equals EndHour minus StartHour, e.g.
    /// 13 values for 8 to 20.
    /// </summary>
    public static readonly DependencyProperty StartHourProperty = DependencyProperty.Register(nameof(StartHour), typeof(int), typeof(AreaChartControl),
        new FrameworkPropertyMetadata(8, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EndHourProperty = DependencyProperty.Register(nameof(EndHour), typeof(int), typeof(AreaChartControl),
        new FrameworkPropertyMetadata(20, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(nameof(AccentColor), typeof(Color), typeof(AreaChartControl),
        new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#FFFFFF"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty Accent2ColorProperty = DependencyProperty.Register(nameof(Accent2Color), typeof(Color), typeof(AreaChartControl),
        new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#C9C9C9"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowMarkerProperty = DependencyProperty.Register(nameof(ShowMarker), typeof(bool), typeof(AreaChartControl),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<double> Values
    {
        get => (IEnumerable<double>)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public int StartHour
    {
        get => (int)GetValue(StartHourProperty);
        set => SetValue(StartHourProperty, value);
    }

    public int EndHour
    {
        get => (int)GetValue(EndHourProperty);
        set => SetValue(EndHourProperty, value);
    }

    public Color AccentColor
    {
        get => (Color)GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    public Color Accent2Color
    {
        get => (Color)GetValue(Accent2ColorProperty);
        set => SetValue(Accent2ColorProperty, value);
    }

    public bool ShowMarker
    {
        get => (bool)GetValue(ShowMarkerProperty);
        set => SetValue(ShowMarkerProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var values = Values?.ToList();
        // Two values are the minimum because step divides by Count - 1; tiny controls are skipped
        // rather than drawn cramped.
        if (values == null || values.Count < 2 || ActualWidth < 40 || ActualHeight < 40) return;
        // A series that is effectively all zero gets ChartEmpty's placeholder instead of a flat
        // line.
        if (values.All(v => v <= 0.001))
        {
            ChartEmpty.Draw(dc, ActualWidth, ActualHeight);
            return;
        }

        double plotWidth = ActualWidth - PadX - PadX;
        double plotHeight = ActualHeight - PadTop - PadBottom;
        double baseline = PadTop + plotHeight;
        // The scale never drops below 60, so a series peaking at 30 reaches only half height,
        // while a peak of 120 fills the plot; the clamp pins negatives to the baseline.
        double max = Math.Max(60, values.Max());
        // Example: width 216 gives plotWidth 200, and 5 values give step 50, so x runs 8, 58, 108,
        // 158, 208.
        double step = plotWidth / (values.Count - 1);
        var points = values
            .Select((v, i) => new Point(PadX + i * step, PadTop + plotHeight - Math.Clamp(v / max, 0, 1) * plotHeight))
            .ToList();

        // Dashed horizontal grid lines
        var gridPen = new Pen(new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(16, 0, 0, 0) : Color.FromArgb(15, 255, 255, 255)), 1)
        {
            DashStyle = new DashStyle(new double[] { 2, 5 }, 0)
        };
        // Rows 0 to 3 give four lines: the top edge, two thirds and the baseline.
        for (int row = 0; row <= 3; row++)
        {
            double y = PadTop + plotHeight * row / 3;
            dc.DrawLine(gridPen, new Point(PadX, y), new Point(ActualWidth - PadX, y));
        }

        var axisPen = new Pen(new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(30, 0, 0, 0) : Color.FromArgb(28, 255, 255, 255)), 1);
        dc.DrawLine(axisPen, new Point(PadX, baseline), new Point(ActualWidth - PadX, baseline));

        var line = BuildSmooth(points, false);
        var area = BuildSmooth(points, true, baseline);

        var accent = AccentColor;
        var accent2 = Accent2Color;

        // The brush maps over the area's bounding box, so the fade runs from the curve's highest
        // point down to the baseline.
        var fill = new LinearGradientBrush(Color.FromArgb(64, accent.R, accent.G, accent.B), Color.FromArgb(2, accent.R, accent.G, accent.B), new Point(0, 0), new Point(0, 1));
        fill.Freeze();
        dc.DrawGeometry(fill, null, area);

        var stroke = new LinearGradientBrush(accent, accent2, new Point(0, 0), new Point(1, 0));
        stroke.Freeze();
        var linePen = new Pen(stroke, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, linePen, line);

        // Peak point
        int peak = values.IndexOf(values.Max());
        if (peak >= 0)
        {
            var peakPoint = points[peak];
            var halo = new SolidColorBrush(Color.FromArgb(46, accent2.R, accent2.G, accent2.B));
            halo.Freeze();
            dc.DrawEllipse(halo, null, peakPoint, 7, 7);
            dc.DrawEllipse(new SolidColorBrush(accent2), null, peakPoint, 2.4, 2.4);
        }

        // Current hour marker
        if (ShowMarker)
        {
            int hour = DateTime.Now.Hour;
            if (hour >= StartHour && hour <= EndHour)
            {
                // Example: StartHour 8, EndHour 20 and the current hour 14 give 6/12, placing the
                // marker at the middle of the plot.
                double markerX = PadX + (double)(hour - StartHour) / (EndHour - StartHour) * plotWidth;
                var markerPen = new Pen(new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(36, 0, 0, 0) : Color.FromArgb(34, 255, 255, 255)), 1)
                {
                    DashStyle = new DashStyle(new double[] { 2, 4 }, 0)
                };
                dc.DrawLine(markerPen, new Point(markerX, PadTop), new Point(markerX, baseline));
                var dot = new SolidColorBrush(Color.FromArgb(180, accent2.R, accent2.G, accent2.B));
                dot.Freeze();
                dc.DrawEllipse(dot, null, new Point(markerX, baseline), 3, 3);
            }
        }

        // Hour labels
        var typeface = new Typeface(new FontFamily("Segoe UI Variable Text"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var labelBrush = new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(180, 75, 75, 75) : Color.FromArgb(150, 150, 150, 150));
        labelBrush.Freeze();
        for (int h = StartHour; h <= EndHour; h++)
        {
            // Labels fall every third hour from StartHour, plus EndHour itself, so 8 to 21 yields
            // 8, 11, 14, 17, 20 and 21.
            if ((h - StartHour) % 3 != 0 && h != EndHour) continue;
            double x = PadX + (double)(h - StartHour) / (EndHour - StartHour) * plotWidth;
            var text = new FormattedText(HourLabel(h), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 9.2, labelBrush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Clamping shifts the first and last labels inward so they aren't cut off at the
            // control's edges.
            double left = Math.Clamp(x - text.Width / 2, 0, ActualWidth - text.Width);
            dc.DrawText(text, new Point(left, ActualHeight - PadBottom + 8));
        }
    }

    /// <summary>
    /// Converts a 24-hour value to 12-hour text: 0 gives 12am, 12 gives 12pm and 13 gives 1pm.
    /// </summary>
    static string HourLabel(int hour)
    {
        string suffix = hour >= 12 ? "pm" : "am";
        int h = hour % 12;
        if (h == 0) h = 12;
        return $"{h}{suffix}";
    }

    /// <summary>
    /// Converts each pair of points into a cubic Bezier whose control points follow the
    /// neighbouring points' slope divided by 6, so the curve passes through every point. At either
    /// end the missing neighbour is replaced by the endpoint itself. The closed variant adds a line
    /// down to the baseline and back under the first point. The open variant is passed false for
    /// filled and closed, so it produces only a stroke.
    /// </summary>
    static StreamGeometry BuildSmooth(IReadOnlyList<Point> points, bool closeToBaseline, double baseline = 0)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(points[0], closeToBaseline, closeToBaseline);
        for (int i = 0; i < points.Count - 1; i++)
        {
            var p0 = i == 0 ? points[i] : points[i - 1];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = i + 2 < points.Count ? points[i + 2] : p2;
            var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
            var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
            ctx.BezierTo(c1, c2, p2, true, false);
        }
        if (closeToBaseline)
        {
            ctx.LineTo(new Point(points[points.Count - 1].X, baseline), true, false);
            ctx.LineTo(new Point(points[0].X, baseline), true, false);
        }
        ctx.Close();
        // Freezing makes the finished geometry read-only before it is returned for drawing.
        geometry.Freeze();
        return geometry;
    }
}
