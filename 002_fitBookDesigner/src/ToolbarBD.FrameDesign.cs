/*
 * Handles the toolbar's frame design commands and a set of smaller toolbar handlers. A frame
 * change starts in a click handler that blocks re-entry, stores the chosen pattern button and
 * opens a modal WaitAlertWin of type FRAME_CHANGE. ChangeFrameDesignExecute then records undo
 * data, writes the colour, pattern number and corner flag into each targeted PageData, and redraws
 * each page by clearing its canvas, rereading the template and reloading its contents. Frame
 * removal follows the same path through FrameDesignRemoveRange and FrameDesignRemoveExecute. The
 * rest covers window state, tab switching, settings windows, zoom, colour themes, text grid
 * display and ribbon images.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        #region フレームデザイン処理

        /// <summary>
        /// Re-applies the current frame with the corner checkbox's new state by replaying the
        /// matching pattern button. AROUND maps to FramePattern1 and USHAPED to FramePattern2,
        /// which are the two patterns for which the corner option is enabled. With no pages, a
        /// missing page, or a NONE, HEADER or FOOTER frame, nothing happens.
        /// </summary>
        private void FrameIsRoundCorner_Click(object sender, RoutedEventArgs e)
        {
            if (PageDatas.GetPageCount() == 0) return;

            PageData page = PageDatas.GetPageData(CurrentPageIdx);
            if (page == null) return;

            if (page.FrameType == PageData.FrameTypes.NONE || page.FrameType == PageData.FrameTypes.HEADER || page.FrameType == PageData.FrameTypes.FOOTER) return;

            if (page.FrameType == PageData.FrameTypes.AROUND) ChangeFrameDesign_Click(FramePattern1, null);
            else if (page.FrameType == PageData.FrameTypes.USHAPED) ChangeFrameDesign_Click(FramePattern2, null);
        }

        private void FramePatternBtn_Click(object sender, RoutedEventArgs e)
        {
            ChangeFrameDesign_Click(sender, e);
        }

        /// <summary>
        /// Reads the pattern number from the button name by dropping its first twelve characters.
        /// For FramePattern1, the twelve-character prefix is removed and "1" remains, giving 1. A
        /// name whose remainder is not an integer makes int.Parse throw.
        /// </summary>
        private int GetFrameDesignPattern(C1.WPF.Toolbar.C1ToolbarToggleButton btn)
        {
            int ret = int.Parse(btn.Name.Substring(12));

            return ret;
        }

        /// <summary>
        /// Builds an UndoFrameDesign that holds the frame colour, type and corner flag the pages in
        /// the apply range have now, along with the new values, and pushes it with the current page
        /// index. It must run before any PageData is changed, because it reads the old values
        /// straight from the pages.
        /// </summary>
        private void MakeAndAddFrameDesignUndoInfo(string FrameColor, int NewType)
        {
            ApplyRanges ApplyRange = GetApplyRangeTypeForFrameDesign();
            PageData page = PageDatas.GetPageData(CurrentPageIdx);

            UndoFrameDesign UDec = new UndoFrameDesign();
            if (ApplyRange == ApplyRanges.One)
            {
                UDec.ApplyRange = (int)ApplyRanges.One;

                UDec.strOrgColors = new string[1];
                UDec.strOrgColors[0] = page.FrameColor;
                UDec.OrgTypes = new int[1];
                UDec.OrgTypes[0] = (int)page.FrameType;
                UDec.OrgCornerRs = new bool[1];
                UDec.OrgCornerRs[0] = page.FrameIsRoundCorner;
            }
            else if (ApplyRange == ApplyRanges.ForSpreadPages)
            {
                UDec.ApplyRange = (int)ApplyRanges.ForSpreadPages;

                // A two-page spread keeps both sides in one PageData, so a single entry covers the
                // whole spread.
                if (SpreadTwoPage)
                {
                    UDec.strOrgColors = new string[1];
                    UDec.strOrgColors[0] = page.FrameColor;
                    UDec.OrgTypes = new int[1];
                    UDec.OrgTypes[0] = (int)page.FrameType;
                    UDec.OrgCornerRs = new bool[1];
                    UDec.OrgCornerRs[0] = page.FrameIsRoundCorner;
                }
                else
                {
                    // The partner page is the neighbour at +1 for an even index and -1 for an odd
                    // one, so index 4 pairs with 5 and index 7 with 6. The current page's values
                    // go in slot 0 and the partner's in slot 1.
                    int idx;
                    if (CurrentPageIdx % 2 == 0) idx = 1; else idx = -1;
                    PageData page2 = PageDatas.GetPageData(CurrentPageIdx + idx);

                    UDec.strOrgColors = new string[2];
                    UDec.strOrgColors[0] = page.FrameColor;
                    UDec.strOrgColors[1] = page2.FrameColor;
                    UDec.OrgTypes = new int[2];
                    UDec.OrgTypes[0] = (int)page.FrameType;
                    UDec.OrgTypes[1] = (int)page2.FrameType;
                    UDec.OrgCornerRs = new bool[2];
                    UDec.OrgCornerRs[0] = page.FrameIsRoundCorner;
                    UDec.OrgCornerRs[1] = page2.FrameIsRoundCorner;
                }
            }
            else if (ApplyRange == ApplyRanges.ForAllPages)
            {
                UDec.ApplyRange = (int)ApplyRanges.ForAllPages;

                // The arrays span every page index. Empty pages store "", 0 and false as
                // placeholders, so array positions still line up with page indices.
                UDec.strOrgColors = new string[PageDatas.GetPageCount()];
                UDec.OrgTypes = new int[PageDatas.GetPageCount()];
                UDec.OrgCornerRs = new bool[PageDatas.GetPageCount()];
                for (int i = 0; i < PageDatas.GetPageCount(); i++)
                {
                    PageData pg = PageDatas.GetPageData(i);

                    if (pg.IsEmptyPage)
                    {
                        UDec.strOrgColors[i] = "";
                        UDec.OrgTypes[i] = 0;
                        UDec.OrgCornerRs[i] = false;
                        continue;
                    }
                    
                    UDec.strOrgColors[i] = pg.FrameColor;
                    UDec.OrgTypes[i] = (int)pg.FrameType;
                    UDec.OrgCornerRs[i] = pg.FrameIsRoundCorner;
                }
            }

            // The new settings are stored once and shared by every page in the record. The corner
            // flag is read from the checkbox, as ChangeFrameDesignExecute does.
            UDec.Type = NewType;
            UDec.strChgColor = FrameColor;
            UDec.CornerR = FrameIsRoundCorner.IsChecked == true;
            AddToUndo(new object[] { UDec }, UndoManager.DataTypes.FRAME_DESIGN, CurrentPageIdx);
        }

        /// <summary>
        /// Entry point for a pattern change. FrameDesignChangeProcessing stops a second change from
        /// starting while one is pending. Canvas events are blocked and the chosen button is stored
        /// for ChangeFrameDesignExecute, which reads it and later clears both flags.
        /// </summary>
        private void ChangeFrameDesign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (FrameDesignChangeProcessing) return;

                CancelProcessByCanvasSpaceClick(null, null);
                CantCanvasEventProcess = true;

                FrameDesignChangeProcessing = true;
                // The sender must be a C1ToolbarToggleButton; any other type throws here, and the
                // catch below clears the flags again.
                FrameDesignSelectedBtn = (C1.WPF.Toolbar.C1ToolbarToggleButton)sender;

                WaitAlertWin alertWin = new WaitAlertWin();
                alertWin.toolbarBD = this;
                alertWin.TypeOfProcess = WaitAlertWin.ProcessType.FRAME_CHANGE;
                alertWin.ShowDialog();
            }
            catch (Exception ex)
            {
                // On failure the flags are cleared and the cursor saved by
                // ChangeFrameDesignExecute is restored, so the toolbar and canvas are not left
                // locked.
                DispExceptionMessage(ex);

                FrameDesignChangeProcessing = false;
                Mouse.OverrideCursor = SaveCursorBeforeFrameDesignChange;
                CantCanvasEventProcess = false;
            }
        }

        /// <summary>
        /// Applies the chosen pattern. It shows a wait cursor, saves the current page's edits,
        /// records undo data and updates the other pages in the range. The current page is updated
        /// last, after which the cursor is restored and the flags set by ChangeFrameDesign_Click
        /// are cleared.
        /// </summary>
        public void ChangeFrameDesignExecute()
        {
            Cursor saveCursor = null;

            saveCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            // Kept in a field so the click handler's catch block can restore the same cursor if
            // anything throws.
            SaveCursorBeforeFrameDesignChange = saveCursor;

            // The current page's edits are written back to its PageData first, because the page is
            // cleared and reloaded from that data further down.
            SavePageContents(CurrentPageIdx);
            string FrameColor = FrameFillColor.GetSelectedCmykColor();
            int FrameType = GetFrameDesignPattern(FrameDesignSelectedBtn);

            // Undo data is captured here, before any page's frame fields are overwritten.
            MakeAndAddFrameDesignUndoInfo(FrameColor, FrameType);

            PageData page = PageDatas.GetPageData(CurrentPageIdx);

            ApplyRanges ApplyRange = GetApplyRangeTypeForFrameDesign();
            int type = GetFrameDesignPattern(FrameDesignSelectedBtn);
            bool Corner = FrameIsRoundCorner.IsChecked == true;

            // Redrawing other pages goes through ChangeJustFitCanvas, so the current canvas
            // reference is saved here and put back once that work is done.
            Canvas saveCanvas = CanvasAreaX;
            if (ApplyRange == ApplyRanges.ForAllPages)
            {
                // The current page is skipped here and redrawn last. For a two-page spread the
                // index advances one extra step, so its second side is not treated as a separate
                // page.
                for(int i = 0; i < PageDatas.GetPageCount(); i++)
                {
                    PageData pg = PageDatas.GetPageData(i);

                    if (i == CurrentPageIdx)
                    {
                        if (pg.SpreadTwoPage) ++i;
                        continue;
                    }

                    ChangeJustFitCanvas(pg.SpreadTwoPage, i);
                    SetFrameDesignShapeForPageAt(i, FrameColor, type, Corner);

                    if (pg.SpreadTwoPage) ++i;
                }

                RedrawOpositeCanvasForViewSpreadMode();
                CanvasAreaX = saveCanvas;
            }
            // The spread range on a single page also updates the partner page (+1 for an even
            // index, -1 for an odd one). When the current page is itself a two-page spread,
            // updating it alone covers both sides, matching the single entry kept in the undo
            // record.
            if (ApplyRange == ApplyRanges.ForSpreadPages && !SpreadTwoPage)
            {
                int idx;
                if (CurrentPageIdx % 2 == 0) idx = 1; else idx = -1;
                
                ChangeJustFitCanvas(page.SpreadTwoPage, CurrentPageIdx + idx);
                SetFrameDesignShapeForPageAt(CurrentPageIdx + idx, FrameColor, type, Corner);
                
                CanvasAreaX = saveCanvas;
            }

            // The corner option is enabled only for patterns 1 and 2.
            SetFrameIsRoundCornerEnableState(type);

            // The current page goes last, on the default canvas, using the same colour, type and
            // corner values as the other pages.
            SetFrameDesignShapeForCurPage(page, FrameColor, type, Corner);

            SetCmykValueToTooltip(FrameFillColor.ColorButton, FrameFillColor.GetSelectedCmykColor());
            FrameDelete.IsEnabled = true;
            FrameDesignChangeProcessing = false;
            Mouse.OverrideCursor = saveCursor;
            CantCanvasEventProcess = false;

            ControlPage3ButtonVisibility();
            ChangeItemAttrAreaVisibility();
        }

        private void SetFrameIsRoundCornerEnableState(int type)
        {
            FrameIsRoundCorner.IsEnabled = (type == 1 || type == 2) ? true : false;
        }

        /// <summary>
        /// Picks the canvas that shows PageIndex in two-page spread view. CanvasAreaX is returned
        /// unless three conditions hold: spread view is on, the current page is not a two-page
        /// spread, and PageIndex is in the same pair as the current page. Pairs are found by
        /// integer division by 2. With current page 4 and PageIndex 5, both give 2, and the odd
        /// index selects CanvasArea2. An even index selects CanvasArea1R when PageThumbOpositeDir
        /// is set, and CanvasArea1 otherwise.
        /// </summary>
        Canvas GetOpositeSideCanvas(int PageIndex)
        {
            Canvas ret = CanvasAreaX;
            if (!ViewSpreadTwoPage || SpreadTwoPage) return ret;

            if (((int)(CurrentPageIdx / 2)) != ((int)(PageIndex / 2))) return ret;

            if ((PageIndex % 2) == 1) ret = CanvasArea2;
            else if (PageThumbOpositeDir) ret = CanvasArea1R;
            else ret = CanvasArea1;

            return ret;
        }

        /// <summary>
        /// Writes the frame settings into the PageData at PageIndex and redraws that page on the
        /// canvas chosen by GetOpositeSideCanvas. The canvas is cleared, the template is reread
        /// when its file exists or its text is held in memory, the page contents are loaded and the
        /// thumbnail is remade. Empty pages are left unchanged.
        /// </summary>
        public void SetFrameDesignShapeForPageAt(int PageIndex, string FrameColor, int type, bool Corner)
        {
            PageData page = PageDatas.GetPageData(PageIndex);
            if (page.IsEmptyPage) return;

            page.FrameColor = FrameColor;
            page.FrameType = (PageData.FrameTypes)type;
            page.FrameIsRoundCorner = Corner;

            Canvas CvasX = GetOpositeSideCanvas(PageIndex);
            AllClearItemAndETC(CvasX);

            if (System.IO.File.Exists(page.TemplateName) || page.TemplateTextData != null)
                fileMgr.ReadTemplateFile(page.TemplateName, CvasX, false, page, PageIndex);

            LoadPageContents(PageIndex, CvasX);
            WaitDrawFinishAndRemakePageThumb(PageIndex, true, false, CvasX);
        }

        /// <summary>
        /// Performs the same steps for the current page on the default canvas and then calls
        /// PageDatas.SetTouchFlag. Unlike SetFrameDesignShapeForPageAt, it does not check for an
        /// empty page.
        /// </summary>
        public void SetFrameDesignShapeForCurPage(PageData page, string FrameColor, int type, bool Corner)
        {
            page.FrameColor = FrameColor;
            page.FrameType = (PageData.FrameTypes)type;
            page.FrameIsRoundCorner = Corner;
            AllClearItemAndETC();

            if (System.IO.File.Exists(page.TemplateName) || page.TemplateTextData != null)
                fileMgr.ReadTemplateFile(page.TemplateName, null, false, page, CurrentPageIdx);

            LoadPageContents(CurrentPageIdx);
            WaitDrawFinishAndRemakePageThumb(CurrentPageIdx, true, false);
            PageDatas.SetTouchFlag();
        }

        /// <summary>
        /// Removes from CanvasAreaX every FrameworkElement whose name starts with
        /// FRAME_DESIGN_PREFIX. Walking from the last child down keeps the loop index valid,
        /// because removing a child only shifts children that have already been visited.
        /// </summary>
        void RemoveFrameDesignItems()
        {
            for (int i = CanvasAreaX.Children.Count - 1; i >= 0; --i)
            {
                if (!(CanvasAreaX.Children[i] is FrameworkElement)) continue;

                if (((FrameworkElement)CanvasAreaX.Children[i]).Name.StartsWith(FRAME_DESIGN_PREFIX))
                    CanvasAreaX.Children.Remove(CanvasAreaX.Children[i]);
            }
        }

        /// <summary>
        /// Removes the frame for FrameDesignRemoveRange, which FrameDesigneDelete_Click sets before
        /// the work starts. Other pages in the range get FrameType NONE and are redrawn from their
        /// data. For multi-page ranges the current page is also reloaded; in every range, frame
        /// items are then stripped from the current canvas and the delete button is checked and
        /// disabled.
        /// </summary>
        public void FrameDesignRemoveExecute()
        {
            // Saving is needed only for ranges that reload the current page from its data, where
            // unsaved edits would otherwise be lost. A single-page removal only takes frame items
            // off the canvas.
            if (FrameDesignRemoveRange == ApplyRanges.ForAllPages || FrameDesignRemoveRange == ApplyRanges.ForSpreadPages)
                SavePageContents(CurrentPageIdx);

            Canvas saveCanvas = CanvasAreaX;
            if (FrameDesignRemoveRange == ApplyRanges.ForAllPages)
            {
                for (int i = 0; i < PageDatas.GetPageCount(); i++)
                {
                    PageData pg = PageDatas.GetPageData(i);

                    // Uses the same skipping rule as ChangeFrameDesignExecute: the current page
                    // waits until the end, and a two-page spread consumes two indices.
                    if (i == CurrentPageIdx)
                    {
                        if (pg.SpreadTwoPage) ++i;
                        continue;
                    }

                    // FrameType is cleared before the template is read, so the reload already sees
                    // the page without a frame.
                    pg.FrameType = PageData.FrameTypes.NONE;

                    ChangeJustFitCanvas(pg.SpreadTwoPage, i);
                    AllClearItemAndETC();

                    if (System.IO.File.Exists(pg.TemplateName) || pg.TemplateTextData != null)
                        fileMgr.ReadTemplateFile(pg.TemplateName, null, false, pg, i);

                    LoadPageContents(i);
                    WaitDrawFinishAndRemakePageThumb(i, true, false);

                    if (pg.SpreadTwoPage) ++i;
                }
            }

            // The partner of the current page in its pair, for example index 3 gives index 2.
            if (FrameDesignRemoveRange == ApplyRanges.ForSpreadPages && !SpreadTwoPage)
            {
                int idx = 0;
                if (CurrentPageIdx % 2 == 0) idx = 1;
                else idx = -1;

                int idxIdx = CurrentPageIdx + idx;
                PageData pg = PageDatas.GetPageData(idxIdx);
                pg.FrameType = PageData.FrameTypes.NONE;

                ChangeJustFitCanvas(pg.SpreadTwoPage, idxIdx);
                AllClearItemAndETC();

                if (System.IO.File.Exists(pg.TemplateName) || pg.TemplateTextData != null)
                    fileMgr.ReadTemplateFile(pg.TemplateName, null, false, pg, idxIdx);

                LoadPageContents(idxIdx);
                WaitDrawFinishAndRemakePageThumb(idxIdx, true, false);
            }
            
            PageData page = PageDatas.GetPageData(CurrentPageIdx);

            // The current page is reloaded from the data saved at the start, after the
            // opposite-side canvas has been redrawn.
            if (FrameDesignRemoveRange == ApplyRanges.ForAllPages || FrameDesignRemoveRange == ApplyRanges.ForSpreadPages)
            {
                RedrawOpositeCanvasForViewSpreadMode();

                ChangeJustFitCanvas(page.SpreadTwoPage, CurrentPageIdx);
                AllClearItemAndETC();

                if (System.IO.File.Exists(page.TemplateName) || page.TemplateTextData != null)
                    fileMgr.ReadTemplateFile(page.TemplateName, null, false, page, CurrentPageIdx);

                LoadPageContents(CurrentPageIdx);
            }

            // Frame items are removed after any reload, so items drawn by that reload do not
            // remain on the canvas.
            RemoveFrameDesignItems();
            page.FrameType = PageData.FrameTypes.NONE;
            SetFrameIsRoundCornerEnableState((int)page.FrameType);
            FrameDelete.IsChecked = true;
            FrameDelete.IsEnabled = false;

            WaitDrawFinishAndRemakePageThumb(CurrentPageIdx, true, false);

            // In spread view on a single page, the pair selection line is drawn; otherwise the
            // single-page line is drawn.
            if (ViewSpreadTwoPage && !SpreadTwoPage) SetViewSpreadTwoPageSelectLine();
            else SetPageSelectLine();

            CanvasAreaX.Focus();

            ControlPage3ButtonVisibility();
            ChangeItemAttrAreaVisibility();
        }

        /// <summary>
        /// Records undo with colour "0,0,0,0" and type 0 as the new values before anything changes.
        /// It then stores the range for FrameDesignRemoveExecute and starts the FRAME_DELETE
        /// process through a modal WaitAlertWin.
        /// </summary>
        private void FrameDesigneDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MakeAndAddFrameDesignUndoInfo("0,0,0,0", 0);

                FrameDesignRemoveRange = GetApplyRangeTypeForFrameDesign();

                WaitAlertWin alertWin = new WaitAlertWin();
                alertWin.toolbarBD = this;
                alertWin.TypeOfProcess = WaitAlertWin.ProcessType.FRAME_DELETE;
                alertWin.ShowDialog();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        #endregion


        #region 最大、最小化

        /// <summary>
        /// Toggles between Normal and Maximized; any state other than Normal, including Minimized,
        /// goes to Normal.
        /// </summary>
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GetMyParentWindow().WindowState == WindowState.Normal)
                    GetMyParentWindow().WindowState = WindowState.Maximized;
                else
                    GetMyParentWindow().WindowState = WindowState.Normal;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetMyParentWindow().WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        #endregion

        /// <summary>
        /// 文字組み設定タブの表示・非表示が変化した時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabIllustGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // テンプレート編集時は無処理
            if (TemplateEditMode) return;

            // 本編集時、文字組み設定タブが表示になったら、アイテム&トーン設定タブに強制切替
            if (TabIllustGrid != null && TabIllustGrid.Visibility == Visibility.Visible)
            {
                ToolbarTab_Attribute.IsSelected = true;
            }

        }

        /// <summary>
        /// 挿絵一覧を置くアイテム&トーンタブが表示された時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabImageGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (TemplateEditMode) return;

            if (TabIllustGrid != null && TabIllustGrid.Visibility == Visibility.Visible)
            {
                ToolbarTab_Attribute.IsSelected = true;
            }
        }

        /// <summary>
        /// Outside template editing, showing the template tab moves the selection to the book edit
        /// tab.
        /// </summary>
        private void TabTemplateGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (TemplateEditMode) return;

            if (TabTemplateGrid != null && TabTemplateGrid.Visibility == Visibility.Visible)
            {
                ToolbarTab_BookEdit.IsSelected = true;
            }
        }

        /// <summary>
        /// ページ属性にあわせてフォルダをフレンドリー名で表示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TemplatePageAttrCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MakeCategoryComboBoxItem();
        }

        /// <summary>
        /// 判型属性が変化したらディレクトリ構成を読み直してコンボボックスを再構成する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TemplatePaperAttrCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The paper type is taken from the selected index, so the combo box items must be in
            // the same order as the PAPER_TYPES values.
            TemplateSize = (PAPER_TYPES)TemplatePaperAttrCB.SelectedIndex;

            // The dictionary is cleared before the rebuild so categories from the previous paper
            // type do not remain.
            dicPageAttr2Categories.Clear();
            InitializeCategoryListFromFolderList();

            MakeCategoryComboBoxItem();
        }

        /// <summary>
        /// 環境設定ウィンドウを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Menu_Setting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnvSettingsWindow settingsWin = new EnvSettingsWindow();
                settingsWin.toolbarBD = this;
                settingsWin.ShowDialog();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        private void Menu_EnvSetting_Click(object sender, RoutedEventArgs e)
        {
            Menu_Setting_Click(null, null);
        }

        /// <summary>
        /// Adapts the C1 menu event signature and forwards to the RoutedEventArgs handler.
        /// </summary>
        private void Menu_DispSetting_Click_1(object sender, C1.WPF.SourcedEventArgs e)
        {
            Menu_DispSetting_Click(null, null);
        }

        /// <summary>
        /// 表示設定ウィンドウを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Menu_DispSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DispSettingsWin settingsWin = new DispSettingsWin();
                settingsWin.toolbarBD = this;
                settingsWin.ShowDialog();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        /// <summary>
        /// カテゴリー連動ボタン押下時の動作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TemplateSyncCategory_Click(object sender, RoutedEventArgs e)
        {
            ChangeIfSyncCategoryCB();
        }

        /// <summary>
        /// Sets the zoom to PaperSizeRatio as a percentage, so 100 gives 1.0. It marks a pending
        /// scroll target from CanvasFrame's position minus CANVAS_FRAME_OFF_FOR_100, scaled by
        /// zoomRatio, and then calls CanvasZoom_ValueChanged itself.
        /// </summary>
        public void ZoomButton3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CanvasZoom.Value = (double)PaperSizeRatio / 100;
                ToDoScrollPosChange = true;
                ToBeScrollPosX = ((Canvas.GetLeft(CanvasFrame) - CANVAS_FRAME_OFF_FOR_100)) * zoomRatio;
                ToBeScrollPosY = ((Canvas.GetTop(CanvasFrame) - CANVAS_FRAME_OFF_FOR_100)) * zoomRatio;
                CanvasZoom_ValueChanged(null, null);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        #region カラーテーマ変更

        /// <summary>
        /// Handles two theme menus: Menu_Theme1_nnn and Menu_Theme2_nnn with the same number map to
        /// the same C1 theme. The theme is applied to MainWinGrid of the parent window, which must
        /// be a MainWindow.
        /// </summary>
        private void Menu_Theme1_001_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            C1.WPF.Theming.C1Theme tm = null;

            switch (item.Name)
            {
                case "Menu_Theme1_001":
                case "Menu_Theme2_001":
                    tm = new C1.WPF.Theming.Office2010.C1ThemeOffice2010Black();
                    break;

                case "Menu_Theme1_002":
                case "Menu_Theme2_002":
                    tm = new C1.WPF.Theming.Office2010.C1ThemeOffice2010Silver();
                    break;

                case "Menu_Theme1_003":
                case "Menu_Theme2_003":
                    tm = new C1.WPF.Theming.Office2010.C1ThemeOffice2010Blue();
                    break;

                case "Menu_Theme1_004":
                case "Menu_Theme2_004":
                    tm = new C1.WPF.Theming.ExpressionDark.C1ThemeExpressionDark();
                    break;

                case "Menu_Theme1_005":
                case "Menu_Theme2_005":
                    tm = new C1.WPF.Theming.ExpressionLight.C1ThemeExpressionLight();
                    break;

                case "Menu_Theme1_006":
                case "Menu_Theme2_006":
                    tm = new C1.WPF.Theming.Office2007.C1ThemeOffice2007Black();
                    break;

                case "Menu_Theme1_007":
                case "Menu_Theme2_007":
                    tm = new C1.WPF.Theming.Office2007.C1ThemeOffice2007Blue();
                    break;

                case "Menu_Theme1_008":
                case "Menu_Theme2_008":
                    tm = new C1.WPF.Theming.Office2007.C1ThemeOffice2007Silver();
                    break;

                case "Menu_Theme1_009":
                case "Menu_Theme2_009":
                    tm = new C1.WPF.Theming.C1Blue.C1ThemeC1Blue();
                    break;

                case "Menu_Theme1_010":
                case "Menu_Theme2_010":
                    tm = new C1.WPF.Theming.Cosmopolitan.C1ThemeCosmopolitan();
                    break;

                case "Menu_Theme1_011":
                case "Menu_Theme2_011":
                    tm = new C1.WPF.Theming.CosmopolitanDark.C1ThemeCosmopolitanDark();
                    break;

                case "Menu_Theme1_012":
                case "Menu_Theme2_012":
                    tm = new C1.WPF.Theming.ShinyBlue.C1ThemeShinyBlue();
                    break;

                case "Menu_Theme1_013":
                case "Menu_Theme2_013":
                    tm = new C1.WPF.Theming.WhistlerBlue.C1ThemeWhistlerBlue();
                    break;

                case "Menu_Theme1_014":
                case "Menu_Theme2_014":
                    tm = new C1.WPF.Theming.Office2013.C1ThemeOffice2013White();                    
                    break;

                case "Menu_Theme1_015":
                case "Menu_Theme2_015":
                    tm = new C1.WPF.Theming.Office2013.C1ThemeOffice2013LightGray();
                    break;

                case "Menu_Theme1_016":
                case "Menu_Theme2_016":
                    tm = new C1.WPF.Theming.Office2013.C1ThemeOffice2013DarkGray();
                    break;

                default:
                    break;
            }

            C1.WPF.Theming.C1Theme.ApplyTheme(((MainWindow)(GetMyParentWindow())).MainWinGrid, tm);
        }

        #endregion


        private void ToolbarGroup_Image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            
        }

        private void IllustListBoxGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        private void AutoTextZoom_Click_1(object sender, RoutedEventArgs e)
        {
            AutoTextZoom_Click(null, null);
        }

        private void AutoTextZoom_Click(object sender, RoutedEventArgs e)
        {
            // Stores the checkbox state in AutoZoomTextBox. The zoom is recalculated only when the
            // option is on, outside template editing, and with a selected or current text area.
            AutoZoomTextBox = AutoTextZoom.IsChecked == true;
            
            if (AutoZoomTextBox && !TemplateEditMode && (selectedTA != null || currentTA != null))
            {
                bool isFoucuxSet = false;
                // When only currentTA is set, it is placed in selectedTA just for
                // ChangeZoomRate4TextBox and reset to null afterwards. Page number and title areas
                // get LineWrapSetting disabled and HorzInVert hidden; other areas show HorzInVert.
                if (selectedTA == null) {
                    isFoucuxSet = true;
                    selectedTA = currentTA;

                    if (selectedTA.PageNumber || selectedTA.PageTitle)
                    {
                        LineWrapSetting.IsEnabled = false;
                        HorzInVert.Visibility = Visibility.Collapsed;
                    }
                    else
                        HorzInVert.Visibility = Visibility.Visible;

                    SetCaretForceOff();
                }

                ChangeZoomRate4TextBox();

                if (isFoucuxSet) selectedTA = null;
            }


        }
        
        /// <summary>
        /// Applies TextGridDispAll to every child of CanvasAreaX whose exact type is TextArea, so
        /// derived types are not matched. Areas whose names start with PTEXT_TITLE or PTEXT_NUMBLE
        /// are skipped, and only areas whose flag actually changes are invalidated.
        /// </summary>
        public void AllTextGridDisp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool showGrid = TextGridDispAll.IsChecked == true;

                for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                {
                    if (CanvasAreaX.Children[i].GetType() == typeof(TextArea))
                    {
                        TextArea ta = (TextArea)CanvasAreaX.Children[i];
                        if (ta.Name.StartsWith("PTEXT_TITLE") || ta.Name.StartsWith("PTEXT_NUMBLE")) continue;

                        if (ta.GridDisp != showGrid)
                        {
                            ta.GridDisp = showGrid;
                            ta.InvalidateVisual();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Copies the sender checkbox's state onto TextGridDispAll and runs the main handler. A
        /// sender that is not a CheckBox produces a null reference, which the catch reports.
        /// </summary>
        public void AllTextGridDisp_Click_TemplateEdit(object sender, RoutedEventArgs e)
        {
            try
            {
                TextGridDispAll.IsChecked = (sender as CheckBox).IsChecked;
                AllTextGridDisp_Click(sender, e);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Applies TextGridDisp to the selected and current text areas and to every area linked to
        /// them. A null sender means a call from code, which toggles the checkbox first.
        /// </summary>
        public void TextGridDisp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TextArea LinkTextArea = null;
                if (sender == null)
                    TextGridDisp.IsChecked = (TextGridDisp.IsChecked == true) ? false : true;

                if (selectedTA != null) {
                    selectedTA.GridDisp = TextGridDisp.IsChecked == true;
                    selectedTA.InvalidateVisual();
                    LinkTextArea = selectedTA;
                }

                // When both areas are set, currentTA is handled last and becomes the source for
                // the linked chain.
                if (currentTA != null) {
                    currentTA.GridDisp = TextGridDisp.IsChecked == true;
                    currentTA.InvalidateVisual();
                    LinkTextArea = currentTA;
                }

                if (LinkTextArea != null && (LinkTextArea.LinkName != "" || LinkTextArea.PastLinkName != "")) {
                    TextArea ta = LinkTextArea;
                    // Walks forward through LinkName and stops at an empty name, a missing object
                    // or an object that is not a TextArea. For a chain A to B to C starting at A,
                    // both B and C receive A's setting.
                    while (true) {
                        if (ta.LinkName == "") break;
                        object objo = GetObjectFromCanvasByName(ta.LinkName);
                        if (objo == null || objo.GetType() != typeof(TextArea)) break;
                        ta = (TextArea)objo;
                        ta.GridDisp = LinkTextArea.GridDisp;
                        ta.InvalidateVisual();
                    }

                    ta = LinkTextArea;
                    // Walks backward through PastLinkName from the same starting area, using the
                    // same stop rules.
                    while(true) {
                        if (ta.PastLinkName == "") break;
                        object objo = GetObjectFromCanvasByName(ta.PastLinkName);
                        if (objo == null || objo.GetType() != typeof(TextArea)) break;
                        ta = (TextArea)objo;
                        ta.GridDisp = LinkTextArea.GridDisp;
                        ta.InvalidateVisual();
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        public void TextGridDisp_Click_TemplateEdit(object sender, RoutedEventArgs e)
        {
            try
            {
                TextGridDisp.IsChecked = (sender as CheckBox).IsChecked;
                TextGridDisp_Click(sender, e);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex);
            }
        }

        /// <summary>
        /// Aligns the ribbon image's right edge with the window's right edge. The viewport is 4000
        /// wide when the work area is wider than 1600 and 1678 wide otherwise, and it starts at the
        /// window width minus that width. For example, a window 1920 wide on a wide screen gives x
        /// = -2080. The height is 110 in both cases.
        /// </summary>
        public void WinSizeChangedCallFromMain()
        {
            if (RibonImage == null) return;

            int SysHeight = (int)SystemParameters.WorkArea.Height;
            int SysWidth = (int)SystemParameters.WorkArea.Width;
            Window win = GetMyParentWindow();
            if (SysWidth > 1600) RibonImage.Viewport = new Rect(win.Width - 4000, 0, 4000, 110);
            else RibonImage.Viewport = new Rect(win.Width - 1678, 0, 1678, 110);
        }

        /// <summary>
        /// Chooses the ribbon design from the number that follows the seventh character of the menu
        /// item's name. Numbers 1, 2 and 3 select the three images, and any other number changes
        /// nothing. The wide image set is used above 1600 and the "filebarS" set otherwise,
        /// matching the viewport widths in WinSizeChangedCallFromMain.
        /// </summary>
        private void Menu_RibonDesign1_Click(object sender, C1.WPF.SourcedEventArgs e)
        {
            if (RibonImage == null) return;

            int SysHeight = (int)SystemParameters.WorkArea.Height;
            int SysWidth = (int)SystemParameters.WorkArea.Width;
            int No = int.Parse(((C1.WPF.C1MenuItem)sender).Name.Substring(7));
            if (SysWidth > 1600)
            {
                if (No == 1) RibonImage.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/textpage_RIBON_filebar_design_gray.png", UriKind.RelativeOrAbsolute));
                else if (No == 2) RibonImage.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/textpage_RIBON_filebar_designB.png", UriKind.RelativeOrAbsolute));
                else if (No == 3) RibonImage.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/textpage_RIBON_filebar_designD.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                if (No == 1) RibonImage.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/textpage_RIBON_filebarS_design_gray.png", UriKind.RelativeOrAbsolute));
                else if (No == 2) RibonImage.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/textpage_RIBON_filebarS_designB.png", UriKind.RelativeOrAbsolute));
                else if (No == 3) RibonImage.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/textpage_RIBON_filebarS_designD.png", UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// Adapts the C1 menu event and forwards to Menu_ImportEPS_Click with null arguments.
        /// </summary>
        private void Menu_ImportEPS2_Click(object sender, C1.WPF.SourcedEventArgs e)
        {
            Menu_ImportEPS_Click(null, null);
        }
    }
}
