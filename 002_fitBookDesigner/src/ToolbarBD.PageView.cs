/*
 * Partial class code for page-level work in the designer: deleting the current page, switching
 * between single-page and two-page (spread) views, re-sorting the template list, and routing
 * several toolbar clicks. Most methods share the same state: CurrentPageIdx, the active canvas
 * CanvasAreaX, and the ViewSpreadTwoPage, SpreadTwoPage and PageThumbOpositeDir flags, which
 * together decide which of CanvasArea1, CanvasArea1R and CanvasArea2 shows which page. Page
 * switches follow a fixed order: save the page shown on a canvas, clear that canvas, read the
 * target page's template, then load its contents. Template sorting keeps four flags, of which the
 * click handlers leave at most one set.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Ionic.Zip;
using C1.WPF;
using C1.WPF.Docking;
using WaterTrans.TypeLoader;
using TempFileData = System.Collections.Generic.KeyValuePair<string, fit.BookDesigner.TemplateData>;
using FileIdData = System.Collections.Generic.KeyValuePair<int, string>;
using ImageFileAttribute = System.Collections.Generic.KeyValuePair<string, string>;
using MyOpenDialogLibrary;

namespace fit.BookDesigner
{
    /// <summary>
    /// BookDesigner の機能実装の本体となるユーザーコントロール.
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Deletes the page at CurrentPageIdx and repaints the view. When NoMakeUndoData is false,
        /// the whole book is first written to a numbered temp file and an undo entry pointing to
        /// that file is recorded. After the deletion the current index is clamped to a valid page,
        /// the current (and in spread view the facing) page is reloaded, and thumbnails, page
        /// labels, buttons and selection lines are refreshed.
        /// </summary>
        public void DeletePageProcess(bool NoMakeUndoData)
        {
            Grid pageThumb = PageDatas.GetThumbnailGrid(CurrentPageIdx);
            // With no thumbnail for the current index there is nothing to delete, and the method
            // returns before any undo data or page state changes.
            if (pageThumb == null) return;
            bool prevCenter;
            PageData curPageData;
            bool espPD;

            //--- Undoデータの作成 ---
            if (!NoMakeUndoData)
            {
                PageData targetPd = PageDatas.GetPageData(CurrentPageIdx);
                if (!targetPd.IsEmptyPage)
                {
                    // A page with content is saved before the book file is written, so the undo
                    // snapshot holds its latest edits.
                    this.WaitDrawFinishAndRemakePageThumb();
                    this.SavePageContents(CurrentPageIdx);
                }
                // The undo file name takes the next undo index as a suffix: with UndoIndex 3 it
                // ends in "4.tmp" inside AppDataDir. Adding it to TempSaveFList records it as a
                // temp file.
                string undoFileName = this.AppDataDir + "\\" + TEMPCHG_SAVE_BOOK_FN + (this.UnDoMgr.UndoIndex + 1) + ".tmp";
                this.fileMgr.WriteBookData(undoFileName, 1);
                this.TempSaveFList.Add(undoFileName);
                UndoDeletePage uData = new UndoDeletePage();
                uData.DataFileName = undoFileName;
                AddToUndo(new object[] { uData }, UndoManager.DataTypes.DEL_PAGE, CurrentPageIdx);
            }
            //--- 実体の削除 ---

            if (!NoMakeUndoData) SetPageThumbnailState(pageThumb, false);
            // Whether the deleted page was a spread is read before DeletePage removes its
            // thumbnail, and is passed to AdjustLastPage. It also decides below which canvas
            // becomes active.
            prevCenter = PageDatas.IsSpreadTwoPage(pageThumb);
            PageDatas.DeletePage(CurrentPageIdx);
            PageDatas.AdjustLastPage(true, prevCenter);
            bool needRedraw = false;
            // Deleting the last page leaves CurrentPageIdx past the end. It is stepped back, and
            // further back while the slot has no PageData, also skipping an odd slot whose page is
            // a spread.
            if (CurrentPageIdx >= PageDatas.GetPageCount())
            {
                CurrentPageIdx--;
                while (PageDatas.GetPageData(CurrentPageIdx) == null)
                {
                    Debug.WriteLine(CurrentPageIdx);
                    CurrentPageIdx--;
                    if (CurrentPageIdx % 2 != 0 && PageDatas.GetPageData(CurrentPageIdx).SpreadTwoPage)
                    {
                        CurrentPageIdx--;
                    }
                }
                // This is true only when CurrentPageIdx % 4 == 3. For index 7, (7+1)/4 = 2 while
                // 7/4 = 1, so the thumbnail and the Grid three levels above it are looked up again
                // for PageUnit4Grid.
                if ((CurrentPageIdx + 1) / 4 != CurrentPageIdx / 4)
                {
                    pageThumb = PageDatas.GetThumbnailGrid(CurrentPageIdx);
                    PageUnit4Grid = (Grid)((StackPanel)((StackPanel)pageThumb.Parent).Parent).Parent;
                }
                needRedraw = true;
            }
            //--- 実体の削除に対する画面・キャンバス・プロパティ欄の描画処理 ---

            curPageData = null;
            // Reached only with an even index, so isRight is false. For index 4, rightPageIdx =
            // 4/2*2+1 = 5, and page 5 is reloaded on CanvasArea2 (or on CanvasArea1R when the
            // thumbnails run in the opposite direction).
            if (ViewSpreadTwoPage && CurrentPageIdx % 2 == 0)
            {
                bool isRight = (CurrentPageIdx % 2 == 1);
                int rightPageIdx = CurrentPageIdx / 2 * 2 + (isRight ? 0 : 1);
                PageData pagedata = PageDatas.GetPageData(rightPageIdx);
                Canvas cArea = (isRight ? this.CanvasArea1 : this.CanvasArea2);
                if (this.PageThumbOpositeDir && isRight) cArea = CanvasArea1R;
                this.AllClearItemAndETC(cArea);

                // A template is read only when its file exists or its text is held in memory. The
                // page contents are loaded in either case.
                if (File.Exists(pagedata.TemplateName) || pagedata.TemplateTextData != null) fileMgr.ReadTemplateFile(pagedata.TemplateName, cArea, false, pagedata, rightPageIdx);
                this.LoadPageContents(rightPageIdx, cArea, false);
            }
            // Redraws frame designs from the page after the current one (two pages on when the
            // current page is a spread). The returned flag is kept in espPD and decides at the end
            // whether the opposite canvas is redrawn.
            espPD = ReDrawFrameDesignAfterAllPages(CurrentPageIdx + (SpreadTwoPage ? 2 : 1), true, true);
            curPageData = PageDatas.GetPageData(CurrentPageIdx);
            // These three checks react to a change between a spread page and separate pages at the
            // current index. The deleted page's spread state (prevCenter) is compared with that of
            // the page now current, and CanvasAreaX is pointed at CanvasArea1 or CanvasArea1R to
            // match.
            if (!prevCenter && ViewSpreadTwoPage && curPageData.SpreadTwoPage && PageThumbOpositeDir)
            {
                this.CanvasAreaX = CanvasArea1;
                if (this.CanvasArea1.Visibility != System.Windows.Visibility.Visible) this.CanvasArea1.Visibility = System.Windows.Visibility.Visible;
            }
            if (prevCenter && ViewSpreadTwoPage && !curPageData.SpreadTwoPage && PageThumbOpositeDir)
            {
                this.CanvasAreaX = CanvasArea1R;
                if (this.CanvasArea1R.Visibility != System.Windows.Visibility.Visible) this.CanvasArea1R.Visibility = System.Windows.Visibility.Visible;
            }
            if (!prevCenter && ViewSpreadTwoPage && curPageData.SpreadTwoPage)
            {
                this.CanvasAreaX = CanvasArea1;
                if (this.CanvasArea1R.Visibility != System.Windows.Visibility.Visible) this.CanvasArea1R.Visibility = System.Windows.Visibility.Collapsed;
                if (this.CanvasArea2.Visibility != System.Windows.Visibility.Visible) this.CanvasArea2.Visibility = System.Windows.Visibility.Collapsed;
            }
            
            // The active canvas is cleared and the current page reloaded. An empty page, or one
            // without a readable template, only copies its spread flag into SpreadTwoPage.
            this.AllClearItemAndETC();
            if (!curPageData.IsEmptyPage && (File.Exists(curPageData.TemplateName) || curPageData.TemplateTextData != null))
                fileMgr.ReadTemplateFile(curPageData.TemplateName, null, false, curPageData, CurrentPageIdx);
            else this.SpreadTwoPage = curPageData.SpreadTwoPage;
            this.LoadPageContents(CurrentPageIdx);


            // Thumbnails are rebuilt after drawing finishes. The current thumbnail is then fetched
            // again, because the Grid held earlier may no longer be the one shown for this index.
            this.WaitDrawFinishAndRemakePageThumb();
            pageThumb = PageDatas.GetThumbnailGrid(CurrentPageIdx);

            if (!NoMakeUndoData) SetPageThumbnailState(pageThumb, true);
            PageDatas.ReNumberingPageLabel();
            SetPageShiftButtonState();
            ChangeItemAttrAreaVisibility();
            if (ViewSpreadTwoPage && !SpreadTwoPage)
                SetViewSpreadTwoPageSelectLine();
            else
                SetPageSelectLine();
            // needRedraw is set only when the index was clamped. Both pages of the pair (for index
            // 5 these are 4 and 5) are then redrawn and the page buttons updated.
            if (needRedraw)
            {
                if (ViewSpreadTwoPage)
                {
                    RedrawCanvasForViewSpreadMode(CurrentPageIdx / 2 * 2);
                    RedrawCanvasForViewSpreadMode(CurrentPageIdx / 2 * 2 + 1);
                }
                ControlPage3ButtonVisibility();
            }
            ChangeTemplateSelectionState();


            // An empty page has no template, so the list selection and TemplateSelectIdx are
            // cleared to -1.
            if (curPageData.IsEmptyPage)
            {
                this.TemplateListBox.SelectedIndex = this.TemplateSelectIdx = -1;
            }

            // In spread view an odd index is the page shown on CanvasArea2, so that canvas becomes
            // the active one.
            if (ViewSpreadTwoPage && (CurrentPageIdx % 2 == 1) && (CanvasAreaX != CanvasArea2))
                CanvasAreaX = CanvasArea2;

            CheckAndReDispImageAndIllustListBox();
            if ((ViewSpreadTwoPage && !SpreadTwoPage) && espPD)
            {
                RedrawOpositeCanvasForViewSpreadMode();
                ChangeJustFitCanvas(curPageData.SpreadTwoPage, CurrentPageIdx);
            }
            SetAllImageSelectionLB();
        }

        /// <summary>
        /// 現在ページ以降で最初の見開きページの位置に空白ページを挿入するルーチン
        /// </summary>
        private void AdjustEmptyByDeletePage()
        {
            // Inserts a blank page at the first spread page found from the current index on,
            // together with a blank thumbnail. It returns without change when the current page is
            // the last page or no spread page follows.
            if (CurrentPageIdx + 1 >= PageDatas.GetPageCount()) return;
            bool isHit = false;
            int center =  0;
            for (int i = CurrentPageIdx; i < PageDatas.GetPageCount(); i++)
            {
                Grid sa = PageDatas.GetThumbnailGrid(i);
                // The scan starts at the current page itself, so a spread at CurrentPageIdx gets
                // the blank page inserted right at the current index.
                if (PageDatas.IsSpreadTwoPage(sa))
                {
                    isHit = true;
                    center = i;
                    break;
                }
            }
            if (!isHit) return;
            PageDatas.AddPageData(center, new PageData());
            DoBlankPageThumbnailImage(center, BlankPageOperation.INSERT);
        }

        private void PageViewGroup_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Hides the horizontal and vertical guide canvases and checks the RulerOff control.
        /// </summary>
        private void CrossGauge_Click(object sender, RoutedEventArgs e)
        {
            this.CanvasAreaH.Visibility = System.Windows.Visibility.Collapsed;
            this.CanvasAreaV.Visibility = System.Windows.Visibility.Collapsed;
            this.RulerOff.IsChecked = true;
        }
        /// <summary>
        /// Rebuilds the template list box from TemplateList after sorting it by the active sort
        /// option. AddTemplateListBoxItem gets a running count by reference. The selection index is
        /// reset to -1, because list positions may have changed.
        /// </summary>
        private void TemplateListReMake()
        {
            if (TemplateListBox == null) return;
            TemplateListBox.Items.Clear();

            SortTemplateList();

            int index = 0, count = 0;
            for (; index < TemplateList.Count; index++)
            {
                TemplateData tmpDataTree = TemplateList[index];
                this.AddTemplateListBoxItem(tmpDataTree, ref count);
            }
            TemplateSelectIdx = -1;
        }

        /// <summary>
        /// Reorders TemplateList by the one sort flag that is set, and does nothing when none is
        /// set. For each template it counts ImageData and TextData items and averages their Width *
        /// Height areas. The exact-type checks skip items of derived types.
        /// </summary>
        private void SortTemplateList()
        {
            if (!TempImageSizeIsSort && !TempImageCntIsSort && !TempTextSizeIsSort && !TempTextCntIsSort)
                return;

            List<TemplateSortInfo> TemplateSortInfoList = new List<TemplateSortInfo>();
            for (int s = 0; s < TemplateList.Count; s++)
            {
                double AveImageArea = 0, AveTextArea = 0;
                TemplateSortInfo templateSortInfo = new TemplateSortInfo();
                templateSortInfo.ImageCount = 0;
                templateSortInfo.TextCount = 0;

                for (int i = 0; i < TemplateList[s].ItemList.Count; i++)
                {
                    var itemBase = TemplateList[s].ItemList[i];

                    if (itemBase.GetType() == typeof(ImageData))
                    {
                        var itemImage = (ImageData)TemplateList[s].ItemList[i];
                        AveImageArea += itemImage.Width * itemImage.Height;
                        templateSortInfo.ImageCount++;
                    }
                    if (itemBase.GetType() == typeof(TextData))
                    {
                        var itemText = (TextData)TemplateList[s].ItemList[i];
                        AveTextArea += itemText.Width * itemText.Height;
                        templateSortInfo.TextCount++;
                    }
                }
                templateSortInfo.tempData = TemplateList[s];
                // A template with no image (or text) items divides 0 by 0 and gets NaN as its
                // average. Double.CompareTo orders NaN before every number, so such templates come
                // first in ascending order.
                templateSortInfo.AveImageSize = AveImageArea / templateSortInfo.ImageCount;
                templateSortInfo.AveTextSize = AveTextArea / templateSortInfo.TextCount;

                TemplateSortInfoList.Add(templateSortInfo);
            }

            // Each sort uses the array's current order as input, but Array.Sort is not stable, so
            // templates with equal keys may swap places between rebuilds. An unchecked or
            // indeterminate direction box gives ascending order, and a checked box gives
            // descending order.
            var sortArray = TemplateSortInfoList.ToArray();

            if (TempImageSizeIsSort)
            {
                if (TmpImageSizeAscOrDes.IsChecked != true)
                    Array.Sort(sortArray, (a, b) => a.AveImageSize.CompareTo(b.AveImageSize));
                else
                    Array.Sort(sortArray, (a, b) => b.AveImageSize.CompareTo(a.AveImageSize));
            }
            if (TempImageCntIsSort)
            {
                if (TmpImageCntAscOrDes.IsChecked != true)
                    Array.Sort(sortArray, (a, b) => a.ImageCount.CompareTo(b.ImageCount));
                else
                    Array.Sort(sortArray, (a, b) => b.ImageCount.CompareTo(a.ImageCount));
            }
            if (TempTextSizeIsSort)
            {
                if (TmpTextSizeAscOrDes.IsChecked != true)
                    Array.Sort(sortArray, (a, b) => a.AveTextSize.CompareTo(b.AveTextSize));
                else
                    Array.Sort(sortArray, (a, b) => b.AveTextSize.CompareTo(a.AveTextSize));
            }
            if (TempTextCntIsSort)
            {
                if (TmpTextCntAscOrDes.IsChecked != true)
                    Array.Sort(sortArray, (a, b) => a.TextCount.CompareTo(b.TextCount));
                else
                    Array.Sort(sortArray, (a, b) => b.TextCount.CompareTo(a.TextCount));
            }

            // TemplateList is refilled in the sorted order, so the order persists until the next
            // sort. TemplateSelectIdx is cleared, because the old index would point at a different
            // template.
            TemplateList.Clear();
            for (int i = 0; i < sortArray.Length; i++)
                TemplateList.Add(sortArray[i].tempData);

            TemplateSelectIdx = -1;
        }

        /// <summary>
        /// Each of the four sort handlers reads its own check box into its flag. Turning one on
        /// unchecks and clears the other three, so SortTemplateList sees a single key, and the list
        /// is rebuilt. Turning one off only clears its flag and leaves the current order in place.
        /// </summary>
        private void TemplateSortTxCnt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TempTextCntIsSort = (TemplateSortTxCnt.IsChecked == true);
                if (TempTextCntIsSort)
                {
                    TemplateSortTxSize.IsChecked = TemplateSortImCnt.IsChecked = TemplateSortImSize.IsChecked = false;
                    TempImageSizeIsSort = TempImageCntIsSort = TempTextSizeIsSort = false;
                    this.TemplateListReMake();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TemplateSortTxCnt_Click");
            }
        }

        private void TemplateSortTxSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TempTextSizeIsSort = (TemplateSortTxSize.IsChecked == true);
                if (TempTextSizeIsSort)
                {
                    TemplateSortTxCnt.IsChecked = TemplateSortImCnt.IsChecked = TemplateSortImSize.IsChecked = false;
                    TempImageSizeIsSort = TempImageCntIsSort = TempTextCntIsSort = false;
                    this.TemplateListReMake();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TemplateSortTxSize_Click");
            }
        }

        private void TemplateSortImCnt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TempImageCntIsSort = (TemplateSortImCnt.IsChecked == true);
                if (TempImageCntIsSort)
                {
                    TemplateSortTxCnt.IsChecked = TemplateSortTxSize.IsChecked = TemplateSortImSize.IsChecked = false;
                    TempImageSizeIsSort = TempTextSizeIsSort = TempTextCntIsSort = false;
                    this.TemplateListReMake();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TemplateSortImCnt_Click");
            }
        }

        private void TemplateSortImSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TempImageSizeIsSort = (TemplateSortImSize.IsChecked == true);
                if (TempImageSizeIsSort)
                {
                    TemplateSortTxCnt.IsChecked = TemplateSortTxSize.IsChecked = TemplateSortImCnt.IsChecked = false;
                    TempImageCntIsSort = TempTextSizeIsSort = TempTextCntIsSort = false;
                    this.TemplateListReMake();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TemplateSortImSize_Click");
            }
        }
        /// <summary>
        /// Each direction handler rebuilds the list only when its own sort key is active. Otherwise
        /// the new direction is stored in the check box and applied when that key is next chosen.
        /// </summary>
        private void TmpImageSizeAscOrDes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TempImageSizeIsSort)
                    this.TemplateListReMake();
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TmpImageSizeAscOrDes_Click");
            }
        }
        private void TmpImageCntAscOrDes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TempImageCntIsSort)
                    this.TemplateListReMake();
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TmpImageCntAscOrDes_Click");
            }
        }
        private void TmpTextSizeAscOrDes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TempTextSizeIsSort)
                    this.TemplateListReMake();
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TmpTextSizeAscOrDes_Click");
            }
        }
        private void TmpTextCntAscOrDes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TempTextCntIsSort)
                    this.TemplateListReMake();
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "TmpTextCntAscOrDes_Click");
            }
        }

        /// <summary>
        /// Stores the chosen photo sort index. When photos are loaded, it re-sorts them and
        /// refreshes the image selection lists. While ImageSortType is still null, nothing is done.
        /// </summary>
        private void ImageSortType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (ImageSortType == null) return;
                PhotoSortType = ImageSortType.SelectedIndex;

                if (PhotoFileList.Count > 0)
                {
                    this.SortPhotoList();
                    SetAllImageSelectionLB();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "ImageSortType_SelectionChanged");
            }
        }

        private void ImageAscentOrDescent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ImageAscentOrDescent == null) return;
                // A checked box stores 1 and an unchecked or indeterminate one stores 0. The photo
                // list is re-sorted only if it has entries.
                PhotoSortDir = (ImageAscentOrDescent.IsChecked == true ? 1 : 0);
                if (PhotoFileList.Count > 0)
                {
                    this.SortPhotoList();
                    SetAllImageSelectionLB();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "ImageAscentOrDescent_Click");
            }
        }

        private void TabIllust_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void TabImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void TabTemplate_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// The combo read depends on the mode: CArrowStartCombo in template edit mode,
        /// TE_ArrowStartCombo when a custom template is used, and in any other mode the arrow is
        /// left unchanged. A selected shape that is not an MShape throws on the cast, and the error
        /// is shown through DispExceptionMessage.
        /// </summary>
        private void ArrowStartCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (selectedShape != null)
                {
                    if (this.TemplateEditMode)
                        ((MShape)selectedShape).StartArrow = this.CArrowStartCombo.SelectedIndex;
                    else if (this.UseCustomTemplate)
                        ((MShape)selectedShape).StartArrow = this.TE_ArrowStartCombo.SelectedIndex;

                    // The shape is invalidated so it redraws with the new arrow head. In any other
                    // mode it only redraws.
                    selectedShape.InvalidateVisual();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "ArrowStartCombo_SelectionChanged");
            }
        }

        /// <summary>
        /// Same mode choice as for the start arrow, applied to EndArrow from CArrowEndCombo or
        /// TE_ArrowEndCombo.
        /// </summary>
        private void ArrowEndCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (selectedShape != null)
                {
                    if (this.TemplateEditMode)
                        ((MShape)selectedShape).EndArrow = this.CArrowEndCombo.SelectedIndex;
                    else if (this.UseCustomTemplate)
                        ((MShape)selectedShape).EndArrow = this.TE_ArrowEndCombo.SelectedIndex;

                    selectedShape.InvalidateVisual();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "ArrowEndCombo_SelectionChanged");
            }
        }

        /// <summary>
        /// Forwards to Menu_Zoom_Click with null arguments, which that handler does not read.
        /// </summary>
        private void Menu_Zoom2_Click(object sender, SourcedEventArgs e)
        {
            Menu_Zoom_Click(null, null);
        }
        /// <summary>
        /// Enters zoom-range mode. The previous draw mode and cursor are kept in PrevDrawMode and
        /// prevCursor so the earlier state can be restored, any selection is cleared, and the
        /// active canvas shows the zoom-in cursor loaded from the application resources.
        /// </summary>
        private void Menu_Zoom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no drawing tool active, selection mode is switched first. Selected items
                // are then released before the mode changes.
                if (drawMode == DRAW_MODE.DRAW_NONE)
                    this.ChangeViaSelectionMode(false);

                if (selectedList.Count > 0)
                {
                    resetSelectedItem();
                }
                PrevDrawMode = drawMode;
                drawMode = DRAW_MODE.SET_ZOOM_RANGE;
                prevCursor = CanvasAreaX.Cursor;


                Stream sr = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/ZoomIn.cur")).Stream;
                CanvasAreaX.Cursor = new System.Windows.Input.Cursor(sr);
                CurCustomCursor = CustomCursors.ZoomIn;
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "Menu_Zoom_Click");
            }
        }

        private void ChangeToSinglePageView()
        {
            ChangeToSinglePageView(false);
        }
        /// <summary>
        /// Switches from spread view to single-page view. When already in single-page view it only
        /// refits the zoom. Otherwise it finishes text input, saves the pages shown on the
        /// canvases, clears the flag, and reloads the even page of the pair onto CanvasArea1. With
        /// NoChangeCategory true, the template category combo is left untouched.
        /// </summary>
        private void ChangeToSinglePageView(bool NoChangeCategory)
        {
            bool tmpViewSpreadTwoPage = this.ViewSpreadTwoPage;
            bool alreadySaved = false;

            if (!ViewSpreadTwoPage)
            {
                this.SetZoomRatio4JustFitToInnerScrollViewer();
            }
            else
            {
                if (currentTA != null)
                {
                    this.textInputFinish();
                    this.BackToOriginalZoomSettings();
                    CanvasAreaX.Cursor = System.Windows.Input.Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                    drawMode = DRAW_MODE.DRAW_NONE;
                }
                // With two separate pages shown, the even page is saved from CanvasArea1 (or
                // CanvasArea1R) and the odd page from CanvasArea2. CanvasAreaX is pointed at each
                // canvas before its save and restored afterwards. alreadySaved then stops the
                // current page from being saved a second time.
                if (ViewSpreadTwoPage && !SpreadTwoPage)
                {
                    Canvas cArea = CanvasAreaX;
                    if (!this.PageThumbOpositeDir)
                    {
                        CanvasAreaX = CanvasArea1;
                        SavePageContents(CurrentPageIdx / 2 * 2);
                        CanvasAreaX = CanvasArea2;
                        SavePageContents(CurrentPageIdx / 2 * 2 + 1);
                        this.AllClearItemAndETC(CanvasArea2);
                    }
                    else
                    {
                        CanvasAreaX = CanvasArea1R;
                        SavePageContents(CurrentPageIdx / 2 * 2);
                        CanvasAreaX = CanvasArea2;
                        SavePageContents(CurrentPageIdx / 2 * 2 + 1);
                        this.AllClearItemAndETC(CanvasArea1R);
                        this.AllClearItemAndETC(CanvasArea2);
                    }
                    alreadySaved = true;
                    CanvasAreaX = cArea;
                }
                ViewSpreadTwoPage = false;
                this.SetCanvasSettingOnChangePaper();
                // The page is reloaded onto CanvasArea1 when the current page is odd, or whenever
                // thumbnails run in the opposite direction, since that layout used CanvasArea1R.
                // An odd index steps back to its pair's even page (5 becomes 4), and its thumbnail
                // selection moves with it.
                if ((CurrentPageIdx % 2 == 1 && tmpViewSpreadTwoPage) || this.PageThumbOpositeDir)
                {
                    if (!alreadySaved)
                        SavePageContents(CurrentPageIdx);
                    bool orgPageChg = false;
                    if (CurrentPageIdx % 2 == 1 && tmpViewSpreadTwoPage)
                    {
                        SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
                        CurrentPageIdx--;
                        orgPageChg = true;
                    }
                    CanvasAreaX = CanvasArea1;
                    this.AllClearItemAndETC(CanvasArea1);
                    PageData pageData = PageDatas.GetPageData(CurrentPageIdx);
                    if (File.Exists(pageData.TemplateName) || pageData.TemplateTextData != null) fileMgr.ReadTemplateFile(pageData.TemplateName, CanvasArea1, false, pageData, CurrentPageIdx);
                    // For a non-spread page with a back illustration, the cached entry is removed
                    // and the UniqueID reset to -1 before loading, so the illustration is built
                    // again for the single-page canvas.
                    if (!pageData.SpreadTwoPage && pageData.BackIllust != null)
                    {
                        dicIllustCashe.Remove(pageData.BackIllust.UniqueID); pageData.BackIllust.UniqueID = -1;
                    }
                    this.LoadPageContents(CurrentPageIdx, CanvasArea1, false);
                    this.SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), true);
                    if (orgPageChg && !NoChangeCategory)
                        UpdateTemplateCategoryCB(false);
                }
                else
                    CanvasAreaX = CanvasArea1;

                // The crop mask, fit-to-window zoom, page buttons and attribute area are refreshed
                // for the single-page layout.
                this.SetCropMaskAreaBackground(CurrentPageIdx);
                this.SetZoomRatio4JustFitToInnerScrollViewer();
                ControlPage3ButtonVisibility();
                ChangeItemAttrAreaVisibility();
            }
        }

        /// <summary>
        /// Keeps one of the two view toggles checked: PageView1 is forced on unless PageView2 is
        /// checked. The switch runs inside a modal WaitAlertWin that is given the PAGEVIEW_1
        /// process type and this control.
        /// </summary>
        private void PageView1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PageView2.IsChecked != true) PageView1.IsChecked = true;
                if (PageView1.IsChecked == true)
                {
                    PageView2.IsChecked = false;
                    WaitAlertWin wawin = new WaitAlertWin();
                    wawin.TypeOfProcess = WaitAlertWin.ProcessType.PAGEVIEW_1;
                    wawin.toolbarBD = this;
                    wawin.ShowDialog();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "PageView1_Click");
            }
        }

        /// <summary>
        /// Runs the single-page switch, then enables the page operation group when the index is
        /// above 1. It does not disable that group for lower indices.
        /// </summary>
        public void ExecuteChangeToSinglePageView()
        {
            ChangeToSinglePageView();
            if (CurrentPageIdx > 1)
                this.ToolbarGroup_PageOp.IsEnabled = true;
        }

        /// <summary>
        /// 見開き2ページ表示に切り替える。
        /// </summary>
        private void ChangeToSpreadTwoPageView()
        {
            // When spread view is already on, only the zoom is refitted. Otherwise the flag is set
            // first, then any text input is finished before the canvases are refilled.
            if (ViewSpreadTwoPage)
            {
                SetZoomRatio4JustFitToInnerScrollViewer();
            }
            else
            {
                ViewSpreadTwoPage = true;
                if (currentTA != null)
                {
                    this.textInputFinish();
                    this.BackToOriginalZoomSettings();
                    CanvasAreaX.Cursor = System.Windows.Input.Cursors.Arrow;
                    CurCustomCursor = CustomCursors.None;
                    drawMode = DRAW_MODE.DRAW_NONE;
                }
                // The canvases are refilled only when CanvasArea2 is collapsed and the current
                // page is not itself a spread. The current page is saved first, and its thumbnail
                // deselected.
                if (this.CanvasArea2.Visibility == System.Windows.Visibility.Collapsed && !SpreadTwoPage)
                {
                    string tmpPageColor = "";
                    if (CurrentPageIdx % 2 == 0)
                        tmpPageColor = PageColor;

                    SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), false);
                    bool orgPageChange = false;
                    SavePageContents(CurrentPageIdx);
                    // An odd current page becomes the second page of its pair. The index steps
                    // back to the even page (for example 3 to 2), which is loaded onto
                    // CanvasArea1, or onto CanvasArea1R when thumbnails run in the opposite
                    // direction. On 32-bit systems, garbage collection runs between clearing and
                    // loading.
                    if (CurrentPageIdx % 2 == 1)
                    {
                        CurrentPageIdx--;
                        PageData pdRight = PageDatas.GetPageData(CurrentPageIdx);
                        if (!this.PageThumbOpositeDir)
                        {
                            AllClearItemAndETC(CanvasArea1);
                            if (Is32BitOs) this.ExecGarbageCollect();
                            if (File.Exists(pdRight.TemplateName) || pdRight.TemplateTextData != null) fileMgr.ReadTemplateFile(pdRight.TemplateName, CanvasArea1, false, pdRight, CurrentPageIdx);
                            this.LoadPageContents(CurrentPageIdx, CanvasArea1, false);
                        }
                        else
                        {
                            AllClearItemAndETC(CanvasArea1R);
                            if (Is32BitOs) this.ExecGarbageCollect();
                            if (File.Exists(pdRight.TemplateName) || pdRight.TemplateTextData != null) fileMgr.ReadTemplateFile(pdRight.TemplateName, CanvasArea1R, false, pdRight, CurrentPageIdx);
                            this.LoadPageContents(CurrentPageIdx, CanvasArea1R, false);
                        }
                        if (Is32BitOs) this.ExecGarbageCollect();
                        // The template category combo is refreshed because the current page
                        // changed, with a flag telling whether the index is at least 2.
                        bool isInFirstPage = (CurrentPageIdx >= 2);
                        UpdateTemplateCategoryCB(isInFirstPage);
                        tmpPageColor = PageColor;
                        orgPageChange = true;
                    }
                    else if (this.PageThumbOpositeDir)
                    {
                        AllClearItemAndETC();
                        fileMgr.ClearCanvasArea1R();
                        if (Is32BitOs) this.ExecGarbageCollect();
                        PageData pdRight = PageDatas.GetPageData(CurrentPageIdx);
                        if (File.Exists(pdRight.TemplateName) || pdRight.TemplateTextData != null) fileMgr.ReadTemplateFile(pdRight.TemplateName, CanvasArea1R, false, pdRight, CurrentPageIdx);
                        this.LoadPageContents(CurrentPageIdx, CanvasArea1R, false);
                    }
                    if (PageThumbOpositeDir) this.CanvasAreaX = CanvasArea1R;

                    fileMgr.ClearCanvasArea2();
                    if (Is32BitOs) this.ExecGarbageCollect();
                    // The following page is loaded onto CanvasArea2 when the page count shows that
                    // such a page exists.
                    if (PageDatas.GetPageCount() > CurrentPageIdx + 1)
                    {
                        PageData pdLeft = PageDatas.GetPageData(CurrentPageIdx + 1);
                        if (File.Exists(pdLeft.TemplateName) || pdLeft.TemplateTextData != null) fileMgr.ReadTemplateFile(pdLeft.TemplateName, CanvasArea2, false, pdLeft, CurrentPageIdx + 1);
                        this.LoadPageContents(CurrentPageIdx + 1, CanvasArea2, false);
                        if (orgPageChange)
                            this.SetViewSpreadTwoPageSelectLine();
                    }
                    PageColor = tmpPageColor;
                    // The thumbnail of the (possibly changed) current page is selected again after
                    // both canvases are filled.
                    SetPageThumbnailState(PageDatas.GetThumbnailGrid(CurrentPageIdx), true);
                }

                // The paper settings and zoom are applied to the two-page layout whether or not
                // the canvases were refilled.
                this.SetCanvasSettingOnChangePaper();
                this.SetZoomRatio4JustFitToInnerScrollViewer();
                ControlPage3ButtonVisibility();
                ChangeItemAttrAreaVisibility();
            }
        }

        /// <summary>
        /// Mirrors PageView1_Click: PageView2 is forced on unless PageView1 is checked, and the
        /// switch runs in a modal WaitAlertWin with the PAGEVIEW_2 process type.
        /// </summary>
        private void PageView2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PageView1.IsChecked != true) PageView2.IsChecked = true;
                if (PageView2.IsChecked == true)
                {
                    PageView1.IsChecked = false;
                    WaitAlertWin wawin = new WaitAlertWin();
                    wawin.TypeOfProcess = WaitAlertWin.ProcessType.PAGEVIEW_2;
                    wawin.toolbarBD = this;
                    wawin.ShowDialog();
                }
            }
            catch (Exception e1)
            {
                DispExceptionMessage(e1, null, "PageView2_Click");
            }
        }
        /// <summary>
        /// Runs the spread-view switch, then enables the page operation group when the index is
        /// above 1.
        /// </summary>
        public void ExecuteChangeToSpreadTwoPageView()
        {
            ChangeToSpreadTwoPageView();
            if (CurrentPageIdx > 1)
                this.ToolbarGroup_PageOp.IsEnabled = true;
        }

        /// <summary>
        /// Shows or hides the attention line. When shown, its path is rebuilt. When hidden, the
        /// object found under ATTENTION_LINE_PREFIX is removed from the main canvas and, in a
        /// two-separate-page view, also from CanvasArea2 and CanvasArea1R.
        /// </summary>
        private void SetOrResetAttentionArea()
        {
            if (this.DispAttentionArea)
            {
                this.ReMakeAttentionAreaPath();
            }
            else
            {
                Canvas mCanvasArea = this.CanvasArea1;
                // The main canvas is CanvasArea1R only in the opposite-direction layout with two
                // separate pages shown. Otherwise it is CanvasArea1.
                if (this.PageThumbOpositeDir && ViewSpreadTwoPage && !SpreadTwoPage) mCanvasArea = CanvasArea1R;
                int idx = -1;
                // Each canvas is searched twice: once to test that the object exists, and once to
                // fetch it for removal. idx is passed by reference to every lookup.
                if (GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref idx, mCanvasArea) != null)
                {
                    object cObj = GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref idx, mCanvasArea);
                    mCanvasArea.Children.Remove((UIElement)cObj);
                }
                if (ViewSpreadTwoPage && !SpreadTwoPage &&
                    GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref idx, this.CanvasArea2) != null)
                {
                    object cObj = GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref idx, this.CanvasArea2);
                    this.CanvasArea2.Children.Remove((UIElement)cObj);
                }
                if (ViewSpreadTwoPage && !SpreadTwoPage &&
                    GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref idx, this.CanvasArea1R) != null)
                {
                    object cObj = GetObjectFromCanvasByName(ATTENTION_LINE_PREFIX, false, ref idx, this.CanvasArea1R);
                    this.CanvasArea1R.Children.Remove((UIElement)cObj);
                }

            }
        }
    }
}
