/*
 * Keeps a book's list of per-page data in step with the page-thumbnail strip of the owning
 * ToolbarBD. In that strip, PagePanel holds one grid per block of four page slots, and each grid's
 * horizontal StackPanel holds one entry per single page or per two-page spread. AddPage builds new
 * PageData from the current page's template, background and attributes, inserts it into
 * PageDataList, draws it on the editing canvas, saves it and adds its thumbnail. It then calls
 * ReMakePageThumbnail to reflow entries into four-slot blocks and AdjustLastPage to pad or trim
 * the last block. DeletePage, ShiftPageThumbnailImage, ShiftPageLabel and ReNumberingPageLabel
 * move, remove and renumber entries so thumbnail names and labels match list positions. Because a
 * spread uses two list entries but only one thumbnail child, GetRealGridChildrenIndex and
 * GetThumbnailGrid convert page slots to child positions.
 */
namespace fit.BookDesigner
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using C1.WPF;

    /// <summary>
    /// 書籍の現在のデータをあつかうクラス
    /// </summary>
    public class BookPage
    {
        /// <summary>
        /// Owning editor window. AddPage, DeletePage and the thumbnail-layout methods reach
        /// PagePanel, the canvases, template reading and page loading through it without a null
        /// check, so it has to be assigned before any of them runs.
        /// </summary>
        public ToolbarBD toolbarBD = null;     // 親　テンプレート作りメインウィンドウ

        /// <summary>
        /// One entry per page slot, in book order. A two-page spread occupies two consecutive
        /// entries, and blank padding pages are default-constructed PageData. AdjustLastPage brings
        /// the count back to a multiple of four so it matches the four-slot thumbnail blocks.
        /// </summary>
        public List<PageData> PageDataList = new List<PageData>();    // 各ページの情報を格納する

        /// <summary>
        /// Set by AddPage, DeletePage, the plain list helpers, SetTouchFlag and by AdjustLastPage
        /// when it trims. It is reset only by ClearTouchFlag and reported by IsTouchData.
        /// </summary>
        private bool TouchFlag = false;     // 更新フラグ（保存なしで閉じる時にダイアログ出してるんだすけけど）

        /// <summary>
        /// Inserts straight into the list without creating or moving any thumbnail. PageIndex may
        /// equal the current count to append.
        /// </summary>
        public void AddPageData(int PageIndex, PageData data)
        {
            PageDataList.Insert(PageIndex, data);

            TouchFlag = true;
        }

        // 受け取ったPageDataと同じ印刷物属性のページをindex[CurrentPage]に挿入する
        // OnePage2TwoPage == true: CurrentPageが1ページで、印刷属性がdata.SpreadTwoPage==trueの場合、
        //                          data.SpreadTwoPage==falseに変更する。
        public void AddPage(int CurrentPage, int AddCount, PageData data, bool OnePage2TwoPage, PageData CurPage)
        {
            // Ordinary add from the current page: not insert mode, no target block grid, and no
            // prior-spread hint.
            AddPage(CurrentPage, AddCount, data, OnePage2TwoPage, false, CurPage, null, false);
        }
        /// <summary>
        /// Creates AddCount pages after the current page, together with their thumbnails. In insert
        /// mode, CurPageData replaces the looked-up page as the copy source and parentGridP4
        /// supplies the thumbnail block. Template text is not carried over in that mode, and
        /// BeforeIsSpread decides whether the insertion point skips one slot or two. Which of the
        /// three branches below runs depends on data.SpreadTwoPage and OnePage2TwoPage. All
        /// branches end in the shared AdjustLastPage, redraw and reload steps at the bottom.
        /// </summary>
        public void AddPage(int CurrentPage, int AddCount, PageData data, bool OnePage2TwoPage, bool ForInsertPage, PageData CurPageData,
                                Grid parentGridP4, bool BeforeIsSpread)
        {
            Grid unit4Grid;
            // The current page's thumbnail block is cached on toolbarBD. If none exists yet, an
            // empty block is created so the child lookups below have a panel to read.
            if (toolbarBD.PageUnit4Grid == null) toolbarBD.PageUnit4Grid = CreateUnit4Grid();
            unit4Grid = toolbarBD.PageUnit4Grid;
            StackPanel thumbnailPanel = (StackPanel)unit4Grid.Children[0];
            PageData CurPage = GetPageData(CurrentPage);
            PageData CurPageFirst = null;
            // Placing a single-page layout onto a spread works on the whole pair: the index is
            // rounded down to its even page, CurPage becomes that even page and CurPageFirst the
            // odd page after it. Example: CurrentPage 5 gives 4, CurPage = page 4, CurPageFirst =
            // page 5.
            if (!data.SpreadTwoPage & OnePage2TwoPage)
            {
                CurrentPage = CurrentPage / 2 * 2;
                CurPage = GetPageData(CurrentPage);
                CurPageFirst = GetPageData(CurrentPage + 1);
            }
            // Covers a spread layout with OnePage2TwoPage and an odd current page, selecting the
            // same even/odd pair while leaving CurrentPage itself unchanged.
            if (OnePage2TwoPage && CurrentPage % 2 == 1)
            {
                CurPage = GetPageData(CurrentPage / 2 * 2);
                CurPageFirst = GetPageData(CurrentPage / 2 * 2 + 1);
            }
            // In insert mode the caller's page, not the one at CurrentPage, is the source for
            // template text, colours, background illustration and attributes.
            if (ForInsertPage) CurPage = CurPageData;

            ///////////// データの挿入位置を調べる ///////////
            int i = CurrentPage;       // 挿入位置
            int PanelIndex = 0;
            int AddElementIndex = i;
            // PanelIndex is the position of the cached block in PagePanel; it stays 0 if the block
            // is not found there.
            for (int j = 0; j < toolbarBD.PagePanel.Children.Count; j++) if (toolbarBD.PagePanel.Children[j] == unit4Grid) { PanelIndex = j; break; }

            // インサートの時
            StackPanel thumb_panelP4 = null;
            if (!ForInsertPage) thumb_panelP4 = (StackPanel)toolbarBD.PageUnit4Grid.Children[0];
            else thumb_panelP4 = (StackPanel)parentGridP4.Children[0];
            // Converts the current page's slot (0 to 3) within its block into a child position,
            // since a spread entry fills two slots but is a single child.
            int NowPageThumbIndex = GetRealGridChildrenIndex(CurrentPage % 4, thumb_panelP4);

            bool FlagDoneRestochedPage = false;
            // Inserting while CurrentPageIdx sits on a block boundary (a multiple of four) targets
            // CurrentPageIdx itself and the first child of the block, and bypasses the advance
            // below.
            if (ForInsertPage && toolbarBD.CurrentPageIdx % 4 == 0)
            {   // ページ終わりにインサートする時
                FlagDoneRestochedPage = true;
                NowPageThumbIndex = 0;
                i = AddElementIndex = toolbarBD.CurrentPageIdx;
            }
            if (PageDataList.Count > 0 && !FlagDoneRestochedPage)
            {
                // Moves the insertion index past the current page: one slot for a single page, two
                // for a spread (only one when inserting at an odd index). When the current page is
                // in the last slot a single (3) or spread (2) can start in, the next block is
                // created if this is the end of the list, or taken from PagePanel otherwise.
                // Example: a single page at index 3 gives i = 4, the first slot of block 1.
                if (data.SpreadTwoPage == false && ForInsertPage == false ||
                    (ForInsertPage && BeforeIsSpread == false))     // 挿入するのが1ページ
                {
                    // 末の時は　帳を作る
                    if (i % 4 == 3) { if (i + 1 >= PageDataList.Count) unit4Grid = CreateUnit4Grid(); else if (toolbarBD.PagePanel.Children.Count > PanelIndex + 1) unit4Grid = (Grid)toolbarBD.PagePanel.Children[++PanelIndex]; }
                    //末の時は　ページデータを入れる区画を追加しながら進む
                    i++;
                    AddElementIndex++;
                }
                else         // 見開き
                {
                    // 末の時は　帳を作る
                    if (i % 4 == 2) { if (i + 2 >= PageDataList.Count) unit4Grid = CreateUnit4Grid(); else if (toolbarBD.PagePanel.Children.Count > PanelIndex + 2) unit4Grid = (Grid)toolbarBD.PagePanel.Children[++PanelIndex]; }
                    //末の時は　ページデータを入れる区画を追加しながら進む
                    if (ForInsertPage && i % 2 == 1)
                    {
                        i++;
                        AddElementIndex++;
                    }
                    else
                    {
                        i += 2;
                        AddElementIndex += 2;
                    }
                }
            }

            // From here the insertion point is fixed: block i / 4, and within it the child
            // position for slot i % 4. That block must already exist in PagePanel for the lookup
            // to succeed.
            PanelIndex = i / 4;
            Grid thumbPageGrid = (Grid)toolbarBD.PagePanel.Children[i / 4];
            StackPanel thumbPanel = (StackPanel)(thumbPageGrid.Children[0]);
            int IndexInsPanel = GetRealGridChildrenIndex(i % 4, thumbPanel);

            unit4Grid = (Grid)toolbarBD.PagePanel.Children[PanelIndex];
            thumbPanel = (StackPanel)(unit4Grid.Children[0]);

            // The page on screen is saved before the canvas is cleared and reused to render new
            // pages; insert mode does not perform this save.
            if (!ForInsertPage) toolbarBD.SavePageContents(toolbarBD.CurrentPageIdx);   // 表示しているページ内容保存
            bool FlagInsertLastEX = false;
            bool FlagExtractTemplateText = false;
            Canvas addCanvas = toolbarBD.CanvasAreaX;   // 画像読み込みで正しくCanvasが参照できない場合があるので独自にもつ

            List<string> PrevItemName = CurPage.DesignItemNames;
            List<string> PrevItemColor = CurPage.DesignItemColors;
            List<int> PrevItemOpacity = CurPage.DesignItemOpacities;

            // Branch 1: a single-page layout added as separate single pages, one per pass, with i
            // advancing so each new page follows the previous one.
            if (data.SpreadTwoPage == false && OnePage2TwoPage == false)
            {   // 従来の1ページを乗せる
                for (int j = 0; j < AddCount; j++, i++)
                {
                    PageData newPageData = new PageData(data.SpreadTwoPage, data.TemplateName);

                    // A new page always leaves this step with a BackColor string; the four-zero
                    // value is used only when the constructor left it null and no source colour
                    // replaces it below.
                    if (newPageData.BackColor == null) newPageData.BackColor = "0,0,0,0";

                    // 1ページなのにキャンバスが2つになっている場合、Area1に戻す
                    if (toolbarBD.ViewSpreadTwoPage && toolbarBD.PageThumbOpositeDir) toolbarBD.ChangeJustFitCanvas(false, i);
                    toolbarBD.AllClearItemAndETC();

                    toolbarBD.ToolbarGroup_PageOp.IsEnabled = true;

                    // Template layout is read when the template file exists or the source page
                    // carries template text. Outside insert mode, the text is copied onto the new
                    // page and the read gets CurrentPageIdx and that text; insert mode passes -1
                    // and null. CurPage is read here without a null check, so a source page has to
                    // exist.
                    if (File.Exists(newPageData.TemplateName) || CurPage.TemplateTextData != null)
                    {
                        // テンプレートファイルから新規ページにテキストテキストからの配置定義をコピー
                        if (!ForInsertPage && CurPage.TemplateTextData != null)
                        {
                            newPageData.TemplateTextData = string.Copy(CurPage.TemplateTextData);
                            FlagExtractTemplateText = true;
                        }
                        toolbarBD.fileMgr.ReadTemplateFile(newPageData.TemplateName, null, false, newPageData,
                            !ForInsertPage ? toolbarBD.CurrentPageIdx : -1, !ForInsertPage ? newPageData.TemplateTextData : null);
                    }
                    // The source's background colour, its background illustration (not for an
                    // empty source page) and its text and design attributes are copied onto the
                    // new page before it enters the list.
                    if (CurPage != null && CurPage.BackColor != null && CurPage.BackColor != "")
                    {
                        newPageData.BackColor = string.Copy(CurPage.BackColor);
                    }
                    if (CurPage != null && CurPage.BackIllust != null && !CurPage.IsEmptyPage)
                    {
                        CopyBackIllust(CurPage, ref newPageData, 0);
                    }
                    if (CurPage != null && !CurPage.IsEmptyPage)
                    {
                        CopyImageAndTextAttributes(CurPage, ref newPageData, i, ForInsertPage);
                    }

                    // The page enters the list before LoadPageContents so that index i resolves to
                    // it. An empty source page is drawn from the new page's own data; otherwise
                    // the source content is drawn, passing whether the two template names match.
                    PageDataList.Insert(i, newPageData);
                    if (CurPage.IsEmptyPage) toolbarBD.LoadPageContents(i, null, false, false, false, newPageData, false, true);
                    else toolbarBD.LoadPageContents(i, null, false, false, false, CurPage, CurPage.TemplateName == data.TemplateName, true);
                    toolbarBD.WaitForDrawingFinish();

                    Grid gridAdd = null;
                    // Normal adds put the thumbnail at the child position computed above. Insert
                    // mode puts it one after the current page's child, or at that child itself
                    // when inserting at a block boundary.
                    if (!ForInsertPage) gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, i, true, IndexInsPanel, false, false, false);
                    else gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, i, true, NowPageThumbIndex + (FlagDoneRestochedPage ? 0 : 1), false, false, false);
                    if (FlagExtractTemplateText) toolbarBD.WaitDrawFinishAndRemakePageThumb();

                    // Once drawing settles, the canvas becomes the thumbnail image and the new
                    // page is saved under index i, so the next pass can clear and reuse the
                    // canvas.
                    toolbarBD.PageThumbTextBold2ImageSource((Image)gridAdd.Children[0], toolbarBD.CanvasAreaX);

                    toolbarBD.SavePageContents(i);
                }

                // With a mirrored spread view, the canvas is fitted back to the page that was on
                // screen before the loop.
                if (toolbarBD.ViewSpreadTwoPage && toolbarBD.PageThumbOpositeDir) toolbarBD.ChangeJustFitCanvas(false, toolbarBD.CurrentPageIdx);
                ReMakePageThumbnail();      // サムネイルの並び順調整
                TouchFlag = true;

            } else if (data.SpreadTwoPage == false && OnePage2TwoPage == true)
            {   // 見開きで1ページに乗せていたのに、1ページを見開きに乗せる
                if (CurrentPage % 2 == 1) { i--; IndexInsPanel = i % 4; PanelIndex = i / 4; unit4Grid = (Grid)toolbarBD.PagePanel.Children[PanelIndex]; thumbPanel = (StackPanel)(unit4Grid.Children[0]); }
                // Branch 2: the pair is addressed from its even page, and NowPageThumbIndex and
                // IndexInsPanel are recomputed from the cached current block.
                CurrentPage = CurrentPage / 2 * 2;
                thumb_panelP4 = (StackPanel)toolbarBD.PageUnit4Grid.Children[0];
                NowPageThumbIndex = GetRealGridChildrenIndex(CurrentPage % 4, thumb_panelP4);
                IndexInsPanel = NowPageThumbIndex;

                PageData[] CurPages = new PageData[2];
                CurPages[0] = GetPageData(CurrentPage);
                CurPages[1] = GetPageData(CurrentPage + 1);

                // New pages start right after the pair, at i = CurrentPage + 2 and two child
                // positions further on. Example: CurrentPage 4 places the copies of pages 4 and 5
                // at 6 and 7.
                i = CurrentPage + 2;
                IndexInsPanel += 2;

                // Each pass makes two pages, with the extra j++ inside counting the second one, so
                // AddCount is rounded up to whole pairs: AddCount 1 or 2 gives one pair, and 3
                // gives two pairs. The first copy takes its template, colour and illustration from
                // the even page, the second from the odd page.
                for (int j = 0; j < AddCount; j++, i++, IndexInsPanel++)
                {

                    // ここから１つ目のページ
                    PageData newPageData = new PageData(CurPages[0].SpreadTwoPage, CurPages[0].TemplateName);

                    if (newPageData.BackColor == null) newPageData.BackColor = "0,0,0,0";

                    toolbarBD.ChangeJustFitCanvas(false, i);
                    toolbarBD.AllClearItemAndETC();

                    toolbarBD.ToolbarGroup_PageOp.IsEnabled = true;

                    if (File.Exists(newPageData.TemplateName) || CurPage.TemplateTextData != null)
                    {
                        // テンプレートファイルから新規ページにテキストテキストからの配置定義をコピー
                        if (!ForInsertPage && CurPage.TemplateTextData != null)
                        {
                            newPageData.TemplateTextData = string.Copy(CurPage.TemplateTextData);
                            FlagExtractTemplateText = true;
                        }
                        toolbarBD.fileMgr.ReadTemplateFile(newPageData.TemplateName, null, false, newPageData, toolbarBD.CurrentPageIdx, newPageData.TemplateTextData);
                    }
                    if (CurPages[0].BackColor != null && CurPages[0].BackColor != "") newPageData.BackColor = string.Copy(CurPages[0].BackColor);
                    if (CurPages[0].BackIllust != null)
                    {
                        CopyBackIllust(CurPages[0], ref newPageData, 0);
                    }
                    CopyImageAndTextAttributes(CurPages[0], ref newPageData, i, ForInsertPage);

                    PageDataList.Insert(i, newPageData);
                    // Content for the first copy is drawn from CurPage, the even page selected
                    // earlier.
                    toolbarBD.LoadPageContents(i, null, false, false, false, CurPage, CurPage.TemplateName == CurPages[0].TemplateName, true);
                    toolbarBD.WaitForDrawingFinish();

                    Grid gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, i, true, IndexInsPanel, false, false, false,
                                                                null, true, false, false);
                    toolbarBD.PageThumbTextBold2ImageSource((Image)gridAdd.Children[0], toolbarBD.CanvasAreaX);
                    toolbarBD.SavePageContents(i);


                    // ここから２つ目のページ
                    j++; i++; IndexInsPanel++;

                    newPageData = new PageData(CurPages[1].SpreadTwoPage, CurPages[1].TemplateName);
                    // The odd page's design item lists are put on the second copy before
                    // CopyImageAndTextAttributes merges the source colours into it.
                    newPageData.DesignItemNames = CurPageFirst.DesignItemNames;
                    newPageData.DesignItemColors = CurPageFirst.DesignItemColors;
                    newPageData.DesignItemOpacities = CurPageFirst.DesignItemOpacities;

                    if (newPageData.BackColor == null) newPageData.BackColor = "0,0,0,0";

                    toolbarBD.ChangeJustFitCanvas(false, i);
                    toolbarBD.AllClearItemAndETC();

                    toolbarBD.ToolbarGroup_PageOp.IsEnabled = true;

                    if (File.Exists(newPageData.TemplateName) || CurPageFirst.TemplateTextData != null)
                    {
                        // テンプレートファイルから新規ページにテキストテキストからの配置定義をコピー
                        if (!ForInsertPage && CurPageFirst.TemplateTextData != null)
                        {
                            newPageData.TemplateTextData = string.Copy(CurPageFirst.TemplateTextData);
                            FlagExtractTemplateText = true;
                        }
                        // The second copy's template is read against CurrentPageIdx + 1, one past
                        // the index used for the first copy.
                        toolbarBD.fileMgr.ReadTemplateFile(newPageData.TemplateName, null, false, newPageData, toolbarBD.CurrentPageIdx + 1, newPageData.TemplateTextData);
                    }
                    if (CurPages[1].BackColor != null && CurPages[1].BackColor != "") newPageData.BackColor = string.Copy(CurPages[1].BackColor);
                    if (CurPages[1].BackIllust != null)
                    {
                        CopyBackIllust(CurPages[1], ref newPageData, 0);
                    }
                    CopyImageAndTextAttributes(CurPages[1], ref newPageData, i, ForInsertPage);

                    PageDataList.Insert(i, newPageData);
                    toolbarBD.LoadPageContents(i, null, false, false, false, CurPageFirst, CurPageFirst.TemplateName == CurPages[1].TemplateName, true);
                    toolbarBD.WaitForDrawingFinish();
                    toolbarBD.SavePageContents(i);
                    gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, i, true, IndexInsPanel, false, false, false,
                                                            null, true, false, false);
                    toolbarBD.PageThumbTextBold2ImageSource((Image)gridAdd.Children[0], toolbarBD.CanvasAreaX);
                }
                ReMakePageThumbnail();      // サムネイルの並び順調整
            }
            else
            {   // 1ページ or　見開き　を見開きに乗せる
                // Branch 3: spread layout. Each pass adds an ODD/EVEN pair of entries; when the
                // insertion index is at or past the list end, the pair is appended instead of
                // inserted.
                if (i >= PageDataList.Count) FlagInsertLastEX = true;

                // 見開きで片面が表示されている場合は消す
                if (toolbarBD.CanvasArea2.Visibility != System.Windows.Visibility.Collapsed)
                {
                    // A visible second canvas is cleared and hidden. Then, in spread view, the
                    // working canvas is switched back to CanvasArea1 with CanvasArea1R hidden, so
                    // the spread is drawn on one area.
                    toolbarBD.AllClearItemAndETC(toolbarBD.CanvasArea2);
                    toolbarBD.CanvasArea2.Visibility = Visibility.Collapsed;
                }

                if (toolbarBD.ViewSpreadTwoPage && toolbarBD.CanvasAreaX != toolbarBD.CanvasArea1)
                {
                    toolbarBD.AllClearItemAndETC();
                    toolbarBD.CanvasAreaX = toolbarBD.CanvasArea1;
                    if (toolbarBD.CanvasArea1R.Visibility != System.Windows.Visibility.Collapsed) toolbarBD.CanvasArea1R.Visibility = Visibility.Collapsed;
                    toolbarBD.CanvasArea1.Visibility = Visibility.Visible;
                }
                // The data template is read once onto the current page index before the loop; each
                // pass then reads its own template again.
                if (toolbarBD.ViewSpreadTwoPage) toolbarBD.ChangeJustFitCanvas(true, i);
                toolbarBD.AllClearItemAndETC();
                // 1ページ見開きのテンプレートは0ページに設置して、両オオに複製する
                if (File.Exists(data.TemplateName) || data.TemplateTextData != null)
                    toolbarBD.fileMgr.ReadTemplateFile(data.TemplateName, null, false, data, toolbarBD.CurrentPageIdx);
                // Counters move two at a time, so AddCount is counted in pages and each pass
                // covers one pair; an odd AddCount gets one extra pair. Example: AddCount 4 gives
                // two passes and four list entries.
                for (int j = 0; j < AddCount; j += 2, i += 2, IndexInsPanel += 2, AddElementIndex += 2)
                {
                    PageData newPageData = new PageData(data.SpreadTwoPage, data.TemplateName);
                    PageData newPageDataLeft = new PageData(data.SpreadTwoPage, data.TemplateName);

                    if (newPageData.BackColor == null) newPageData.BackColor = "0,0,0,0";
                    if (newPageDataLeft.BackColor == null) newPageDataLeft.BackColor = "0,0,0,0";

                    // newPageData is the ODD entry and comes first in the list; newPageDataLeft is
                    // the EVEN entry after it. Only newPageData receives template, colour,
                    // background illustration and attributes; the EVEN entry keeps its constructor
                    // values plus the fallback colour.
                    newPageData.PageEvenOdd = PageData.PageSides.ODD;
                    newPageDataLeft.PageEvenOdd = PageData.PageSides.EVEN;

                    if (newPageData.BackColor == null) newPageData.BackColor = "0,0,0,0";

                    if (toolbarBD.ViewSpreadTwoPage) toolbarBD.ChangeJustFitCanvas(true, i);
                    toolbarBD.AllClearItemAndETC();
                    toolbarBD.ToolbarGroup_PageOp.IsEnabled = true;

                    if (File.Exists(newPageData.TemplateName) || CurPage.TemplateTextData != null)
                    {
                        // テンプレートファイルから新規ページにテキストテキストからの配置定義をコピー
                        if (!ForInsertPage && CurPage.TemplateTextData != null)
                        {
                            newPageData.TemplateTextData = string.Copy(CurPage.TemplateTextData);
                            FlagExtractTemplateText = true;
                        }

                        // 二重に設置右側
                        if (ForInsertPage)
                            toolbarBD.fileMgr.ReadTemplateFile(newPageData.TemplateName);
                        else toolbarBD.fileMgr.ReadTemplateFile(newPageData.TemplateName, null, false, newPageData, toolbarBD.CurrentPageIdx, newPageData.TemplateTextData);
                        // テキストデータコピーしたら二回複製しない
                        FlagExtractTemplateText = false;
                    }
                    if (CurPage != null && CurPage.BackColor != null && CurPage.BackColor != "") newPageData.BackColor = string.Copy(CurPage.BackColor);
                    if (CurPage != null && CurPage.BackIllust != null)
                    {
                        // Both halves of the background illustration go onto the ODD entry: 1
                        // fills BackIllust as the left half, and 2 fills BackIllust2 as the right
                        // half.
                        CopyBackIllust(CurPage, ref newPageData, 1);
                        CopyBackIllust(CurPage, ref newPageData, 2);
                    }
                    if (CurPage != null) CopyImageAndTextAttributes(CurPage, ref newPageData, i, ForInsertPage);

                    // Appending ODD then EVEN, or inserting EVEN and then ODD at i, both leave ODD
                    // at i and EVEN at i + 1.
                    if (FlagInsertLastEX)
                    {
                        PageDataList.Add(newPageData);
                        PageDataList.Add(newPageDataLeft);
                    }
                    else
                    {
                        PageDataList.Insert(i, newPageDataLeft);
                        PageDataList.Insert(i, newPageData);
                    }

                    if (CurPage.IsEmptyPage) toolbarBD.LoadPageContents(i, null, false, false, false, newPageData, false, true);
                    else toolbarBD.LoadPageContents(i, null, false, false, false, CurPage, CurPage.TemplateName == data.TemplateName, true);
                    toolbarBD.WaitForDrawingFinish();

                    Grid gridAdd;
                    // At the list end, the thumbnail is appended and the page is saved under
                    // AddElementIndex.
                    if (FlagInsertLastEX)
                    {
                        gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, AddElementIndex);
                        toolbarBD.PageThumbTextBold2ImageSource((Image)gridAdd.Children[0], toolbarBD.CanvasAreaX);
                        toolbarBD.SavePageContents(AddElementIndex);
                    }
                    else
                    {
                        // Inside the list, a child position past the panel's end appends the
                        // thumbnail. Otherwise toolbarBD.SpreadTwoPage is forced true for the
                        // AddCanvasPageImage call only and then restored.
                        if (IndexInsPanel >= thumbPanel.Children.Count) gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, AddElementIndex);
                        else { bool temp = toolbarBD.SpreadTwoPage; toolbarBD.SpreadTwoPage = true; gridAdd = toolbarBD.AddCanvasPageImage(unit4Grid, AddElementIndex, true, IndexInsPanel, false, false, false); toolbarBD.SpreadTwoPage = temp; }
                        // Subtracting 2 cancels the loop's += 2, so every pair's thumbnail goes to
                        // the same child position and AddElementIndex while i keeps advancing for
                        // the list and the save.
                        AddElementIndex -= 2; IndexInsPanel -= 2;
                        toolbarBD.PageThumbTextBold2ImageSource((Image)gridAdd.Children[0], toolbarBD.CanvasAreaX);

                        toolbarBD.SavePageContents(i);
                    }
                }
                ReMakePageThumbnail();      // サムネイルの並び順調整
                // In spread view, the canvas fit returns to the added data's layout for the page
                // on screen.
                if (toolbarBD.ViewSpreadTwoPage) toolbarBD.ChangeJustFitCanvas(data.SpreadTwoPage, toolbarBD.CurrentPageIdx);
            }

            // Pads the list to a multiple of four with blank pages, or drops a trailing block of
            // four empty pages, and renumbers every label either way.
            AdjustLastPage();

            // Frame designs are redrawn for the pages after the current one; CanvasAreaX is saved
            // and restored around that call.
            Canvas tempCanvasAreaX = toolbarBD.CanvasAreaX;
            toolbarBD.ReDrawFrameDesignAfterAllPages(toolbarBD.CurrentPageIdx + 1, false, true);
            toolbarBD.CanvasAreaX = tempCanvasAreaX;
            // 片側描いて画像を読み直さないと片側に描いてしまう
            PageData CurPageData_last = GetPageData(toolbarBD.CurrentPageIdx);
            // In spread view with a single current page, the other page of its pair is reloaded
            // into its own canvas. Example: CurrentPageIdx 5 reloads page 4 into CanvasArea1
            // (CanvasArea1R when thumbnails run mirrored); CurrentPageIdx 4 reloads page 5 into
            // CanvasArea2.
            if (toolbarBD.ViewSpreadTwoPage && !CurPageData_last.SpreadTwoPage)
            {
                bool OddEven = toolbarBD.CurrentPageIdx % 2 == 1 ? true : OddEven = false;
                int i_OE = toolbarBD.CurrentPageIdx / 2 * 2 + (OddEven ? 0 : 1);
                PageData pdata = GetPageData(i_OE);
                Canvas ReDrawCanvas = OddEven ? toolbarBD.CanvasArea1 : toolbarBD.CanvasArea2;
                if (toolbarBD.PageThumbOpositeDir && OddEven) ReDrawCanvas = toolbarBD.CanvasArea1R;
                toolbarBD.AllClearItemAndETC(ReDrawCanvas);
                if (File.Exists(pdata.TemplateName) || pdata.TemplateTextData != null)
                    toolbarBD.fileMgr.ReadTemplateFile(pdata.TemplateName, ReDrawCanvas, false, pdata, i_OE);
                toolbarBD.LoadPageContents(i_OE, ReDrawCanvas, false);  // 画像読み直し
                toolbarBD.WaitDrawFinishAndRemakePageThumb(i_OE, true, false, ReDrawCanvas);
            }
            // The canvas is then fitted back to single-page mode and cleared, and the current
            // page's template and contents are read again.
            if (toolbarBD.ViewSpreadTwoPage && !CurPageData_last.SpreadTwoPage) toolbarBD.ChangeJustFitCanvas(false, toolbarBD.CurrentPageIdx);
            toolbarBD.AllClearItemAndETC();

            toolbarBD.ToolbarGroup_PageOp.IsEnabled = true;
            // 読み直して置かないと今のページにページが設置されてしまう
            if (File.Exists(CurPageData_last.TemplateName) || CurPageData_last.TemplateTextData != null)
                toolbarBD.fileMgr.ReadTemplateFile(CurPageData_last.TemplateName, null, false, CurPageData_last, toolbarBD.CurrentPageIdx);
            toolbarBD.LoadPageContents(toolbarBD.CurrentPageIdx);
            if (toolbarBD.ViewSpreadTwoPage && !CurPageData_last.SpreadTwoPage) toolbarBD.WaitDrawFinishAndRemakePageThumb(toolbarBD.CurrentPageIdx, true, false, null);


            TouchFlag = true;

        }   // AddPage

        // ページの最後余白1つの場合　『2』　『3』を挿入する
        private void AddPageNumberAndPageTitle2Page(int pageIndex, PageData page)
        {
            // Appends one entry per ready-made text item to the page's four parallel text lists,
            // keeping them index-aligned: empty text, the item's DefAttrib, empty attributes, and
            // the item's name. The item set is ReadyMadeItems2 for a spread, ReadyMadeItems1 for a
            // single page at an even index, and ReadyMadeItems1R at an odd index.
            FrameworkElement[] ReadyMadeItems_Templates;

            if (!page.SpreadTwoPage)
            {
                if (pageIndex % 2 == 0) ReadyMadeItems_Templates = toolbarBD.ReadyMadeItems1;
                else ReadyMadeItems_Templates = toolbarBD.ReadyMadeItems1R;
            }
            else ReadyMadeItems_Templates = toolbarBD.ReadyMadeItems2;

            for (int i = 0; i < ReadyMadeItems_Templates.Length; i++)
            {
                ((TextArea)ReadyMadeItems_Templates[i]).AttrListToString();
                page.TextDataList.Add("");
                page.TextDefAttrList.Add(((TextArea)ReadyMadeItems_Templates[i]).DefAttrib);
                page.TextAttrList.Add("");
                page.TextItemNameList.Add(((TextArea)ReadyMadeItems_Templates[i]).Name);
            }
        }   // AddPageNumberAndPageTitle2Page

        /// <summary>
        /// Copies what a new page inherits from its source page. Every default text attribute is
        /// copied. Text content and attributes are blanked per item, except for items whose name
        /// starts with PTEXT_TITLE, which keep both. Outside insert mode, design item colours are
        /// merged by name. The frame colour, corner style and type are always copied, while
        /// FrameSideNum is reset to -1.
        /// </summary>
        private void CopyImageAndTextAttributes(PageData CurPage, ref PageData NewPage, int PageIndex, bool ForInsert)
        {

            if (CurPage.TextDefAttrList.Count > 0)
            {
                for (int j = 0; j < CurPage.TextDefAttrList.Count; j++)
                    NewPage.TextDefAttrList.Add(string.Copy(CurPage.TextDefAttrList[j]));
            }

            // The title copy writes at index j, so it lands on the entry appended in the same pass
            // only when the new page's TextDataList and TextAttrList were empty before this loop.
            for (int j = 0; j < CurPage.TextItemNameList.Count; j++)
            {
                // テキスト属性のコピー
                NewPage.TextDataList.Add("");
                NewPage.TextAttrList.Add("");
                List<int> TextSpaceVal = new List<int>();
                // Spacing values are copied into a fresh list. A missing or empty spacing list, or
                // a null entry for item j, gives an empty list, so TextSpaceValList gains exactly
                // one entry per item name.
                if (CurPage.TextSpaceValList != null && CurPage.TextSpaceValList.Count > 0 && CurPage.TextSpaceValList[j] != null)
                {
                    for (int k = 0; k < CurPage.TextSpaceValList[j].Count; k++) TextSpaceVal.Add(CurPage.TextSpaceValList[j][k]);
                }
                NewPage.TextSpaceValList.Add(TextSpaceVal);

                if (CurPage.TextItemNameList[j].StartsWith("PTEXT_TITLE"))
                {
                    NewPage.TextDataList[j] = string.Copy(CurPage.TextDataList[j]);
                    NewPage.TextAttrList[j] = string.Copy(CurPage.TextAttrList[j]);
                }
            }
            if (!ForInsert)
            {   // 挿入するときは背景色と丁の色はコピーしない
                // Merge by name: a name already on the new page has its colour replaced at that
                // name's index, with empty strings padding a shorter colour list. An unknown name
                // is appended with its colour and its opacity, or opacity 0 when the source has
                // none at that position. Example: new names [A], no colours, and source A=red
                // gives colours [red].
                for (int j = 0; j < CurPage.DesignItemColors.Count; j++)
                    if (NewPage.DesignItemNames.Contains(CurPage.DesignItemNames[j]))
                    {
                        int order = NewPage.DesignItemNames.IndexOf(CurPage.DesignItemNames[j]);
                        while (NewPage.DesignItemColors.Count <= order) NewPage.DesignItemColors.Add("");
                        NewPage.DesignItemColors[order] = CurPage.DesignItemColors[j];
                    }
                    else
                    {
                        NewPage.DesignItemColors.Add(string.Copy(CurPage.DesignItemColors[j]));
                        NewPage.DesignItemNames.Add(string.Copy(CurPage.DesignItemNames[j]));
                        if (CurPage.DesignItemOpacities.Count > j) NewPage.DesignItemOpacities.Add(CurPage.DesignItemOpacities[j]);
                        else NewPage.DesignItemOpacities.Add(0);
                    }
            }

            // A null source frame colour becomes an empty string, so this copy never leaves
            // FrameColor null.
            if (CurPage.FrameColor == null) NewPage.FrameColor = "";
            else NewPage.FrameColor = string.Copy(CurPage.FrameColor);
            NewPage.FrameIsRoundCorner = CurPage.FrameIsRoundCorner;
            NewPage.FrameType = CurPage.FrameType;
            NewPage.FrameSideNum = -1;

        }   // CopyImageAndTextAttributes

        /// <summary>
        /// Builds a fresh ImageRect for the new page from the source's background illustration.
        /// LeftIs1 of 0 or 1 fills BackIllust (1 as the left page of a spread, 0 as a whole page),
        /// placed left of the canvas by the outer paper margin. Any larger value fills BackIllust2
        /// as the right page, placed at paper width minus the centre margin. Both extend above the
        /// canvas by the top margin and are sized to the canvas plus the paper margins, converted
        /// from millimetres by mmToDot.
        /// </summary>
        private void CopyBackIllust(PageData CurPage, ref PageData NewPage, int LeftIs1)
        {
            ImageRect NewIR = new ImageRect();
            ImageRect CurIR;
            if (LeftIs1 <= 1)
            {
                NewPage.BackIllust = NewIR;
                CurIR = CurPage.BackIllust;
                if (LeftIs1 == 1) NewIR.IllustType = ImageRect.IllustTypes.BackPgLeft;
                else NewIR.IllustType = ImageRect.IllustTypes.BackPage;
                Canvas.SetLeft(NewIR, -toolbarBD.mmToDot(toolbarBD.PaperOuter));
            } else
            {
                NewPage.BackIllust2 = NewIR;
                // The right half falls back to the source's BackIllust when the source has no
                // BackIllust2.
                if (CurPage.BackIllust2 == null) CurIR = CurPage.BackIllust;
                else CurIR = CurPage.BackIllust2;
                NewIR.IllustType = ImageRect.IllustTypes.BackPgRight;
                Canvas.SetLeft(NewIR, toolbarBD.mmToDot(toolbarBD.PaperSizeX - toolbarBD.PaperCenter));
            }
            NewIR.ImageType = ImageRect.ImageTypes.Illust;
            Canvas.SetTop(NewIR, -toolbarBD.mmToDot(toolbarBD.PaperTop));

            NewIR.Width = toolbarBD.CanvasAreaX.Width + toolbarBD.mmToDot(toolbarBD.PaperOuter + toolbarBD.PaperCenter);
            NewIR.Height = toolbarBD.CanvasAreaX.Height + toolbarBD.mmToDot(toolbarBD.PaperTop + toolbarBD.PaperBottom);
            // Names end in 0 for the BackIllust slot and 1 for BackIllust2.
            NewIR.Name = ToolbarBD.BACK_ILLUST_NAME_PREFIX + ((LeftIs1 <= 1) ? 0 : 1).ToString();
            NewIR.myParent = toolbarBD;
            Panel.SetZIndex(NewIR, toolbarBD.LAYER_BACK_ILLUSTP);
            // string.Copy throws on null, so the source's FileName, OrgColor and ChangeColor must
            // all be set.
            NewIR.FileName = string.Copy(CurIR.FileName);
            NewIR.OrgColor = string.Copy(CurIR.OrgColor);
            NewIR.ChangeColor = string.Copy(CurIR.ChangeColor);
            BitmapImage bitmap = toolbarBD.LoadIllustFileToBitmap(NewIR.FileName, true, NewIR);
            NewIR.Source = bitmap;
            // A non-empty OrgColor has that colour turned transparent in the loaded bitmap;
            // ChangeColor is only copied here.
            if (NewIR.OrgColor != "")
            {
                NewIR.Source = toolbarBD.ChangeColorForImage(bitmap, NewIR.OrgColor, Colors.Transparent);
            }
        }

        /// <summary>
        /// 指定ページからページサムネイル挿入（ページをずらす)
        /// </summary>
        /// <param name="ShiftCount"></param>
        /// <param name="PageIndex"></param>
        /// <param name="P4GridIndex"></param>
        /// <param name="ThumbIndex"></param>
        public void ShiftPageThumbnailImage(int ShiftCount, int PageIndex, int P4GridIndex, int ThumbIndex)
        {
            ShiftPageThumbnailImage(ShiftCount, PageIndex, P4GridIndex, ThumbIndex, false);
        }

        /// <summary>
        /// Moves thumbnails from a starting slot by ShiftCount page positions and renumbers them.
        /// P4GridIndex -1 means PageIndex is a list index and the block and slot are worked out
        /// here; otherwise P4GridIndex and ThumbIndex name the block and slot directly.
        /// </summary>
        public void ShiftPageThumbnailImage(int ShiftCount, int PageIndex, int P4GridIndex, int ThumbIndex, bool ForRemove)
        {
            if (P4GridIndex == -1)
            {   // PageIndexはデータ上の番号
                for (int i = 0; i < toolbarBD.PagePanel.Children.Count; i++) if (toolbarBD.PageUnit4Grid == toolbarBD.PagePanel.Children[i]) P4GridIndex = i;
                if (P4GridIndex == -1)
                {   // toolbarBD.PageUnit4Gridがまだ決まっていない場合（見開きの真ん中を減らしたとき）
                    // When the cached block is not found in PagePanel, it is re-derived from the
                    // thumbnail at PageIndex by walking up through the entry panel, the block
                    // panel and the block grid.
                    Grid gridAddP = GetThumbnailGrid(PageIndex);
                    toolbarBD.PageUnit4Grid = (Grid)((StackPanel)((StackPanel)gridAddP.Parent).Parent).Parent;
                    for (int i = 0; i < toolbarBD.PagePanel.Children.Count; i++) if (toolbarBD.PageUnit4Grid == toolbarBD.PagePanel.Children[i]) P4GridIndex = i;
                }
                ThumbIndex = PageIndex % 4;
            }

            Grid gridP4 = (Grid)toolbarBD.PagePanel.Children[P4GridIndex];
            StackPanel spanelP4 = (StackPanel)gridP4.Children[0];
            //TITLEを引く
            int realCount = 0, realIndex = 0;
            // realCount counts occupied slots in the block, two for each spread entry, so
            // RemainTHInUnit4 is the number of free slots.
            for (int j = 0; j < spanelP4.Children.Count; j++, realCount++) if (IsSpreadTwoPage((Grid)((StackPanel)spanelP4.Children[j]).Children[0])) realCount++;
            int RemainTHInUnit4 = 4 - realCount;
            // Fast path for the last block: when it is not full and the shifted entries still fit,
            // entries are only relabelled in place. Example: two slots used, ThumbIndex 1 and
            // ShiftCount 1 give 4 - 1 - 1 = 2 <= 2, so only labels change.
            if (realCount != 4 && 4 - ThumbIndex - ShiftCount <= RemainTHInUnit4 && P4GridIndex == toolbarBD.PagePanel.Children.Count - 1)
            {
                for (int i = ThumbIndex; i < spanelP4.Children.Count; i++)
                {
                    Grid gridThumb = (Grid)((StackPanel)spanelP4.Children[i]).Children[0];
                    ShiftPageLabel(gridThumb, ShiftCount);
                }

            } else
            {
                // Otherwise every thumbnail from the starting slot to the end of the strip is
                // gathered in order. The walk goes slot by slot, steps over the second slot of
                // each spread, and moves to the next block at slot 4 or past the block's last
                // child.
                List<Grid> Page0ids = new List<Grid>();

                Grid gridP4_2 = gridP4;
                StackPanel thumb_panel4 = (StackPanel)gridP4_2.Children[0];
                int BeginNodeNo = ThumbIndex;
                int BeginUnit4No = P4GridIndex;

                for (; ; )
                {
                    if (BeginNodeNo >= 4)
                    {
                        if (BeginUnit4No + 1 >= toolbarBD.PagePanel.Children.Count) break;
                        gridP4_2 = (Grid)toolbarBD.PagePanel.Children[++BeginUnit4No];
                        thumb_panel4 = (StackPanel)gridP4_2.Children[0];
                        BeginNodeNo = 0;
                    }
                    realIndex = GetRealGridChildrenIndex(BeginNodeNo, thumb_panel4);
                    if (realIndex >= thumb_panel4.Children.Count)
                    {
                        if (BeginUnit4No + 1 >= toolbarBD.PagePanel.Children.Count) break;
                        gridP4_2 = (Grid)toolbarBD.PagePanel.Children[++BeginUnit4No];
                        thumb_panel4 = (StackPanel)gridP4_2.Children[0];
                        BeginNodeNo = realIndex = 0;
                    }

                    Page0ids.Add((Grid)((StackPanel)thumb_panel4.Children[realIndex]).Children[0]);
                    // Collection stops after the last child of the last block.
                    if (BeginUnit4No + 1 == toolbarBD.PagePanel.Children.Count && realIndex + 1 >= thumb_panel4.Children.Count) break;
                    if (IsSpreadTwoPage((Grid)((StackPanel)thumb_panel4.Children[realIndex]).Children[0])) BeginNodeNo++;
                    BeginNodeNo++;
                }

                // あとからレイアウトを作る
                gridP4_2 = gridP4;
                StackPanel thumb_panel5 = (StackPanel)gridP4_2.Children[0];
                realIndex = GetRealGridChildrenIndex(ThumbIndex, thumb_panel5);
                realCount = thumb_panel5.Children.Count;
                // Gathered entries are detached: the tail of the starting block from its first
                // moved child onward, and every entry of the later blocks.
                for (int i = realIndex; i < realCount; i++) thumb_panel5.Children.RemoveAt(realIndex);
                for (int i = P4GridIndex + 1; i < toolbarBD.PagePanel.Children.Count; i++)
                {
                    thumb_panel5 = (StackPanel)((Grid)toolbarBD.PagePanel.Children[i]).Children[0];
                    thumb_panel5.Children.Clear();
                }

                // Enough blocks are created for the shifted page count, rounded up to whole
                // blocks. Example: 10 pages shifted by 2 need (10 + 2 + 3) / 4 = 3 blocks.
                int UnitCount = (PageDataList.Count + ShiftCount + 3) / 4;
                for (int i = toolbarBD.PagePanel.Children.Count; i < UnitCount; i++) CreateUnit4Grid();

                // Refilling starts in block (PageIndex + ShiftCount) / 4 and appends each
                // relabelled entry. A spread counts as two slots, and filling moves to the next
                // block after four slots while entries remain.
                int UnitIndex = (PageIndex + ShiftCount) / 4;
                int PGridIndex = (PageIndex + ShiftCount) % 4;

                gridP4_2 = (Grid)toolbarBD.PagePanel.Children[UnitIndex];
                thumb_panel5 = (StackPanel)gridP4_2.Children[0];
                for (int j = 0, i = PageIndex; j < Page0ids.Count; j++, i++)
                {
                    Grid gridAdd = Page0ids[j];
                    ShiftPageLabel(gridAdd, ShiftCount);
                    thumb_panel5.Children.Add((UIElement)gridAdd.Parent);

                    // 見開き処理
                    if (IsSpreadTwoPage(gridAdd))
                    {
                        PGridIndex++;
                        i++;
                    }

                    if (++PGridIndex >= 4 && j + 1 < Page0ids.Count)
                    {
                        gridP4_2 = (Grid)toolbarBD.PagePanel.Children[++UnitIndex];
                        thumb_panel5 = (StackPanel)gridP4_2.Children[0];
                        PGridIndex = 0;
                    }
                }
            }

        }   // ShiftPageThumbnailImage

        // p4gridの場合の表示位置
        public int GetRealGridChildrenIndex(int Index, StackPanel panel)
        {
            // Slot indices 0 and 1 are returned unchanged. From slot 2 on, children are walked
            // while counting slots, with a spread child using two. Example: children [spread,
            // single, single] and Index 3 give 2.
            if (Index < 2) return Index;
            else
            {
                int realIndex = 0;
                for (int i = 0; i < Index; i++, realIndex++)
                    if (IsSpreadTwoPage((Grid)((StackPanel)panel.Children[realIndex]).Children[0])) i++;
                return realIndex;
            }
        }   // GetRealGridChildrenIndex

        public void ShiftPageLabel(Grid grid, int ShiftCount)
        {
            ShiftPageLabel(grid, ShiftCount, false, false, false);
        }

        /// <summary>
        /// Renumbers one thumbnail entry by ShiftCount. The page number comes from the grid name
        /// after PAGE_THUMB_PREFIX and from the entry's hidden index label; both must parse as
        /// integers. A single entry holds labels directly at children 1 and 2, while a spread entry
        /// holds two-label StackPanels there. ChangePageAttr lets IsSpreadTwoPage, not the current
        /// layout, pick the path. NoSetGridName leaves the grid name as it is.
        /// </summary>
        public void ShiftPageLabel(Grid grid, int ShiftCount, bool ChangePageAttr, bool IsSpreadTwoPage, bool NoSetGridName)
        {
            int PageNo = int.Parse(grid.Name.Substring(ToolbarBD.PAGE_THUMB_PREFIX.Length));
            if (!NoSetGridName) grid.Name = ToolbarBD.PAGE_THUMB_PREFIX + (PageNo + ShiftCount).ToString();
            StackPanel pn = (StackPanel)grid.Parent;
            bool SpreadTwo = false;
            Label label;
            Label labelIndex;
            if (pn.Children[1].GetType() == typeof(Label)) { label = (Label)pn.Children[1]; labelIndex = (Label)pn.Children[2]; }
            else { SpreadTwo = true; label = (Label)((StackPanel)pn.Children[1]).Children[0]; labelIndex = (Label)((StackPanel)pn.Children[2]).Children[0]; }
            string sIndex = (string)labelIndex.Content;
            int labelIndex2 = int.Parse(sIndex);
            // Spread path: an existing spread gets its two label pairs set to n + ShiftCount and n
            // + ShiftCount + 1. A single entry is rebuilt as a spread with a visible horizontal
            // panel of two page labels and a collapsed panel of two index labels.
            if (!ChangePageAttr && SpreadTwo || ChangePageAttr && IsSpreadTwoPage)
            {
                // シングル
                int cnt = int.Parse(sIndex);
                if (SpreadTwo)
                {
                    toolbarBD.SetPageThumbLabel(ref label, labelIndex2 + ShiftCount, ref labelIndex);
                    label = (Label)((StackPanel)pn.Children[1]).Children[1];
                    labelIndex = (Label)((StackPanel)pn.Children[2]).Children[1];
                    toolbarBD.SetPageThumbLabel(ref label, labelIndex2 + ShiftCount + 1, ref labelIndex);
                } else
                {
                    if (pn.Children.Count >= 3) pn.Children.RemoveAt(2);
                    pn.Children.RemoveAt(1);
                    StackPanel pn1 = new StackPanel();
                    StackPanel pn2 = new StackPanel();
                    pn1.Orientation = Orientation.Horizontal;
                    pn1.HorizontalAlignment = HorizontalAlignment.Stretch;
                    pn1.VerticalAlignment = VerticalAlignment.Stretch;
                    toolbarBD.SetPageThumbLabel(ref label, labelIndex2 + ShiftCount, ref labelIndex);
                    pn1.Children.Add(label);
                    Label labelAdd = new Label();
                    Label labelIndex3 = new Label();
                    toolbarBD.SetPageThumbLabel(ref labelAdd, labelIndex2 + ShiftCount + 1, ref labelIndex3);
                    pn1.Children.Add(labelAdd);
                    pn.Children.Add(pn1);
                    pn2.Children.Add(labelIndex);
                    pn2.Children.Add(labelIndex3);
                    pn2.Visibility = Visibility.Collapsed;
                    pn.Children.Add(pn2);
                }
            } else
            {
                if (!SpreadTwo)
                {
                    labelIndex.Content = string.Format("{0}", labelIndex2 + ShiftCount);
                    label.Content = toolbarBD.GetDisplayPageLabel(labelIndex2 + ShiftCount);
                    // Single path. Example: index label 5 shifted by 2 shows 7, left-aligned
                    // because 7 is odd; even numbers are right-aligned.
                    if ((int.Parse(sIndex) + ShiftCount) % 2 == 0) label.HorizontalContentAlignment = HorizontalAlignment.Right;
                    else label.HorizontalContentAlignment = HorizontalAlignment.Left;
                } else
                {
                    // A spread entry switched to single has its label panel removed, and a new
                    // label is filled by SetPageThumbLabel.
                    pn.Children.RemoveAt(1);
                    label = new Label();
                    toolbarBD.SetPageThumbLabel(ref label, labelIndex2 + ShiftCount, ref labelIndex);
                }
            }
        }   // ShiftPageLabel

        /// <summary>
        /// Walks every entry in strip order and numbers pages from 1. Each grid is named
        /// PAGE_THUMB_PREFIX plus its page number, and its labels are shifted by the difference
        /// between that number and the one they show. A spread entry accounts for two page numbers.
        /// </summary>
        public void ReNumberingPageLabel()
        {
            int PageNo = 1;

            for (int i = 0; i < toolbarBD.PagePanel.Children.Count; i++)
            {
                Grid grid = (Grid)toolbarBD.PagePanel.Children[i];
                StackPanel panel = (StackPanel)grid.Children[0];
                for (int j = 0; j < panel.Children.Count; j++, PageNo++)
                {
                    StackPanel panel2 = (StackPanel)panel.Children[j];
                    Grid gridT = (Grid)panel2.Children[0];
                    gridT.Name = ToolbarBD.PAGE_THUMB_PREFIX + PageNo.ToString();

                    PageData pdata = GetPageData(PageNo - 1);

                    // When the list says single but the entry still has a spread label panel, the
                    // entry is rebuilt as a single one with an empty label and a collapsed index
                    // label holding PageNo.
                    if (!pdata.SpreadTwoPage && panel2.Children[1].GetType() == typeof(StackPanel))
                    {
                        if (panel2.Children.Count >= 3) panel2.Children.RemoveAt(2);
                        panel2.Children.RemoveAt(1);
                        Label label1 = new Label();
                        Label label2 = new Label();
                        panel2.Children.Add(label1);
                        label2.Content = string.Format("{0}", PageNo);
                        label2.Visibility = Visibility.Collapsed;
                        panel2.Children.Add(label2);
                    }

                    if (panel2.Children[1].GetType() == typeof(Label))
                    {
                        Label label = (Label)panel2.Children[2];
                        string sIndex2 = (string)label.Content;
                        int labelIndex = int.Parse(sIndex2);

                        // NoSetGridName is true because the grid was already named above.
                        ShiftPageLabel(gridT, PageNo - labelIndex, false, false, true);
                    }
                    else
                    {
                        // A spread entry with no index panel gets one holding PageNo and PageNo +
                        // 1.
                        if (panel2.Children.Count == 2)
                        {
                            StackPanel panel10 = new StackPanel();
                            Label label20 = new Label();
                            Label label30 = new Label();
                            label20.Content = string.Format("{0}", PageNo);
                            label30.Content = string.Format("{0}", PageNo + 1);
                            label20.HorizontalContentAlignment = HorizontalAlignment.Left;
                            label30.HorizontalContentAlignment = HorizontalAlignment.Right;
                            panel10.Children.Add(label20);
                            panel10.Children.Add(label30);
                            panel2.Children.Add(panel10);
                        }
                        StackPanel panel1 = (StackPanel)panel2.Children[2];
                        Label label = (Label)panel1.Children[0];
                        Label label3 = (Label)panel1.Children[1];

                        // -1.0 means no page label font size is set; otherwise both index labels
                        // take that size.
                        if (toolbarBD.PageLabelFontS != -1.0)
                        {
                            label.FontSize = label3.FontSize = toolbarBD.PageLabelFontS;
                        }

                        string PageLabel = (string)label.Content;
                        // Text from the first opening parenthesis onward is cut off before the
                        // number is parsed.
                        if (PageLabel.IndexOf('(') != -1)
                            PageLabel = PageLabel.Substring(0, PageLabel.IndexOf('('));
                        int labelIndex = int.Parse(PageLabel);
                        if (panel2.Children[1].GetType() != typeof(StackPanel))
                        {
                            panel2.Children.RemoveAt(1);
                            StackPanel panel10 = new StackPanel();
                            Label label20 = new Label();
                            Label label30 = new Label();
                            label20.Content = labelIndex.ToString();
                            label30.Content = (labelIndex + 1).ToString();
                            panel10.Children.Add(label20);
                            panel10.Children.Add(label30);
                            panel10.Visibility = Visibility.Collapsed;
                            panel2.Children.Add(panel10);
                        }
                        ShiftPageLabel(gridT, PageNo - labelIndex, false, false, true);

                        // Extra increment for the spread's second page.
                        PageNo++;
                    }
                }

            }
        }   // ReNumberingPageLabel

        /// <summary>
        /// Entry shape is the only test: child 1 of the thumbnail's parent is a Label for a single
        /// page, and anything else counts as a spread.
        /// </summary>
        public bool IsSpreadTwoPage(Grid grid)
        {
            StackPanel pn = (StackPanel)grid.Parent;
            return pn.Children[1].GetType() == typeof(Label) ? false : true;
        }

        /// <summary>
        /// Maps a list index to its thumbnail grid: block PageIndex / 4, then a slot walk within it
        /// where a spread child covers two slots. Example: slot 1 in a block that starts with a
        /// spread returns that spread's grid. When the block is missing, only one block is created.
        /// </summary>
        public Grid GetThumbnailGrid(int PageIndex)
        {
            int PanelIndex = PageIndex / 4;
            int PGridIndex = PageIndex % 4;

            if (toolbarBD.PagePanel.Children.Count <= PanelIndex) CreateUnit4Grid();

            Grid gridAddP = (Grid)toolbarBD.PagePanel.Children[PanelIndex];
            StackPanel panelP4 = (StackPanel)gridAddP.Children[0];

            if (PGridIndex == 0) { return (Grid)((StackPanel)panelP4.Children[0]).Children[0]; }
            else
            {
                Grid gridP4 = null;
                for (int j = 0, i = 0; j <= PGridIndex; j++, i++) if (IsSpreadTwoPage(gridP4 = (Grid)((StackPanel)panelP4.Children[i]).Children[0])) j++;
                return gridP4;
            }
        }

        /// <summary>
        /// Appends a new empty four-slot block to PagePanel and returns it. Its only child is the
        /// horizontal thumbnail panel that the rest of the class reaches as Children[0].
        /// </summary>
        public Grid CreateUnit4Grid()
        {
            Grid newGridAdd = new Grid();

            newGridAdd.Background = new SolidColorBrush(Colors.LightGray);
            newGridAdd.Margin = new Thickness(10, 5, 0, 5);
            DropShadowEffect ds = new DropShadowEffect();
            ds.BlurRadius = 7; ds.Direction = 315; ds.RenderingBias = RenderingBias.Quality; ds.ShadowDepth = 3;
            newGridAdd.Effect = ds;
            StackPanel ThumbnailPanel = new StackPanel();
            // With mirrored thumbnail order, the panel flows right-to-left.
            if (toolbarBD.PageThumbOpositeDir) ThumbnailPanel.FlowDirection = System.Windows.FlowDirection.RightToLeft;

            ThumbnailPanel.Orientation = Orientation.Horizontal;
            newGridAdd.Children.Add(ThumbnailPanel);
            toolbarBD.PagePanel.Children.Add(newGridAdd);

            return newGridAdd;
        }   // CreateUnit4Grid

        // 4ページ1組の最後のページを調べて使ってなかったら削除
        public void AdjustLastPage()
        {
            AdjustLastPage(false, false);
        }

        public void AdjustLastPage(bool SetSingleOrSpreadTwo, bool SpreadTwoPage)
        {
            bool FlagAdd = false;

            // Padding: a count that is not a multiple of four gets blank pages and blank
            // thumbnails up to the next multiple. Example: 10 pages gain 2, giving 12.
            if (PageDataList.Count % 4 != 0)
            {
                int AddCount = 4 - PageDataList.Count % 4;
                bool spreadTwoPage = PageDataList[PageDataList.Count - 1].SpreadTwoPage;

                for (int i = 0; i < AddCount; i++)
                {
                    toolbarBD.DoBlankPageThumbnailImage(PageDataList.Count - 1, ToolbarBD.BlankPageOperation.ADD);
                    PageDataList.Add(new PageData());
                }
                ReNumberingPageLabel();
                FlagAdd = true;
            }
            // 4ページ組が1つしかなければ削除しない
            if (toolbarBD.PagePanel.Children.Count <= 1) { if (!FlagAdd) ReNumberingPageLabel(); return; }
            // With more than one block, the last four entries are checked. If all are empty, they
            // are removed along with the last block grid, plus one more grid if blocks then still
            // outnumber the pages. Example: 12 pages check indices 8 to 11.
            int CalcLastPage = (PageDataList.Count / 4 - 1) * 4;
            bool FlagRemove = true;
            for (int i = CalcLastPage; i < PageDataList.Count; i++) if (!PageDataList[i].IsEmptyPage) FlagRemove = false;


            if (!FlagRemove) { if (!FlagAdd) ReNumberingPageLabel(); return; }
            PageDataList.RemoveRange(CalcLastPage, 4);
            toolbarBD.PagePanel.Children.RemoveAt(toolbarBD.PagePanel.Children.Count - 1);
            if (PageDataList.Count < toolbarBD.PagePanel.Children.Count * 4)
                toolbarBD.PagePanel.Children.RemoveAt(toolbarBD.PagePanel.Children.Count - 1);
            ReNumberingPageLabel();
            TouchFlag = true;

        }   // AdjustLastPage

        /// <summary>
        /// Adds a new block with four blank pages and thumbnails at the end, then renumbers; the
        /// dirty flag is left unchanged.
        /// </summary>
        public void ForceAddEmpty4Page()
        {
            Grid Unit4GridAdd = CreateUnit4Grid();
            for (int i = 0; i < 4; i++)
            {
                toolbarBD.DoBlankPageThumbnailImage(PageDataList.Count, ToolbarBD.BlankPageOperation.ADD, Unit4GridAdd);
                PageDataList.Add(new PageData());
            }
            ReNumberingPageLabel();
        }

        public void InsertPage(int CurrentPage)
        {
        }

        public void DeletePage(int PageIndex)
        {
            DeletePage(PageIndex, 1);
        }
        /// <summary>
        /// Deletes the page at PageIndex and its thumbnail, then reflows. A single page removes one
        /// entry, or two when Count is above 1. A spread removes its thumbnail and both list
        /// entries, the higher index first so that PageIndex stays valid.
        /// </summary>
        public void DeletePage(int PageIndex, int Count)
        {
            Grid gridDel = GetThumbnailGrid(PageIndex);
            StackPanel panel2 = (StackPanel)gridDel.Parent;
            int PanelIndex = PageIndex / 4;
            int PGridIndex = PageIndex % 4;
            Grid gridP4 = (Grid)toolbarBD.PagePanel.Children[PanelIndex];
            StackPanel panelP4 = (StackPanel)gridP4.Children[0];
            PageData pdata = PageDataList[PageIndex];
            if (!IsSpreadTwoPage(gridDel))
            {
                panelP4.Children.Remove(panel2);
                PageDataList.RemoveAt(PageIndex);
                if (Count > 1) {
                    gridDel = GetThumbnailGrid(PageIndex);
                    panel2 = (StackPanel)gridDel.Parent;
                    panelP4.Children.Remove(panel2);
                    PageDataList.RemoveAt(PageIndex);
                }
            } else
            {
                panelP4.Children.Remove(panel2);
                PageDataList.RemoveAt(PageIndex + 1);
                PageDataList.RemoveAt(PageIndex);
            }
            ReMakePageThumbnail();      // サムネイルの並び順調整
            TouchFlag = true;

        }   // DeletePage

        /// <summary>
        /// Returns true when any spread starts at or after page slot StartIndex.
        /// </summary>
        public bool IsIncludeSpreadTwoPageAfterPage(int StartIndex)
        {
            bool FlagSpreadTwo = false;
            // j counts page slots over all blocks, with an extra step for each spread.
            for (int i = 0, j = 0; i < toolbarBD.PagePanel.Children.Count; i++)
            {
                Grid gridP4 = (Grid)toolbarBD.PagePanel.Children[i];
                StackPanel panelP4 = (StackPanel)gridP4.Children[0];
                for (int k = 0; k < panelP4.Children.Count; k++, j++)
                {
                    StackPanel panel2 = (StackPanel)panelP4.Children[k];
                    Grid gridDel = (Grid)panel2.Children[0];
                    if (IsSpreadTwoPage(gridDel))
                    {
                        if (j >= StartIndex) { FlagSpreadTwo = true; break; }
                        j++;
                    }

                }
            }
            return FlagSpreadTwo;

        }

        /// <summary>
        /// Reflows only when a spread lies at or after StartIndex, and reports whether a reflow
        /// happened.
        /// </summary>
        public bool IfNecessaryReMakePageThumbnail(int StartIndex)
        {
            bool FlagSpreadTwo = IsIncludeSpreadTwoPageAfterPage(StartIndex);
            if (FlagSpreadTwo) ReMakePageThumbnail();
            return FlagSpreadTwo;
        }

        // ページ作成後サムネイル位置を随時修正（見開き後のサムネイル位置ずれも修正する）
        public void ReMakePageThumbnail()
        {
            // Rebuilds block contents so that no spread starts on an odd slot. All entries are
            // detached into one ordered list, then refilled from block 0, four slots per block,
            // with a spread using two. Page4Pos is the slot within the current block, NodeIndex
            // the child position, and NextPageIndex the list index of the entry being placed.
            List<StackPanel> panels = new List<StackPanel>();
            for (int i = 0; i < toolbarBD.PagePanel.Children.Count; i++)
            {
                Grid grid = (Grid)toolbarBD.PagePanel.Children[i];
                StackPanel panel = (StackPanel)grid.Children[0];
                for (int j = 0; j < panel.Children.Count; j++)
                    panels.Add((StackPanel)panel.Children[j]);
                panel.Children.Clear();
            }

            Grid gridTemp = (Grid)toolbarBD.PagePanel.Children[0];
            StackPanel panelTemp = (StackPanel)gridTemp.Children[0];
            for (int i = 0, Page4Pos = 0, Page4Index = 0, NodeIndex = 0, NextPageIndex = 0; i < panels.Count; i++, NextPageIndex++)
            {

                // 見開きを挿入する場合、必要に応じて１ページ挿入する
                Grid grid2 = (Grid)panels[i].Children[0];
                if (!IsSpreadTwoPage(grid2))
                {
                    ++Page4Pos; ++NodeIndex;
                }
                else
                {
                    // A spread that would start on an odd slot is realigned. If the page before it
                    // is empty, that page and its thumbnail are removed; otherwise a blank page
                    // and blank thumbnail are inserted before it, opening a new block if that
                    // fills the current one. Example: a non-empty single page followed by a spread
                    // gives a blank at index 1 and the spread at slots 2 and 3.
                    if (Page4Pos % 2 == 1)
                    {
                        if (PageDataList[NextPageIndex - 1].IsEmptyPage)
                        {
                            PageDataList.RemoveAt(NextPageIndex - 1);
                            panelTemp.Children.RemoveAt(NodeIndex - 1);
                            NextPageIndex--; Page4Pos--; NodeIndex--;
                        }
                        else
                        {
                            toolbarBD.DoBlankPageThumbnailImage(NextPageIndex, ToolbarBD.BlankPageOperation.ADD, gridTemp);
                            PageDataList.Insert(NextPageIndex++, new PageData());
                            ++Page4Pos; ++NodeIndex;
                            if (Page4Pos >= 4) { 
                                ++Page4Index;
                                if (toolbarBD.PagePanel.Children.Count <= Page4Index) gridTemp = CreateUnit4Grid();
                                else gridTemp = (Grid)toolbarBD.PagePanel.Children[Page4Index];
                                panelTemp = (StackPanel)gridTemp.Children[0];
                                Page4Pos = 0; NodeIndex = 0;
                            }
                        }
                    }
                    Page4Pos += 2;
                    NextPageIndex++;
                    NodeIndex++;
                }

                panelTemp.Children.Add(panels[i]);

                // The next block is opened or created only while entries remain, so blocks left
                // over at the end stay in PagePanel, empty.
                if (Page4Pos >= 4 && i + 1 < panels.Count)
                {
                    ++Page4Index;
                    if (toolbarBD.PagePanel.Children.Count <= Page4Index) gridTemp = CreateUnit4Grid();
                    else gridTemp = (Grid)toolbarBD.PagePanel.Children[Page4Index];
                    panelTemp = (StackPanel)gridTemp.Children[0];
                    Page4Pos = 0; NodeIndex = 0;

                }

            }

        }   // ReMakePageThumbnail

        /// <summary>
        /// Inserts one new page right after PageIndex with the same spread flag and template name,
        /// appending when PageIndex is the last entry. No thumbnail is touched.
        /// </summary>
        public void AddClonePage4SpreadTwoPage(int PageIndex)
        {
            PageData pdata = PageDataList[PageIndex];
            PageData pdataAdd = new PageData(pdata.SpreadTwoPage, pdata.TemplateName);
            if (PageDataList.Count == PageIndex + 1) PageDataList.Add(pdataAdd);
            else PageDataList.Insert(PageIndex + 1, pdataAdd);

            TouchFlag = true;
        }

        /// <summary>
        /// 指定ページ挿入（ページはずらさない）
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <param name="data"></param>
        public void InsertPageData(int PageIndex, PageData data)
        {
            // Only the list changes; no thumbnail is created or moved.
            PageDataList.Insert(PageIndex, data);

            TouchFlag = true;
        }

        /// <summary>
        /// Removes only the list entry; the thumbnail strip is not changed here.
        /// </summary>
        public void RemoveAt(int PageIndex)
        {
            PageDataList.RemoveAt(PageIndex);

            TouchFlag = true;
        }

        /// <summary>
        /// ページデータを取得
        /// </summary>
        /// <param name="PageIndex">ページ（0から）</param>
        /// <returns></returns>
        public PageData GetPageData(int PageIndex)
        {
            // Returns null for any index at or past the end, including on an empty list; a
            // negative index is not checked.
            if (PageDataList.Count == 0 || PageDataList.Count <= PageIndex) return null;
            return PageDataList[PageIndex];
        }

        public int GetPageCount()
        {
            return PageDataList.Count;
        }

        public void SetTouchFlag()
        {
            TouchFlag = true;
        }

        public void ClearTouchFlag()
        {
            TouchFlag = false;
        }

        public bool IsTouchData()
        {
            return TouchFlag;
        }
    }
}
