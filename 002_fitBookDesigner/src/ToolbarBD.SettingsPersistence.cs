/*
 * Loads and saves the editor's persisted state and resets the canvas for a new template or book.
 * Settings, color lists, photo and illustration lists and font tables are XML files under
 * AppDataDir, each read or written in one step with XmlSerializer. The save prompts
 * (CheckUpdateAndSaveTemplate, CheckUpdateAndSaveBookData) return false when the user cancels, and
 * callers must stop when they get false. New-book and new-template handlers first clear the canvas
 * with AllClearItemAndETC, then rebuild page state and the tab title. SetCanvasTitle stores the
 * title's parts so ReDrawCanvasTitle can rebuild the header later without arguments.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.IO;
using System.Windows.Resources;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Documents;

using System.Media;


using C1.WPF;

using Ionic.Zip;

using Microsoft.Win32;
using System.Windows.Interop;




namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Asks about unsaved template edits only when the template is both marked as changed and
        /// in template edit mode; otherwise it returns true and nothing is asked. It returns false
        /// on Cancel, or when Yes is chosen but GetTemplateFileName returns null, so the caller
        /// must abort its own action. "No" returns true and the edits are dropped.
        /// </summary>
        private bool CheckUpdateAndSaveTemplate()
        {
            if (TouchTemplateFlag && TemplateEditMode)
            {
                string msg = "変更を保存しますか？";

                MessageBoxResult result = MessageBox2.ShowYesNoCancel(msg, (string)TitleImage.ToolTip,
                                    "保存する(_S)", "保存しない(_N)", "キャンセル(_C)",
                                    MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel) return false;

                if (result == MessageBoxResult.Yes)
                {
                    string fileName = GetTemplateFileName();
                    if (fileName == null) return false;

                    // The name is stored before SaveTemplateData runs, and the change flag is
                    // cleared only after the write, so a failed save leaves the template still
                    // marked as changed.
                    TemplateFileName = fileName;
                    SaveTemplateData();
                    TouchTemplateFlag = false;
                }
            }

            return true;
        }
        /// <summary>
        /// In template edit mode it returns true at once and leaves ForceTerminate unchanged. In
        /// book mode it asks only when PageDatas reports changes. Every other true result also sets
        /// ForceTerminate.
        /// </summary>
        public bool CheckUpdateAndSaveBookData()
        {
            if (TemplateEditMode) return true;

            if (PageDatas.IsTouchData())
            {
                string msg = "変更を保存しますか？";
                MessageBoxResult result = MessageBox2.ShowYesNoCancel(msg, "ブック編集",
                                 "保存する(_S)", "保存しない(_N)", "キャンセル(_C)",
                                 MessageBoxImage.Question);

                if (result == MessageBoxResult.Cancel) return false;

                if (result == MessageBoxResult.Yes)
                {
                    // A name held in strBookFileName is reused only while that file still exists.
                    // Otherwise the user picks a new name, and null or an empty string aborts with
                    // false before anything is written.
                    if (strBookFileName == null || !File.Exists(strBookFileName))
                    {
                        string fileName = GetBookSaveFileNameFromScreen();
                        if (fileName == null || fileName == "") return false;

                        strBookFileName = fileName;
                    }
                    fileMgr.WriteBookData(strBookFileName);
                }
            }
            ForceTerminate = true;
            return true;
        }


        private void Menu_TemplateNew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stops here if the user cancelled the prompt or gave no file name, so the current
                // template stays as it is.
                if (!CheckUpdateAndSaveTemplate()) return;

                AllClearItemAndETC();
                // The default margin goes through mmToDot and the same converted value is applied
                // to all four sides of the margin rectangle.
                double marginMm = mmToDot(DEFAULT_MARGIN);
                SetMarginRect(marginMm, marginMm, marginMm, marginMm);
                // Clearing the file name makes the next save ask for a new name. Clearing the flag
                // keeps the new empty template from counting as changed.
                TemplateFileName = null; TouchTemplateFlag = false;

                SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.NEW, "");
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_TemplateNew_Click");
            }
        }
        public void NewBookInitialize()
        {
            NewBookInitialize(false);
        }

        /// <summary>
        /// Puts the book editor back to an empty single-page state. When UseForUnDO is true, the
        /// undo manager and the preset label are kept, so an undo step can rebuild the book without
        /// losing its own history.
        /// </summary>
        public void NewBookInitialize(bool UseForUnDO)
        {
            AllClearItemAndETC();

            SpreadTwoPage = false;
            PagePanel.Children.Clear();

            // The page index is reset before PageDatas is replaced, so no later code indexes the
            // new, empty BookPage with an old page number.
            CurrentPageIdx = 0; //ページ情報の初期化

            PageDatas = new BookPage();
            // The new BookPage gets a back reference to this toolbar.
            PageDatas.toolbarBD = this;

            PageUnit4Grid = null;

            strBookFileName = null;


            PageView2.IsChecked = false;
            PageView1.IsChecked = true;

            // Switches to the single-page view: the right canvas is collapsed and CanvasAreaX, the
            // canvas that the guide handlers work on, points at CanvasArea1 again.
            ViewSpreadTwoPage = false;

            CanvasArea1R.Visibility = Visibility.Collapsed;

            CanvasArea1.Visibility = Visibility.Visible;
            CanvasAreaX = CanvasArea1;

            // The illustration and image caches are emptied so the new book does not reuse entries
            // from the previous one.
            dicIllustCashe.Clear();
            dicImageCashe.Clear();


            AllClearItemAndETC();



            if (!UseForUnDO)
            {
                UnDoMgr = new UndoManager();
                UnDoMgr.toolbarBD = this;


                PresetSelectComboLabel.Content = "未選択";

            }

            drawMode = DRAW_MODE.DRAW_NONE;



            // Frame pattern and fill color are reset only outside PdfMarginCreateMode, so in that
            // mode the current frame choices stay. The default fill is the CMYK string
            // "100,0,0,0".
            if (!App.PdfMarginCreateMode)
            {
                FramePattern1.IsChecked = FramePattern2.IsChecked = FramePattern3.IsChecked = FramePattern4.IsChecked = FramePattern5.IsChecked = false;

                FrameFillColor.SetOrgColor("100,0,0,0");
                FrameFillColor.SelectedColor = CmykStringToColor(FrameFillColor.OrgCmykColor);
                FrameFillColor.SetSelectedCmyk("100,0,0,0");
            }

            //CSS 変更検出用
            TextAttrPresets = new List<List<TextArea.Attr>>();
            // Four empty attribute lists are created, one per text preset slot, so later code can
            // index slots 0 to 3 without checking for null.
            TextAttrPresets.Add(new List<TextArea.Attr>());
            TextAttrPresets.Add(new List<TextArea.Attr>());
            TextAttrPresets.Add(new List<TextArea.Attr>());
            TextAttrPresets.Add(new List<TextArea.Attr>());

            if (BlankPageImage.Visibility == Visibility.Visible)
            {
                BlankPageImage.Visibility = Visibility.Hidden;
                BlankPageLine.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Runs the same new-book flow as the menu command, passing null sender and args.
        /// </summary>
        private void NewBook_Click_1(object sender, SourcedEventArgs e)
        {
            NewBook_Click(null, null);
        }

        /// <summary>
        /// The new-file command is always enabled. Marking it handled stops the query from being
        /// routed any further.
        /// </summary>
        private void NewCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void FileNewExecute(object sender, ExecutedRoutedEventArgs e)
        {
            NewBook_Click(null, null);
        }

        /// <summary>
        /// Continues only when ConfirmBookCloseAndCheck returns Yes. It then closes any open tool
        /// windows, stores the current dock width and starts the wizard from the template tab.
        /// </summary>
        public void NewBook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult result = ConfirmBookCloseAndCheck();
                if (result != MessageBoxResult.Yes) return;

                SendMessageToServer("MSG: メニューにて「終了」が選択されました(NewBook_Click)\n");

                if (debugWin != null) debugWin.Close();
                if (paraWin != null) paraWin.Close();
                if (zoomWindow != null) zoomWindow.Close();

                // The dock width is read now, while the dock is still shown, so SaveEnvSettings
                // can fall back to LeftDockWidth later when the dock is hidden.
                LeftDockWidth = docs.DockWidth;
                TabTemplate.IsSelected = true;

                ExecWizardWindow();
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "NewBook_Click");
            }
        }

        /// <summary>
        /// Builds the canvas tab header as type, theme, " - ", mode, name, status. Example: BOOK,
        /// not NEW, str "A", theme "T", an empty strOriginalBookName and not uploaded gives "ブック編集
        /// (テーマ：T) - ( A )". NEW mode shows "新規 " and leaves str out.
        /// </summary>
        public void SetCanvasTitle(CANVAS_EDIT_TYPE type, CANVAS_EDIT_MODE mode, string str)
        {

            string typeStr = "";
            string modeStr = "";
            string orgName = "";
            string upStr = "";
            string themeStr = "";

            if (type == CANVAS_EDIT_TYPE.TEMPLATE)
            {
                typeStr = "テンプレート編集";
            }
            else if (type == CANVAS_EDIT_TYPE.BOOK)
            {
                typeStr = "ブック編集";
                themeStr = " (テーマ：" + BookThemeName + ")";
            }


            if (mode == CANVAS_EDIT_MODE.NEW)
            {
                modeStr = "新規 ";
            }
            else
            {
                modeStr = "";
                orgName = "(" + " " + str + " " + ")";

                //テーマの場合、ブック名が変わっても、テーマ名を残しておくように
                if (type == CANVAS_EDIT_TYPE.BOOK)
                {
                    // For a book opened from another, the original name is kept in the title even
                    // after the book name changes.
                    if (strOriginalBookName != "") orgName += " [ 元のブック名=( " + strOriginalBookName + " ) ]";
                }

            }

            // Template titles always show the paper size, looked up in strPapers by the
            // TemplateSize value, and the category. Book titles add a marker only when IsUploaded
            // is set.
            if (type == CANVAS_EDIT_TYPE.TEMPLATE)
                upStr = string.Format(" 【 判型：{0}  カテゴリ:「{1}」 】", strPapers[(int)TemplateSize], CategoryName);
            else if (type == CANVAS_EDIT_TYPE.BOOK)
                if (IsUploaded) upStr = "【アップロード済み】";


            CanvasTabItem.Header = string.Format("{0}{1} - {2}{3}{4}", typeStr, themeStr, modeStr, orgName, upStr);

            // Each part is stored separately so ReDrawCanvasTitle can rebuild the same header
            // without the caller's arguments.
            CanvasTitle_SaveType = typeStr;
            CanvasTitle_SaveAdd3 = themeStr;
            CanvasTitle_SaveMode = modeStr;
            CanvasTitle_SaveAdd = orgName;
            CanvasTitle_SaveAdd2 = upStr;

        }
        public void ReDrawCanvasTitle()
        {
            CanvasTabItem.Header = string.Format("{0}{1} - {2}{3}{4}", CanvasTitle_SaveType, CanvasTitle_SaveAdd3, CanvasTitle_SaveMode,
                                                                                                CanvasTitle_SaveAdd, CanvasTitle_SaveAdd2);
        }

        public void AllClearItemAndETC()
        {
            AllClearItemAndETC(null);
        }

        /// <summary>
        /// With null every canvas area is cleared. CanvasArea1 and CanvasArea1R clear only their
        /// own area, and any other canvas passed in falls through to ClearCanvasArea2. Handles and
        /// the current selection are reset first, so nothing still points at shapes that are about
        /// to be removed.
        /// </summary>
        public void AllClearItemAndETC(Canvas SpecificCanvas)
        {
            //ハンドル消去
            resetHandleChip();

            //選択中のオブジェクトリセット
            resetSelectedItem();

            MarginParaList.Clear();
            MarginParaList2.Clear();
            MarginRectList1.Clear();
            MarginRectList2.Clear();

            groupList.Clear();


            if (SpecificCanvas == null)
                fileMgr.ClearCanvasArea();
            else if (SpecificCanvas == CanvasArea1)
                fileMgr.ClearCanvasArea1();
            else if (SpecificCanvas == CanvasArea1R)
                fileMgr.ClearCanvasArea1R();
            else
                fileMgr.ClearCanvasArea2();

            // All the per-kind counters go back to zero together with the canvas contents.
            IllustBoxMaxNum = this.rectMaxNum = this.imageMaxNum = this.lineMaxNum = this.textMaxNum = this.ellipseMaxNum = this.pathMaxNum = this.groupMaxNum = 0;

            MarginRect = null;
            MarginRect2 = null;
        }

        //余白粗ほか、ガイド表示
        public void Menu_TempGuideDisp_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                //byEnvSetting == false  ... rogEnvSetting 内のコードからのClickの場合
                MenuItem item = (MenuItem)sender;
                // A null sender means the call came from code rather than a click. The menu item's
                // check is then flipped here, because no click has changed it.
                if (item == null)
                {
                    item = Menu_TempGuideDisp;
                    item.IsChecked = !item.IsChecked;
                }

                // Only children whose exact type is MShape are checked, so subclasses are skipped.
                // Only the current canvas, CanvasAreaX, is affected.
                for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                {
                    if (CanvasAreaX.Children[i].GetType() == typeof(MShape))
                    {
                        MShape mshape = (MShape)CanvasAreaX.Children[i];
                        // Only the built-in guide prefixes are matched. Hidden rather than
                        // Collapsed keeps the guides' layout space.
                        if (mshape.Name.StartsWith(GUIDE_LINE_PREFIX) ||
                            mshape.Name.StartsWith(PGUIDE_LINE_PREFIX))
                            mshape.Visibility = (item.IsChecked ? Visibility.Visible : Visibility.Hidden);
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_TempGuideDisp_Click");
            }
        }

        public void Menu_TempGuideDisp2_Click(object sender, SourcedEventArgs e)
        {

            try
            {
                //byEnvSetting == false  ... rogEnvSetting 内のコードからのClickの場合
                C1MenuItem item = (C1MenuItem)sender;
                // Same as the built-in guide toggle, but for user-drawn guides: a null sender
                // toggles Menu_TempGuideDisp2 itself.
                if (item == null)
                {
                    item = Menu_TempGuideDisp2;
                    item.IsChecked = !item.IsChecked;
                }

                for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                {
                    if (CanvasAreaX.Children[i].GetType() == typeof(MShape))
                    {
                        MShape mshape = (MShape)CanvasAreaX.Children[i];
                        // Only the user-guide prefixes are affected, so built-in guides keep their
                        // own visibility.
                        if (mshape.Name.StartsWith(GUIDE_LINE_USR_PREFIX) ||
                            mshape.Name.StartsWith(PGUIDE_LINE_USR_PREFIX))
                            mshape.Visibility = (item.IsChecked ? Visibility.Visible : Visibility.Hidden);
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_TempGuideDisp2_Click");
            }
        }


        //余白枠ほか、ガイドロック
        public void Menu_TempGuideLock_Click(object sender, RoutedEventArgs e)
        {


            try
            {
                //TextBoardに対するガイド線は操作不可とする
                MenuItem item = (MenuItem)sender;

                // The checked state locks the guides: IsEnabled is its inverse, so locked guides
                // take no mouse input. Here sender must be a real menu item, because it is read
                // without a null fallback.
                for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                {
                    if (CanvasAreaX.Children[i].GetType() == typeof(MShape))
                    {
                        MShape mshape = (MShape)CanvasAreaX.Children[i];
                        if (mshape.Name.StartsWith(GUIDE_LINE_PREFIX) ||
                            mshape.Name.StartsWith(PGUIDE_LINE_PREFIX))
                            mshape.IsEnabled = !item.IsChecked;
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_TempGuideLock_Click");
            }
        }

        public void Menu_TempGuideLock2_Click(object sender, SourcedEventArgs e)
        {


            try
            {
                //TextBoardに対するガイド線は操作不可とする
                C1MenuItem item = (C1MenuItem)sender;

                for (int i = 0; i < CanvasAreaX.Children.Count; i++)
                {
                    if (CanvasAreaX.Children[i].GetType() == typeof(MShape))
                    {
                        MShape mshape = (MShape)CanvasAreaX.Children[i];
                        // Locks or unlocks only user-guide shapes on the current canvas, using the
                        // C1 menu item's checked state.
                        if (mshape.Name.StartsWith(GUIDE_LINE_USR_PREFIX) ||
                            mshape.Name.StartsWith(PGUIDE_LINE_USR_PREFIX))
                            mshape.IsEnabled = !item.IsChecked;
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_TempGuideLock2_Click");
            }
        }


        private void Menu_TempPGuideLock_Click(object sender, RoutedEventArgs e)
        {

        }


        //■////////////////////////////////////////////////////////////////////////////////////////////
        public void SaveEnvSettings()
        {
            // Copies the current preferences into an EnvSetting and writes it over EnvSettings.xml
            // as UTF-8 without a byte order mark. LoadEnvSettings reads the same fields back.
            EnvSetting setting = new EnvSetting();

            setting.IllustThumbSize = IllustThumbSize;
            setting.ImageThumbSize = ImageThumbSize;
            // Scaling modes are stored as their index in EnvSettingsWindow's list, and
            // LoadEnvSettings maps the index back to a mode.
            setting.IllustScalingMode = EnvSettingsWindow.GetScalingModeIndex(IllustScalingMode);
            setting.ImageScalingMode = EnvSettingsWindow.GetScalingModeIndex(ImageScalingMode);

            setting.GuideSnapDistMM = GuideSnapDistMM;
            setting.GuideSnapDistMM2 = GuideSnapDistMM2;

            setting.AttAreaTop = AttAreaTop;
            setting.AttAreaOuter = AttAreaOuter;
            setting.AttAreaCenter = AttAreaCenter;
            setting.AttAreaBottom = AttAreaBottom;

            setting.ArrowMoveForArrow = AllowArrowKeyToMove;
            setting.ArrowMoveUnit = ArrowMoveUnit;

            setting.SuperScriptSize = SuperScriptSize;
            setting.SuperScriptPos = SuperScriptPos;
            setting.SubScriptSize = SubScriptSize;
            setting.SubScriptPos = SubScriptPos;
            setting.SpacePercentages = SpacePercentages;
            setting.TextDebugMode = TextDebugMode;

            setting.AutoZoomTextBox = AutoZoomTextBox;

            setting.UploadURI = UploadURI;
            setting.UploadUserName = UploadUserName;
            setting.UploadPasswd = UploadPasswd;

            //メール送信用
            setting.MailSendURI = MailSendURI;
            setting.OrderLastEMail = OrderLastEmail;
            setting.OrderLastCompany = OrderLastCompany;
            setting.OrderLastName = OrderLastName;

            // The live dock width is saved only while the dock is visible. Otherwise the width
            // stored in LeftDockWidth is saved.
            if (docs != null && docs.Visibility == Visibility.Visible)
                setting.DockLeftWidth = docs.DockWidth;
            else
                setting.DockLeftWidth = LeftDockWidth;

            setting.DataCreateRemark = DataCreateRemark;
            setting.UploadHelpURI = UploadHelpURI;

            setting.ConvertToDoubleMute = ConvertToDoubleMute;

            //フライヤー制作者 要求 2015-08-25
            setting.BracketJustify4LineBE = BracketJustify4LineBE;


            setting.SaveWarningTimeSpan = SaveWarningTimeSpan;

            setting.PaperSizeRatio = PaperSizeRatio;

            setting.TemplateImageResol = TemplateImageResol;
            setting.TemplateImageExt = TemplateImageExt;

            setting.NextNevertDispTAareaOver = NeverDispTAareaOver;
            setting.NextNeverDispOrderRemark = NextNeverDispOrderRemark;
            setting.NextNevertDispTempEditWarning = NextNevertDispTempEditWarning;

            XmlSerializer serializer = new XmlSerializer(typeof(EnvSetting));
            StreamWriter writer = new StreamWriter(AppDataDir + "\\EnvSettings.xml", false, new UTF8Encoding(false));
            serializer.Serialize(writer, setting);
            writer.Close(); //デストラクタではなく明示的にStreamWriterを閉じる


            // In template edit mode, an empty illustration list is refilled from the list box
            // after the settings are written.
            if (TemplateEditMode && IllustFileList.Count == 0)
                SaveIllustListBoxItemsToListArray();
        }


        /// <summary>
        /// Does nothing when ActSettings.xml is missing, so actSettings and the values copied from
        /// it keep what they held before.
        /// </summary>
        private void LoadActSettings()
        {
            if (!File.Exists(AppDataDir + "\\ActSettings.xml")) return;

            XmlSerializer serializer = new XmlSerializer(typeof(ActSettings));
            StreamReader reader = new StreamReader(AppDataDir + "\\ActSettings.xml", new UTF8Encoding(false));
            actSettings = (ActSettings)serializer.Deserialize(reader);
            reader.Close();

            PageNumStart = actSettings.PageNumStart;

            PaperTop = actSettings.PaperTop;
            PaperOuter = actSettings.PaperOuter;
            PaperCenter = actSettings.PaperCenter;
            PaperBottom = actSettings.PaperBottom;

            PresetImageW = actSettings.PresetImageW;
            PresetImageH = actSettings.PresetImageH;
            SaveTemplateThumb = actSettings.SaveTemplateThumb;
            MessageURI = actSettings.MessageURI;




            // In a 32-bit process, where IntPtr is 4 bytes, image caching is switched off whatever
            // the file says.
            if (IntPtr.Size == 4) actSettings.CacheImage = false;
        }

        /// <summary>
        /// Does nothing when EnvSettings.xml is missing, so every field keeps its default.
        /// </summary>
        private void LoadEnvSettings()
        {
            if (!File.Exists(AppDataDir + "\\EnvSettings.xml")) return;


            XmlSerializer serializer = new XmlSerializer(typeof(EnvSetting));
            StreamReader reader = new StreamReader(AppDataDir + "\\EnvSettings.xml", new UTF8Encoding(false));
            EnvSetting setting = (EnvSetting)serializer.Deserialize(reader);
            reader.Close();

            IllustThumbSize = setting.IllustThumbSize;
            ImageThumbSize = setting.ImageThumbSize;

            // On a 32-bit OS the image thumbnail size is forced to 80, whatever was saved.
            if (Is32BitOs) ImageThumbSize = 80;


            // The stored indexes must be valid for EnvSettingsWindow.ScalingModes; an index
            // outside that range throws.
            IllustScalingMode = EnvSettingsWindow.ScalingModes[setting.IllustScalingMode];
            ImageScalingMode = EnvSettingsWindow.ScalingModes[setting.ImageScalingMode];

            GuideSnapDistMM = setting.GuideSnapDistMM;
            // Both snap distances are kept in millimetres and are also converted with mmToDot for
            // use in screen units.
            GuideSnapDist = mmToDot(GuideSnapDistMM);

            GuideSnapDistMM2 = setting.GuideSnapDistMM2;
            GuideSnapDist2 = mmToDot(GuideSnapDistMM2);

            AttAreaTop = setting.AttAreaTop;
            AttAreaOuter = setting.AttAreaOuter;
            AttAreaCenter = setting.AttAreaCenter;
            AttAreaBottom = setting.AttAreaBottom;

            AllowArrowKeyToMove = setting.ArrowMoveForArrow;
            ArrowMoveUnit = setting.ArrowMoveUnit;

            SuperScriptSize = setting.SuperScriptSize;
            SuperScriptPos = setting.SuperScriptPos;

            SubScriptSize = setting.SubScriptSize;
            SubScriptPos = setting.SubScriptPos;

            SpacePercentages = setting.SpacePercentages;
            TextDebugMode = setting.TextDebugMode;

            ConvertToDoubleMute = setting.ConvertToDoubleMute;

            AutoZoomTextBox = setting.AutoZoomTextBox;

            UploadURI = setting.UploadURI;
            UploadUserName = setting.UploadUserName;
            UploadPasswd = setting.UploadPasswd;

            //メール送信用
            MailSendURI = setting.MailSendURI;
            // The order-contact fields, and the dock width just below, are taken only when the
            // file has a non-null or non-zero value, so an older or incomplete file keeps the
            // current defaults.
            if (setting.OrderLastEMail != null) OrderLastEmail = setting.OrderLastEMail;
            if (setting.OrderLastCompany != null) OrderLastCompany = setting.OrderLastCompany;
            if (setting.OrderLastName != null) OrderLastName = setting.OrderLastName;

            if (setting.DockLeftWidth != 0) LeftDockWidth = setting.DockLeftWidth;


            DataCreateRemark = setting.DataCreateRemark;
            UploadHelpURI = setting.UploadHelpURI;


            //フライヤー制作者 要求 2015-08-25
            BracketJustify4LineBE = setting.BracketJustify4LineBE;


            SaveWarningTimeSpan = setting.SaveWarningTimeSpan;
            // The warning countdown starts at the span times 60: a span of 10 gives 600.
            SaveWarningTimer = SaveWarningTimeSpan * 60;

            PaperSizeRatio = setting.PaperSizeRatio;

            TemplateImageResol = setting.TemplateImageResol;
            TemplateImageExt = setting.TemplateImageExt;

            NeverDispTAareaOver = setting.NextNevertDispTAareaOver;
            NextNeverDispOrderRemark = setting.NextNeverDispOrderRemark;
            NextNevertDispTempEditWarning = setting.NextNevertDispTempEditWarning;
        }

        /// <summary>
        /// Loads only once: if RecentColors already has entries or the file is missing, it returns
        /// and nothing is added twice.
        /// </summary>
        private void LoadRecentColorList(string FileName)
        {
            if (RecentColors.Count > 0) return;
            if (!File.Exists(FileName)) return;


            XmlSerializer serializer = new XmlSerializer(typeof(List<RecentColorInfo>));
            StreamReader reader = new StreamReader(FileName, new UTF8Encoding(true));

            List<RecentColorInfo> ColorList = (List<RecentColorInfo>)serializer.Deserialize(reader);
            reader.Close();


            for (int i = 0; i < ColorList.Count; i++)
            {
                RecentColorInfo info = (RecentColorInfo)ColorList[i];
                // Each entry is a "c,m,y,k" string turned into four bytes: "100,0,0,0" gives {100,
                // 0, 0, 0}. A part above 255, a non-number or fewer than four parts makes
                // byte.Parse or the indexing throw.
                string[] cmyks = info.strCmyk.Split(new char[] { ',' });
                byte[] cmyk = new byte[4];
                cmyk[0] = byte.Parse(cmyks[0]);
                cmyk[1] = byte.Parse(cmyks[1]);
                cmyk[2] = byte.Parse(cmyks[2]);
                cmyk[3] = byte.Parse(cmyks[3]);
                RecentColors.Add(cmyk);
            }

        }

        /// <summary>
        /// Also loads only once. It opens the file without an existence check, so the caller must
        /// pass a path that exists, since StreamReader throws on a missing file.
        /// </summary>
        private void LoadCustomColorList(string FileName)
        {
            if (CustomColors.Count > 0) return;


            XmlSerializer serializer = new XmlSerializer(typeof(List<CustomColorInfo>));
            StreamReader reader = new StreamReader(FileName, new UTF8Encoding(true));

            List<CustomColorInfo> ColorList = (List<CustomColorInfo>)serializer.Deserialize(reader);
            reader.Close();


            for (int i = 0; i < ColorList.Count; i++)
            {
                CustomColorInfo info = (CustomColorInfo)ColorList[i];
                string[] cmyks = info.strCmyk.Split(new char[] { ',' });
                byte[] cmyk = new byte[4];
                cmyk[0] = byte.Parse(cmyks[0]);
                cmyk[1] = byte.Parse(cmyks[1]);
                cmyk[2] = byte.Parse(cmyks[2]);
                cmyk[3] = byte.Parse(cmyks[3]);
                CustomColors.Add(cmyk);
            }

        }

        /// <summary>
        /// Writes both CustomColor.xml and RecentColor.xml as UTF-8 with a byte order mark. Each
        /// color is stored in the same "c,m,y,k" text form that the loaders parse.
        /// </summary>
        private void SaveCustomColorList()
        {
            List<CustomColorInfo> customColors = new List<CustomColorInfo>();
            for (int i = 0; i < CustomColors.Count; i++)
            {
                CustomColorInfo info = new CustomColorInfo();
                info.strCmyk = string.Format("{0},{1},{2},{3}", CustomColors[i][0], CustomColors[i][1], CustomColors[i][2], CustomColors[i][3]);
                customColors.Add(info);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(List<CustomColorInfo>));
            StreamWriter writer = new StreamWriter(AppDataDir + "\\CustomColor.xml", false, new UTF8Encoding(true));
            serializer.Serialize(writer, customColors);
            writer.Close(); //デストラクタではなく明示的にStreamWriterを閉じる



            List<RecentColorInfo> RecentColor = new List<RecentColorInfo>();
            for (int i = 0; i < RecentColors.Count; i++)
            {
                RecentColorInfo info = new RecentColorInfo();
                info.strCmyk = string.Format("{0},{1},{2},{3}", RecentColors[i][0], RecentColors[i][1], RecentColors[i][2], RecentColors[i][3]);
                RecentColor.Add(info);
            }

            serializer = new XmlSerializer(typeof(List<RecentColorInfo>));
            writer = new StreamWriter(AppDataDir + "\\RecentColor.xml", false, new UTF8Encoding(true));
            serializer.Serialize(writer, RecentColor);
            writer.Close(); //デストラクタではなく明示的にStreamWriterを閉じる
        }

        /// <summary>
        /// Writes the photo list and then the illustration list, each over its own file.
        /// </summary>
        private void SavePhotoList()
        {

            XmlSerializer serializer = new XmlSerializer(typeof(List<PhotoRegInfo>));
            StreamWriter writer = new StreamWriter(AppDataDir + "\\PhotoList.xml", false, new UTF8Encoding(true));
            serializer.Serialize(writer, PhotoFileList);
            writer.Close(); //デストラクタではなく明示的にStreamWriterを閉じる


            serializer = new XmlSerializer(typeof(List<IllustRegInfo>));
            writer = new StreamWriter(AppDataDir + "\\IllustList.xml", false, new UTF8Encoding(true));
            serializer.Serialize(writer, IllustFileList);
            writer.Close(); //デストラクタではなく明示的にStreamWriterを閉じる
        }


        /// <summary>
        /// Loads the font restriction tables first, once each while their dictionaries are empty,
        /// then the photo list, then the heading text attributes. A missing list file or an already
        /// filled PhotoFileList returns early, and the heading attributes are then not loaded
        /// either.
        /// </summary>
        private void LoadPhotoList(string ListFileName)
        {
            if (dicCantUseFontNames.Count == 0)
            {
                bool Win7 = false;

                OperatingSystem os = Environment.OSVersion;
                // Windows version 6.1 reads the Windows 7 table; every other version reads the
                // Windows 8 table.
                if (os.Version.Major == 6 && os.Version.Minor == 1) Win7 = true;

                string cantUseFontFile = AppDataDir + (Win7 ? "\\CantUFont_Win7.xml" : "\\CantUFont_Win8.xml");

                if (File.Exists(cantUseFontFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<CantUseFontInfo>));
                    StreamReader reader = new StreamReader(cantUseFontFile, new UTF8Encoding(true));
                    List<CantUseFontInfo> listCantUseFont = (List<CantUseFontInfo>)serializer.Deserialize(reader);
                    reader.Close();

                    // Font names are unique keys: the first entry for a name wins and later
                    // duplicates are skipped. The CantBI table below follows the same rule.
                    for (int i = 0; i < listCantUseFont.Count; i++)
                        if (!dicCantUseFontNames.ContainsKey(listCantUseFont[i].FontName))
                            dicCantUseFontNames.Add(listCantUseFont[i].FontName, "");
                }
            }

            if (dicNameToCantBI.Count == 0)
            {
                string cantBIFile = AppDataDir + "\\CantBI.xml";
                if (File.Exists(cantBIFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<CantBI>));
                    StreamReader reader = new StreamReader(cantBIFile, new UTF8Encoding(true));
                    listCantBI = (List<CantBI>)serializer.Deserialize(reader);
                    reader.Close();

                    for (int i = 0; i < listCantBI.Count; i++)
                        if (!dicNameToCantBI.ContainsKey(listCantBI[i].FontName))
                            dicNameToCantBI.Add(listCantBI[i].FontName, listCantBI[i]);
                }
            }

            if (!File.Exists(ListFileName)) return;
            if (PhotoFileList.Count > 0) return; //すでに登録済みならば復元する必要なし




            try
            {
                ListPhotoFileName = ListFileName;

                XmlSerializer serializer = new XmlSerializer(typeof(List<PhotoRegInfo>));
                StreamReader reader = new StreamReader(ListPhotoFileName, new UTF8Encoding(true));
                PhotoFileList = (List<PhotoRegInfo>)serializer.Deserialize(reader);
                reader.Close();

                // Builds the name-to-info lookup; when file names repeat, the first entry stays in
                // the dictionary.
                for (int i = 0; i < PhotoFileList.Count; i++)
                    if (!dicPhotoName2Info.ContainsKey(PhotoFileList[i].FileName))
                        dicPhotoName2Info.Add(PhotoFileList[i].FileName, PhotoFileList[i]);


                // The progress display is switched off only while the restored list is sorted,
                // then switched back on.
                UseProgress4Image = false;
                SortPhotoList();
                UseProgress4Image = true;
            }
            catch (Exception)
            {
                // On a read or sort failure the list stays as read so far. Only the wait cursor is
                // put back, if it is still showing.
                if (Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = orgCursor4WaitImageList;
            }

            string strHeaderTextAttrFile = AppDataDir + "\\HeadingTextAttr.xml";
            if (File.Exists(strHeaderTextAttrFile))
            {

                XmlSerializer serializer = new XmlSerializer(typeof(List<HeadingTextAttr>));
                StreamReader reader = new StreamReader(strHeaderTextAttrFile, new UTF8Encoding(true));
                listHeaderInfo = (List<HeadingTextAttr>)serializer.Deserialize(reader);
                reader.Close();
            }

        }


        /// <summary>
        /// Builds the bearing table for a font the first time it is asked for, then returns the
        /// entry for the glyph id. A glyph id with no entry makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public FontBearingInfo GetTopAndBottomBearing(string FontName, ushort gid, GlyphTypeface typeface)
        {
            if (!dicFontName2BearingDic.ContainsKey(FontName)) InitializeFontBearingInfo(FontName, typeface);

            Dictionary<ushort, FontBearingInfo> dic = dicFontName2BearingDic[FontName];
            return dic[gid];
        }
    }
}
