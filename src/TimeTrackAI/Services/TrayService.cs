using System.Drawing;
using System.Windows.Forms;

namespace TimeTrackAI.Services;

/// <summary>The tray icon and its menu.</summary>
public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _widgetItem;
    private readonly ToolStripMenuItem _timerItem;
    private bool _hintShown;

    public TrayService()
    {
        _widgetItem = new ToolStripMenuItem("Show widget", null, (_, _) => App.ToggleWidget());
        _timerItem = new ToolStripMenuItem("Start focus", null, (_, _) => App.State.ToggleTimer());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open TimeTrack AI", null, (_, _) => App.ShowMain());
        menu.Items.Add(_widgetItem);
        menu.Items.Add(_timerItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => App.Quit());

        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "TimeTrack AI", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => App.ShowMain();
        App.State.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.IsRunning)) Sync();
        };
        Sync();
    }

    public void Sync()
    {
        _widgetItem.Text = App.WidgetVisible ? "Hide widget" : "Show widget";
        _timerItem.Text = App.State.IsRunning ? "Pause focus" : "Start focus";
    }

    /// <summary>Once per run: tells that closing the window leaves the app running in the tray.</summary>
    public void ShowCloseHint()
    {
        if (_hintShown) return;
        _hintShown = true;
        _icon.ShowBalloonTip(4000, "TimeTrack AI is still running", "It keeps tracking from the tray. Right-click the icon to quit.", ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
