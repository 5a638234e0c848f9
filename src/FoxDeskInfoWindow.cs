/*
 * Builds a borderless info dialog entirely in code: a white rounded, shadowed frame holding a bold
 * title, a two-line version/ID/PIN text and an orange OK element that closes the window. The three
 * static brushes are shared by every instance. The constructor assembles the visual tree, and
 * CreateCloseButton turns a callback into a clickable Border.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RenriLia;

/// <summary>
/// Small FoxDesk window that shows the current Version and the connect credentials.
/// </summary>
public sealed class FoxDeskInfoWindow : Window
{
    private static readonly SolidColorBrush AccentBrush = new(Color.FromRgb(0xE9, 0x52, 0x2A));
    private static readonly SolidColorBrush InkBrush = new(Color.FromRgb(0x11, 0x18, 0x27));
    private static readonly SolidColorBrush MutedBrush = new(Color.FromRgb(0x5E, 0x6D, 0x82));

    public FoxDeskInfoWindow(string deviceId, string code)
    {
        // Width stays fixed while SizeToContent.Height lets the height follow the stacked content.
        Width = 350;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency with WindowStyle.None, so the style is set first.
        // With the transparent background, only the rounded frame and its shadow are visible.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Title = "FoxDesk Info";

        var frame = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0xE4, 0xF0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(20),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 7,
                Opacity = 0.18,
                Color = Color.FromRgb(0x11, 0x18, 0x27)
            }
        };

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "FoxDesk",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = InkBrush,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // The newline splits the text into two lines of 20 units each: the version line, then ID
        // and PIN separated by three spaces.
        body.Children.Add(new TextBlock
        {
            Text = $"Version {AppInfo.ShortDisplayVersion}\nID {deviceId}   PIN {code}",
            FontSize = 13,
            LineHeight = 20,
            Foreground = MutedBrush,
            Margin = new Thickness(0, 0, 0, 18)
        });
        // The close action is passed in as a lambda, so the helper does not depend on this window.
        body.Children.Add(CreateCloseButton(() => Close()));

        frame.Child = body;
        Content = frame;
    }

    private static Border CreateCloseButton(Action action)
    {
        var label = new TextBlock
        {
            Text = "OK",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A Border with a mouse handler stands in for a button: it has no Click event or keyboard
        // activation, and only a left mouse release triggers it.
        var button = new Border
        {
            Width = 96,
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Right,
            CornerRadius = new CornerRadius(13),
            Background = AccentBrush,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = label
        };
        button.MouseLeftButtonUp += (_, args) =>
        {
            // Marking the event handled stops it from bubbling up to the frame and the window.
            args.Handled = true;
            action();
        };
        return button;
    }
}
