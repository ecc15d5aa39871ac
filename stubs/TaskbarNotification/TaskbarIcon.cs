// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon, BalloonIcon and Interop.Point, with only the
// members the WPF client uses. It has no shell notification icon: the tray popup and the balloon
// messages are shown as WPF popups at the given point and at the corner of the work area.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private Popup TrayPopupHost;
        private Popup BalloonHost;

        /// <summary>
        /// Content shown by ShowTrayPopup. It gets this icon's DataContext.
        /// </summary>
        public UIElement TrayPopup { get; set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            if (BalloonHost == null)
            {
                BalloonHost = new Popup { Placement = PlacementMode.AbsolutePoint, StaysOpen = false };
            }
            BalloonHost.Child = new Border
            {
                Background = SystemColors.InfoBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Child = new TextBlock { Text = symbol + ": " + title + Environment.NewLine + message, MaxWidth = 300, TextWrapping = TextWrapping.Wrap }
            };
            // The popup keeps itself inside the screen, so the corner point shows it above the tray.
            BalloonHost.HorizontalOffset = SystemParameters.WorkArea.Right;
            BalloonHost.VerticalOffset = SystemParameters.WorkArea.Bottom;
            BalloonHost.IsOpen = true;
        }

        /// <summary>
        /// Found by name through reflection by the client. The point is in device-independent units.
        /// </summary>
        private void ShowTrayPopup(Interop.Point cursorPosition)
        {
            if (TrayPopup == null)
            {
                return;
            }
            if (TrayPopupHost == null)
            {
                TrayPopupHost = new Popup { Child = TrayPopup, Placement = PlacementMode.AbsolutePoint, StaysOpen = false };
            }
            TrayPopupHost.DataContext = DataContext;
            TrayPopupHost.HorizontalOffset = cursorPosition.X;
            TrayPopupHost.VerticalOffset = cursorPosition.Y;
            TrayPopupHost.IsOpen = true;
        }

        public void Dispose()
        {
            if (TrayPopupHost != null) TrayPopupHost.IsOpen = false;
            if (BalloonHost != null) BalloonHost.IsOpen = false;
        }
    }
}

namespace Hardcodet.Wpf.TaskbarNotification.Interop
{
    public struct Point
    {
        public int X;
        public int Y;
    }
}
