using System.Globalization;
using System.Windows;

namespace TimeTrackAI;

/// <summary>First-run onboarding: the user's name and daily goal. App saves afterwards.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        NameBox.Text = App.State.Settings.UserName;
        GoalBox.Text = App.State.Settings.DailyGoalHours.ToString(CultureInfo.CurrentCulture);
        Loaded += (_, _) => NameBox.Focus();
    }

    private void GetStarted_Click(object sender, RoutedEventArgs e)
    {
        var settings = App.State.Settings;
        settings.UserName = NameBox.Text.Trim();
        if (double.TryParse(GoalBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var hours) && hours > 0)
            settings.DailyGoalHours = hours;
        Close();
    }
}
