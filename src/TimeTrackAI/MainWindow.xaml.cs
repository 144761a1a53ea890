using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TimeTrackAI.Views;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using RadioButton = System.Windows.Controls.RadioButton;

namespace TimeTrackAI;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    public MainWindow()
    {
        InitializeComponent();
        DataContext = App.State;
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Toast.Visibility = Visibility.Collapsed;
        };
        // The widget stays hidden while this window is open (see App.SetWidgetSuppressed).
        IsVisibleChanged += (_, _) => SyncWidget();
        StateChanged += (_, _) => SyncWidget();
        Loaded += (_, _) => Navigate(PendingPage ?? "dashboard");
    }

    /// <summary>The page to open on, set before Show.</summary>
    public string? PendingPage { get; set; }

    public string CurrentPage { get; private set; } = "";

    public bool IsViewMaximized => WindowState == WindowState.Maximized;

    /// <summary>Lets the window close instead of going to the tray.</summary>
    public bool AllowClose { get; set; }

    public void Navigate(string page, bool fromUi = false)
    {
        if (page == CurrentPage) return;
        CurrentPage = page;
        PageHost.Content = page switch
        {
            "timeline" => new TimelineView(),
            "projects" => new ProjectsView(),
            "insights" => new InsightsView(),
            "settings" => new SettingsView(),
            _ => new DashboardView(),
        };
        foreach (var item in Rail.Children.OfType<RadioButton>())
            item.IsChecked = (string)item.Tag == page;
    }

    private void Rail_Checked(object sender, RoutedEventArgs e) => Navigate((string)((RadioButton)sender).Tag, fromUi: true);

    public void OpenTempo(string? question)
    {
        Navigate("insights");
        if (PageHost.Content is InsightsView insights)
            Dispatcher.BeginInvoke(() => insights.ChatInput.Focus(), DispatcherPriority.Loaded);
        if (!string.IsNullOrWhiteSpace(question))
            _ = App.State.AskAiAsync(question);
    }

    public void ShowToast(string message)
    {
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    public void ShowQuickAdd()
    {
        QuickTitle.Text = "";
        QuickProject.ItemsSource = App.State.ProjectRows.Select(p => p.Name).ToList();
        QuickProject.Text = "";
        QuickAddPanel.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(() => QuickTitle.Focus(), DispatcherPriority.Loaded);
    }

    private void QuickAdd_Click(object sender, RoutedEventArgs e)
    {
        QuickAddPanel.Visibility = Visibility.Collapsed;
        if (QuickTitle.Text.Trim().Length == 0) return;
        App.State.AddTask(QuickTitle.Text, QuickProject.Text);
        ShowToast("Task added.");
    }

    private void QuickCancel_Click(object sender, RoutedEventArgs e) => QuickAddPanel.Visibility = Visibility.Collapsed;

    private void QuickAdd_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) QuickAdd_Click(sender, e);
        else if (e.Key == Key.Escape) QuickCancel_Click(sender, e);
    }

    private void SyncWidget()
    {
        if (App.MainWindowInstance == this)
            App.SetWidgetSuppressed(IsVisible && WindowState != WindowState.Minimized);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (AllowClose || App.IsQuitting) return;
        e.Cancel = true;
        if (App.State.Settings.CloseToTray)
            App.HideMainToTray();
        else
            Dispatcher.BeginInvoke(App.Quit);
    }
}
