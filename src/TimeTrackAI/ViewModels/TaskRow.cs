using TimeTrackAI.Models;

namespace TimeTrackAI.ViewModels;

public sealed record TaskRow(TaskItem Task, string Title, string ProjectName, bool IsRunning);

public sealed class AiMessage
{
    public bool IsUser { get; init; }
    public string Text { get; init; } = "";
    public string TimeText { get; init; } = "";
}

public sealed record ProjectRow(string Name, double Hours, double GoalHours, IReadOnlyList<TaskRow> Tasks);
