/*
 * Chat view code-behind: typed text goes to App.State.AskAiAsync, and the view keeps the chat
 * scrolled to the end by listening to AiMessages only while it is loaded. Clearing replaces the
 * history with one greeting.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TimeTrackAI.Views;

public partial class InsightsView : System.Windows.Controls.UserControl
{
    private bool _subscribed;

    public InsightsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The flag stops a repeated Loaded event from attaching the handler twice; Unloaded
            // detaches it so the app-wide collection does not keep this view alive.
            if (!_subscribed)
            {
                App.State.AiMessages.CollectionChanged += Messages_CollectionChanged;
                _subscribed = true;
            }

            ChatScroll.ScrollToEnd();
        };
        Unloaded += (_, _) =>
        {
            if (_subscribed)
            {
                App.State.AiMessages.CollectionChanged -= Messages_CollectionChanged;
                _subscribed = false;
            }
        };
    }

    private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Background priority holds the scroll until layout has placed the new message.
        Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void AskTempo_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.OpenTempo(null);

    private void SendChat_Click(object sender, RoutedEventArgs e) => SendChat();

    private void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        SendChat();
        // Marking Enter as handled stops it from being processed further after sending.
        e.Handled = true;
    }

    private void SendChat()
    {
        if (App.State is null) return;
        var text = ChatInput.Text.Trim();
        if (text.Length == 0) return;
        // The input is cleared before the call, which is not awaited, so the box is free while the
        // reply is pending.
        ChatInput.Text = "";
        _ = App.State.AskAiAsync(text);
        Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ClearChat_Click(object sender, RoutedEventArgs e)
    {
        if (App.State is null) return;
        App.State.AiMessages.Clear();
        // Leaves a single greeting stamped with the current 24-hour time, such as 14:05.
        App.State.AiMessages.Add(new ViewModels.AiMessage
        {
            IsUser = false,
            Text = $"Fresh page, {App.State.FirstName}. Ask me what changed this week, where your peak hours went, or how to plan tomorrow.",
            TimeText = DateTime.Now.ToString("HH:mm")
        });
    }
}
