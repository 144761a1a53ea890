/*
 * Defines the persisted data model. It holds an activity record that raises change notifications
 * and exposes display-only computed text, along with focus sessions, user settings and the AppData
 * root that groups projects, tasks, activities, sessions and settings. In ActivityRecord, the
 * Title, Category and End setters also raise notifications for the derived properties built from
 * them, so bound views refresh. Members marked JsonIgnore are computed or runtime-only and are not
 * written by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace TimeTrackAI.Models;

public sealed class ActivityRecord : ObservableObject
{
    private string _title = "";
    private DateTime _end;
    private ActivityCategory _category;
    private bool _isLive;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string App { get; set; } = "";
    public string Process { get; set; } = "";

    public string Title
    {
        get => _title;
        // Dependent notifications are raised only when Set reports that the value actually
        // changed.
        set { if (Set(ref _title, value)) Raise(nameof(DisplayTitle)); }
    }

    public ActivityCategory Category
    {
        get => _category;
        set { if (Set(ref _category, value)) { Raise(nameof(CategoryLabel)); Raise(nameof(CategoryColorHex)); } }
    }

    /// <summary>
    /// Start, App, Process and IsIdle are plain auto-properties that raise no notifications when
    /// set.
    /// </summary>
    public DateTime Start { get; set; }

    public DateTime End
    {
        get => _end;
        set { if (Set(ref _end, value)) { Raise(nameof(Duration)); Raise(nameof(DurationText)); Raise(nameof(RangeText)); } }
    }

    public bool IsIdle { get; set; }

    /// <summary>
    /// Duration is zero whenever End is not after Start, including when End still holds its default
    /// value.
    /// </summary>
    [JsonIgnore] public TimeSpan Duration => End > Start ? End - Start : TimeSpan.Zero;
    [JsonIgnore] public double Minutes => Duration.TotalMinutes;
    [JsonIgnore] public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? App : Title;

    [JsonIgnore]
    public string DurationText
    {
        get
        {
            // Minutes are rounded first: 0.4 gives "<1m", 89.6 gives "1h 30m" and 125 gives "2h
            // 05m".
            var total = (int)Math.Round(Minutes);
            if (total < 1) return "<1m";
            if (total < 60) return $"{total}m";
            return $"{total / 60}h {total % 60:00}m";
        }
    }

    [JsonIgnore] public string StartText => Start.ToString("HH:mm");
    [JsonIgnore] public string RangeText => $"{Start:HH:mm} – {End:HH:mm}";

    /// <summary>
    /// Known app names get fixed two-character codes; any other name falls through to TwoLetters.
    /// </summary>
    [JsonIgnore]
    public string Initials => App switch
    {
        "Visual Studio Code" => "VS",
        "Visual Studio" => "VS",
        "Slack" => "SL",
        "Figma" => "FG",
        "Notion" => "NO",
        "Google Chrome" => "CH",
        "Microsoft Edge" => "ED",
        "Microsoft Teams" => "TE",
        "Outlook" => "OU",
        "Word" => "WD",
        "Excel" => "XL",
        "PowerPoint" => "PP",
        "Terminal" => ">_",
        "Spotify" => "SP",
        "Photoshop" => "PS",
        "Illustrator" => "AI",
        "Blender" => "BL",
        "Obsidian" => "OB",
        _ => TwoLetters(App)
    };

    [JsonIgnore]
    public string AppColorHex
    {
        get
        {
            var palette = new[] { "#FFFFFF", "#C9C9C9", "#E8E8E8", "#A8A8A8", "#D0D0D0", "#8C8C8C", "#D6D6D6", "#BDBDBD", "#EFEFEF", "#9A9A9A" };
            int hash = 17;
            // A hand-rolled hash over App's characters is used instead of string.GetHashCode,
            // which varies between processes in .NET, so the same app keeps the same palette shade
            // across runs.
            foreach (var ch in App) hash = unchecked(hash * 31 + ch);
            return palette[Math.Abs(hash) % palette.Length];
        }
    }

    [JsonIgnore]
    public string CategoryLabel => Category switch
    {
        ActivityCategory.DeepWork => "Deep work",
        ActivityCategory.Communication => "Communication",
        ActivityCategory.Planning => "Planning",
        ActivityCategory.Distraction => "Distraction",
        _ => "Neutral"
    };

    [JsonIgnore]
    public string CategoryColorHex => Category switch
    {
        ActivityCategory.DeepWork => "#FFFFFF",
        ActivityCategory.Communication => "#C9C9C9",
        ActivityCategory.Planning => "#A8A8A8",
        ActivityCategory.Distraction => "#8C8C8C",
        _ => "#7C7C7C"
    };

    [JsonIgnore]
    public bool IsLive
    {
        get => _isLive;
        set => Set(ref _isLive, value);
    }

    private static string TwoLetters(string value)
    {
        // For example, "my-app" gives "MA", "Zoom" gives "ZO", "X" gives "X" and an empty name
        // gives an empty result.
        var parts = value.Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant() : value.Length >= 2 ? value[..2].ToUpperInvariant() : value.ToUpperInvariant();
    }
}

public sealed class FocusSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TaskId { get; set; }
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    /// <summary>
    /// While End is null, Duration is measured against the current local time, so an open session
    /// grows with each read.
    /// </summary>
    [JsonIgnore] public TimeSpan Duration => (End ?? DateTime.Now) - Start;
}

/// <summary>
/// When a saved settings file omits a property, deserialisation leaves that property's initializer
/// value in place.
/// </summary>
public sealed class AppSettings
{
    public string UserName { get; set; } = "";
    public string Theme { get; set; } = "Light";
    public bool StartWithWindows { get; set; } = true;
    public bool ShowWidgetOnStart { get; set; } = true;
    public bool WidgetAlwaysOnTop { get; set; } = true;
    public bool TrackActivity { get; set; } = true;
    public bool IdleDetection { get; set; } = true;
    public int IdleMinutes { get; set; } = 3;
    public bool CloseToTray { get; set; } = true;
    public bool ShowWidgetOnLaunch { get; set; } = true;
    public bool FirstRun { get; set; } = true;
    /// <summary>
    /// NaN marks that no widget position has been saved yet.
    /// </summary>
    public double WidgetX { get; set; } = double.NaN;
    public double WidgetY { get; set; } = double.NaN;
    public bool WidgetCollapsed { get; set; }
    public bool WidgetClearBackground { get; set; }
    public bool ReduceMotion { get; set; }
    public double DailyGoalHours { get; set; } = 6.0;
    public string AiApiKey { get; set; } = "";
    public string AiBaseUrl { get; set; } = "https://generativelanguage.googleapis.com/v1beta";
    public string AiModel { get; set; } = "";
    public string AiProvider { get; set; } = "Gemini";
    public int ScreenshotIntervalSeconds { get; set; } = 30;
    public bool CaptureScreenshots { get; set; }
    public bool SampleDataCleared { get; set; }
    public bool SplashShown { get; set; }
    public int OnboardingVersion { get; set; }
}

public sealed class AppData
{
    /// <summary>
    /// A newly created AppData starts at version 2 and with empty lists.
    /// </summary>
    public int Version { get; set; } = 2;
    public bool Seeded { get; set; }
    public List<Project> Projects { get; set; } = [];
    public List<TaskItem> Tasks { get; set; } = [];
    public List<ActivityRecord> Activities { get; set; } = [];
    public List<FocusSession> Sessions { get; set; } = [];
    public AppSettings Settings { get; set; } = new();
}
