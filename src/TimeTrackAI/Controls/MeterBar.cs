/*
 * Draws a horizontal pill-shaped meter: a rounded track across the full size, then a gradient fill
 * whose width is Value as a share of Maximum. Every property is registered with AffectsRender, so
 * changing any of them redraws the control through OnRender.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TimeTrackAI.Controls;

public sealed class MeterBar : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(MeterBar), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(MeterBar), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackColorProperty =
        DependencyProperty.Register(nameof(TrackColor), typeof(Color), typeof(MeterBar), new FrameworkPropertyMetadata(Color.FromArgb(20, 255, 255, 255), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillStartColorProperty =
        DependencyProperty.Register(nameof(FillStartColor), typeof(Color), typeof(MeterBar), new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#FFFFFF"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillEndColorProperty =
        DependencyProperty.Register(nameof(FillEndColor), typeof(Color), typeof(MeterBar), new FrameworkPropertyMetadata((Color)ColorConverter.ConvertFromString("#8C8C8C"), FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Color TrackColor
    {
        get => (Color)GetValue(TrackColorProperty);
        set => SetValue(TrackColorProperty, value);
    }

    public Color FillStartColor
    {
        get => (Color)GetValue(FillStartColorProperty);
        set => SetValue(FillStartColorProperty, value);
    }

    public Color FillEndColor
    {
        get => (Color)GetValue(FillEndColorProperty);
        set => SetValue(FillEndColorProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // Half the height as corner radius makes both ends fully round.
        double radius = ActualHeight / 2;
        var trackBrush = new SolidColorBrush(TrackColor);
        trackBrush.Freeze();
        dc.DrawRoundedRectangle(trackBrush, null, new Rect(0, 0, ActualWidth, ActualHeight), radius, radius);

        // A zero or negative Maximum falls back to 1 to avoid division by zero; e.g. Value 3 with
        // Maximum 0 gives 3/1, clamped to 1, a full bar.
        double maximum = Maximum <= 0 ? 1 : Maximum;
        double normalized = Math.Clamp(Value / maximum, 0, 1);
        // Near-empty values draw only the track, so a tiny value is not widened into a visible dot
        // by the minimum width below.
        if (normalized <= 0.001) return;

        double width = ActualWidth * normalized;
        // The fill is at least as wide as it is tall so its rounded ends form a circle; e.g. width
        // 200, height 10, normalized 0.02 gives 4, raised to 10.
        width = Math.Max(width, ActualHeight);
        // Keeps the fill inside the track when the control is taller than wide.
        width = Math.Min(width, ActualWidth);

        // Relative points map to the fill rectangle's own bounds, so the whole gradient spans the
        // fill, not the track.
        var fillBrush = new LinearGradientBrush(FillStartColor, FillEndColor, new Point(0, 0), new Point(1, 0));
        fillBrush.Freeze();
        dc.DrawRoundedRectangle(fillBrush, null, new Rect(0, 0, width, ActualHeight), radius, radius);
    }
}
