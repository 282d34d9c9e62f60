using System.Windows;
using System.Windows.Controls;

namespace fit.BookDesigner
{
    /// <summary>
    /// TemplateBaseSet.xaml の相互作用ロジック
    /// 新しいテンプレートの用紙サイズ・ページ属性・単ページ/見開き・カテゴリを選ぶ(反映は呼び出し側)
    /// </summary>
    public partial class TemplateBaseSet : Window
    {
        public ToolbarBD toolbarBD = null;

        public TemplateBaseSet()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (string category in toolbarBD.CategoryList)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = category;
                PaperCategory.Items.Add(item);
                if (category == toolbarBD.CategoryName) PaperCategory.SelectedItem = item;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (PaperCategory.SelectedItem == null && PaperCategory.Text.Trim() == "")
            {
                MessageBox2.ShowOK("カテゴリを選択または入力してください。", "テンプレート基本設定", "確認(_O)", MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }
    }
}
