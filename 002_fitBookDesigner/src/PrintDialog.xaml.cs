/*
 * Progress window for PDF output that holds a reference to ToolbarBD and a stop flag, which Cancel
 * sets before closing.
 */
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// PrintDialog.xaml の相互作用ロジック
    /// ＰＤＦ出力の進捗表示。中止ボタンで ToBeStop を立て、出力処理側がそれを見て止める。
    /// </summary>
    public partial class PrintDialog : Window
    {
        public ToolbarBD myParent = null;
        public bool ToBeStop = false;       //! 中止が押された

        public PrintDialog()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close, so it can still be read after the window has gone.
            ToBeStop = true;
            Close();
        }
    }
}
