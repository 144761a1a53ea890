using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TimeTrackAI.Services;

public static class NativeWindow
{
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x00000080;
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;
    private static readonly IntPtr HwndTopmost = new(-1), HwndNoTopmost = new(-2);

    /// <summary>Sets Topmost and re-asserts it on the native window.</summary>
    public static void SetTopmost(Window window, bool topmost)
    {
        window.Topmost = topmost;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, topmost ? HwndTopmost : HwndNoTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    public static void RemoveFromAltTab(Window window) => AddExStyle(window, WsExToolWindow);

    internal static void AddExStyle(Window window, int style)
    {
        var handle = new WindowInteropHelper(window).Handle;
        SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | style);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}

public static class WidgetWindowNative
{
    private const int WsExNoActivate = 0x08000000;

    /// <summary>Clicking the widget leaves the focus with the app being timed.</summary>
    public static void MakeNoActivate(Window window) => NativeWindow.AddExStyle(window, WsExNoActivate);
}
