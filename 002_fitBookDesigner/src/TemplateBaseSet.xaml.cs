/*
 * Dialog for a new template's base settings. On load it fills the category combo box with the
 * categories of the selected page attribute, then adds any from the toolbar's category list not
 * already present, and preselects the toolbar's current category. On OK it requires a chosen or
 * typed category, writes the chosen paper size back to the toolbar, and closes with a true result.
 */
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
        /// <summary>
        /// The caller must assign this before the window loads, because both Window_Loaded and
        /// OkButton_Click dereference it.
        /// </summary>
        public ToolbarBD toolbarBD = null;

        public TemplateBaseSet()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // テンプレートフォルダにある、そのページ属性のカテゴリ(InitializeCategoryListFromFolderList)と、入力で追加したカテゴリ
            System.Collections.Generic.List<string> categories = new System.Collections.Generic.List<string>(toolbarBD.dicPageAttr2Categories[PaperAttrib.SelectedIndex]);
            foreach (string category in toolbarBD.CategoryList)
                if (!categories.Contains(category)) categories.Add(category);
            foreach (string category in categories)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = category;
                PaperCategory.Items.Add(item);
                // Only an item whose text equals the toolbar's current category is preselected, so
                // with no match the combo box starts empty.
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
            // 保存先フォルダ(MakeTemplateFileName)とテンプレートの用紙種別は TemplateSize から決まる
            toolbarBD.TemplateSize = (ToolbarBD.PAPER_TYPES)PaperSize.SelectedIndex;
            DialogResult = true;
        }
    }
}
