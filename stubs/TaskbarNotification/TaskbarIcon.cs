// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon, BalloonIcon and Interop.Point, with only the
// members the WPF client uses. Through Windows Forms' NotifyIcon it puts a blank placeholder icon in
// the notification area while it exists: a left click opens the tray popup at the cursor, balloons
// are the notification area's, and Dispose removes the icon.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Numbered as Forms.ToolTipIcon, so a cast maps one onto the other.
    /// </summary>
    public enum BalloonIcon
    {
        Info = 1,
        Warning,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private readonly Forms.NotifyIcon TrayIcon;
        private Popup TrayPopupHost;

        /// <summary>
        /// Created when the client first looks up the resource, and shown at once.
        /// </summary>
        public TaskbarIcon()
        {
            Bitmap Blank = new Bitmap(16, 16);
            using (Graphics Canvas = Graphics.FromImage(Blank))
            {
                Canvas.Clear(Color.Gray);
            }
            TrayIcon = new Forms.NotifyIcon { Icon = Icon.FromHandle(Blank.GetHicon()), Visible = true };
            TrayIcon.MouseClick += (Sender, Args) =>
            {
                if (Args.Button == Forms.MouseButtons.Left)
                {
                    // The cursor is in device pixels; ShowTrayPopup takes device-independent units.
                    double Scale = SystemParameters.PrimaryScreenWidth / Forms.Screen.PrimaryScreen.Bounds.Width;
                    ShowTrayPopup(new Interop.Point { X = (int)(Forms.Control.MousePosition.X * Scale), Y = (int)(Forms.Control.MousePosition.Y * Scale) });
                }
            };
        }

        /// <summary>
        /// Content shown by ShowTrayPopup. It gets this icon's DataContext.
        /// </summary>
        public UIElement TrayPopup { get; set; }

        public void ShowBalloonTip(string Title, string Message, BalloonIcon Symbol)
        {
            TrayIcon.ShowBalloonTip(10000, Title, Message, (Forms.ToolTipIcon)Symbol);
        }

        /// <summary>
        /// Found by name through reflection by the client. The point is in device-independent units.
        /// </summary>
        private void ShowTrayPopup(Interop.Point CursorPosition)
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
            TrayPopupHost.HorizontalOffset = CursorPosition.X;
            TrayPopupHost.VerticalOffset = CursorPosition.Y;
            TrayPopupHost.IsOpen = true;
        }

        public void Dispose()
        {
            TrayIcon.Dispose();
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
