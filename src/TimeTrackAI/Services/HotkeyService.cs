using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TimeTrackAI.Services;

/// <summary>Global hotkeys on a window: Ctrl+Alt+Space toggles the focus timer, Ctrl+Alt+W the widget.</summary>
public sealed class HotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001, ModControl = 0x0002, ModNoRepeat = 0x4000;
    private const uint VkSpace = 0x20, VkW = 0x57;
    private const int TimerId = 0x5101, WidgetId = 0x5102;

    private readonly IntPtr _handle;
    private readonly HwndSource? _source;

    public HotkeyService(Window window)
    {
        _handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_handle);
        _source?.AddHook(Hook);
        Register(TimerId, VkSpace, "Ctrl+Alt+Space");
        Register(WidgetId, VkW, "Ctrl+Alt+W");
    }

    private void Register(int id, uint key, string name)
    {
        if (!RegisterHotKey(_handle, id, ModControl | ModAlt | ModNoRepeat, key))
            App.LogInfo($"Hotkey {name} is held by another program; skipped.");
    }

    private IntPtr Hook(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmHotkey) return IntPtr.Zero;
        switch (wParam.ToInt32())
        {
            case TimerId:
                App.State.ToggleTimer();
                handled = true;
                break;
            case WidgetId:
                App.ToggleWidget();
                handled = true;
                break;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterHotKey(_handle, TimerId);
        UnregisterHotKey(_handle, WidgetId);
        _source?.RemoveHook(Hook);
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
}
