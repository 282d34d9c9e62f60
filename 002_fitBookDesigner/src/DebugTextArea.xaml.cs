/*
 * Debug window that lists the per-character layout data of one TextArea in a grid. Loading and the
 * Refresh button both rebuild the rows from selectedText, which the opener sets. A null selection
 * gives an empty grid.
 */
using System.Collections.Generic;
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// DebugTextArea.xaml の相互作用ロジック
    /// 選択中テキストボックスの１文字ごとのレイアウト情報(TextInfo)を表にする
    /// </summary>
    public partial class DebugTextArea : Window
    {
        public TextArea selectedText = null;

        public DebugTextArea()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh_Click(null, null);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            List<TextInfo> rows = new List<TextInfo>();
            TextArea ta = selectedText;
            if (ta != null)
            {
                // レイアウト前の文字は各リストが短いので、そろっている分だけ出す
                for (int i = 0; i < ta.TextList.Count && i < ta.posList.Count && i < ta.widthList.Count &&
                                i < ta.LineIndexList.Count && i < ta.listTypes.Count; i++)
                {
                    // Five lists bound the row count. The paragraph, spacing and shift lists are
                    // optional and fall back to 0 instead of ending the loop.
                    TextInfo info = new TextInfo();
                    // Only the first character of each entry is shown; an empty entry shows a
                    // space.
                    info.Content = ta.TextList[i].Length > 0 ? ta.TextList[i][0] : ' ';
                    info.TextWidth = ta.widthList[i];
                    info.LineNum = ta.LineIndexList[i];
                    info.ParagraphIndex = i < ta.listParagraphIndex.Count ? ta.listParagraphIndex[i] : 0;
                    info.Pos = ta.posList[i];
                    info.SpaceAdjValue = i < ta.spaceAdjList.Count ? ta.spaceAdjList[i] : 0;
                    info.Baseline = i < ta.listShift.Count ? ta.listShift[i] : 0;
                    info.charTypes = ta.listTypes[i];
                    rows.Add(info);
                }
            }
            InfoGrid.ItemsSource = rows;
        }
    }
}
