/*
 * Collects contact details, builds the print data zip and uploads it as an order, and also
 * packages book data into a zip. OrderButton_Click checks the email and name, stores all three
 * fields on myParent for next time and asks IsOkToOrderStepTwo. Under a wait cursor it then calls
 * MakeUploadPDF and UploadOrderFile, and on success marks the book uploaded and refreshes the
 * title. MakeBookDataZip is called separately; it writes the book into a timestamped temp folder
 * and zips the files that FileManager lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Ionic.Zip;

namespace fit.BookDesigner
{
    /// <summary>
    /// OrderWindow.xaml の相互作用ロジック
    /// 注文用の印刷データ(PDFのzip)を作ってアップロードする。ブックデータのzip化(MakeBookDataZip)も受け持つ。
    /// </summary>
    public partial class OrderWindow : Window
    {
        /// <summary>
        /// Must be set before the window loads; every handler reads and writes state through it.
        /// </summary>
        public ToolbarBD myParent = null;
        public string strUploadFileName = "";       //! アップロード先のファイル名(空ならzipのファイル名)
        public string strUploadZipFile = "";        //! 作成するzip(空なら作業フォルダに自動命名)

        public OrderWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The fields are prefilled with the values stored by the last order.
            EMailBox.Text = myParent.OrderLastEmail;
            NameBox.Text = myParent.OrderLastName;
            CompanyBox.Text = myParent.OrderLastCompany;
        }

        private void OrderButton_Click(object sender, RoutedEventArgs e)
        {
            // Text that is only whitespace counts as empty, and the company is optional.
            if (EMailBox.Text.Trim() == "" || NameBox.Text.Trim() == "")
            {
                MessageBox2.ShowOK("メールアドレスとお名前を入力してください。", "注文", "確認(_O)", MessageBoxImage.Warning);
                return;
            }
            myParent.OrderLastEmail = EMailBox.Text.Trim();
            myParent.OrderLastName = NameBox.Text.Trim();
            myParent.OrderLastCompany = CompanyBox.Text.Trim();
            if (!myParent.IsOkToOrderStepTwo()) return;     // 未保存の変更・途中の空ページ

            // Disabled so a second click cannot start another upload while this one runs; the
            // finally block turns it back on.
            OrderButton.IsEnabled = false;
            // The earlier override is saved so that exactly that cursor comes back, even on error.
            Cursor previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // A local copy is passed by ref, so MakeUploadPDF can fill in the path while
                // strUploadZipFile still shows whether the name was automatic.
                string zipFile = strUploadZipFile;
                if (!myParent.MakeUploadPDF(ref zipFile))
                {
                    MessageBox2.ShowOK("印刷用データの作成に失敗しました。", "注文", "確認(_O)", MessageBoxImage.Error);
                    // Returning inside try still runs the finally block, restoring the cursor and
                    // the button.
                    return;
                }
                // With an empty upload name and zipFile "C:\tmp\a.zip", the file is uploaded as
                // "a.zip".
                string upName = strUploadFileName != "" ? strUploadFileName : Path.GetFileName(zipFile);
                // 作業フォルダに自動命名したzip(strUploadZipFile が空)は、成否によらずアップロード後に消す
                if (!myParent.UploadOrderFile(zipFile, upName, strUploadZipFile == "")) return;
                // アップロード済みにし(ブックには次の保存で WriteBookData が記録する)、タイトルに【アップロード済み】を出す
                myParent.IsUploaded = true;
                myParent.SetCanvasTitle(ToolbarBD.CANVAS_EDIT_TYPE.BOOK, ToolbarBD.CANVAS_EDIT_MODE.OPEN, myParent.strBookFileName);
                // The window closes only after the upload succeeds; every failure keeps it open
                // for another try.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Exceptions from building the data or from uploading both end up here with their
                // message.
                MessageBox2.ShowOK("データのアップロードに失敗しました。" + Environment.NewLine + ex.Message, "注文", "確認(_O)", MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = previous;
                OrderButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// ブックを FileManager のアップロード用書き出し(画像は連番名でブックと同じフォルダ、ForBackup でなければフォントも)で
        /// 作業フォルダに書き出し、書き出したファイル(UploadBookFileNames)を strUploadZipFile にまとめる
        /// </summary>
        public bool MakeBookDataZip(bool ForBackup)
        {
            string book = myParent.strBookFileName;
            // The book must exist on disk, because WriteBookData reads from this path.
            if (string.IsNullOrEmpty(book) || !File.Exists(book))
            {
                MessageBox2.ShowOK("ブックを保存してから実行してください。", "ブックデータ作成", "確認(_O)", MessageBoxImage.Warning);
                return false;
            }
            // The folder name is the current time in yyyyMMddHHmmss followed by "_Book", so each
            // second gives a different folder.
            string folder = Path.Combine(Path.GetTempPath(), DateTime.Now.ToString("yyyyMMddHHmmss") + "_Book");
            Directory.CreateDirectory(folder);
            // The copy gets the book's own file name inside the temp folder.
            myParent.fileMgr.WriteBookData(Path.Combine(folder, Path.GetFileName(book)), true, new List<string>(), book, ForBackup);
            // UTF-8 keeps Japanese file names readable inside the archive.
            using (ZipFile zip = new ZipFile(System.Text.Encoding.UTF8))
            {
                foreach (string file in myParent.fileMgr.UploadBookFileNames)
                    zip.AddFile(file, "");
                zip.Save(strUploadZipFile);
            }
            MessageBox2.ShowOK(string.Format("({0})を作成しました。", strUploadZipFile), "ブックデータ作成", "確認(_O)", MessageBoxImage.Information);
            return true;
        }
    }
}
