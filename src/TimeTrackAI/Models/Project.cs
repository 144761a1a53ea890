namespace TimeTrackAI.Models;

public sealed class Project
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>Weekly goal.</summary>
    public double GoalHours { get; set; } = 5;
}

public sealed class TaskItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public Guid ProjectId { get; set; }
    public bool Done { get; set; }
}
