using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TimeTrackAI.Models;

namespace TimeTrackAI.Services;

/// <summary>Keeps all data in one JSON file in the local data folder.</summary>
public static class StorageService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // The widget's unset position is NaN.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string DataDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrackAI");

    public static string DataFile => Path.Combine(DataDirectory, "data.json");

    public static AppData LoadOrCreate()
    {
        if (File.Exists(DataFile))
            return JsonSerializer.Deserialize<AppData>(File.ReadAllText(DataFile), Options) ?? new AppData();

        var data = new AppData
        {
            Seeded = true,
            Projects =
            [
                new() { Name = "Deep work", GoalHours = 20 },
                new() { Name = "Meetings", GoalHours = 6 },
                new() { Name = "Learning", GoalHours = 4 },
            ],
        };
        Save(data);
        return data;
    }

    public static void Save(AppData data)
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(DataFile, JsonSerializer.Serialize(data, Options));
    }
}
