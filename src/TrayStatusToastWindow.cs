/*
 * Shows a small topmost notice near the bottom-right of the work area on the screen under the
 * cursor, then closes it after a given time. The notice has a colored dot and one line of text and
 * does not take focus. ShowAboveTaskbar places and shows the window, then starts a delayed
 * CloseToast. CloseToast can also be called directly and closes the window only once, because of
 * the _isClosing guard. After that, ShowAboveTaskbar does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfMedia = System.Windows.Media;

namespace RenriLia;

public sealed class TrayStatusToastWindow : Window
{
    /// <summary>
    /// Fixed size, also used in the placement math.
    /// </summary>
    private const double ToastWidth = 214;
    private const double ToastHeight = 42;

    private bool _isClosing;

    public TrayStatusToastWindow(string text, WpfMedia.Color accentColor)
    {
        Width = ToastWidth;
        Height = ToastHeight;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the toast does not take focus from the active window.
        ShowActivated = false;
        Topmost = true;
        Title = "FoxDesk";

        // The caller's accent color fills the status dot.
        var accent = new SolidColorBrush(accentColor);
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(WpfMedia.Color.FromRgb(220, 228, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(12, 0, 12, 0),
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 5,
                Opacity = 0.2,
                Color = WpfMedia.Color.FromRgb(17, 24, 39)
            }
        };

        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = accent,
            Margin = new Thickness(0, 0, 8, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(WpfMedia.Color.FromRgb(17, 24, 39)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        card.Child = panel;
        Content = card;
    }

    public void ShowAboveTaskbar(TimeSpan duration)
    {
        if (_isClosing)
        {
            return;
        }

        // Working-area bounds are physical pixels, converted using the main window's DPI scale, or
        // 1 when there is no main window.
        var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        var dpi = Application.Current.MainWindow is { } window
            ? VisualTreeHelper.GetDpi(window)
            : new DpiScale(1, 1);
        var workArea = screen.WorkingArea;
        var workLeft = workArea.Left / dpi.DpiScaleX;
        var workTop = workArea.Top / dpi.DpiScaleY;
        var workRight = workArea.Right / dpi.DpiScaleX;
        var workBottom = workArea.Bottom / dpi.DpiScaleY;
        // Aims for an 18-unit gap from the right and bottom edges, clamped to stay 10 units
        // inside. Example: work area 1920 by 1040. Left becomes clamp(1688, 10, 1696) = 1688 and
        // Top becomes clamp(980, 10, 988) = 980.
        Left = Math.Clamp(workRight - ToastWidth - 18, workLeft + 10, workRight - ToastWidth - 10);
        Top = Math.Clamp(workBottom - ToastHeight - 18, workTop + 10, workBottom - ToastHeight - 10);
        Show();
        // Not awaited, so this returns at once. If CloseToast already ran, the later call returns
        // early through the guard.
        _ = CloseAfterDelayAsync(duration);
    }

    public void CloseToast()
    {
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        // Close is queued at Background priority, and an InvalidOperationException from it is
        // swallowed.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                Close();
            }
            catch (InvalidOperationException)
            {
            }
        }, DispatcherPriority.Background);
    }

    private async Task CloseAfterDelayAsync(TimeSpan duration)
    {
        await Task.Delay(duration);
        CloseToast();
    }
}
