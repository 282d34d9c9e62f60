/*
 * Manages the designer canvas's margin guides and the template, book and illustration file
 * commands. SetMarginRect creates the gradient-stroked margin rectangles once and then moves and
 * resizes them on CanvasAreaX. AddMarginParagraphBox splits either that margin area or the whole
 * page into equal column or row boxes, recorded in MarginRectList1/2 and TemplateItemList.
 * Template saves go to a numbered path built by MakeTemplateFileName and then update the template
 * list and category combo. Book saves run through a modal WaitAlertWin set to BOOK_SAVE, while
 * ExecuteBookSave writes the book, resets, reloads it from disk and restores the window geometry
 * and current page.
 */
using Microsoft.Win32;
using Ionic.Zlib;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;


using C1.WPF.Docking;

using Forms = System.Windows.Forms;
using System.Windows.Threading;
using System.Security.Policy;
using static fit.BookDesigner.FileManager;

namespace fit.BookDesigner
    {
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
        {
        //---------------------------------------------------------
        public void SetMarginRect(double Top, double Outer, double Center, double Bottom)
            {
            // The rectangles are built only on the first call; later calls just move and resize
            // them. MarginRect2 is created only if SpreadTwoPage is true at that first call, so
            // turning the spread on later leaves it null and the second-page block below is
            // skipped.
            if (MarginRect == null)
                {
                // A diagonal blue-to-red gradient from the top-left to the bottom-right corner,
                // shared as the stroke of both margin rectangles.
                LinearGradientBrush brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(1, 1);
                brush.GradientStops.Add(new GradientStop(Colors.Blue, 0));
                brush.GradientStops.Add(new GradientStop(Colors.Red, 1));

                MarginRect = CreateMarginBaseRect("MARGIN_BASE1", brush);
                if (SpreadTwoPage)
                    MarginRect2 = CreateMarginBaseRect("MARGIN_BASE2", brush);
                }

            // Top, Outer, Center and Bottom are subtracted straight from mmToDot results, so they
            // are expected in dots, not millimetres. Outer is the left margin of page one and
            // Center its right margin. For example, a page of 1000 dots with Outer 80 and Center
            // 60 gives a width of 860.
            Canvas.SetLeft(MarginRect, Outer);
            Canvas.SetTop(MarginRect, Top);
            MarginRect.Width = mmToDot(PaperSizeX) - Outer - Center;
            MarginRect.Height = mmToDot(PaperSizeY) - Top - Bottom;
            if (SpreadTwoPage && MarginRect2 != null)
                {
                // The second page begins one page width to the right, so its left edge is Center
                // past that boundary and its right margin is Outer. The inner margin therefore
                // sits next to the shared edge on both pages.
                Canvas.SetLeft(MarginRect2, Center + mmToDot(PaperSizeX));
                Canvas.SetTop(MarginRect2, Top);
                MarginRect2.Width = mmToDot(PaperSizeX) - Outer - Center;
                MarginRect2.Height = mmToDot(PaperSizeY) - Top - Bottom;
                }
            }

        //---------------------------------------------------------
        private Rectangle CreateMarginBaseRect(string name, Brush stroke)
            {
            // A null Fill leaves the interior transparent, so only the outline is drawn and
            // hit-tested.
            Rectangle rect = new Rectangle();
            rect.Fill = null;
            rect.Name = name;
            rect.Stroke = stroke;
            rect.StrokeThickness = GuideLineThickness;
            // Margin base rectangles use LAYER_GRID_FORE, while the column boxes from
            // CreateMarginBox use LAYER_GRID, so the layer constants decide how the two kinds of
            // guide overlap.
            Panel.SetZIndex(rect, LAYER_GRID_FORE);
            CanvasAreaX.Children.Add(rect);
            // The name is registered in TemplateItemList with an empty value only when neither
            // template-edit mode nor a custom template is active.
            if (!TemplateEditMode && !UseCustomTemplate)
                TemplateItemList.Add(rect.Name, "");
            return rect;
            }

        //---------------------------------------------------------
        public void AddMarginParagraphBox(bool Dir, double SpacingValue, int ParagraphCount, int SetRange)
            {
            // Convenience overload for callers that do not need the computed block geometry. The
            // ref results are written into locals and discarded.
            double blockWidth = 0;
            double blockHeight = 0;
            double blockOffX = 0;
            double blockOffY = 0;
            AddMarginParagraphBox(Dir, SpacingValue, ParagraphCount, SetRange, ref blockWidth, ref blockHeight, ref blockOffX, ref blockOffY);
            }

        //---------------------------------------------------------
        public void AddMarginParagraphBox(bool Dir, double SpacingValue, int ParagraphCount, int SetRange, ref double BlockWidth, ref double BlockHeight, ref double BlockOffX, ref double BlockOffY)
            {
            // Left edge for the second page's boxes. It stays 0 when the spread is on but
            // MarginRect2 is null.
            double offX2 = 0;
            if (!Dir)
                {
                // 横方向に段組み
                if (SetRange == 0)
                    {
                    // With SetRange 0 the margin rectangle is divided, and with any other value
                    // the whole page is divided from the origin. Only n-1 gaps are subtracted, for
                    // example a width of 500, spacing 20 and 3 columns give (500-40)/3 ≈ 153.3 per
                    // column. The single-column branch gives the same result as the formula.
                    if (ParagraphCount == 1)
                        BlockWidth = MarginRect.Width;
                    else
                        BlockWidth = (MarginRect.Width - SpacingValue * (ParagraphCount - 1)) / ParagraphCount;
                    BlockHeight = MarginRect.Height;
                    // Reads MarginRect's canvas position, so SetMarginRect must have run first to
                    // create and place it.
                    BlockOffX = Canvas.GetLeft(MarginRect);
                    BlockOffY = Canvas.GetTop(MarginRect);
                    if (SpreadTwoPage)
                        offX2 = MarginRect2 != null ? Canvas.GetLeft(MarginRect2) : 0;
                    }
                else
                    {
                    // Whole-page mode places page one at the canvas origin and page two exactly
                    // one page width to the right.
                    BlockOffX = BlockOffY = 0;
                    offX2 = mmToDot(PaperSizeX);
                    double pageWidth = mmToDot(PaperSizeX);
                    if (ParagraphCount == 1)
                        BlockWidth = pageWidth;
                    else
                        BlockWidth = (pageWidth - SpacingValue * (ParagraphCount - 1)) / ParagraphCount;
                    BlockHeight = mmToDot(PaperSizeY);
                    }

                // posX1 and posX2 advance together by width plus spacing, so column i on both
                // pages sits at the same offset from its page start.
                double posX1 = BlockOffX;
                double posX2 = offX2;
                // In this branch numbering starts at 2. With the spread on, names alternate
                // between pages: page one gets 2, 4, 6 and page two gets 3, 5, 7. Without the
                // spread they run 2, 3, 4.
                int boxNo = 2;
                for (int i = 0; i < ParagraphCount; i++)
                    {
                    // Page-one boxes go to MarginRectList1 and page-two boxes to MarginRectList2,
                    // both in column order.
                    Rectangle box = CreateMarginBox("MARGIN_BOX_" + boxNo++, posX1, BlockOffY, BlockWidth, BlockHeight);
                    MarginRectList1.Add(box);
                    if (!TemplateEditMode)
                        TemplateItemList.Add(box.Name, "");
                    if (SpreadTwoPage)
                        {
                        Rectangle box2 = CreateMarginBox("MARGIN_BOX_" + boxNo++, posX2, BlockOffY, BlockWidth, BlockHeight);
                        MarginRectList2.Add(box2);
                        if (!TemplateEditMode)
                            TemplateItemList.Add(box2.Name, "");
                        }
                    // Example: with offset 80, width 153.3 and spacing 20, the columns start at
                    // 80, 253.3 and 426.6.
                    posX1 += SpacingValue + BlockWidth;
                    posX2 += SpacingValue + BlockWidth;
                    }
                }
            else
                {
                // 縦方向に段組み
                if (SetRange == 0)
                    {
                    // Vertical mode mirrors the horizontal split on height: rows share the full
                    // width and only the Y position advances.
                    if (ParagraphCount == 1)
                        BlockHeight = MarginRect.Height;
                    else
                        BlockHeight = (MarginRect.Height - SpacingValue * (ParagraphCount - 1)) / ParagraphCount;
                    BlockWidth = MarginRect.Width;
                    BlockOffX = Canvas.GetLeft(MarginRect);
                    BlockOffY = Canvas.GetTop(MarginRect);
                    if (SpreadTwoPage)
                        offX2 = MarginRect2 != null ? Canvas.GetLeft(MarginRect2) : 0;
                    }
                else
                    {
                    BlockOffX = BlockOffY = 0;
                    offX2 = mmToDot(PaperSizeX);
                    double pageHeight = mmToDot(PaperSizeY);
                    if (ParagraphCount == 1)
                        BlockHeight = pageHeight;
                    else
                        BlockHeight = (pageHeight - SpacingValue * (ParagraphCount - 1)) / ParagraphCount;
                    BlockWidth = mmToDot(PaperSizeX);
                    }

                double posY = BlockOffY;
                // In this branch numbering starts at 1. With the spread on, page one gets 1, 3, 5
                // and page two gets 2, 4, 6.
                int boxNo = 1;
                for (int i = 0; i < ParagraphCount; i++)
                    {
                    Rectangle box = CreateMarginBox("MARGIN_BOX_" + boxNo++, BlockOffX, posY, BlockWidth, BlockHeight);
                    MarginRectList1.Add(box);
                    if (!TemplateEditMode)
                        TemplateItemList.Add(box.Name, "");
                    if (SpreadTwoPage)
                        {
                        // Page-two rows use offX2 as their fixed left edge and share posY with the
                        // matching page-one row.
                        Rectangle box2 = CreateMarginBox("MARGIN_BOX_" + boxNo++, offX2, posY, BlockWidth, BlockHeight);
                        MarginRectList2.Add(box2);
                        if (!TemplateEditMode)
                            TemplateItemList.Add(box2.Name, "");
                        }
                    posY += SpacingValue + BlockHeight;
                    }
                }
            }

        //---------------------------------------------------------
        private Rectangle CreateMarginBox(string name, double left, double top, double width, double height)
            {
            // Each box gets its own cyan brush and the LAYER_GRID z-order. The caller receives the
            // rectangle already positioned and added to CanvasAreaX.
            Rectangle rect = new Rectangle();
            rect.Fill = null;
            rect.Name = name;
            rect.Stroke = new SolidColorBrush(Colors.Cyan);
            rect.StrokeThickness = GuideLineThickness;
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            rect.Width = width;
            rect.Height = height;
            Panel.SetZIndex(rect, LAYER_GRID);
            CanvasAreaX.Children.Add(rect);
            return rect;
            }

        //---------------------------------------------------------
        private void Menu_ParaSet_Click(object sender, RoutedEventArgs e)
            {
            try {
                // The dialog starts from the control's current paragraph settings and holds a
                // back-reference to this toolbar. TouchTemplateFlag is set only when the dialog
                // returns true.
                ParagraphSettings dlg = new ParagraphSettings();
                dlg.toolbarBD = this;
                dlg.ParaFontIndexJ = ParaFontIndexJ;
                dlg.ParaFontIndexE = ParaFontIndexE;
                dlg.ParaTextDir = ParaTextDir;
                dlg.ParaLineSp = ParaLineSp;
                dlg.ParaFontSize = ParaFontSize;
                dlg.ParaMojitume = ParaMojitume;
                if (dlg.ShowDialog() == true)
                    TouchTemplateFlag = true;
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_ParaSet_Click", "");
                }
            }

        //---------------------------------------------------------
        private void Menu_ParaSet2_Click(object sender, C1.WPF.SourcedEventArgs e)
            {
            // Adapter for the C1 menu event. The target handler does not read its sender or args,
            // so nulls are passed.
            Menu_ParaSet_Click(null, null);
            }

        //---------------------------------------------------------
        private void Menu_NewGuide_Click(object sender, RoutedEventArgs e)
            {
            try {
                // Same pattern as the paragraph dialog: TouchTemplateFlag is raised only when the
                // dialog is accepted.
                NewGuideSettings dlg = new NewGuideSettings();
                dlg.toolbarBD = this;
                if (dlg.ShowDialog() == true)
                    TouchTemplateFlag = true;
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_NewGuide_Click", "");
                }
            }

        //---------------------------------------------------------
        private void Menu_NewGuide2_Click(object sender, C1.WPF.SourcedEventArgs e)
            {
            Menu_NewGuide_Click(null, null);
            }

        //---------------------------------------------------------
        private void Menu_TemplateClose_Click(object sender, RoutedEventArgs e)
            {
            try {
                // When CheckUpdateAndSaveTemplate returns false, the whole close is cancelled
                // before any window is touched.
                if (!CheckUpdateAndSaveTemplate())
                    return;

                // The auxiliary windows are closed first and the parent window last.
                if (debugWin != null)
                    debugWin.Close();
                if (paraWin != null)
                    paraWin.Close();
                if (zoomWindow != null)
                    zoomWindow.Close();
                if (bookWizard != null)
                    bookWizard.Close();
                GetMyParentWindow().Close();

                // Colour list, environment settings and photo list are saved after the parent
                // window's Close call returns. ForceEndToProcessForBackup runs last.
                SaveCustomColorList();
                SaveEnvSettings();
                SavePhotoList();
                ForceEndToProcessForBackup();
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_TemplateClose_Click", "");
                }
            }

        //---------------------------------------------------------
        private string MakeTemplateFileName()
            {
            // 用紙サイズのフォルダ
            string sizeDir = TemplateBaseDir + "\\" + PaperLabels[(int)TemplateSize];
            // Builds TemplateBaseDir\<paper label>\<page attribute label>\<category>\NNN.xml. Each
            // folder level is created when no existing subdirectory matches according to
            // IsContainsStrArray.
            string[] dirs = Directory.GetDirectories(TemplateBaseDir, "*", SearchOption.TopDirectoryOnly);
            if (!(dirs != null && dirs.Length != 0) || !IsContainsStrArray(dirs, PaperLabels[(int)TemplateSize]))
                Directory.CreateDirectory(sizeDir);

            // ページ属性のフォルダ
            dirs = Directory.GetDirectories(sizeDir, "*", SearchOption.TopDirectoryOnly);
            // PageAttrib indexes PageAttrLabels directly, so it must be a valid index into that
            // array.
            string attrDir = sizeDir + "\\" + PageAttrLabels[PageAttrib];
            if (!(dirs != null && dirs.Length != 0) || !IsContainsStrArray(dirs, PageAttrLabels[PageAttrib]))
                Directory.CreateDirectory(attrDir);

            // カテゴリのフォルダ
            dirs = Directory.GetDirectories(attrDir, "*", SearchOption.TopDirectoryOnly);
            string categoryDir = attrDir + "\\" + CategoryName;
            if (!(dirs != null && dirs.Length != 0) || !IsContainsStrArray(dirs, CategoryName))
                Directory.CreateDirectory(categoryDir);

            // 空いている番号のファイル名
            int fileNo = 1;
            string fileName;
            // Picks the lowest free three-digit number: if 001.xml and 003.xml exist, 002.xml is
            // returned. Past 999 the format simply widens, giving 1000.xml.
            while (true)
                {
                fileName = String.Format("{0}\\{1:000}.xml", categoryDir, fileNo);
                if (!File.Exists(fileName))
                    break;
                fileNo++;
                }
            return fileName;
            }

        //---------------------------------------------------------
        public void Menu_TemplateSave_Click(object sender, RoutedEventArgs e)
            {
            try {
                // A null TemplateFileName means the template has no file yet, so a new numbered
                // name is made without asking. An existing name needs an explicit Yes to
                // overwrite.
                if (TemplateFileName == null)
                    TemplateFileName = MakeTemplateFileName();
                else
                    {
                    string msg = String.Format(Properties.Resources.STR_Confirm_TempFileReplace, TemplateFileName);
                    MessageBoxResult result = MessageBox2.ShowYesNo(msg, (string)TitleImage.ToolTip,
                        Properties.Resources.STR_Confirm_ReplaceYes,
                        Properties.Resources.STR_Confirm_ReplaceNo,
                        MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                        return;
                    }

                // SaveTemplateData runs only when a file name is available.
                if (TemplateFileName != null)
                    SaveTemplateData();
                SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.OPEN, TemplateFileName);
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_TemplateSave_Click", "");
                }
            }

        //---------------------------------------------------------
        private void SaveTemplateData()
            {
            // fileMgr needs the toolbar reference before writing, because the template content is
            // taken from this control.
            fileMgr.toolbarBD = this;
            fileMgr.WriteTemplateFile(TemplateFileName);
            // When ReplaceTemplateImageWhenExisting returns false, the template list and category
            // combo are updated below.
            if (!ReplaceTemplateImageWhenExisting(TemplateFileName))
                {
                // Relies on the folder layout from MakeTemplateFileName. For
                // ...\<size>\<attr>\<cat>\001.xml, index -3 gives <attr> and index -2 gives <cat>.
                string[] dirs = TemplateFileName.Split('\\');
                string pageAttr = dirs[dirs.Length - 3];
                string category = dirs[dirs.Length - 2];
                int attrIdx = Array.IndexOf(PageAttrLabels, pageAttr);

                // 表示中の一覧に該当する場合は一覧に追加
                if (TemplatePageAttrCB.SelectedIndex == 0 || TemplatePageAttrCB.SelectedIndex == attrIdx + 1)
                    {
                    // Page-attribute combo index 0 shows all attributes, and index attrIdx+1
                    // matches PageAttrLabels[attrIdx]. This category check runs before the
                    // category is added below, so a brand-new category is listed immediately only
                    // when category index 0 is selected.
                    if (TemplateCategoryCB.SelectedIndex == 0 || dicPageAttr2Categories[attrIdx].Contains(category))
                        {
                        // Reads back the saved file's preview image and appends it at the end of
                        // the current list. The stored file name lets the item reopen this file.
                        TemplateData template = fileMgr.ReadImageFromTemplateFile(TemplateFileName);
                        int itemCount = TemplateListBox.Items.Count;
                        template.FileName = TemplateFileName;
                        AddTemplateListBoxItem(template, ref itemCount);
                        }
                    }

                // 新しいカテゴリの場合はカテゴリに追加
                if (!dicPageAttr2Categories[attrIdx].Contains(category))
                    {
                    // The category is recorded for its attribute in every case. It is shown in the
                    // category combo only when the attribute filter currently includes that
                    // attribute.
                    dicPageAttr2Categories[attrIdx].Add(category);
                    if (TemplatePageAttrCB.SelectedIndex == 0 || TemplatePageAttrCB.SelectedIndex == attrIdx + 1)
                        {
                        ComboBoxItem item = new ComboBoxItem();
                        item.Content = category;
                        TemplateCategoryCB.Items.Add(item);
                        }
                    }
                }
            SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.OPEN, TemplateFileName);
            }

        //---------------------------------------------------------
        private string GetTemplateFileName()
            {
            // Seeds the save dialog with the current template name. Returns null when the dialog
            // is cancelled.
            var dlg = new SaveFileDialog();
            dlg.Filter = "テンプレートファイル (.xml)|*.xml";
            if (TemplateFileName != null)
                dlg.FileName = TemplateFileName;

            string fileName = null;
            if (dlg.ShowDialog() == true)
                fileName = dlg.FileName;
            return fileName;
            }

        //---------------------------------------------------------
        private void BookOpenExecute(object sender, ExecutedRoutedEventArgs e)
            {
            // Command binding that reuses the menu handler. Sender and args are not read there.
            Menu_BookOpen_Click(null, null);
            }

        //---------------------------------------------------------
        private void Menu_BookOpen_Click_1(object sender, C1.WPF.SourcedEventArgs e)
            {
            Menu_BookOpen_Click(null, null);
            }

        //---------------------------------------------------------
        private void Menu_BookOpen_Click(object sender, RoutedEventArgs e)
            {
            try {
                // Asks for confirmation before discarding the current book only when it has pages.
                if (PageDatas.GetPageCount() > 0)
                    {
                    MessageBoxResult result = MessageBox2.ShowYesNo(
                        Properties.Resources.STR_Confirm_BookFileOpen,
                        Properties.Resources.STR_ConfirmCap_BookFileOpen,
                        Properties.Resources.STR_Confirm_BookOpenYes,
                        Properties.Resources.STR_Confirm_BookOpenNo,
                        MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                        return;
                    }

                var dlg = new OpenFileDialog();
                dlg.Title = Properties.Resources.DLG_Title_BookOpen;
                dlg.Filter = Properties.Resources.DLG_Filter_BookOpen;
                // Show dialog.
                Nullable<bool> results = dlg.ShowDialog();
                if (results != true)
                    return;

                // Both the CheckVersion and the CheckImageLink checks run before
                // NewBookInitialize, so a rejected file leaves the current book untouched.
                if (!fileMgr.CheckVersion(dlg.FileName, new byte[] { 2, 0, 0 }, true))
                    return;
                if (CheckImageLink(dlg.FileName))
                    return;

                NewBookInitialize();

                // The book is read only after NewBookInitialize has reset the state. Touch flags
                // are then cleared so the freshly loaded pages count as unmodified.
                BookData loadBook = fileMgr.ReadBookData(dlg.FileName, false);
                PageDatas.ClearTouchFlag();

                strBookFileName = dlg.FileName;                // 現在開いているファイル名を保存
                SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, strBookFileName);
                // After loading, any open wizard is dealt with and the template category combo is
                // refreshed.
                ToBeCloseWizard();
                UpdateTemplateCategoryCB(false);
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_BookOpen_Click", "");
                }
            }

        //---------------------------------------------------------
        private void Menu_BookSaveAs_Click_1(object sender, C1.WPF.SourcedEventArgs e)
            {
            Menu_BookSaveAs_Click(null, null);
            }

        //---------------------------------------------------------
        public void Menu_BookSaveAs_Click(object sender, RoutedEventArgs e)
            {
            try {
                // An empty string means the dialog was cancelled or the name was refused.
                // strBookFileName is replaced only for a name that was accepted.
                string sFName = GetBookSaveFileNameFromScreen();
                if (sFName == "")
                    return;
                strBookFileName = sFName;

                // The page on screen is written back first, with its thumbnail remade, so the
                // saved book includes the current edits. Empty pages skip this step.
                PageData pageData = PageDatas.GetPageData(CurrentPageIdx);
                if (pageData.IsEmptyPage == false)
                    {
                    WaitDrawFinishAndRemakePageThumb();
                    SavePageContents(CurrentPageIdx);
                    }

                // The save runs behind a modal wait window with ProcessType.BOOK_SAVE, so this
                // handler returns only after that window closes.
                WaitAlertWin wWindow = new WaitAlertWin();
                wWindow.toolbarBD = this;
                wWindow.TypeOfProcess = WaitAlertWin.ProcessType.BOOK_SAVE;
                wWindow.ShowDialog();
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_BookSaveAs_Click", "");
                }
            }

        //---------------------------------------------------------
        private string GetBookSaveFileNameFromScreen()
            {
            var dlg = new SaveFileDialog();
            dlg.Filter = Properties.Resources.DLG_Filter_BookOpen;
            dlg.Title = Properties.Resources.DLG_Title_BookSave;
            if (strBookFileName != null)
                dlg.FileName = strBookFileName;

            Nullable<bool> results = dlg.ShowDialog();
            if (results == true)
                {
                // Upper-casing makes the test case-insensitive. Any name containing "_default.",
                // such as "sample_Default.ext", is refused with a warning.
                if (dlg.FileName.ToUpper().Contains("_DEFAULT."))
                    {
                    MessageBox2.ShowOK(Properties.Resources.STR_ErrMsg_CantSaveToDefault,
                        Properties.Resources.STR_ErrCaption_CantSaveToDefault,
                        Properties.Resources.STR_MsgBox_ConfirmOK,
                        MessageBoxImage.Warning);
                    return "";
                    }
                else
                    return dlg.FileName;
                }
            else
                return "";
            }

        //---------------------------------------------------------
        private void Menu_BookSave_Click_1(object sender, C1.WPF.SourcedEventArgs e)
            {
            Menu_BookSave_Click(null, null);
            }

        //---------------------------------------------------------
        public void ExecuteBookSave()
            {
            // カーソルを砂時計に
            var hourglass = System.Windows.Input.Mouse.OverrideCursor;
            // The previous override cursor is kept and restored after the try/catch. Because the
            // catch reports the exception and continues, the cursor is reset on failure too.
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

            try {
                /* データを読込んだばかりでまだ何もしていない状態で上書き保存された場合、既存の画像データ */
                /* がそのままになってしまうため下記の処理を復活した */
                PageData page = PageDatas.GetPageData(CurrentPageIdx);
                // The current page is written through WriteTemplateFile with the page passed in,
                // so its image data is refreshed before the book is written.
                fileMgr.WriteTemplateFile(TemplateFileName, page);

                // メモリ上での再展開によるデータの再読み込みに必要な情報を保存しておく
                int SavedPageIdx = CurrentPageIdx;
                bool SavedViewSpreadTwoPage = ViewSpreadTwoPage;
                double saveWidth   = Application.Current.MainWindow.Width;
                double saveHeight  = Application.Current.MainWindow.Height;
                double saveTop     = Application.Current.MainWindow.Top;
                double saveLeft    = Application.Current.MainWindow.Left;

                // After writing, the book is reloaded from the same file so that memory matches
                // what was saved. tempStr carries the name across NewBookInitialize, and
                // strBookFileName is set again afterwards.
                fileMgr.WriteBookData(strBookFileName);                      // ファイルに保存して終了
                string tempStr = strBookFileName;
                PageDatas.ClearTouchFlag();

                //-----------------------------------------------
                NewBookInitialize();
                // The saved page index is put back before ReadBookData runs.
                CurrentPageIdx = SavedPageIdx;

                //-----------------------------------------------
                BookData loadBook = fileMgr.ReadBookData(tempStr, false, false, true);

                       //-----------------------------------------------
                strBookFileName = tempStr;                        // 現在開いているファイル名を保存
                // Touch flags are cleared after the reload so the just-saved book is not reported
                // as changed.
                PageDatas.ClearTouchFlag();
                SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, strBookFileName);

                //-----------------------------------------------
                Application.Current.MainWindow.Width  = saveWidth  ;
                Application.Current.MainWindow.Height = saveHeight ;
                Application.Current.MainWindow.Top    = saveTop    ;
                Application.Current.MainWindow.Left   = saveLeft   ;

                //-----------------------------------------------
                if (SavedViewSpreadTwoPage)
                    {
                    // A book that was in two-page view is switched to single-page view. A tooltip
                    // opens for 5 seconds at offset (5, -38) relative to PageView1, and the
                    // original tooltip is kept in PageView1_ToolTip_Save for ToolTipOffTimer_Tick
                    // to restore.
                    ExecuteChangeToSinglePageView();
                    PageView1_ToolTip_Save = PageView1.ToolTip;
                    PageView1.ToolTip = new ToolTip { Content = "保存のため単ページビューに変更しました", IsOpen = true };
                    ToolTip tlt = (ToolTip)PageView1.ToolTip;
                    tlt.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                    tlt.PlacementTarget = PageView1;
                    tlt.HorizontalOffset = 5;
                    tlt.VerticalOffset = -38;
                    tlt.StaysOpen = true;

                    // A one-shot use of a DispatcherTimer: its Tick handler stops it and sets it
                    // to null, so the tooltip is closed only once.
                    dispatcherTimerTLT = new DispatcherTimer(DispatcherPriority.Normal);
                    dispatcherTimerTLT.Interval = new TimeSpan(0, 0, 5);
                    dispatcherTimerTLT.Tick += new EventHandler(ToolTipOffTimer_Tick);
                    dispatcherTimerTLT.Start();

                    }
                    
                       //-----------------------------------------------
                ChangeToPageIndex = SavedPageIdx;
                // Returns to the page that was current before the save through the normal
                // page-change path. Touch flags are cleared once more afterwards in case the
                // switch marked anything.
                ChangePageGrid = PageDatas.GetThumbnailGrid(SavedPageIdx);
                ChangePageExecute(new object[] { true });
                PageDatas.ClearTouchFlag();
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "ExecuteBookSave", "");
                }

            // カーソルを矢印に
            System.Windows.Input.Mouse.OverrideCursor = hourglass;
            }
    
        //---------------------------------------------------------
        private void ToolTipOffTimer_Tick(object sender, EventArgs e)
            {
            // The null check and the Stop-then-null sequence make later ticks do nothing. The
            // message tooltip is closed and the saved tooltip is put back.
            if (dispatcherTimerTLT != null)
                {
                dispatcherTimerTLT.Stop();                    // タイマーを止める
                dispatcherTimerTLT = null;          // タイマーを削除

                ToolTip toolTip = (ToolTip)PageView1.ToolTip;
                toolTip.IsOpen = false;
                toolTip.StaysOpen = false;
                PageView1.ToolTip = PageView1_ToolTip_Save;
                }
            }
    
        //---------------------------------------------------------
        private void ToolTipOffTimer_Tick2(object sender, EventArgs e)
            {
            // Same one-shot restore for TE_CornerR, using dispatcherTimerTLT2 and
            // TE_CornerR_TooltipSave.
            if (dispatcherTimerTLT2 != null)
                {
                dispatcherTimerTLT2.Stop();                    // タイマーを止める
                dispatcherTimerTLT2 = null;          // タイマーを削除

                ToolTip toolTip = (ToolTip)TE_CornerR.ToolTip;
                toolTip.IsOpen = false;
                toolTip.StaysOpen = false;
                TE_CornerR.ToolTip = TE_CornerR_TooltipSave;
                }
            }

        //---------------------------------------------------------
        public void Menu_BookSave_Click(object sender, RoutedEventArgs e)
            {
            try {
                // ファイルが存在しているか確認
                if (strBookFileName != null && File.Exists(strBookFileName))
                    {
                    // An overwrite prompt appears only when the current file name exists on disk.
                    // A null or missing file falls through to Save As, which asks for a name.
                    string msg = String.Format("[{0}]が存在しますが、上書き保存しますか？", strBookFileName);
                    MessageBoxResult result = MessageBox2.ShowYesNo(msg, (string)TitleImage.ToolTip,
                        "上書き保存する(_S)", 
                        "保存しない(_N)",
                        MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                        return;

                    // After confirmation the same modal BOOK_SAVE wait window used by Save As
                    // performs the save.
                    WaitAlertWin wWindow = new WaitAlertWin();
                    wWindow.toolbarBD = this;
                    wWindow.TypeOfProcess = WaitAlertWin.ProcessType.BOOK_SAVE;
                    wWindow.ShowDialog();
                    }
                else
                    {
                    Menu_BookSaveAs_Click(sender, e);
                    }

                // Runs after either branch, including a cancelled Save As, using whatever
                // strBookFileName holds at that point.
                SetCanvasTitle(CANVAS_EDIT_TYPE.BOOK, CANVAS_EDIT_MODE.OPEN, strBookFileName);
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_BookSave_Click", "");
                }
            }

        //---------------------------------------------------------
        private void Menu_TemplateSaveAs_Click(object sender, RoutedEventArgs e)
            {
            try {
                // Save As always writes a new numbered file under the current size, attribute and
                // category folders, with no file dialog and no overwrite prompt.
                TemplateFileName = MakeTemplateFileName();

                SaveTemplateData();
                SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.OPEN, TemplateFileName);
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_TemplateSaveAs_Click", "");
                }
            }

        //---------------------------------------------------------
        private void Menu_TemplateOpen_Click(object sender, RoutedEventArgs e)
            {
            try {
                // Unsaved template changes are handled first, and a false result cancels the open.
                if (!CheckUpdateAndSaveTemplate())
                    return;

                var dlg = new OpenFileDialog();
                dlg.Filter = "テンプレートファイル (.xml)|*.xml";
                dlg.Title = "テンプレートファイルを開く";
                Nullable<bool> results = dlg.ShowDialog();
                if (results != true)
                    return;

                // The canvas is cleared only after a file is chosen, so cancelling keeps the
                // current template. TouchTemplateFlag is reset after loading so the opened
                // template counts as unmodified.
                AllClearItemAndETC();

                fileMgr.ReadTemplateFile(dlg.FileName);
                TemplateFileName = dlg.FileName;
                SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.OPEN, TemplateFileName);
                TouchTemplateFlag = false;
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "Menu_TemplateOpen_Click", "");
                }
            }

        //---------------------------------------------------------
        private void TemplateOpen_Click(object sender, RoutedEventArgs e)
            {
            try {
                if (!CheckUpdateAndSaveTemplate())
                    return;

                // Closes the insert popup and drops the reference so it is rebuilt on next use.
                if (TempInsertPopup != null)
                    TempInsertPopup.IsOpen = false;
                TempInsertPopup = null;

                // The template path is the content of the third child Label in the first WrapPanel
                // of TempInsertGrid. A different layout makes the casts throw, and the exception
                // is reported through the catch.
                WrapPanel wrapPanel = (WrapPanel)TempInsertGrid.Children[0];
                Label label = (Label)wrapPanel.Children[2];

                AllClearItemAndETC();

                fileMgr.ReadTemplateFile(((string)label.Content));
                TemplateFileName = ((string)label.Content);
                SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.OPEN, TemplateFileName);
                TouchTemplateFlag = false;
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "TemplateOpen_Click", "");
                }
            }

        //---------------------------------------------------------
        private void ReferIllust_Click(object sender, RoutedEventArgs e)
            {
            try {
                // Several PNG files can be selected. Each one is encrypted, stored and added to
                // the list in order.
                var openFileDialog = new OpenFileDialog()   // Windows標準のファイルを開くダイアログを使う
                    {
                    Filter   = "イラストファイル (.png)|*.png",
                    Multiselect = true,
                    Title = "イラストファイルの取り込み"
                    };

                bool result = openFileDialog.ShowDialog() == true;    // ダイアログを開く
                if (result == false)
                    return;

                //-----------------------------------------------
                for (int i = 0; i < openFileDialog.FileNames.Length; i++)
                    {
                    // Reads the whole file into one buffer with a single Read call, sized from the
                    // stream length.
                    FileStream fst = new FileStream(openFileDialog.FileNames[i], FileMode.Open, FileAccess.Read);
                    byte[] buffer = new byte[fst.Length];
                    fst.Read(buffer, 0, (int)fst.Length);
                    fst.Close();

                    // The stored copy is the CryptLibrary output made with ILLUST_PASSWORD, not
                    // the raw PNG bytes.
                    byte[] buffer2 = CryptLibrary.EncryptBinary(buffer, ILLUST_PASSWORD);

                    ComboBoxItem cbItem = (ComboBoxItem)IllustGroup.SelectedItem;
                    // Target is IllustBaseDir\<selected group>\<illustMaxNum+1>.pngx. For example,
                    // group "Sample" with illustMaxNum 12 gives ...\Sample\13.pngx.
                    // FileMode.CreateNew throws if that file exists, which ends the loop through
                    // the catch.
                    string fname = String.Format("{0}\\{1}\\{2}.pngx", IllustBaseDir, cbItem.Content, illustMaxNum + 1);
                    FileStream fst2 = new FileStream(fname, FileMode.CreateNew);
                    fst2.Write(buffer2, 0, buffer2.Length);
                    fst2.Close();

                    AddIllustToListBox(fname);
                    }
                }
            catch (Exception ex)
                {
                DispExceptionMessage(ex, null, "ReferIllust_Click", "");
                }
            }
        }
    }
