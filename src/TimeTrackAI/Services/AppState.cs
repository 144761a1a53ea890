using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using TimeTrackAI.Models;
using TimeTrackAI.ViewModels;

namespace TimeTrackAI.Services;

/// <summary>The running app's data, focus timer, activity tracking, figures and chat, shared by every window.</summary>
public sealed class AppState : ObservableObject
{
    private readonly AppData _data;
    private TaskItem? _activeTask;
    private ActivityRecord? _live;
    private PeriodicTimer? _clock;

    public AppState(AppData data, bool firstRun)
    {
        _data = data;
        _activeTask = data.Tasks.FirstOrDefault(t => t.Id == Running?.TaskId);
        RefreshTasks();
        AiMessages =
        [
            new AiMessage
            {
                Text = firstRun
                    ? $"Welcome, {FirstName}. I'm Tempo. Start a focus session and I'll read your day with you: ask about your peak hours, distractions or tomorrow's plan."
                    : $"Good to see you, {FirstName}. Ask me how today is going, where your focus went, or how to plan tomorrow.",
                TimeText = DateTime.Now.ToString("HH:mm")
            }
        ];
    }

    public AppSettings Settings => _data.Settings;

    public string FirstName => Settings.UserName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Environment.UserName;

    public ObservableCollection<TaskRow> TaskRows { get; } = [];

    public ObservableCollection<AiMessage> AiMessages { get; }

    public void SaveNow() => StorageService.Save(_data);

    // ------------------------------------------------------------------
    //  Clock
    // ------------------------------------------------------------------

    /// <summary>Starts the one-second clock; call it on the UI thread so the loop resumes there.</summary>
    public void Start()
    {
        _clock = new PeriodicTimer(TimeSpan.FromSeconds(1));
        _ = RunClockAsync(_clock);
    }

    private async Task RunClockAsync(PeriodicTimer clock)
    {
        for (long second = 1; await clock.WaitForNextTickAsync(); second++)
        {
            Raise(nameof(ElapsedText));
            if (Settings.TrackActivity && second % 5 == 0 && ActivityTracker.Sample() is { } sample)
                RecordSample(sample.Process, sample.Title, sample.Idle, DateTime.Now);
            if (Settings.CaptureScreenshots && second % Math.Max(1, Settings.ScreenshotIntervalSeconds) == 0)
            {
                try { ScreenshotService.Capture(Path.Combine(StorageService.DataDirectory, "screenshots")); }
                catch (Exception ex) { App.LogInfo("Screenshot failed: " + ex.Message); }
            }
            if (second % 60 == 0)
            {
                Refresh();
                SaveNow();
            }
        }
    }

    public void Shutdown()
    {
        if (Running is { } running) running.End = DateTime.Now;
        if (_live is not null) _live.IsLive = false;
        _live = null;
        SaveNow();
        _clock?.Dispose();
    }

    // ------------------------------------------------------------------
    //  Focus timer and tasks
    // ------------------------------------------------------------------

    private FocusSession? Running => _data.Sessions.LastOrDefault(s => s.End is null);

    private TaskItem? ActiveTask => (_activeTask is { Done: false } ? _activeTask : null) ?? _data.Tasks.FirstOrDefault(t => !t.Done);

    public bool IsRunning => Running is not null;

    public string ElapsedText => (Running?.Duration ?? TimeSpan.Zero).ToString(@"h\:mm\:ss");

    public string ActiveTaskTitle => ActiveTask?.Title ?? "No open task";

    public void ToggleTimer()
    {
        if (Running is { } running)
            running.End = DateTime.Now;
        else
            Begin(ActiveTask);
        Changed();
    }

    /// <summary>Starts a session on the task, ending any other; pauses when the task is the one running.</summary>
    public void StartTask(TaskItem task)
    {
        var running = Running;
        if (running is not null) running.End = DateTime.Now;
        if (running?.TaskId != task.Id) Begin(task);
        Changed();
    }

    private void Begin(TaskItem? task)
    {
        _activeTask = task;
        _data.Sessions.Add(new FocusSession { TaskId = task?.Id ?? Guid.Empty, Start = DateTime.Now });
    }

    public void AddTask(string title, string projectName)
    {
        title = title.Trim();
        projectName = projectName.Trim();
        if (title.Length == 0) return;
        var project = _data.Projects.FirstOrDefault(p => p.Name.Equals(projectName, StringComparison.OrdinalIgnoreCase));
        if (project is null && projectName.Length > 0)
            _data.Projects.Add(project = new Project { Name = projectName });
        _data.Tasks.Add(new TaskItem { Title = title, ProjectId = project?.Id ?? Guid.Empty });
        Changed();
    }

    public void SetTaskDone(TaskItem task, bool done)
    {
        task.Done = done;
        Changed();
    }

    private void Changed()
    {
        RefreshTasks();
        Refresh();
        SaveNow();
    }

    private void RefreshTasks()
    {
        var runningTaskId = Running?.TaskId;
        TaskRows.Clear();
        foreach (var task in _data.Tasks.Where(t => !t.Done))
            TaskRows.Add(new TaskRow(task, task.Title, _data.Projects.FirstOrDefault(p => p.Id == task.ProjectId)?.Name ?? "", task.Id == runningTaskId));
    }

    // ------------------------------------------------------------------
    //  Activity
    // ------------------------------------------------------------------

    /// <summary>Turns one sample of the foreground app and the idle time into activity records.</summary>
    public void RecordSample(string process, string title, TimeSpan idle, DateTime now)
    {
        if (Settings.IdleDetection && idle >= TimeSpan.FromMinutes(Settings.IdleMinutes))
        {
            if (_live is { IsIdle: true })
            {
                _live.End = now;
                return;
            }
            var idleStart = now - idle;
            if (_live is not null && _live.End > idleStart) _live.End = idleStart < _live.Start ? _live.Start : idleStart;
            Open(new ActivityRecord { App = "Idle", Title = "Away", Category = ActivityCategory.Neutral, IsIdle = true, Start = idleStart, End = now });
            return;
        }

        var (app, category) = ActivityTracker.Categorize(process, title);
        if (_live is { IsIdle: false } && _live.App == app && _live.Category == category)
        {
            _live.End = now;
            _live.Title = title;
            return;
        }
        if (_live is not null) _live.End = now;
        Open(new ActivityRecord { App = app, Process = process, Title = title, Category = category, Start = now, End = now });
    }

    private void Open(ActivityRecord record)
    {
        if (_live is not null) _live.IsLive = false;
        record.IsLive = true;
        _live = record;
        _data.Activities.Add(record);
        Raise(nameof(TodayActivities));
    }

    /// <summary>Today's activity records, newest first.</summary>
    public IReadOnlyList<ActivityRecord> TodayActivities =>
        _data.Activities.Where(a => a.Start.Date == DateTime.Today).OrderByDescending(a => a.Start).ToList();

    /// <summary>Removes all activity records and focus sessions; projects and tasks stay.</summary>
    public void ClearHistory()
    {
        if (Running is { } running) running.End = DateTime.Now;
        _data.Activities.Clear();
        _data.Sessions.Clear();
        _live = null;
        Changed();
    }

    public string ExportCsvTo(string path)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Start,End,Minutes,App,Process,Title,Category,Idle");
        foreach (var a in _data.Activities.OrderBy(a => a.Start))
        {
            string[] fields = [a.Start.ToString("yyyy-MM-dd HH:mm:ss"), a.End.ToString("yyyy-MM-dd HH:mm:ss"), a.Minutes.ToString("0.0", CultureInfo.InvariantCulture),
                a.App, a.Process, a.Title, a.CategoryLabel, a.IsIdle ? "yes" : "no"];
            csv.AppendLine(string.Join(",", fields.Select(CsvField)));
        }
        File.WriteAllText(path, csv.ToString());
        return path;
    }

    private static string CsvField(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    // ------------------------------------------------------------------
    //  Figures
    // ------------------------------------------------------------------

    public AiSnapshot Snapshot
    {
        get
        {
            var now = DateTime.Now;
            var today = now.Date;
            var records = _data.Activities.Where(a => a.Start.Date == today).OrderBy(a => a.Start).ToList();
            var tracked = records.Where(a => !a.IsIdle).ToList();
            double trackedMinutes = tracked.Sum(a => a.Minutes);
            double deepMinutes = tracked.Where(a => a.Category == ActivityCategory.DeepWork).Sum(a => a.Minutes);
            int switches = records.Skip(1).Where((a, i) => a.App != records[i].App).Count();
            int score = trackedMinutes <= 0 ? 0 : Math.Clamp((int)Math.Round(100 * deepMinutes / trackedMinutes) - switches, 0, 100);
            var top = MinutesByApp(tracked).FirstOrDefault();
            var hours = FocusByHour(today);
            int peak = hours.Max() > 0 ? Array.IndexOf(hours, hours.Max()) : now.Hour;
            var projectOfTask = _data.Tasks.ToDictionary(t => t.Id, t => t.ProjectId);
            var week = _data.Sessions.Where(s => s.Start.Date > today.AddDays(-7)).ToList();
            var projects = _data.Projects
                .Select(p => (p.Name, week.Where(s => projectOfTask.GetValueOrDefault(s.TaskId) == p.Id).Sum(s => s.Duration.TotalMinutes), p.GoalHours))
                .ToList();
            var distractions = MinutesByApp(tracked.Where(a => a.Category == ActivityCategory.Distraction)).ToList();
            double weekAverage = Enumerable.Range(1, 7).Sum(d => FocusMinutesOn(today.AddDays(-d))) / 60 / 7;
            return new AiSnapshot(FirstName, FocusMinutesOn(today), deepMinutes, trackedMinutes, switches, score,
                top.Name ?? "no app yet", top.Minutes, peak, peak + 1,
                _data.Tasks.Where(t => !t.Done).Select(t => t.Title).ToList(), projects, distractions, weekAverage);
        }
    }

    public AiBrief Brief => AiCoach.Build(Snapshot);

    /// <summary>Each project's focus hours over the 7 days ending today, with its open tasks.</summary>
    public IReadOnlyList<ProjectRow> ProjectRows => Snapshot.Projects
        .Zip(_data.Projects, (figures, project) => new ProjectRow(project.Name, figures.Minutes / 60, project.GoalHours,
            TaskRows.Where(r => r.Task.ProjectId == project.Id).ToList()))
        .ToList();

    /// <summary>Focus minutes in each hour from 8 to 20.</summary>
    public double[] HourlyMinutes => FocusByHour(DateTime.Today)[8..21];

    /// <summary>Focus hours of the 7 days ending today, today last.</summary>
    public double[] WeekHours => LastSevenDays.Select(d => FocusMinutesOn(d) / 60).ToArray();

    public string[] DayLabels => LastSevenDays.Select(d => d.ToString("ddd")).ToArray();

    public double GoalProgress => Settings.DailyGoalHours <= 0 ? 0 : FocusMinutesOn(DateTime.Today) / 60 / Settings.DailyGoalHours;

    private static IEnumerable<DateTime> LastSevenDays => Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(i - 6));

    private static IEnumerable<(string Name, double Minutes)> MinutesByApp(IEnumerable<ActivityRecord> records) =>
        records.GroupBy(a => a.App).Select(g => (g.Key, g.Sum(a => a.Minutes))).OrderByDescending(g => g.Item2);

    private double FocusMinutesOn(DateTime day) => _data.Sessions.Where(s => s.Start.Date == day).Sum(s => s.Duration.TotalMinutes);

    private double[] FocusByHour(DateTime day)
    {
        var minutes = new double[24];
        foreach (var session in _data.Sessions.Where(s => s.Start.Date == day))
        {
            var end = session.End ?? DateTime.Now;
            for (var t = session.Start; t < end && t.Date == day;)
            {
                var next = t.Date.AddHours(t.Hour + 1);
                minutes[t.Hour] += ((next < end ? next : end) - t).TotalMinutes;
                t = next;
            }
        }
        return minutes;
    }

    private void Refresh()
    {
        foreach (var name in new[] { nameof(IsRunning), nameof(ElapsedText), nameof(ActiveTaskTitle), nameof(Snapshot), nameof(Brief), nameof(ProjectRows),
                     nameof(TodayActivities), nameof(HourlyMinutes), nameof(WeekHours), nameof(DayLabels), nameof(GoalProgress) })
            Raise(name);
    }

    // ------------------------------------------------------------------
    //  Chat with Tempo
    // ------------------------------------------------------------------

    public async Task AskAiAsync(string question)
    {
        AiMessages.Add(new AiMessage { IsUser = true, Text = question, TimeText = DateTime.Now.ToString("HH:mm") });
        var snapshot = Snapshot;
        string? reply = null;
        if (AiService.IsConfigured(Settings))
        {
            string error;
            try
            {
                reply = await AiService.AskAsync(Settings, Context(snapshot), question);
                error = AiService.LastError;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            reply ??= $"The AI service failed ({error}), so here is my local read.\n\n" + AiCoach.Answer(question, snapshot);
        }
        AiMessages.Add(new AiMessage { Text = reply ?? AiCoach.Answer(question, snapshot), TimeText = DateTime.Now.ToString("HH:mm") });
    }

    private static string Context(AiSnapshot s) =>
        $"Today's data for {s.FirstName}: {AiCoach.Format(s.FocusMinutes)} of focus sessions, {AiCoach.Format(s.TrackedMinutes)} tracked, " +
        $"{AiCoach.Format(s.DeepMinutes)} deep work, {s.SwitchCount} context switches, focus score {s.Score}/100, " +
        $"top app {s.TopApp} ({AiCoach.Format(s.TopAppMinutes)}), peak window {AiCoach.HourLabel(s.PeakStartHour)}–{AiCoach.HourLabel(s.PeakEndHour)}, " +
        $"daily focus average over the last week {s.WeekFocusAverageHours:0.0}h.\n" +
        $"Open tasks: {string.Join("; ", s.OpenTasks)}\n" +
        $"Projects this week: {string.Join("; ", s.Projects.Select(p => $"{p.Name} {AiCoach.Format(p.Minutes)} of {p.GoalHours:0}h"))}\n" +
        $"Distractions today: {string.Join("; ", s.Distractions.Select(d => $"{d.Name} {AiCoach.Format(d.Minutes)}"))}";
}
