using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;

namespace BraroRex.Utils
{
    public static class WindowPosition
    {
        /// <summary>
        /// Top-left corner, in device pixels, of a popup of the given size (device pixels) placed in
        /// the corner of the work area next to the taskbar's notification area. The taskbar is
        /// found by the side where the work area leaves room for it (bottom and right by default).
        /// </summary>
        public static Point GetWindowPosition(TaskbarIcon Icon, int PopupWidth, int PopupHeight, double DPIFactor)
        {
            Rect WorkArea = SystemParameters.WorkArea;
            double X = WorkArea.Left > 0 ? WorkArea.Left * DPIFactor : WorkArea.Right * DPIFactor - PopupWidth;
            double Y = WorkArea.Top > 0 ? WorkArea.Top * DPIFactor : WorkArea.Bottom * DPIFactor - PopupHeight;
            return new Point(X, Y);
        }
    }
}
