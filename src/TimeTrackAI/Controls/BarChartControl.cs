/*
 * Draws a vertical bar chart directly in OnRender from the Values sequence, with optional Labels
 * under the bars and optional hour-formatted captions above them. Every dependency property is
 * registered with AffectsRender, so assigning a new value to any of them redraws the chart, but
 * changing items inside an existing collection does not. When every value is at or below 0.001,
 * drawing is handed to ChartEmpty instead. Text and track colors depend on ThemeService.IsLight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TimeTrackAI.Services;

namespace TimeTrackAI.Controls;

public sealed class BarChartControl : FrameworkElement
{
    /// <summary>
    /// Vertical space kept free above the plot and below it for the labels; plotHeight is what
    /// remains, e.g. a 152-high control gives 152 − 12 − 20 = 120.
    /// </summary>
    const double PadTop = 12;
    const double PadBottom = 20;

    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IEnumerable<double>), typeof(BarChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(nameof(Labels), typeof(IEnumerable<string>), typeof(BarChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Index of the one bar drawn with the full accent colors; it defaults to 6, and an index
    /// outside 0..Values.Count−1 leaves every bar dimmed.
    /// </summary>
    public static readonly DependencyProperty HighlightIndexProperty = DependencyProperty.Register(nameof(HighlightIndex), typeof(int), typeof(BarChartControl),
        new FrameworkPropertyMetadata(6, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(nameof(AccentColor), typeof(Color), typeof(BarChartControl),
        new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#FFFFFF"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty Accent2ColorProperty = DependencyProperty.Register(nameof(Accent2Color), typeof(Color), typeof(BarChartControl),
        new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#C9C9C9"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowValuesProperty = DependencyProperty.Register(nameof(ShowValues), typeof(bool), typeof(BarChartControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<double> Values
    {
        get => (IEnumerable<double>)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IEnumerable<string> Labels
    {
        get => (IEnumerable<string>)GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public int HighlightIndex
    {
        get => (int)GetValue(HighlightIndexProperty);
        set => SetValue(HighlightIndexProperty, value);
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

    public bool ShowValues
    {
        get => (bool)GetValue(ShowValuesProperty);
        set => SetValue(ShowValuesProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var values = Values?.ToList();
        // Nothing is drawn for a null or empty sequence or when the control is under 20 wide or 30
        // tall; Values is copied to a list so it is enumerated only once.
        if (values == null || values.Count == 0 || ActualWidth < 20 || ActualHeight < 30) return;
        if (values.All(v => v <= 0.001))
        {
            ChartEmpty.Draw(dc, ActualWidth, ActualHeight);
            return;
        }

        var labels = Labels?.ToList() ?? new List<string>();
        // The scale never drops below 1, so small data is not stretched: with a largest value of
        // 0.5 the tallest bar fills about half the plot.
        double max = Math.Max(1, values.Max());
        // Each value gets an equal slot, and the bar takes 44% of it, kept between 6 and 26; 280
        // wide with 7 values gives 40-wide slots and 17.6-wide bars.
        double slotWidth = ActualWidth / values.Count;
        double barWidth = Math.Min(26, Math.Max(6, slotWidth * 0.44));
        double plotHeight = ActualHeight - PadTop - PadBottom;

        var labelTypeface = new Typeface(new FontFamily("Segoe UI Variable Text"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var valueTypeface = new Typeface(new FontFamily("Segoe UI Variable Text"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var textBrush = new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(180, 75, 75, 75) : Color.FromArgb(140, 140, 140, 140));
        textBrush.Freeze();
        // More than nine values labels only every second slot, and the last slot is labelled
        // regardless, so 12 values show labels at 0, 2, …, 10 and 11.
        int labelEvery = values.Count > 9 ? 2 : 1;

        for (int i = 0; i < values.Count; i++)
        {
            double centerX = slotWidth * i + slotWidth / 2;

            // Track behind the bar
            var track = new Rect(centerX - barWidth / 2, PadTop, barWidth, plotHeight);
            // The track is drawn for every slot, including zero values, and before the bar so the
            // bar paints over it.
            var trackBrush = new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(12, 0, 0, 0) : Color.FromArgb(11, 255, 255, 255));
            trackBrush.Freeze();
            dc.DrawRoundedRectangle(trackBrush, null, track, 5, 5);

            double ratio = Math.Clamp(values[i] / max, 0, 1);
            // Bars are at least 3 high and reach at most 2 below the plot height; they grow upward
            // from the plot's bottom edge.
            double barHeight = Math.Max(3, ratio * (plotHeight - 2));
            var bar = new Rect(centerX - barWidth / 2, PadTop + plotHeight - barHeight, barWidth, barHeight);

            // Values at or below 0.001 get no bar, though the caption below is still drawn when
            // ShowValues is on.
            if (values[i] > 0.001)
            {
                bool highlighted = i == HighlightIndex;
                var accent = AccentColor;
                var accent2 = Accent2Color;
                // Dimmed bars reuse the accent RGB with fixed alphas of 110 at the top and 58 at
                // the bottom, while the highlighted bar uses both colors as set, alpha included.
                var top = highlighted ? accent : Color.FromArgb(110, accent.R, accent.G, accent.B);
                var bottom = highlighted ? accent2 : Color.FromArgb(58, accent2.R, accent2.G, accent2.B);
                var barBrush = new LinearGradientBrush(top, bottom, new Point(0, 0), new Point(0, 1));
                barBrush.Freeze();
                dc.DrawRoundedRectangle(barBrush, null, bar, 5, 5);
            }

            if (ShowValues)
            {
                // The caption shows at most one decimal with an h suffix, e.g. 7.5 as "7.5h" and 3
                // as "3h", and sits 14 above the bar top, clamped to the control's top edge.
                var valueText = new FormattedText($"{values[i]:0.#}h", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, valueTypeface, 9, textBrush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(valueText, new Point(centerX - valueText.Width / 2, Math.Max(0, bar.Top - 14)));
            }

            // A Labels list shorter than Values leaves the trailing slots unlabelled.
            if (i < labels.Count && (i % labelEvery == 0 || i == values.Count - 1))
            {
                var labelText = new FormattedText(labels[i], CultureInfo.CurrentCulture, FlowDirection.LeftToRight, labelTypeface, 9.4, textBrush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(labelText, new Point(centerX - labelText.Width / 2, ActualHeight - PadBottom + 5));
            }
        }
    }
}
