/*
 * Adds a run of evenly spaced guide lines to the ToolbarBD canvas from a start position, count and
 * interval entered in millimetres. OkButton_Click converts the values to canvas dots, deep-copies
 * a template guide line for each step, names it from a counter, stretches it across the canvas and
 * attaches the guide mouse handlers. It then places the line on the grid-fore layer and adds it to
 * the canvas.
 */
using System.Windows;
using System.Windows.Controls;

namespace fit.BookDesigner
{
    /// <summary>
    /// NewGuideSettings.xaml の相互作用ロジック
    /// 位置(mm)・本数・間隔(mm)を指定してガイド線を作る。ルーラーからドラッグして作るガイドと同じ形で追加する。
    /// </summary>
    public partial class NewGuideSettings : Window
    {
        /// <summary>
        /// Must be set by the caller before OK is pressed, because it supplies unit conversion,
        /// templates, counters and the canvas.
        /// </summary>
        public ToolbarBD toolbarBD = null;

        public NewGuideSettings()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            bool vert = DirVert.IsChecked == true;
            double pos = toolbarBD.mmToDot(PositionBox.Value);
            double step = toolbarBD.mmToDot(IntervalBox.Value);
            Canvas canvas = toolbarBD.CanvasAreaX;
            // The count is truncated to an integer, and pos moves on by one step after each line.
            for (int i = 0; i < (int)CountBox.Value; i++, pos += step)
            {
                // Stops at the canvas edge: with width 500, start 100, step 200 and count 5, lines
                // go at 100, 300 and 500, and 700 ends the loop.
                if (pos > (vert ? canvas.Width : canvas.Height)) break;
                MShape line = (MShape)toolbarBD.DeepCopy(vert ? toolbarBD.GuideVertLine1 : toolbarBD.GuideHorzLine1);
                // The counter is incremented before use, so the first name ends in 1, and
                // custom-template guides use their own prefix and counter.
                line.Name = toolbarBD.UseCustomTemplate ? ToolbarBD.GUIDE_LINE_USR_PREFIX + (++toolbarBD.GuideUsrLineCount)
                                                        : ToolbarBD.GUIDE_LINE_PREFIX + (++toolbarBD.GuideLineCount);
                // The tooltip shows the position converted back to mm with two decimals and then
                // zero-suppressed.
                string mm = toolbarBD.GetZeroSuppressedNum(ToolbarBD.DotToMM(pos).ToString("F2"));
                if (vert)
                {
                    line.Y1 = 0;
                    line.Y2 = canvas.Height;
                    line.X1 = line.X2 = pos;
                    line.ToolTip = string.Format("ガイド(縦) {0} mm", mm);
                    toolbarBD.AddMouseEvent4GuideLineV(line);
                }
                else
                {
                    line.X1 = 0;
                    line.X2 = canvas.Width;
                    line.Y1 = line.Y2 = pos;
                    line.ToolTip = string.Format("ガイド(横) {0} mm", mm);
                    toolbarBD.AddMouseEvent4GuideLineH(line);
                }
                Panel.SetZIndex(line, toolbarBD.LAYER_GRID_FORE);
                line.Visibility = Visibility.Visible;
                canvas.Children.Add(line);
            }
            DialogResult = true;
        }
    }
}
