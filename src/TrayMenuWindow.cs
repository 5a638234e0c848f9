/*
 * Builds and shows a borderless, topmost tray popup menu. The menu has an info block with the
 * device ID, PIN and version, then rows to check for updates, create a support report, switch two
 * settings on or off, and exit. The constructor builds every row through CreateMenuItem or
 * CreateStateItem, which share CreateMenuShell and WireMenuInteraction. It keeps the title text
 * blocks and toggle borders in fields so the Set methods and ApplyLanguage can change them later
 * without rebuilding. A click only runs the caller's action, so the caller must push any new state
 * back through SetAutostartEnabled, SetKeepIdAndCodeEnabled or SetUpdateEnabled. Once CloseMenu
 * has run, ShowNearCursor does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfMedia = System.Windows.Media;

namespace RenriLia;

public sealed class TrayMenuWindow : Window
{
    /// <summary>
    /// Sets the window width and is also used in the placement math, in device-independent units.
    /// </summary>
    private const double MenuWidth = 202;
    /// <summary>
    /// Height used for placement when measuring gives 1 or less.
    /// </summary>
    private const double MenuHeightFallback = 184;
    /// <summary>
    /// Shared brushes: accent colors an on toggle track and a hovered title, hover tints a hovered
    /// row, and toggle-off colors an off track.
    /// </summary>
    private static readonly SolidColorBrush AccentBrush = new(WpfMedia.Color.FromRgb(233, 82, 42));
    private static readonly SolidColorBrush InkBrush = new(WpfMedia.Color.FromRgb(17, 24, 39));
    private static readonly SolidColorBrush MutedBrush = new(WpfMedia.Color.FromRgb(94, 109, 130));
    private static readonly SolidColorBrush HoverBrush = new(WpfMedia.Color.FromRgb(255, 241, 236));
    private static readonly SolidColorBrush TransparentBrush = Brushes.Transparent;
    private static readonly SolidColorBrush ToggleOffBrush = new(WpfMedia.Color.FromRgb(214, 222, 234));

    /// <summary>
    /// Kept so SetUpdateEnabled can dim and block this row, and so ApplyLanguage can read its
    /// current IsEnabled.
    /// </summary>
    private readonly Border _updateItem;
    private readonly TextBlock _updateTitle;
    private readonly TextBlock _supportReportTitle;
    private readonly TextBlock _autostartTitle;
    private readonly TextBlock _keepIdAndCodeTitle;
    private readonly TextBlock _exitTitle;
    /// <summary>
    /// The track and thumb of each toggle, which SetToggleState restyles.
    /// </summary>
    private readonly Border _autostartToggle;
    private readonly Border _autostartToggleThumb;
    private readonly Border _keepIdAndCodeToggle;
    private readonly Border _keepIdAndCodeToggleThumb;
    /// <summary>
    /// Set by the first CloseMenu call and never cleared, so a second close is skipped and the menu
    /// cannot be shown again.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// The three booleans set the initial visual state. The actions run on row clicks, and the menu
    /// neither closes itself nor flips a toggle when they do.
    /// </summary>
    public TrayMenuWindow(
        bool autostartEnabled,
        bool keepIdAndCodeEnabled,
        bool updateEnabled,
        string deviceId,
        string code,
        string version,
        Action update,
        Action supportReport,
        Action toggleAutostart,
        Action toggleKeepIdAndCode,
        Action exit)
    {
        Width = MenuWidth;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Title = "FoxDesk";
        // Clicking elsewhere or switching windows deactivates the menu, which then closes.
        Deactivated += (_, _) => CloseMenu();

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(WpfMedia.Color.FromRgb(220, 228, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(6),
            Effect = new DropShadowEffect
            {
                BlurRadius = 17,
                ShadowDepth = 5,
                Opacity = 0.18,
                Color = WpfMedia.Color.FromRgb(17, 24, 39)
            }
        };

        var panel = new StackPanel();
        // The order of these Add calls fixes the top-to-bottom order of the rows.
        panel.Children.Add(CreateInfoBlock(deviceId, code, version));
        (_updateItem, _updateTitle) = CreateMenuItem(FoxDeskLanguage.T("Tray.CheckUpdates"), update);
        panel.Children.Add(_updateItem);
        (Border supportReportItem, _supportReportTitle) = CreateMenuItem(FoxDeskLanguage.T("Tray.SupportReport"), supportReport);
        panel.Children.Add(supportReportItem);
        (Border autostartItem, _autostartTitle, _autostartToggle, _autostartToggleThumb) = CreateAutostartItem(toggleAutostart);
        panel.Children.Add(autostartItem);
        (Border keepItem, _keepIdAndCodeTitle, _keepIdAndCodeToggle, _keepIdAndCodeToggleThumb) = CreateStateItem(FoxDeskLanguage.T("Tray.KeepIdPin"), toggleKeepIdAndCode);
        panel.Children.Add(keepItem);
        (Border exitItem, _exitTitle) = CreateMenuItem(FoxDeskLanguage.T("Tray.Exit"), exit);
        panel.Children.Add(exitItem);

        card.Child = panel;
        Content = card;
        // These run last because they read the fields assigned above.
        SetAutostartEnabled(autostartEnabled);
        SetKeepIdAndCodeEnabled(keepIdAndCodeEnabled);
        SetUpdateEnabled(updateEnabled);
    }

    public void ShowNearCursor()
    {
        if (_isClosing)
        {
            return;
        }

        // The WinForms cursor position and screen bounds are in physical pixels, so they are
        // divided by the DPI scale to get WPF units.
        var point = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromPoint(point);
        // The scale comes from the application's main window, or 1 when there is none.
        var dpi = Application.Current.MainWindow is { } window
            ? VisualTreeHelper.GetDpi(window)
            : new DpiScale(1, 1);
        var cursorX = point.X / dpi.DpiScaleX;
        var cursorY = point.Y / dpi.DpiScaleY;
        var workArea = screen.WorkingArea;
        var workLeft = workArea.Left / dpi.DpiScaleX;
        var workTop = workArea.Top / dpi.DpiScaleY;
        var workRight = workArea.Right / dpi.DpiScaleX;
        var workBottom = workArea.Bottom / dpi.DpiScaleY;

        // SizeToContent.Height makes the height depend on content, so the window is measured
        // before Show to know its height for placement.
        Measure(new Size(MenuWidth, double.PositiveInfinity));
        var menuHeight = DesiredSize.Height > 1 ? DesiredSize.Height : MenuHeightFallback;
        // The right edge lands 12 units right of the cursor and the bottom edge 10 units above it,
        // kept 10 units inside the work area. Example: cursor at (1900, 1060), work area 1920 by
        // 1040, menu height 200. Left becomes clamp(1710, 10, 1708) = 1708 and Top becomes
        // clamp(850, 10, 830) = 830.
        Left = Math.Clamp(cursorX - MenuWidth + 12, workLeft + 10, workRight - MenuWidth - 10);
        Top = Math.Clamp(cursorY - menuHeight - 10, workTop + 10, workBottom - menuHeight - 10);
        Show();
        // Activation gives the menu focus, so the Deactivated handler fires when focus leaves.
        Activate();
    }

    public void CloseMenu()
    {
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        // Close is queued at Background priority, so it runs after the current handler, such as
        // Deactivated, returns. An InvalidOperationException from it is logged instead of
        // propagating.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                Close();
            }
            catch (InvalidOperationException ex)
            {
                FoxDeskLog.Write("tray", "menu close ignored: " + ex.Message);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Only changes the appearance; the caller's action is not invoked.
    /// </summary>
    public void SetAutostartEnabled(bool enabled)
    {
        SetToggleState(_autostartToggle, _autostartToggleThumb, enabled);
    }

    public void SetKeepIdAndCodeEnabled(bool enabled)
    {
        SetToggleState(_keepIdAndCodeToggle, _keepIdAndCodeToggleThumb, enabled);
    }

    public void SetUpdateEnabled(bool enabled)
    {
        // A disabled row ignores hover and clicks through the IsEnabled checks in
        // WireMenuInteraction. It is dimmed, and its title switches to the checking-update text.
        _updateItem.IsEnabled = enabled;
        _updateItem.Opacity = enabled ? 1 : 0.55;
        _updateTitle.Text = enabled ? FoxDeskLanguage.T("Tray.CheckUpdates") : FoxDeskLanguage.T("Tray.CheckingUpdate");
    }

    /// <summary>
    /// Rereads the row titles for the current language. The update row goes through
    /// SetUpdateEnabled with its current IsEnabled so its text matches its state. The "ID", "PIN"
    /// and "Version" labels are literal and stay unchanged.
    /// </summary>
    public void ApplyLanguage()
    {
        _supportReportTitle.Text = FoxDeskLanguage.T("Tray.SupportReport");
        _autostartTitle.Text = FoxDeskLanguage.T("Tray.Autostart");
        _keepIdAndCodeTitle.Text = FoxDeskLanguage.T("Tray.KeepIdPin");
        _exitTitle.Text = FoxDeskLanguage.T("Tray.Exit");
        SetUpdateEnabled(_updateItem.IsEnabled);
    }

    private static Border CreateInfoBlock(string deviceId, string code, string version)
    {
        // ID and PIN share one line and are cut with an ellipsis when wider than the menu.
        var idText = new TextBlock
        {
            Text = "ID " + deviceId + "   PIN " + code,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = InkBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var versionText = new TextBlock
        {
            Text = "Version " + version,
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = MutedBrush,
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var panel = new StackPanel();
        panel.Children.Add(idText);
        panel.Children.Add(versionText);

        return new Border
        {
            Background = new SolidColorBrush(WpfMedia.Color.FromRgb(246, 249, 253)),
            BorderBrush = new SolidColorBrush(WpfMedia.Color.FromRgb(225, 232, 242)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Margin = new Thickness(2, 2, 2, 4),
            Padding = new Thickness(8, 5, 8, 5),
            Child = panel
        };
    }

    /// <summary>
    /// Returns the title block too, so the caller can relabel it later.
    /// </summary>
    private static (Border Item, TextBlock Title) CreateMenuItem(string title, Action action)
    {
        var titleText = CreateMenuTitle(title);
        var item = CreateMenuShell(titleText);
        WireMenuInteraction(item, titleText, InkBrush, action);
        return (item, titleText);
    }

    private static (Border Item, TextBlock Title, Border ToggleTrack, Border ToggleThumb) CreateAutostartItem(Action action)
    {
        return CreateStateItem(FoxDeskLanguage.T("Tray.Autostart"), action);
    }

    /// <summary>
    /// The star column lets the title take the remaining width, so the auto-sized toggle sits at
    /// the right edge. The thumb starts in the off position until SetToggleState moves it.
    /// </summary>
    private static (Border Item, TextBlock Title, Border ToggleTrack, Border ToggleThumb) CreateStateItem(string title, Action action)
    {
        var titleText = CreateMenuTitle(title);
        // A 10-unit thumb with a 2-unit margin inside a 24 by 14 track sits at x 2 to 12 when off
        // and at x 12 to 22 when on, leaving 2 units free above and below.
        var thumb = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
            Effect = new DropShadowEffect
            {
                BlurRadius = 3,
                ShadowDepth = 1,
                Opacity = 0.2,
                Color = WpfMedia.Color.FromRgb(17, 24, 39)
            }
        };
        var toggle = new Border
        {
            Width = 24,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            Background = ToggleOffBrush,
            Child = thumb,
            VerticalAlignment = VerticalAlignment.Center
        };
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(titleText, 0);
        Grid.SetColumn(toggle, 1);
        content.Children.Add(titleText);
        content.Children.Add(toggle);

        var item = CreateMenuShell(content);
        WireMenuInteraction(item, titleText, InkBrush, action);
        return (item, titleText, toggle, thumb);
    }

    private static TextBlock CreateMenuTitle(string title)
    {
        return new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = InkBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The background is transparent rather than null so the whole padded row, not just its text,
    /// receives mouse events.
    /// </summary>
    private static Border CreateMenuShell(UIElement child)
    {
        return new Border
        {
            Background = TransparentBrush,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 5, 9, 5),
            Cursor = Cursors.Hand,
            Child = child
        };
    }

    /// <summary>
    /// On means an accent track with the thumb at the right; off means a grey track with the thumb
    /// at the left, each with a 2-unit margin.
    /// </summary>
    private static void SetToggleState(Border track, Border thumb, bool enabled)
    {
        track.Background = enabled ? AccentBrush : ToggleOffBrush;
        thumb.HorizontalAlignment = enabled ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        thumb.Margin = enabled ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
    }

    /// <summary>
    /// MouseLeave skips the IsEnabled check, so a row disabled while hovered still loses its
    /// highlight when the pointer leaves.
    /// </summary>
    private static void WireMenuInteraction(Border item, TextBlock title, Brush normalForeground, Action action)
    {
        item.MouseEnter += (_, _) =>
        {
            if (!item.IsEnabled)
            {
                return;
            }

            item.Background = HoverBrush;
            title.Foreground = AccentBrush;
        };
        item.MouseLeave += (_, _) =>
        {
            item.Background = TransparentBrush;
            title.Foreground = normalForeground;
        };
        // The action fires on button release. Marking the event handled stops it from bubbling
        // further up the tree.
        item.MouseLeftButtonUp += (_, args) =>
        {
            if (!item.IsEnabled)
            {
                return;
            }

            args.Handled = true;
            action();
        };
    }
}
