/*
 * Lists the files under the storage data folder and offers actions on that data. The constructor
 * shows the folder path and fills the list, and LoadFiles runs again after Refresh and after
 * clearing history. Each list row holds the file's path relative to the folder, a formatted size
 * and a short modified date. The other buttons export a CSV through App, open the screenshot
 * gallery as a modal child, copy the folder path, or clear tracked activity after confirmation.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TimeTrackAI.Services;

namespace TimeTrackAI;

public partial class DataWindow : Window
{
    public DataWindow()
    {
        InitializeComponent();
        FolderText.Text = StorageService.DataDirectory;
        LoadFiles();
    }

    private void LoadFiles()
    {
        try
        {
            var folder = StorageService.DataDirectory;
            // Creating the folder first lets a fresh install list an empty folder instead of
            // throwing. Any other failure goes to the catch, which leaves the previous list in
            // place because ItemsSource is only replaced after ToList succeeds.
            Directory.CreateDirectory(folder);
            // Every file in all subfolders is read and sorted newest first before Take(250) keeps
            // the most recent ones.
            var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTime)
                .Take(250)
                .Select(info => new FileRow(Path.GetRelativePath(folder, info.FullName), FormatSize(info.Length), info.LastWriteTime.ToString("MMM d, HH:mm")))
                .ToList();
            FilesList.ItemsSource = files;
            FileCountText.Text = files.Count == 0 ? "No files yet" : $"{files.Count} files";
        }
        catch
        {
            FileCountText.Text = "Could not read folder";
        }
    }

    /// <summary>
    /// For example, 1536 gives "1.5 KB", and 1048576 gives "1 MB" because the "0.#" format drops a
    /// zero fraction.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadFiles();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = App.ExportCsvInteractive();
            // A null or blank path is treated as a cancelled export, so no message is shown.
            if (!string.IsNullOrWhiteSpace(path))
                MessageBox.Show("CSV saved:\n" + path, "TimeTracking", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("CSV export failed: " + ex.Message, "TimeTracking", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenScreenshots_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var window = new ScreenshotGalleryWindow { Owner = this };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the screenshot viewer: " + ex.Message, "TimeTracking", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any clipboard failure is swallowed without a message.
            Clipboard.SetText(StorageService.DataDirectory);
            MessageBox.Show("Data folder path copied. Paste it into File Explorer any time.", "TimeTracking", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
        }
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Clear all tracked activity? Projects and tasks are kept.", "Clear activity history", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // When State is null nothing is cleared, but the list still reloads and the window closes.
        App.State?.ClearHistory();
        LoadFiles();
        Close();
    }

    private sealed record FileRow(string Name, string SizeText, string DateText);
}
