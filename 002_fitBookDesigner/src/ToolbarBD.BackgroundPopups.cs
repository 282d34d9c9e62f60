/*
 * Drives the background-illustration popup, the paper-color popup, the order command and left
 * alignment of selected items for a WPF book-editing toolbar. ChangeBackIllust_Click builds a
 * ColorPickerCmykView, fills its category list from folders under IllustBaseDir\Background and
 * wires its events. Choosing a category loads the .pngx thumbnails of that folder, and clicking a
 * thumbnail applies it by index through SetBackgroundIllustPattern. Removing an illustration first
 * pushes an undo record, then stores the chosen range in BackIllustRemoveRange and opens a wait
 * dialog with the BACK_ILLUST_REMOVE process type; BackIllustRemoveExecute reads that field, so
 * the range must be set before it runs. NoUpdateBackIllust and dispatcherTimerB are shared between
 * the popup setup and a one-second timer tick.
 */
using C1.WPF;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.Windows.Threading;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl, IComponentConnector, IStyleConnector
    {
        #region BackIllust関係
        /// <summary>
        /// Clears background illustrations for the range held in BackIllustRemoveRange.
        /// ForAllPages, and ForSpreadPages on a page that is not a two-page spread, rebuild the
        /// pages in range one by one through the shared canvas and then restore the focused page.
        /// Every range then takes the focused page's illustration elements off CanvasAreaX and
        /// resets its PageData.
        /// </summary>
        public void BackIllustRemoveExecute()
        {
            // Fetched before the loop because the loop reloads the canvas for other pages; this
            // PageData is used at the end to put the focused page back and clear it.
            PageData pagedataFocus = this.PageDatas.GetPageData(this.CurrentPageIdx);

            // Range One, or a spread range on a page that already is a two-page spread, skips the
            // loop entirely. Only the steps after the block then run, and they clear both
            // illustrations of a spread page.
            if (BackIllustRemoveRange == ApplyRanges.ForAllPages || (BackIllustRemoveRange == ApplyRanges.ForSpreadPages && !pagedataFocus.SpreadTwoPage))
            {
                //現在ページの情報をPageDataに戻す（すでに戻しているのでやらなくてもいいかも知れないけど、念のため入れておく）
                SavePageContents(CurrentPageIdx);

                // The default range is every page, from index 0 to count - 1.
                int iStart = 0;
                int iEnd   = PageDatas.GetPageCount() - 1;

                // 見開きの場合、自分だけで完結させてもらう（見開きページの取り扱い方が分からん・・・）
                if (BackIllustRemoveRange == ApplyRanges.ForSpreadPages)
                {
                    // Pages pair as even with the next and odd with the previous, and only the
                    // facing page goes through the loop. For example, CurrentPageIdx 4 processes
                    // only page 5, and 5 processes only page 4. The focused page itself is cleared
                    // after the block.
                    if ((CurrentPageIdx) % 2 == 0)
                    {
                        iStart = iEnd = CurrentPageIdx + 1;
                    }
                    else
                    {
                        iStart = iEnd = CurrentPageIdx - 1;
                    }
                }

                for (int i = iStart; i <= iEnd; i++)
                {
                    PageData pagedata = this.PageDatas.GetPageData(i);
                    // Empty pages have nothing to rebuild and are skipped.
                    if (pagedata.IsEmptyPage) continue;

                    //背景イラストを取り除く
                    pagedata.BackIllust = pagedata.BackIllust2 = null;
                    // -1 marks both illustration slots as having no ID, matching the null elements
                    // set just before.
                    pagedata.BackIllustID = pagedata.BackIllustID2 = -1;

                    //背景イラストを消した状態で作り直し
                    ChangeJustFitCanvas(pagedata.SpreadTwoPage, i);
                    AllClearItemAndETC();
                    if (File.Exists(pagedata.TemplateName) || pagedata.TemplateTextData != null)
                        this.fileMgr.ReadTemplateFile(pagedata.TemplateName, null, false, pagedata, i);

                    LoadPageContents(i, null, false);
                    WaitDrawFinishAndRemakePageThumb(i, true, false);

                    // A spread page occupies two indices, so this extra step plus the loop's own
                    // step skips its second index; a spread at index 2 is followed by index 4.
                    if (pagedata.SpreadTwoPage)
                        i++;
                }
                // Called once, after every page in range has been rebuilt.
                RedrawOpositeCanvasForViewSpreadMode();

                // The canvas still shows the last page handled in the loop, so the focused page is
                // rebuilt the same way before its own illustration is cleared below.
                ChangeJustFitCanvas(pagedataFocus.SpreadTwoPage, CurrentPageIdx);
                AllClearItemAndETC();
                if (File.Exists(pagedataFocus.TemplateName) || pagedataFocus.TemplateTextData != null)
                    this.fileMgr.ReadTemplateFile(pagedataFocus.TemplateName, null, false, pagedataFocus, CurrentPageIdx);

                LoadPageContents(CurrentPageIdx);
            }

            // Runs for every range. The focused page's illustration element is taken off the
            // canvas directly and its PageData slot reset.
            CanvasAreaX.Children.Remove(pagedataFocus.BackIllust);
            pagedataFocus.BackIllust = null;
            pagedataFocus.BackIllustID = -1;
            // Only a two-page spread uses the second illustration slot.
            if (pagedataFocus.SpreadTwoPage)
            {
                CanvasAreaX.Children.Remove(pagedataFocus.BackIllust2);
                pagedataFocus.BackIllust2 = null;
                pagedataFocus.BackIllustID2 = -1;
            }
            // The no-argument overload remakes the thumbnail of the current page.
            WaitDrawFinishAndRemakePageThumb();     //直りはするが時間かかる

            // BackIllustView is null once its popup has closed. When it is still open, its remove
            // button is disabled because nothing is left to remove.
            if (BackIllustView != null) BackIllustView.BackIllustRemove.IsEnabled = false;  // ChangeBackIllust_Clickをしたまま削除した場合
        }
        #endregion
        #region 背景に貼るイラスト画像　イベント処理
        /// <summary>
        /// Builds an undo record that matches the checked range button, pushes it, sets
        /// BackIllustRemoveRange and then runs the removal under a modal wait dialog. Range 1
        /// stores one name, range 2 stores the focused page and its facing page, and otherwise one
        /// entry is stored per page.
        /// </summary>
        private void BackIllustRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WaitAlertWin waitWin;
                PageData pagedataFocus = PageDatas.GetPageData(CurrentPageIdx);
                // With no page or no illustration, it returns before any undo entry is pushed.
                if (pagedataFocus == null || pagedataFocus.BackIllust == null) return;
                
                PageData pagedataOpo = null;
                
                UndoBackIllust undoData = new UndoBackIllust();

                if (BackIllustView.ApplyRange1.IsChecked == true)
                {
                    // strColors is only filled when the illustration has a non-empty OrgColor;
                    // otherwise it stays unset.
                    if (pagedataFocus.BackIllust != null && pagedataFocus.BackIllust.OrgColor != "")
                        undoData.strColors = new string[1] { pagedataFocus.BackIllust.OrgColor };

                    if (pagedataFocus.BackIllust == null)
                        undoData.OrgIllustNames = new string[1] { "" };
                    else
                        undoData.OrgIllustNames = new string[1] { pagedataFocus.BackIllust.FileName };

                    undoData.ApplyRange = (int)ApplyRanges.One;
                }
                else if (BackIllustView.ApplyRange2.IsChecked == true)
                {
                    // Slot 0 holds the focused page and slot 1 its facing page.
                    undoData.OrgIllustNames = new string[2];

                    if (pagedataFocus.BackIllust == null)
                        undoData.OrgIllustNames[0] = "";
                    else
                        undoData.OrgIllustNames[0] = pagedataFocus.BackIllust.FileName;

                    // This tests the toolbar's SpreadTwoPage, not the page's own flag. The facing
                    // index follows the same even/odd rule as BackIllustRemoveExecute, so index 3
                    // looks at page 2. When the view is a spread, slot 1 stays null.
                    if (!SpreadTwoPage)
                    {
                        int iDir = (CurrentPageIdx % 2 == 0) ? 1 : -1;
                        pagedataOpo = PageDatas.GetPageData(CurrentPageIdx + iDir);
                        if (pagedataOpo.BackIllust == null)
                            undoData.OrgIllustNames[1] = "";
                        else
                            undoData.OrgIllustNames[1] = pagedataOpo.BackIllust.FileName;
                    }

                    if (pagedataFocus.BackIllust != null && pagedataFocus.BackIllust.OrgColor != "")
                    {
                        if (SpreadTwoPage)
                            undoData.strColors = new string[1] { pagedataFocus.BackIllust.OrgColor };
                        else
                        {
                            // Two colors are stored only when the focused page has an OrgColor;
                            // the facing page contributes "" if it has no illustration.
                            undoData.strColors = new string[2] { pagedataFocus.BackIllust.OrgColor, (pagedataOpo.BackIllust == null) ? "" : pagedataOpo.BackIllust.OrgColor };
                        }
                    }

                    undoData.ApplyRange = (int)ApplyRanges.ForSpreadPages;
                }
                else
                {
                    // Runs for ApplyRange3, and also when no range button is checked. Both arrays
                    // are sized to the page count so each index matches its page index, and pages
                    // without an illustration get "".
                    int iPageCount = this.PageDatas.GetPageCount();

                    undoData.strColors = new string[iPageCount];
                    undoData.OrgIllustNames = new string[iPageCount];

                    for (int i = 0; i < iPageCount; i++)
                    {
                        PageData pagedata = this.PageDatas.GetPageData(i);

                        if (pagedata.BackIllust != null)
                        {

                            if (pagedata.BackIllust != null && pagedata.BackIllust.OrgColor != "")
                                undoData.strColors[i] = pagedata.BackIllust.OrgColor;
                            else
                                undoData.strColors[i] = "";

                            undoData.OrgIllustNames[i] = pagedata.BackIllust.FileName;
                        }
                        else 
                            undoData.strColors[i] = undoData.OrgIllustNames[i] = "";
                    }
                    undoData.ApplyRange = (int)ApplyRanges.ForAllPages;
                }
                // FileName is never null-dereferenced here, because of the early return above.
                undoData.IllustName = pagedataFocus.BackIllust.FileName;

                //---------------------------------------------
                // Undoスタックにプッシュ
                AddToUndo(new object[] { undoData }, UndoManager.DataTypes.BACK_ILLUST, CurrentPageIdx, -1);

                // Stays One when none of the three range buttons is checked.
                BackIllustRemoveRange = ApplyRanges.One;

                if (BackIllustView.ApplyRange1.IsChecked == true)
                    BackIllustRemoveRange = ApplyRanges.One;
                else if (BackIllustView.ApplyRange2.IsChecked == true)
                    BackIllustRemoveRange = ApplyRanges.ForSpreadPages;
                else if (BackIllustView.ApplyRange3.IsChecked == true)
                    BackIllustRemoveRange = ApplyRanges.ForAllPages;

                // ShowDialog blocks until the wait window closes, so the button and attribute-area
                // visibility are refreshed only after the removal has finished.
                waitWin = new WaitAlertWin();
                waitWin.toolbarBD = this;
                waitWin.TypeOfProcess = WaitAlertWin.ProcessType.BACK_ILLUST_REMOVE;
                waitWin.ShowDialog();

                this.ControlPage3ButtonVisibility();
                this.ChangeItemAttrAreaVisibility();
           }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "BackIllustRemove_Click", "");
            }
        }
        #endregion
        #region イベント処理：BackIllustPopup
        /// <summary>
        /// Clearing the field makes the next ChangeBackIllust_Click build a new popup instead of
        /// taking its close branch.
        /// </summary>
        private void BackIllustPopup_Closed(object sender, EventArgs e)
        {
            try
            {
                if (BackIllustView != null) BackIllustView = null;
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "BackIllustPopup_Closed", "");
            }
        }
        /// <summary>
        /// Hands the popup to the view's SetPopupWindowHookProc each time it opens.
        /// </summary>
        private void BackIllstViewPopup_Opened(object sender, EventArgs e)
        {
            BackIllustView.SetPopupWindowHookProc(BackIllustView.popup);
        }

        /// <summary>
        /// The cursor change marks the label as the drag handle for moving the popup.
        /// </summary>
        private void BackIllustLabel_MouseEnter(object sender, MouseEventArgs e)
        {
            BackIllustView.popup.Cursor = BackIllustView.BackIllustLabel.Cursor = Cursors.ScrollAll;
        }

        private void BackIllustLabel_MouseLeave(object sender, MouseEventArgs e)
        {
            BackIllustView.popup.Cursor = BackIllustView.BackIllustLabel.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Drag start: it keeps the mouse position relative to the popup and the popup's offsets at
        /// that moment. Capturing the mouse keeps move and up events coming to the label while the
        /// pointer leaves it.
        /// </summary>
        private void BackIllustLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BIPopupStartPos = e.GetPosition(BackIllustView.popup);
            BIPopupOrgOffset = new System.Windows.Point(BackIllustView.popup.HorizontalOffset, BackIllustView.popup.VerticalOffset);
            BackIllustView.BackIllustLabel.CaptureMouse();
        }

        /// <summary>
        /// The new offset is the original offset moved by the pointer travel. With a start X of
        /// 100, an original offset of 400 and a current X of 130, the result is 400 - (100 - 130) =
        /// 430, so the popup moves 30 to the right.
        /// </summary>
        private void BackIllustLabel_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            System.Windows.Point crrPos = e.GetPosition(BackIllustView.popup);
            BackIllustView.popup.HorizontalOffset = BIPopupOrgOffset.X - (BIPopupStartPos.X - crrPos.X);
            BackIllustView.popup.VerticalOffset = BIPopupOrgOffset.Y - (BIPopupStartPos.Y - crrPos.Y);
        }

        private void BackIllustLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag started in BackIllustLabel_MouseLeftButtonDown.
            if (BackIllustView.BackIllustLabel.IsMouseCaptured)
                BackIllustView.BackIllustLabel.ReleaseMouseCapture();
        }
        #endregion
        #region イベント処理： 背景に貼るイラスト画像
        /// <summary>
        /// Toggle: when a view exists it is closed, removed from ToolbarGroup_PageOp2 and dropped,
        /// and the method returns. Otherwise a new view is built with the pattern list, the
        /// category combo, the remove button and the drag handlers, then it is placed next to the
        /// button and opened.
        /// </summary>
        private void ChangeBackIllust_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //ベタ
                if (BackIllustView != null)
                {
                    if (BackIllustView.popup.IsOpen)
                        BackIllustView.popup.IsOpen = false;

                    ToolbarGroup_PageOp2.Items.Remove(BackIllustView);
                    BackIllustView = null;
                    return;
                }

                BackIllustView = new ColorPickerCmykView();
                BackIllustView.Range1ToolTipTitle = "範囲指定（選択ページのみ）";
                BackIllustView.Range1ToolTip      = "背景イラストの配置・解除・色指定を「選択ページのみ」に適用します";
                BackIllustView.Range2ToolTipTitle = "範囲指定（見開き）";
                BackIllustView.Range2ToolTip      = "背景イラストの配置・解除・色指定を「見開きページ」に適用します";
                BackIllustView.Range3ToolTipTitle = "範囲指定（全ページ）";
                BackIllustView.Range3ToolTip      = "背景イラストの配置・解除・色指定を「全ページ」に適用します";
                BackIllustView.DontCloseColorSelected = true;
                // Kept true while the popup is set up. It is cleared at the end when no timer was
                // started; otherwise BackIllustNoChange_Tick clears it one second later.
                NoUpdateBackIllust = true;

                BackIllustView.PatternListBox.Visibility = Visibility.Visible;
                BackIllustView.PatternIsOff.Click += new RoutedEventHandler(PatternIsOff_Click);

                BackIllustView.BorderBackIllust.Visibility = Visibility.Visible;
                BackIllustView.BackIllustSelect.Visibility = Visibility.Visible;
                BackIllustView.IllustCategory.SelectionChanged += new SelectionChangedEventHandler(IllustCategory_SelectionChanged);
                BackIllustView.SelectedColorChanged += new Action<System.Windows.Media.Color>(BackIllust_SelectedColorChanged);

                BackIllustView.BackIllustRemove.Visibility = Visibility.Visible;
                // Disabled by default; it is enabled further down only when the current page
                // already has an illustration.
                BackIllustView.BackIllustRemove.IsEnabled = false;
                BackIllustView.BackIllustRemove.Click += new RoutedEventHandler(BackIllustRemove_Click);

                BackIllustView.popup.Closed += new EventHandler(BackIllustPopup_Closed);
                BackIllustView.popup.Opened += new EventHandler(BackIllstViewPopup_Opened);

                BackIllustView.RebuildCustomColorPanel();
                BackIllustView.BackIllustLabel.MouseEnter += new MouseEventHandler(BackIllustLabel_MouseEnter);
                BackIllustView.BackIllustLabel.MouseLeave += new MouseEventHandler(BackIllustLabel_MouseLeave);
                BackIllustView.BackIllustLabel.MouseLeftButtonDown += new MouseButtonEventHandler(BackIllustLabel_MouseLeftButtonDown);
                BackIllustView.BackIllustLabel.MouseMove += new MouseEventHandler(BackIllustLabel_MouseMove);
                BackIllustView.BackIllustLabel.MouseUp += new MouseButtonEventHandler(BackIllustLabel_MouseUp);

                //現在選択しているパターンのカテゴリ名を取得し、選択状態にする
                string orgCategoryName = "";
                if (PageDatas.GetPageData(CurrentPageIdx).BackIllust != null)
                {
                    PageData pd = PageDatas.GetPageData(CurrentPageIdx);
                    // The category is the second-to-last path segment, that is, the folder holding
                    // the file: "...\Background\Flowers\rose.pngx" gives "Flowers".
                    string[] str = pd.BackIllust.FileName.Split('\\');
                    orgCategoryName = str[str.Length - 2];

                    BackIllustView.BackIllustRemove.IsEnabled = true;   // 背景イラストが配置されている場合

                    // The original CMYK color is passed to the view only when it is non-empty.
                    if (pd.BackIllust.OrgColor != null && pd.BackIllust.OrgColor != "")
                        BackIllustView.OrgCmykColor = pd.BackIllust.OrgColor;
                }


                //カテゴリ一覧を作成
                string[] dirs = System.IO.Directory.GetDirectories(this.IllustBaseDir + "\\Background", "*", System.IO.SearchOption.AllDirectories);
                // Every folder under Background, at any depth, becomes a category that shows only
                // its last path part. Two folders with the same name show the same label, and
                // each lists its own folder.
                for (int i = 0; i < dirs.Length; i++)
                {
                    ComboBoxItem cbitem = new ComboBoxItem();
                    // Content shows only the text after the last backslash, while Tag keeps the
                    // full path that IllustCategory_SelectionChanged lists files from.
                    int iLen = dirs[i].LastIndexOf('\\');
                    cbitem.Content = dirs[i].Substring(iLen + 1);
                    cbitem.Tag = dirs[i];

                    BackIllustView.IllustCategory.Items.Add(cbitem);
                    // Matching is by folder name only, so each same-named folder selects again and
                    // starts a timer; the last match wins. Setting SelectedIndex raises
                    // SelectionChanged, whose handler is already attached, so the patterns load
                    // right away.
                    if (orgCategoryName == (string)cbitem.Content)
                    {
                        BackIllustView.IllustCategory.SelectedIndex = BackIllustView.IllustCategory.Items.Count - 1;

                        // これがないと、SelectedColorChanged（で対処できないとき）が誤動作する（直後にIllustCategoryで選択したらこの処理が走るのはなぜ？）
                        dispatcherTimerB = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                        // A one-second single-shot delay; BackIllustNoChange_Tick stops the timer
                        // on its first tick.
                        dispatcherTimerB.Interval = new TimeSpan(0, 0, 1);
                        dispatcherTimerB.Tick += new EventHandler(BackIllustNoChange_Tick);
                        dispatcherTimerB.Start();
                    }
                }

                BackIllustView.ColorButton.IsChecked = true;
                BackIllustView.ColorButton.Visibility = Visibility.Collapsed;
                // The all-pages range button is hidden in this popup, leaving ranges 1 and 2 to
                // choose from.
                BackIllustView.ApplyRange3.Visibility = Visibility.Collapsed;

                //右クリック起動じゃない場合はこの指定に
                BackIllustView.popup.Placement = PlacementMode.Absolute;
                // With Absolute placement the offsets are screen coordinates. The point (30,40)
                // inside the button is converted to screen space and shifted by (30,55); if it
                // maps to (200,100), the popup opens at (230,155).
                var buttonScreenPos = ChangeBackIllust.PointToScreen(new System.Windows.Point(30, 40));
                BackIllustView.popup.HorizontalOffset = buttonScreenPos.X + 30;
                BackIllustView.popup.VerticalOffset = buttonScreenPos.Y + 55;

                BackIllustView.popup.IsOpen = true;
                BackIllustView.toolbarBD = this;
                // Adding the view to the toolbar group is undone by the toggle branch above.
                ToolbarGroup_PageOp2.Items.Add(BackIllustView);

                // No matching category means no timer was started, so updates are re-enabled at
                // once.
                if (dispatcherTimerB == null)
                    NoUpdateBackIllust = false;

            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "ChangeBackIllust_Click", "");
            }
        }

        private void BackIllustNoChange_Tick(object sender, EventArgs e)
        {
            // The null check plus the reset make the tick act once: the flag is cleared and the
            // timer stopped and dropped.
            if (dispatcherTimerB != null)
            {
                NoUpdateBackIllust = false;
                dispatcherTimerB.Stop();
                dispatcherTimerB = null;
            }
        }

        /// <summary>
        /// Rebuilds IllustBmpNames and the pattern list from the files directly inside the selected
        /// folder, not its subfolders. Only the exact ".pngx" extension is taken. Each list item is
        /// a Grid holding a WrapPanel with the image and a hidden label that carries the item's
        /// index.
        /// </summary>
        private void IllustCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBoxItem cbItem = (ComboBoxItem)BackIllustView.IllustCategory.SelectedItem;

                // Both lists start empty and receive one entry per .pngx file in the same order,
                // so the index in each label is also the position of that file in IllustBmpNames.
                IllustBmpNames = new List<string>();
                BackIllustView.PatternListBox.Items.Clear();

                string[] files = System.IO.Directory.GetFiles((string)cbItem.Tag);
                foreach (string fileName in files)
                {
                    if (System.IO.Path.GetExtension(fileName) == ".pngx")
                    {
                        BitmapImage bmp = LoadIllustFileToBitmap(fileName);
                        IllustBmpNames.Add(fileName);

                        //グリッドとImageを分ける
                        Grid illustGrid = new Grid();
                        illustGrid.Margin = new Thickness(5, 10, 5, 10);
                        illustGrid.Background = new SolidColorBrush(Colors.White);
                        System.Windows.Media.Effects.DropShadowEffect de = new System.Windows.Media.Effects.DropShadowEffect();
                        de.BlurRadius = 5;
                        de.Direction = 315;
                        de.RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality;
                        de.ShadowDepth = 2;
                        illustGrid.Effect = de;

                        WrapPanel wp = new WrapPanel();
                        illustGrid.Children.Add(wp);
                        illustGrid.MouseLeftButtonDown += new MouseButtonEventHandler(IllustGrid_MouseLeftButtonDown);

                        System.Windows.Controls.Image illustImg = new System.Windows.Controls.Image();
                        // The width is the list width minus 20, and the height follows the
                        // bitmap's aspect ratio minus 20. With a list width of 200 and a 400x300
                        // bitmap, the width is 180 and the height 0.75 * 180 - 20 = 115.
                        illustImg.Width = BackIllustView.PatternListBox.Width - 20;
                        illustImg.Height = bmp.Height / bmp.Width * illustImg.Width - 20;
                        illustImg.Source = bmp;
                        illustImg.Stretch = Stretch.Uniform;
                        RenderOptions.SetBitmapScalingMode(illustImg, BitmapScalingMode.HighQuality);
                        wp.Children.Add(illustImg);
                        wp.Width = illustImg.Width + 2;
                        wp.Height = illustImg.Height + 2;
                        wp.HorizontalAlignment = HorizontalAlignment.Left;
                        wp.VerticalAlignment = VerticalAlignment.Top;
                        Label lb = new Label();
                        // Items.Count before the Add gives the 0-based index of this item.
                        lb.Content = BackIllustView.PatternListBox.Items.Count.ToString();
                        lb.Visibility = Visibility.Collapsed;
                        wp.Children.Add(lb);
                        BackIllustView.PatternListBox.Items.Add(illustGrid);

                        // Pre-selects the thumbnail whose file is the current page's illustration.
                        if (PageDatas.GetPageData(CurrentPageIdx).BackIllust != null)
                        {
                            PageData pd = PageDatas.GetPageData(CurrentPageIdx);
                            if (pd.BackIllust.FileName == fileName)
                                BackIllustView.PatternListBox.SelectedIndex = BackIllustView.PatternListBox.Items.Count - 1;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "IllustCategory_SelectionChanged", "");
            }
        }

        private void IllustGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Relies on the layout built in IllustCategory_SelectionChanged: the WrapPanel is the
            // grid's first child and the hidden index label is the panel's second child.
            WrapPanel wp = (WrapPanel)((Grid)sender).Children[0];
            Label lb = (Label)wp.Children[1];

            // The label's index is parsed and passed with Transparent and an empty string as the
            // color arguments.
            SetBackgroundIllustPattern(int.Parse((string)lb.Content), false, Colors.Transparent, "");
            if (BackIllustView != null) BackIllustView.BackIllustRemove.IsEnabled = true;   // パターンを追加した場合
        }
        #endregion
        #region イベント処理： 白紙の色の変更
        private void BackColorPopup_Closed(object sender, EventArgs e)
        {
            // Clearing the field makes the next ChangeBackground_Click open a fresh picker.
            if (BackColorPicker != null) BackColorPicker = null;
        }

        /// <summary>
        /// Same toggle as the illustration popup: an existing picker is closed and removed.
        /// Otherwise a new picker opens at the mouse, preset to the current page's BackColor, and
        /// it is published in BackColorPicker.
        /// </summary>
        private void ChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //ベタ
                if (BackColorPicker != null)
                {
                    if (BackColorPicker.popup.IsOpen)
                        BackColorPicker.popup.IsOpen = false;

                    ToolbarGroup_PageOp2.Items.Remove(BackColorPicker);
                    BackColorPicker = null;
                    return;
                }

                if (BackColorPicker == null)
                {
                    BackColorPickerView = new ColorPickerCmykView();
                    BackColorPickerView.PatternSelectLabel.Visibility = Visibility.Collapsed;
                    BackColorPickerView.SelectedColorChanged += new Action<System.Windows.Media.Color>(PaperBackgroud_SelectedColorChanged);
                    BackColorPickerView.popup.Closed += new EventHandler(BackColorPopup_Closed);
                    // The eyedropper color is reset each time a new picker is built.
                    BackSpuitColor = Colors.Transparent;

                    BackColorPickerView.ApplyRange3.Visibility = Visibility.Visible;
                    BackColorPickerView.ColorButton.IsChecked = true;
                    BackColorPickerView.ColorButton.Visibility = Visibility.Collapsed;
                    BackColorPickerView.RebuildCustomColorPanel();
                    BackColorPickerView.popup.Placement = PlacementMode.Mouse;
                    BackColorPickerView.popup.IsOpen = true;
                    ToolbarGroup_PageOp2.Items.Add(BackColorPickerView);

                    // The page count is checked before the current page is read, so an empty book
                    // opens the picker without a preset color.
                    if (PageDatas.GetPageCount() > 0)
                    {
                        PageData pd = PageDatas.GetPageData(CurrentPageIdx);
                        if(pd.BackColor != null && pd.BackColor != "")
                            BackColorPickerView.OrgCmykColor = pd.BackColor;
                    }

                    BackColorPickerView.toolbarBD = this;
                    // Assigned last, so the toggle branch on the next click sees the fully built
                    // picker.
                    BackColorPicker = BackColorPickerView;
                }

                BackColorPicker.popup.IsOpen = true;
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "ChangeBackground_Click", "");
            }
        }
        #endregion

        private void Menu_Order_Click_1(object sender, SourcedEventArgs e)
        {
            // Forwards with null arguments; Menu_Order_Click uses neither of them.
            Menu_Order_Click(null, null);
        }
        #region 注文する
        /// <summary>
        /// Four paths. On a 32-bit OS outside PrintModeFor32BitOs, unsaved changes block the order.
        /// On a 64-bit OS, a checklist must be confirmed. On a 32-bit OS, the work is handed to a
        /// separate process and the editor processes are killed. Otherwise the view switches to
        /// single pages and OrderWindow opens modally.
        /// </summary>
        private void Menu_Order_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = System.Windows.Application.Current as App;

                // IsTouchData means unsaved changes; the user must save before the hand-off below.
                if (!app.PrintModeFor32BitOs && Is32BitOs && PageDatas.IsTouchData())
                {
                    MessageBox2.ShowOK("変更があるようです。保存してから注文して下さい。", "注文", "確認(_O)", MessageBoxImage.Warning);
                    return;
                }

                // Both OK and the checkbox, returned through ref bCheck, are required; missing the
                // checkbox shows a follow-up message and stops.
                if (!Is32BitOs)
                {
                    MessageBox2.UseLineSpacing = true;
                    MessageBox2.LineSpacing = 24;

                    bool bCheck = false;
                    MessageBoxResult result = MessageBox2.ShowOK(
                        "☑PDFリーダーは「最新版Adobe Acrobat Reader」を必ず使用\r\n" +
                        "☑内トンボのページ内側3mm以内は、製本時に断裁リスクあり\r\n" +
                        "☑フチなし印刷部分は、「塗り足し不足」がないか確認を\r\n" +
                        "☑画像データ形式（jpeg・png）の小さすぎる文字は使用しない\r\n" +
                        "☑注文前に「よくあるデータ作成ミス」を必ず確認！\r\n" +
                        "☑印刷注文は「受注生産」のため原則キャンセルできません\r\n" +
                        "☑無料キャンセル可能な場合も、原則注文後２時間以内\r\n\r\n" +
                        "下記リンクでlantera.exampleを表示（ブラウザが開く）\r\n\r\n", "注文前の重要な確認", "閉じる(_O)", MessageBoxImage.Question, true, ref bCheck, false, "「よくあるデータ作成ミス」を確認済み", 800, true,
                        "https://lantera.example/howto/howto-202/", "よくあるデータ作成ミス（注文前に確認必須）\r\n",
                        "https://lantera.example/extra/schedule/", "印刷注文物の「出荷予定日」の確認\r\n",
                        "https://lantera.example/howto/howto-162/", "注文方法（データアップロードと印刷注文）の説明\r\n",
                        "https://lantera.example/howto/howto-186/", "注文に失敗する場合\r\n");
                    // Line spacing is switched back off so later message boxes use the normal
                    // layout.
                    MessageBox2.UseLineSpacing = false;

                    if (result != MessageBoxResult.OK)
                        return;
                    if (!bCheck)
                    {
                        MessageBox2.ShowOK("前画面の「よくあるデータ作成ミス」をブラウザで開き、内容を確認して、\r\n" +
                                           "チェックボックスにチェックをつけてから、「閉じる」ボタンを押してください。", "「よくあるデータ作成ミス」の確認", "閉じる(_O)", MessageBoxImage.Question, 800);
                        return;
                    }
                }

                // The user confirms with a restart checkbox that defaults to checked. The helper
                // is started by a relative file name after the current directory is set to this
                // program's folder.
                if (!app.PrintModeFor32BitOs && Is32BitOs)
                {
                    string strMessage = "「注文する（データアップロード）」を行うと、いったんbookumaを終了してPDF作成を行い、その後bookumaを再起動して、元の作業画面を自動表示します。（32bit-OSパソコン限定措置）。\r\n" +
                                        "PDF作成後、bookumaの再起動を希望しない場合、「注文後に、再起動する」のチェックを外して、「注文する（データアップロード）」を実行してください。\r\n" +
                                        "※32bit版でのご注文の場合、このデータアップロード完了後に、ホンラボサーバーにて、印刷用データ処理を行います。データ処理完了後、「アップロード完了通知と印刷注文方法のご案内 dalvovex」というタイトルのメールをお送りします。メール到着後に、メール記載URLから印刷のご注文手続きをお願いいたします。";
                    bool bReStart = true;
                    var res = MessageBox2.ShowOKCancelwithChk(strMessage, "注文", "注文する（データアップロード）", " キャンセル ", MessageBoxImage.Question, "注文後に、再起動する", ref bReStart);
                    if (res != MessageBoxResult.OK) return;


                    //32bit版未対応があるので、32bit版モジュールを、以降を実行する
                    //現在のパスを取得
                    string strPath = Environment.GetCommandLineArgs()[0];
                    string strCD = System.IO.Path.GetDirectoryName(strPath);
                    //カレントディレクトリを変更
                    System.IO.Directory.SetCurrentDirectory(strCD);

                    // Runs before the helper process is started.
                    FinalProcessForSaveToFiles();

                    //起動中のBookEditorを取得
                    System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcessesByName("BookEditor");
                    if (ps == null || ps.Length == 0)
                        ps = System.Diagnostics.Process.GetProcessesByName("BookEditor.vshost");

                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                    p.StartInfo.FileName = "PDFController32.exe";
                    StringBuilder strArgs = new StringBuilder();
                    // The resulting arguments look like /Book="x" /CurPageIdx=3 /ZoomRatio=1.5
                    // /Window=top,left,width,height /ReStart=True /ForOrder, with /Manager
                    // appended for ForManager; the window values are given in that order.
                    strArgs.Append("/Book=\"" + strBookFileName + "\"");
                    strArgs.Append(string.Format(" /CurPageIdx={0} /ZoomRatio={1}", CurrentPageIdx, CanvasZoom.Value));
                    strArgs.Append(string.Format(" /Window={0},{1},{2},{3}",
                            Application.Current.MainWindow.Top, Application.Current.MainWindow.Left, Application.Current.MainWindow.Width, Application.Current.MainWindow.Height));
                    strArgs.Append(string.Format(" /ReStart={0} /ForOrder", bReStart));
                    if (App.ForManager) strArgs.Append(" /Manager");
                    p.StartInfo.Arguments = strArgs.ToString();
                    p.Start();

                    // Every process found by those names is killed only after the helper has
                    // started.
                    foreach (var psx in ps) psx.Kill();
                    return;
                }

                // The touch flag is recorded before ChangeSingleViewForPrint. If the flag is set
                // only after the switch, it is cleared, so the view change alone does not count as
                // an unsaved edit.
                bool bSave = PageDatas.IsTouchData();
                ChangeSingleViewForPrint();
                if (!bSave && PageDatas.IsTouchData())
                    PageDatas.ClearTouchFlag();


                //通常版
                OrderWindow orderWindow = new OrderWindow();
                // myParent is set before ShowDialog; the dialog result is not read.
                orderWindow.myParent = this;
                bool? result2 = orderWindow.ShowDialog();
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "Menu_Order_Click", "");
            }
        }

        #endregion
        #region 配置部品操作処理/////////// NESTで禁止 ///////////
        #region 配置そろえ
        /// <summary>
        /// Returns an element's box in CanvasAreaX coordinates, transforming its render bounds by
        /// default. Lines use their endpoints: (50,80)-(10,20) gives Rect(10,20,40,60). ImageRect
        /// uses its Canvas Left/Top with Width/Height, and Path uses the min/max of its figure
        /// points.
        /// </summary>
        System.Windows.Rect GetElementToRectBounds(System.Windows.FrameworkElement element)
        {
            System.Windows.Rect boundingBox = element.TransformToVisual(CanvasAreaX).TransformBounds(new Rect(element.RenderSize));

            //線またはQShapeは、RectじゃないのでRectに変換
            if (element.GetType() == typeof(MShape) && ((MShape)element).Type == MShape.ShapeType.Line)
            {
                MShape line = (MShape)element;
                boundingBox = new Rect((line.X1 < line.X2) ? line.X1 : line.X2, (line.Y1 < line.Y2) ? line.Y1 : line.Y2, 0, 0);
                boundingBox.Width  = Math.Abs(line.X2 - line.X1);
                boundingBox.Height = Math.Abs(line.Y2 - line.Y1);
            }
            else if (element.GetType() == typeof(ImageRect))
            {
                ImageRect imgR = (ImageRect)(element);
                boundingBox = new Rect(Canvas.GetLeft(imgR), Canvas.GetTop(imgR), imgR.Width, imgR.Height);
            }
            else if (element.GetType() == typeof(System.Windows.Shapes.Path))
            {
                ////●QShapeのバウンディングボックスを四角として計算すれば以下は不要だけど。　●ImageQShapeのバウンディングボックスを四角として計算すれば以下の判定も不要だけど。
                System.Windows.Shapes.Path qShape = (System.Windows.Shapes.Path)element;
                // Every figure is measured, with line, quadratic and cubic segments. For a curve
                // the control points are included, so the box can be larger than the drawn curve.
                PathGeometry pg = (PathGeometry)qShape.Data;
                PathFigureCollection collection = pg.Figures;
                // The seeds suit coordinates between 0 and 9999: any point below 9999 lowers the
                // minimum and any point above 0 raises the maximum.
                double minX = 9999, minY = 9999, maxX = 0, maxY = 0;
                foreach (PathFigure pf in collection)
                {
                // Each point is folded into the four running bounds through GetMinMaxXY.
                GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, pf.StartPoint.X, pf.StartPoint.Y);

                for (int i = 0; i < pf.Segments.Count; i++)
                {
                    if (pf.Segments[i].GetType() == typeof(LineSegment))
                    {
                        LineSegment segment = (LineSegment)pf.Segments[i];
                        GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, segment.Point.X, segment.Point.Y);
                    }
                    else if (pf.Segments[i].GetType() == typeof(QuadraticBezierSegment))
                    {
                        QuadraticBezierSegment segment = (QuadraticBezierSegment)pf.Segments[i];
                        GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, segment.Point1.X, segment.Point1.Y);
                        GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, segment.Point2.X, segment.Point2.Y);
                    }
                    else if (pf.Segments[i].GetType() == typeof(BezierSegment))
                    {
                        BezierSegment segment = (BezierSegment)pf.Segments[i];
                        GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, segment.Point1.X, segment.Point1.Y);
                        GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, segment.Point2.X, segment.Point2.Y);
                        GetMinMaxXY(ref minX, ref minY, ref maxX, ref maxY, segment.Point3.X, segment.Point3.Y);
                    }
                }
                }

                // The box spans the collected extremes and replaces the transformed render bounds.
                boundingBox = new Rect(minX, minY, maxX - minX, maxY - minY);
            }
            return boundingBox;
        }

        private FrameworkElement[] GetSelectionListToFrameworkArray()
        {
            // Copies the selection into a FrameworkElement array for AddUndoDatasForUpdation.
            List<FrameworkElement> lstFElements = new List<FrameworkElement>();
            for (int i = 0; i < selectedList.Count; i++)
                lstFElements.Add((FrameworkElement)selectedList[i]);
            return lstFElements.ToArray();
        }

        /// <summary>
        /// Returns true, after showing an error, when there is no margin rectangle; a true result
        /// means the caller must stop.
        /// </summary>
        private bool IsNotExistMarginRect()
        {
            if (MarginRect != null)
                return false;

            MessageBox2.ShowOK("マージン設定がないのでマージンに寄せることはできません。", "整列エラー", "確認(_O)", MessageBoxImage.Hand);
            return true;
        }

        /// <summary>
        /// Aligns the selected items to the page's left edge when AlignWholePage is checked,
        /// otherwise to the margin's left edge. The state before the move goes to undo first and
        /// the state after it is recorded last, so one undo step covers all moves.
        /// </summary>
        private void AlignHorzLeft_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty selection returns before any undo data is recorded.
                if (selectedList.Count == 0) return;

                // The margin is only required when aligning to the margin, not to the whole page.
                if (AlignWholePage.IsChecked != true && IsNotExistMarginRect())return;

                AddUndoDatasForUpdation(GetSelectionListToFrameworkArray());

                for (int i = 0; i < selectedList.Count; i++)
                {
                    FrameworkElement curelem = (FrameworkElement)selectedList[i];
                    Rect curBounds = GetElementToRectBounds(curelem);

                    // The horizontal argument is the item's left bound, or that bound minus the
                    // margin's Canvas.Left, with 0 vertically. For example, an item at 120 with
                    // the margin at 20 gives 100.
                    if (AlignWholePage.IsChecked == true)
                        MoveItemCommonSub(selectedList[i], curBounds.Left, 0, true);
                    else
                        MoveItemCommonSub(selectedList[i], curBounds.Left - System.Windows.Controls.Canvas.GetLeft(MarginRect), 0, true);
                }

                // Handles are redrawn once, after every item has moved.
                ReDrawHandleChip();
                SetCurrentDataToUndoDatas(selectedList.ToArray());
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "AlignHorzLeft_Click", "");
            }
        }
        #endregion
        #endregion
    }
}
