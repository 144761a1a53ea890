/*
 * Code-behind for a small always-available timer widget window, bound to the shared app state,
 * that can switch between an expanded and a compact layout and between a glass look and a clear
 * background. The constructor applies the saved layout, adjusts the native window once its handle
 * exists, captures the glass styling and places the window on load, and turns closing into hiding
 * unless the app is quitting. Layout changes, drags and pin toggles write back to
 * App.State.Settings and persist with SaveNow. Position is kept within the work area by
 * ClampToScreen and stored by SavePosition after each move or resize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TimeTrackAI.Models;
using TimeTrackAI.Services;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using NativeWindow = TimeTrackAI.Services.NativeWindow;

namespace TimeTrackAI;

public partial class WidgetWindow : Window
{
    /// <summary>
    /// Sizes in DIPs for the two layouts; ApplyCollapsedState picks one pair from _collapsed.
    /// </summary>
    private const double ExpandedWidth = 388;
    private const double ExpandedHeight = 246;
    private const double CollapsedWidth = 316;
    private const double CollapsedHeight = 112;

    private bool _collapsed;

    /// <summary>
    /// Original Shell styling captured from the XAML, so ApplyBackgroundMode can restore it after
    /// switching the clear background off.
    /// </summary>
    private Brush? _glassBackground;
    private Brush? _glassBorder;
    private Effect? _glassEffect;
    private Thickness _glassThickness;
    public WidgetWindow()
    {
        InitializeComponent();
        DataContext = App.State;
        _collapsed = App.State.Settings.WidgetCollapsed;
        ApplyCollapsedState(false);

        // Native tweaks need the window handle, which exists only from SourceInitialized onward.
        SourceInitialized += (_, _) =>
        {
            NativeWindow.RemoveFromAltTab(this);
            WidgetWindowNative.MakeNoActivate(this);
            NativeWindow.SetTopmost(this, App.State.Settings.WidgetAlwaysOnTop);
            UpdatePinVisual();
        };
        Loaded += (_, _) =>
        {
            // ??= keeps the first captured brushes if ApplyBackgroundMode already captured them
            // before Loaded fired.
            _glassBackground ??= Shell.Background;
            _glassBorder ??= Shell.BorderBrush;
            _glassEffect ??= Shell.Effect;
            _glassThickness = Shell.BorderThickness;
            ApplyBackgroundMode();
            PlaceOnScreen();
        };
        Closing += (_, e) =>
        {
            if (App.IsQuitting)
                return;
            // Closing is cancelled and the window hidden, so the same instance can be shown again;
            // only an app-wide quit lets it close.
            e.Cancel = true;
            App.HideWidget();
        };
    }

    public void ApplyBackgroundMode()
    {
        if (App.State is null) return;
        if (_glassBackground is null)
        {
            _glassBackground = Shell.Background;
            _glassBorder = Shell.BorderBrush;
            _glassEffect = Shell.Effect;
        }

        if (App.State.Settings.WidgetClearBackground)
        {
            Shell.Background = Brushes.Transparent;
            Shell.BorderBrush = Brushes.Transparent;
            Shell.BorderThickness = new Thickness(0);
            Shell.Effect = null;
            foreach (var decor in new UIElement[] { ReflectionLayer, GlowTop, GlowBottom, NoiseLayer, TopSheenLine, LeftSheenLine })
                decor.Visibility = Visibility.Collapsed;
            // One shadow instance is shared by both layout roots so text and bars stay legible
            // without the glass backdrop.
            var barEffect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 1, Opacity = 0.75 };
            ExpandedRoot.Effect = barEffect;
            CompactRoot.Effect = barEffect;
        }
        else
        {
            Shell.Background = _glassBackground;
            Shell.BorderBrush = _glassBorder;
            Shell.BorderThickness = _glassThickness;
            Shell.Effect = _glassEffect;
            foreach (var decor in new UIElement[] { ReflectionLayer, GlowTop, GlowBottom, NoiseLayer, TopSheenLine, LeftSheenLine })
                decor.Visibility = Visibility.Visible;
            ExpandedRoot.Effect = null;
            CompactRoot.Effect = null;
        }
    }

    private void UpdatePinVisual()
    {
        bool pinned = App.State.Settings.WidgetAlwaysOnTop;
        PinGlyph.Text = pinned ? "\uE77A" : "\uE718";
        PinGlyph.Foreground = (Brush)FindResource(pinned ? "Accent2Brush" : "TextMutedBrush");
        PinButton.ToolTip = pinned ? "Let other windows cover the widget" : "Keep the widget on top";
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        var settings = App.State.Settings;
        settings.WidgetAlwaysOnTop = !settings.WidgetAlwaysOnTop;
        // The WPF Topmost property and the native call are both set so the two stay in agreement,
        // then the choice is persisted.
        Topmost = settings.WidgetAlwaysOnTop;
        NativeWindow.SetTopmost(this, settings.WidgetAlwaysOnTop);
        UpdatePinVisual();
        App.State.SaveNow();
    }

    private void Play_Click(object sender, RoutedEventArgs e) => App.State.ToggleTimer();

    private void AddTask_Click(object sender, RoutedEventArgs e)
    {
        App.ShowMain();
        App.MainWindowInstance?.ShowQuickAdd();
    }

    private void Expand_Click(object sender, RoutedEventArgs e) => App.ShowMain();

    private void ExpandCompact_Click(object sender, RoutedEventArgs e) => SetCollapsed(false);

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the layout: a collapsed widget expands and an expanded one collapses.
        if (_collapsed)
            SetCollapsed(false);
        else
            SetCollapsed(true);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => App.HideWidget();

    private void SetCollapsed(bool collapsed)
    {
        _collapsed = collapsed;
        ApplyCollapsedState(true);
        App.State.Settings.WidgetCollapsed = collapsed;
        App.State.SaveNow();
        // Deferred to Loaded priority so clamping and saving see the size after layout has applied
        // the new Width and Height.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ClampToScreen();
            SavePosition();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Changes only the layout, without moving the window or saving settings.
    /// </summary>
    public void SetCollapsedForPreview(bool collapsed)
    {
        _collapsed = collapsed;
        ApplyCollapsedState(false);
    }

    private void ApplyCollapsedState(bool adjustPosition)
    {
        // ActualWidth is 0 before the first layout pass, so the requested Width is used instead.
        double oldW = ActualWidth > 0 ? ActualWidth : Width;
        double oldH = ActualHeight > 0 ? ActualHeight : Height;
        Width = _collapsed ? CollapsedWidth : ExpandedWidth;
        Height = _collapsed ? CollapsedHeight : ExpandedHeight;
        ExpandedRoot.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        CompactRoot.Visibility = _collapsed ? Visibility.Visible : Visibility.Collapsed;
        // Shifting by the size difference keeps the bottom-right corner fixed; expanded to
        // collapsed gives Left += 388 - 316 = 72 and Top += 246 - 112 = 134.
        if (adjustPosition && IsLoaded)
        {
            Left += oldW - Width;
            Top += oldH - Height;
            ClampToScreen();
        }
    }

    private void PlaceOnScreen()
    {
        var settings = App.State.Settings;
        // NaN in the settings means no position has been saved yet.
        if (!double.IsNaN(settings.WidgetX) && !double.IsNaN(settings.WidgetY))
        {
            Left = settings.WidgetX;
            Top = settings.WidgetY;
        }
        else
        {
            // Default spot is 20 DIPs in from the bottom-right of the work area; with a 1920 by
            // 1040 area and the expanded size, Left = 1920 - 388 - 20 = 1512 and Top = 1040 - 246
            // - 20 = 774.
            var work = WorkAreaDips();
            Left = work.Right - Width - 20;
            Top = work.Bottom - Height - 20;
        }
        ClampToScreen();
        SavePosition();
    }

    private void ClampToScreen()
    {
        var work = WorkAreaDips();
        if (double.IsNaN(Left) || double.IsNaN(Top)) return;
        // The window may overhang each edge by 6 DIPs. Math.Max keeps the upper bound above the
        // lower one when the window is wider or taller than the work area, because Math.Clamp
        // throws if min exceeds max.
        Left = Math.Clamp(Left, work.Left - 6, Math.Max(work.Left, work.Right - Width + 6));
        Top = Math.Clamp(Top, work.Top - 6, Math.Max(work.Top, work.Bottom - Height + 6));
    }

    /// <summary>
    /// SystemParameters.WorkArea is the primary display's work area, already in DIPs, so it
    /// compares directly with Left and Top.
    /// </summary>
    private Rect WorkAreaDips() => SystemParameters.WorkArea;

    private void SavePosition()
    {
        if (double.IsNaN(Left) || double.IsNaN(Top)) return;
        App.State.Settings.WidgetX = Left;
        App.State.Settings.WidgetY = Top;
        App.State.SaveNow();
    }

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that land inside a Button are left alone so the click reaches the button instead
        // of starting a drag.
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
            return;
        if (e.ClickCount == 2)
        {
            App.ShowMain();
            e.Handled = true;
            return;
        }
        // DragMove runs until the button is released and throws if the left button is no longer
        // down, so failures are swallowed and the position is only clamped and saved after a
        // completed drag.
        try
        {
            DragMove();
            ClampToScreen();
            SavePosition();
        }
        catch { }
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ClampToScreen();
        SavePosition();
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
                return match;
            // Visual elements are walked up the visual tree. Content elements such as a Run inside
            // a TextBlock are not Visuals, so they use the logical parent instead.
            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
