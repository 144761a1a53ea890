using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace TimeTrackAI.Services;

/// <summary>Resolves the theme setting and swaps the palette of brushes and colours the XAML uses.</summary>
public static class ThemeService
{
    // Each entry becomes a "{Name}Color" and a "{Name}Brush" resource.
    private static readonly (string Name, string Light, string Dark)[] Palette =
    [
        ("Window", "#F3F3F4", "#0E0E10"),
        ("Surface", "#FFFFFF", "#18181B"),
        ("SurfaceAlt", "#ECECEE", "#232327"),
        ("Line", "#DDDDE0", "#2E2E33"),
        ("Text", "#111113", "#F2F2F3"),
        ("TextMuted", "#6B6B70", "#8E8E94"),
        ("Accent", "#111113", "#FFFFFF"),
        ("Accent2", "#4A4A4F", "#C9C9C9"),
        ("AccentText", "#FFFFFF", "#111113"),
        ("Track", "#14000000", "#18FFFFFF"),
        ("Glass", "#E6FAFAFB", "#D91A1A1E"),
        ("GlassLine", "#33000000", "#33FFFFFF"),
    ];

    private static ResourceDictionary? _palette;

    public static bool IsLight { get; private set; } = true;

    /// <summary>"Automatic" follows Windows' app theme; Light and Dark stay; anything else is Light.</summary>
    public static string Resolve(string theme)
    {
        if (theme.Equals("Dark", StringComparison.OrdinalIgnoreCase)) return "Dark";
        if (!theme.Equals("Automatic", StringComparison.OrdinalIgnoreCase)) return "Light";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? "Dark" : "Light";
        }
        catch
        {
            return "Light";
        }
    }

    public static void Apply(string theme)
    {
        IsLight = Resolve(theme) == "Light";
        var palette = new ResourceDictionary();
        foreach (var (name, light, dark) in Palette)
        {
            var color = (Color)ColorConverter.ConvertFromString(IsLight ? light : dark);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            palette[name + "Color"] = color;
            palette[name + "Brush"] = brush;
        }

        var dictionaries = Application.Current.Resources.MergedDictionaries;
        if (_palette is not null) dictionaries.Remove(_palette);
        dictionaries.Add(_palette = palette);
    }

    /// <summary>The models' colours are light greys for a dark surface: inverted in the light theme.</summary>
    public static Color Adapt(Color color) =>
        IsLight ? Color.FromArgb(color.A, (byte)(255 - color.R), (byte)(255 - color.G), (byte)(255 - color.B)) : color;
}
