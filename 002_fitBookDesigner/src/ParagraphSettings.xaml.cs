/*
 * Takes fonts, text direction, size, line spacing and tracking, and turns the column frames built
 * by the margin dialog into linked text areas. Window_Loaded shows the Para* fields, which the
 * caller sets beforehand. OkButton_Click needs column frames and both fonts, stores the choices
 * here and on toolbarBD, and calls AddMarginParagraphArea for MarginRectList1. When
 * MarginRectList2 also has frames, it calls it again for them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace fit.BookDesigner
{
    /// <summary>
    /// ParagraphSettings.xaml の相互作用ロジック
    /// 段組み枠(余白作成で作った枠)に、指定の書式で連結したテキストボックスを作る。
    /// 指定値は ToolbarBD の Para* に最後に使った値として戻す。
    /// </summary>
    public partial class ParagraphSettings : Window
    {
        /// <summary>
        /// Must be set before loading; it supplies the font lists, the column frames and the place
        /// where the settings are stored.
        /// </summary>
        public ToolbarBD toolbarBD = null;
        public int ParaFontIndexJ = 0;      //! 和文フォント(fontNameList での位置)
        public int ParaFontIndexE = 0;      //! 欧文フォント(fontNameListE での位置)
        public int ParaTextDir = 0;         //! 0:横書き 1:縦書き
        public int ParaLineSp = 100;        //! 行間(%)
        public double ParaFontSize = 10.5;  //! 文字サイズ(pt)
        public int ParaMojitume = 0;        //! 文字詰め(%)

        public ParagraphSettings()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The lists are bound before the indices are set, so the indices refer to loaded
            // items.
            FontJCombo.ItemsSource = toolbarBD.fontNameList;
            FontECombo.ItemsSource = toolbarBD.fontNameListE;
            FontJCombo.SelectedIndex = ParaFontIndexJ;
            FontECombo.SelectedIndex = ParaFontIndexE;
            // Any nonzero direction is shown as vertical.
            DirHorz.IsChecked = ParaTextDir == 0;
            DirVert.IsChecked = ParaTextDir != 0;
            FontSizeBox.Value = ParaFontSize;
            LineSpBox.Value = ParaLineSp;
            MojitumeBox.Value = ParaMojitume;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Without column frames there is no size or position for the text.
            if (toolbarBD.MarginRectList1.Count == 0)
            {
                MessageBox2.ShowOK("先に「余白作成」で段組みを作成してください。", "段組みテキスト設定", "確認(_O)", MessageBoxImage.Warning);
                return;
            }
            if (FontJCombo.SelectedItem == null || FontECombo.SelectedItem == null)
            {
                MessageBox2.ShowOK("フォントを選択してください。", "段組みテキスト設定", "確認(_O)", MessageBoxImage.Warning);
                return;
            }
            // Each chained assignment stores the value both in this window and on toolbarBD.
            toolbarBD.ParaFontIndexJ = ParaFontIndexJ = FontJCombo.SelectedIndex;
            toolbarBD.ParaFontIndexE = ParaFontIndexE = FontECombo.SelectedIndex;
            toolbarBD.ParaTextDir = ParaTextDir = DirVert.IsChecked == true ? 1 : 0;
            toolbarBD.ParaFontSize = ParaFontSize = FontSizeBox.Value;
            // The cast truncates, so a line spacing of 120.7 becomes 120.
            toolbarBD.ParaLineSp = ParaLineSp = (int)LineSpBox.Value;
            toolbarBD.ParaMojitume = ParaMojitume = (int)MojitumeBox.Value;

            // 段組み枠の１つ目の位置と大きさで、枠の数だけ連結テキストを作る(見開きは右ページにも)
            Rectangle first = toolbarBD.MarginRectList1[0];
            // Column spacing is kept in mm and converted to dots here.
            double spacing = toolbarBD.mmToDot(toolbarBD.MarginSpacing);
            string fontJ = (string)FontJCombo.SelectedItem, fontE = (string)FontECombo.SelectedItem;
            // Every area takes its size and position from the first frame, and the frame count
            // sets how many are made.
            toolbarBD.AddMarginParagraphArea(toolbarBD.MarginRectList1.Count, first.Width, first.Height, spacing, ParaTextDir != 0,
                Canvas.GetLeft(first), Canvas.GetTop(first), false, fontJ, ParaFontSize, ParaMojitume, ParaLineSp, fontE);
            // The second call only runs when the second frame list is not empty, and it differs
            // from the first only in its true flag and the count.
            if (toolbarBD.MarginRectList2.Count > 0)
                toolbarBD.AddMarginParagraphArea(toolbarBD.MarginRectList2.Count, first.Width, first.Height, spacing, ParaTextDir != 0,
                    Canvas.GetLeft(first), Canvas.GetTop(first), true, fontJ, ParaFontSize, ParaMojitume, ParaLineSp, fontE);
            DialogResult = true;
        }
    }
}
