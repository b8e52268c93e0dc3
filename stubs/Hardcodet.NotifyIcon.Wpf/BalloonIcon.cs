// Stand-in for the Hardcodet.NotifyIcon.Wpf package, written from the callers in
// 001_CyneFenDesktop/src/App.xaml.cs.

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// The icon shown in a balloon tip. App.xaml.cs only shows information balloons.
/// </summary>
public enum BalloonIcon
{
    Info
}
