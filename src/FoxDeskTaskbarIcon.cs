/*
 * Gives the process its own taskbar identity and puts the bundled tray icon on WPF windows, both
 * as the WPF Icon and as native small and big window icons. InitializeProcessIdentity sets an
 * explicit AppUserModelID, which Windows uses to group taskbar buttons. ApplyHeadIcon loads the
 * icon resource at 16 and 32 pixels and sends both sizes to the window with WM_SETICON. Failures
 * in either method are swallowed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace RenriLia;

internal static class FoxDeskTaskbarIcon
{
    private const int IconSmall = 0;
    private const int IconBig = 1;
    private const int WmSetIcon = 0x0080;
    private const string TaskbarAppId = "FoxDesk.Window.Head";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public static void InitializeProcessIdentity()
    {
        try
        {
            // The returned HRESULT is ignored; the catch only covers exceptions raised by the call
            // itself.
            SetCurrentProcessExplicitAppUserModelID(TaskbarAppId);
        }
        catch
        {
        }
    }

    public static void ApplyHeadIcon(Window window)
    {
        // Calls from other threads are queued onto the window's dispatcher and return at once, so
        // the WPF and handle work below runs on the UI thread.
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => ApplyHeadIcon(window));
            return;
        }

        try
        {
            window.Icon = LoadBitmapIcon();
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // Before the native window exists, the handle is zero, so only the WPF Icon is set and
            // WM_SETICON is skipped.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            Drawing.Icon small = LoadDrawingIcon(16, 16);
            Drawing.Icon big = LoadDrawingIcon(32, 32);
            // The icons are kept in a static list so they are not collected and disposed while the
            // window still uses their handles.
            LifetimeIcons.Add(small);
            LifetimeIcons.Add(big);
            SendMessage(hwnd, WmSetIcon, new IntPtr(IconSmall), small.Handle);
            SendMessage(hwnd, WmSetIcon, new IntPtr(IconBig), big.Handle);
        }
        catch
        {
        }
    }

    private static BitmapFrame LoadBitmapIcon()
    {
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/foxdesk-tray.ico", UriKind.Absolute));
        if (resource is null)
        {
            throw new InvalidOperationException("FoxDesk tray icon resource missing.");
        }

        return BitmapFrame.Create(resource.Stream);
    }

    internal static Drawing.Icon LoadDrawingIcon(int width, int height)
    {
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/foxdesk-tray.ico", UriKind.Absolute));
        if (resource is null)
        {
            throw new InvalidOperationException("FoxDesk tray icon resource missing.");
        }

        using Drawing.Icon source = new(resource.Stream);
        // The source is disposed once the sized copy exists. The copy takes the closest size the
        // .ico offers for the requested width and height.
        return new Drawing.Icon(source, width, height);
    }

    private static readonly List<Drawing.Icon> LifetimeIcons = new();
}
