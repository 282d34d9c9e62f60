/*
 * Applies a page-number box and its title box to the current page, its facing side and,
 * optionally, other pages. Every slot is recorded before and after in an UndoTextUpdate so
 * UndoPageNumbleOrTitleExecute can replay it. Both paths share one slot layout: pair k holds a
 * number at k and a title at k+1, slots 0-1 are the current canvas side and 2-3 the facing canvas
 * side, and an item whose name ends in 2 uses the pair two slots after its page's first pair. The
 * vertical ruler's down, move and up handlers capture the mouse, show a popup with the mm position
 * and a preview line, and add a copy of that line to CanvasAreaX, sharing GuidePosPopup,
 * GuideLabel and the preview lines with the horizontal ruler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        #region Event Process

        /// <summary>
        /// Replays a page-number apply from its UndoTextUpdate, using the before arrays (DefAttrs,
        /// TextContents, Attibutes) when ForReDO is false and the After arrays when true. The
        /// canvas boxes are restored first from slots 0-3. Then, for SelectedRange 1 or 2, the
        /// stored strings are written back into PageData lists. Only the last character of Names[0]
        /// and of each item name is parsed, so these suffixes are single digits.
        /// </summary>
        public void UndoPageNumbleOrTitleExecute(UndoTextUpdate undoText, bool ForReDO)
        {
            TextArea selectArea = null;
            // Names[0] is the box that was current at apply time; its last digit picks the side,
            // e.g. "PTEXT_TITLE2" gives 2 and a search for a name starting with "PTEXT_NUMBLE2".
            int pageNumber = int.Parse(undoText.Names[0].Substring(undoText.Names[0].Length - 1));
            foreach (var child in CanvasAreaX.Children)
            {
                if (child.GetType() != typeof(TextArea)) continue;
                TextArea text = (TextArea)child;

                // StartsWith matching: the first TextArea in child order whose name begins with
                // this prefix is taken.
                if (text.Name.StartsWith("PTEXT_NUMBLE" + pageNumber.ToString()))
                {
                    selectArea = text;
                    break;
                }
            }
            int SaveNumberFlag;
            TextArea aTextNumbleInCanvas, aTextTitleInCanvas;
            TextArea aOppositeTextNumbleInCanvas = null;
            TextArea aOppositeTextTitleInCanvas = null;
            // A flag of 1 makes the ...1 boxes the current side; any other digit makes the ...2
            // boxes current, and the facing side is always the other pair.
            SaveNumberFlag = int.Parse(selectArea.Name.Substring(selectArea.Name.Length - 1));

            aTextNumbleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_NUMBLE1" : "PTEXT_NUMBLE2");
            aTextTitleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_TITLE1" : "PTEXT_TITLE2");

            // The three strings are set before StringToAttrList and setTextList, which rebuild the
            // box's lists from them; swapping that order would rebuild from stale strings.
            aTextNumbleInCanvas.DefAttrib = !ForReDO ? undoText.DefAttrs[0] : undoText.AfterDefAttrs[0];
            aTextNumbleInCanvas.Text = !ForReDO ? undoText.TextContents[0] : undoText.AfterTexts[0];
            aTextNumbleInCanvas.Attrib = !ForReDO ? undoText.Attibutes[0] : undoText.AfterAttrs[0];

            aTextNumbleInCanvas.StringToAttrList();
            aTextNumbleInCanvas.setTextList();
            // Only a box that holds text has listFT emptied and its layout and visual invalidated
            // here.
            if (aTextNumbleInCanvas.Text.Length > 0)
            {
                aTextNumbleInCanvas.listFT.Clear();
                aTextNumbleInCanvas.InvalidateLayout = true;
                aTextNumbleInCanvas.InvalidateVisual();
            }

            aTextTitleInCanvas.DefAttrib = !ForReDO ? undoText.DefAttrs[1] : undoText.AfterDefAttrs[1];
            aTextTitleInCanvas.Text = !ForReDO ? undoText.TextContents[1] : undoText.AfterTexts[1];
            aTextTitleInCanvas.Attrib = !ForReDO ? undoText.Attibutes[1] : undoText.AfterAttrs[1];

            aTextTitleInCanvas.StringToAttrList();
            aTextTitleInCanvas.setTextList();
            if (aTextTitleInCanvas.Text.Length > 0)
            {
                aTextTitleInCanvas.listFT.Clear();
                aTextTitleInCanvas.InvalidateLayout = true;
                aTextTitleInCanvas.InvalidateVisual();
            }

            // Slots 2 and 3 are filled by the apply path only in a spread with a combo index other
            // than 0, which is what SelectedRange > 0 tests here.
            if (SpreadTwoPage && undoText.SelectedRange > 0)
            {
                aOppositeTextNumbleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_NUMBLE2" : "PTEXT_NUMBLE1");
                aOppositeTextTitleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_TITLE2" : "PTEXT_TITLE1");

                aOppositeTextNumbleInCanvas.DefAttrib = !ForReDO ? undoText.DefAttrs[2] : undoText.AfterDefAttrs[2];
                aOppositeTextNumbleInCanvas.Text = !ForReDO ? undoText.TextContents[2] : undoText.AfterTexts[2];
                aOppositeTextNumbleInCanvas.Attrib = !ForReDO ? undoText.Attibutes[2] : undoText.AfterAttrs[2];
                // Unlike the current side, the facing boxes are invalidated whether or not they
                // hold text, with listFT emptied before the lists are rebuilt.
                aOppositeTextNumbleInCanvas.listFT.Clear();
                aOppositeTextNumbleInCanvas.InvalidateLayout = true;
                aOppositeTextNumbleInCanvas.InvalidateVisual();
                aOppositeTextNumbleInCanvas.StringToAttrList();
                aOppositeTextNumbleInCanvas.setTextList();

                aOppositeTextTitleInCanvas.DefAttrib = !ForReDO ? undoText.DefAttrs[3] : undoText.AfterDefAttrs[3];
                aOppositeTextTitleInCanvas.Text = !ForReDO ? undoText.TextContents[3] : undoText.AfterTexts[3];
                aOppositeTextTitleInCanvas.Attrib = !ForReDO ? undoText.Attibutes[3] : undoText.AfterAttrs[3];
                aOppositeTextTitleInCanvas.listFT.Clear();
                aOppositeTextTitleInCanvas.InvalidateLayout = true;
                aOppositeTextTitleInCanvas.InvalidateVisual();
                aOppositeTextTitleInCanvas.StringToAttrList();
                aOppositeTextTitleInCanvas.setTextList();
            }

            // SelectedRange holds the combo index here; 0 changed only the current canvas side, so
            // no page data needs restoring.
            if (undoText.SelectedRange == 0) return;
            // Index 1 in a spread meant the facing side on the same canvas, which was already
            // restored above.
            if (undoText.SelectedRange == 1 && SpreadTwoPage == true) return;

            int undoIndex = 0;
            int startIndex;
            int endIndex;
            if (undoText.SelectedRange == 1)
            {
                // The facing page of a pair: an even index goes up one, an odd one down one, e.g.
                // 4 gives 5 and 7 gives 6.
                int oppositeIdx = CurrentPageIdx % 2 == 0 ? CurrentPageIdx + 1 : CurrentPageIdx - 1;
                startIndex = endIndex = oppositeIdx;
            }
            else
            {
                // Index 2 covered every page from index 2 to the last.
                startIndex = 2;
                endIndex = PageDatas.GetPageCount() - 1;
            }
            for (int i = startIndex; i <= endIndex; i++)
            {
                PageData pageData = PageDatas.GetPageData(i);
                if (pageData.IsEmptyPage == true) continue;
                // The current page's data is skipped because its canvas was restored above; in a
                // spread, the extra i++ plus the loop step also skips the partner index.
                if (i == CurrentPageIdx)
                {
                    if (SpreadTwoPage == true)
                        i++;
                    continue;
                }
                else
                {
                    // Finds the pair whose page index is i, checking only even slots since each
                    // pair starts with its number slot; the first match wins.
                    for (int k = 0; k < undoText.PageIndexes.Length; k += 2)
                    {
                        if (undoText.PageIndexes[k] == i)
                        {
                            undoIndex = k;
                            break;
                        }
                    }
                    // Every number and title item on the page gets the stored strings; number
                    // items read slot aUndoIndex and title items aUndoIndex + 1, and other items
                    // are left alone.
                    for (int aIndex = 0; aIndex < pageData.TextItemNameList.Count; aIndex++)
                    {
                        int aUndoIndex = undoIndex;
                        if (pageData.TextItemNameList[aIndex].StartsWith("PTEXT_NUMBLE"))
                        {
                            int aPageNumber = int.Parse(pageData.TextItemNameList[aIndex].Substring(pageData.TextItemNameList[aIndex].Length - 1));
                            // Items ending in 2 belong to the second side of a spread page and use
                            // the next pair, e.g. a pair at 4 means slots 6 and 7.
                            if (aPageNumber == 2) aUndoIndex = undoIndex + 2;
                            pageData.TextDataList[aIndex] = !ForReDO ? undoText.TextContents[aUndoIndex] : undoText.AfterTexts[aUndoIndex];
                            pageData.TextAttrList[aIndex] = !ForReDO ? undoText.Attibutes[aUndoIndex] : undoText.AfterAttrs[aUndoIndex];
                            pageData.TextDefAttrList[aIndex] = !ForReDO ? undoText.DefAttrs[aUndoIndex] : undoText.AfterDefAttrs[aUndoIndex];
                        }
                        else if (pageData.TextItemNameList[aIndex].StartsWith("PTEXT_TITLE"))
                        {
                            int aPageNumber = int.Parse(pageData.TextItemNameList[aIndex].Substring(pageData.TextItemNameList[aIndex].Length - 1));
                            if (aPageNumber == 2) aUndoIndex = undoIndex + 2;
                            pageData.TextDataList[aIndex] = !ForReDO ? undoText.TextContents[aUndoIndex + 1] : undoText.AfterTexts[aUndoIndex + 1];
                            pageData.TextAttrList[aIndex] = !ForReDO ? undoText.Attibutes[aUndoIndex + 1] : undoText.AfterAttrs[aUndoIndex + 1];
                            pageData.TextDefAttrList[aIndex] = !ForReDO ? undoText.DefAttrs[aUndoIndex + 1] : undoText.AfterDefAttrs[aUndoIndex + 1];
                        }

                    }
                    // Thumbnails are flagged for refresh in every case except the facing-page
                    // range while ViewSpreadTwoPage is on.
                    if (undoText.SelectedRange != 1 || ViewSpreadTwoPage == false)
                    {
                        Grid grid = PageDatas.GetThumbnailGrid(i);
                        this.SetPageThumbnailUpdateState(grid, true);
                    }
                    // A spread page covers two indexes, so its partner index is skipped.
                    if (pageData.SpreadTwoPage == true) i++;
                }
            }
            // When two single pages are viewed side by side, the current canvas is saved to page
            // data, then the facing canvas is redrawn and refitted so the restored data shows.
            if (ViewSpreadTwoPage == true && SpreadTwoPage == false)
            {
                SavePageContents(CurrentPageIdx);
                RedrawOpositeCanvasForViewSpread();
                ChangeJustFitCanvas(SpreadTwoPage, CurrentPageIdx);
            }
        }
        /// <summary>
        /// Commits the page-number edit. It snapshots the current side, optionally switches
        /// numbering to auto, and in a spread copies number and title to the facing side. It then
        /// writes them into other pages' data according to NumbleApplyRange and pushes one
        /// TEXT_UPDATE undo entry. An exception is passed to DispExceptionMessage, and if it occurs
        /// before AddToUndo no undo entry is added.
        /// </summary>
        private void NumbleApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All arrays below are sized alike, so one index addresses the same slot in each
                // of them.
                UndoTextUpdate aTextUpdata = new UndoTextUpdate();
                aTextUpdata.ForNumbleOrTitle = true;
                // This holds the number of slot pairs to allocate, not the combo index. Index 0
                // gives 1 pair, or 2 in a spread. Index 1 always gives 2. Index 2 gives page count
                // minus 1: one pair per page index from 2 onward plus the current page's pair, the
                // most needed being when the current page is index 0 or 1.
                int SelectedRange = 0;
                if (NumbleApplyRange.SelectedIndex == 0)
                    SelectedRange = SpreadTwoPage == true ? 2 : 1;
                else if (NumbleApplyRange.SelectedIndex == 1)
                    SelectedRange = SpreadTwoPage == true ? 2 : 2;      // 適用ボタンを押したときは2にしているので注意
                else
                    SelectedRange = PageDatas.GetPageCount() - 1;

                // Only the current box's name is stored; the undo path reads its last digit to
                // find the side.
                aTextUpdata.Names = new string[] { currentTA.Name };
                // Each pair holds a page-number slot and a title slot. For example, 10 pages with
                // "all" gives 9 pairs and 18 slots.
                aTextUpdata.PageIndexes = new int[SelectedRange * 2];
                aTextUpdata.TextContents = new string[SelectedRange * 2];
                aTextUpdata.Attibutes = new string[SelectedRange * 2];
                aTextUpdata.DefAttrs = new string[SelectedRange * 2];
                aTextUpdata.AfterTexts = new string[SelectedRange * 2];
                aTextUpdata.AfterAttrs = new string[SelectedRange * 2];
                aTextUpdata.AfterDefAttrs = new string[SelectedRange * 2];

                // Last digit of the current box's name: 1 picks the ...1 boxes, anything else the
                // ...2 boxes.
                int SaveNumberFlag = int.Parse(currentTA.Name.Substring(currentTA.Name.Length - 1));
                textInputFinish();
                TextArea aTextNumbleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_NUMBLE1" : "PTEXT_NUMBLE2");
                TextArea aTextTitleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_TITLE1" : "PTEXT_TITLE2");
                // AttrListToString and TextListToStringText rewrite Attrib and Text from the
                // boxes' lists, so the before snapshot taken next reads current strings.
                aTextNumbleInCanvas.AttrListToString();
                aTextNumbleInCanvas.TextListToStringText();
                aTextTitleInCanvas.AttrListToString();
                aTextTitleInCanvas.TextListToStringText();

                // Slots 0 and 1 receive the current side's number and title as they are before any
                // change.
                SaveTextToUndoTextByIndex(aTextUpdata, 0, CurrentPageIdx, aTextNumbleInCanvas);
                SaveTextToUndoTextByIndex(aTextUpdata, 1, CurrentPageIdx, aTextTitleInCanvas);
                // aTextNumbleInCanvas may be pointed at the facing box below; this keeps the
                // current box for the after snapshot of slot 0.
                TextArea aCurrentNumbleInCanvas = aTextNumbleInCanvas;

                if (AutoNumberingChk.IsChecked == true)
                {
                    // Sets TEXTATTR_CUSTOM_PG to false in the number box's default attributes;
                    // listFT is emptied only when TextDispTuning is on.
                    aTextNumbleInCanvas.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, false);
                    if (actSettings.TextDispTuning) aTextNumbleInCanvas.listFT.Clear();
                    aTextNumbleInCanvas.InvalidateLayout = true;
                    aTextNumbleInCanvas.InvalidateVisual();

                    if (SpreadTwoPage == true)
                    {
                        // aTextNumbleInCanvas now points to the opposite-side box. From here on,
                        // its attributes are what get copied to other pages.
                        aTextNumbleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_NUMBLE2" : "PTEXT_NUMBLE1");
                        aTextNumbleInCanvas.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, false);
                        if (actSettings.TextDispTuning) aTextNumbleInCanvas.listFT.Clear();
                        aTextNumbleInCanvas.InvalidateLayout = true;
                        aTextNumbleInCanvas.InvalidateVisual();
                    }

                    // For the facing page of a single-page layout, the same CUSTOM_PG change goes
                    // straight into that page's stored default attributes: each number item's
                    // string is parsed into a list, changed, and serialized back.
                    if (NumbleApplyRange.SelectedIndex == 1 && SpreadTwoPage == false)
                    {
                        PageData pd = PageDatas.GetPageData(CurrentPageIdx % 2 == 0 ? CurrentPageIdx + 1 : CurrentPageIdx - 1);
                        for (int i = 0; i < pd.TextDefAttrList.Count; i++)
                        {
                            if (!pd.TextItemNameList[i].StartsWith("PTEXT_NUMBLE")) continue;
                            List<TextArea.Attr> aAttrList = new List<TextArea.Attr>();
                            aAttrList = (List<TextArea.Attr>)TextArea.StringToAttrList(pd.TextDefAttrList[i], aAttrList);
                            TextArea.SetAttributePrimitive(aAttrList, TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, false);
                            pd.TextDefAttrList[i] = TextArea.AttrListToString(aAttrList);

                        }
                    }
                }
                // The after snapshot for slot 0 uses aCurrentNumbleInCanvas, so it records the
                // current side even when aTextNumbleInCanvas now names the facing box.
                SaveTextToUndoTextByIndex4After(aTextUpdata, 0, CurrentPageIdx, aCurrentNumbleInCanvas);
                SaveTextToUndoTextByIndex4After(aTextUpdata, 1, CurrentPageIdx, aTextTitleInCanvas);
                {
                    TextArea aOppositeTextNumbleInCanvas;
                    TextArea aOppositeTextTitleInCanvas;
                    // The facing side on the same canvas is updated only in a spread and only when
                    // the range is more than the current page.
                    if (SpreadTwoPage == true && NumbleApplyRange.SelectedIndex != 0)
                    {
                        aOppositeTextNumbleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_NUMBLE2" : "PTEXT_NUMBLE1");
                        aOppositeTextTitleInCanvas = (TextArea)GetObjectFromCanvasByName(SaveNumberFlag == 1 ? "PTEXT_TITLE2" : "PTEXT_TITLE1");

                        // Attrib is refreshed from the attribute lists so the before snapshot in
                        // slots 2 and 3 reads current attributes.
                        aOppositeTextNumbleInCanvas.AttrListToString();
                        aOppositeTextTitleInCanvas.AttrListToString();
                        SaveTextToUndoTextByIndex(aTextUpdata, 2, CurrentPageIdx, aOppositeTextNumbleInCanvas);
                        SaveTextToUndoTextByIndex(aTextUpdata, 3, CurrentPageIdx, aOppositeTextTitleInCanvas);

                        // The facing number takes the source box's attributes; its text is copied
                        // only when GetBooleanAttr returns a non-null CUSTOM_PG value, otherwise
                        // it keeps its own text.
                        aOppositeTextNumbleInCanvas.DefAttrib = string.Copy(aTextNumbleInCanvas.DefAttrib);
                        aOppositeTextNumbleInCanvas.Attrib = string.Copy(aTextNumbleInCanvas.Attrib);
                        if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, aTextNumbleInCanvas.DefAttr) != null)
                        {
                            aOppositeTextNumbleInCanvas.Text = string.Copy(aTextNumbleInCanvas.Text);
                            aOppositeTextNumbleInCanvas.setTextList();
                        }
                        // The title always takes the source's attributes and text; TextList is
                        // emptied before setTextList rebuilds it from the copied text.
                        aOppositeTextTitleInCanvas.DefAttrib = string.Copy(aTextTitleInCanvas.DefAttrib);
                        aOppositeTextTitleInCanvas.Attrib = string.Copy(aTextTitleInCanvas.Attrib);
                        aOppositeTextTitleInCanvas.Text = string.Copy(aTextTitleInCanvas.Text);
                        aOppositeTextTitleInCanvas.TextList.Clear();
                        aOppositeTextTitleInCanvas.setTextList();

                        // Both boxes rebuild their attribute lists from the copied strings before
                        // they are redrawn.
                        aOppositeTextTitleInCanvas.StringToAttrList();
                        aOppositeTextNumbleInCanvas.StringToAttrList();
                        if (actSettings.TextDispTuning) aOppositeTextNumbleInCanvas.listFT.Clear();
                        aOppositeTextNumbleInCanvas.InvalidateLayout = true;
                        aOppositeTextNumbleInCanvas.InvalidateVisual();
                        if (actSettings.TextDispTuning) aOppositeTextTitleInCanvas.listFT.Clear();
                        aOppositeTextTitleInCanvas.InvalidateLayout = true;
                        aOppositeTextTitleInCanvas.InvalidateVisual();

                        // After values for slots 2 and 3 are read from the facing boxes once the
                        // copy is complete.
                        SaveTextToUndoTextByIndex4After(aTextUpdata, 2, CurrentPageIdx, aOppositeTextNumbleInCanvas);
                        SaveTextToUndoTextByIndex4After(aTextUpdata, 3, CurrentPageIdx, aOppositeTextTitleInCanvas);
                    }
                }
                int startIndex = 0;
                int endIndex = 0;
                // For combo index 0, start and end both stay 0, and the page loop below is
                // skipped.
                if (NumbleApplyRange.SelectedIndex == 1)
                {
                    int oppositeIdx = CurrentPageIdx % 2 == 0 ? CurrentPageIdx + 1 : CurrentPageIdx - 1;
                    endIndex = startIndex = oppositeIdx;

                }
                else if (NumbleApplyRange.SelectedIndex == 2)
                {
                    startIndex = 2;
                    endIndex = PageDatas.GetPageCount() - 1;
                }
                // Page data is written for range 2, and for range 1 only outside a spread, where
                // the facing page is separate data rather than the other half of the canvas.
                if (NumbleApplyRange.SelectedIndex == 2 || (NumbleApplyRange.SelectedIndex == 1 && SpreadTwoPage == false))
                {
                    // First free slot: slots 0-3 are taken in a spread, 0-1 otherwise.
                    int undoIndex = SpreadTwoPage == true ? 4 : 2;
                    for (int i = startIndex; i <= endIndex; i++)
                    {
                        // The current page takes no slots because the -= 2 cancels the += 2 at the
                        // bottom of the loop; in a spread its partner index is skipped too.
                        if (i == CurrentPageIdx)
                        {
                            if (SpreadTwoPage == true)
                            {
                                i++;
                            }
                            undoIndex -= 2;
                        }
                        else
                        {
                            PageData pd = PageDatas.GetPageData(i);
                            // Empty pages are left unchanged but still take a pair; continue
                            // bypasses the bottom += 2, so this one replaces it.
                            if (pd.IsEmptyPage == true) { undoIndex += 2; continue; }
                            // Writes the source number and title into every number and title item
                            // of the page, recording before and after strings at undoIndex, or at
                            // undoIndex + 2 for ...2 items.
                            ApplyTitleTextAttrToPageData(pd, aTextNumbleInCanvas, aTextTitleInCanvas,
                                                            aTextUpdata, i, undoIndex);

                            // Thumbnails are flagged for refresh only for the all-pages range.
                            if (pd.IsEmptyPage == false && NumbleApplyRange.SelectedIndex != 1)
                            {
                                Grid grid = PageDatas.GetThumbnailGrid(i);
                                this.SetPageThumbnailUpdateState(grid, true);
                            }

                            // A spread page uses two pairs, one per side, and its partner index is
                            // skipped. Trace for 10 single pages, current page 0: i = 2 uses slots
                            // 2-3, i = 3 uses 4-5, and so on up to i = 9 at 16-17, filling all 18
                            // slots.
                            if (pd.SpreadTwoPage == true) { i++; undoIndex += 2; }
                        }
                        undoIndex += 2;
                    }
                }
                BackToOriginalZoomSettings();
                // From here SelectedRange holds the combo index 0, 1 or 2, which
                // UndoPageNumbleOrTitleExecute reads, not the pair count used for sizing the
                // arrays.
                aTextUpdata.SelectedRange = NumbleApplyRange.SelectedIndex;
                // One undo entry covers the whole apply, tagged with the current page index.
                AddToUndo(new object[] { aTextUpdata }, UndoManager.DataTypes.TEXT_UPDATE, CurrentPageIdx, -1);
                // This is the same side-by-side refresh as at the end of the undo path, so the
                // updated page data shows on the facing canvas.
                if (ViewSpreadTwoPage == true && SpreadTwoPage == false)
                {
                    SavePageContents(CurrentPageIdx);
                    RedrawOpositeCanvasForViewSpread();
                    ChangeJustFitCanvas(SpreadTwoPage, CurrentPageIdx);
                }
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "NumbleApplyButton_Click", "");
            }

        }

        /// <summary>
        /// Fills the before half of one slot: the page index, plus default attributes, text and
        /// attributes as new string instances via string.Copy, which throws on a null argument.
        /// </summary>
        private void SaveTextToUndoTextByIndex(UndoTextUpdate undoText, int index, int PageIndex, TextArea text)
        {   // 値をundoTextにセットする
            undoText.PageIndexes[index] = PageIndex;
            undoText.DefAttrs[index] = string.Copy(text.DefAttrib);
            undoText.TextContents[index] = string.Copy(text.Text);
            undoText.Attibutes[index] = string.Copy(text.Attrib);
        }

        /// <summary>
        /// Fills the After arrays the same way; PageIndexes is shared by both halves and gets the
        /// same value again.
        /// </summary>
        private void SaveTextToUndoTextByIndex4After(UndoTextUpdate undoText, int index, int PageIndex, TextArea text)
        {   // 値をundoTextにセットする
            undoText.PageIndexes[index] = PageIndex;
            undoText.AfterDefAttrs[index] = string.Copy(text.DefAttrib);
            undoText.AfterTexts[index] = string.Copy(text.Text);
            undoText.AfterAttrs[index] = string.Copy(text.Attrib);
        }
        /// <summary>
        /// For each number or title item of the page, records its before strings, overwrites them
        /// with the source box's values, then records the after strings. The slot pair used is
        /// chosen by undoIndex and the item's last digit. Other items are left untouched.
        /// </summary>
        private void ApplyTitleTextAttrToPageData(PageData page, TextArea textNumble, TextArea textTitle,
                                                     UndoTextUpdate undoText, int PageIndex, int undoIndex)
        {   //　指定したPageDataにtextNumble, textTitleを適応する
            for (int i = 0; i < page.TextItemNameList.Count; i++)
            {
                int aUndoIndex = undoIndex;
                if (page.TextItemNameList[i].StartsWith("PTEXT_NUMBLE"))
                {
                    int aPageNumber = int.Parse(page.TextItemNameList[i].Substring(page.TextItemNameList[i].Length - 1));
                    if (aPageNumber == 2) aUndoIndex = undoIndex + 2;
                    undoText.Attibutes[aUndoIndex] = string.Copy(page.TextAttrList[i]);
                    undoText.DefAttrs[aUndoIndex] = string.Copy(page.TextDefAttrList[i]);
                    undoText.PageIndexes[aUndoIndex] = PageIndex;
                    undoText.TextContents[aUndoIndex] = string.Copy(page.TextDataList[i]);
                    // Number attributes always come from textNumble.
                    page.TextDefAttrList[i] = string.Copy(textNumble.DefAttrib);
                    page.TextAttrList[i] = string.Copy(textNumble.Attrib);
                    if (!(page.TextDataList.Count > i)) page.TextDataList.Add("");
                    // Number text is copied only when textNumble's DefAttr holds a CUSTOM_PG
                    // value; otherwise the page keeps its own number text.
                    if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, textNumble.DefAttr) != null) page.TextDataList[i] = string.Copy(textNumble.Text);
                    undoText.AfterAttrs[aUndoIndex] = string.Copy(page.TextAttrList[i]);
                    undoText.AfterDefAttrs[aUndoIndex] = string.Copy(page.TextDefAttrList[i]);
                    undoText.PageIndexes[aUndoIndex] = PageIndex;
                    undoText.AfterTexts[aUndoIndex] = string.Copy(page.TextDataList[i]);
                }
                else if (page.TextItemNameList[i].StartsWith("PTEXT_TITLE"))
                {
                    int aPageNumber = int.Parse(page.TextItemNameList[i].Substring(page.TextItemNameList[i].Length - 1));
                    if (aPageNumber == 2) aUndoIndex = undoIndex + 2;
                    undoText.Attibutes[aUndoIndex + 1] = string.Copy(page.TextAttrList[i]);
                    undoText.DefAttrs[aUndoIndex + 1] = string.Copy(page.TextDefAttrList[i]);
                    undoText.PageIndexes[aUndoIndex + 1] = PageIndex;
                    undoText.TextContents[aUndoIndex + 1] = string.Copy(page.TextDataList[i]);
                    page.TextDefAttrList[i] = string.Copy(textTitle.DefAttrib);
                    page.TextAttrList[i] = string.Copy(textTitle.Attrib);
                    if (!(page.TextDataList.Count > i)) page.TextDataList.Add("");
                    // Title text is always replaced, unlike number text.
                    page.TextDataList[i] = string.Copy(textTitle.Text);
                    undoText.AfterAttrs[aUndoIndex + 1] = string.Copy(page.TextAttrList[i]);
                    undoText.AfterDefAttrs[aUndoIndex + 1] = string.Copy(page.TextDefAttrList[i]);
                    undoText.PageIndexes[aUndoIndex + 1] = PageIndex;
                    undoText.AfterTexts[aUndoIndex + 1] = string.Copy(page.TextDataList[i]);

                }
            }
        }

        /// <summary>
        /// Abandons the page-number edit: ends text input and restores zoom without recording undo
        /// or touching page data.
        /// </summary>
        private void NumbleCancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textInputFinish();
                BackToOriginalZoomSettings();
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "NumbleCancelButton_Click", "");
            }
        }


        #region ■定規エリアのMouse関連
        void CreateXYCoordWindow()
        {
            if (xyCoordWin != null)
            {
                return;
            }
        }

        private void xyCoordWin_MouseUp(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (xyCoordWin != null) xyCoordWin.Close();
        }

        /// <summary>
        /// Clearing the field lets later null checks, such as the one in CreateXYCoordWindow, treat
        /// the window as gone.
        /// </summary>
        private void xyCoordWin_Closed(object sender, EventArgs e)
        {
            xyCoordWin = null;
        }

        #region マウスポジションポップアップ
        /// <summary>
        /// Builds an already open popup: a white grid with a 10-unit margin and drop shadow,
        /// holding a black StackPanel with one bold white label. The label is returned through ref
        /// so callers can update its Content while dragging. Placement starts as Mouse, and the
        /// ruler handlers here switch it to Relative.
        /// </summary>
        private Popup CreateGeneralPopup(ref Label label)
        {
            // create Popup
            Popup popup = new Popup();
            // Disabled and not focusable, so the popup takes no input and no keyboard focus.
            popup.IsEnabled = false;
            popup.Focusable = false;
            popup.AllowsTransparency = true;

            // create border around popup for looks
            Grid grid = new Grid();
            grid.Background = new SolidColorBrush(Colors.White);
            grid.Margin = new Thickness(10);
            grid.Effect = new DropShadowEffect
            {
                BlurRadius = 15,
                Direction = -90,
                RenderingBias = RenderingBias.Quality,
                ShadowDepth = 2
            };

            // create panel to hold units and labels
            StackPanel panel = new StackPanel();
            panel.Background = new SolidColorBrush(Colors.Black);
            grid.Children.Add(panel);


            // label 
            label = new Label();
            label.Foreground = new SolidColorBrush(Colors.White);
            label.FontWeight = FontWeights.Bold;
            panel.Children.Add(label);

            popup.Child = grid;
            popup.IsOpen = true;
            popup.Placement = PlacementMode.Mouse;
            return popup;
        }        
        #endregion


        /// <summary>
        /// Horizontal-ruler drag. While the left button is down and the pointer is below
        /// CanvasBase's top edge, it shows a popup with the Y position in mm and a horizontal
        /// preview line. Moving back above that edge closes the popup.
        /// </summary>
        private void CanvasAreaH_MouseMove(object sender, MouseEventArgs e)
        {   // 横定規のマウスmove
            try
            {   // CanvasAreaHがShowの時点でマウスの左ボタンが押されたら移動してもMoveイベントが出ないから、それを避けるために左ボタン状態をチェックする
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (e.GetPosition(CanvasBase).Y > 0)
                    {
                        if (CanvasAreaH.Cursor != System.Windows.Input.Cursors.Arrow)
                            CanvasAreaH.Cursor = System.Windows.Input.Cursors.Arrow;

                        Point curPos = e.GetPosition(CanvasBase);
                        // The popup is created once per drag; GuideBasePos keeps the screen point
                        // where it first appeared.
                        if (GuidePosPopup == null)
                        {
                            GuidePosPopup = CreateGeneralPopup(ref GuideLabel);
                            GuidePosPopup.Placement = PlacementMode.Relative;
                            GuidePosPopup.PlacementTarget = this.CanvasBase;
                            GuideBasePos = CanvasBase.PointToScreen(curPos);
                            GuideHorzLine.GuideLine = true;
                            GuideHorzLine.Visibility = Visibility.Visible;
                            GuideHorzLine.toolbarBD = this;
                        }

                        Point p = e.GetPosition(CanvasAreaX);
                        double Y_axis = p.Y;
                        // GetJuxtaPosition takes Y_axis by ref and may change it; the label and
                        // both lines use whatever value it leaves.
                        double juxtaedPos = GetJuxtaPosition(ref Y_axis);

                        // DotToMM turns the canvas coordinate into millimetres, shown with two
                        // decimals through GetZeroSuppressedNum.
                        GuideLabel.Content = String.Format("{0} mm", GetZeroSuppressedNum(DotToMM(Y_axis).ToString("F2")));
                        // Offsets are relative to CanvasBase: 42 right of and 20 below the
                        // pointer.
                        GuidePosPopup.HorizontalOffset = curPos.X + 42;
                        GuidePosPopup.VerticalOffset = curPos.Y + 20;

                        // GuideHorzLine is the long 3000-wide preview used while the pointer is
                        // outside the page area.
                        GuideHorzLine.X1 = 0; GuideHorzLine.X2 = 3000;
                        GuideHorzLine.Y1 = GuideHorzLine.Y2 = Y_axis;

                        
                        // Inside CanvasAreaX's height, the preview switches to GuideHorzLine1, cut
                        // to the canvas width, and the long line is hidden; outside it, the long
                        // line shows instead.
                        if (p.Y >= 0 && p.Y < CanvasAreaX.Height)
                        {
                            if (GuideHorzLine1.Visibility != Visibility.Visible)
                                GuideHorzLine1.Visibility = Visibility.Visible;
                            GuideHorzLine1.X1 = 0; GuideHorzLine1.X2 = CanvasAreaX.Width;
                            GuideHorzLine1.Y1 = GuideHorzLine1.Y2 = Y_axis;
                            GuideHorzLine1.GuideLine = true;
                            GuideHorzLine1.toolbarBD = this;
                            GuideHorzLine1.InvalidateVisual();

                            if (GuideHorzLine.Visibility == Visibility.Visible) GuideHorzLine.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            if (GuideHorzLine1.Visibility == Visibility.Visible) GuideHorzLine1.Visibility = Visibility.Hidden;
                            if (GuideHorzLine.Visibility != Visibility.Visible)
                                GuideHorzLine.Visibility = Visibility.Visible;
                            GuideHorzLine.GuideLine = true;
                            GuideHorzLine.toolbarBD = this;
                            GuideHorzLine.InvalidateVisual();
                        }
                    }
                    else   // 左ボタンは押しているけど、ガイド範囲外に出た場合の処理を行う
                    {
                        // The popup is removed once and the field set to null, so moving back
                        // inside starts a new popup; the ScrollNS cursor returns only while the
                        // pointer is still over the ruler.
                        if (GuidePosPopup != null)
                        {
                            if (GuideHorzLine.Visibility == Visibility.Visible) GuideHorzLine.Visibility = Visibility.Hidden;
                            GuidePosPopup.IsOpen = false;
                            GuidePosPopup = null;
                            if ((CanvasAreaH.Cursor != System.Windows.Input.Cursors.ScrollNS) && MouseIsInCanvasAreaH) CanvasAreaH.Cursor = System.Windows.Input.Cursors.ScrollNS;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "CanvasAreaH_MouseMove", "");
            }
        }
        private void ScrollViewDbg_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }
        /// <summary>
        /// Both rulers are redrawn on scroll, but only once CanvasAreaH holds more than three
        /// children.
        /// </summary>
        private void ScrollView_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (CanvasAreaH.Children.Count > 3)
            {
                DrawMyHorzGauge();
                DrawMyVertGauge();
            }
        }
        #endregion
        #region ■定規エリアのMouse関連 定規垂直
        /// <summary>
        /// Draws the vertical ruler and wires the mouse handlers that create vertical guide lines
        /// by dragging.
        /// </summary>
        private void CanvasAreaV_Loaded(object sender, RoutedEventArgs e)
        {
            DrawMyVertGauge();

            // ガイド線をドラッグ＆ドロップで作成
            CanvasAreaV.MouseLeftButtonDown += CanvasAreaV_MouseLeftButtonDown;
            CanvasAreaV.MouseMove += new MouseEventHandler(CanvasAreaV_MouseMove);
            CanvasAreaV.MouseUp += CanvasAreaV_MouseUp;
        }
        /// <summary>
        /// In side-by-side view outside template edit mode, a page that is not a spread refuses new
        /// guides with a warning. Otherwise MouseIsInCanvasAreaV is set and the ruler captures the
        /// mouse, so move and up events keep reaching it after the pointer leaves the ruler.
        /// </summary>
        private void CanvasAreaV_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TemplateEditMode == false && ViewSpreadTwoPage == true)
            {
                PageData data = PageDatas.GetPageData(CurrentPageIdx);
                if (data.SpreadTwoPage == false)
                {
                    MessageBox2.ShowOK("見開きページビューではガイドラインを作成できません。", "ガイドライン作成エラー", "確認(_O)", MessageBoxImage.Warning);
                    return;
                }
            }
            MouseIsInCanvasAreaV = true;
            this.CanvasAreaV.CaptureMouse();
        }
        /// <summary>
        /// Vertical-ruler drag. It follows the horizontal handler but tracks X, so the label shows
        /// the X position and the preview is a vertical line.
        /// </summary>
        private void CanvasAreaV_MouseMove(object sender, MouseEventArgs e)
        {   // 縦定規のマウスmove
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {   // CanvasAreaVがShowの時点で左ボタンがすでにUsされていたらMoveイベントは出ない、それを避けるためにボタン状態をチェックする
                    if (e.GetPosition(CanvasBase).Y > 0)
                    {
                        if (CanvasAreaV.Cursor != System.Windows.Input.Cursors.Arrow)
                            CanvasAreaV.Cursor = System.Windows.Input.Cursors.Arrow;

                        Point curPos = e.GetPosition(CanvasBase);
                        if (GuidePosPopup == null)
                        {
                            GuidePosPopup = CreateGeneralPopup(ref GuideLabel);
                            GuidePosPopup.Placement = PlacementMode.Relative;
                            GuidePosPopup.PlacementTarget = this.CanvasBase;
                            GuideBasePos = CanvasBase.PointToScreen(curPos);
                            GuideHorzLine.Visibility = Visibility.Visible;
                        }

                        Point p = e.GetPosition(CanvasAreaX);
                        double X_axis = p.X;
                        // As on the horizontal ruler, X_axis may be adjusted by GetJuxtaPosition
                        // through ref before it is shown and used.
                        double juxtaedPos = GetJuxtaPosition(ref X_axis);

                        GuideLabel.Content = String.Format("{0} mm", GetZeroSuppressedNum(DotToMM(X_axis).ToString("F2")));
                        GuidePosPopup.HorizontalOffset = curPos.X + 42;
                        GuidePosPopup.VerticalOffset = curPos.Y + 20;

                        // GuideVertLine is the 3000-tall preview used outside the page; within the
                        // canvas width, GuideVertLine1, cut to the canvas height, replaces it.
                        GuideVertLine.Y1 = 0; GuideVertLine.Y2 = 3000;
                        GuideVertLine.X1 = GuideVertLine.X2 = X_axis;

                        if (p.X >= 0 && p.X < CanvasAreaX.Width)
                        {
                            if (GuideVertLine1.Visibility != Visibility.Visible)
                                GuideVertLine1.Visibility = Visibility.Visible;

                            GuideVertLine1.Y1 = 0; GuideVertLine1.Y2 = CanvasAreaX.Height;
                            GuideVertLine1.X1 = GuideVertLine1.X2 = X_axis;
                            GuideVertLine1.GuideLine = true;
                            GuideVertLine1.toolbarBD = this;
                            GuideVertLine1.InvalidateVisual();

                            if (GuideVertLine.Visibility == Visibility.Visible) GuideVertLine.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            if (GuideVertLine1.Visibility == Visibility.Visible) GuideVertLine1.Visibility = Visibility.Hidden;
                            if (GuideVertLine.Visibility != Visibility.Visible)
                                GuideVertLine.Visibility = Visibility.Visible;
                            GuideVertLine.GuideLine = true;
                            GuideVertLine.toolbarBD = this;
                            GuideVertLine.InvalidateVisual();
                        }
                    }
                    else   // 左ボタンは押しているけど、ガイド範囲外に出た場合の処理を行う
                    {
                        if (GuidePosPopup != null)
                        {
                            if (GuideVertLine.Visibility == Visibility.Visible) GuideVertLine.Visibility = Visibility.Hidden;
                            GuidePosPopup.IsOpen = false;
                            GuidePosPopup = null;
                            if ((CanvasAreaV.Cursor != System.Windows.Input.Cursors.ScrollNS) && MouseIsInCanvasAreaV) CanvasAreaV.Cursor = System.Windows.Input.Cursors.ScrollNS;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "CanvasAreaV_MouseMove", "");
            }
        }
        /// <summary>
        /// Ends the drag: releases capture, closes the popup and hides both previews. If the
        /// pointer is within CanvasAreaX's width, it adds a permanent guide line; a drop outside
        /// adds nothing.
        /// </summary>
        private void CanvasAreaV_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                CanvasAreaV.ReleaseMouseCapture();
                if (GuidePosPopup != null)
                {
                    GuidePosPopup.IsOpen = false;
                    GuidePosPopup = null;
                }

                if (GuideVertLine.Visibility == Visibility.Visible) GuideVertLine.Visibility = Visibility.Hidden;
                if (GuideVertLine1.Visibility == Visibility.Visible) GuideVertLine1.Visibility = Visibility.Hidden;

                Point p = e.GetPosition(CanvasAreaX);
                if (p.X >= 0 && p.X < CanvasAreaX.Width)
                {
                    // The new guide is a deep copy of GuideVertLine1, so it keeps the last X
                    // position set while moving.
                    MShape resultLine = (MShape)DeepCopy(GuideVertLine1);
                    // Counters are pre-incremented, so with GuideLineCount at 0 the name is
                    // GUIDE_LINE_PREFIX followed by 1; custom templates use the separate user
                    // prefix and counter.
                    resultLine.Name = UseCustomTemplate ? (GUIDE_LINE_USR_PREFIX + (++GuideUsrLineCount)) : (GUIDE_LINE_PREFIX + (++GuideLineCount));
                    // The guide sits on the LAYER_GRID_FORE z layer and gets a tooltip giving its
                    // X position in mm.
                    Panel.SetZIndex(resultLine, LAYER_GRID_FORE);
                    resultLine.Visibility = Visibility.Visible;
                    resultLine.ToolTip = String.Format("ガイド(縦) {0} mm", GetZeroSuppressedNum(DotToMM(resultLine.X1).ToString("F2")));
                    AddMouseEvent4GuideLineV(resultLine);
                    CanvasAreaX.Children.Add(resultLine);
                }
            }
            catch (Exception err)
            {
                DispExceptionMessage(err, null, "CanvasAreaV_MouseUp", "");
            }
        }
        /// <summary>
        /// Hooks right-click, hover and left-drag handlers to a vertical guide line; each call adds
        /// another full set of handlers, so it should run once per line.
        /// </summary>
        public void AddMouseEvent4GuideLineV(MShape line)
        {
            line.MouseRightButtonDown += new MouseButtonEventHandler(GuideLine_MouseRDown);
            line.MouseEnter += new MouseEventHandler(GuideLineV_MouseEnter);
            line.MouseLeave += new MouseEventHandler(GuideLineV_MouseLeave);
            line.MouseLeftButtonDown += new MouseButtonEventHandler(GuideLineV_MouseLDown);
            line.MouseLeftButtonUp += new MouseButtonEventHandler(GuideLineV_MouseLUp);
            line.MouseMove += new MouseEventHandler(GuideLineV_MouseMove);
        }
        /// <summary>
        /// Forwards to the three-argument overload, passing null as the extra MouseEventArgs.
        /// </summary>
        private void GuideLineV_MouseLDown(object sender, MouseButtonEventArgs e)
        {
            GuideLineV_MouseLDown(sender, e, (MouseEventArgs)null);
        }
        #endregion
        #endregion
    }
}
