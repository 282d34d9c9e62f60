/*
 * Edits three one-character lists kept per template: line-start prohibited, line-end prohibited
 * and no-split characters. Each list has its own ListBox of label rows and its own zoom slider.
 * The caller must set the file paths, WrapIndex, strWrapLabel and toolbarBD before the window
 * loads, because each ListBox's Loaded handler reads its List<string> from the matching XML file
 * and then builds 100 rows, filling the first ones from the list. Add and Delete change the
 * in-memory list and its rows together, so list index and row index stay aligned. OK writes all
 * three lists back and refreshes the toolbar's type-setting dictionary, while Reset copies factory
 * originals over the files and rebuilds the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Xml.Serialization;
using System.Drawing.Printing;

namespace fit.BookDesigner
{
    /// <summary>
    /// WrapCharSettings.xaml の相互作用ロジック
    /// </summary>
    public partial class WrapCharSettings : Window
    {
        /// <summary>
        /// Each list holds one-character strings in the order they appear in its ListBox, so entry
        /// i is shown in row i and rows past the list's end carry an empty label. Loading a file
        /// replaces the whole list object.
        /// </summary>
        private List<string>        LineStartWrapList = new List<string>();     //! 行頭禁則文字リスト
        private List<string>        LineEndWrapList   = new List<string>();     //! 行末禁則文字リスト
        private List<string>        NoSeparateChrList = new List<string>();     //! 分割禁止文字リスト

        /// <summary>
        /// Loaded entries past this count get no row, but they stay in the list and are written
        /// back on OK.
        /// </summary>
        private const int           INITIAL_ADD_CHAR_CNT = 100;                 //! 禁則文字ListBox初期文字数
        /// <summary>
        /// Zero-based template number; Reset adds one to it when forming the original file names,
        /// so 0 selects LSW001_Org.xml and its siblings.
        /// </summary>
        public int                  WrapIndex;
        public string               strWrapLabel;                               //! タイトルバーに付加する文字列
        /// <summary>
        /// Paths of the XML files that are read when each ListBox loads and overwritten on OK. LSW,
        /// LEW and NOR pair with the line-start, line-end and no-split lists respectively.
        /// </summary>
        public string               strFileNameLSW = null;
        public  string              strFileNameLEW = null;
        public  string              strFileNameLOW = null;
        public  string              strFileNameNOR = null;
        public ToolbarBD            toolbarBD;                                  //! 親要素であるToolbarBDへの参照


        public WrapCharSettings()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Each list is written with XmlSerializer as UTF-8 without a byte-order mark,
            // replacing any existing file; this matches how the Loaded handlers read it back.
            XmlSerializer serialzer = new XmlSerializer(typeof(List<string>));
            StreamWriter sw = new StreamWriter(strFileNameLSW, false, new UTF8Encoding(false));
            serialzer.Serialize(sw, LineStartWrapList); // ファイルに出力
            sw.Close();                                 // ファイルを閉じる


            serialzer = new XmlSerializer(typeof(List<string>));
            sw = new StreamWriter(strFileNameLEW, false, new UTF8Encoding(false));
            serialzer.Serialize(sw, LineEndWrapList);   // ファイルに出力
            sw.Close();                                 // ファイルを閉じる


            serialzer = new XmlSerializer(typeof(List<string>));
            sw = new StreamWriter(strFileNameNOR, false, new UTF8Encoding(false));
            serialzer.Serialize(sw, NoSeparateChrList); // ファイルに出力
            sw.Close();                                 // ファイルを閉じる


            // Setting DialogResult lets the code that called ShowDialog see that the lists were
            // saved.
            this.DialogResult = true;

            // The dictionary refresh runs only outside template edit mode, and only after all
            // three files have been written.
            if (!toolbarBD.TemplateEditMode) toolbarBD.typeSetting.RefreshDictionary();

            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written on cancel, so edits from this session live only in the in-memory
            // lists and are dropped with the window.
            this.DialogResult = false;
            this.Close();
        }

        private void AddLineStartWrap_Click(object sender, RoutedEventArgs e)
        {
            // The input must be exactly one UTF-16 code unit. Empty text, several characters and a
            // character stored as a surrogate pair (length 2) are all rejected.
            if (LineStartWrapChar.Text == null || LineStartWrapChar.Text.Length != 1)
            {
                MessageBox2.ShowOK("行頭禁則文字の指定に誤りがあります。", "行頭禁則文字指定エラー", "確認(_O)", MessageBoxImage.Error);
                return;
            }

            // Duplicates are found by ordinal string equality against the list, not against the
            // ListBox rows.
            bool flag = false;

            // 登録済みかのチェック
            for (int i = 0; i < LineStartWrapList.Count; i++)
                if (LineStartWrapList[i] == LineStartWrapChar.Text)
                {
                    flag = true;
                    break;
                }

            if (flag)
            {
                MessageBox2.ShowOK(String.Format("({0})は既に登録済みです。", LineStartWrapChar.Text), "行頭禁則文字指定エラー", "確認(_O)", MessageBoxImage.Error);
            }
            else
            {
                int idx = 0;
                Label label = null;
                ListBoxItem item = null;

                // The new character goes into the first row whose label is empty. While rows and
                // list stay aligned, that row sits at index LineStartWrapList.Count; for example,
                // with 3 entries the loop stops at idx 3, the same place the list append below
                // lands.
                for (idx = 0; idx < LineStartWrap_ListBox.Items.Count; idx++)
                {
                    item = (ListBoxItem)LineStartWrap_ListBox.Items[idx];
                    label = (Label)item.Content;
                    string str = (string)label.Content;
                    if (str.Length == 0)
                    {
                        label.Content = LineStartWrapChar.Text;
                        break;
                    }
                }

                // 空き枠が無ければ枠を追加する
                if (idx == LineStartWrap_ListBox.Items.Count)
                {
                    // Reached only when the loop finished without finding a blank row, so idx
                    // equals the row count. The character is then appended as a new last row.
                    item = new ListBoxItem();
                    label = new Label();
                    label.Content = LineStartWrapChar.Text;
                    item.Content = label;
                    LineStartWrap_ListBox.Items.Add(item);
                }

                // 文字サイズに合わせたフォントの大きさ/余白の調整
                double zoom = ZoomSliderLSW.Value;
                // Both paths leave label and item pointing at the row that now shows the
                // character, so a single sizing call styles it in either case.
                SetLabelMarginAndSize(zoom, label, LineStartWrapChar.Text, item);

                // XMLを作成するときに使うリストに入れておく
                LineStartWrapList.Add(LineStartWrapChar.Text);
            }
        }

        private void ZoomSliderLSW_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A slider can raise ValueChanged while the XAML is still being initialized, before
            // the ListBox field is assigned. A null ListBox here means there are no rows to resize
            // yet.
            if (LineStartWrap_ListBox == null) return;

            double zoom = ZoomSliderLSW.Value;
            int idx = 0;
            Label label = null;
            ListBoxItem item = null;

            for (idx = 0; idx < LineStartWrap_ListBox.Items.Count; idx++)
            {
                item = (ListBoxItem)LineStartWrap_ListBox.Items[idx];
                label = (Label)item.Content;
                string str = (string)label.Content;
                // Blank rows are skipped and keep their default font size; only rows holding a
                // character follow the slider.
                if (str.Length == 0) continue;

                // 文字サイズに合わせたフォントの大きさ/余白の調整
                SetLabelMarginAndSize(zoom, label, str, item);
            }


        }

        private void ZoomSliderLEW_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same resizing as the line-start slider, applied to the line-end rows.
            if (LineEndWrap_ListBox == null) return;

            double zoom = ZoomSliderLEW.Value;
            int idx = 0;
            Label label = null;
            ListBoxItem item = null;

            for (idx = 0; idx < LineEndWrap_ListBox.Items.Count; idx++)
            {
                item = (ListBoxItem)LineEndWrap_ListBox.Items[idx];
                label = (Label)item.Content;
                string str = (string)label.Content;
                if (str.Length == 0) continue;

                // 文字サイズに合わせたフォントの大きさ/余白の調整
                SetLabelMarginAndSize(zoom, label, str, item);
            }


        }

        private void ZoomSliderNOR_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same resizing as the line-start slider, applied to the no-split rows.
            if (NoSeparateChar_ListBox == null) return;

            double zoom = ZoomSliderNOR.Value;
            int idx;
            Label label;
            ListBoxItem item;

            for (idx = 0; idx < NoSeparateChar_ListBox.Items.Count; idx++)
            {
                item = (ListBoxItem)NoSeparateChar_ListBox.Items[idx];
                label = (Label)item.Content;
                string str = (string)label.Content;
                if (str.Length == 0) continue;

                // 文字サイズに合わせたフォントの大きさ/余白の調整
                SetLabelMarginAndSize(zoom, label, str, item);
            }


        }

        private void LineStartWrap_ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Reset calls this handler with a null sender, so the label is appended to the title
            // only on the real Loaded event and not again on every reset.
            if (sender != null) this.Title = this.Title + " (" + strWrapLabel + ")";
            // 禁則文字テンプレートを読み込む
            if (File.Exists(strFileNameLSW))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<string>));
                StreamReader sr = new StreamReader(strFileNameLSW, new UTF8Encoding(false));
                // The deserialized list replaces the field. When the file is missing, the current
                // list is kept, which on first load is the empty list from the field initializer.
                LineStartWrapList = (List<string>)serializer.Deserialize(sr);
                sr.Close();
            }

            // Rows 0 to 99 are created. The first Count of them show list entries at the current
            // zoom, and the rest get an empty string, which Add looks for as a free slot and the
            // zoom handlers skip.
            for (int idx = 0; idx < INITIAL_ADD_CHAR_CNT; idx++)
            {
                ListBoxItem item = new ListBoxItem();
                Label label = new Label();

                if (LineStartWrapList.Count > idx)
                {
                    label.Content = LineStartWrapList[idx];
                    // 文字サイズに合わせたフォントの大きさ/余白の調整
                    SetLabelMarginAndSize(ZoomSliderLSW.Value, label, LineStartWrapList[idx], item);
                }
                else
                {
                    label.Content = "";
                }
                item.Content = label;

                label.HorizontalAlignment = HorizontalAlignment.Left;
                label.VerticalAlignment = VerticalAlignment.Top;

                LineStartWrap_ListBox.Items.Add(item);
            }

        }

        private void LineEndWrap_ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // 禁則文字テンプレートを読み込む
            if (File.Exists(strFileNameLEW))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<string>));
                StreamReader sr = new StreamReader(strFileNameLEW, new UTF8Encoding(false));
                // The loaded list replaces the field. A missing file leaves the existing list in
                // place.
                LineEndWrapList = (List<string>)serializer.Deserialize(sr);
                sr.Close();
            }

            // Builds the same 100-row layout as the line-start list, without setting the label
            // alignment.
            for (int idx = 0; idx < INITIAL_ADD_CHAR_CNT; idx++)
            {
                ListBoxItem item = new ListBoxItem();
                Label label = new Label();

                if (LineEndWrapList.Count > idx)
                {
                    label.Content = LineEndWrapList[idx];
                    // 文字サイズに合わせたフォントの大きさ/余白の調整
                    SetLabelMarginAndSize(ZoomSliderLEW.Value, label, LineEndWrapList[idx], item);
                }
                else
                {
                    label.Content = "";
                }
                item.Content = label;


                LineEndWrap_ListBox.Items.Add(item);
            }
        }

        private void NoSeparateChar_ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            // 禁則文字テンプレートを読み込む
            if (File.Exists(strFileNameNOR))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<string>));
                StreamReader sr = new StreamReader(strFileNameNOR, new UTF8Encoding(false));
                // The loaded list replaces the field. A missing file leaves the existing list in
                // place.
                NoSeparateChrList = (List<string>)serializer.Deserialize(sr);
                sr.Close();
            }

            // Builds the same 100-row layout for the no-split list: entries first, then blank free
            // slots.
            for (int idx = 0; idx < INITIAL_ADD_CHAR_CNT; idx++)
            {
                ListBoxItem item = new ListBoxItem();
                Label label = new Label();

                if (NoSeparateChrList.Count > idx)
                {
                    label.Content = NoSeparateChrList[idx];
                    // 文字サイズに合わせたフォントの大きさ/余白の調整
                    SetLabelMarginAndSize(ZoomSliderNOR.Value, label, NoSeparateChrList[idx], item);
                }
                else
                {
                    label.Content = "";
                }
                item.Content = label;


                NoSeparateChar_ListBox.Items.Add(item);
            }
        }

        // 文字サイズに合わせてLabelのフォントサイズと余白を調整する
        private void SetLabelMarginAndSize(double zoom, Label label, string str, ListBoxItem item)
        {
            // Padding and margin are zeroed on both the item and the label, so each row's size
            // comes from the font size alone.
            item.Padding = new Thickness(0, 0, 0, 0);
            label.Padding = new Thickness(0, 0, 0, 0);
            // The font size is the slider value scaled by 72/96; for example, a value of 48 gives
            // 36 and 96 gives 72.
            label.FontSize = zoom / 96.0 * 72;
            label.Margin = new Thickness(0, 0, 0, 0);
        }

        private void AddLineEndWrap_Click(object sender, RoutedEventArgs e)
        {
            // Same single-code-unit validation, duplicate check and free-slot filling as the
            // line-start add, applied to the line-end list and its ListBox.
            if (LineEndWrapChar.Text == null || LineEndWrapChar.Text.Length != 1)
            {
                MessageBox2.ShowOK("行末禁則文字の指定に誤りがあります。", "行末禁則文字指定エラー", "確認(_O)", MessageBoxImage.Error);
                return;
            }

            bool flag = false;

            // 登録済みかのチェック
            for (int i = 0; i < LineEndWrapList.Count; i++)
                if (LineEndWrapList[i] == LineEndWrapChar.Text)
                {
                    flag = true;
                    break;
                }

            if (flag)
            {
                MessageBox2.ShowOK(String.Format("({0})は既に登録済みです。", LineEndWrapChar.Text), "行末禁則文字指定エラー", "確認(_O)", MessageBoxImage.Error);
            }
            else
            {
                int idx = 0;
                Label label = null;
                ListBoxItem item = null;

                for (idx = 0; idx < LineEndWrap_ListBox.Items.Count; idx++)
                {
                    item = (ListBoxItem)LineEndWrap_ListBox.Items[idx];
                    label = (Label)item.Content;
                    string str = (string)label.Content;
                    if (str.Length == 0)
                    {
                        label.Content = LineEndWrapChar.Text;
                        break;
                    }
                }

                // 空き枠が無ければ枠を追加する
                if (idx == LineEndWrap_ListBox.Items.Count)
                {
                    item = new ListBoxItem();
                    label = new Label();
                    label.Content = LineEndWrapChar.Text;
                    item.Content = label;
                    LineEndWrap_ListBox.Items.Add(item);
                }

                // 文字サイズに合わせたフォントの大きさ/余白の調整
                double zoom = ZoomSliderLEW.Value;
                SetLabelMarginAndSize(zoom, label, LineEndWrapChar.Text, item);

                // XMLを作成するときに使うリストに入れておく
                LineEndWrapList.Add(LineEndWrapChar.Text);
            }
        }

        private void AddNoSeparateChar_Click(object sender, RoutedEventArgs e)
        {
            // Same single-code-unit validation, duplicate check and free-slot filling as the
            // line-start add, applied to the no-split list and its ListBox.
            if (NoSeparateChar.Text == null || NoSeparateChar.Text.Length != 1)
            {
                MessageBox2.ShowOK("分割禁止文字の指定に誤りがあります。", "分割禁止文字指定エラー", "確認(_O)", MessageBoxImage.Error);
                return;
            }

            bool flag = false;

            // 登録済みかのチェック
            for (int i = 0; i < NoSeparateChrList.Count; i++)
                if (NoSeparateChrList[i] == NoSeparateChar.Text)
                {
                    flag = true;
                    break;
                }

            if (flag)
            {
                MessageBox2.ShowOK(String.Format("({0})は既に登録済みです。", NoSeparateChar.Text), "分割禁止文字指定エラー", "確認(_O)", MessageBoxImage.Error);
            }
            else
            {
                int idx = 0;
                Label label = null;
                ListBoxItem item = null;

                for (idx = 0; idx < NoSeparateChar_ListBox.Items.Count; idx++)
                {
                    item = (ListBoxItem)NoSeparateChar_ListBox.Items[idx];
                    label = (Label)item.Content;
                    string str = (string)label.Content;
                    if (str.Length == 0)
                    {
                        label.Content = NoSeparateChar.Text;
                        break;
                    }
                }

                // 空き枠が無ければ枠を追加する
                if (idx == NoSeparateChar_ListBox.Items.Count)
                {
                    item = new ListBoxItem();
                    label = new Label();
                    label.Content = NoSeparateChar.Text;
                    item.Content = label;
                    NoSeparateChar_ListBox.Items.Add(item);
                }

                // 文字サイズに合わせたフォントの大きさ/余白の調整
                double zoom = ZoomSliderNOR.Value;
                SetLabelMarginAndSize(zoom, label, NoSeparateChar.Text, item);

                // XMLを作成するときに使うリストに入れておく
                NoSeparateChrList.Add(NoSeparateChar.Text);
            }
        }

        private void DeleteLineStartWrap_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no row is selected or when a blank row past the last entry is
            // selected, since such a row has no list entry to remove.
            if (LineStartWrap_ListBox.SelectedIndex < 0) return;
            if (LineStartWrapList.Count <= LineStartWrap_ListBox.SelectedIndex) return;

            // The list entry is removed first, while SelectedIndex still points at the chosen row.
            // Removing the row then shifts later rows up by one, matching the shift in the list;
            // for example, deleting row 2 of 5 entries moves entries 3 and 4 to indexes 2 and 3 in
            // both.
            LineStartWrapList.RemoveAt(LineStartWrap_ListBox.SelectedIndex);
            LineStartWrap_ListBox.Items.RemoveAt(LineStartWrap_ListBox.SelectedIndex);
            ListBoxItem item = new ListBoxItem();
            Label label = new Label();
            label.Content = "";
            item.Content = label;
            // A blank row is appended so the ListBox keeps its row count and the free slots stay
            // at the end.
            LineStartWrap_ListBox.Items.Add(item);
        }

        private void DeleteLineEndWrap_Click(object sender, RoutedEventArgs e)
        {
            // Same aligned removal as the line-start delete, for the line-end list and rows.
            if (LineEndWrap_ListBox.SelectedIndex < 0) return;
            if (LineEndWrapList.Count <= LineEndWrap_ListBox.SelectedIndex) return;

            LineEndWrapList.RemoveAt(LineEndWrap_ListBox.SelectedIndex);
            LineEndWrap_ListBox.Items.RemoveAt(LineEndWrap_ListBox.SelectedIndex);
            ListBoxItem item = new ListBoxItem();
            Label label = new Label();
            label.Content = "";
            item.Content = label;
            LineEndWrap_ListBox.Items.Add(item);
        }

        private void DeleteNoSeparateChar_Click(object sender, RoutedEventArgs e)
        {
            // Same aligned removal as the line-start delete, for the no-split list and rows.
            if (NoSeparateChar_ListBox.SelectedIndex < 0) return;
            if (NoSeparateChrList.Count <= NoSeparateChar_ListBox.SelectedIndex) return;

            NoSeparateChrList.RemoveAt(NoSeparateChar_ListBox.SelectedIndex);
            NoSeparateChar_ListBox.Items.RemoveAt(NoSeparateChar_ListBox.SelectedIndex);
            ListBoxItem item = new ListBoxItem();
            Label label = new Label();
            label.Content = "";
            item.Content = label;
            NoSeparateChar_ListBox.Items.Add(item);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            string str = String.Format("({0})の設定を出荷時状態に戻しますが、よろしいですか？",strWrapLabel);
            // Only a Yes answer changes anything. The files are overwritten immediately, so
            // pressing Cancel afterwards does not restore the earlier lists.
            MessageBoxResult ret = MessageBox2.ShowYesNo(str, "設定リセット", "戻す(_Y)", "戻さない(_N)", MessageBoxImage.Question, false);
            if (ret == MessageBoxResult.Yes)
            {
                // オリジナルを上書きコピーしてその内容でリストを再構築
                string strFileNameOrgLSW = String.Format("{0}\\LSW00{1}_Org.xml", toolbarBD.AppDataDir, WrapIndex + 1);
                // Original names put WrapIndex + 1 after a literal 00 inside toolbarBD.AppDataDir;
                // for example, WrapIndex 2 gives LSW003_Org.xml. File.Copy with overwrite replaces
                // the working file and throws if an original is missing, leaving any files already
                // copied in place.
                File.Copy(strFileNameOrgLSW, strFileNameLSW, true);
                string strFileNameOrgLEW = String.Format("{0}\\LEW00{1}_Org.xml", toolbarBD.AppDataDir, WrapIndex + 1);
                File.Copy(strFileNameOrgLEW, strFileNameLEW, true);
                string strFileNameOrgNOR = String.Format("{0}\\NOR00{1}_Org.xml", toolbarBD.AppDataDir, WrapIndex + 1);
                File.Copy(strFileNameOrgNOR, strFileNameNOR, true);

                // リセット後のテンプレートを表示
                LineStartWrap_ListBox.Items.Clear();
                // Rows are cleared before each Loaded handler runs, because those handlers add 100
                // rows without removing any. Passing null as sender leaves the title unchanged,
                // and each handler reloads its list from the file just copied.
                this.LineStartWrap_ListBox_Loaded(null, null);
                LineEndWrap_ListBox.Items.Clear();
                this.LineEndWrap_ListBox_Loaded(null, null);
                NoSeparateChar_ListBox.Items.Clear();
                this.NoSeparateChar_ListBox_Loaded(null, null);
            }
        }
    }
}
