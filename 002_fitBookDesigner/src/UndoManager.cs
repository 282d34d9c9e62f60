/*
 * Keeps the undo and redo history for the book designer and replays it against the ToolbarBD
 * canvas and page data. Callers record each edit through an AddUndoData overload. The overload
 * copies the affected items into an UndoData record and advances UndoIndex, and
 * SetCurrentData4Updation can then add the after-state to that same record. UnDo and ReDo first
 * switch to the record's page, then branch on its DataTypes value to re-add, remove or swap canvas
 * items, restore text, or restore page-level state. Some restores run inside a modal WaitAlertWin:
 * the record is stored in a field first, and the public Change… and LoadBookDataForUndoExe methods
 * here read those fields. Every change to the history flags ends in ReflectMenuEnableState, so the
 * undo and redo menu items match CanUndo and CanRedo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace fit.BookDesigner
{
    /// <summary>
    /// Each instance works through the public toolbarBD field, which must be set before any record
    /// is added, since copying, replaying and menu updates all go through it.
    /// </summary>
    public class UndoManager
    {
        /// <summary>
        /// Template category combo box selection captured at the start of each UnDo and put back by
        /// LoadBookDataForUndoExe after a book reload.
        /// </summary>
        private int TempCategoryLBindex;
        public ToolbarBD toolbarBD;

        /// <summary>
        /// Kind of edit a record holds; UnDo and ReDo branch on it. Item kinds carry copied canvas
        /// elements in Datas, and after-state in NowDatas where SetCurrentData4Updation was called.
        /// LOCK carries the locked item, ADD_PAGE uses only PageNumber and PageCount, and the other
        /// page-level kinds carry one Undo* record in Datas[0]. ReDo has no branch for ADD_PAGE,
        /// LOCK, IMAGE_ATTR or INSERT_PAGE, so those reach its default and change nothing.
        /// </summary>
        public enum DataTypes
        {
            ADD,
            DELETE,
            UPDATE,
            COLOR_UPDATE,
            ADD_PAGE,
            LOCK,
            BACKCOLOR,
            BACK_ILLUST,
            FRAME_DESIGN,
            TEMPLATE_CHG,
            DEL_PAGE,
            TEXT_UPDATE,
            TEXT_ATTR,
            INSERT_PAGE,
            IMAGE_ATTR,
        }
        /// <summary>
        /// Why an item record was made; only MOVE_ITEM changes behaviour here, making
        /// UpdateItemToCanvas call SetOwnDummyColor on each swapped-in ImageRect.
        /// </summary>
        public enum UndoReason
        {
            UNKNOWN,
            IMAGE_MOVE,
            MOVE_ITEM,
        }

        // 履歴管理情報
        public List<UndoData> UndoList = new List<UndoData>();
        /// <summary>
        /// Index of the newest record UnDo would reverse; -1 means nothing to undo. AddUndoCommon
        /// raises it after a record is stored, UnDo lowers it, and ReDo sets it to the record just
        /// redone.
        /// </summary>
        public int UndoIndex = -1;
        /// <summary>
        /// Slot ReDo reads next. UnDo sets it to the index of the record it reverses, so right
        /// after an undo it points at that record.
        /// </summary>
        public int RedoIndex = -1;
        /// <summary>
        /// Last index of the current redo range. UnDo fixes it when a run of undos begins (CanRedo
        /// false), and RemoveReDoInfoIfNeeded lowers it when a record is dropped during a run. ReDo
        /// turns redo off once RedoIndex reaches it.
        /// </summary>
        public int RedoEndIndex = -1;
        /// <summary>
        /// Flags returned by IsAvailableUndo and IsAvailableRedo and copied to the menu items by
        /// ReflectMenuEnableState.
        /// </summary>
        private bool CanUndo = false;
        private bool CanRedo = false;
        /// <summary>
        /// Fields that pass a record on to the dialog-driven undos. UnDo stores the record here
        /// just before showing the WaitAlertWin, and ChangeBackColorForUnDo,
        /// ChangeBackIllustForUndo, ChangeFrameDesignUndo and ChangeImageAttr read it. Each field
        /// keeps the last record set until it is replaced.
        /// </summary>
        private UndoBackColor backColorForUndo = null;
        private UndoBackIllust backIllustUndo = null;
        private UndoFrameDesign frameDesignUndo = null;
        private UndoImageAttr imageAttrUndo = null;
        /// <summary>
        /// Page that was current when UnDo started; LoadBookDataForUndoExe compares it with the
        /// page current after a reload.
        /// </summary>
        private int CurPageIdxBeforeUndo = 0;

        /// <summary>
        /// Records an edit with an optional SubTypes value. additional[0], when given, must be a
        /// SubTypes value, since it is cast without a check. This overload does not set
        /// CollectionIndex, NoReLoadImage or Reason.
        /// </summary>
        public void AddUndoData(object[] Datas, DataTypes Type, int PageNumber, params object[] additional)
        {
            UndoData Data = new UndoData();
            // The items are copied now, so later edits to the live canvas objects do not change
            // the stored before-state; CopyData decides which types are deep-copied.
            Data.Datas = CopyDataArray(Datas);
            Data.Type = Type;
            Data.PageNumber = PageNumber;
            Data.SubType = SubTypes.None;
            if (additional != null && additional.Length > 0)
                Data.SubType = (SubTypes)additional[0];

            // Storing must come before AddUndoCommon, because AddToList writes at UndoIndex + 1
            // and AddUndoCommon then moves UndoIndex onto that slot.
            AddToList(Data);

            AddUndoCommon();
        }

        /// <summary>
        /// Shorthand overloads that fall through to the six-argument form, defaulting NoReLoadImage
        /// to false and Reason to UndoReason.UNKNOWN.
        /// </summary>
        public void AddUndoData(object[] Datas, DataTypes Type, int PageNumber, int Index)
        {
            AddUndoData(Datas, Type, PageNumber, Index, false);
        }

        public void AddUndoData(object[] Datas, DataTypes Type, int PageNumber, int Index, UndoReason reason)
        {
            AddUndoData(Datas, Type, PageNumber, Index, false, reason);
        }

        public void AddUndoData(object[] Datas, DataTypes Type, int PageNumber, int Index, bool NoReLoadImage)
        {
            AddUndoData(Datas, Type, PageNumber, Index, NoReLoadImage, UndoReason.UNKNOWN);
        }

        /// <summary>
        /// Full item record. Besides the copied items it keeps the collection index, the
        /// NoReLoadImage flag and the reason; a MOVE_ITEM reason is what UpdateItemToCanvas later
        /// checks.
        /// </summary>
        public void AddUndoData(object[] Datas, DataTypes Type, int PageNumber, int Index, bool NoReLoadImage, UndoReason reason)
        {
            UndoData Data = new UndoData();
            Data.Datas = CopyDataArray(Datas);
            Data.Type = Type;
            Data.PageNumber = PageNumber;
            Data.CollectionIndex = Index;
            Data.NoReLoadImage = NoReLoadImage;
            Data.Reason = reason;

            AddToList(Data);

            AddUndoCommon();
        }

        /// <summary>
        /// Page-count record with no copied items; UnDo's ADD_PAGE branch calls DeletePage at
        /// PageNumber Count times. Example: pages added at index 4 and recorded with Count 2 lead
        /// to DeletePage(4) being called twice on undo.
        /// </summary>
        public void AddUndoData(DataTypes Type, int PageNumber, int Count)
        {
            UndoData Data = new UndoData();
            Data.Type = Type;
            Data.PageNumber = PageNumber;
            Data.PageCount = Count;

            AddToList(Data);

            AddUndoCommon();
        }

        /// <summary>
        /// Any new record ends the redo range: CanRedo goes false, so the next UnDo starts a fresh
        /// range from the new UndoIndex. Example: with UndoIndex 2 a new record is written to slot
        /// 3 and UndoIndex becomes 3.
        /// </summary>
        private void AddUndoCommon()
        {
            CanUndo = true;
            UndoIndex++;
            CanRedo = false;
            ReflectMenuEnableState();
        }

        /// <summary>
        /// Adds the after-edit state to the newest record, so it must follow the AddUndoData call
        /// for the same edit and needs UndoIndex &gt;= 0. ReDo's UPDATE and COLOR_UPDATE branches,
        /// UnDo's COLOR_UPDATE branch and ReDo's TEXT_UPDATE fallback all read NowDatas.
        /// </summary>
        public void SetCurrentData4Updation(object[] Datas)
        {
            UndoData Data = UndoList[UndoIndex];
            Data.NowDatas = CopyDataArray(Datas);
        }

        private void AddToList(UndoData data)
        {
            // With UndoIndex at -1 the record is appended only to an empty list; otherwise it
            // takes slot 0 like any other slot.
            if (UndoIndex < 0 && UndoList.Count == 0)
                UndoList.Add(data);
            else
            {
                // A slot past UndoIndex is overwritten in place. Entries beyond that slot stay in
                // the list but can only be reached again through later writes, since AddUndoCommon
                // turns redo off. Example: a list of 5 with UndoIndex 1 puts the record in slot 2.
                if (UndoIndex + 1 >= UndoList.Count)
                    UndoList.Add(data);
                else
                {
                    if (UndoIndex + 1 > UndoList.Count)
                        UndoList.Add(data);
                    else
                        UndoList[UndoIndex + 1] = data;
                }
            }
        }

        /// <summary>
        /// Returns the record UnDo would reverse next, or null when UndoIndex is -1.
        /// </summary>
        public UndoData GetUndoData()
        {
            if (UndoIndex < 0)
                return null;
            return UndoList[UndoIndex];
        }

        /// <summary>
        /// Restores background colours for a BACKCOLOR undo from backColorForUndo, which UnDo sets
        /// only for ranges other than 0; range 0 is handled inside UnDo. strColors holds the old
        /// colours. For range 1, [0] is the current page and [1] the facing page; for other ranges
        /// the array is indexed by page number.
        /// </summary>
        public void ChangeBackColorForUnDo()
        {
            UndoBackColor ubc = backColorForUndo;
            int oppPageIdx = 0;    // 2ページ単位で操作する場合の反対側ページの無いインデックスを入れる
            if (ubc.ApplyRange == 1)
            {
                // 現在ページのみ
                if (toolbarBD.SpreadTwoPage)
                {
                    toolbarBD.SetBackgroungColorCurPage(ubc.strColors[0]);
                }
                else
                {
                    // Facing page of a two-page pair: an even index pairs with the next page, an
                    // odd one with the previous. Example: current page 4 gives 5, current page 7
                    // gives 6.
                    if (toolbarBD.CurrentPageIdx % 2 == 0)
                        oppPageIdx = 1;
                    else
                        oppPageIdx = -1;
                    // 反対側ページも表示している場合、そちらは古いページデータのため更新する
                    toolbarBD.SetBackgroundColorPageAt(toolbarBD.CurrentPageIdx + oppPageIdx, ubc.strColors[1]);
                    toolbarBD.SetBackgroungColorCurPage(ubc.strColors[0]);
                }
            }
            else
            {
                // 全ページ間または全見開きページ間
                int loopMax = toolbarBD.PageDatas.GetPageCount();
                // The loop indexes strColors by page number, so it runs only when every page has a
                // stored entry; a book with fewer pages than entries is still restored.
                if (loopMax > ubc.strColors.Length)
                    return; // ページ数が異なる場合は何もしない（Undoの色情報のほうがページ数多い）
                // Walks the pages in order; a page marked as a spread covers two indices, so idx
                // is advanced once more to skip its second half. Example: 5 pages, only page 2 a
                // spread, current page 0: colours go to pages 1, 2 and 4, page 3 is skipped, and
                // page 0 is set at the end.
                for (int idx = 0; idx < loopMax; idx++)
                {
                    PageData pd = toolbarBD.PageDatas.GetPageData(idx);
                    if (idx == toolbarBD.CurrentPageIdx)
                    {
                        if (pd.SpreadTwoPage)
                            idx++;  // 現在見開きページの場合は次のページを飛ばす
                        continue;   // 現在ページはあとで更新する
                    }
                    toolbarBD.SetBackgroundColorPageAt(idx, ubc.strColors[idx]);
                    if (pd.SpreadTwoPage)
                        idx++;  // 見開きページの場合は次のページを飛ばす
                }
                // The current page is set last; then the facing canvas in spread view is redrawn
                // and the canvas refitted for the current page's spread flag.
                toolbarBD.SetBackgroungColorCurPage(ubc.strColors[toolbarBD.CurrentPageIdx]);
                toolbarBD.RedrawOpositeCanvasForViewSpreadMode();
                PageData ppd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
                toolbarBD.ChangeJustFitCanvas(ppd.SpreadTwoPage, toolbarBD.CurrentPageIdx);
            }
        }

        /// <summary>
        /// Restores background illustrations from backIllustUndo. OrgIllustNames and strColors hold
        /// the old names and colours, where an empty name means no illustration. For range 1, index
        /// 1 is the facing page and index 0 the current page; for range 2 both arrays are indexed
        /// by page. Other pages are restored by loading each one onto the shared canvas in turn, so
        /// the current page is saved first and loaded back afterwards.
        /// </summary>
        public void ChangeBackIllustForUndo()
        {
            UndoBackIllust ubi = backIllustUndo;
            bool IsSetColor = false;
            bool Redraw = false;
            // Captured before any other page is loaded. The final steps apply to this PageData
            // object even though the canvas shows other pages in between.
            PageData ppd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
            int curPageIdx = 0;
            int oppPageIdx = 0;

            int loopMax;
            // Range 1 in single-page mode also covers the facing page. In spread mode the facing
            // page is skipped and only the shared ending below runs, with Redraw still false.
            if (ubi.ApplyRange == 1)
            {
                // 現在ページのみ
                if (toolbarBD.SpreadTwoPage == false)
                {
                    // 見開きモードでない場合は、反対側のページも戻す
                    if (toolbarBD.CurrentPageIdx % 2 == 0)
                        oppPageIdx = 1;
                    else
                        oppPageIdx = -1;

                    // The current page's contents are saved before the canvas is cleared for the
                    // facing page, so LoadPageContents can bring them back later.
                    toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);
                    PageData op = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx + oppPageIdx);
                    toolbarBD.ChangeJustFitCanvas(op.SpreadTwoPage, toolbarBD.CurrentPageIdx + oppPageIdx);
                    toolbarBD.AllClearItemAndETC();
                    if (File.Exists(op.TemplateName))
                        toolbarBD.fileMgr.ReadTemplateFile(op.TemplateName, null, false, null, toolbarBD.CurrentPageIdx + oppPageIdx);
                    toolbarBD.LoadPageContents(toolbarBD.CurrentPageIdx + oppPageIdx);
                    // An empty name means the page had no illustration before. Both the shape and
                    // its spread twin are taken off the canvas, their IDs set to -1, and the page
                    // thumbnail rebuilt.
                    if (ubi.OrgIllustNames[1] == "")
                    {
                        // 画像指定なしの場合：指定していた図形は消去する
                        toolbarBD.CanvasAreaX.Children.Remove(op.BackIllust);
                        op.BackIllust = null;
                        op.BackIllustID = -1;
                        if (op.SpreadTwoPage && op.BackIllust2 != null)
                        {
                            // 指定していた図形は消去する
                            toolbarBD.CanvasAreaX.Children.Remove(op.BackIllust2);
                            op.BackIllust2 = null;
                            op.BackIllustID2 = -1;
                        }
                        toolbarBD.WaitDrawFinishAndRemakePageThumb(toolbarBD.CurrentPageIdx + oppPageIdx, true, false, null);
                    }
                    else
                    {
                        // 画像指定ありの場合
                        if (ubi.strColors == null || ubi.strColors[1] == "")
                            IsSetColor = false;
                        else
                            IsSetColor = true;
                        toolbarBD.SetBackIllustForCurPage(op, ubi.OrgIllustNames[1], IsSetColor,
                            IsSetColor ? ubi.strColors[1] : "", toolbarBD.CurrentPageIdx + oppPageIdx);
                    }
                    Redraw = true;
                }
            }
            else if (ubi.ApplyRange == 2)
            {
                // 全ページ変更したので全ページを戻す
                toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);
                // 全ページ間
                loopMax = toolbarBD.PageDatas.GetPageCount();
                // Same spread-skipping walk as the background colour undo. Each other page is
                // loaded onto the canvas from its template and saved contents, then its
                // illustration is removed or set again.
                for (int idx = 0; idx < loopMax; idx++)
                {
                    PageData pd = toolbarBD.PageDatas.GetPageData(idx);
                    if (idx == toolbarBD.CurrentPageIdx)
                    {
                        if (pd.SpreadTwoPage)
                            idx++;  // 現在見開きページの場合は次のページを飛ばす
                        // 現在ページの情報はすでに保存済み LoadPageContents()メソッドで再現するので保存せず、ページ情報読込のみ行う
                        continue;
                    }
                    Debug.WriteLine("ＢＮ" + ubi.OrgIllustNames[idx]);
                    if (ubi.OrgIllustNames[idx] == "")
                    {
                        // Undo前が画像なしの場合は消す
                        toolbarBD.ChangeJustFitCanvas(pd.SpreadTwoPage, idx);
                        toolbarBD.AllClearItemAndETC();
                        if (File.Exists(pd.TemplateName))
                            toolbarBD.fileMgr.ReadTemplateFile(pd.TemplateName, null, false, null, idx);
                        toolbarBD.LoadPageContents(idx);
                        toolbarBD.CanvasAreaX.Children.Remove(pd.BackIllust);
                        pd.BackIllust = null;
                        pd.BackIllustID = -1;
                        if (pd.SpreadTwoPage && pd.BackIllust2 != null)
                        {
                            // 指定していた図形は消去する
                            toolbarBD.CanvasAreaX.Children.Remove(pd.BackIllust2);
                            pd.BackIllust2 = null;
                            pd.BackIllustID2 = -1;
                        }
                        toolbarBD.WaitDrawFinishAndRemakePageThumb(idx, true, false, null);
                    }
                    else
                    {
                        if (ubi.strColors == null || ubi.strColors[idx] == "")
                            IsSetColor = false;
                        else
                            IsSetColor = true;
                        toolbarBD.ChangeJustFitCanvas(toolbarBD.PageDatas.GetPageData(idx).SpreadTwoPage, idx);
                        toolbarBD.SetBackIllustForPageAt(idx, ubi.OrgIllustNames[idx], IsSetColor,
                            IsSetColor ? ubi.strColors[idx] : "");
                    }
                    if (pd.SpreadTwoPage)
                        idx++;  // 見開きページの場合は次のページを飛ばす
                }
                Redraw = true;
            }
            // Index into the stored arrays for the current page: its own page number for range 2,
            // otherwise slot 0. Example: range 2 with current page 6 reads OrgIllustNames[6],
            // while range 1 reads [0].
            if (ubi.ApplyRange == 2)
                curPageIdx = toolbarBD.CurrentPageIdx;
            else
                curPageIdx = 0;

            // If other pages were loaded onto the canvas, the current page is rebuilt from its
            // template and saved contents before its own illustration is restored; range 0 never
            // loads other pages.
            if (ubi.ApplyRange != 0 & Redraw)
            {
                toolbarBD.ChangeJustFitCanvas(ppd.SpreadTwoPage, toolbarBD.CurrentPageIdx);
                // 戻りは現在ページの情報で作り直しになる
                toolbarBD.AllClearItemAndETC();
                PageData pd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
                if (File.Exists(pd.TemplateName))
                    toolbarBD.fileMgr.ReadTemplateFile(pd.TemplateName, null, false, null, toolbarBD.CurrentPageIdx);
                toolbarBD.LoadPageContents(toolbarBD.CurrentPageIdx);
            }

            // The current page is handled last for every range, using the same remove-or-set rule
            // as the other pages.
            if (ubi.OrgIllustNames[curPageIdx] == "")
            {
                // 画像指定なしの場合：指定していた図形は消去する
                toolbarBD.CanvasAreaX.Children.Remove(ppd.BackIllust);
                ppd.BackIllust = null;
                ppd.BackIllustID = -1;
                if (ppd.SpreadTwoPage && ppd.BackIllust2 != null)
                {
                    // 指定していた図形は消去する
                    toolbarBD.CanvasAreaX.Children.Remove(ppd.BackIllust2);
                    ppd.BackIllust2 = null;
                    ppd.BackIllustID2 = -1;
                }
                toolbarBD.WaitDrawFinishAndRemakePageThumb(toolbarBD.CurrentPageIdx, true, false, null);
            }
            else
            {
                // 画像指定ありの場合
                if (ubi.strColors == null || ubi.strColors[curPageIdx] == "")
                    IsSetColor = false;
                else
                    IsSetColor = true;
                toolbarBD.SetBackIllustForCurPage(ppd, ubi.OrgIllustNames[curPageIdx], IsSetColor, IsSetColor ? ubi.strColors[curPageIdx] : "",
                    toolbarBD.CurrentPageIdx);
            }

            // The facing canvas is redrawn and the canvas refitted, then the page buttons and the
            // item attribute area are updated for the restored state.
            toolbarBD.RedrawOpositeCanvasForViewSpreadMode();
            toolbarBD.ChangeJustFitCanvas(ppd.SpreadTwoPage, toolbarBD.CurrentPageIdx);

            toolbarBD.ControlPage3ButtonVisibility();
            toolbarBD.ChangeItemAttrAreaVisibility();
        }

        /// <summary>
        /// Restores frame designs from frameDesignUndo. strOrgColors, OrgTypes and OrgCornerRs hold
        /// the old values. For range 1, slot 1 is the facing page and slot 0 the current page; for
        /// range 2 they are indexed by page. Unlike the illustration undo, other pages are changed
        /// through SetFrameDesignShapeForPageAt without saving and reloading the current page's
        /// contents.
        /// </summary>
        public void ChangeFrameDesignUndo()
        {
            UndoFrameDesign ufd = frameDesignUndo;
            int oppPageIdx = 0;
            int loopMax;
            int curPageIdx;
            bool Redraw = false;
            PageData pd;
            // The facing page is restored only in single-page mode; in spread mode, range 1
            // touches only the current page.
            if (toolbarBD.SpreadTwoPage == false && ufd.ApplyRange == 1)
            {
                // 現在ページほか１ページ
                if (toolbarBD.CurrentPageIdx % 2 == 0)
                    oppPageIdx = 1;
                else
                    oppPageIdx = -1;
                pd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx + oppPageIdx);
                toolbarBD.ChangeJustFitCanvas(pd.SpreadTwoPage, toolbarBD.CurrentPageIdx + oppPageIdx);
                toolbarBD.SetFrameDesignShapeForPageAt(toolbarBD.CurrentPageIdx + oppPageIdx,
                    ufd.strOrgColors[1], ufd.OrgTypes[1], ufd.OrgCornerRs[1]);
                Redraw = true;
            }
            else if (ufd.ApplyRange == 2)
            {
                // 全ページ
                loopMax = toolbarBD.PageDatas.GetPageCount();
                // A spread page covers two indices, so its second half is skipped; the current
                // page is left for the end.
                for (int idx = 0; idx < loopMax; idx++)
                {
                    pd = toolbarBD.PageDatas.GetPageData(idx);
                    if (idx == toolbarBD.CurrentPageIdx)
                    {
                        if (pd.SpreadTwoPage)
                            idx++;  // 現在見開きページの場合は次のページを飛ばす
                        continue;
                    }
                    toolbarBD.ChangeJustFitCanvas(pd.SpreadTwoPage, idx);
                    toolbarBD.SetFrameDesignShapeForPageAt(idx, ufd.strOrgColors[idx], ufd.OrgTypes[idx], ufd.OrgCornerRs[idx]);
                    if (pd.SpreadTwoPage)
                        idx++;  // 見開きページの場合は次のページを飛ばす
                }
                Redraw = true;
            }
            // Fetched again because pd was reassigned to other pages above.
            pd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
            if (Redraw)
            {
                toolbarBD.RedrawOpositeCanvasForViewSpreadMode();
                toolbarBD.ChangeJustFitCanvas(pd.SpreadTwoPage, toolbarBD.CurrentPageIdx);
            }
            // Slot 0 for ranges 0 and 1, the page's own index for range 2.
            if (ufd.ApplyRange <= 1)
                curPageIdx = 0;
            else
                curPageIdx = toolbarBD.CurrentPageIdx;
            toolbarBD.SetFrameDesignShapeForCurPage(pd, ufd.strOrgColors[curPageIdx], ufd.OrgTypes[curPageIdx], ufd.OrgCornerRs[curPageIdx]);

            toolbarBD.ControlPage3ButtonVisibility();
            toolbarBD.ChangeItemAttrAreaVisibility();
        }

        /// <summary>
        /// Runs the stored IMAGE_ATTR record through ApplyAttributeToRangeCommon, passing the
        /// record as the last argument. imageAttrUndo is set by UnDo before the MONO_IMAGE_UNDO
        /// dialog is shown. Focus goes back to the canvas afterwards.
        /// </summary>
        public void ChangeImageAttr()
        {
            toolbarBD.ApplyAttributeToRangeCommon(imageAttrUndo.Attr, null, null, imageAttrUndo.Range, imageAttrUndo);
            toolbarBD.ChangeItemAttrAreaVisibility();
            toolbarBD.CanvasAreaX.Focus();
        }

        /// <summary>
        /// Undoの実行
        /// </summary>
        public void UnDo()
        {
            // Nothing to undo when UndoIndex is -1.
            if (UndoIndex < 0) return;

            // Redo用履歴の分を退避しておく
            int OldRedoEndIndex = RedoEndIndex;
            int OldRedoIndex = RedoIndex;
            // The first undo of a run fixes the end of the redo range at the record about to be
            // undone; later undos in the same run keep it. Example: UndoIndex 4 with CanRedo false
            // gives RedoEndIndex 4 and RedoIndex 4.
            if (CanRedo == false) RedoEndIndex = UndoIndex;
            RedoIndex = UndoIndex;

            // If UndoIndex points past the end of the list, it is stepped back one before the
            // record is read.
            if (UndoList.Count <= UndoIndex) UndoIndex--;   // UndoListの範囲外をチェック
            // Reads the record and, in the same step, moves UndoIndex to the one before it.
            UndoData data = UndoList[UndoIndex--];

            // Both values are kept for LoadBookDataForUndoExe, which compares pages and restores
            // the category after a book reload.
            CurPageIdxBeforeUndo = toolbarBD.CurrentPageIdx;
            TempCategoryLBindex = toolbarBD.TemplateCategoryCB.SelectedIndex;

            // データから表示対象のページ番号を割り出して切り替えておく。
            // 追加や変更の場合はそのページにいる想定。
            if (data.PageNumber != toolbarBD.CurrentPageIdx && data.PageNumber != -1 && data.PageNumber < toolbarBD.PageDatas.GetPageCount())
            {
                // ページの表示とデータ資源解放処理
                int oldIdx = toolbarBD.CurrentPageIdx;
                // On a page switch, the old thumbnail is unmarked and the old page's contents
                // saved. The record's page is then loaded from its template and saved contents,
                // and its thumbnail marked. A PageNumber of -1, or one past the last page, leaves
                // the current page in place.
                toolbarBD.SetPageThumbnailState(toolbarBD.PageDatas.GetThumbnailGrid(toolbarBD.CurrentPageIdx), false);
                toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);
                toolbarBD.CurrentPageIdx = data.PageNumber;
                PageData pd = toolbarBD.PageDatas.GetPageData(data.PageNumber);
                if (toolbarBD.ViewSpreadTwoPage && !pd.SpreadTwoPage)
                    toolbarBD.RedrawOpositeCanvasForViewSpreadMode();
                toolbarBD.ChangeJustFitCanvas(pd.SpreadTwoPage, data.PageNumber);
                toolbarBD.AllClearItemAndETC();
                if (File.Exists(pd.TemplateName))
                    toolbarBD.fileMgr.ReadTemplateFile(pd.TemplateName, null, false, pd, toolbarBD.CurrentPageIdx);
                toolbarBD.LoadPageContents(data.PageNumber);
                toolbarBD.SetPageThumbnailState(toolbarBD.PageDatas.GetThumbnailGrid(toolbarBD.CurrentPageIdx), true);

                // FromNotTemplate is true only when both the old and the new page index are 2 or
                // above.
                bool FromNotTemplate = toolbarBD.CurrentPageIdx >= 2 && oldIdx >= 2;
                toolbarBD.UpdateTemplateCategoryCB(FromNotTemplate);
            }
            switch (data.Type)
            {
                case DataTypes.ADD:
                    DeleteItemFromCanvas(data);
                    break;

                case DataTypes.UPDATE:
                    // UpdateItemToCanvasの呼び出し条件だと、
                    // Undo時は画像読み込みが必要かはチェック出来ないため、チェック後に再度読込
                    bool ReLoadFlag = false;
                    object[] datas = data.Datas;
                    int CIndex = 0;
                    // Looks for an image whose stored copy has a file name, or differs from the
                    // canvas image in monochrome, rotation or file, or is monochrome. The first
                    // match sends the whole record to the IMAGE_UNDO dialog, with the record left
                    // in dataForUpdOnAfterExe. Example: any stored image with a file name matches,
                    // so only file-less, unchanged, non-monochrome images take the direct path.
                    for (int cnt = 0; cnt < datas.Length; cnt++)
                    {
                        FrameworkElement eachData = (FrameworkElement)datas[cnt];
                        object img = toolbarBD.GetObjectFromCanvasByName(eachData.Name,true, ref CIndex);
                        if ((img != null) && (img is ImageRect) && (eachData.GetType() == typeof(ImageRect)))
                        {
                            if (((((ImageRect)eachData).Monochrome == ((ImageRect)img).Monochrome) &&
                                (((ImageRect)eachData).RotateAngle == ((ImageRect)img).RotateAngle) &&
                                (((ImageRect)eachData).FileName == ((ImageRect)img).FileName) &&
                                (((ImageRect)eachData).Monochrome == 0)) == false ||
                                (((ImageRect)eachData).FileName != ""))
                            {
                                dataForUpdOnAfterExe = data;
                                WaitAlertWin waw = new WaitAlertWin();
                                waw.toolbarBD = toolbarBD;
                                waw.TypeOfProcess = WaitAlertWin.ProcessType.IMAGE_UNDO;
                                waw.ShowDialog();
                                ReLoadFlag = true;
                                break;
                            }
                        }
                    }
                    // No image needed reloading, so the before-state items are swapped in
                    // directly.
                    if (ReLoadFlag == false)
                        UpdateItemToCanvas(data, false);
                    break;

                case DataTypes.DELETE:
                    AddItemToCanvas(data);
                    break;

                // Datas holds the item before the edit and NowDatas after it. If the edit added a
                // colour change, the before copy is swapped in. If it replaced one colour change
                // with a different one, the live image is reloaded from file and recoloured with
                // the older change. Every other case also swaps in the before copy.
                case DataTypes.COLOR_UPDATE:
                    if (((ImageRect)data.Datas[0]).ChangeColor == "" && ((ImageRect)data.NowDatas[0]).ChangeColor != "")
                    {
                        UpdateItemToCanvas(data, false);
                    }
                    else if (((ImageRect)data.Datas[0]).ChangeColor != "" && ((ImageRect)data.NowDatas[0]).ChangeColor != "")
                    {
                        if (((ImageRect)data.Datas[0]).ChangeColor != ((ImageRect)data.NowDatas[0]).ChangeColor)
                        {
                            ImageRect ir = (ImageRect)toolbarBD.GetObjectFromCanvasByName(((FrameworkElement)data.Datas[0]).Name);
                            ReLoadBitmapImage(ir);
                            ImageRect temp = (ImageRect)data.Datas[0];
                            toolbarBD.ChangeColorForImage(ir, temp.ChangeColor, ToolbarBD.StringToColor(temp.OrgColor));
                        }
                        else
                            UpdateItemToCanvas(data, false);
                    }
                    else
                        UpdateItemToCanvas(data, false);
                    break;

                case DataTypes.ADD_PAGE:
                    // データから表示対象のページ番号を割り出して切り替えて、
                    // ページが追加された直後に戻す。
                    if (toolbarBD.CurrentPageIdx != data.PageNumber)
                    {
                        toolbarBD.CurrentPageIdx = data.PageNumber;
                        toolbarBD.ReMakeCategoryComboBox();
                    }
                    Grid g2 = toolbarBD.PageDatas.GetThumbnailGrid(data.PageNumber);
                    bool IsTwo = toolbarBD.PageDatas.IsSpreadTwoPage(g2);
                    toolbarBD.SetPageThumbnailState(g2, false);
                    // Each deletion at the same index removes the next added page, so PageCount
                    // calls remove the whole added block. IsTwo is read from the thumbnail before
                    // any deletion.
                    for (int cnt = 0; cnt < data.PageCount; cnt++)
                        toolbarBD.PageDatas.DeletePage(data.PageNumber);
                    toolbarBD.PageDatas.AdjustLastPage(true, IsTwo);     // 見開きとは限らない

                    // 変更処理
                    PageData pd2 = toolbarBD.PageDatas.GetPageData(data.PageNumber);
                    // A page that is not empty and has an existing template file is rebuilt from
                    // that template; otherwise only its spread flag is copied to the toolbar.
                    if (!pd2.IsEmptyPage && File.Exists(pd2.TemplateName))
                        toolbarBD.fileMgr.ReadTemplateFile(pd2.TemplateName);
                    else
                        toolbarBD.SpreadTwoPage = pd2.SpreadTwoPage;
                    toolbarBD.LoadPageContents(data.PageNumber);
                    g2 = toolbarBD.PageDatas.GetThumbnailGrid(data.PageNumber);
                    toolbarBD.SetPageThumbnailState(g2, true);
                    toolbarBD.PageDatas.ReNumberingPageLabel();
                    break;

                case DataTypes.LOCK:
                    // Undoing a lock unlocks the item through the name of its unlock control,
                    // which is the item name plus a fixed suffix.
                    toolbarBD.UnlockItem(((FrameworkElement)data.Datas[0]).Name + "_Image_UnLock", null);
                    break;

                case DataTypes.BACKCOLOR:
                    UndoBackColor ubc = (UndoBackColor)data.Datas[0];
                    // Range 0 changes only the current page and is done here. Any other range goes
                    // through the BACK_COLOR_UNDO dialog after the record is stored for
                    // ChangeBackColorForUnDo.
                    if (ubc.ApplyRange == 0)
                    {
                        toolbarBD.SetBackgroungColorCurPage(ubc.strColors[0]);
                    }
                    else
                    {
                        // WaitAlertWin.ProcessType.BACK_COLOR_UNDO を呼ぶ
                        backColorForUndo = ubc;
                        WaitAlertWin waw = new WaitAlertWin();
                        waw.toolbarBD = toolbarBD;
                        waw.TypeOfProcess = WaitAlertWin.ProcessType.BACK_COLOR_UNDO;
                        waw.ShowDialog();
                    }
                    break;

                // Background illustration and frame design undos always go through their dialogs,
                // whatever the range.
                case DataTypes.BACK_ILLUST:
                    backIllustUndo = (UndoBackIllust)data.Datas[0];
                    WaitAlertWin illustWaw = new WaitAlertWin();
                    illustWaw.toolbarBD = toolbarBD;
                    illustWaw.TypeOfProcess = WaitAlertWin.ProcessType.BACK_ILLUST_UNDO;
                    illustWaw.ShowDialog();
                    break;

                case DataTypes.FRAME_DESIGN:
                    frameDesignUndo = (UndoFrameDesign)data.Datas[0];
                    WaitAlertWin frameWaw = new WaitAlertWin();
                    frameWaw.toolbarBD = toolbarBD;
                    frameWaw.TypeOfProcess = WaitAlertWin.ProcessType.FRAME_CHANGE_UNDO;
                    frameWaw.ShowDialog();
                    break;

                // Template change, page delete and page insert are undone by reloading the whole
                // book from the snapshot file named in the record, then returning to the record's
                // page.
                case DataTypes.TEMPLATE_CHG:
                    UndoTemplateChg utc = (UndoTemplateChg)data.Datas[0];
                    LoadBookDataForUndo(utc.DataFileName, data.PageNumber);
                    break;

                case DataTypes.DEL_PAGE:
                    UndoDeletePage udp = (UndoDeletePage)data.Datas[0];
                    LoadBookDataForUndo(udp.DataFileName, data.PageNumber);
                    break;

                case DataTypes.TEXT_UPDATE:
                    // Text records hold the old text and attribute strings for each named text
                    // area; page number and title text go through a separate toolbar routine
                    // instead.
                    UndoTextUpdate utu = (UndoTextUpdate)data.Datas[0];
                    if (utu.ForNumbleOrTitle)
                    {
                        toolbarBD.UndoPageNumbleOrTitleExecute(utu, false);
                        break;
                    }
                    for (int cnt = 0; cnt < utu.Names.Length; cnt++)
                    {
                        // ページが切り替わっている可能性があるため存在確認。
                        Object o = toolbarBD.GetObjectFromCanvasByName(utu.Names[cnt]);
                        if (o == null)
                            continue;
                        // Any text still being typed is finished before area contents are
                        // replaced.
                        if (toolbarBD.currentTA != null)
                            toolbarBD.textInputFinish();
                        TextArea ta = (TextArea)o;
                        TextArea taRoot = null;
                        // For linked text, the root area gets the stored text and rebuilds the
                        // chain. If the root is missing, the whole loop stops, not just this
                        // entry.
                        if (utu.RootTextName != null)
                        {
                            o = toolbarBD.GetObjectFromCanvasByName(utu.RootTextName);
                            if (o == null)
                                break;
                            taRoot = (TextArea)o;
                            taRoot.Text = String.Copy(utu.TextContents[cnt]);
                            taRoot.Attrib = String.Copy(utu.Attibutes[cnt]);
                            taRoot.TextList.Clear();
                            if (toolbarBD.actSettings.TextDispTuning && taRoot.Dir == false)
                                taRoot.listFT.Clear();
                            // Empty text puts the cursor back at position 0.
                            if (taRoot.Text.Length == 0)
                                taRoot.currentPos = 0;
                            taRoot.ClearTextForLinkedText();
                            taRoot.OverflowArea = false;
                            taRoot.RootTextArea = taRoot;
                            taRoot.setTextList();
                            taRoot.StringToAttrList();
                        }
                        else
                        {
                            ta.Text = String.Copy(utu.TextContents[cnt]);
                            ta.Attrib = String.Copy(utu.Attibutes[cnt]);
                            ta.TextList.Clear();
                            if (toolbarBD.actSettings.TextDispTuning)
                                ta.listFT.Clear();
                            if (ta.Text.Length == 0)
                                ta.currentPos = 0;
                            ta.LinkTextStringIndex = -1;
                            ta.ClearTextForLinkedText();
                            ta.OverflowArea = false;
                            ta.RootTextArea = ta;
                            ta.setTextList();
                            ta.StringToAttrList();
                        }
                        // １つでもカーソル位置があれば、現在のテキストエリアの可能性あり
                        if (toolbarBD.currentTA != null && toolbarBD.currentTA == ta && utu.CursorPos != -1)
                            ta.currentPos = utu.CursorPos;
                    }
                    // Second pass, after all texts are set: areas that are not showing part of a
                    // linked string (LinkTextStringIndex -1) are marked for layout, and every area
                    // found is redrawn.
                    for (int cnt = 0; cnt < utu.Names.Length; cnt++)
                    {
                        // ページが切り替わっている可能性があるため存在確認。
                        Object o = toolbarBD.GetObjectFromCanvasByName(utu.Names[cnt]);
                        if (o == null)
                            continue;
                        TextArea ta = (TextArea)o;
                        if (ta.LinkTextStringIndex == -1)
                            ta.InvalidateLayout = true;
                        ta.InvalidateVisual();
                    }
                    break;

                case DataTypes.TEXT_ATTR:
                    // Writes the old attribute string into either the default or the normal
                    // attributes, rebuilds the attribute list and redraws. Dir is captured first,
                    // so a direction change on the area being edited also updates the direction
                    // toggle button.
                    UndoTextAttr uta = (UndoTextAttr)data.Datas[0];
                    object o1 = toolbarBD.GetObjectFromCanvasByName(uta.Name);
                    if (o1 == null)
                        break;
                    TextArea ta3 = (TextArea)o1;
                    bool Dir = false;
                    if (toolbarBD.currentTA == ta3)
                        Dir = toolbarBD.currentTA.Dir;
                    if (uta.IsDefault == true)
                        ta3.DefAttrib = uta.Attibutes;
                    else
                        ta3.Attrib = uta.Attibutes;
                    ta3.StringToAttrList();
                    ta3.listFT.Clear();
                    ta3.InvalidateLayout = true;
                    ta3.InvalidateVisual();
                    // Screen controls follow the area: a selected area refreshes all attribute
                    // controls, and an area being edited refreshes them from the cursor position.
                    if (toolbarBD.selectedTA == ta3)
                        toolbarBD.SetTextAreaAttributesToScreen();
                    else if (toolbarBD.currentTA == ta3)
                    {
                        ta3.SetCurrentPosAttrToScreen();
                        if (ta3.Dir != Dir)
                        {
                            toolbarBD.TextDirToggleBtn.IsChecked = ta3.Dir;
                            toolbarBD.ChangeTextJustifyToggleButtonVisibility();
                        }
                    }
                    break;

                case DataTypes.IMAGE_ATTR:
                    UndoImageAttr uow = (UndoImageAttr)data.Datas[0];
                    // Effect changes, and any attribute applied to more than one image, go through
                    // the MONO_IMAGE_UNDO dialog with the record in imageAttrUndo; a non-effect
                    // attribute applied to a single image is reversed directly.
                    if (uow.Attr == ToolbarBD.ApplyAttributes.EffectImage ||
                        (uow.Attr != ToolbarBD.ApplyAttributes.EffectImage &&
                        uow.Range != ToolbarBD.ApplyRanges.One))
                    {
                        // WaitAlertWinクラスで実行 終り後コールバックあり
                        imageAttrUndo = uow;
                        WaitAlertWin waw = new WaitAlertWin();
                        waw.toolbarBD = toolbarBD;
                        waw.TypeOfProcess = WaitAlertWin.ProcessType.MONO_IMAGE_UNDO;
                        waw.ShowDialog();
                    }
                    else
                        toolbarBD.ApplyAttributeToRangeCommon(uow.Attr, null, null, uow.Range, uow);
                    break;

                case DataTypes.INSERT_PAGE:
                    UndoInsertPage udi = (UndoInsertPage)data.Datas[0];
                    LoadBookDataForUndo(udi.DataFileName, data.PageNumber);
                    break;
                default: break;
            }
            // CanUndo goes false once the oldest record has been undone.
            if (UndoIndex < 0)
                CanUndo = false;
            // Outside template edit mode, every non-text record is dropped from the list as it is
            // undone. Trace: list A, B, C with UndoIndex 2 and no redo; undoing C removes slot 2,
            // and RedoIndex and RedoEndIndex are both 2, so CanRedo stays false. Text records, and
            // any record in template edit mode, stay in the list and turn redo on.
            if (RemoveReDoInfoIfNeeded(data) == false)
            {
                // Page-level records reloaded a book saved in the undone state, so the redo
                // indices are set back and CanRedo keeps its earlier value.
                if ((data.Type == DataTypes.INSERT_PAGE || data.Type == DataTypes.TEMPLATE_CHG) ||
                    data.Type == DataTypes.DEL_PAGE)
                {
                    // この場合はundo後の状態で保存したので履歴管理はundoの前に一致させる
                    RedoIndex = OldRedoIndex;
                    RedoEndIndex = OldRedoEndIndex;
                }
                else
                    CanRedo = true;
            }
            else
            {
                // After a drop, redo stays on only while RedoIndex is still below RedoEndIndex.
                if (RedoIndex < RedoEndIndex == false)
                    CanRedo = false;
            }
            ReflectMenuEnableState();
        }

        /// <summary>
        /// Returns false and leaves the list alone in template edit mode or for text records.
        /// Otherwise it removes slot UndoIndex + 1, which after UnDo's decrement is the record just
        /// undone, or slot UndoIndex when the list is shorter. It also shortens an open redo range
        /// by one.
        /// </summary>
        private bool RemoveReDoInfoIfNeeded(UndoData data)
        {
            if (toolbarBD.TemplateEditMode)
                return false;
            if (data.Type == DataTypes.TEXT_ATTR || data.Type == DataTypes.TEXT_UPDATE)
                return false;    // テキスト系は履歴消さない
            if (UndoList.Count > UndoIndex + 1)
                UndoList.RemoveAt(UndoIndex + 1);
            else if (UndoList.Count > UndoIndex)
                UndoList.RemoveAt(UndoIndex);
            if (CanRedo)
                RedoEndIndex--;
            return true;
        }

        /// <summary>
        /// Book file and page for the pending snapshot reload; set by LoadBookDataForUndo and read
        /// by LoadBookDataForUndoExe.
        /// </summary>
        public string LoadBookFileName = "";
        public int LoadBookBeforePageIdx = 0;
        /// <summary>
        /// Only records the target and opens the LOAD_BOOK_UNDO dialog; the fields must hold the
        /// new values before the dialog opens.
        /// </summary>
        private void LoadBookDataForUndo(string FileName, int PageIndex)
        {
            // フィールドにパラメータを持たせ、ファイル読込はコールバックになっていて、ファイル読込は別メソッド
            LoadBookFileName = FileName;
            LoadBookBeforePageIdx = PageIndex;
            WaitAlertWin waw = new WaitAlertWin();
            waw.toolbarBD = toolbarBD;
            waw.TypeOfProcess = WaitAlertWin.ProcessType.LOAD_BOOK_UNDO;
            waw.ShowDialog();
        }
        /// <summary>
        /// Reloads the book from the snapshot file into a freshly initialized book, renumbers the
        /// page labels and selects the saved page by passing its thumbnail to the click handler.
        /// The book's file path is read first and written back at the end, so whatever the reset
        /// and read leave in strBookFileName is replaced by the earlier path.
        /// </summary>
        public void LoadBookDataForUndoExe()
        {
            string strBookFileName = toolbarBD.strBookFileName;
            toolbarBD.NewBookInitialize(true);
            toolbarBD.fileMgr.ReadBookData(LoadBookFileName, true);
            toolbarBD.PageDatas.ReNumberingPageLabel();
            Grid g = toolbarBD.PageDatas.GetThumbnailGrid(LoadBookBeforePageIdx);
            toolbarBD.PageThumbnail_MouseLeftButtonDown(g, null);
            // The earlier category and the template icons are restored when both the old and new
            // page indices are 2 or above, or when the page did not change. Example: old page 3
            // and new page 5 restore; old page 1 and new page 5 do not.
            if (!(CurPageIdxBeforeUndo < 2 || toolbarBD.CurrentPageIdx < 2) ||
                CurPageIdxBeforeUndo == toolbarBD.CurrentPageIdx)
            {
                toolbarBD.TemplateCategoryCB.SelectedIndex = TempCategoryLBindex;
                PageData pd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);

                // Each template list item holds a WrapPanel whose child 0 is the icon and child 2
                // the name label. Every template other than the page's own gets the transparent
                // icon, unless it already has it.
                for (int cnt = 0; cnt < toolbarBD.TemplateListBox.Items.Count; cnt++)
                {
                    Grid gg = (Grid)toolbarBD.TemplateListBox.Items[cnt];
                    WrapPanel wp = (WrapPanel)gg.Children[0];
                    Label label = (Label)wp.Children[2];
                    if (pd.TemplateName != (string)label.Content)
                    {
                        Image img = (Image)wp.Children[0];
                        BitmapImage bi = (BitmapImage)img.Source;
                        if (bi.UriSource != null && !bi.UriSource.LocalPath.Contains("Transparent24.png"))
                            img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Transparent24.png"));
                    }
                }
            }
            toolbarBD.strBookFileName = strBookFileName;  // ファイルパスを書き戻す
        }

        /// <summary>
        /// Redoの実行
        /// </summary>
        public void ReDo()
        {
            // ReDo runs only while CanRedo is set; RedoIndex names the record to apply.
            if (CanRedo == false) return;

            UndoData data = UndoList[RedoIndex];

            // データから表示対象のページ番号を割り出して切り替えておく。
            // 追加や変更の場合はそのページにいる想定。
            if (data.PageNumber != toolbarBD.CurrentPageIdx && data.PageNumber != -1 && data.PageNumber < toolbarBD.PageDatas.GetPageCount())
            {
                // ページの表示とデータ資源解放処理
                toolbarBD.SetPageThumbnailState(toolbarBD.PageDatas.GetThumbnailGrid(toolbarBD.CurrentPageIdx), false);
                // The page switch mirrors UnDo's, except that the template is read without the
                // page data and the category combo box is not updated.
                toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);
                toolbarBD.CurrentPageIdx = data.PageNumber;
                PageData pd = toolbarBD.PageDatas.GetPageData(data.PageNumber);
                if (toolbarBD.ViewSpreadTwoPage && !pd.SpreadTwoPage)
                    toolbarBD.RedrawOpositeCanvasForViewSpreadMode();
                toolbarBD.ChangeJustFitCanvas(pd.SpreadTwoPage, data.PageNumber);
                toolbarBD.AllClearItemAndETC();
                if (File.Exists(pd.TemplateName))
                    toolbarBD.fileMgr.ReadTemplateFile(pd.TemplateName);
                toolbarBD.LoadPageContents(data.PageNumber);
                toolbarBD.SetPageThumbnailState(toolbarBD.PageDatas.GetThumbnailGrid(toolbarBD.CurrentPageIdx), true);
            }
            int oppPageIdx = 0;    // 2ページ単位で操作する場合の反対側ページの無いインデックスを入れる

            switch (data.Type)
            {

                case DataTypes.ADD:
                    AddItemToCanvas(data);
                    break;

                case DataTypes.UPDATE:
                    // Redoing an update swaps in the after-state held in NowDatas.
                    UpdateItemToCanvas(data, true);
                    break;

                case DataTypes.DELETE:
                    DeleteItemFromCanvas(data);
                    break;

                case DataTypes.COLOR_UPDATE:
                    // If the edit left no colour change, the after copy is swapped in; otherwise
                    // the live image is reloaded from file and recoloured with the after-state
                    // change.
                    if (((ImageRect)data.NowDatas[0]).ChangeColor == "")
                    {
                        UpdateItemToCanvas(data, true);
                    }
                    else
                    {
                        ImageRect ir = (ImageRect)toolbarBD.GetObjectFromCanvasByName(((FrameworkElement)data.NowDatas[0]).Name);
                        ReLoadBitmapImage(ir);
                        ImageRect temp = (ImageRect)data.NowDatas[0];
                        toolbarBD.ChangeColorForImage(ir, temp.ChangeColor, ToolbarBD.StringToColor(temp.OrgColor));
                    }
                    break;

                case DataTypes.BACKCOLOR:
                    // Redo reapplies strChgColor, the single colour chosen by the edit, to the
                    // same range: the current page, the current and facing pages in single-page
                    // mode, or every page. The all-pages loop does not skip spread halves, unlike
                    // the undo, and stops without change when the book has more pages than
                    // strColors entries.
                    UndoBackColor ubc = (UndoBackColor)data.Datas[0];
                    if (ubc.ApplyRange == 0)
                    {
                        toolbarBD.SetBackgroungColorCurPage(ubc.strChgColor);
                    }
                    else if (ubc.ApplyRange == 1)
                    {
                        // 現在ページのみ
                        if (toolbarBD.SpreadTwoPage)
                        {
                            toolbarBD.SetBackgroungColorCurPage(ubc.strChgColor);
                        }
                        else
                        {
                            if (toolbarBD.CurrentPageIdx % 2 == 0)
                                oppPageIdx = 1;
                            else
                                oppPageIdx = -1;
                            // 反対側ページも表示している場合、そちらは古いページデータのため更新する
                            toolbarBD.SetBackgroundColorPageAt(toolbarBD.CurrentPageIdx + oppPageIdx, ubc.strChgColor);
                            toolbarBD.SetBackgroungColorCurPage(ubc.strChgColor);
                        }
                    }
                    else
                    {
                        int loopMax = toolbarBD.PageDatas.GetPageCount();
                        if (loopMax > ubc.strColors.Length)
                            break;  // ページ数が異なる場合は何もしない（Undoの色情報のほうがページ数多い）
                        for (int idx = 0; idx < loopMax; idx++)
                        {
                            if (idx == toolbarBD.CurrentPageIdx)
                                continue;   // 現在ページはあとで更新する
                            toolbarBD.SetBackgroundColorPageAt(idx, ubc.strChgColor);
                        }
                        toolbarBD.SetBackgroungColorCurPage(ubc.strChgColor);
                    }
                    break;

                case DataTypes.BACK_ILLUST:
                    // The current page gets the illustration first. Range 1 in single-page mode
                    // then sets the facing page, and range 2 sets every other page. In both cases
                    // the current page is reloaded from its template and saved contents, and its
                    // thumbnail replaced after drawing finishes.
                    UndoBackIllust ubi = (UndoBackIllust)data.Datas[0];
                    PageData pd_ = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
                    bool ICS = true;
                    if (ubi.strChgColor == null || ubi.strChgColor == "")
                        ICS = false;
                    toolbarBD.SetBackIllustForCurPage(pd_, ubi.IllustName, ICS, ubi.strChgColor, toolbarBD.CurrentPageIdx);

                    if (toolbarBD.SpreadTwoPage == false && ubi.ApplyRange == 1)
                    {
                        // 現在ページIdxは正位置にある想定
                        if (toolbarBD.CurrentPageIdx % 2 == 0)
                            oppPageIdx = 1;
                        else
                            oppPageIdx = -1;
                        toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);
                        toolbarBD.SetBackIllustForPageAt(toolbarBD.CurrentPageIdx + oppPageIdx,
                            ubi.IllustName, ICS, ubi.strChgColor);
                        toolbarBD.AllClearItemAndETC();
                        PageData pd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
                        if (File.Exists(pd.TemplateName))
                            toolbarBD.fileMgr.ReadTemplateFile(pd.TemplateName);
                        toolbarBD.LoadPageContents(toolbarBD.CurrentPageIdx);
                        toolbarBD.WaitForDrawingFinish();
                        toolbarBD.ReplacePageTumbnailImage(toolbarBD.CurrentPageIdx, true, false, null);
                    }
                    else if (ubi.ApplyRange == 2)
                    {
                        // 全ページへ適用
                        // あらかじめ現在ページを保存しておいて、LoadPageContents()で再現させ、現在ページ以外を一括設定する
                        toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);
                        int loopMax = toolbarBD.PageDatas.GetPageCount();
                        for (int idx = 0; idx < loopMax; idx++)
                        {
                            if (idx == toolbarBD.CurrentPageIdx)
                                continue;   // 現在ページの情報はすでに保存済み LoadPageContents()メソッドで再現するので保存せず、ページ情報読込のみ行う
                            toolbarBD.SetBackIllustForPageAt(idx, ubi.IllustName, ICS, ubi.strChgColor);
                        }
                        toolbarBD.AllClearItemAndETC();
                        PageData pd = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
                        if (File.Exists(pd.TemplateName))
                            toolbarBD.fileMgr.ReadTemplateFile(pd.TemplateName);
                        toolbarBD.LoadPageContents(toolbarBD.CurrentPageIdx);
                        toolbarBD.WaitForDrawingFinish();
                        toolbarBD.ReplacePageTumbnailImage(toolbarBD.CurrentPageIdx, true, false, null);
                    }
                    break;

                case DataTypes.FRAME_DESIGN:
                    // Frame redo applies the new colour, type and corner radius to the current
                    // page, then to the facing page or to all other pages under the same range
                    // rules.
                    UndoFrameDesign ufd = (UndoFrameDesign)data.Datas[0];
                    PageData pd2 = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx);
                    toolbarBD.SetFrameDesignShapeForCurPage(pd2, ufd.strChgColor, ufd.Type, ufd.CornerR);
                    if (toolbarBD.SpreadTwoPage == false && ufd.ApplyRange == 1)
                    {
                        // 現在ページIdxは正位置にある想定
                        if (toolbarBD.CurrentPageIdx % 2 == 0)
                            oppPageIdx = 1;
                        else
                            oppPageIdx = -1;
                        pd2 = toolbarBD.PageDatas.GetPageData(toolbarBD.CurrentPageIdx + oppPageIdx);
                        toolbarBD.SetFrameDesignShapeForPageAt(toolbarBD.CurrentPageIdx + oppPageIdx,
                            ufd.strChgColor, ufd.Type, ufd.CornerR);
                    }
                    else if (ufd.ApplyRange == 2)
                    {
                        int loopMax = toolbarBD.PageDatas.GetPageCount();
                        for (int idx = 0; idx < loopMax; idx++)
                        {
                            if (idx == toolbarBD.CurrentPageIdx)
                                continue;   // 現在ページは設定済み
                            pd2 = toolbarBD.PageDatas.GetPageData(idx);
                            toolbarBD.SetFrameDesignShapeForPageAt(idx, ufd.strChgColor, ufd.Type, ufd.CornerR);
                        }
                    }
                    break;

                case DataTypes.TEMPLATE_CHG:
                    // Template redo replays the user's selection: the category is picked by name
                    // and the template is selected in the list box by its label. TempChg4ReDo is
                    // true only while the list selection is being set.
                    UndoTemplateChg utc = (UndoTemplateChg)data.Datas[0];
                    // データから表示対象のページ番号を割り出して切り替えておく。
                    if (toolbarBD.CurrentPageIdx != data.PageNumber)
                    {
                        toolbarBD.CurrentPageIdx = data.PageNumber;
                        toolbarBD.ReMakeCategoryComboBox();
                    }
                    for (int cnt = 0; cnt < toolbarBD.TemplateCategoryCB.Items.Count; cnt++)
                    {
                        ComboBoxItem item = (ComboBoxItem)toolbarBD.TemplateCategoryCB.Items[cnt];
                        if ((string)item.Content == utc.TempCategoryName)
                        {
                            ((ComboBox)toolbarBD.TemplateCategoryCB).SelectedIndex = cnt;
                            break;
                        }
                    }
                    toolbarBD.TempChg4ReDo = true;
                    for (int cnt = 0; cnt < ((ListBox)toolbarBD.TemplateListBox).Items.Count; cnt++)
                    {
                        Grid item = (Grid)toolbarBD.TemplateListBox.Items[cnt];
                        WrapPanel wp = (WrapPanel)item.Children[0];
                        Label l = (Label)wp.Children[2];
                        if ((string)l.Content == utc.TemplateName)
                        {
                            toolbarBD.TemplateListBox.SelectedIndex = cnt;
                            break;
                        }
                    }
                    toolbarBD.TempChg4ReDo = false;
                    break;

                case DataTypes.DEL_PAGE:
                    // Page delete redo moves to the recorded page and runs the delete process with
                    // true.
                    UndoDeletePage udp = (UndoDeletePage)data.Datas[0];
                    // そのページへ変更
                    toolbarBD.CurrentPageIdx = data.PageNumber;
                    toolbarBD.DeletePageProcess(true);
                    break;

                case DataTypes.TEXT_UPDATE:
                    // Text redo uses the per-area after texts and attributes when stored,
                    // otherwise the text and attributes of the first after-state copy in NowDatas.
                    UndoTextUpdate utu = (UndoTextUpdate)data.Datas[0];
                    if (utu.ForNumbleOrTitle)
                    {
                        toolbarBD.UndoPageNumbleOrTitleExecute(utu, true);
                        break;
                    }
                    for (int cnt = 0; cnt < utu.Names.Length; cnt++)
                    {
                        // ページが切り替わっている可能性があるため存在確認。
                        Object o = toolbarBD.GetObjectFromCanvasByName(utu.Names[cnt]);
                        if (o == null)
                            continue;
                        TextArea ta = (TextArea)o;
                        if (utu.AfterTexts != null)
                            ta.Text = String.Copy(utu.AfterTexts[cnt]);
                        else
                            ta.Text = String.Copy(((TextArea)data.NowDatas[0]).Text);
                        if (utu.AfterAttrs != null && utu.AfterAttrs[cnt] != null)
                            ta.Attrib = String.Copy(utu.AfterAttrs[cnt]);
                        else
                            ta.Attrib = String.Copy(((TextArea)data.NowDatas[0]).Attrib);
                        ta.TextList.Clear();
                        if (toolbarBD.actSettings.TextDispTuning && ta.Dir == false)
                            ta.listFT.Clear();
                        ta.setTextList();
                        ta.StringToAttrList();
                        if (toolbarBD.currentTA != null && toolbarBD.currentTA == ta && utu.CursorPos != -1)
                            ta.currentPos = utu.CursorPos;
                        ta.InvalidateLayout = true;
                        ta.InvalidateVisual();
                    }
                    break;

                case DataTypes.TEXT_ATTR:
                    // Same steps as the attribute undo but using AfterAttr; here the selected and
                    // edited areas are matched by name rather than by reference.
                    UndoTextAttr uta = (UndoTextAttr)data.Datas[0];
                    object o1 = toolbarBD.GetObjectFromCanvasByName(uta.Name);
                    if (o1 == null)
                        break;
                    TextArea ta3 = (TextArea)o1;
                    bool Dir = false;
                    if (toolbarBD.currentTA == ta3)
                        Dir = toolbarBD.currentTA.Dir;
                    if (uta.IsDefault == true)
                        ta3.DefAttrib = uta.AfterAttr;
                    else
                        ta3.Attrib = uta.AfterAttr;
                    ta3.StringToAttrList();
                    if (toolbarBD.actSettings.TextDispTuning && ta3.Dir == false)
                        ta3.listFT.Clear();
                    ta3.InvalidateLayout = true;
                    ta3.InvalidateVisual();
                    if (toolbarBD.selectedTA != null && toolbarBD.selectedTA.Name == ta3.Name)
                        toolbarBD.SetTextAreaAttributesToScreen();
                    else if (toolbarBD.currentTA != null && toolbarBD.currentTA.Name == ta3.Name)
                    {
                        ta3.SetCurrentPosAttrToScreen();
                        if (ta3.Dir != Dir)
                        {
                            toolbarBD.TextDirToggleBtn.IsChecked = ta3.Dir;
                            toolbarBD.ChangeTextJustifyToggleButtonVisibility();
                        }
                    }
                    break;

                default: break;
            }

            // UndoIndex takes the entry just redone, so the next undo reverses this redo. At the
            // end of the redo range, redo is turned off; otherwise it moves to the next entry.
            UndoIndex = RedoIndex;
            if (RedoIndex < RedoEndIndex == false)
                CanRedo = false;
            else
                RedoIndex++;
            CanUndo = true;//リドゥ操作後は履歴の限界点であってもアンドゥ操作できるはず
            ReflectMenuEnableState();
        }

        /// <summary>
        /// 引数UndoDataで指定したオブジェクトをキャンバス（toolbarBD.canvasAreaX)に追加する
        /// </summary>
        /// <param name="data"></param>
        private void AddItemToCanvas(UndoData data)
        {
            // FrameworkElementに限定する（Undo履歴の対象のItemはType限定済みではない）
            for (int cnt = 0; cnt < data.Datas.Length; cnt++)
            {
                // Null entries are skipped. Each copy itself is added to the canvas and then given
                // its events, with images loaded from file because OnlyEvent is false.
                if (data.Datas[cnt] == null)
                    continue;
                FrameworkElement fe = (FrameworkElement)data.Datas[cnt];
                toolbarBD.CanvasAreaX.Children.Add(fe);
                RegisterEventAndETC(fe, false);
            }
        }

        /// <summary>
        /// 引数UndoDataで指定したオブジェクトをキャンバス（toolbarBD.canvasAreaX)から除去する
        /// </summary>
        /// <param name="data"></param>
        private void DeleteItemFromCanvas(UndoData data)
        {
            // FrameworkElementに限定する（Undo履歴の対象のItemはType限定済みではない）
            for (int cnt = 0; cnt < data.Datas.Length; cnt++)
            {
                if (data.Datas[cnt] == null)
                    continue;
                FrameworkElement fe = (FrameworkElement)data.Datas[cnt];
                // The canvas element is found by name, since the stored copy is a separate object
                // from the one on the canvas.
                Object obj = toolbarBD.GetObjectFromCanvasByName(fe.Name);
                if (obj != null)
                    toolbarBD.CanvasAreaX.Children.Remove((UIElement)obj);
            }

            // グループ情報があるとき、その情報を整理する
            if (data.Datas[0] is ItemExtendProperty &&
                ((ItemExtendProperty)data.Datas[0]).GroupIndex != -1 &&
                toolbarBD.groupList.Count > 0)
            {
                // Only the first item's GroupIndex is checked; that group entry is removed
                // together with its selection rectangle.
                int Index = ((ItemExtendProperty)data.Datas[0]).GroupIndex;
                object selectRect = toolbarBD.groupList[Index].selectRect;
                toolbarBD.groupList.RemoveAt(Index);
                if (selectRect != null)
                    toolbarBD.CanvasAreaX.Children.Remove((UIElement)selectRect);
            }

            // Handle chips are reset whenever any are shown.
            if (toolbarBD.handleList.Count > 0)
                toolbarBD.resetHandleChip();
        }

        /// <summary>
        /// Undo情報のデータで、元に戻すあるいはやり直すオブジェクトで
        /// 現在のオブジェクトを置き換える
        /// </summary>
        /// <param name="data"></param>
        /// <param name="forRedo"></param>
        public void UpdateItemToCanvas(UndoData data, bool forRedo)
        {
            // FrameworkElementに限定する（Undo履歴の対象のItemはType限定済みではない）
            object[] fEs = (!forRedo) ? data.Datas : data.NowDatas;
            GroupInfo NowGrpInfo = null;
            List<ImageRect> ChgImages = new List<ImageRect>();
            bool IsReAttrStartEnd = false;
            for (int cnt1 = 0; cnt1 < fEs.Length; cnt1++)
            {
                FrameworkElement fe = (FrameworkElement)fEs[cnt1];
                if (fe is MShape)
                {
                    // A shape copy may lack its toolbar link, so the link is set before anything
                    // uses it.
                    if (((MShape)fe).toolbarBD==null){
                        ((MShape)fe).toolbarBD = toolbarBD;
                    }
                }
                int fromIndex = 0;
                int toIndex = -1;
                int GrpIdx = -1;
                System.Windows.Media.Color myBackClr = System.Windows.Media.Colors.LightGray;
                // fromIndex receives the child index of the match, and the copy is inserted at
                // that same place below.
                Object o = toolbarBD.GetObjectFromCanvasByName(fe.Name, true, ref fromIndex);
                GroupInfo grpInfo = null;
                // Finds the group holding the old element. The copy replaces it in that group's
                // list, appended at the end rather than at the old position. Only the last group
                // found is kept in NowGrpInfo for the bounds refresh.
                for (int cnt = 0; cnt < toolbarBD.groupList.Count; cnt++)
                {
                    for (int cnt2 = 0; cnt2 < toolbarBD.groupList[cnt].list.Count; cnt2++)
                        if (toolbarBD.groupList[cnt].list[cnt2] == o)
                        {
                            grpInfo = NowGrpInfo = toolbarBD.groupList[cnt];
                            GrpIdx = cnt2;
                            break;
                        }
                    if (grpInfo != null)
                        break;
                }
                if (o != null)
                {
                    if (o is ImageRect)
                    {
                        // An image's back colour and colour index belong to the live element, so
                        // they are carried over to the copy after the reload below.
                        toIndex = ((ImageRect)o).BackColorIndex;
                        myBackClr = ((ImageRect)o).BackColor;
                    }
                    toolbarBD.CanvasAreaX.Children.Remove((UIElement)o);
                    toolbarBD.CanvasAreaX.Children.Insert(fromIndex, (UIElement)fe);
                    Panel.SetZIndex((UIElement)fe, Panel.GetZIndex((UIElement)o));
                    if (grpInfo != null)
                    {
                        grpInfo.list.RemoveAt(GrpIdx);
                        grpInfo.list.Add((object)fe);
                    }
                    if (data.Reason == UndoReason.MOVE_ITEM && fe is ImageRect)
                    {
                        ChgImages.Add((ImageRect)fe);
                    }
                    // For a shape, outside template edit mode and without a custom template, its
                    // stroke colour, or its fill colour when there is no stroke, is written to the
                    // page data under the shape's name, and the page thumbnail is remade.
                    if (toolbarBD.TemplateEditMode==false && fe is MShape && ! toolbarBD.UseCustomTemplate)
                    {
                        PageData pd = toolbarBD.PageDatas.GetPageData(data.PageNumber != -1 ? data.PageNumber : toolbarBD.CurrentPageIdx);
                        string clr = "";
                        if (((MShape)fe).Stroke != null)
                            clr = ((MShape)fe).StrokeColor;
                        else
                            if (((MShape)fe).Fill != null)
                            clr = ((MShape)fe).FillColor;
                        pd.SetItemColor(((MShape)fe).Name, clr);
                        toolbarBD.PageDatas.SetTouchFlag();
                        toolbarBD.WaitDrawFinishAndRemakePageThumb();
                    }
                    RegisterEventAndETC(fe, true);
                    // An illustration copy drops its cache entry when image caching is on and the
                    // entry exists, so its UniqueID becomes -1 and it is read again from file.
                    // Selection moves to the copy when it has the selected image's name.
                    if (o is ImageRect)
                    {
                        ImageRect ir = (ImageRect)fe;
                        string KeyString = toolbarBD.GetImageCacheKey(ir);
                        if ((ir.ImageType == ImageRect.ImageTypes.Illust) &&
                            (toolbarBD.actSettings.CacheImage) && (ir.UniqueID != -1) &&
                            (toolbarBD.dicImageCashe.ContainsKey(KeyString)))
                        {
                            toolbarBD.RemoveImageCacheInfo(ir);
                            ir.UniqueID = -1;
                        }
                        toolbarBD.LoadImageFromFile(ir, false);
                        ir.BackColor = myBackClr;
                        ir.BackColorIndex = toIndex;
                        if (ir.ImageType == ImageRect.ImageTypes.Image)
                            toolbarBD.SetAllImageSelectionLB();
                        toolbarBD.ImageFileRemove.IsEnabled = (ir.FileName == "") ? false : true;
                        if (toolbarBD.selectedImage != null && ir.Name == toolbarBD.selectedImage.Name)
                        {
                            ir.IsSelected = ((ImageRect)toolbarBD.selectedImage).IsSelected;
                            toolbarBD.selectedImage = ir;
                            toolbarBD.SetImageAttrToScreen(ir);
                        }
                    }
                    // Text copies rebuild their attribute and line lists, and the selected text
                    // reference moves to the copy; a reset of the selected item follows the loop.
                    if (o is TextArea)
                    {
                        TextArea ta = (TextArea)fe;
                        ta.listFT.Clear();
                        ta.StringToAttrList();
                        ta.setTextList();
                        if (toolbarBD.selectedTA != null && toolbarBD.selectedTA.Name == ta.Name)
                            toolbarBD.selectedTA = ta;
                        ta.InvalidateLayout = true;
                        IsReAttrStartEnd = true;
                    }
                    fe.InvalidateVisual();
                    if (o is ImageRect)
                        toolbarBD.WaitDrawFinishAndRemakePageThumb();
                    // Uid is set to the current time in the toolbar's item format.
                    fe.Uid = DateTime.Now.ToString(ToolbarBD.ITEM_UID_DATE_FORMAT);
                }
            }
            // データ上のグループ帰属を置き換えた図形で更新
            if (NowGrpInfo != null)
            {
                // The bounds start at 9999 for the minimums and 0 for the maximums and are widened
                // by each member; the group rectangle is replaced by one of the new size. Example:
                // members spanning x 10–60 and y 20–90 give a 50 by 70 rectangle at (10, 20).
                double minX = 9999;
                double minY = 9999;
                double maxX = 0;
                double maxY = 0;
                for (int cnt = 0; cnt < NowGrpInfo.list.Count; cnt++)
                    toolbarBD.GetMinMaxXYforItem(NowGrpInfo.list[cnt], ref minX, ref minY, ref maxX, ref maxY);
                toolbarBD.CanvasAreaX.Children.Remove((UIElement)NowGrpInfo.selectRect);
                NowGrpInfo.selectRect = toolbarBD.AddRectGroup(minX, minY, maxX - minX, maxY - minY,
                                NowGrpInfo.strGroupName, false);
                toolbarBD.SetAndApearSelectedGroup(NowGrpInfo);
            }
            // Moved images get SetOwnDummyColor only after all swaps and the group update are
            // done.
            if (data.Reason == UndoManager.UndoReason.MOVE_ITEM && ChgImages.Count > 0)
            {
                for (int cnt1 = 0; cnt1 < ChgImages.Count; cnt1++)
                {
                    ImageRect ir = ChgImages[cnt1];
                    ir.SetOwnDummyColor();
                }
            }
            // If handles are shown, they are rebuilt from the first entry of the handle list.
            if (toolbarBD.handleList.Count > 0)
                toolbarBD.ReCreateHandleChips(toolbarBD.handleList[0]);

            if (IsReAttrStartEnd)
            {
                toolbarBD.resetSelectedItem();
            }
        }

        /// <summary>
        /// Undo実行可否を取得
        /// </summary>
        /// <returns></returns>
        public bool IsAvailableUndo()
        {
            return CanUndo;
        }

        /// <summary>
        /// Redo実行可否を取得
        /// </summary>
        /// <returns></returns>
        public bool IsAvailableRedo()
        {
            return CanRedo;
        }

        /// <summary>
        /// Copies each entry with CopyData into a new array of the same length; Datas and every
        /// entry must be non-null, as both are dereferenced.
        /// </summary>
        private object[] CopyDataArray(object[] Datas)
        {
            object[] copies = new object[Datas.Length];
            for (int i = 0; i < Datas.Length; i++)
                copies[i] = CopyData(Datas[i]);
            return copies;
        }

        /// <summary>
        /// 引数で指定したオブジェクトからコピーを生成して、そのオブジェクトを返す
        /// 引数のオブジェクトに対する全ての変更に対して有効なオブジェクトを作る。
        /// </summary>
        /// <param name="Source"></param>
        /// <returns></returns>
        private object CopyData(object Source)
        {
            // Matches exact runtime types only. Shapes, images, paths and text areas are
            // deep-copied through the toolbar; the Undo* record types are kept by reference, so
            // changing such a record after it is recorded changes the history. Any other type
            // leaves copy null.
            Type type = Source.GetType();
            object copy = null;

            if (type == typeof(MShape))
                copy = toolbarBD.DeepCopy(Source);
            else if (type == typeof(ImageRect))
                copy = toolbarBD.DeepCopyImage((ImageRect)Source);
            else if (type == typeof(System.Windows.Shapes.Path))
                copy = toolbarBD.DeepCopyPath((System.Windows.Shapes.Path)Source);
            else if (type == typeof(TextArea))
            {
                ((TextArea)Source).AttrListToString();
                // The attribute list is written back to its string before copying, so the copy
                // carries the current attributes; the text is then copied separately.
                copy = toolbarBD.DeepCopy(Source);
                ((TextArea)copy).Text = String.Copy(((TextArea)Source).Text);
            }
            else if (type == typeof(UndoBackColor) || type == typeof(UndoBackIllust) || 
                type == typeof(UndoFrameDesign) || type == typeof(UndoTemplateChg) ||
                type == typeof(UndoDeletePage) || type == typeof(UndoTextUpdate) ||
                type == typeof(UndoTextAttr) || type == typeof(UndoInsertPage) ||
                type == typeof(UndoImageAttr))
                copy = Source;
            // A group index that is set is copied onto the copy.
            if (Source is ItemExtendProperty && ((ItemExtendProperty)Source).GroupIndex != -1)
                ((ItemExtendProperty)copy).GroupIndex = ((ItemExtendProperty)Source).GroupIndex;
            return copy;
        }

        /// <summary>
        /// 生成したオブジェクトにイベントを登録する
        /// </summary>
        /// <param name="item"></param>
        /// <param name="OnlyEvent"></param>
        private void RegisterEventAndETC(object item, bool OnlyEvent)
        {
            ((FrameworkElement)item).Uid = DateTime.Now.ToString(ToolbarBD.ITEM_UID_DATE_FORMAT);
            // Every item gets a fresh time-based Uid before its type-specific setup.
            Type type = item.GetType();
            if (type == typeof(MShape))
            {
                ((MShape)item).toolbarBD = toolbarBD;
                toolbarBD.AddMouseEventHandler4ShapeItem((System.Windows.Shapes.Shape)item);
            }
            else if (type == typeof(ImageRect))
            {
                ImageRect im = (ImageRect)item;
                // Files are read only when a name is set and the file exists. Photos are loaded
                // only when OnlyEvent is false; illustrations are always reloaded, after any
                // cached entry for their UniqueID is cleared.
                if (im.FileName != "" && File.Exists(im.FileName))
                {
                    if (im.ImageType == ImageRect.ImageTypes.Image)
                    {
                        if (OnlyEvent == false)
                            toolbarBD.LoadImageFromFile(im, true);
                    }
                    else
                    {
                        if ((toolbarBD.actSettings.CacheImage) && (im.UniqueID != -1) &&
                            (toolbarBD.dicIllustCashe.ContainsKey(im.UniqueID)))
                        {
                            toolbarBD.dicIllustCashe[im.UniqueID] = null;
                            im.UniqueID = -1;
                        }
                        BitmapImage bi = toolbarBD.LoadIllustFileToBitmap(im.FileName);
                        im.Source = bi;
                    }
                }
                // Images are enabled, accept drops, and get the mouse handlers for their kind.
                im.IsEnabled = true;
                im.AllowDrop = true;
                if (im.ImageType == ImageRect.ImageTypes.Image)
                    toolbarBD.AddMouseEventHandler4ImageRect(im);
                else
                    toolbarBD.AddMouseEventHandler4IllustBox(im);
            }
            else if (type == typeof(TextArea))
            {
                // Text areas are linked to the toolbar and made focusable but not focus-ready, and
                // key input is marked finished. Their attribute and line lists are rebuilt before
                // handlers are added.
                TextArea ta = (TextArea)item;
                ta.myParent = toolbarBD;
                ta.AllowDrop = true;
                ta.Focusable = true;
                ta.focusReady = false;
                ta.keyInFinish = true;
                ta.StringToAttrList();
                ta.setTextList();
                toolbarBD.AddMouseEventHandler4TextArea(ta);
            }
        }

        /// <summary>
        /// Undo/Redoで画像を再設定する際にファイルから読み直す
        /// </summary>
        /// <param name="image"></param>
        private void ReLoadBitmapImage(ImageRect image)
        {
            // The file is read fully into memory and closed before decoding, so the bitmap is
            // built from the byte copy; freezing then makes the bitmap read-only.
            FileStream fs = new FileStream(image.FileName, FileMode.Open, FileAccess.Read);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, (int)fs.Length);
            fs.Close();
            MemoryStream ms = new MemoryStream(bytes);
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            image.Source = bi;
        }

        /// <summary>
        /// Undo/Redo機能の情報をメニューのEnable状態に反映
        /// </summary>
        private void ReflectMenuEnableState()
        {
            // テンプレート編集モードのときはボタンエリアが違う
            if (toolbarBD.TemplateEditMode)
                toolbarBD.Menu_UnDo2.IsEnabled = CanUndo;
            else
                toolbarBD.Menu_UnDo.IsEnabled = CanUndo;
            // Template edit mode has its own undo and redo menu items, so the flags go to the
            // second set there.
            if (toolbarBD.TemplateEditMode)
                toolbarBD.Menu_ReDo2.IsEnabled = CanRedo;
            else
                toolbarBD.Menu_ReDo.IsEnabled = CanRedo;
        }

        /// <summary>
        /// Record passed on by UnDo's UPDATE branch; it is set just before the IMAGE_UNDO dialog is
        /// shown.
        /// </summary>
        public UndoData dataForUpdOnAfterExe = null;
    }
}
