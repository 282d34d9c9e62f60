/*
 * Magnifier window whose brush paints the target visual. ReflectToCanvas points the brush's
 * viewbox at a region around the given position, sized as the window divided by ZoomRatio. A
 * left-button press lets the user drag the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace fit.BookDesigner
{
    /// <summary>
    /// RoundWindow.xaml の相互作用ロジック
    /// 丸い拡大鏡。ReflectToCanvas でキャンバス上の指定位置の周りを ZoomRatio 倍で映す。
    /// </summary>
    public partial class RoundWindow : Window
    {
        public double ZoomRatio = 3.0;      //! 拡大率

        public RoundWindow(Visual target)
        {
            InitializeComponent();
            // The brush draws the live target, so the magnifier follows changes to it without a
            // redraw here.
            ZoomBrush.Visual = target;
        }

        /// <summary>
        /// pos はキャンバス座標
        /// </summary>
        public void ReflectToCanvas(Point pos)
        {
            // A 300 by 300 window at ratio 3 shows a 100 by 100 area, whose top-left corner is 50
            // left of and 50 above pos.
            double w = Width / ZoomRatio, h = Height / ZoomRatio;
            ZoomBrush.Viewbox = new Rect(pos.X - w / 2, pos.Y - h / 2, w, h);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
