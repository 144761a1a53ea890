using System.Windows;
using TimeTrackAI.ViewModels;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;

namespace TimeTrackAI.Views;

public partial class ProjectsView : System.Windows.Controls.UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
    }

    private void NewTask_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.ShowQuickAdd();

    private void TaskCheck_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: TaskRow row } box)
            App.State.SetTaskDone(row.Task, box.IsChecked == true);
    }

    private void TaskPlay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TaskRow row })
            App.State.StartTask(row.Task);
    }
}
