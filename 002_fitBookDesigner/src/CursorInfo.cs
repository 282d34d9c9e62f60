/*
 * Reads the cursor's screen position with GetCursorPos and converts it into coordinates of the
 * given visual, which needs a presentation source for PointFromScreen.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace fit.BookDesigner
{
    /// <summary>
    /// ドラッグ中のマウス位置（ドラッグ中は Mouse.GetPosition が更新されないので、画面座標から求める）
    /// </summary>
    public static class CursorInfo
    {
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        public static Point GetNowPosition(Visual relativeTo)
        {
            POINT pt;
            GetCursorPos(out pt);
            return relativeTo.PointFromScreen(new Point(pt.x, pt.y));
        }
    }
}
