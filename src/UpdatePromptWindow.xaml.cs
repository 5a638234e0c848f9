/*
 * Code-behind for a modal update prompt: the constructor fills in the version text, and the two
 * buttons set DialogResult to answer install or later.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace RenriLia;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string version)
    {
        InitializeComponent();
        // A null, blank or "unknown" version falls back to the generic sentence.
        VersionText.Text = string.IsNullOrWhiteSpace(version) || version == "unknown"
            ? "Eine neue FoxDesk-Version ist verfuegbar."
            : $"FoxDesk {version} ist verfuegbar.";
    }

    private void InstallClick(object sender, RoutedEventArgs args)
    {
        // Setting DialogResult closes a window opened with ShowDialog and becomes that call's
        // return value.
        DialogResult = true;
    }

    private void LaterClick(object sender, RoutedEventArgs args)
    {
        DialogResult = false;
    }

    private void DragHeader(object sender, MouseButtonEventArgs args)
    {
        if (args.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
            // Drag-Start kann in manchen Faellen ignoriert werden, das Fenster bleibt bedienbar.
        }
    }
}
