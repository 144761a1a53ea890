/*
 * Supplies three binding converters: a hex color string to a frozen brush with optional opacity, a
 * boolean negation, and a boolean to Visible or Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TimeTrackAI.Services;

namespace TimeTrackAI.Controls;

public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var hex = value as string;
        // Null, blank or unparsable strings all yield Transparent rather than an error.
        if (string.IsNullOrWhiteSpace(hex)) return Brushes.Transparent;
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            // The color goes through ThemeService.Adapt before opacity; a parsed parameter then
            // replaces the alpha rather than scaling it, clamped and truncated, so "0.5" gives
            // 127.
            color = ThemeService.Adapt(color);
            // Optional parameter: opacity between 0 and 1
            if (parameter is string opacityText && double.TryParse(opacityText, NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
                color = Color.FromArgb((byte)Math.Clamp(opacity * 255, 0, 255), color.R, color.G, color.B);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Brushes.Transparent;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a bool, including null, converts to true in both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : true;
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool visible = value is bool b && b;
        // The parameter "invert", in any letter case, flips the result; a non-bool value counts as
        // false, so with invert it becomes Visible.
        if (parameter is string mode && mode.Equals("invert", StringComparison.OrdinalIgnoreCase))
            visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only Visible maps back to true; Collapsed and Hidden both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}
