/*
 * Handles the toolbar edits for the selected box shape or framed image (corner radius, line width,
 * fill type and fill colour), the line-wrap dialog for a text area and the base-settings dialog
 * that rebuilds paper size and margins, and it places the crop-mask lines around the page. Spinner
 * values are millimetres and are turned into canvas dots with mmToDot before they reach a shape.
 * Most edit handlers share one sequence: AddUndoDataForUpdation before the change, then stamping
 * Uid with the current time through ITEM_UID_DATE_FORMAT, then SetCurrentDataToUndoData. State is
 * shared through selectedShape, selectedImage and the stored fill CMYK type and index. Every
 * handler catches its exceptions and reports them through DispExceptionMessage instead of letting
 * them escape the event.
 */
#pragma warning disable 1591

namespace fit.BookDesigner {
    
    
    /// <summary>
    /// ToolbarBD
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Paper widths in millimetres, read by Menu_BaseSettings_Click at the index chosen in the
        /// paper-size combo; for example index 1 gives 182 by 257. This array and PaperSizeYs must
        /// stay parallel and the same length.
        /// </summary>
        public static double[] PaperSizeXs = { 210.0, 182.0, 105.0 };  // PAPER_TYPES順(A4,B5,A6)[mm]

        /// <summary>
        /// Paper heights in millimetres, paired by index with PaperSizeXs.
        /// </summary>
        public static double[] PaperSizeYs = { 297.0, 257.0, 148.0 };

        /// <summary>
        /// Format string for the timestamp written into an edited item's Uid on each change; a null
        /// value makes DateTime.ToString use its general format.
        /// </summary>
        public static string ITEM_UID_DATE_FORMAT;

        /// <summary>
        /// Applies the corner-radius spinner to the selected image only; with no selected image it
        /// just sets and clears the busy flag. The NotChangeImageAttr guard lets other code update
        /// the spinner without editing the image.
        /// </summary>
        private void CornerRadiusSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                if (this.NotChangeImageAttr)
                {
                    return;
                }
                if (this.CornerRadiusProcessing)
                {
                    return;
                }
                // Busy flag so that a ValueChanged raised again while this one is running returns
                // at once; it is cleared at the end and in the catch so an exception cannot leave
                // the spinner dead.
                this.CornerRadiusProcessing = true;
                ApplyRanges applyRanges = ApplyRanges.One;
                if (this.selectedImage != null)
                {
                    // Outside template edit mode, a spread or all-pages range hands the whole
                    // change to ApplyAttributeToRangeCommon, which takes the radius in dots; in
                    // template edit mode only this image changes.
                    applyRanges = this.GetAndSetImageStrokeApplyRange();
                    if (this.TemplateEditMode == false && (applyRanges == ApplyRanges.ForSpreadPages || applyRanges == ApplyRanges.ForAllPages))
                    {
                        this.ApplyAttributeToRangeCommon(ApplyAttributes.CornerRadius, this.selectedImage, this.mmToDot(CCornerRadiusSpinner.Value), applyRanges);
                    }
                    else
                    {
                        // Runs before the undo snapshot is taken, so anything it alters is part of
                        // the saved before-state.
                        this.CheckAndResetCornerR4Image((ImageRect)this.selectedImage);
                        this.AddUndoDataForUpdation(this.selectedImage);
                        ((ImageRect)this.selectedImage).Frame.RadiusX = ((ImageRect)this.selectedImage).Frame.RadiusY = this.mmToDot(CCornerRadiusSpinner.Value);
                        ((ImageRect)this.selectedImage).UpdateToolTip();
                         // RadiusX and RadiusY get the same value, so each corner is a circular
                         // arc.
                         this.selectedImage.InvalidateVisual();
                        this.selectedImage.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        this.SetCurrentDataToUndoData(this.selectedImage);
                    }
                }
                this.CornerRadiusProcessing = false;
            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "CornerRadiusSpinner_ValueChanged", "");
                // Clears the busy flag here as well; without it a failed update would block every
                // later radius change.
                this.CornerRadiusProcessing = false;
            }
        }
        
        /// <summary>
        /// Sets the selected shape's stroke width from the spinner that raised the event,
        /// converting millimetres to dots. If sender is not a C1NumericBox the cast throws and is
        /// reported. No undo entry is written for this change.
        /// </summary>
        private void BoxLineWidthSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                if (this.selectedShape != null)
                {
                    this.selectedShape.StrokeThickness = this.mmToDot(((C1.WPF.C1NumericBox)(sender)).Value);
                    this.selectedShape.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                }
            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "BoxLineWidthSpinner_ValueChanged", "");
            }
        }
        /// <summary>
        /// Applies the template corner radius to a selected Box shape and then, separately, to a
        /// selected image that has a frame, so both are updated if both are selected.
        /// </summary>
        private void TCornerRadiusSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                // Casting null gives null, so this line is harmless when nothing is selected; a
                // shape of another type throws here and lands in the catch.
                MShape selectedShapeM = (MShape)this.selectedShape;
                if (this.selectedShape != null && ((MShape)this.selectedShape).Type == MShape.ShapeType.Box)
                {
                    if (this.UseCustomTemplate)
                    {
                        //矩形の幅または高さの半分以上の値では処理しない。
                        double newF = mmToDot(this.TE_CornerR.Value);
                        // A radius over half the width or height is clamped to half of the smaller
                        // side, truncated to whole millimetres. Example in dots: width 40, height
                        // 30, radius 20 gives 40 > 30, so the value becomes 15 dots expressed in
                        // mm and cut down to an integer, which keeps it at or below half.
                        if (newF * 2 > selectedShapeM.Width || newF * 2 > selectedShapeM.Height)
                        {
                            MessageBox2.ShowOK("BOXの「幅または高さ」の「二分の一以上」に角Rの数値は設定できません。角Rの設定値を自動補正しました。", "コーナーＲ指定警告", "確認(_O)", System.Windows.MessageBoxImage.Exclamation);
                            this.TE_CornerR.Value = (double)((int)DotToMM(System.Math.Min(selectedShapeM.Width / 2, selectedShapeM.Height / 2)));
                        }
                    }
                    this.AddUndoDataForUpdation(this.selectedShape);
                    // Template edit mode reads TCornerRadiusSpinner; otherwise TE_CornerR is read,
                    // which may just have been clamped above. The clamp is applied only when
                    // UseCustomTemplate is set.
                    if (this.TemplateEditMode)
                    {
                        selectedShapeM.RadiusY = this.mmToDot(this.TCornerRadiusSpinner.Value);
                        selectedShapeM.RadiusX = selectedShapeM.RadiusY;
                    }
                    else
                    {
                        selectedShapeM.RadiusY = this.mmToDot(this.TE_CornerR.Value);
                        selectedShapeM.RadiusX = selectedShapeM.RadiusY;
                    }
                    // Redraws the shape and its handle chips so the new rounding shows at once.
                    selectedShapeM.InvalidateVisual();
                    this.ReDrawHandleChip();
                    this.selectedShape.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    this.SetCurrentDataToUndoData(this.selectedShape);
                }
                // Images always take TCornerRadiusSpinner with no clamp, and an image without a
                // frame is skipped with no undo entry.
                if (this.selectedImage != null && ((ImageRect)this.selectedImage).Frame != null)
                {
                    this.AddUndoDataForUpdation(this.selectedImage);
                    ImageRect selectedImageM = (ImageRect)this.selectedImage;
                    selectedImageM.Frame.RadiusY = this.mmToDot(this.TCornerRadiusSpinner.Value);
                    selectedImageM.Frame.RadiusX = selectedImageM.Frame.RadiusY;
                    this.ReDrawHandleChip();
                    this.selectedImage.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    this.SetCurrentDataToUndoData(this.selectedImage);
                }
            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "TCornerRadiusSpinner_ValueChanged", "");
            }
        }
        /// <summary>
        /// Applies the chosen fill type from the combo index to the selected shape, paired with the
        /// current CMYK colour from the stored fill colour type and index, and records undo around
        /// it.
        /// </summary>
        private void BoxFillCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (this.selectedShape != null)
                {
                    this.AddUndoDataForUpdation(this.selectedShape);
                    this.SetFillType(this.selectedShape, this.CBoxFillCombo.SelectedIndex, this.GetSelectedCmykColor(this.FillCmykColorType, this.FillSelectedCmykIndex));
                    this.ReDrawHandleChip();
                    this.selectedShape.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    this.SetCurrentDataToUndoData(this.selectedShape);
                }
            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "BoxFillCombo_SelectionChanged", "");
            }
        }
        /// <summary>
        /// Ignores the Color argument and reads the colour picker's CMYK type and index instead.
        /// Those are copied into the shared fill fields, which BoxFillCombo_SelectionChanged also
        /// reads.
        /// </summary>
        private void BoxFillColor_SelectedColorChanged(System.Windows.Media.Color obj)
        {
            try
            {
                if (this.FillColorPicker != null)
                {
                    this.FillCmykColorType = this.FillColorPicker.CmykColorType;
                    this.FillSelectedCmykIndex = this.FillColorPicker.SelectedCmykIndex;
                    string strFillColor = this.GetSelectedCmykColor(this.FillCmykColorType, this.FillSelectedCmykIndex);
                    if (this.CBoxFillCombo == null)
                    {
                        // With no fill combo the TE_ swatch is painted, otherwise the normal
                        // swatch.
                        TE_FillColorBorder.Background = new System.Windows.Media.SolidColorBrush(CmykStringToColor(strFillColor));
                    }
                    else 
                    {
                        FillColorBorder.Background = new System.Windows.Media.SolidColorBrush(CmykStringToColor(strFillColor));
                    }
                    // Drops the picker reference so this block runs once per picker; later calls
                    // reuse the stored type and index.
                    this.FillColorPicker = null;
                }
                if (this.selectedShape != null)
                {
                    this.AddUndoDataForUpdation(this.selectedShape);
                    // Set inside the SetFillType argument below so the same colour string can be
                    // written to page data afterwards.
                    string strFillColor = "";
                    if (this.CBoxFillCombo == null)
                    {
                        // With no fill combo the fill type is forced to index 1 rather than read
                        // from a selection.
                        this.SetFillType(this.selectedShape, 1, strFillColor = this.GetSelectedCmykColor(this.FillCmykColorType, this.FillSelectedCmykIndex));
                    }
                    else
                    {
                        this.SetFillType(this.selectedShape, this.CBoxFillCombo.SelectedIndex, strFillColor = this.GetSelectedCmykColor(this.FillCmykColorType, this.FillSelectedCmykIndex));
                    }
                    this.selectedShape.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    this.SetCurrentDataToUndoData(this.selectedShape);
                    // In custom-template mode the colour is also stored in the current page's
                    // data, keyed by the shape's Name.
                    if (UseCustomTemplate)
                    {
                        var pd = PageDatas.GetPageData(CurrentPageIdx);
                        pd.SetItemColor(this.selectedShape.Name, strFillColor);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "BoxFillColor_SelectedColorChanged", "");
            }
        }
        /// <summary>
        /// Opens the character-composer dialog for the text area being edited, preferring currentTA
        /// over selectedTA, and returns quietly when neither exists.
        /// </summary>
        private void LineWrapSetting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                TextArea selTA = this.selectedTA;
                if (this.currentTA != null)
                {
                    selTA = this.currentTA;
                }
                if (selTA == null)
                {
                    return;
                }
                // Modal dialog seeded with the text area's AutoHtoV; Owner keeps it over the main
                // window.
                CharComposerSetting csd = new CharComposerSetting();
                csd.Owner = this.mainWin;
                csd.toolbarBD = this;
                csd.AutoHtoV.IsChecked = selTA.AutoHtoV;
                csd.ShowDialog();
                // Only an OK result changes anything: the typesetting dictionary is refreshed,
                // AutoHtoV is copied back (an unset checkbox counts as false), and layout is
                // invalidated so the text is rearranged before it is redrawn.
                if (csd.DialogResult == true)
                {
                    typeSetting.RefreshDictionary();
                    selTA.AutoHtoV = csd.AutoHtoV.IsChecked == true;
                    selTA.InvalidateLayout = true;
                    selTA.InvalidateVisual();
               }
            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "LineWrapSetting_Click", "");
            }
        }
        /// <summary>
        /// A non-null sender means the menu was clicked, so pending template changes are checked
        /// and saved first, and a false result aborts. Calls with a null sender skip that check.
        /// </summary>
        private void Menu_BaseSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    if (this.CheckUpdateAndSaveTemplate() == false)
                    {
                        return;
                    }
                }
                TemplateBaseSet tbs = new TemplateBaseSet();
                tbs.toolbarBD = this;
                PaperInfo paperInfo = new PaperInfo();
                // The dialog is seeded from the current template size, page attribute and spread
                // setting; PaperType index 1 means a two-page spread.
                tbs.PaperSize.SelectedIndex = (int)this.TemplateSize;
                tbs.PaperAttrib.SelectedIndex = paperInfo.PageAttrib = this.PageAttrib;
                tbs.PaperType.SelectedIndex = this.SpreadTwoPage ? 1 : 0;
                var ret = tbs.ShowDialog();
                if (ret == true)
                {
                    // Clearing the file name makes the next save treat the template as new.
                    TemplateFileName = null;
                    //念のため、各ページにある図形・text・画像オブジェクト、textTemplateStoreをオールクリア
                    //クリアしてしまうと、用紙属性だけ変更する場合ページ内のオブジェクトもともに消してしまう。
                    //用紙属性のみ変更するのか、Windows OKで抜けたときにどっかのデータが残ってしまうのが現象。これじゃマズイので、クリアすることにする。
                    AllClearItemAndETC();
                    this.SpreadTwoPage = tbs.PaperType.SelectedIndex == 0 ? false : true;
                    bool bBindDirTop = true; //綴じ方向：仕様変更で、今はBookEditorをデフォルとする
                    int PaperSizeType = tbs.PaperSize.SelectedIndex;
                    if (bBindDirTop == false)
                    {
                        PaperSizeType += 3;
                    }
                    double sp = 10;
                    // The gauge offset is a fixed 10 plus the outer and top paper margins; for
                    // example PaperOuter 5 and PaperTop 8 give the point (15, 18).
                    GaugeOffset = new System.Windows.Point(sp + this.PaperOuter, sp + this.PaperTop);
                    // Indexes the parallel size tables, so index 0 gives 210 by 297.
                    this.PaperSizeX = PaperSizeXs[PaperSizeType];
                    this.PaperSizeY = PaperSizeYs[PaperSizeType];
                    //用紙属性が変わったら、カテゴリ内容も変わっちゃう。だから、カテゴリのURLにアイテムリストも変更する必要あり
                    this.PageAttrib = tbs.PaperAttrib.SelectedIndex;
                    //カテゴリの更新、ここでやるのが本当かよ？と思った。で、確かに問題発覚してしまった。
                    System.Windows.Controls.ComboBoxItem cbi = (System.Windows.Controls.ComboBoxItem)tbs.PaperCategory.SelectedItem;
                    // No selected item means the user typed a category, so the typed text becomes
                    // the category name and is added to CategoryList.
                    if (cbi == null)    //見つからなかったので、追加と判定する
                    {
                        this.CategoryName = tbs.PaperCategory.Text;
                         this.CategoryList.Add(this.CategoryName);
                        System.Windows.Controls.ComboBoxItem nCbi = new System.Windows.Controls.ComboBoxItem();
                        nCbi.Content = this.CategoryName;
                    }
                    else
                    {
                        this.CategoryName = (string)cbi.Content;
                    }
                    //マージン関係矩形を再作成する
                    if (this.MarginRect != null)
                    {
                        // The old margin rectangles are removed from CanvasAreaX and nulled before
                        // SetMarginRect builds new ones from the current margins.
                        this.CanvasAreaX.Children.Remove(this.MarginRect);
                         this.MarginRect = null;
                    }
                    if (this.MarginRect2 != null)
                    {
                        this.CanvasAreaX.Children.Remove(this.MarginRect2);
                        this.MarginRect2 = null;
                    }
                    // Margins are kept in millimetres and converted to dots before the rectangles
                    // are built.
                    double margin_TOP = this.mmToDot(this.MarginTop);
                    double margin_CENTER = this.mmToDot(this.MarginCenter);
                    double margin_OUTER = this.mmToDot(this.MarginOuter);
                    double margin_BOTTOM = this.mmToDot(this.MarginBottom);
                    this.SetMarginRect(margin_TOP, margin_OUTER, margin_CENTER, margin_BOTTOM);

                     // Marks the canvas as a new template, then reapplies canvas settings for the
                     // new paper.
                     this.SetCanvasTitle(CANVAS_EDIT_TYPE.TEMPLATE, CANVAS_EDIT_MODE.NEW, "");
                    this.SetCanvasSettingOnChangePaper();
                    //グレーアウトフラグの初期化
                    for (int i = 0; i < this.UsedGrayFlags4Image.Length; i++)
                    {
                        // All image gray-out flags are reset, since the pages were cleared above.
                        this.UsedGrayFlags4Image[i] = false;
                    }
                }

            }
            catch (System.Exception ex)
            {
                DispExceptionMessage(ex, null, "Menu_BaseSettings_Click", "");
            }
        }
        /// <summary>
        /// Uses PageColor as the mask colour.
        /// </summary>
        public void SetCropMaskAreaBackground(int PageIndex)
        {
            SetCropMaskAreaBackground(PageIndex, null);
        }
        /// <summary>
        /// Places four thick crop-mask lines, each a stroke as wide as the margin it covers, around
        /// the paper area in the given colour. There are two sets: CropLineH1, H2, V1 and V2 for
        /// the normal page, and the HR and VR set for the facing page in the viewer's two-page
        /// view.
        /// </summary>
        public void SetCropMaskAreaBackground(int PageIndex, string strBackColor)
        {
            double wPaperWidth;
            double DispPaperLeft = 0;
            bool OpositeDir = false;

            if (strBackColor == null) strBackColor = PageColor;
            
            // Width in dots of the drawn paper area; for example PaperSizeX 210 and PaperOuter 15
            // in a true spread give 2*210+2*15 = 450 mm before conversion.
            if (SpreadTwoPage) //見開きはDrawPaperの幅を２ページ幅にする
            {
                wPaperWidth = this.mmToDot(this.PaperSizeX * 2 + this.PaperOuter * 2);
            }
            else
            {
                if (ViewSpreadTwoPage) //ビュアー見開き
                {
                    wPaperWidth = this.mmToDot(this.PaperSizeX + this.PaperOuter);
                }
                else       //１ページ見開きは、DrawPaperの幅を１ページ幅とする。　この処理は、ＤＴＰプログラムで追加された
                {
                    wPaperWidth = this.mmToDot(this.PaperSizeX + this.PaperOuter + this.PaperCenter);
                }
            }
            // In viewer spread mode with single-page data, odd pages are drawn on the facing side,
            // or even pages when PageThumbOpositeDir is set; for example PageIndex 3 without that
            // flag takes the reverse set, shifted right by one page width.
            if (ViewSpreadTwoPage && !SpreadTwoPage && !PageThumbOpositeDir && (PageIndex % 2) == 1)
            {
                OpositeDir = true;
                DispPaperLeft = wPaperWidth;
            }
            if (ViewSpreadTwoPage && !SpreadTwoPage && PageThumbOpositeDir && (PageIndex % 2) == 0)
            {
                OpositeDir = true;
                DispPaperLeft = wPaperWidth;
            }
            if (OpositeDir == false)
            {
                // Each horizontal line sits at the middle of its margin, so a stroke as thick as
                // the margin, centred on the line, covers that margin band exactly: the top line
                // is at PaperTop/2.
                CropLineH1.X1 = CropLineH2.X1 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + DispPaperLeft;
                CropLineH1.Y1 = CropLineH1.Y2 = CropLineV1.Y1 = CropLineV2.Y1 = System.Windows.Controls.Canvas.GetTop(this.CanvasFrame) + this.mmToDot(this.PaperTop / 2);
                CropLineH1.X2 = CropLineH1.X1 + wPaperWidth;
                // The bottom line is at PaperSizeY + PaperTop + PaperBottom/2, the middle of the
                // bottom margin.
                CropLineH2.Y1 = CropLineH2.Y2 = CropLineV1.Y2 = CropLineV2.Y2 = System.Windows.Controls.Canvas.GetTop(this.CanvasFrame) + this.mmToDot(this.PaperSizeY + this.PaperTop + this.PaperBottom / 2);
                CropLineH2.X2 = CropLineH1.X1 + wPaperWidth;
            }
            else
            {
                CropLineHR1.X1 = CropLineHR2.X1 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + DispPaperLeft;
                CropLineHR1.Y1 = CropLineHR1.Y2 = CropLineVR1.Y1 = CropLineVR2.Y1 = System.Windows.Controls.Canvas.GetTop(this.CanvasFrame) + this.mmToDot(this.PaperTop / 2);
                CropLineHR1.X2 = CropLineHR1.X1 + wPaperWidth;
                CropLineHR2.Y1 = CropLineHR2.Y2 = CropLineVR1.Y2 = CropLineVR2.Y2 = System.Windows.Controls.Canvas.GetTop(this.CanvasFrame) + this.mmToDot(this.PaperSizeY + this.PaperTop + this.PaperBottom / 2);
                CropLineHR2.X2 = CropLineHR1.X1 + wPaperWidth;
            }
            if (this.SpreadTwoPage == false && ViewSpreadTwoPage == true)
            {
                if (OpositeDir == false)
                {
                    CropLineV1.X1 = CropLineV1.X2 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + this.mmToDot(this.PaperOuter / 2);
                }
                else
                {
                    // The facing page's outer line is mirrored to the far right of the two-page
                    // view, half an outer margin in from 2*wPaperWidth.
                    CropLineVR1.X1 = CropLineVR1.X2 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + wPaperWidth * 2 - this.mmToDot(this.PaperOuter / 2);
                }
            }
            else
            {
                CropLineV1.X1 = CropLineV1.X2 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + this.mmToDot(this.PaperOuter / 2);
            }
            if (OpositeDir == false)
            {
                // The second vertical line lies half a centre margin in from the right edge of the
                // drawn width.
                CropLineV2.X1 = CropLineV2.X2 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + wPaperWidth - this.mmToDot(this.PaperCenter / 2);
                CropLineH1.StrokeThickness = this.mmToDot(this.PaperTop);
                CropLineH2.StrokeThickness = this.mmToDot(this.PaperBottom);
                CropLineV1.StrokeThickness = this.mmToDot(this.PaperOuter);
            }
            else
            {
                CropLineVR2.X1 = CropLineVR2.X2 = System.Windows.Controls.Canvas.GetLeft(this.CanvasFrame) + wPaperWidth - this.mmToDot(this.PaperCenter / 2);
                CropLineHR1.StrokeThickness = this.mmToDot(this.PaperTop);
                CropLineHR2.StrokeThickness = this.mmToDot(this.PaperBottom);
                CropLineVR1.StrokeThickness = this.mmToDot(this.PaperOuter);
            }
            // In either spread mode the second vertical line is as thick as the outer margin; for
            // a single page it takes the centre margin.
            if (this.SpreadTwoPage == true || ViewSpreadTwoPage == true)
            {
                CropLineVR2.StrokeThickness = CropLineV2.StrokeThickness = this.mmToDot(this.PaperOuter);
            }
            else
            {
                CropLineVR2.StrokeThickness = CropLineV2.StrokeThickness = this.mmToDot(this.PaperCenter);
            }
            if (OpositeDir == false)
            {
                CropLineH1.Visibility = CropLineH2.Visibility = CropLineV1.Visibility = CropLineV2.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                CropLineHR1.Visibility = CropLineHR2.Visibility = CropLineVR1.Visibility = CropLineVR2.Visibility = System.Windows.Visibility.Visible;
            }
            // In viewer spread mode with single-page data the inner vertical lines are hidden,
            // since that edge is the spine between the two shown pages.
            if (this.SpreadTwoPage == false && ViewSpreadTwoPage == true)
            {
                CropLineV2.Visibility = CropLineVR2.Visibility = System.Windows.Visibility.Collapsed;
            }
            // The reverse set is hidden unless single-page data is shown as a viewer spread.
            if (this.ViewSpreadTwoPage == false || this.SpreadTwoPage == true)
            {
                CropLineHR1.Visibility = CropLineHR2.Visibility = CropLineVR1.Visibility = CropLineVR2.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (OpositeDir == false)
            {
                // A new brush is made from the CMYK string on each call, and only the set used for
                // this page is recoloured.
                CropLineH1.Stroke = CropLineH2.Stroke = CropLineV1.Stroke = CropLineV2.Stroke = new System.Windows.Media.SolidColorBrush(CmykStringToColor(strBackColor));
            }
            else
            {
                CropLineHR1.Stroke = CropLineHR2.Stroke = CropLineVR1.Stroke = CropLineVR2.Stroke = new System.Windows.Media.SolidColorBrush(CmykStringToColor(strBackColor));
            }
        }
    }
}

#pragma warning restore 1591
