/*
 * Page-count dialog: OK sets DialogResult to true, which closes it when shown modally, and the
 * caller then reads PageCount.Value.
 */
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// AddPageWindow.xaml の相互作用ロジック
    /// 追加(挿入)するページ数の指定。OKで DialogResult=true、ページ数は PageCount.Value。
    /// </summary>
    public partial class AddPageWindow : Window
    {
        public AddPageWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
