namespace TimeTrackAI.Views;

public partial class TimelineView : System.Windows.Controls.UserControl
{
    public TimelineView()
    {
        InitializeComponent();
    }
}
