/*
 * Builds and manages the page thumbnail strip and the hover popups of the template list, and loads
 * two lookups from disk: the CMYK-to-RGB theme color table and the template category lists for
 * each page attribute. A page thumbnail is rendered from a canvas into PNG bytes, which are stored
 * on the page's PageData and wrapped in an Image. That Image is placed in a nested layout: a page
 * grid inside a vertical StackPanel, inside a row StackPanel, inside a row Grid held by PagePanel.
 * The popups for inserting pages, opening templates and moving pages close themselves after five
 * seconds through DispatcherTimers kept in fields. Move-button availability is worked out by
 * walking up that same panel nesting.
 */
using C1.WPF.Docking;
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Ionic.Zip;
using System.Windows.Media;
using System.Windows.Documents;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        //template base color parameters
        private void initializeCmykTheme()
        {
            // Reads ThemeColorList.xml from AppDataDir as a List<CmykColorData>; a missing file or
            // malformed XML throws out of this method, which has no catch.
            string settingfile = AppDataDir + @"\ThemeColorList.xml";
            System.Xml.Serialization.XmlSerializer sz = new System.Xml.Serialization.XmlSerializer(typeof(List<CmykColorData>));
            var sr = new StreamReader(settingfile, new System.Text.UTF8Encoding(true));
            ThemeColorList = (List<CmykColorData>)sz.Deserialize(sr);
            sr.Close();

            // Each Rgb is a comma-separated triple such as "255,128,0", parsed into the bytes
            // {255, 128, 0}; byte.Parse throws on fewer than three parts, non-numeric text or
            // values above 255. When two entries share a Cmyk key, the first one is kept and later
            // duplicates are skipped.
            for (int i = 0; i < ThemeColorList.Count; i++) {
                string[] rgb = ThemeColorList[i].Rgb.Split(',');
                byte[] rgbval = new byte[3];
                rgbval[0] = byte.Parse(rgb[0]);
                rgbval[1] = byte.Parse(rgb[1]);
                rgbval[2] = byte.Parse(rgb[2]);

                if(!dicCmyk2Rgb.ContainsKey(ThemeColorList[i].Cmyk)) dicCmyk2Rgb.Add(ThemeColorList[i].Cmyk, rgbval);
            }
        }

        /// <summary>
        /// Collects category names from folders laid out as TemplateBaseDir\&lt;paper
        /// label&gt;\&lt;page attribute&gt;\&lt;category&gt;, one list per page attribute.
        /// </summary>
        public void InitializeCategoryListFromFolderList()
        {
            // Builds only once: any existing entry in dicPageAttr2Categories means the lists
            // exist, so later folder changes are not picked up.
            if (dicPageAttr2Categories.Count > 0) return;

            string baseLayout = TemplateBaseDir + @"\" + PaperLabels[(int)TemplateSize];

            string[] strDrs = System.IO.Directory.GetDirectories(TemplateBaseDir, "*", System.IO.SearchOption.TopDirectoryOnly);

            // Keys 0 to 2 are created before any folder check, so after a build each key exists
            // even when the expected folders are missing, and its list is simply left empty.
            dicPageAttr2Categories.Add(0, new List<string>());
            dicPageAttr2Categories.Add(1, new List<string>());
            dicPageAttr2Categories.Add(2, new List<string>());

            // The label for the current TemplateSize is checked at this level, matching the
            // folders listed next.
            if ((strDrs != null) && (strDrs.Length != 0) && IsContainsStrArray(strDrs, PaperLabels[(int)TemplateSize]))
            {
                strDrs = System.IO.Directory.GetDirectories(baseLayout, "*", System.IO.SearchOption.TopDirectoryOnly);
                // The three attributes are looked up by index in PageAttrLabels, and that index
                // becomes the dictionary key.
                for (int i = 0; i < 3; i++)
                {
                    if ((strDrs != null) && (strDrs.Length != 0) && IsContainsStrArray(strDrs, PageAttrLabels[i]))
                    {
                        string attrFolder = baseLayout + @"\" + PageAttrLabels[i];

                        string[] strCats = System.IO.Directory.GetDirectories(attrFolder, "*", System.IO.SearchOption.TopDirectoryOnly);
                        if ((strCats != null) && (strCats.Length != 0))
                        {
                            List<string> lstCategory = dicPageAttr2Categories[i];
                            for (int j = 0; j < strCats.Length; j++)
                            {
                                // Only the last path segment is kept, so a folder path ending in
                                // \Covers adds "Covers".
                                int lastDelim = strCats[j].LastIndexOf('\\');
                                lstCategory.Add(strCats[j].Substring(lastDelim + 1));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether any entry ends with CompareStr and is strictly longer than it; an entry
        /// exactly equal to CompareStr is skipped. With full paths from Directory.GetDirectories,
        /// "D:\T\A4" matches "A4".
        /// </summary>
        private bool IsContainsStrArray(string[] strs, string CompareStr)
        {
            bool result = false;
            for (int i = 0; i < strs.Length; i++)
            {
                if (strs[i].Length <= CompareStr.Length) continue;
                if (strs[i].Substring(strs[i].Length - CompareStr.Length) == CompareStr) {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// 現在のページのサムネイル画像を生成（SpecificCanvasが指定されていたら、そこから生成）
        /// </summary>
        /// <returns></returns>
        private System.Windows.Controls.Image CreatePageTumbnailImage() {
            // A PageIndex of -1 makes the worker use CurrentPageIdx, and a null canvas makes it
            // use CanvasAreaX.
            return CreatePageTumbnailImage(null, -1);
        }

        /// <summary>
        /// 現在のページのサムネイル画像を生成（SpecificCanvasが指定されていたら、そこから生成）
        /// </summary>
        /// <param name="SpecificCanvas">テンプレート編集などで、CanvasAreaXにAddしていない場合</param>
        /// <returns></returns>
        private System.Windows.Controls.Image CreatePageTumbnailImage(Canvas SpecificCanvas, int PageIndex)
        {
            Canvas stock = SpecificCanvas == null ? CanvasAreaX : SpecificCanvas;
            // The bitmap takes the canvas's explicit Width and Height at 96 dpi, one pixel per
            // device-independent unit.
            RenderTargetBitmap RenderTBmp = new RenderTargetBitmap((int)stock.Width, (int)stock.Height, 96, 96, PixelFormats.Pbgra32);

            // Measure and Arrange lay out the canvas at its own size before rendering, so a canvas
            // that is not hosted in the window, such as one passed in during template editing,
            // still renders its children.
            stock.Measure(new Size((int)stock.Width, (int)stock.Height));
            stock.Arrange(new Rect(new Size((int)stock.Width, (int)stock.Height)));
            RenderTBmp.Render(stock);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(RenderTBmp));
            MemoryStream ms = new MemoryStream();//メモリストリーム変数

            encoder.Save(ms);
            if (PageIndex == -1) PageIndex = CurrentPageIdx;
            // The PNG bytes are copied into the page's ThumbnailImage only for a non-negative
            // index when pages exist. The stream is rewound before copying and again before
            // decoding, because encoder.Save leaves the position at the end.
            if ((PageIndex >= 0) && (PageDatas.GetPageCount() > 0))
            {
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                PageData curPage = PageDatas.GetPageData(PageIndex);
                curPage.ThumbnailImage = new byte[ms.Length];
                ms.Read(curPage.ThumbnailImage, 0, (int)ms.Length);
            }
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            BitmapImage Bmp = new BitmapImage();
            Bmp.BeginInit();
            Bmp.StreamSource = ms;
            // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap
            // immutable so it can be shared across threads.
            Bmp.CacheOption = BitmapCacheOption.OnLoad;
            Bmp.CreateOptions = BitmapCreateOptions.None;

            Bmp.EndInit();
            Bmp.Freeze();

            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            img.Source = Bmp;

            return img;
        }

        public Image ReplacePageTumbnailImage() {
            return ReplacePageTumbnailImage(CurrentPageIdx, false, false, null);
        }

        public Image ReplacePageTumbnailImage(int pageIndex, bool cantUseTimer, bool NoUpdatePageLabel, Canvas SpecificCanvas)
        {
            Canvas stock = SpecificCanvas == null ? CanvasAreaX : SpecificCanvas;

            // Returns null without rendering when the page has no thumbnail grid or is an empty
            // page.
            Grid pageGrid = PageDatas.GetThumbnailGrid(pageIndex);
            if (pageGrid == null) return null;                              //一度もUnloadしていなければ、どこかにまだ残っている可能性があるが・・・
            if (PageDatas.GetPageData(pageIndex).IsEmptyPage) return null;

            System.Windows.Controls.Image img = CreatePageTumbnailImage(stock, pageIndex);
            // The grid's first child is the thumbnail Image. The new image is inserted at index 0
            // before the old one is removed, so the image stays first for the next replacement.
            System.Windows.Controls.Image tmp = (System.Windows.Controls.Image)pageGrid.Children[0];

            pageGrid.Children.Insert(0, img);
            pageGrid.Children.Remove(tmp);

            // Unless suppressed, the page labels are refreshed; then the size is reapplied to the
            // enclosing vertical panel and the grid's pending-update state is cleared.
            if (!NoUpdatePageLabel) PageDatas.ShiftPageLabel(pageGrid, 0, true, SpreadTwoPage, false);

            SetPageImageSizeWH((StackPanel)pageGrid.Parent);

            SetPageThumbnailUpdateState(pageGrid, false);

            return img;
        }


        /// <summary>
        /// 挿入ページ、置き換えページのサーネイルを作る
        /// </summary>
        /// <param name="PageIndex">挿入の場合、現在ページのIndex</param>
        public void DoBlankPageThumbnailImage(int PageIndex, BlankPageOperation Mode)
        {
            // This overload passes a null parent grid, so AddCanvasPageImage finds the parent
            // through the existing thumbnail of PageIndex.
            DoBlankPageThumbnailImage(PageIndex, Mode, false);
        }

        /// <summary>
        /// 挿入ページ、置き換えページのサーネイルを作る
        /// </summary>
        /// <param name="PageIndex">挿入の場合、現在ページのIndex</param>
        public void DoBlankPageThumbnailImage(int PageIndex, BlankPageOperation Mode, Grid ParentGrid)
        {
            // INSERT and REPLACE each map to one flag, and PageIndex also serves as the insert
            // position.
            AddCanvasPageImage(ParentGrid, PageIndex, Mode == BlankPageOperation.INSERT ? true : false, PageIndex, true, Mode == BlankPageOperation.REPLACE ? true : false, false);
        }

        /// <summary>
        /// 挿入ページ、置き換えページのサーネイルを作る
        /// </summary>
        /// <param name="PageIndex">挿入の場合、現在ページのIndex</param>
        public void DoBlankPageThumbnailImage(int PageIndex, BlankPageOperation Mode, bool ForceSpreadTwoPage)
        {
            AddCanvasPageImage(null, PageIndex, Mode == BlankPageOperation.INSERT ? true : false, PageIndex, true, Mode == BlankPageOperation.REPLACE ? true : false, ForceSpreadTwoPage);
        }

        public Grid AddCanvasPageImage(Grid ParentGrid, int PageIndex)
        {
            // Appends a freshly rendered thumbnail of the current canvas to the row panel inside
            // ParentGrid.
            return AddCanvasPageImage(ParentGrid, PageIndex, false, 0, false, false, false);
        }

        public Grid AddCanvasPageImage(Grid ParentGrid, int PageIndex, bool InsertMode, int InsertIndex, bool ForBlankPage,
            bool ReplaceMode, bool ForceSpreadTwoPage)
        {
            return AddCanvasPageImage(ParentGrid, PageIndex, InsertMode, InsertIndex, ForBlankPage, ReplaceMode, ForceSpreadTwoPage, null, false, false, false);
        }

        public Grid AddCanvasPageImage(Grid ParentGrid, int PageIndex, bool InsertMode, int InsertIndex, bool ForBlankPage, 
            bool ReplaceMode, bool ForceSpreadTwoPage, Image thumbnailImage, bool ForceInsert, bool ForPageMove, bool SpreadTwoPage4Move)
        {
            // The image comes from thumbnailImage when one is given, otherwise from rendering the
            // canvas, or, for a blank page, from a packed resource. Only the blank branch resolves
            // a null ParentGrid.
            Image img;

            if (thumbnailImage != null)
            {
                img = thumbnailImage;
            }
            else
            {
                if (!ForBlankPage)
                    img = CreatePageTumbnailImage();
                else
                {
                    img = new System.Windows.Controls.Image();

                    int ImgIndex = 0;
                    // BlankImageNames[0] is used, except for A4 with ForceSpreadTwoPage, which
                    // takes index 1.
                    if (TemplateSize == PAPER_TYPES.A4) {                //ツール類が違いすぎるので、あえて。
                        if (ForceSpreadTwoPage) ImgIndex = 1;
                    }

                    string uriString = string.Format("pack://application:,,,/Resources/{0}", BlankImageNames[ImgIndex]);
                    img.Source = new BitmapImage(new Uri(uriString, UriKind.RelativeOrAbsolute));
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

                    if (ParentGrid == null)
                    {
                        //Thumbnailがない場合(ページの置き換え）ので、ParentGridがScrollViewerまでたどる
                        Grid PageGrid = PageDatas.GetThumbnailGrid(PageIndex);
                        // Walks up from the page's grid to its vertical StackPanel, then the row
                        // StackPanel, then the row Grid, whose first child is the row panel used
                        // below.
                        ParentGrid = (Grid)((StackPanel)((StackPanel)PageGrid.Parent).Parent).Parent;
                    }
                }
            }

            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;
            Grid grd = new Grid();
            grd.Children.Add(img);
            // The name carries the one-based page number: PageIndex 4 gives PAGE_THUMB_PREFIX +
            // "5", which PageThumbnail_MouseEnter parses back to index 4.
            grd.Name = PAGE_THUMB_PREFIX +  (PageIndex + 1).ToString();
            grd.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
            grd.Margin = new System.Windows.Thickness(5);
            System.Windows.Media.Effects.DropShadowEffect dropshadow = new System.Windows.Media.Effects.DropShadowEffect();
            dropshadow.BlurRadius = 7.0;
            dropshadow.Direction = 315.0;
            dropshadow.RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality;
            dropshadow.ShadowDepth = 3.0;
            grd.Effect = dropshadow;

            stackPanel.Children.Add(grd);
            SetPageImageSizeWH(stackPanel);

            Label lbl = new Label();
            Label lbl2 = new Label();
            bool spread = ForPageMove ? SpreadTwoPage4Move : SpreadTwoPage;
            // A spread shows two visible labels, for PageIndex+1 and PageIndex+2, each half the
            // image width, and keeps both raw-number labels in a collapsed panel. A single page
            // shows one label followed by its collapsed raw-number label. Page moves take the
            // spread flag from SpreadTwoPage4Move, and blank pages use only ForceSpreadTwoPage.
            if ((!ForBlankPage && spread) || (ForBlankPage && ForceSpreadTwoPage))
            {
                //両面の場合
                StackPanel sp1 = new StackPanel();
                sp1.Orientation = Orientation.Horizontal;
                sp1.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                sp1.VerticalAlignment = VerticalAlignment.Stretch;

                SetPageThumbLabel(ref lbl, PageIndex + 1, ref lbl2);
                lbl.Width = img.Width / 2;
                sp1.Children.Add(lbl);
                Label lbl3 = new Label();
                Label lbl4 = new Label();
                SetPageThumbLabel(ref lbl3, PageIndex + 2, ref lbl4);
                lbl3.Width = img.Width / 2;
                sp1.Children.Add(lbl3);
                stackPanel.Children.Add(sp1);
                StackPanel sp2 = new StackPanel();
                sp2.Children.Add(lbl2);
                sp2.Children.Add(lbl4);
                sp2.Visibility = Visibility.Collapsed;
                stackPanel.Children.Add(sp2);                    
            }
            else
            {
                SetPageThumbLabel(ref lbl, PageIndex + 1, ref lbl2);
                stackPanel.Children.Add(lbl);
                lbl2.Visibility = Visibility.Collapsed;
                stackPanel.Children.Add(lbl2);

            }
            if (ReplaceMode)
            {
                // The slot is PageIndex modulo 4 within the row, so index 6 maps to slot 2.
                // GetRealGridChildrenIndex then turns that slot into a child index, and the panel
                // at that position is swapped for the new one.
                int ReplaceIndex = PageIndex % 4;
                ReplaceIndex = PageDatas.GetRealGridChildrenIndex(ReplaceIndex, (StackPanel)ParentGrid.Children[0]);
                ((StackPanel)ParentGrid.Children[0]).Children.RemoveAt(ReplaceIndex);
                ((StackPanel)ParentGrid.Children[0]).Children.Insert(ReplaceIndex, stackPanel);
            }
            else
            {
                if (InsertMode)
                {
                    // ForceInsert, used for page moves, inserts at InsertIndex unchanged; a normal
                    // insert uses InsertIndex modulo 4.
                    if (ForceInsert)
                        ((StackPanel)ParentGrid.Children[0]).Children.Insert(InsertIndex, stackPanel); //ページ移動
                    else
                    {
                        int AddIndex = InsertIndex % 4;
                        ((StackPanel)ParentGrid.Children[0]).Children.Insert(AddIndex, stackPanel);
                    }
                }
                else
                    ((StackPanel)ParentGrid.Children[0]).Children.Add(stackPanel);
            }

            // Attaches the click and hover handlers, then recomputes the panel sizes and applies
            // the image size again now that the panel has been placed.
            AddMouseEventPageThumb(grd);

            PagePanelSizeReCalc();
            SetPageImageSizeWH(stackPanel);

            return grd;
        }

        //目次の場合は、ラベルを１つだけにして「１」になるように
        //裏、表紙で別な表示（裏）なども対応
        public string GetDisplayPageLabel(int PageIndex)
        {
            // The argument is a one-based page number, and the checks run in this order: 2 is the
            // front cover labeled 1; 1 is the back cover labeled with the page count; the last
            // number is labeled count-1; 3 is labeled 2; any other n shows n-1. With 10 pages, 5
            // shows "4" and 10 shows "9(表３)".
            string strLabel = null;
            if (PageIndex == 2)
                strLabel = "1(表紙)";
            else if (PageIndex == 1)
                strLabel = string.Format("{0}(裏表紙)", PageDatas.GetPageCount());
            else if (PageIndex == PageDatas.GetPageCount())
                strLabel = string.Format("{0}(表３)", PageDatas.GetPageCount() - 1);
            else if (PageIndex == 3)
                strLabel = "2(表２)";
            else
                strLabel = string.Format("{0}", PageIndex - 1);
            return strLabel;
        }

        public void SetPageThumbLabel(ref Label label, int PageIndex, ref Label labelBack)
        {
            // labelBack keeps the raw number while label shows the display text. Even numbers
            // align right and odd numbers left, and a PageLabelFontS of -1 falls back to a size of
            // 12.
            labelBack.Content = string.Format("{0}", PageIndex);
            label.Content = GetDisplayPageLabel(PageIndex);
            label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            label.VerticalAlignment = label.VerticalContentAlignment = VerticalAlignment.Top;
            label.FontFamily = new System.Windows.Media.FontFamily("メイリオ");
            if (PageLabelFontS != -1) label.FontSize = PageLabelFontS;
            else label.FontSize = 12;//メイリオはゴチックサイズで表示してしまうので余りがないように。

            if (PageIndex % 2 == 0)
            {
                label.HorizontalAlignment = label.HorizontalContentAlignment = HorizontalAlignment.Right;
            }
            else
            {
                label.HorizontalAlignment = label.HorizontalContentAlignment = HorizontalAlignment.Left;
            }
            label.Padding = new System.Windows.Thickness(3, 0, 3, 0);
        }


        private void TemplateListItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shows a single-button popup to the right of the hovered template item.
            try
            {
                //ページ挿入のメニューが開いたら、スルー
                if (PageInsertMenu != null) return;

                // Re-entering the item whose popup is open keeps that popup; entering a different
                // item closes the old popup first.
                if (TempInsertPopup != null)
                {
                    if (TempInsertGrid == (Grid)sender) return;
                    TempInsertPopup.IsOpen = false;
                }
                //テンプレート編集や、左のページ、最初以外はスルー
                if ((!TemplateEditMode) && (CurrentPageIdx < 2)) return;

                // TempInsertGrid and TempInsertButton hold the popup's target and button;
                // TemplateListBox_MouseLeave reads the button to decide whether to close the
                // popup.
                TempInsertGrid = (Grid)sender;
                TempInsertPopup = new System.Windows.Controls.Primitives.Popup();
                TempInsertPopup.AllowsTransparency = true;              // 透明を許可

                Grid grd = new Grid();
                grd.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                grd.Margin = new System.Windows.Thickness(10);

                System.Windows.Media.Effects.DropShadowEffect dropshadow = new System.Windows.Media.Effects.DropShadowEffect();
                dropshadow.BlurRadius = 15.0;
                dropshadow.Direction = -90.0;
                dropshadow.RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality;
                dropshadow.ShadowDepth = 2.0;
                grd.Effect = dropshadow;


                StackPanel sp = new StackPanel();
                sp.Background = new SolidColorBrush(System.Windows.Media.Colors.Black);
                grd.Children.Add(sp);

                Button but = new Button();
                Image img = new Image();
                // Outside template editing the button inserts a page; during template editing it
                // opens the template.
                if (!TemplateEditMode)
                {
                    img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/icon_01_pagetsuika.png", UriKind.RelativeOrAbsolute));
                    img.ToolTip = "ページを挿入します";
                    but.Click += PageThumbInsert_Click;
                }
                else
                {
                    img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/DocOpen48.png", UriKind.RelativeOrAbsolute));
                    img.ToolTip = "テンプレートを開きます";
                    but.Click += TemplateOpen_Click;
                }
                but.Content = img;

                sp.Children.Add(but);
                TempInsertButton = but;

                // The sender must be a Grid whose first child is a WrapPanel with a Border at
                // index 1 holding the preview Image; any other shape throws and is reported
                // through DispExceptionMessage.
                WrapPanel wpCov = (WrapPanel)TempInsertGrid.Children[0];
                Image imgMain = (Image)((Border)wpCov.Children[1]).Child;

                TempInsertPopup.Child = grd;
                TempInsertPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;
                TempInsertPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                TempInsertPopup.PlacementTarget = TempInsertGrid;
                // The popup sits 25 units past the preview's right edge and is centered on a
                // 48-unit height: a preview 148 high gives a vertical offset of 50.
                TempInsertPopup.HorizontalOffset = imgMain.Width + 20 + 5;
                TempInsertPopup.VerticalOffset = (imgMain.Height - 48) / 2;
                TempInsertPopup.IsOpen = true;

                // Any running timer is stopped and replaced, so each new popup gets a fresh five
                // seconds.
                if (dispatcherTimerT != null)
                {
                    dispatcherTimerT.Stop();
                    dispatcherTimerT = null;
                }

                dispatcherTimerT = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                dispatcherTimerT.Interval = new TimeSpan(0, 0, 5);//5 sec
                dispatcherTimerT.Tick += new EventHandler(TempInsertPopupTimer_Tick);
                dispatcherTimerT.Start();

            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null,  "TemplateListItem_MouseEnter", "");
            }
        }

        private void TempInsertPopupTimer_Tick(object sender, EventArgs e)
        {
            // The timer fires once: it is stopped and cleared, and the popup is closed and cleared
            // only if it is still open.
            if (dispatcherTimerT != null)
            {
                dispatcherTimerT.Stop();
                dispatcherTimerT = null;
                if (TempInsertPopup != null)
                {
                    if (TempInsertPopup.IsOpen)
                    {
                        TempInsertPopup.IsOpen = false;
                        TempInsertPopup = null;
                    }
                }
            }
        }

        private void TemplateListBox_MouseLeave(object sender, MouseEventArgs e)
        {            
            if (TempInsertPopup == null) return;
            // The pointer is measured relative to the button. Positions from -10 to 58 on both
            // axes, a 10-unit band around a 48-unit square, count as still over the popup, so it
            // stays open.
            Point pos = e.GetPosition(TempInsertButton);
            //リストから入ってくるときの判定と合わせる
            if ((pos.X >= -10) && (pos.Y >= -10) && (pos.X <= 58) && (pos.Y <= 58)) return;
            TempInsertPopup.IsOpen = false;
            TempInsertPopup = null;
        }


        /// <summary>
        /// Only left-click and hover handlers are attached to a thumbnail here.
        /// </summary>
        private void AddMouseEventPageThumb(Grid grid)
        {
            grid.MouseLeftButtonDown += PageThumbnail_MouseLeftButtonDown;
            grid.MouseEnter += PageThumbnail_MouseEnter;
        }

        private void PageThumbnail_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // サムネイルの上に「左へ移動」「右へ移動」のボタンを出す（5秒で閉じる）
                if (PageThumbPopup != null) PageThumbPopup.IsOpen = false;
                // MouseEnteredPageGrid records the hovered grid, which is also the popup's
                // placement target.
                MouseEnteredPageGrid = (Grid)sender;

                StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;
                sp.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                Button butL = new Button();
                butL.Content = "◀";
                butL.ToolTip = "ページを左へ移動します";
                butL.Click += PageThumbLeftMove_Click;
                sp.Children.Add(butL);
                Button butR = new Button();
                butR.Content = "▶";
                butR.ToolTip = "ページを右へ移動します";
                butR.Click += PageThumbRightMove_Click;
                sp.Children.Add(butR);
                // The page index is parsed back from the grid's name, and the buttons take their
                // enabled state from that page's own spread flag.
                int idx = int.Parse(MouseEnteredPageGrid.Name.Substring(PAGE_THUMB_PREFIX.Length)) - 1;
                SetPageShiftButtonState(idx, PageDatas.GetPageData(idx).SpreadTwoPage, butL, butR);   // ツールバーの左右移動ボタンと同じ可否

                PageThumbPopup = new System.Windows.Controls.Primitives.Popup();
                PageThumbPopup.Child = sp;
                PageThumbPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                PageThumbPopup.PlacementTarget = MouseEnteredPageGrid;
                PageThumbPopup.IsOpen = true;

                // The previous timer is stopped before the new one replaces it.
                if (dispatcherTimerPTP != null) dispatcherTimerPTP.Stop();
                dispatcherTimerPTP = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                dispatcherTimerPTP.Interval = new TimeSpan(0, 0, 5);
                dispatcherTimerPTP.Tick += new EventHandler(PageThumbPopupTimer_Tick);
                dispatcherTimerPTP.Start();
            }
            catch (Exception exp)
            {
                DispExceptionMessage(exp, null, "PageThumbnail_MouseEnter", "");
            }
        }

        // << Template編集/ book編集モード共通関係　ここまで >> ////

        private void SetPageShiftButtonState()
        {
            // Refreshes the toolbar move buttons for the current page.
            SetPageShiftButtonState(CurrentPageIdx, SpreadTwoPage, LeftShiftPage, RightShiftPage);
        }

        /// <summary>ページ PageIdx の左右移動ボタン（ツールバー、またはサムネイルのポップアップ）の可否</summary>
        private void SetPageShiftButtonState(int PageIdx, bool IsSpread, System.Windows.Controls.Button LeftBtn, System.Windows.Controls.Button RightBtn)
        {
            System.Windows.Controls.Button LShift = LeftBtn;
            System.Windows.Controls.Button RShift = RightBtn;
            // With PageThumbOpositeDir set, the two buttons swap roles, so every rule below for
            // LShift applies to the right-hand button.
            if (PageThumbOpositeDir)
            {
                LShift = RightBtn;
                RShift = LeftBtn;
            }

            //ページはもともと未使用アイテムは挿入できない仕様なので、
            //最初のページは、前には挿入できない。
            if (actSettings.RestrictPageMovement)
            {
                // In restricted mode, moving left needs an index above 2, and indexes 0 and 1 can
                // move in neither direction.
                if (PageIdx > 2)
                    LShift.IsEnabled = true;
                else
                    LShift.IsEnabled = false;

                if (PageIdx < 2)
                    LShift.IsEnabled = RShift.IsEnabled = false;
            }
            else
            {
                // Unrestricted: left is off for index 0, and right is off once the page, or both
                // pages of a spread, reach the end. With 10 pages, a spread at 8 gives 10 >= 10
                // and disables right.
                LShift.IsEnabled = RShift.IsEnabled = true;
                if (PageIdx <= 0) LShift.IsEnabled = false;
                if (IsSpread && ((PageIdx + 2) >= PageDatas.GetPageCount())) RShift.IsEnabled = false;
                if (!IsSpread && ((PageIdx + 1) >= PageDatas.GetPageCount())) RShift.IsEnabled = false;
            }

            bool isLastOfGrid = false;
            bool bIsLastGrid = false;

            //ページ移動可不可、共通の分岐
            Grid PageGrid = PageDatas.GetThumbnailGrid(PageIdx);
            // The grid's parents are its vertical StackPanel, the row StackPanel and the row Grid.
            // The page is in the last row when that Grid is PagePanel's last child, and last in
            // its row when its panel is the row's last child.
            StackPanel spImg = (StackPanel)PageGrid.Parent;
            StackPanel spBase = (StackPanel)spImg.Parent;
            if (PagePanel.Children[PagePanel.Children.Count - 1] == (UIElement)spBase.Parent)
            {
                bIsLastGrid = true;

                Grid gridTgt = (Grid)spBase.Parent;
                if (spBase.Children[spBase.Children.Count - 1] == (UIElement)spImg)
                    isLastOfGrid = true;
            }

            // For a spread in the last row, the two pages after it both being empty marks the
            // trailing pair as empty.
            bool bIsLastEmpty = false;
            if (PageDatas.IsSpreadTwoPage(PageGrid) && bIsLastGrid)
                if ((PageDatas.GetPageData(PageIdx + 2) != null) && PageDatas.GetPageData(PageIdx + 2).IsEmptyPage && 
                    ((PageDatas.GetPageData(PageIdx + 3) != null) && PageDatas.GetPageData(PageIdx + 3).IsEmptyPage))
                    bIsLastEmpty = true;

            if (actSettings.RestrictPageMovement)
            {
                // In restricted mode this replaces the right-button state set above: moving right
                // needs an index above 1, a page that is not last in the final row, and no empty
                // trailing pair.
                if ((PageIdx > 1) && !isLastOfGrid && !bIsLastEmpty)
                    RShift.IsEnabled = true;
                else
                    RShift.IsEnabled = false;
            }

            // FramePtnStrip follows CurrentPageIdx rather than PageIdx and is disabled while that
            // page is empty.
            if (((CurrentPageIdx + 1) <= PageDatas.GetPageCount()))
            {
                if (PageDatas.GetPageData(CurrentPageIdx).IsEmptyPage)
                    FramePtnStrip.IsEnabled = false;
                else
                    FramePtnStrip.IsEnabled = true;
            }
            //裏表紙は、左には挿入できない仕様なので、また左の挿入ボタンをdisableにする。
            if(actSettings.RestrictPageMovement)
                if ((PageIdx % 4 == 2) && PageDatas.GetPageData(PageIdx).IsEmptyPage &&
                   PageDatas.GetPageData(PageIdx + 1).IsEmptyPage)
                    LShift.IsEnabled = false;
        }

        private void PageThumbPopupTimer_Tick(object sender, EventArgs e)
        {
            // Same one-shot close as the template popup timer, applied to the page move popup.
            if (dispatcherTimerPTP != null)
            {
                dispatcherTimerPTP.Stop();
                dispatcherTimerPTP = null;
                if (PageThumbPopup != null && PageThumbPopup.IsOpen)
                {
                    PageThumbPopup.IsOpen = false;
                    PageThumbPopup = null;
                }
            }
        }
    }
}
