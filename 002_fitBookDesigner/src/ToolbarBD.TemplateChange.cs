/*
 * Replaces the template of the current page in the book designer toolbar, including the page
 * bookkeeping when a page changes between a single page and a two-page spread. Selecting a
 * template list item runs TemplateListBox_SelectionChanged, which applies its guards, asks before
 * content may be lost, saves the page and an undo snapshot file, and then opens a modal
 * WaitAlertWin for the TEMPLATE_CHG process. TemplateChangeProcess is given a template path and
 * its list panel; it reloads the page, inserts or removes pages, rebuilds thumbnails and redraws.
 * Both methods share the DuringTemplateChanging flag, so selection changes raised while a change
 * is running are ignored. Template list items are read by position: in each item's WrapPanel the
 * first child is the mark image and the third is a Label holding the template path, and the DEBUG
 * symbol is defined so the Debug.WriteLine traces here are compiled in.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Drawing.Imaging;

using Ionic.Zip;

using C1.WPF.Toolbar;
using System.ComponentModel.DataAnnotations;
using WaterTrans.TypeLoader;

namespace fit.BookDesigner
{
    /// <summary>
    /// BooKDesignのツールバーファイル
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// テンプレートの選択状態を変更する
        /// </summary>
        private void ChangeTemplateSelectionState()
        {
            // The loop clears every mark first: each list item's mark image is replaced by the
            // transparent placeholder unless its source already comes from Transparent24.png, so
            // only the item marked afterwards can show a check.
            int i;
            for (i = 0; i < this.TemplateListBox.Items.Count; i++)
            {
                Grid grid0 = (Grid)this.TemplateListBox.Items[i];
                WrapPanel wrap0 = (WrapPanel)grid0.Children[0];
                Image img0 = (Image)wrap0.Children[0];
                BitmapImage bitmap = (BitmapImage)img0.Source;
                if (bitmap.UriSource != null && !bitmap.UriSource.LocalPath.Contains("Transparent24.png"))
                    img0.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Transparent24.png", UriKind.RelativeOrAbsolute));
            }
            i = 0;
            // When the current page is empty or its template file does not exist, the method stops
            // with all marks cleared and leaves the category and list selection untouched.
            PageData page = this.PageDatas.GetPageData(this.CurrentPageIdx);
            if (page.IsEmptyPage == true)
                return;
            if(File.Exists(page.TemplateName) == false)
                return;
            // The category is the name of the folder that contains the template file; for
            // C:\Templates\Cover\A.xml the split gives four parts, and index Length - 2 yields
            // Cover.
            string[] aryStr0 = page.TemplateName.Split(new char[] { '\\' });
            string templCategoryName = aryStr0[aryStr0.Length - 2];
            ComboBoxItem cbiSel = null;
            // cbiSel stays null when the combo box has no items or nothing selected, and that also
            // turns off the category sync below.
            if(TemplateCategoryCB.SelectedIndex >= 0 && TemplateCategoryCB.Items.Count > 0)
                cbiSel = (ComboBoxItem)TemplateCategoryCB.Items[TemplateCategoryCB.SelectedIndex];
            if (TemplateSyncCategory.IsChecked == true  && cbiSel != null && (string)cbiSel.Content != templCategoryName)
            {
                //「テンプレート分類連動」がCheck済みで、現在のテンプレートが属している
                //テンプレート分類のコンボボックスが選択されているものと異なっている場合は
                //選択を項目を変える
                for (int j = 0; j < TemplateCategoryCB.Items.Count; j++)
                {
                    if ((string)((ComboBoxItem)TemplateCategoryCB.Items[j]).Content == templCategoryName)
                    {
                        // Only the first category whose text matches is selected; if none matches,
                        // the combo box keeps its current selection.
                        TemplateCategoryCB.SelectedIndex = j;
                        break;
                    }
                }
            }
            // The check mark is set last, after any category change made above.
            this.SetOkMarkToTemplateListBox(page);
        }

        /// <summary>
        /// テンプレートリストにマークを付ける
        /// </summary>
        /// <param name="CurPage"></param>
        private void SetOkMarkToTemplateListBox(PageData CurPage)
        {
            // Both indices start at -1, so when no item holds this page's template nothing is
            // shown as selected and TemplateSelectIdx records no selection. In each chained
            // assignment the list box's SelectedIndex is set first, and its value is then copied
            // to TemplateSelectIdx.
            this.TemplateSelectIdx = this.TemplateListBox.SelectedIndex = -1;
            for (int i = 0; i < this.TemplateListBox.Items.Count; i++)
            {
                Grid grid0 = (Grid)this.TemplateListBox.Items[i];
                WrapPanel wrap0 = (WrapPanel)grid0.Children[0];
                Label lbl0 = (Label)wrap0.Children[2];
                // The full template path in the item's third child Label is compared with the
                // page's TemplateName; the first match gets the green mark and becomes the
                // selection, and the loop stops there.
                if (CurPage.TemplateName == (string)lbl0.Content)
                {

                    Image img0 = (Image)wrap0.Children[0];
                    img0.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/GreenOk24.png", UriKind.RelativeOrAbsolute));
                    this.TemplateSelectIdx = this.TemplateListBox.SelectedIndex = i;
                    break;
                }
            }
        }
        /// <summary>
        /// 現在のページに有効なテキストあるいはイメージが存在するかを調べる
        /// </summary>
        /// <returns></returns>
        private bool ExistValidTextOrImageInCurrentPage()
        {
            // Returns true at the first element with real content, and false when none has any or
            // the canvas is empty. Children that are not FrameworkElements are skipped because
            // their Name is needed.
            for (int i = 0; i < this.CanvasAreaX.Children.Count; i++)
            {
                FrameworkElement elem = this.CanvasAreaX.Children[i] as FrameworkElement;
                if (elem == null)
                    continue;
                // An image counts only if its name has the image or illust prefix, its exact type
                // is ImageRect, its FileName is set and that file exists. An illustration with an
                // existing file is still skipped, so illustrations alone never cause the
                // replacement warning.
                if ((elem.Name.StartsWith(IMAGE_NAME_PREFIX) || elem.Name.StartsWith(ILLUST_NAME_PREFIX))
                    && this.CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                {
                    ImageRect img = (ImageRect)this.CanvasAreaX.Children[i];
                    if (img.FileName != "" && File.Exists(img.FileName))
                    {
                        //イラストは対象外
                        if (img.ImageType == ImageRect.ImageTypes.Illust)
                            continue;
                        return true;
                    }
                }
                // A text element counts when it is exactly a TextArea, is named with the text
                // prefix or the paragraph name, and holds at least one TextList entry.
                if ((elem.Name.StartsWith(TEXT_NAME_PREFIX) || elem.Name.StartsWith(PARAGRAPH_NAME))
                    && this.CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                {
                    TextArea ta = (TextArea)this.CanvasAreaX.Children[i];
                    if (ta.TextList.Count > 0)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// テンプレート差し替え用に一時保存したファイルを削除する
        /// </summary>
        private void RemoveTempSaveFiles()
        {
            // Deletes every path recorded in TempSaveFList, such as the undo snapshots written in
            // TemplateListBox_SelectionChanged. The list itself is not cleared here, and
            // File.Delete does not throw for a path whose file is already gone.
            if (this.TempSaveFList.Count == 0)
                return;
            for (int i = 0; i < this.TempSaveFList.Count; i++)
                File.Delete(this.TempSaveFList[i]);
        }
        /// <summary>
        /// テンプレートリストボックスの選択位置が変化した時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void TemplateListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // The handler does nothing while a change is already running, when there are no
                // page thumbnails or no selection, when the selection is the template already
                // applied, or when the book has no pages.
                if (this.DuringTemplateChanging == true)
                    return;
                if (this.PagePanel.Children.Count == 0 || this.TemplateListBox.SelectedIndex == -1)
                    return;
                if (this.TemplateListBox.SelectedIndex == this.TemplateSelectIdx)
                    return;
                if (this.PageDatas.GetPageCount() == 0)
                    return;
                // The template path comes from the selected item's Label, and its paper
                // information tells whether the new template is a two-page spread.
                Grid grid0 = (Grid)this.TemplateListBox.Items[this.TemplateListBox.SelectedIndex];
                WrapPanel wrap0 = (WrapPanel)grid0.Children[0];
                Label lbl0 = (Label)wrap0.Children[2];
                PaperInfo pInfo = this.fileMgr.GetPaperInfoFromTemplate((string)lbl0.Content);
                // A spread template is refused when the current page is the last page and both it
                // and the page before it are empty, for example indices 6 and 7 of an eight-page
                // book.
                if (this.CurrentPageIdx + 1 == this.PageDatas.GetPageCount() && this.PageDatas.GetPageData(this.CurrentPageIdx).IsEmptyPage && this.PageDatas.GetPageData(this.CurrentPageIdx - 1).IsEmptyPage && pInfo.SpreadTwoPage)
                {
                    MessageBox2.ShowOK("空ページの最終ページを見開きページに差し替えることはできません", "テンプレート差し替えエラー", "確認(_O)", MessageBoxImage.Exclamation);
                    return;
                }

                // The warning appears only for a user-driven change (TempChg4ReDo false) on a page
                // with real text or images; a redo skips it.
                if (TempChg4ReDo == false && this.ExistValidTextOrImageInCurrentPage() == true)
                {
                    string str = "テンプレートを差し替えると、テキストデータならびにイメージは、引き継がれない可能性があります。良いですか？";
                    MessageBoxResult result = MessageBox2.ShowYesNo(str, "テンプレート差し替え警告", "差し替える(_Y)", "差し替えない(_N)",
                                                                     MessageBoxImage.Question, false);
                    if (result != MessageBoxResult.Yes)
                    {
                        // Declining restores the previous list selection. The SelectionChanged
                        // call this raises returns at the guard that compares SelectedIndex with
                        // TemplateSelectIdx, or at the -1 check when no template was selected.
                        this.TemplateListBox.SelectedIndex = this.TemplateSelectIdx;
                        return;
                    }
                    this.SavePageContents(this.CurrentPageIdx);
                }

                // A text area still being edited is finished first, and zoom, cursor and drawing
                // mode are reset, so pending input is done before the page is saved.
                if(currentTA != null)
                {
                    textInputFinish();
                    BackToOriginalZoomSettings();
                    this.CanvasAreaX.Cursor = System.Windows.Input.Cursors.Arrow;
                    this.CurCustomCursor = CustomCursors.None;
                    this.drawMode = ToolbarBD.DRAW_MODE.DRAW_NONE;
                }

                this.SavePageContents(this.CurrentPageIdx); //UnDoの為に置きが変わっても現在ページを保存しておく
                this.ClearDesignItemColorSettings(this.PageDatas.GetPageData(this.CurrentPageIdx));
                if (TempChg4ReDo == false)
                {
                    //UnDo処理
                    //現在の状態をファイルに保存する
                    string fnDest = this.AppDataDir + "\\" + this.TEMPCHG_SAVE_BOOK_FN + (this.UnDoMgr.UndoIndex + 1).ToString() + ".tmp";
                    // The whole book is written to a snapshot file in AppDataDir named after the
                    // next undo index; with UndoIndex 4 the name is the TEMPCHG_SAVE_BOOK_FN value
                    // followed by 5 and .tmp. The path is also kept in TempSaveFList so that
                    // RemoveTempSaveFiles can delete it.
                    this.fileMgr.WriteBookData(fnDest, 1); //UnDoの為に置きが変わっても現在ページを保存しておく
                    this.TempSaveFList.Add(fnDest);//古いファイルを削除するために格納しておく
                    // The undo entry records the snapshot file, the new template path and the
                    // category selected now, and it is added as TEMPLATE_CHG for the current page.
                    UndoTemplateChg undodata = new UndoTemplateChg();
                    undodata.DataFileName = fnDest;
                    undodata.TemplateName = (string)lbl0.Content;
                    undodata.TempCategoryName = (string)((ComboBoxItem)this.TemplateCategoryCB.SelectedItem).Content;
                    this.AddToUndo(new object[] { undodata }, UndoManager.DataTypes.TEMPLATE_CHG, this.CurrentPageIdx, -1);
                    //変更前のページの差し込みデータも削除しておく
                    //UnDoデータが大きくなるのを防ぐ
                    this.PageDatas.GetPageData(this.CurrentPageIdx).TemplateTextData = null;
                }
                // The chosen list panel and template path are stored in fields before the modal
                // WaitAlertWin opens with this control and the TEMPLATE_CHG process type.
                // ShowDialog returns only after that window closes.
                this.SelectedChgTemplateLBI = wrap0;
                this.ChangeTemplateName = (string)lbl0.Content;
                WaitAlertWin wait = new WaitAlertWin();
                wait.toolbarBD = this;
                wait.TypeOfProcess = WaitAlertWin.ProcessType.TEMPLATE_CHG;
                wait.ShowDialog();

            }
            catch (Exception ex)
            {
                // Any exception is reported together with this method's name and does not
                // propagate to the list box.
                DispExceptionMessage(ex, null, System.Reflection.MethodInfo.GetCurrentMethod().Name, "");
            }
        }
        /// <summary>
        /// ページのデザインアイテムの色指定あるいは、透過度インフォメーションをクリアする
        /// </summary>
        /// <param name="page"></param>
        private void ClearDesignItemColorSettings(PageData page)
        {
            // The three lists are cleared together, so the page keeps no per-item color or opacity
            // entries when the new template is loaded.
            page.DesignItemNames.Clear();
            page.DesignItemColors.Clear();
            page.DesignItemOpacities.Clear();
        }
        /// <summary>
        /// Copies the text, default attribute and attribute string of the first TextItemNameList
        /// entry equal to strName. The values come from TextDataList, TextDefAttrList and
        /// TextAttrList at the same index, and when nothing matches the ref arguments keep their
        /// incoming values.
        /// </summary>
        private void SaveTextAndAttrOfTextArea(string strName, ref string Text, ref string DefAttr, PageData page, ref string AttrList)
        {
            for (int j = 0; j < page.TextItemNameList.Count; j++)
            {
                if (page.TextItemNameList[j] == strName)
                {
                    Text = page.TextDataList[j];
                    DefAttr = page.TextDefAttrList[j];
                    AttrList = page.TextAttrList[j];
                    break;
                }
            }
        }
        private void LoadTextAndAttrToTextArea(Canvas SpecificCanvas, string strName, string Text, string DefAttr, string AttrList)
        {
            int Index = 0;
            // The named object is looked up on SpecificCanvas, and nothing happens unless it
            // exists and its exact type is TextArea.
            Object obj = this.GetObjectFromCanvasByName(strName, false, ref Index, SpecificCanvas); //テキストエリアを取得する
            if (obj != null && obj.GetType() == typeof(TextArea))
            {
                TextArea ta = (TextArea)obj;
                // The three strings are assigned, the attribute string is parsed into the
                // attribute list and the text list is rebuilt, in that order; then the area is
                // flagged for layout and redrawn.
                ta.Text = string.Copy(Text);
                ta.DefAttrib = string.Copy(DefAttr);
                ta.Attrib = string.Copy(AttrList);
                ta.StringToAttrList();
                ta.setTextList();
                if (ta.Dir == true)
                    Debug.WriteLine("");
                ta.InvalidateLayout = true;
                ta.InvalidateVisual();
            }

        }
        /// <summary>
        /// テンプレートを変更する処理
        /// </summary>
        /// <param name="TemplateName"></param>
        /// <param name="panel"></param>
        public void TemplateChangeProcess(string TemplateName, WrapPanel panel, bool ForReDO)
        {
            Debug.WriteLine("<TemplateChangeProcess> start...");

            // Re-entry guard shared with TemplateListBox_SelectionChanged. The flag is set here
            // and cleared on both exits: the early return for the spread insert and the normal
            // end.
            if (DuringTemplateChanging == true)
                return;
            DuringTemplateChanging = true;
            PaperInfo InfoOfSel = this.fileMgr.GetPaperInfoFromTemplate(TemplateName);
            // CheckAndChangeVacant3PagesPos may move CurrentPageIdx back by two before the page is
            // read. The CopyForTemplateChange copy keeps the state from before the change for
            // LoadPageContents further down.
            this.CheckAndChangeVacant3PagesPos();
            PageData page = this.PageDatas.GetPageData(this.CurrentPageIdx);
            PageData SaveLoadTmpInfo = new PageData();
            SaveLoadTmpInfo.CopyForTemplateChange(page);
            this.SetPageThumbnailState(this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx), false);
            bool ChgSp = false; //見開きページのテンプレート変更の時に、片ページテンプレートの場合は、右側のページになる場合
            //見開きではないが見開きモードを表示しているときの処理
            if (this.ViewSpreadTwoPage == true && this.CurrentPageIdx % 2 == 1 && InfoOfSel.SpreadTwoPage == true)
            {
                //一時的に見開きページ表示を解除する
                this.ChangeToSinglePageView(true);
                ChgSp = true;
                //右側を選択する
                Grid gr = this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx + 1);
                // The thumbnail of the next page is selected through its click handler, called
                // with null event arguments.
                this.PageThumbnail_MouseLeftButtonDown(gr, null);
            }
            //片ページの右側で見開きページを選択したとき処理
            if (this.CurrentPageIdx % 2 == 1 && page.IsEmptyPage == true
                 && InfoOfSel.SpreadTwoPage == true)
            {
                // An empty page at an odd index receiving a spread requests two inserted pages.
                // Extra empty pages are added, the next thumbnail is selected and the insert-page
                // command runs with the template item's grid in TempInsertGrid. The flag is
                // cleared before returning so that the nested run is not blocked by the guard.
                this.RequiredInsertPageCnt = 2;
                //後ろに空ページを追加する
                if (this.CurrentPageIdx + 1 <= this.PageDatas.GetPageCount())
                    this.PageDatas.ForceAddEmpty4Page();
                //一つ後ろの空白ページをカレントページにする
                Grid gr = this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx + 1);
                PageThumbnail_MouseLeftButtonDown(gr, null);
                this.TempInsertGrid = (Grid)panel.Parent;
                InsertPageMenuClick(null, null);
                if (ChgSp == true)
                    ViewSpreadTwoPage = true;
                DuringTemplateChanging = false;
                //再帰的にこの関数が呼ばれる
                return;
            }

            // Cache entries and text content of the old page are dropped before the canvas is
            // cleared.
            this.ClearCachedImageAndText();
            if (Is32BitOs == true)
            {
                // On a 32-bit OS each ImageRect's Source is set to null before clearing.
                // Afterwards ExecGarbageCollect runs once for each child still on the canvas,
                // which is zero times if AllClearItemAndETC emptied it.
                for (int i = 0; i < this.CanvasAreaX.Children.Count; i++)
                    if (this.CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                        ((ImageRect)this.CanvasAreaX.Children[i]).Source = null;
            }
            this.AllClearItemAndETC();
            System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
            if (Is32BitOs == true)
            {
                for (int i = 0; i < this.CanvasAreaX.Children.Count; i++)
                    this.ExecGarbageCollect();
            }

            int SaveCurIdx = this.CurrentPageIdx;

            //変更前ページは見開きか
            Line blankPageLine = null;
            Image imgLblank = null;
            // GetBlankPageImageAndLine fills both ref variables for the active canvas. A visible
            // left blank-page image means the view showed a blank left page, so it and its line
            // are hidden.
            this.GetBlankPageImageAndLine(ref blankPageLine, ref imgLblank, this.CanvasAreaX);
            if (imgLblank.Visibility == Visibility.Visible)
            {
                //左側空白ページ表示からの変更なのでシフトする
                imgLblank.Visibility = Visibility.Hidden;
                blankPageLine.Visibility = Visibility.Hidden;
            }

            // bChg keeps the spread state from before the template is read; later checks compare
            // it with this.SpreadTwoPage to tell a single-to-spread change from a spread-to-single
            // change.
            bool bChg = this.SpreadTwoPage;
            bool HasInserted = false;
            bool chgToMultiPae = false;
            if (bChg == false && InfoOfSel.SpreadTwoPage == true && this.CurrentPageIdx % 2 == 1)
            {
                //選択したテンプレートは見開きだが、今開いてるページは単ページだからシフトするとともに
                //変更したページに挿入するので、次ページへ処理を移す
                this.PageDatas.ShiftPageThumbnailImage(1, this.CurrentPageIdx, -1, -1); //空白ページに繰り上げた時には空白ページにせんがひかれている
                // For a single page at an odd index receiving a spread, the thumbnails are
                // shifted, an empty PageData is inserted at the current index, a blank thumbnail
                // is inserted or added, and CurrentPageIdx moves forward by one. Index 5 (5 % 4 ==
                // 1) inserts at 5 and becomes 6; index 3 adds at 2 and becomes 4, because the
                // post-increment is applied after the argument is taken.
                PageData pg = new PageData();
                this.PageDatas.AddPageData(this.CurrentPageIdx, pg);
                if (this.CurrentPageIdx % 4 == 1)
                    this.DoBlankPageThumbnailImage(this.CurrentPageIdx++, BlankPageOperation.INSERT);
                else
                    this.DoBlankPageThumbnailImage(this.CurrentPageIdx++ - 1, BlankPageOperation.ADD);
                HasInserted = true;
            }

            bool addBlankPageAfter = false;
            string strTitleS = "";
            string strTitleD = "";
            string strDesTdef = "";
            string strDesDdef = "";
            string strDesTattr = "";
            string strDesDattr = "";
            string strNbledef = "";
            string strNbleattr = "";
            // Title and page-number text of the old page are copied out before the page is
            // reloaded. The second-page items are read only for a spread, and they write into the
            // same default-attribute and attribute variables as the first page.
            this.SaveTextAndAttrOfTextArea("PTEXT_TITLE1", ref strTitleS, ref strDesTdef, page, ref strDesTattr);
            this.SaveTextAndAttrOfTextArea("PTEXT_NUMBLE1", ref strNbledef, ref strNbleattr, page, ref strNbleattr);
            if (page.SpreadTwoPage == true)
            {
                this.SaveTextAndAttrOfTextArea("PTEXT_TITLE2", ref strTitleD, ref strDesTdef, page, ref strDesTattr);
                this.SaveTextAndAttrOfTextArea("PTEXT_NUMBLE2", ref strNbledef, ref strNbleattr, page, ref strNbleattr);
            }

            // page is fetched again because CurrentPageIdx may have moved during the insertion
            // above.
            page = this.PageDatas.GetPageData(this.CurrentPageIdx);

            // In spread view with the opposite page direction, a spread template is placed on
            // CanvasArea1 with CanvasArea1R collapsed, and that canvas is always cleared. A spread
            // page becoming single moves to CanvasArea1R, which is cleared only when it was not
            // already the active canvas.
            if (this.ViewSpreadTwoPage == true && this.PageThumbOpositeDir == true && InfoOfSel.SpreadTwoPage == true)
            {
                //キャンバス２右端（インデックスが大きい方)にキャンバス１を移動する　(表示ページをきりかえる）
                if (this.CanvasAreaX != this.CanvasArea1)
                    this.CanvasAreaX = this.CanvasArea1;
                //表示ページをかえるので、もう一方のページは表示しない
                if (this.CanvasArea1.Visibility != Visibility.Visible)
                    this.CanvasArea1.Visibility = Visibility.Visible;
                this.CanvasArea1R.Visibility = Visibility.Collapsed;
                this.AllClearItemAndETC();
            }
            if (this.ViewSpreadTwoPage == true && this.PageThumbOpositeDir == true && InfoOfSel.SpreadTwoPage == false && bChg == true)
            {
                if (this.CanvasAreaX != this.CanvasArea1R)
                {
                    this.CanvasAreaX = this.CanvasArea1R;
                    this.AllClearItemAndETC();
                }
            }
            // The new template is read into page at the current index, and the page is saved
            // straight away, before its name, spread flag and empty flag are set.
            fileMgr.ReadTemplateFile(TemplateName, null, false, page, this.CurrentPageIdx); //次のページとの関係
            this.SavePageContents(this.CurrentPageIdx);
            page.TemplateName = TemplateName;
            //テンプレート切り替え時のロードで見開き情報が変更されるため、保存しておいた状態（元の状態）に戻す
            page.SpreadTwoPage = SaveLoadTmpInfo.SpreadTwoPage = this.SpreadTwoPage;
            page.IsEmptyPage = false;
            // The page's illustration lists are emptied before BackIllustAndPageFrameForLoadPg
            // runs for the active canvas.
            this.PageDatas.GetPageData(this.CurrentPageIdx).IllustFileList.Clear();
            this.PageDatas.GetPageData(this.CurrentPageIdx).IllustDataList.Clear();
            this.BackIllustAndPageFrameForLoadPg(this.CanvasAreaX, page, false, this.CurrentPageIdx);
            // Old contents are loaded back only when the page has image, illustration or text
            // data, and the loading uses the snapshot taken before the change.
            if ((page.ImageDataList.Count > 0 || page.IllustDataList.Count > 0) || page.TextDataList.Count > 0)
                this.LoadPageContents(this.CurrentPageIdx, null, false, true, true, SaveLoadTmpInfo);
            this.WaitDrawFinishAndRemakePageThumb();

            // For a spread becoming single, the two PageData slots of the spread are removed and
            // the reloaded page is inserted once, so the page count drops by one. With the spread
            // at indices 4 and 5, page stays at 4 and the former index 6 becomes 5.
            if (bChg == true && InfoOfSel.SpreadTwoPage == false)
            {
                //見開きページ→単ページになる場合はページ情報を削除する
                if (this.ViewSpreadTwoPage == true && this.PageThumbOpositeDir == true)
                {
                    this.CanvasArea1.Visibility = Visibility.Collapsed;
                    this.CanvasAreaX = this.CanvasArea1R;
                    this.CanvasArea1R.Visibility = Visibility.Visible;
                }
                this.PageDatas.RemoveAt(this.CurrentPageIdx);
                this.PageDatas.RemoveAt(this.CurrentPageIdx);
                this.PageDatas.InsertPageData(this.CurrentPageIdx, page);
                Grid gr = this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx);
                // The thumbnail's StackPanel loses its second child, the two-page label. It gets a
                // new label built by SetPageThumbLabel from the 1-based page number (5 for index
                // 4), plus a collapsed second label.
                StackPanel stacp = (StackPanel)gr.Parent;
                //Remove Two Page Label
                stacp.Children.RemoveAt(1);
                Label lbl1 = new Label();
                Label lbl2 = new Label();
                this.SetPageThumbLabel(ref lbl1, this.CurrentPageIdx + 1, ref lbl2);
                stacp.Children.Add(lbl1);
                lbl2.Visibility = Visibility.Collapsed;
                stacp.Children.Add(lbl2);
                this.PageDatas.ReMakePageThumbnail();
                PageDatas.AdjustLastPage();
                PageDatas.ReNumberingPageLabel();
            }
            //片ページ→見開きページに変える場合で、次のページが空白ページポジションだが、空白ページではない場合は
            //空白ページ⇒単ページ⇒空白ページの順番である
            //空白ページポジションの場合はいったんページ情報を削除するが、復元するページ情報には次のページ情報も含んでいるため
            //問題はない
            bool reusedNextBlankPage = false;
            // For a single page becoming a spread, where the next page is empty and at least two
            // pages follow, that empty page becomes the second half of the spread instead of a new
            // one, and its thumbnail is removed from the group grid. Each PagePanel child holds
            // four pages, so index 6 uses grid 1 and position (6 + 1) % 4 = 3, which
            // GetRealGridChildrenIndex maps to the real child index.
            if (bChg == false && this.SpreadTwoPage == true && this.CurrentPageIdx + 2 < this.PageDatas.GetPageCount())
            {
                if (this.PageDatas.GetPageData(this.CurrentPageIdx + 1).IsEmptyPage == true)
                {
                    reusedNextBlankPage = true;
                    PageData nextpg = this.PageDatas.GetPageData(this.CurrentPageIdx + 1);
                    nextpg.SpreadTwoPage = page.SpreadTwoPage;
                    nextpg.TemplateName = page.TemplateName;
                    nextpg.IsEmptyPage = false;
                    Grid grd = (Grid)this.PagePanel.Children[this.CurrentPageIdx / 4];
                    StackPanel stpnl = (StackPanel)grd.Children[0];
                    int ChlIdx = this.PageDatas.GetRealGridChildrenIndex(((this.CurrentPageIdx + 1) % 4), stpnl);
                    stpnl.Children.RemoveAt(ChlIdx);
                }
            }
            // Otherwise the spread needs a new second page. At position 2 within a group of four
            // with pages after it, the thumbnails from the next page are shifted first, and an
            // even index gets a clone page added for the spread. HasInserted makes
            // CheckAndDeleteWasteTwoPages run later.
            if (bChg == false && this.SpreadTwoPage == true && reusedNextBlankPage == false)
            {
                //もし次ページが空白ページの場合は、空白ページで単ページ、空白ページを見開きで挿入する
                //AddedClonePge4SpredTwoPageでは次のページの追加も行う
                if (this.CurrentPageIdx % 4 == 2 && this.CurrentPageIdx + 1 < this.PageDatas.GetPageCount())
                    this.PageDatas.ShiftPageThumbnailImage(1, this.CurrentPageIdx + 1, -1, -1); //空白ページに繰り上げる時には空白ページにせんがひかれている
                if (this.CurrentPageIdx % 2 == 0)
                    this.PageDatas.AddClonePage4SpreadTwoPage(this.CurrentPageIdx);
                if ((this.CurrentPageIdx % 4 == 0 && addBlankPageAfter == true))
                {
                    this.DoBlankPageThumbnailImage(this.CurrentPageIdx + 2, BlankPageOperation.ADD);
                    PageData pg = new PageData();
                    this.PageDatas.InsertPageData(this.CurrentPageIdx + 2, pg);
                    this.PageDatas.ReNumberingPageLabel();
                }
                HasInserted = true;
            }
            this.SetPageThumbnailState(PageDatas.GetThumbnailGrid(this.CurrentPageIdx), true);
            // The thumbnail check starts at the even index of the pair, for example 7 / 2 * 2 = 6,
            // and its result decides the renumbering further down.
            bool bRet =  PageDatas.IfNecessaryReMakePageThumbnail(this.CurrentPageIdx / 2 * 2);
            PageDatas.AdjustLastPage();

            // With a panel given, its image gets the green mark, the previously applied item is
            // reset to the transparent image, and the list's selected item is marked green. With a
            // null panel, no mark is changed.
            if (panel != null)
            {
                Image img = (Image)panel.Children[0];
                img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/GreenOk24.png", UriKind.RelativeOrAbsolute));
                if (this.TemplateSelectIdx != -1 && this.TemplateListBox.Items.Count > this.TemplateSelectIdx)
                {
                    Grid grd = (Grid)this.TemplateListBox.Items[this.TemplateSelectIdx];
                    panel = (WrapPanel)grd.Children[0];
                    img = (Image)panel.Children[0];
                    img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Transparent24.png", UriKind.RelativeOrAbsolute));
                    grd = (Grid)this.TemplateListBox.Items[this.TemplateListBox.SelectedIndex];
                    panel = (WrapPanel)grd.Children[0];
                    img = (Image)panel.Children[0];
                    img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/GreenOk24.png", UriKind.RelativeOrAbsolute));
                }
            }
            // Only a change that is not a redo records the list selection as the applied template;
            // a redo leaves TemplateSelectIdx as it is.
            if (ForReDO ==false)
                this.TemplateSelectIdx = this.TemplateListBox.SelectedIndex;
            this.CheckAndReDispImageAndIllustListBox();

            if (chgToMultiPae == true || bRet == true) //現在のページが最後のページいは何も行わない
                this.PageDatas.ReNumberingPageLabel();

            this.SetPageShiftButtonState();
            // If the current index now points at an empty page, that page's contents are loaded
            // with the default arguments.
            if(this.PageDatas.GetPageData(this.CurrentPageIdx).IsEmptyPage == true)
                this.LoadPageContents(CurrentPageIdx);

            //見開き表示を行っていた場合は戻しておく
            if(ChgSp == true)
                this.ViewSpreadTwoPage = true;

            if (this.SpreadTwoPage == true)
                this.SetPageSelectLine();
            // After any insertion, a pair of surplus empty pages next to the current page is
            // removed.
            if (HasInserted == true)
                this.CheckAndDeleteWasteTwoPages();
            // In spread view, after a spread became single, the other page of the pair is redrawn
            // on CanvasArea2. NextIdx gives 5 for both 4 and 5. The canvas is cleared, the page's
            // template is read when its file exists or TemplateTextData is set, and its contents
            // are loaded.
            if (bChg == true && InfoOfSel.SpreadTwoPage == false && this.ViewSpreadTwoPage == true)
            {
                //見開き表示で変更前が見開きでテンプレート変更した場合は
                //単ページ→次ページへの変更
                int NextIdx = this.CurrentPageIdx / 2 * 2 + 1;
                PageData pg = this.PageDatas.GetPageData(NextIdx);
                this.AllClearItemAndETC(this.CanvasArea2);
                if ((File.Exists(pg.TemplateName) == true) || (pg.TemplateTextData != null))
                    this.fileMgr.ReadTemplateFile(pg.TemplateName, this.CanvasArea2, false, pg,NextIdx); //次のページとの関係);
                this.LoadPageContents(NextIdx, this.CanvasArea2, false);
            }
            // When the layout type changed, the frame designs of the following pages are redrawn:
            // from idx + 2 for single to spread, and from idx + 1 for spread to single.
            // Thumbnails, and in spread view the opposite canvas, are refreshed only when
            // ReDrawFrameDesignAfterAllPages returns true.
            if (bChg == false && this.SpreadTwoPage == true)
            {
                //単デザイン→単テンプレート→見開きテンプレートになった場合
                //すでに読み込んであるデザインアイテムをクリアしとかないと
                //テンプレートの色情報が入らない場合がある
                this.SavePageContents(this.CurrentPageIdx);
                bool ret = this.ReDrawFrameDesignAfterAllPages(this.CurrentPageIdx + 2, true, true);
                if (ret == true)
                    this.WaitDrawFinishAndRemakePageThumb();
            }
            if (bChg == true && this.SpreadTwoPage == false)
            {//見開きデザイン→見開きテンプレート→単テンプレートとなった場合も同じ
                this.SavePageContents(this.CurrentPageIdx);
                bool ret = this.ReDrawFrameDesignAfterAllPages(this.CurrentPageIdx + 1, true, true);
                //見開き表示で変更前が見開きでテンプレート変更した場合
                if (this.ViewSpreadTwoPage == true && ret == true)
                {
                    //反対側のページを現在のページにあわせて表示しなおす
                    this.RedrawOpositeCanvasForViewSpreadMode();
                    this.ChangeJustFitCanvas((bool)InfoOfSel.SpreadTwoPage, this.CurrentPageIdx);
                }
            }
            // Spread view showing a single page uses the spread-view selection line; every other
            // case uses the page selection line.
            if (this.ViewSpreadTwoPage == true && this.SpreadTwoPage == false)
                SetViewSpreadTwoPageSelectLine();
            else
                SetPageSelectLine();
            // Page buttons, the item attribute area and the touch flag are refreshed before the
            // re-entry flag is cleared.
            this.ControlPage3ButtonVisibility();
            this.ChangeItemAttrAreaVisibility();
            this.PageDatas.SetTouchFlag();
            DuringTemplateChanging = false;
            System.Diagnostics.Debug.WriteLine("<TemplateChangeProcess> end...");
        }

        /// <summary>
        /// When the current page is the last of a group of four (index % 4 == 3) and it and the two
        /// pages before it are empty, the current page moves back by two, for example from 7 to 5.
        /// That page is loaded and fitted, with ChangeJustFitCanvas called both before and after
        /// the canvas is reloaded.
        /// </summary>
        private void CheckAndChangeVacant3PagesPos()
        {
            //カレントページが4P、8Pの場合に直前の3ページが空白ページの場合は
            //ページ位置を直前に寄せる
            if (this.CurrentPageIdx % 4 == 3 && this.PageDatas.GetPageCount() >= 4
                && this.PageDatas.GetPageData(this.CurrentPageIdx).IsEmptyPage == true
                && this.PageDatas.GetPageData(this.CurrentPageIdx - 1).IsEmptyPage == true
                && this.PageDatas.GetPageData(this.CurrentPageIdx - 2).IsEmptyPage == true)
            {
                this.SetPageThumbnailState(this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx), false);
                this.CurrentPageIdx -= 2;
                PageData page = this.PageDatas.GetPageData(this.CurrentPageIdx);
                this.ChangeJustFitCanvas(page.SpreadTwoPage, this.CurrentPageIdx);
                this.AllClearItemAndETC();
                this.LoadPageContents(this.CurrentPageIdx);
                this.RedrawOpositeCanvasForViewSpreadMode();
                this.ChangeJustFitCanvas(page.SpreadTwoPage, this.CurrentPageIdx);
            }
        }

        /// <summary>
        /// Removes two surplus empty pages near the current page. These are the pages at idx + 2
        /// and idx + 3 when both exist and are empty; otherwise they are the pages at idx - 1 and
        /// idx - 2 when both are empty.
        /// </summary>
        private void CheckAndDeleteWasteTwoPages()
        {
            int After4CP = 0;
            int CurBk = this.CurrentPageIdx;
            if (this.CurrentPageIdx + 3 < this.PageDatas.GetPageCount()
                    && this.PageDatas.GetPageData(this.CurrentPageIdx + 2).IsEmptyPage == true
                    && this.PageDatas.GetPageData(this.CurrentPageIdx + 3).IsEmptyPage == true)
                After4CP = 2;
            else if (this.PageDatas.GetPageData(this.CurrentPageIdx - 1).IsEmptyPage == true
                    && this.PageDatas.GetPageData(this.CurrentPageIdx - 2).IsEmptyPage == true)
                After4CP = -2;
            if (After4CP != 0)
            {
                this.SetPageThumbnailState(this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx), false);
                this.CurrentPageIdx += After4CP;
                // DeletePage removes two pages starting at the shifted index. In the forward case,
                // index 4 deletes pages 6 and 7 and then returns to 4. In the backward case, index
                // 6 deletes pages 4 and 5, and the old current page slides down to 4, where the
                // shifted index already points.
                this.PageDatas.DeletePage(this.CurrentPageIdx, 2); //空ページが続いてたら、つぎのページがカレントなら空白ページは見開きになってしまっている
                this.PageDatas.AdjustLastPage();
                if (After4CP > 0)
                    this.CurrentPageIdx = CurBk;
                this.SetPageThumbnailState(this.PageDatas.GetThumbnailGrid(this.CurrentPageIdx), true);
            }
        }

        private void ClearCachedImageAndText()
        {
            // Walks the active canvas. Image and illustration entries that carry a UniqueID are
            // dropped from their caches and the ID is reset to -1; every ImageRect loses its real
            // pixel size, and every TextArea is cleared.
            bool ChgFlg = false;
            for (int i = 0; i < this.CanvasAreaX.Children.Count; i++)
            {
                if (this.CanvasAreaX.Children[i].GetType() == typeof(ImageRect))
                {
                    ImageRect img = (ImageRect)this.CanvasAreaX.Children[i];
                    // Image entries are keyed by GetImageCacheKey and illustration entries
                    // directly by UniqueID; an entry is removed only when its key is present.
                    string Key = GetImageCacheKey(img); //UniqueIDが存在しない場合は説明済みファイル名を返す
                    if (img.ImageType == ImageRect.ImageTypes.Image && img.UniqueID != -1 && this.dicImageCashe.ContainsKey(Key) == true)
                    {
                        //テンプレート変更により、単ページ→見開き、空白ページも挿入して連番を再度付け直しするとimageDataの数がずれて
                        //ページ追加して変更したページの見開きだけが片ページに戻る場合と、片ページ→見開きを繰り返さなければ
                        //使われないソースがある場合は、もう一方のページではビットマップが表示されない
                        //それを防止するためUniqueID付きのキャッシュの場合は一度消しておく
                        this.RemoveImageCacheInfo(img);
                        img.UniqueID = -1;
                        ChgFlg = true; //ページデータを再度保存しておく
                    }
                    else if (img.ImageType == ImageRect.ImageTypes.Illust && img.UniqueID != -1 && this.dicIllustCashe.ContainsKey(img.UniqueID) == true)
                    {
                        this.dicIllustCashe.Remove(img.UniqueID);
                        img.UniqueID = -1;
                        ChgFlg = true; //ページデータを再度保存しておく
                    }
                    img.RealPixelWidth = img.RealPixelHeight = 0;
                }
                else if (this.CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                {
                    TextArea ta = (TextArea)this.CanvasAreaX.Children[i];
                    ta.Clear();
                }
            }
            // The page is saved only when at least one cache entry was removed.
            if (ChgFlg == true)
                this.SavePageContents(this.CurrentPageIdx);
        }
        public void ControlPage3ButtonVisibility()
        {
            // The first two pages (indices 0 and 1) hide the add-page, delete and page-operation
            // controls. Later pages always show delete, show add-page only when the page is not
            // empty, and show the page-operation group when the third page-operation group is
            // visible; otherwise the group's visibility is left unchanged.
            if (this.CurrentPageIdx < 2)
            {
                Toolbar_AddPage2.Visibility = DeletePage.Visibility = Visibility.Collapsed;
                this.ToolbarGroup_PageOp.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (ToolbarGroup_PageOp3.Visibility == Visibility.Visible)
                    this.ToolbarGroup_PageOp.Visibility = Visibility.Visible;
                PageData page = this.PageDatas.GetPageData(this.CurrentPageIdx);
                if (page.IsEmptyPage == true)
                    Toolbar_AddPage2.Visibility = Visibility.Collapsed;
                else
                    Toolbar_AddPage2.Visibility = Visibility.Visible;
                this.DeletePage.Visibility = Visibility.Visible;
            }
        }

    }
}
