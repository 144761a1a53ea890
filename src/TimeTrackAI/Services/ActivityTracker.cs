using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TimeTrackAI.Models;

namespace TimeTrackAI.Services;

/// <summary>Reads the foreground app and the input idle time, and names and sorts apps.</summary>
public static class ActivityTracker
{
    private static readonly string[] DistractionSites = ["YouTube", "Netflix", "Reddit", "Twitch", "Instagram", "Facebook", "TikTok", "Twitter", "X.com"];

    public static (string App, ActivityCategory Category) Categorize(string process, string title)
    {
        var (app, category) = process.ToLowerInvariant() switch
        {
            "code" => ("Visual Studio Code", ActivityCategory.DeepWork),
            "devenv" => ("Visual Studio", ActivityCategory.DeepWork),
            "slack" => ("Slack", ActivityCategory.Communication),
            "ms-teams" => ("Microsoft Teams", ActivityCategory.Communication),
            "outlook" => ("Outlook", ActivityCategory.Communication),
            "notion" => ("Notion", ActivityCategory.Planning),
            "figma" => ("Figma", ActivityCategory.DeepWork),
            "chrome" => ("Google Chrome", ActivityCategory.Neutral),
            "msedge" => ("Microsoft Edge", ActivityCategory.Neutral),
            "winword" => ("Word", ActivityCategory.DeepWork),
            "excel" => ("Excel", ActivityCategory.DeepWork),
            "powerpnt" => ("PowerPoint", ActivityCategory.Planning),
            "windowsterminal" => ("Terminal", ActivityCategory.DeepWork),
            "spotify" => ("Spotify", ActivityCategory.Distraction),
            "photoshop" => ("Photoshop", ActivityCategory.DeepWork),
            "illustrator" => ("Illustrator", ActivityCategory.DeepWork),
            "blender" => ("Blender", ActivityCategory.DeepWork),
            "obsidian" => ("Obsidian", ActivityCategory.Planning),
            _ => (process, ActivityCategory.Neutral)
        };
        if (app is "Google Chrome" or "Microsoft Edge" && DistractionSites.Any(site => title.Contains(site, StringComparison.OrdinalIgnoreCase)))
            category = ActivityCategory.Distraction;
        return (app, category);
    }

    /// <summary>The foreground window's process and title and the input idle time; null for this app's own windows and for a process that has already exited.</summary>
    public static (string Process, string Title, TimeSpan Idle)? Sample()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero) return null;
        GetWindowThreadProcessId(window, out var processId);
        if (processId == Environment.ProcessId) return null;

        var title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        var input = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        var idle = GetLastInputInfo(ref input) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - input.Time)) : TimeSpan.Zero;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return (process.ProcessName, title.ToString(), idle);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
