// Stand-in for the Hardcodet.NotifyIcon.Wpf package, written from the callers in
// 001_CyneFenDesktop/src/App.xaml.cs.

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// A notification area icon backed by Windows Forms' NotifyIcon. The element is never placed in a
/// visual tree; it only carries the WPF ContextMenu and raises TrayMouseDoubleClick. It must be
/// created on the UI thread, whose dispatcher then also delivers the icon's mouse messages.
/// </summary>
public class TaskbarIcon : FrameworkElement, IDisposable
{
    public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
        nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

    private readonly System.Windows.Forms.NotifyIcon _notifyIcon = new();
    private bool _disposed;

    public TaskbarIcon()
    {
        _notifyIcon.MouseUp += NotifyIcon_MouseUp;
        _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
    }

    /// <summary>
    /// The icon appears in the notification area once an icon is set.
    /// </summary>
    public System.Drawing.Icon? Icon
    {
        get => _notifyIcon.Icon;
        set
        {
            _notifyIcon.Icon = value;
            _notifyIcon.Visible = value != null;
        }
    }

    /// <summary>
    /// Shown when the mouse rests on the icon; Windows Forms refuses more than 127 characters.
    /// </summary>
    public string ToolTipText
    {
        get => _notifyIcon.Text;
        set => _notifyIcon.Text = value;
    }

    /// <summary>
    /// Raised for a double click with the left button.
    /// </summary>
    public event RoutedEventHandler TrayMouseDoubleClick
    {
        add => AddHandler(TrayMouseDoubleClickEvent, value);
        remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        // BalloonIcon has only Info. Windows decides how long the balloon stays; the timeout is
        // only a hint.
        _notifyIcon.ShowBalloonTip(5000, title, message, System.Windows.Forms.ToolTipIcon.Info);
    }

    private void NotifyIcon_MouseUp(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button != System.Windows.Forms.MouseButtons.Right || ContextMenu == null) return;

        ContextMenu.Placement = PlacementMode.MousePoint;
        ContextMenu.IsOpen = true;

        // The menu closes on a click elsewhere only while its window is the foreground window,
        // which a click on the notification area does not make it.
        if (PresentationSource.FromVisual(ContextMenu) is HwndSource source)
        {
            SetForegroundWindow(source.Handle);
        }
    }

    private void NotifyIcon_MouseDoubleClick(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
        }
    }

    /// <summary>
    /// Removes the icon from the notification area. A second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        GC.SuppressFinalize(this);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
