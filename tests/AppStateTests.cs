using TimeTrackAI.Models;
using TimeTrackAI.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeTrackAI.Tests;

/// <summary>Runs AppState as App joins it, on a temporary data folder.</summary>
public abstract class DataFolderTest : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("timetrack-").FullName;

    protected DataFolderTest() => StorageService.DataDirectory = _folder;

    protected static AppState Start() => new(StorageService.LoadOrCreate(), firstRun: true);

    public void Dispose() => Directory.Delete(_folder, true);
}

public sealed class AppStateTests : DataFolderTest
{
    [Fact]
    public void FirstStartSeedsAndTheNextStartReadsBackWhatWasSaved()
    {
        var data = StorageService.LoadOrCreate();
        Assert.True(data.Seeded);
        Assert.NotEmpty(data.Projects);
        Assert.Empty(data.Activities);
        Assert.Empty(data.Sessions);

        var state = new AppState(data, firstRun: true);
        state.AddTask("Write the report", data.Projects[0].Name);
        state.ToggleTimer();
        state.Shutdown();

        var again = StorageService.LoadOrCreate();
        Assert.Equal(data.Projects.Select(p => p.Name), again.Projects.Select(p => p.Name));
        Assert.Equal("Write the report", Assert.Single(again.Tasks).Title);
        Assert.NotNull(Assert.Single(again.Sessions).End);
    }

    [Fact]
    public void TimerStartsPausesAndSwitchesBetweenTasks()
    {
        var state = Start();
        state.AddTask("First", "");
        state.AddTask("Second", "");
        var first = state.TaskRows[0].Task;
        var second = state.TaskRows[1].Task;

        state.ToggleTimer();
        Assert.True(state.IsRunning);
        Assert.Equal("First", state.ActiveTaskTitle);
        Assert.True(state.TaskRows[0].IsRunning);

        state.StartTask(second);
        Assert.True(state.IsRunning);
        Assert.Equal("Second", state.ActiveTaskTitle);
        Assert.Equal([false, true], state.TaskRows.Select(r => r.IsRunning));

        state.StartTask(second);
        Assert.False(state.IsRunning);

        state.ToggleTimer();
        Assert.Equal("Second", state.ActiveTaskTitle);
        state.ToggleTimer();

        var sessions = StorageService.LoadOrCreate().Sessions;
        Assert.Equal([first.Id, second.Id, second.Id], sessions.Select(s => s.TaskId));
        Assert.All(sessions, s => Assert.NotNull(s.End));
    }

    [Fact]
    public void QuickAddMakesTheProjectItNamesAndSkipsAnEmptyTitle()
    {
        var state = Start();
        state.AddTask("   ", "Garden");
        Assert.Empty(state.TaskRows);

        state.AddTask(" Plant tulips ", "Garden");
        state.AddTask("Water", "garden");
        Assert.Equal(["Plant tulips", "Water"], state.TaskRows.Select(r => r.Title));
        Assert.All(state.TaskRows, r => Assert.Equal("Garden", r.ProjectName));
        Assert.Single(StorageService.LoadOrCreate().Projects, p => p.Name == "Garden");
    }

    [Fact]
    public void DoneTaskLeavesTheOpenList()
    {
        var state = Start();
        state.AddTask("Ship it", "");
        state.AddTask("Review", "");
        state.SetTaskDone(state.TaskRows[0].Task, true);

        Assert.Equal(["Review"], state.TaskRows.Select(r => r.Title));
        Assert.Equal(["Review"], state.Snapshot.OpenTasks);
        Assert.Equal("Review", state.ActiveTaskTitle);
    }

    [Fact]
    public void SamplesExtendSwitchAndTurnIdleIntoItsOwnRecord()
    {
        var data = StorageService.LoadOrCreate();
        var state = new AppState(data, firstRun: true);
        var t0 = DateTime.Today.AddHours(10);

        state.RecordSample("code", "a.cs", TimeSpan.Zero, t0);
        state.RecordSample("Code", "b.cs", TimeSpan.Zero, t0.AddSeconds(5));
        var code = Assert.Single(data.Activities);
        Assert.Equal(("Visual Studio Code", "b.cs", t0.AddSeconds(5), true), (code.App, code.Title, code.End, code.IsLive));

        state.RecordSample("slack", "general", TimeSpan.Zero, t0.AddSeconds(10));
        Assert.False(code.IsLive);
        Assert.Equal(t0.AddSeconds(10), code.End);
        var slack = data.Activities[1];
        Assert.Equal((ActivityCategory.Communication, true), (slack.Category, slack.IsLive));

        state.RecordSample("slack", "general", TimeSpan.FromMinutes(2), t0.AddMinutes(3));
        state.RecordSample("slack", "general", TimeSpan.FromMinutes(4), t0.AddMinutes(5));
        state.RecordSample("slack", "general", TimeSpan.FromMinutes(5), t0.AddMinutes(6));
        var idle = data.Activities[2];
        Assert.Equal(t0.AddMinutes(1), slack.End);
        Assert.Equal((true, t0.AddMinutes(1), t0.AddMinutes(6)), (idle.IsIdle, idle.Start, idle.End));

        state.RecordSample("chrome", "Lofi - YouTube", TimeSpan.Zero, t0.AddMinutes(7));
        Assert.False(idle.IsLive);
        Assert.Equal(("Google Chrome", ActivityCategory.Distraction), (data.Activities[3].App, data.Activities[3].Category));
        state.RecordSample("chrome", "Docs - Google Chrome", TimeSpan.Zero, t0.AddMinutes(8));
        Assert.Equal(ActivityCategory.Neutral, data.Activities[4].Category);

        data.Activities.Add(new ActivityRecord { App = "Slack", Start = t0.AddDays(-1), End = t0.AddDays(-1).AddMinutes(5) });
        Assert.Equal(data.Activities.Take(5).Reverse(), state.TodayActivities);
    }

    [Fact]
    public void ClearHistoryEndsTheRunAndKeepsProjectsAndTasks()
    {
        var state = Start();
        state.AddTask("Keep me", "");
        state.ToggleTimer();
        state.RecordSample("code", "x", TimeSpan.Zero, DateTime.Now);

        state.ClearHistory();

        Assert.False(state.IsRunning);
        var saved = StorageService.LoadOrCreate();
        Assert.Empty(saved.Activities);
        Assert.Empty(saved.Sessions);
        Assert.Equal("Keep me", Assert.Single(saved.Tasks).Title);
        Assert.NotEmpty(saved.Projects);
    }

    [Fact]
    public void CsvExportQuotesFieldsThatNeedIt()
    {
        var state = Start();
        var t0 = DateTime.Today.AddHours(9);
        state.RecordSample("excel", "Budget, \"Q3\"", TimeSpan.Zero, t0);
        state.RecordSample("excel", "Budget, \"Q3\"", TimeSpan.Zero, t0.AddMinutes(30));

        var path = state.ExportCsvTo(Path.Combine(StorageService.DataDirectory, "out.csv"));

        var lines = File.ReadAllLines(path);
        Assert.Equal("Start,End,Minutes,App,Process,Title,Category,Idle", lines[0]);
        Assert.Equal($"{t0:yyyy-MM-dd} 09:00:00,{t0:yyyy-MM-dd} 09:30:00,30.0,Excel,excel,\"Budget, \"\"Q3\"\"\",Deep work,no", lines[1]);
    }

    [Fact]
    public void SnapshotFiguresAndBriefComeFromTheDaysRecords()
    {
        var today = DateTime.Today;
        var project = new Project { Name = "Atlas", GoalHours = 10 };
        var task = new TaskItem { Title = "Atlas API", ProjectId = project.Id };
        ActivityRecord Record(string app, ActivityCategory category, int from, int to) =>
            new() { App = app, Category = category, Start = today.AddMinutes(from), End = today.AddMinutes(to) };
        var data = new AppData
        {
            Projects = [project],
            Tasks = [task],
            Activities =
            [
                Record("Visual Studio Code", ActivityCategory.DeepWork, 540, 600),
                Record("Google Chrome", ActivityCategory.Distraction, 600, 630),
                Record("Visual Studio Code", ActivityCategory.DeepWork, 630, 660),
                new() { App = "Idle", IsIdle = true, Start = today.AddMinutes(660), End = today.AddMinutes(700) },
            ],
            Sessions =
            [
                new() { TaskId = task.Id, Start = today.AddMinutes(550), End = today.AddMinutes(640) },
                new() { TaskId = task.Id, Start = today.AddDays(-2), End = today.AddDays(-2).AddHours(3) },
                new() { TaskId = task.Id, Start = today.AddDays(-7), End = today.AddDays(-7).AddHours(4) },
            ],
        };
        data.Settings.DailyGoalHours = 3;
        var state = new AppState(data, firstRun: false);

        var s = state.Snapshot;
        Assert.Equal((90.0, 120.0, 90.0), (s.FocusMinutes, s.TrackedMinutes, s.DeepMinutes));
        Assert.Equal((3, 72), (s.SwitchCount, s.Score));
        Assert.Equal(("Visual Studio Code", 90.0), (s.TopApp, s.TopAppMinutes));
        Assert.Equal((9, 10), (s.PeakStartHour, s.PeakEndHour));
        Assert.Equal([("Google Chrome", 30.0)], s.Distractions);
        Assert.Equal([("Atlas", 270.0, 10.0)], s.Projects);
        Assert.Equal(1.0, s.WeekFocusAverageHours, 6);
        var row = Assert.Single(state.ProjectRows);
        Assert.Equal(("Atlas", 4.5, 10.0), (row.Name, row.Hours, row.GoalHours));
        Assert.Equal(task, Assert.Single(row.Tasks).Task);

        Assert.Equal([50.0, 40.0], state.HourlyMinutes[1..3]);
        Assert.Equal(13, state.HourlyMinutes.Length);
        Assert.Equal([0, 0, 0, 0, 3, 0, 1.5], state.WeekHours);
        Assert.Equal(today.ToString("ddd"), state.DayLabels[^1]);
        Assert.Equal(0.5, state.GoalProgress, 6);
        Assert.Equal("50% above your daily rhythm.", state.Brief.Headline);
        Assert.Contains("Visual Studio Code", state.Brief.Body);
    }

    [Fact]
    public void ScoreIsHeldAtZeroAndTheBriefStaysQuietWithNothingTracked()
    {
        var today = DateTime.Today;
        var data = new AppData
        {
            Activities = Enumerable.Range(0, 12).Select(i => new ActivityRecord
                { App = i % 2 == 0 ? "Slack" : "Outlook", Category = ActivityCategory.Communication, Start = today.AddMinutes(600 + i), End = today.AddMinutes(601 + i) }).ToList(),
        };
        var state = new AppState(data, firstRun: false);
        Assert.Equal(0, state.Snapshot.Score);
        Assert.Equal("A clear desk for your attention.", state.Brief.Headline);

        Assert.Equal(0, new AppState(new AppData(), firstRun: false).Snapshot.Score);
    }
}
