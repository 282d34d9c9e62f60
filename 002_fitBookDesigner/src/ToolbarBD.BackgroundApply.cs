/*
 * Page-level toolbar operations. These cover redrawing the opposite page in spread view, and
 * applying background colours and background illustrations to a chosen range of pages. They also
 * cover thumbnail sizing, closing and saving the book, printing to PDF, and helpers for colours,
 * the ruler and the eyedropper. A page other than the current one is edited by pointing
 * CanvasAreaX at that page's canvas, clearing it, reading the page's template and contents into
 * it, changing it and remaking its thumbnail. The saved canvas reference is then restored. Range
 * operations first record the previous state as one undo entry, then change the other pages, and
 * set PageDatas' touch flag at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using fit.PDFLib;

namespace fit.BookDesigner
{
    /// <summary>
    /// ページ・見開き表示・背景・サムネイル・ファイル
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        #region 見開き表示の再描画
        /// <summary>
        /// 見開き表示（片ページ）で、反対側のキャンバスをページデータから描き直す
        /// </summary>
        public void RedrawOpositeCanvasForViewSpreadMode()
        {
            // Runs only in spread view while a single page is edited. The partner is the other
            // member of the even/odd pair: 4 pairs with 5, and 5 pairs with 4.
            if (!ViewSpreadTwoPage || SpreadTwoPage) return;
            int oppIdx = (CurrentPageIdx % 2 == 0) ? CurrentPageIdx + 1 : CurrentPageIdx - 1;
            if (oppIdx < 0 || oppIdx >= PageDatas.GetPageCount()) return;
            RedrawCanvasForViewSpreadMode(oppIdx);
        }

        public void RedrawOpositeCanvasForViewSpread()
        {
            // Forwards to RedrawOpositeCanvasForViewSpreadMode unchanged.
            RedrawOpositeCanvasForViewSpreadMode();
        }

        /// <summary>
        /// 見開き表示で、指定ページをそのページのキャンバスに描き直す（編集中のキャンバスは変えない）
        /// </summary>
        public void RedrawCanvasForViewSpreadMode(int pageIdx)
        {
            if (!ViewSpreadTwoPage || pageIdx < 0 || pageIdx >= PageDatas.GetPageCount()) return;
            PageData pd = PageDatas.GetPageData(pageIdx);
            // ChangeJustFitCanvas switches CanvasAreaX for the given page. The saved reference is
            // put back at the end, so the editing canvas is unchanged afterwards.
            Canvas bkCanvasAreaX = CanvasAreaX;
            ChangeJustFitCanvas(pd.SpreadTwoPage, pageIdx);
            // The page is reloaded only when it maps to a different canvas. The canvas is cleared,
            // the template is read if its file exists or template text is held, the page contents
            // are loaded and the thumbnail is remade.
            if (CanvasAreaX != bkCanvasAreaX)
            {
                AllClearItemAndETC();
                if (File.Exists(pd.TemplateName) || pd.TemplateTextData != null)
                    fileMgr.ReadTemplateFile(pd.TemplateName, null, false, pd, pageIdx);
                LoadPageContents(pageIdx);
                WaitDrawFinishAndRemakePageThumb(pageIdx, true, false, null);
            }
            CanvasAreaX = bkCanvasAreaX;
        }

        /// <summary>
        /// 現在キャンバスのページ番号・タイトルを、今のページ位置で作り直す
        /// </summary>
        private void RebuildPageNumbleAndTitle()
        {
            foreach (UIElement child in CanvasAreaX.Children)
            {
                TextArea ta = child as TextArea;
                // Only page-number and title frames are affected. Page numbers also get their text
                // regenerated before the new layout.
                if (ta == null || !(ta.PageNumber || ta.PageTitle)) continue;
                if (ta.PageNumber) ta.SetPageNumberToText();
                ta.InvalidateLayout = true;
                ta.InvalidateVisual();
            }
            // The thumbnail is remade once, after all matching frames have been invalidated.
            WaitDrawFinishAndRemakePageThumb();
        }

        /// <summary>
        /// 全キャンバスのページ番号を描き直す
        /// </summary>
        private void RedrawNumbleAllCanvas()
        {
            // All three page canvases are covered, not just the editing one.
            foreach (Canvas canvas in new Canvas[] { CanvasArea1, CanvasArea2, CanvasArea1R })
            {
                foreach (UIElement child in canvas.Children)
                {
                    TextArea ta = child as TextArea;
                    if (ta == null || !ta.PageNumber) continue;
                    ta.InvalidateLayout = true;
                    ta.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// 印刷・注文の前に、入力・選択を終えて単ページ表示にする
        /// </summary>
        private void ChangeSingleViewForPrint()
        {
            // Pending text input is committed and the selection cleared. If two-page or spread
            // view is on, single-page view is forced through the same handler as a click.
            if (currentTA != null) textInputFinish();
            resetSelectedItem();
            if (PageView2.IsChecked == true || ViewSpreadTwoPage)
            {
                PageView1.IsChecked = true;
                PageView1_Click(null, null);
            }
        }
        #endregion

        #region 背景色
        /// <summary>
        /// 現在ページの背景色（CMYK）を設定する
        /// </summary>
        public void SetBackgroungColorCurPage(string cmyk)
        {
            PageData pd = PageDatas.GetPageData(CurrentPageIdx);
            pd.BackColor = cmyk;
            // PageColor keeps the current colour. The crop mask and the thumbnail are updated
            // afterwards.
            CanvasAreaX.Background = new SolidColorBrush(CmykStringToColor(PageColor = cmyk));
            SetCropMaskAreaBackground(CurrentPageIdx);
            WaitDrawFinishAndRemakePageThumb();
        }

        /// <summary>
        /// 現在ページ以外の背景色を設定する（見開きで表示中ならそのキャンバスも、サムネイルは更新待ちにする）
        /// </summary>
        public void SetBackgroundColorPageAt(int pageIdx, string cmyk)
        {
            if (pageIdx < 0 || pageIdx >= PageDatas.GetPageCount()) return;
            PageDatas.GetPageData(pageIdx).BackColor = cmyk;
            // A canvas is repainted only when it shows the page in the current spread and is not
            // the editing canvas. Otherwise only the page data changes, and the thumbnail is
            // dimmed as out of date.
            Canvas canvas = GetCanvasOfSpreadPage(pageIdx);
            if (canvas != null && canvas != CanvasAreaX) canvas.Background = new SolidColorBrush(CmykStringToColor(cmyk));
            SetPageThumbnailUpdateState(PageDatas.GetThumbnailGrid(pageIdx), true);
        }

        /// <summary>
        /// 見開き表示で今と同じ見開きのページなら、そのページを表示しているキャンバス。それ以外は null
        /// </summary>
        private Canvas GetCanvasOfSpreadPage(int pageIdx)
        {
            // Pages in the same spread share the pair index; pages 6 and 7 both give 3. Odd pages
            // are on CanvasArea2, and even pages on CanvasArea1, or on CanvasArea1R when
            // PageThumbOpositeDir is set.
            if (!ViewSpreadTwoPage || pageIdx / 2 != CurrentPageIdx / 2) return null;
            if (pageIdx % 2 == 1) return CanvasArea2;
            return PageThumbOpositeDir ? CanvasArea1R : CanvasArea1;
        }

        /// <summary>
        /// カラーピッカーで選ばれている適用範囲
        /// </summary>
        private ApplyRanges GetPickerApplyRange(ColorPickerCmykView picker)
        {
            // ApplyRange2 is checked before ApplyRange3. With neither checked, only the single
            // page is changed.
            if (picker.ApplyRange2.IsChecked == true) return ApplyRanges.ForSpreadPages;
            if (picker.ApplyRange3.IsChecked == true) return ApplyRanges.ForAllPages;
            return ApplyRanges.One;
        }

        /// <summary>
        /// 白紙の色のピッカーで色が選ばれた：適用範囲のページに背景色を設定する（Undo登録）
        /// </summary>
        private void PaperBackgroud_SelectedColorChanged(Color obj)
        {
            try
            {
                if (BackColorPickerView == null || PageDatas.GetPageCount() == 0) return;
                string cmyk = BackColorPickerView.GetSelectedCmykColor();
                if (cmyk == null || cmyk == "") return;
                ApplyRanges range = GetPickerApplyRange(BackColorPickerView);
                int count = PageDatas.GetPageCount();
                // The partner page in the pair. It cannot be used when the current page is itself
                // a two-page spread, or when the partner lies outside the book.
                int oppIdx = CurrentPageIdx + ((CurrentPageIdx % 2 == 0) ? 1 : -1);
                bool oppValid = !SpreadTwoPage && oppIdx >= 0 && oppIdx < count;

                UndoBackColor ubc = new UndoBackColor();
                ubc.ApplyRange = (int)range;
                ubc.strChgColor = cmyk;
                // Undo keeps the previous colours of the affected range. That is one entry for a
                // page, two for a spread (an empty string when there is no partner), or one per
                // page for all pages.
                if (range == ApplyRanges.One)
                    ubc.strColors = new string[] { GetPageBackColor(CurrentPageIdx) };
                else if (range == ApplyRanges.ForSpreadPages)
                    ubc.strColors = new string[] { GetPageBackColor(CurrentPageIdx), oppValid ? GetPageBackColor(oppIdx) : "" };
                else
                {
                    ubc.strColors = new string[count];
                    for (int i = 0; i < count; i++) ubc.strColors[i] = GetPageBackColor(i);
                }
                // Undo is registered before any page is changed.
                AddToUndo(new object[] { ubc }, UndoManager.DataTypes.BACKCOLOR, CurrentPageIdx, -1);

                if (range == ApplyRanges.ForSpreadPages && oppValid)
                    SetBackgroundColorPageAt(oppIdx, cmyk);
                else if (range == ApplyRanges.ForAllPages)
                {
                    // For all pages, a page marked as a two-page spread also covers the next
                    // index, which is skipped. Example with four pages where page 1 is a spread:
                    // indices 0, 1 and 3 are visited, and 2 is skipped.
                    for (int idx = 0; idx < count; idx++)
                    {
                        PageData pd = PageDatas.GetPageData(idx);
                        if (idx != CurrentPageIdx) SetBackgroundColorPageAt(idx, cmyk);
                        // 見開きページは次のページを飛ばす
                        if (pd.SpreadTwoPage) idx++;
                    }
                }
                // The current page is set last through its own method, which also updates the
                // editing canvas, the crop mask and the thumbnail.
                SetBackgroungColorCurPage(cmyk);
                PageDatas.SetTouchFlag();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "PaperBackgroud_SelectedColorChanged", "");
            }
        }

        private string GetPageBackColor(int pageIdx)
        {
            string color = PageDatas.GetPageData(pageIdx).BackColor;
            // A null or empty colour is replaced by a fixed string, so the undo data never holds
            // an empty entry for a page.
            return (color == null || color == "") ? "0,0,0,0" : color;
        }
        #endregion

        #region 背景イラスト
        /// <summary>
        /// 背景イラストの画像（左または右ページ分）を作り、ページデータにセットする
        /// side: 1=BackIllust（片ページ／見開き左）, 2=BackIllust2（見開き右）。canvas が null ならキャンバスには置かない
        /// </summary>
        private void SetNewIllustDataCommon(PageData pd, int side, string fileName, string orgColor, bool hasColor, Canvas canvas)
        {
            // The image covers the page plus its margins. It sits at minus the top margin, and
            // horizontally at minus the outer margin for the left side, or at paper width minus
            // the centre margin for the right side.
            ImageRect ir = new ImageRect();
            ir.ImageType = ImageRect.ImageTypes.Illust;
            ir.FileName = fileName;
            ir.myParent = this;
            BitmapImage bmp = null;
            // On a 32-bit OS during PDF output no bitmap is loaded, so Source stays unset and no
            // recolouring happens.
            if (!Is32BitOs || !DuringPrintToPDF)
            {
                bmp = LoadIllustFileToBitmap(fileName, true, ir);
                ir.Source = bmp;
            }
            RenderOptions.SetBitmapScalingMode(ir, BitmapScalingMode.HighQuality);
            Canvas.SetTop(ir, -mmToDot(PaperTop));
            Canvas.SetLeft(ir, side == 1 ? -mmToDot(PaperOuter) : mmToDot(PaperSizeX - PaperCenter));
            // The size is the current canvas, or the paper size in dots when there is no canvas,
            // plus the margins on each axis. Example: a 500-dot-wide canvas with 10 mm outer and 5
            // mm centre margins gives 500 + mmToDot(15).
            double dspX = CanvasAreaX != null ? CanvasAreaX.Width : mmToDot(PaperSizeX);
            double dspY = CanvasAreaX != null ? CanvasAreaX.Height : mmToDot(PaperSizeY);
            ir.Width = dspX + mmToDot(PaperOuter + PaperCenter);
            ir.Height = dspY + mmToDot(PaperTop + PaperBottom);
            ir.OrgColor = hasColor ? orgColor : "";
            // Side 1 becomes the left illustration on a spread page and the whole-page
            // illustration otherwise. Any other side becomes the right half.
            if (side == 1)
                ir.IllustType = pd.SpreadTwoPage ? ImageRect.IllustTypes.BackPgLeft : ImageRect.IllustTypes.BackPage;
            else
                ir.IllustType = ImageRect.IllustTypes.BackPgRight;
            // Recolouring runs only when a colour is given and a bitmap was loaded, and it
            // replaces the image source.
            if (hasColor && orgColor != "" && bmp != null)
                ir.Source = ChangeColorForImage(bmp, orgColor, Colors.Transparent);
            // The name suffix is 0 for side 1 and 1 for side 2.
            ir.Name = BACK_ILLUST_NAME_PREFIX + (side - 1).ToString();
            Panel.SetZIndex(ir, LAYER_BACK_ILLUSTP);
            if (side == 1) pd.BackIllust = ir;
            else pd.BackIllust2 = ir;
            if (canvas != null) canvas.Children.Add(ir);
        }

        /// <summary>
        /// 現在キャンバスに表示しているページ（pd）の背景イラストを置き換える。illust が空なら外す
        /// </summary>
        public void SetBackIllustForCurPage(PageData pd, string illust, bool setColor, string color, int pageIdx)
        {
            // Both old illustrations are detached from the panel holding them, and their IDs are
            // reset to -1 before new ones are made. A null or empty name leaves the page without
            // an illustration.
            if (pd.BackIllust != null && pd.BackIllust.Parent is Panel) ((Panel)pd.BackIllust.Parent).Children.Remove(pd.BackIllust);
            if (pd.BackIllust2 != null && pd.BackIllust2.Parent is Panel) ((Panel)pd.BackIllust2.Parent).Children.Remove(pd.BackIllust2);
            pd.BackIllust = pd.BackIllust2 = null;
            pd.BackIllustID = pd.BackIllustID2 = -1;
            if (illust != null && illust != "")
            {
                SetNewIllustDataCommon(pd, 1, illust, color, setColor, CanvasAreaX);
                // A spread page gets a second, right-half illustration made from the same file.
                if (pd.SpreadTwoPage) SetNewIllustDataCommon(pd, 2, illust, color, setColor, CanvasAreaX);
            }
            WaitDrawFinishAndRemakePageThumb(pageIdx, true, false, null);
        }

        /// <summary>
        /// 指定ページを読み込んで背景イラストを置き換え、サムネイルを作り直す（編集中のキャンバスは呼び出し側で戻す）
        /// </summary>
        public void SetBackIllustForPageAt(int pageIdx, string illust, bool setColor, string color)
        {
            if (pageIdx < 0 || pageIdx >= PageDatas.GetPageCount()) return;
            PageData pd = PageDatas.GetPageData(pageIdx);
            // Empty pages are skipped. Unlike RedrawCanvasForViewSpreadMode, the page is cleared
            // and reloaded into its canvas even when that canvas is the editing one.
            if (pd.IsEmptyPage) return;
            Canvas bkCanvasAreaX = CanvasAreaX;
            ChangeJustFitCanvas(pd.SpreadTwoPage, pageIdx);
            AllClearItemAndETC();
            if (File.Exists(pd.TemplateName) || pd.TemplateTextData != null)
                fileMgr.ReadTemplateFile(pd.TemplateName, null, false, pd, pageIdx);
            LoadPageContents(pageIdx);
            SetBackIllustForCurPage(pd, illust, setColor, color, pageIdx);
            CanvasAreaX = bkCanvasAreaX;
        }

        /// <summary>
        /// 背景イラストのパターン一覧で選ばれたパターン（IllustBmpNamesの番号）を貼る
        /// </summary>
        private void SetBackgroundIllustPattern(int pattern, bool setColor, Color color, string cmyk)
        {
            try
            {
                // Pattern numbers outside the list are ignored.
                if (pattern < 0 || pattern >= IllustBmpNames.Count) return;
                ApplyBackIllustToRange(IllustBmpNames[pattern], setColor, cmyk);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "SetBackgroundIllustPattern", "");
            }
        }

        /// <summary>
        /// 背景イラストのピッカーで色が選ばれた：今の背景イラストをその色にする
        /// </summary>
        private void BackIllust_SelectedColorChanged(Color obj)
        {
            try
            {
                // Does nothing while updates are suppressed or when the current page has no
                // illustration. The file stays the same and only the colour changes, applied over
                // the picker's range.
                if (NoUpdateBackIllust || BackIllustView == null) return;
                PageData pd = PageDatas.GetPageData(CurrentPageIdx);
                if (pd == null || pd.BackIllust == null) return;
                string cmyk = BackIllustView.GetSelectedCmykColor();
                if (cmyk == null || cmyk == "") return;
                ApplyBackIllustToRange(pd.BackIllust.FileName, true, cmyk);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "BackIllust_SelectedColorChanged", "");
            }
        }

        /// <summary>
        /// 「パターンなし」：背景イラストを外す
        /// </summary>
        private void PatternIsOff_Click(object sender, RoutedEventArgs e)
        {
            BackIllustRemove_Click(sender, e);
        }

        /// <summary>
        /// 背景イラストを、ピッカーの適用範囲（選択ページ・見開き・全ページ）に貼る（Undo登録）
        /// </summary>
        private void ApplyBackIllustToRange(string fileName, bool setColor, string cmyk)
        {
            // Without a picker, the range defaults to the current page.
            ApplyRanges range = BackIllustView != null ? GetPickerApplyRange(BackIllustView) : ApplyRanges.One;
            int count = PageDatas.GetPageCount();
            int oppIdx = CurrentPageIdx + ((CurrentPageIdx % 2 == 0) ? 1 : -1);
            bool oppValid = !SpreadTwoPage && oppIdx >= 0 && oppIdx < count;

            UndoBackIllust ubi = new UndoBackIllust();
            ubi.ApplyRange = (int)range;
            ubi.IllustName = fileName;
            ubi.strChgColor = setColor ? cmyk : "";
            // The pages recorded for undo are the current page for one page, the current page and
            // its partner (-1 when there is none) for a spread, and every index for all pages.
            int[] pages = range == ApplyRanges.One ? new int[] { CurrentPageIdx }
                        : range == ApplyRanges.ForSpreadPages ? new int[] { CurrentPageIdx, oppValid ? oppIdx : -1 }
                        : null;
            if (pages == null)
            {
                pages = new int[count];
                for (int i = 0; i < count; i++) pages[i] = i;
            }
            ubi.OrgIllustNames = new string[pages.Length];
            ubi.strColors = new string[pages.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                // An entry of -1 records an empty name and an empty colour.
                ImageRect org = pages[i] >= 0 ? PageDatas.GetPageData(pages[i]).BackIllust : null;
                ubi.OrgIllustNames[i] = org != null ? org.FileName : "";
                ubi.strColors[i] = org != null && org.OrgColor != null ? org.OrgColor : "";
            }
            AddToUndo(new object[] { ubi }, UndoManager.DataTypes.BACK_ILLUST, CurrentPageIdx, -1);

            PageData cur = PageDatas.GetPageData(CurrentPageIdx);
            // The current page is changed first, on the editing canvas.
            SetBackIllustForCurPage(cur, fileName, setColor, cmyk, CurrentPageIdx);
            if ((range == ApplyRanges.ForSpreadPages && oppValid) || range == ApplyRanges.ForAllPages)
            {
                // The current page is saved first, because loading the other pages below clears
                // and reuses the canvases.
                SavePageContents(CurrentPageIdx);
                for (int idx = 0; idx < count; idx++)
                {
                    PageData pd = PageDatas.GetPageData(idx);
                    if (idx != CurrentPageIdx && (range == ApplyRanges.ForAllPages || idx == oppIdx))
                        SetBackIllustForPageAt(idx, fileName, setColor, cmyk);
                    // Spread pages skip their second index, as in the background colour loop.
                    if (pd.SpreadTwoPage) idx++;
                }
                // 現在ページを表示し直す
                ChangeJustFitCanvas(cur.SpreadTwoPage, CurrentPageIdx);
                AllClearItemAndETC();
                if (File.Exists(cur.TemplateName) || cur.TemplateTextData != null)
                    fileMgr.ReadTemplateFile(cur.TemplateName, null, false, cur, CurrentPageIdx);
                LoadPageContents(CurrentPageIdx);
                RedrawOpositeCanvasForViewSpreadMode();
            }
            if (BackIllustView != null) BackIllustView.BackIllustRemove.IsEnabled = true;
            PageDatas.SetTouchFlag();
        }
        #endregion

        #region ページサムネイル
        /// <summary>
        /// サムネイルが内容の変更に追いついていない（更新待ち）ことを表示する。作り直した時に false で戻す
        /// </summary>
        public void SetPageThumbnailUpdateState(Grid grid, bool NeedUpdate)
        {
            // While the thumbnail is stale, the grid's first child is shown at half opacity.
            if (grid == null || grid.Children.Count == 0) return;
            grid.Children[0].Opacity = NeedUpdate ? 0.5 : 1.0;
        }

        /// <summary>
        /// サムネイル（StackPanel の中の Grid と Image）の大きさを、ページ一覧の高さに合わせる
        /// </summary>
        public void SetPageImageSizeWH(StackPanel stackPanel)
        {
            if (stackPanel == null || stackPanel.Children.Count == 0) return;
            Grid grid = stackPanel.Children[0] as Grid;
            if (grid == null || grid.Children.Count == 0) return;
            Image img = grid.Children[0] as Image;
            BitmapSource src = img != null ? img.Source as BitmapSource : null;
            if (src == null || src.PixelHeight == 0) return;
            // 一覧の高さからスクロールバー・余白（一覧のグループと各サムネイル）・ページ番号の分を除く
            double labelHeight = stackPanel.Children.Count > 1 && stackPanel.Children[1] is FrameworkElement
                ? Math.Max(((FrameworkElement)stackPanel.Children[1]).ActualHeight, ((FrameworkElement)stackPanel.Children[1]).DesiredSize.Height) : 0;
            // Height is the list height minus the scroll bar, the grid margins, 10 and the
            // page-number label, but not below MIN_PAGE_THUMB_HEIGHT. Width keeps the bitmap's
            // aspect ratio. Example: 200 − 17 − 4 − 10 − 20 = 149 high, so a 600×800 bitmap is
            // 111.75 wide.
            double height = ScrollViewPage.ActualHeight - SystemParameters.HorizontalScrollBarHeight
                            - grid.Margin.Top - grid.Margin.Bottom - 10 - labelHeight;
            if (height < MIN_PAGE_THUMB_HEIGHT) height = MIN_PAGE_THUMB_HEIGHT;
            img.Height = grid.Height = height;
            img.Width = grid.Width = height * src.PixelWidth / src.PixelHeight;
        }

        // ページ一覧が狭い時でもサムネイルが潰れない最小の高さ
        private const double MIN_PAGE_THUMB_HEIGHT = 40.0;

        /// <summary>
        /// ページ一覧の全サムネイルの大きさを計算し直す
        /// </summary>
        private void PagePanelSizeReCalc()
        {
            foreach (UIElement unit in PagePanel.Children)
            {
                Grid unitGrid = unit as Grid;
                // The expected structure is a unit Grid holding a StackPanel of per-page
                // StackPanels; anything else is skipped.
                if (unitGrid == null || unitGrid.Children.Count == 0 || !(unitGrid.Children[0] is StackPanel)) continue;
                foreach (UIElement thumb in ((StackPanel)unitGrid.Children[0]).Children)
                    if (thumb is StackPanel) SetPageImageSizeWH((StackPanel)thumb);
            }
        }
        #endregion

        #region ファイル・メニュー
        /// <summary>
        /// ブックを閉じる前の確認。変更があれば保存するか聞く。続けてよければ Yes
        /// </summary>
        private MessageBoxResult ConfirmBookCloseAndCheck()
        {
            // In template editing, only the template check decides. Otherwise an unchanged book
            // closes without a question, and Cancel at any step aborts, including an empty file
            // name from the save prompt.
            if (TemplateEditMode) return CheckUpdateAndSaveTemplate() ? MessageBoxResult.Yes : MessageBoxResult.Cancel;
            if (!PageDatas.IsTouchData()) return MessageBoxResult.Yes;
            MessageBoxResult result = MessageBox2.ShowYesNoCancel("変更を保存しますか？", "ブック編集",
                             "保存する(_S)", "保存しない(_N)", "キャンセル(_C)", MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return MessageBoxResult.Cancel;
            if (result == MessageBoxResult.Yes)
            {
                // A book that was never saved, or whose file no longer exists, asks for a file
                // name first.
                if (strBookFileName == null || !File.Exists(strBookFileName))
                {
                    string fileName = GetBookSaveFileNameFromScreen();
                    if (fileName == null || fileName == "") return MessageBoxResult.Cancel;
                    strBookFileName = fileName;
                }
                // The current page's contents are written into the page data before the book file
                // is written.
                SavePageContents(CurrentPageIdx);
                fileMgr.WriteBookData(strBookFileName);
                PageDatas.ClearTouchFlag();
            }
            return MessageBoxResult.Yes;
        }

        /// <summary>
        /// 別プロセスに渡す前に、編集中の内容をブックファイルに保存する
        /// </summary>
        private void FinalProcessForSaveToFiles()
        {
            if (currentTA != null) textInputFinish();
            SavePageContents(CurrentPageIdx);
            // If no file name is available even after asking, nothing is written and the settings
            // are not saved.
            if (strBookFileName == null || strBookFileName == "")
                strBookFileName = GetBookSaveFileNameFromScreen();
            if (strBookFileName == null || strBookFileName == "") return;
            fileMgr.WriteBookData(strBookFileName);
            PageDatas.ClearTouchFlag();
            SaveEnvSettings();
            SavePhotoList();
        }

        /// <summary>
        /// メニュー「印刷」：ブックをPDFにして開く
        /// </summary>
        private void Menu_Print_Click_1(object sender, C1.WPF.SourcedEventArgs e)
        {
            try
            {
                ChangeSingleViewForPrint();
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "PDFファイル (.pdf)|*.pdf";
                if (strBookFileName != null) dlg.FileName = System.IO.Path.GetFileNameWithoutExtension(strBookFileName);
                if (dlg.ShowDialog() != true) return;
                // PrintToPDF は失敗の時 true を返す（トンボ・カラーバーなし、PDF/Xなし）
                bool err = PrintToPDF(false, dlg.FileName, PaperTop, PaperOuter, PaperCenter, PaperBottom, false, false, 0.05,
                                      GlobalVariables.CenterTombo.NONE, false, false, "", "", "", false, actSettings.PDFXVersion, false, false, false);
                // The PDF is opened with the shell only after a successful print.
                if (!err && File.Exists(dlg.FileName)) System.Diagnostics.Process.Start(dlg.FileName);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_Print_Click_1", "");
            }
        }

        /// <summary>
        /// メニュー「閉じる」：保存の確認をしてアプリを終了する
        /// </summary>
        private void Menu_Close_Click_1(object sender, C1.WPF.SourcedEventArgs e)
        {
            try
            {
                // If either check returns false, the app stays open. The window is closed before
                // colours, settings, the photo list and font data are saved and temporary files
                // are removed.
                if (!CheckUpdateAndSaveTemplate()) return;
                if (!CheckUpdateAndSaveBookData()) return;
                SendMessageToServer("MSG: メニューにて「終了」が選択されました(Menu_Close_Click_1)\n");
                if (debugWin != null) debugWin.Close();
                if (paraWin != null) paraWin.Close();
                if (zoomWindow != null) zoomWindow.Close();
                if (bookWizard != null) bookWizard.Close();
                GetMyParentWindow().Close();
                SaveCustomColorList();
                SaveEnvSettings();
                SavePhotoList();
                SaveFontBearingInfo();
                RemoveTempSaveFiles();
                ForceEndToProcessForBackup();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_Close_Click_1", "");
            }
        }
        #endregion

        #region 色・ゲージ・スポイト
        /// <summary>
        /// 色ボタンのツールチップに CMYK 値を出す
        /// </summary>
        public void SetCmykValueToTooltip(FrameworkElement btn, string cmyk)
        {
            if (btn == null || cmyk == null) return;
            // Four comma-separated values are shown as C/M/Y/K percentages; any other form is
            // shown unchanged.
            string[] v = cmyk.Split(',');
            if (v.Length == 4)
                btn.ToolTip = string.Format("C={0}% M={1}% Y={2}% K={3}%", v[0], v[1], v[2], v[3]);
            else
                btn.ToolTip = cmyk;
        }

        /// <summary>
        /// CMYK 文字列を色一覧（テーマ・ユーザー設定・最近使った色）の種別と位置にする。
        /// どれにも無ければ最近使った色の先頭に加える
        /// </summary>
        public void SetSelectedCmyk(string cmyk, ref char colorType, ref int index)
        {
            if (cmyk == null || cmyk == "") return;
            // Theme colours are compared as strings, while custom and recent colours are compared
            // as four bytes, so the string must hold four numbers from 0 to 255. The type codes
            // are 'T' for theme, 'C' for custom and 'R' for recent.
            if (ThemeColorList != null)
                for (int i = 0; i < ThemeColorList.Count; i++)
                    if (ThemeColorList[i].Cmyk == cmyk) { colorType = 'T'; index = i; return; }
            string[] v = cmyk.Split(',');
            byte[] bytes = new byte[] { byte.Parse(v[0]), byte.Parse(v[1]), byte.Parse(v[2]), byte.Parse(v[3]) };
            for (int i = 0; i < CustomColors.Count; i++)
                if (SameCmykBytes(CustomColors[i], bytes)) { colorType = 'C'; index = i; return; }
            for (int i = 0; i < RecentColors.Count; i++)
                if (SameCmykBytes(RecentColors[i], bytes)) { colorType = 'R'; index = i; return; }
            // An unmatched colour is inserted as the first recent colour. For null or empty input
            // the ref values are left untouched.
            RecentColors.Insert(0, bytes);
            colorType = 'R';
            index = 0;
        }

        private static bool SameCmykBytes(byte[] a, byte[] b)
        {
            return a[0] == b[0] && a[1] == b[1] && a[2] == b[2] && a[3] == b[3];
        }

        /// <summary>
        /// ゲージ（定規）のマウス位置表示を動かす
        /// </summary>
        private void SetGaugePos(MouseEventArgs e)
        {
            Point ph = e.GetPosition(CanvasAreaH);
            Point pv = e.GetPosition(CanvasAreaV);
            GaugeCurPos = new Point(ph.X, pv.Y);
            // Markers are offset by 8 / zoomRatio; at zoom 2 that is 4 canvas units.
            if (image4HorzGauge4MousePos != null) Canvas.SetLeft(image4HorzGauge4MousePos, ph.X - 8 / zoomRatio);
            if (image4VertGauge4MousePos != null) Canvas.SetTop(image4VertGauge4MousePos, pv.Y - 8 / zoomRatio);
            if (GaugeLabelX.Visibility == Visibility.Visible || GaugeLabelY.Visibility == Visibility.Visible)
            {
                // 用紙上の位置[mm]
                Point pc = e.GetPosition(CanvasAreaX);
                // The labels show the pointer position on the paper canvas in mm, to one decimal
                // place.
                GaugeLabelX.Text = DotToMM(pc.X).ToString("F1") + "mm";
                Canvas.SetLeft(GaugeLabelX, ph.X + 8 / zoomRatio);
                GaugeLabelY.Text = DotToMM(pc.Y).ToString("F1") + "mm";
                Canvas.SetTop(GaugeLabelY, pv.Y + 8 / zoomRatio);
            }
        }

        /// <summary>
        /// スポイト：キャンバス上の位置の色を取る
        /// </summary>
        private void EyeDropperOnMousePos(Point p, Canvas canvas)
        {
            int w = (int)canvas.ActualWidth, h = (int)canvas.ActualHeight;
            // Points outside the canvas's rendered area are ignored.
            if (w <= 0 || h <= 0 || p.X < 0 || p.Y < 0 || p.X >= w || p.Y >= h) return;
            // The whole canvas is rendered at 96 dpi and one pixel is copied. Pbgra32 stores the
            // bytes as B, G, R, A, so the colour is built from them in reverse order.
            RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(canvas);
            byte[] px = new byte[4];
            rtb.CopyPixels(new Int32Rect((int)p.X, (int)p.Y, 1, 1), px, 4, 0);
            BackSpuitColor = Color.FromArgb(px[3], px[2], px[1], px[0]);
            Toolbar_Spuit.ToolTip = string.Format("R={0} G={1} B={2}", px[2], px[1], px[0]);
        }

        /// <summary>
        /// パスの座標を min を基点に ratio 倍する
        /// </summary>
        private double CalcPathZoom(double v, double min, double ratio)
        {
            // Example: v 30, min 10 and ratio 2 give 10 + 20 × 2 = 50.
            return min + (v - min) * ratio;
        }
        #endregion
    }
}
