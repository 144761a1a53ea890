/*
 * Draws the fixed text "No activity yet" centered in the given size, in a gray chosen by
 * ThemeService.IsLight, for charts with nothing to plot.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TimeTrackAI.Services;

namespace TimeTrackAI.Controls;

internal static class ChartEmpty
{
    public static void Draw(DrawingContext dc, double width, double height)
    {
        var brush = new SolidColorBrush(ThemeService.IsLight ? Color.FromArgb(180, 90, 90, 90) : Color.FromArgb(160, 160, 160, 160));
        brush.Freeze();
        // Pixels per dip is fixed at 1 here rather than read from the display.
        var text = new FormattedText("No activity yet", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Variable Text"), 11, brush, 1);
        dc.DrawText(text, new Point((width - text.Width) / 2, (height - text.Height) / 2));
    }
}
