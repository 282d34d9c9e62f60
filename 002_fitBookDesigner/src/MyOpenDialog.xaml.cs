/*
 * Shows a modal browser in which the user picks one or more files, or takes the current folder,
 * and reports which of the two was chosen. showMyOpenDialog splits Filter into combo entries and
 * pattern arrays, starts in the user's Pictures folder, fills the list and then blocks in
 * ShowDialog until a button handler sets result and closes the window. Every kind of navigation
 * goes through ShowDirectory, which keeps currentDir, PathBox and the list in step. Folder rows
 * differ from file rows only by the FOLDER_MARK prefix. The caller reads result, FileNames,
 * SelectedPathName and SelectedFileType afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MyOpenDialogLibrary
{
    /// <summary>
    /// MyOpenDialog.xaml の相互作用ロジック
    /// ファイル(複数可)またはフォルダを選べる「開く」ダイアログ
    /// </summary>
    public partial class MyOpenDialog : Window
    {
        /// <summary>
        /// Cancel stays the result when the window is closed without the Open or Folder button
        /// finishing.
        /// </summary>
        public enum MyDialogResult { Cancel, Directory, File }

        public string Caption { get { return Title; } set { Title = value; } }
        /// <summary>
        /// Names and patterns pair up, so "A|*.jpg;*.png|B|*.*" gives two combo entries, and a
        /// trailing name with no pattern is ignored by the parsing loop.
        /// </summary>
        public string Filter = "";                  //! "表示名|*.a;*.b|表示名|*.c" 形式
        public bool Multiselect = false;
        /// <summary>
        /// Rewritten on each type change as the combo index plus one.
        /// </summary>
        public int SelectedFileType = 1;            //! 選択中のファイルの種類(Filterでの順番、1から)
        public string SelectedPathName = "";        //! 選択したフォルダ
        public string[] FileNames = new string[0];  //! 選択したファイル(フルパス)

        private MyDialogResult result = MyDialogResult.Cancel;
        /// <summary>
        /// Holds one pattern array per combo entry at the same index; when it is empty, every file
        /// in the folder is listed.
        /// </summary>
        private List<string[]> patterns = new List<string[]>();
        /// <summary>
        /// An empty string stands for the drive list view, which ShowDirectory, UpButton_Click and
        /// FolderButton_Click all test for.
        /// </summary>
        private string currentDir = "";
        /// <summary>
        /// This prefix is the only way the handlers tell a folder row from a file row, and it is
        /// stripped to get the folder name back.
        /// </summary>
        private const string FOLDER_MARK = "[フォルダ] ";

        public MyOpenDialog()
        {
            InitializeComponent();
        }

        public MyDialogResult showMyOpenDialog(Window owner)
        {
            // Owner is set only when the owner is visible; otherwise the window is centred on the
            // screen.
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Extended allows Ctrl and Shift multi-selection, which OpenButton_Click turns into
            // several FileNames.
            FileList.SelectionMode = Multiselect ? SelectionMode.Extended : SelectionMode.Single;

            string[] parts = Filter.Split('|');
            // The test i + 1 < Length keeps pairs whole: for "A|*.a|B" the parts are 3, the loop
            // runs only at i = 0, and B is dropped.
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                FileTypeCombo.Items.Add(parts[i]);
                patterns.Add(parts[i + 1].Split(';'));
            }
            currentDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Setting SelectedIndex raises FileTypeCombo_SelectionChanged, which lists the folder,
            // so the else branch only lists directly when there are no filter entries.
            if (FileTypeCombo.Items.Count > 0)
                FileTypeCombo.SelectedIndex = 0;    // ここで一覧が作られる
            else
                ShowDirectory(currentDir);

            // Blocks until a handler calls Close or the user closes the window, after which result
            // holds the outcome.
            ShowDialog();
            return result;
        }

        /// <summary>
        /// フォルダ内のサブフォルダと、選択中の種類に合うファイルを並べる。空文字ならドライブ一覧。
        /// </summary>
        private void ShowDirectory(string dir)
        {
            // The list is fully built before anything is assigned, so on failure currentDir and
            // the list keep the old folder and only PathBox is reset.
            try
            {
                List<string> items = new List<string>();
                // An empty path lists the logical drives as folder rows.
                if (dir == "")
                    items.AddRange(Directory.GetLogicalDrives().Select(d => FOLDER_MARK + d));
                else
                {
                    items.AddRange(Directory.GetDirectories(dir).Select(d => FOLDER_MARK + Path.GetFileName(d)));
                    // Each pattern is searched separately, and Distinct drops a file matched
                    // twice, for example by "*.jpg;*.j*".
                    IEnumerable<string> files = patterns.Count == 0 ? Directory.GetFiles(dir) :
                        patterns[FileTypeCombo.SelectedIndex].SelectMany(p => Directory.GetFiles(dir, p)).Distinct();
                    // Files follow the folders and are sorted by name.
                    items.AddRange(files.Select(f => Path.GetFileName(f)).OrderBy(f => f));
                }
                currentDir = dir;
                PathBox.Text = dir;
                FileList.ItemsSource = items;
            }
            catch (Exception ex)
            {
                // A missing folder or refused access ends up here as a warning, and the window
                // stays on the previous folder.
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                PathBox.Text = currentDir;
            }
        }

        private void FileTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedFileType = FileTypeCombo.SelectedIndex + 1;
            ShowDirectory(currentDir);
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            // The drive list has nothing above it.
            if (currentDir == "") return;
            // GetParent returns null for a drive root such as "C:\", so going up from a root shows
            // the drive list.
            DirectoryInfo parent = Directory.GetParent(currentDir);
            ShowDirectory(parent == null ? "" : parent.FullName);
        }

        private void PathBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // A typed path is tried as is, and an invalid one is handled by ShowDirectory's
                // warning.
                ShowDirectory(PathBox.Text);
                // Marks Enter as handled so no later handler acts on it.
                e.Handled = true;
            }
        }

        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only the clicked row decides between opening a folder and opening files; for files
            // the whole selection is passed on.
            string item = FileList.SelectedItem as string;
            if (item == null) return;
            // In the drive list currentDir is empty, so Path.Combine("", "C:\") gives "C:\"
            // directly.
            if (item.StartsWith(FOLDER_MARK))
                ShowDirectory(Path.Combine(currentDir, item.Substring(FOLDER_MARK.Length)));
            else
                OpenButton_Click(sender, null);
        }

        /// <summary>
        /// フォルダが１つだけ選ばれていればそこへ移動、ファイルが選ばれていればそれを返す
        /// </summary>
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            List<string> selected = FileList.SelectedItems.Cast<string>().ToList();
            // Only a single selected folder navigates; with a mixed selection the folder rows are
            // dropped and the files are returned.
            if (selected.Count == 1 && selected[0].StartsWith(FOLDER_MARK))
            {
                ShowDirectory(Path.Combine(currentDir, selected[0].Substring(FOLDER_MARK.Length)));
                return;
            }
            FileNames = selected.Where(s => !s.StartsWith(FOLDER_MARK)).Select(s => Path.Combine(currentDir, s)).ToArray();
            // With nothing selected or only folders the window stays open and result remains
            // Cancel.
            if (FileNames.Length == 0) return;
            result = MyDialogResult.File;
            Close();
        }

        private void FolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The drive list is not a folder, so the Folder button does nothing there.
            if (currentDir == "") return;
            SelectedPathName = currentDir;
            result = MyDialogResult.Directory;
            Close();
        }
    }
}
