/*
 * Edits the margin and column settings kept on ToolbarBD and rebuilds the margin frame and column
 * frames from them. Window_Loaded copies the current values into the controls. OkButton_Click
 * writes them back, removes the old column text when the column count changes, calls SetMarginRect
 * with values in dots, then removes the old column rectangles and asks AddMarginParagraphBox for
 * new ones.
 */
using System.Windows;
using System.Windows.Shapes;

namespace fit.BookDesigner
{
    /// <summary>
    /// NewMarginWindow.xaml の相互作用ロジック
    /// 余白(天・小口・ノド・地 mm)と段組みを指定し、余白枠と段組み枠を作り直す
    /// </summary>
    public partial class NewMarginWindow : Window
    {
        /// <summary>
        /// Must be assigned before the window loads, since Window_Loaded reads from it at once.
        /// </summary>
        public ToolbarBD toolbarBD = null;

        public NewMarginWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TopBox.Value = toolbarBD.MarginTop;
            OuterBox.Value = toolbarBD.MarginOuter;
            CenterBox.Value = toolbarBD.MarginCenter;
            BottomBox.Value = toolbarBD.MarginBottom;
            ParaVert.IsChecked = toolbarBD.MarginIsVert;
            ParaCountBox.Value = toolbarBD.MarginParaCount;
            ParaSpaceBox.Value = toolbarBD.MarginSpacing;
            // Any nonzero range checks the whole-paper box, and OK writes back only 0 or 1.
            ParaWholePaper.IsChecked = toolbarBD.MarginSetRange != 0;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            toolbarBD.MarginTop = TopBox.Value;
            toolbarBD.MarginOuter = OuterBox.Value;
            toolbarBD.MarginCenter = CenterBox.Value;
            toolbarBD.MarginBottom = BottomBox.Value;
            toolbarBD.MarginIsVert = ParaVert.IsChecked == true;
            // 段数が変わったら前の段組みテキストも消す(段落設定で作り直す)
            if ((int)ParaCountBox.Value != toolbarBD.MarginParaCount)
            {
                // Walks backwards so that RemoveAt does not shift the indices still to be visited.
                for (int i = toolbarBD.CanvasAreaX.Children.Count - 1; i >= 0; i--)    // 開き直したテンプレートの段落枠も名前で探す
                    if (toolbarBD.CanvasAreaX.Children[i] is TextArea ta && ta.Name.StartsWith(ToolbarBD.PARAGRAPH_NAME)) toolbarBD.CanvasAreaX.Children.RemoveAt(i);
                // Both paragraph lists are emptied because the text areas they refer to were just
                // taken off the canvas.
                toolbarBD.MarginParaList.Clear();
                toolbarBD.MarginParaList2.Clear();
            }
            // The count is stored only after the comparison above, which needs the old value.
            toolbarBD.MarginParaCount = (int)ParaCountBox.Value;
            toolbarBD.MarginSpacing = ParaSpaceBox.Value;
            toolbarBD.MarginSetRange = ParaWholePaper.IsChecked == true ? 1 : 0;
            // SetMarginRect takes dots, so each mm value is converted first.
            toolbarBD.SetMarginRect(toolbarBD.mmToDot(toolbarBD.MarginTop), toolbarBD.mmToDot(toolbarBD.MarginOuter),
                                    toolbarBD.mmToDot(toolbarBD.MarginCenter), toolbarBD.mmToDot(toolbarBD.MarginBottom));

            // 前の段組み枠を消してから作る
            foreach (Rectangle rect in toolbarBD.MarginRectList1) toolbarBD.CanvasAreaX.Children.Remove(rect);
            foreach (Rectangle rect in toolbarBD.MarginRectList2) toolbarBD.CanvasAreaX.Children.Remove(rect);
            // The lists are cleared only after their rectangles left the canvas, or those
            // rectangles would stay drawn with nothing referring to them.
            toolbarBD.MarginRectList1.Clear();
            toolbarBD.MarginRectList2.Clear();
            // With zero columns no column frames are made, and ParagraphSettings then refuses to
            // create text.
            if (toolbarBD.MarginParaCount > 0)
                toolbarBD.AddMarginParagraphBox(toolbarBD.MarginIsVert, toolbarBD.mmToDot(toolbarBD.MarginSpacing),
                                                toolbarBD.MarginParaCount, toolbarBD.MarginSetRange);
            DialogResult = true;
        }
    }
}
