/*
 * Dashboard code-behind: every handler forwards to the shared App.State or the hosting MainWindow,
 * then shows a toast whose text is chosen from the state read after the change.
 */
using System.Windows;
using System.Windows.Controls;
using TimeTrackAI.ViewModels;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;

namespace TimeTrackAI.Views;

public partial class DashboardView : System.Windows.Controls.UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null outside a window or under another window type, which makes each Host?. call do nothing.
    /// </summary>
    private MainWindow? Host => Window.GetWindow(this) as MainWindow;

    private void NewTask_Click(object sender, RoutedEventArgs e) => Host?.ShowQuickAdd();

    private void ToggleFocus_Click(object sender, RoutedEventArgs e)
    {
        if (App.State is null) return;
        App.State.ToggleTimer();
        // IsRunning is read after the toggle, so true means a session just started.
        Host?.ShowToast(App.State.IsRunning ? "Focus session started. Protect the next block." : "Session saved. That time is yours.");
    }

    private void OpenCoach_Click(object sender, RoutedEventArgs e) => Host?.OpenTempo(null);

    private void ViewTimeline_Click(object sender, RoutedEventArgs e) => Host?.Navigate("timeline", fromUi: true);

    private void ViewTasks_Click(object sender, RoutedEventArgs e) => Host?.Navigate("projects", fromUi: true);

    private void TaskCheck_Click(object sender, RoutedEventArgs e)
    {
        if (App.State is null)
            return;

        if (sender is CheckBox cb && cb.Tag is TaskRow row)
        {
            App.State.SetTaskDone(row.Task, cb.IsChecked == true);
            // Done is read after SetTaskDone, so unchecking a task shows no toast.
            if (row.Task.Done)
                Host?.ShowToast("Task complete. That's one less open loop.");
        }
    }

    private void TaskPlay_Click(object sender, RoutedEventArgs e)
    {
        if (App.State is null)
            return;

        if (sender is Button b && b.Tag is TaskRow row)
        {
            App.State.StartTask(row.Task);
            // If the timer is running after StartTask, the toast names the row title; otherwise it
            // reports a pause.
            Host?.ShowToast(App.State.IsRunning ? "Focusing · " + row.Title : "Session paused.");
        }
    }
}
