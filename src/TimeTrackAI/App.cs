using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using TimeTrackAI.Models;
using TimeTrackAI.Services;

namespace TimeTrackAI;

public partial class App : Application
{
    private static Mutex? _mutex;
    private static bool _ownsMutex;
    private bool _quitting;

    /// <summary>Shared application state, available to every window.</summary>
    public static AppState State { get; set; } = null!;

    public static MainWindow? MainWindowInstance { get; private set; }
    public static WidgetWindow? Widget { get; private set; }
    public static TrayService? Tray { get; private set; }
    public static HotkeyService? Hotkeys { get; private set; }

    /// <summary>True while the application is shutting down (lets windows close).</summary>
    public static bool IsQuitting { get; private set; }

    /// <summary>Whether the floating timer is currently visible.</summary>
    public static bool WidgetVisible => Widget?.IsVisible == true;

    public static TaskItem? ActiveTaskOverride { get; set; }

    public App()
    {
        Log("App constructor reached. exe=" + Environment.ProcessPath + " base=" + AppContext.BaseDirectory);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log("Unhandled: " + args.ExceptionObject);
        DispatcherUnhandledException += (_, args) =>
        {
            Log("Dispatcher exception: " + args.Exception);
            args.Handled = true;
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        Log("OnStartup enter. args=" + string.Join(" ", e.Args));
        base.OnStartup(e);
        if (e.Args.Any(a => a.Equals("--diagnose", StringComparison.OrdinalIgnoreCase)))
        {
            Log("Diagnose mode requested; host and App initialized.");
            Shutdown();
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log("FATAL: " + args.ExceptionObject);
        DispatcherUnhandledException += (_, args) =>
        {
            Log("DISPATCHER FATAL: " + args.Exception);
            args.Handled = true;
        };

        // Single instance (per-user).
        _mutex = new Mutex(true, "Local\\TimeTrackAI.Singleton", out bool createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            Log("Another instance is already running.");
            Shutdown();
            return;
        }

        try
        {
            Log("Loading local data...");
            var data = StorageService.LoadOrCreate();
            Log($"Loaded data: {data.Tasks.Count} tasks, {data.Activities.Count} activities.");

            var themeArg = e.Args.FirstOrDefault(a => a.StartsWith("--theme=", StringComparison.OrdinalIgnoreCase));
            if (themeArg is not null && themeArg.Length > 8)
                data.Settings.Theme = themeArg[8..];
            ThemeService.Apply(data.Settings.Theme);
            Log($"Theme applied: {data.Settings.Theme} (light={ThemeService.IsLight}).");

            State = new AppState(data, firstRun: true);

            if (data.Settings.OnboardingVersion < 2)
            {
                Log("Showing first-run onboarding...");
                new SplashWindow().ShowDialog();
                data.Settings.OnboardingVersion = 2;
                data.Settings.SplashShown = true;
                State.SaveNow();
            }
            ApplyBootstrapAiKey();

            Log($"AI configured={AiService.IsConfigured(data.Settings)}, storedKey={AiService.HasStoredUserKey}, model={data.Settings.AiModel}");
            Log("Constructing main window...");
            MainWindowInstance = new MainWindow();
            Log("Showing main window...");
            MainWindowInstance.Show();
            Log("Main window shown.");
            if (e.Args.Any(a => a.Equals("--data", StringComparison.OrdinalIgnoreCase)))
                new DataWindow { Owner = MainWindowInstance }.Show();
            bool widgetDiagnose = e.Args.Any(a => a == "--widget" || a == "-m");
            if (widgetDiagnose)
                MainWindowInstance.Hide();
            if (data.Settings.ShowWidgetOnLaunch || widgetDiagnose)
            {
                Log("Showing widget...");
                ShowWidget();
            }

            Tray = new TrayService();
            Hotkeys = new HotkeyService(MainWindowInstance);
            if (data.Settings.StartWithWindows)
                StartupService.SetEnabled(true);
            Log($"Startup: setting={data.Settings.StartWithWindows}, registered={StartupService.IsEnabled()}");

            State.Start();
            Log("Timers and activity tracker started.");
            if (!widgetDiagnose && MainWindowInstance is not null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindowInstance.Activate();
                    MainWindowInstance.Topmost = true;
                    MainWindowInstance.Topmost = false;
                    MainWindowInstance.Focus();
                }), DispatcherPriority.ApplicationIdle);
            }

            // First-run flag is consumed after the guided setup.
            if (data.Settings.FirstRun)
            {
                data.Settings.FirstRun = false;
                State.SaveNow();
            }

            Log("Started. Data: " + StorageService.DataFile);
        }
        catch (Exception ex)
        {
            Log("Startup failed: " + ex);
            try
            {
                MessageBox.Show("TimeTrack AI could not start.\n\n" + ex.Message, "TimeTrack AI",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            Shutdown();
        }
    }

    // ------------------------------------------------------------------
    //  Export
    // ------------------------------------------------------------------

    /// <summary>Asks the user where to save the CSV export, then writes it.</summary>
    public static string? ExportCsvInteractive()
    {
        if (State is null) return null;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export TimeTracking activity",
            FileName = $"TimeTracking-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            DefaultExt = ".csv",
            Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true,
        };
        try
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) dlg.InitialDirectory = downloads;
        }
        catch { }

        var show = MainWindowInstance is null ? dlg.ShowDialog() : dlg.ShowDialog(MainWindowInstance);
        if (show != true) return null;

        return State.ExportCsvTo(dlg.FileName);
    }

    // ------------------------------------------------------------------
    //  Window / widget management
    // ------------------------------------------------------------------

    public static void ShowMain()
    {
        if (MainWindowInstance is null)
        {
            MainWindowInstance = new MainWindow();
            MainWindowInstance.Show();
        }
        else
        {
            MainWindowInstance.Show();
            if (MainWindowInstance.WindowState == WindowState.Minimized)
                MainWindowInstance.WindowState = WindowState.Normal;
            MainWindowInstance.Activate();
        }
        // Bring to the foreground so it is actually visible when toggled.
        MainWindowInstance.Topmost = true;
        MainWindowInstance.Topmost = false;
        Tray?.Sync();
    }

    public static void ShowWidget(bool force = false)
    {
        if (State is null) return;
        if (Widget is null)
        {
            Widget = new WidgetWindow();
            Widget.Closed += (_, _) => { Widget = null; Tray?.Sync(); };
        }
        Widget.Show();
        NativeWindow.SetTopmost(Widget, State.Settings.WidgetAlwaysOnTop);
        _widgetSuppressed = false;
        _widgetWasVisible = true;
        Tray?.Sync();
    }

    public static void HideWidget()
    {
        // Explicit hide: forget any suppression state so the widget stays
        // hidden until the user brings it back.
        _widgetSuppressed = false;
        _widgetWasVisible = false;
        Widget?.Hide();
        Tray?.Sync();
    }

    // Visibility suppression: when an app window is open, the floating
    // widget is hidden so it does not cover the app; it comes back when the
    // app is closed, minimized or hidden.
    private static bool _widgetSuppressed;
    private static bool _widgetWasVisible;

    /// <summary>Suppress / restore the widget's visibility (see note above).</summary>
    public static void SetWidgetSuppressed(bool suppressed)
    {
        if (Widget is null) return;
        if (suppressed)
        {
            if (Widget.IsVisible)
            {
                _widgetWasVisible = true;
                Widget.Hide();
            }
            _widgetSuppressed = true;
        }
        else
        {
            if (_widgetSuppressed && _widgetWasVisible)
            {
                Widget.Show();
                NativeWindow.SetTopmost(Widget, State.Settings.WidgetAlwaysOnTop);
            }
            _widgetSuppressed = false;
            _widgetWasVisible = false;
        }
    }

    public static void ToggleWidget()
    {
        if (WidgetVisible) HideWidget(); else ShowWidget(true);
    }

    public static void ApplyWidgetTopmost(bool topmost)
    {
        if (Widget is not null)
            NativeWindow.SetTopmost(Widget, topmost);
    }

    /// <summary>Saves data and exits the application for real.</summary>
    public static void Quit()
    {
        if (Current is not App app) return;
        app._quitting = true;
        IsQuitting = true;
        if (MainWindowInstance is not null)
            MainWindowInstance.AllowClose = true;
        try { State?.Shutdown(); } catch { }
        Tray?.Dispose();
        Hotkeys?.Dispose();
        Widget?.Close();
        MainWindowInstance?.Close();
        Current.Shutdown();
    }

    private static void ApplyBootstrapAiKey()
    {
        try
        {
            var bootstrap = Path.Combine(StorageService.DataDirectory, "gemini-key.txt");
            if (!File.Exists(bootstrap)) return;
            var key = File.ReadAllText(bootstrap).Trim();
            if (string.IsNullOrWhiteSpace(key)) return;
            // Preserve explicit user choice: never overwrite a key already saved.
            if (string.IsNullOrWhiteSpace(State.Settings.AiApiKey))
            {
                State.Settings.AiApiKey = key;
                State.Settings.AiProvider = "Gemini";
                State.Settings.AiBaseUrl = "https://generativelanguage.googleapis.com/v1beta";
                State.Settings.AiModel = "";
                State.SaveNow();
                Log("Gemini key imported from portable bootstrap file.");
            }
            File.Delete(bootstrap);
        }
        catch (Exception ex) { Log("Gemini key bootstrap failed: " + ex.Message); }
    }

    /// <summary>
    /// Applies a theme in the running instance: swaps the resource palette,
    /// rebuilds the main window at the same place and size, then closes the
    /// old window. Does nothing if the theme is already the saved one.
    /// </summary>
    public static void ReloadTheme(string theme)
    {
        if (State is null) return;

        // Resolve "Automatic" to the concrete palette and apply it BEFORE
        // building the new window.
        var resolved = ThemeService.Resolve(theme);
        if (string.Equals(State.Settings.Theme, theme, StringComparison.OrdinalIgnoreCase))
            return;
        State.Settings.Theme = theme;
        State.SaveNow();
        ThemeService.Apply(theme);

        var old = MainWindowInstance;
        if (old is null) return;

        var page = old.CurrentPage;
        bool wasMaximized = old.IsViewMaximized;
        var bounds = new Rect(old.Left, old.Top, old.Width, old.Height);

        // Let the old window close and stop it from staying on top.
        old.AllowClose = true;
        old.Topmost = false;

        var window = new MainWindow { PendingPage = page };
        MainWindowInstance = window;
        window.Show();
        if (wasMaximized)
            window.Dispatcher.BeginInvoke(new Func<WindowState>(() => window.WindowState = WindowState.Maximized),
                DispatcherPriority.Loaded);
        else { window.Left = bounds.Left; window.Top = bounds.Top; window.Width = bounds.Width; window.Height = bounds.Height; }

        // Close the old window shortly after the new one is shown.
        var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        closeTimer.Tick += (_, _) =>
        {
            closeTimer.Stop();
            old.AllowClose = true;
            old.Close();
        };
        closeTimer.Start();

        // Global hotkeys are bound to a window, so move them to the new one.
        Hotkeys?.Dispose();
        Hotkeys = new HotkeyService(window);
        Widget?.ApplyBackgroundMode();
        Tray?.Sync();
        Log($"Theme reloaded in-process: {theme} ({resolved}).");
    }

    public static void RestartForTheme(string theme)
    {
        if (State is null) return;
        State.Settings.Theme = theme; State.SaveNow();
        Log("Restarting for theme " + theme + "...");
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
        {
            MessageBox.Show("The theme was saved. Please reopen TimeTrack AI to apply it.", "TimeTrack AI", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try { State.Shutdown(); } catch { }
        _ownsMutex = false;
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        _mutex = null;
        try
        {
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
                Arguments = "--theme=" + theme,
            });
        }
        catch (Exception ex)
        {
            Log("Theme restart failed: " + ex);
            MessageBox.Show("The theme was saved. Please reopen TimeTrack AI to apply it.", "TimeTrack AI", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        IsQuitting = true;
        Current.Shutdown();
    }

    /// <summary>
    /// Hides the main window to the tray without stopping anything. The
    /// floating widget reappears once the window is gone.
    /// </summary>
    public static void HideMainToTray()
    {
        if (MainWindowInstance is null) return;
        MainWindowInstance.Hide();
        SetWidgetSuppressed(false);
        Tray?.ShowCloseHint();
        Tray?.Sync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (!_quitting)
        {
            try { State?.Shutdown(); } catch { }
            Tray?.Dispose();
            Hotkeys?.Dispose();
        }
        if (_ownsMutex)
        {
            try { _mutex?.ReleaseMutex(); } catch { }
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    public static void LogInfo(string message) => Log(message);

    private static void Log(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrackAI");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "startup.log"), line);
        }
        catch { }
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "TimeTrackAI-startup.log"), line); } catch { }
    }
}
