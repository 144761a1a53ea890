using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TimeTrackAI.Services;

namespace TimeTrackAI;

/// <summary>The captured screenshots, newest first; a double-click opens one.</summary>
public partial class ScreenshotGalleryWindow : Window
{
    public ScreenshotGalleryWindow()
    {
        InitializeComponent();
        var folder = Path.Combine(StorageService.DataDirectory, "screenshots");
        // ScreenshotService names each file by its capture time, so the name orders them.
        var shots = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.png").OrderByDescending(path => Path.GetFileName(path)).Take(250).Select(Load).ToList()
            : [];
        ShotsList.ItemsSource = shots;
        EmptyText.Visibility = shots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShotsList.Visibility = shots.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Shot Load(string path)
    {
        // OnLoad reads the file now, so it stays free to delete.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 440;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        return new Shot(path, image, File.GetLastWriteTime(path).ToString("MMM d, HH:mm:ss"));
    }

    private void Shot_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ShotsList.SelectedItem is Shot shot)
            Process.Start(new ProcessStartInfo(shot.Path) { UseShellExecute = true });
    }

    private sealed record Shot(string Path, ImageSource Image, string TimeText);
}
