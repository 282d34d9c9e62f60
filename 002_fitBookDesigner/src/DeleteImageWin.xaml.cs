/*
 * Dialog that lists the images in toolbarBD.PhotoFileList and deletes the chosen ones through
 * ToolbarBD.DeletePhotoProcess. initImage fills the list, and Window_Loaded then sizes its items.
 */
using System.Windows;

namespace fit.BookDesigner
{
    /// <summary>
    /// DeleteImageWin.xaml の相互作用ロジック
    /// 画像リスト(PhotoFileList)の画像をファイル名付きで並べ、選んだものをリストから削除する
    /// </summary>
    public partial class DeleteImageWin : Window
    {
        public ToolbarBD toolbarBD = null;

        public DeleteImageWin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// toolbarBD を設定してから呼ぶ
        /// </summary>
        public void initImage()
        {
            ImageList.Items.Clear();
            foreach (PhotoRegInfo info in toolbarBD.PhotoFileList)
                toolbarBD.AddPhotoToImageListBox(info.FileName, ImageList);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 項目の大きさ揃えは ItemsPanel の WrapPanel ができてから
            toolbarBD.ReCalcPhotoListBoxItemSize(ImageList, true);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The count before deleting is how a cancelled or empty deletion is detected; an
            // unchanged count skips the rebuild.
            int count = toolbarBD.PhotoFileList.Count;
            toolbarBD.DeletePhotoProcess(ImageList);
            if (toolbarBD.PhotoFileList.Count == count) return;     // 取り消された
            // 画像リストパレットとこの一覧を作り直す
            toolbarBD.SortPhotoList();
            initImage();
            toolbarBD.ReCalcPhotoListBoxItemSize(ImageList, true);
        }
    }
}
