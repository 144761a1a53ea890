namespace TimeTrackAI;

/// <summary>Test-side stand-in for the WPF App: the linked AiService and AppState log through LogInfo.</summary>
public static class App
{
    public static void LogInfo(string message) { }
}
