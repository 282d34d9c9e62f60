/*
 * New-book wizard with two panels: a top list of book types and a confirmation panel for the
 * chosen type. Every type handler funnels into SelectBookType. A non-null sender is how a real
 * click is told apart from ToolbarBD calling the handler with (null, null), and only a click
 * changes ToolbarBD's Prev/Next buttons. Create_Click replaces the open book with an empty one of
 * the chosen theme and hands the screen back to ToolbarBD.
 */
using System.Windows;
using System.Windows.Input;

namespace fit.BookDesigner
{
    /// <summary>
    /// BookWizardWin.xaml の相互作用ロジック
    /// 新規ブックの種類(テーマ)を選ぶウィザード。決定すると ToolbarBD.ToBeCloseWizard で編集画面に戻る。
    /// ToolbarBD の「前へ」「次へ」ボタンからも各ハンドラが (null, null) で呼ばれる。
    /// </summary>
    public partial class BookWizardWin : Window
    {
        public ToolbarBD toolbarBD = null;
        public string LastSelectedTheme = "";   //! 最後に選んだ種類("カタログ"など)。「次へ」で再表示に使う
        public string ThemeName = "";           //! 作成するブックのテーマ名

        public BookWizardWin()
        {
            InitializeComponent();
        }

        public void BackToTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ThemePanel.Visibility = Visibility.Collapsed;
            TopPanel.Visibility = Visibility.Visible;
        }

        public void BookTypeIsCatalog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectBookType("カタログ", sender != null);
        }

        public void BookTypeIsPanphlet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectBookType("パンフレット", sender != null);
        }

        public void BookTypeIsMemorialMagazine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectBookType("記念誌", sender != null);
        }

        public void BookTypeIsCompany_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectBookType("社内報", sender != null);
        }

        /// <summary>
        /// 種類を選んで確認画面へ。ウィザード上で選んだ時は ToolbarBD の「前へ」「次へ」も合わせる。
        /// </summary>
        private void SelectBookType(string type, bool byClick)
        {
            // Both names get the type. LastSelectedTheme survives a return to the top panel, while
            // ThemeName is what Create_Click applies.
            LastSelectedTheme = ThemeName = type;
            ThemeTitle.Text = "「" + type + "」のブックを作成します";
            TopPanel.Visibility = Visibility.Collapsed;
            ThemePanel.Visibility = Visibility.Visible;
            if (byClick)
            {
                // After a click, Prev leads back to the top panel and Next is hidden, matching the
                // confirmation panel now shown.
                toolbarBD.GoPrevButton.Visibility = Visibility.Visible;
                toolbarBD.GoNextButton.Visibility = Visibility.Hidden;
            }
        }

        private void BackToTop_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the mouse handler with null arguments to switch panels, then shows Next so
            // the last type can be reopened.
            BackToTop_MouseLeftButtonDown(null, null);
            toolbarBD.GoPrevButton.Visibility = Visibility.Hidden;
            toolbarBD.GoNextButton.Visibility = Visibility.Visible;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // Both navigation buttons are hidden because the wizard ends here.
            toolbarBD.GoPrevButton.Visibility = toolbarBD.GoNextButton.Visibility = Visibility.Hidden;
            // 開いていたブックを捨てて、選んだテーマの空のブックにする
            toolbarBD.NewBookInitialize();
            toolbarBD.BookThemeName = ThemeName;
            // 空白ページの4ページ組で始め、先頭ページを表示する（用紙の大きさが決まり、編集画面の倍率が求まる）。
            // テンプレートは各ページで一覧から選ぶので、画面を戻した後に先頭ページのカテゴリーの一覧を出す
            toolbarBD.PageDatas.ForceAddEmpty4Page();
            toolbarBD.SetPageThumbnailState(toolbarBD.PageDatas.GetThumbnailGrid(0), true);
            toolbarBD.LoadPageContents(0);
            toolbarBD.ToBeCloseWizard();
            toolbarBD.UpdateTemplateCategoryCB(false);
            Close();
        }
    }
}
