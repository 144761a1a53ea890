using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TimeTrackAI.Services;

public static class ScreenshotService
{
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    /// <summary>Saves the whole virtual screen as a PNG in the folder.</summary>
    public static string Capture(string folder)
    {
        Directory.CreateDirectory(folder);
        using var bitmap = new Bitmap(GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen));
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(GetSystemMetrics(SmXVirtualScreen), GetSystemMetrics(SmYVirtualScreen), 0, 0, bitmap.Size);
        var path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}.png");
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
