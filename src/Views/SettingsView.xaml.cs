using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TimeTrackAI.Services;

namespace TimeTrackAI.Views;

/// <summary>The settings the app reads, saved as they change.</summary>
public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        var settings = App.State.Settings;
        ThemeBox.SelectedIndex = Math.Max(0, Array.FindIndex(["Light", "Dark", "Automatic"], t => t.Equals(settings.Theme, StringComparison.OrdinalIgnoreCase)));
        KeyBox.Password = settings.AiApiKey;
    }

    private void Setting_Updated(object? sender, DataTransferEventArgs e)
    {
        var settings = App.State.Settings;
        if (e.TargetObject == TopmostCheck)
            App.ApplyWidgetTopmost(settings.WidgetAlwaysOnTop);
        else if (e.TargetObject == ClearBackgroundCheck)
            App.Widget?.ApplyBackgroundMode();
        else if (e.TargetObject == StartupCheck)
            StartupService.SetEnabled(settings.StartWithWindows);
        App.State.SaveNow();
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && ThemeBox.SelectedItem is ComboBoxItem { Content: string theme })
            App.ReloadTheme(theme);
    }

    private void Key_Changed(object sender, RoutedEventArgs e)
    {
        App.State.Settings.AiApiKey = KeyBox.Password;
        App.State.SaveNow();
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) => new DataWindow { Owner = Window.GetWindow(this) }.Show();
}
