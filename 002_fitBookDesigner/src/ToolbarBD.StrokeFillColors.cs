/*
 * Applies stroke colour, fill colour, frame on/off, line type, thickness, corner radius and
 * monochrome effect to the selected image, illustration or shape, and hosts the CMYK colour picker
 * popups that drive those changes. Colours travel as comma-separated CMYK strings such as
 * "0,100,100,0", looked up from theme, custom or recent palettes by a type letter and an index. A
 * picker is created on a toggle click, parked in a toolbar group while its popup is open, and
 * removed and cleared when the popup closes. Single-item edits are bracketed by
 * AddUndoDataForUpdation and SetCurrentDataToUndoData. Spread or all-page edits outside template
 * edit mode store their value in fields and show a WaitAlertWin; the public Execute methods then
 * read those fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;
using Ionic.Zip;
using System.Windows.Documents.Serialization;
using System.Printing;
using System.Windows.Xps.Serialization;
using System.Windows.Xps.Packaging;
using fit.BookDesigner.Properties;

using static fit.BookDesigner.ColorPickerCmykView;
using System.Windows.Media.TextFormatting;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Recolours a design item shape with one CMYK string. The stroke and the fill are each
        /// replaced only when they are exactly SolidColorBrush, so null or other brush types are
        /// left as they are, and both get the same colour. The string is also written into the page
        /// data under the shape's name. With an undo record, one before value is added per call;
        /// when both stroke and fill are solid, strBefore ends as the old fill string because the
        /// fill step runs second.
        /// </summary>
        private void ApplyToDesignItemColor(MShape shape, object Value, UndoImageAttr undoImage, PageData curPage)
        {
            string atrValue = (string)Value;
            string strBefore = "";
            Color clr = CmykStringToColor(atrValue);
            if (shape.Stroke != null && shape.Stroke.GetType() == typeof(SolidColorBrush))
            {
                if (undoImage != null)
                    strBefore = shape.StrokeColor;
                shape.StrokeColor = atrValue;
                shape.Stroke = new SolidColorBrush(clr);
            }
            if (shape.Fill != null && shape.Fill.GetType() == typeof(SolidColorBrush))
            {
                if (undoImage != null)
                    strBefore = shape.FillColor;
                shape.FillColor = atrValue;
                shape.Fill = new SolidColorBrush(clr);
            }
            shape.InvalidateVisual();
            if (curPage != null)
                curPage.SetItemColor(shape.Name, atrValue);
            if (undoImage != null)
                undoImage.BeforeValues.Add(strBefore);
        }

        /// <summary>
        /// Applies one attribute to one image frame, the per-item step of a range update. Value is
        /// cast by attribute: string for StrokeColor, bool for Stroke, int for StrokeType and
        /// EffectImage, double millimetres for StrokeThickness and double for CornerRadius; a
        /// different type throws InvalidCastException. When undoImage is given, the old value is
        /// pushed to BeforeValues first, in the same form as Value. ChgCornerR is only ever set to
        /// true here, so a caller can reset it once and collect the result over many items.
        /// </summary>
        private void ApplyToImageAttribute(
            ApplyAttributes Attr, ImageRect image, object Value, UndoImageAttr undoImage, ref bool ChgCornerR)
        {
            switch (Attr)
            {
                case ApplyAttributes.StrokeColor:
                    // Only an existing stroke is recoloured; a frame without a stroke stays
                    // without one.
                    if (image.Frame.Stroke != null)
                    {
                        if (undoImage != null)
                            undoImage.BeforeValues.Add(image.Frame.StrokeColor);
                        image.Frame.Stroke = new SolidColorBrush(CmykStringToColor((string)Value));
                        image.Frame.StrokeColor = (string)Value;
                    }
                    break;
                case ApplyAttributes.Stroke:
                    // The before value is true when there was no stroke, matching Value, where
                    // true means the no-stroke box is checked.
                    if (undoImage != null)
                        undoImage.BeforeValues.Add((image.Frame.Stroke != null) ? false : true);
                    // 枠色が　NULL　なら　作成、　NULL　以外なら　削除
                    if ((bool)Value)
                        image.Frame.Stroke = null;
                    else
                    {
                        // An image within one unit of a canvas edge cannot get a frame, so the
                        // method returns before anything is built.
                        if (IsTouchCropArea(image)) return;
                        image.Frame.Type = MShape.ShapeType.Box;			// 枠初期化
                        // A frame added here takes its width, dash type and colour from the
                        // current toolbar controls, with the width converted from millimetres to
                        // dots.
                        image.Frame.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                        image.Frame.SType = CImageLineTypeCombo.SelectedIndex;
                        SetLineDashArray(image.Frame, CImageLineTypeCombo.SelectedIndex);
                        string colorStr = ImageLineColor.GetSelectedCmykColor();
                        image.Frame.StrokeColor = colorStr;
                        image.Frame.Stroke = new SolidColorBrush(CmykStringToColor(colorStr));
                        // A new stroke can conflict with the present corner radius; when the check
                        // resets the radius, the caller learns of it through ChgCornerR.
                        if (CheckAndResetCornerR4Image2(image, image.Frame.RadiusX)) ChgCornerR = true;
                    }
                    break;
                case ApplyAttributes.StrokeType:
                    if (undoImage != null)
                        undoImage.BeforeValues.Add(image.Frame.SType);
                    image.Frame.SType = (int)Value;	// 枠線タイプ設定
                    SetLineDashArray(image.Frame, (int)Value);
                    break;
                case ApplyAttributes.StrokeThickness:
                    if (undoImage != null)
                        undoImage.BeforeValues.Add(DotToMM(image.Frame.StrokeThickness));
                    image.Frame.StrokeThickness = mmToDot((double)Value);	// 枠線の太さ設定
                    if (CheckAndResetCornerR4Image2(image, image.Frame.RadiusX)) ChgCornerR = true;
                    break;
                case ApplyAttributes.EffectImage:
                    if (undoImage != null)
                        undoImage.BeforeValues.Add(image.Monochrome);
                    image.Monochrome = (int)Value;
                    // Monochrome is already stored at this point, so an empty or missing file path
                    // leaves the new value in place but the bitmap as it was.
                    if (image.FileName == "" || !System.IO.File.Exists(image.FileName))
                        return;
                    // Level 0 reloads the file unchanged; any other level rebuilds a monochrome
                    // bitmap from the file at that level.
                    if (image.Monochrome == 0)
                        LoadImageFromFile(image, false);
                    else
                        MakeMonochromeImage(image, image.Monochrome, false);
                    break;
                case ApplyAttributes.CornerRadius:
                    if (undoImage != null)
                        undoImage.BeforeValues.Add(image.Frame.RadiusX);
                    // When the check resets the radius for this image, Value is not written and
                    // ChgCornerR is raised; otherwise both the X and the Y radius take Value.
                    if (!CheckAndResetCornerR4Image2(image, (double)Value))
                        image.Frame.RadiusX = image.Frame.RadiusY = (double)Value;
                    else
                        ChgCornerR = true;
                    break;
            }
        }
        /// <summary>
        /// True when the image's box comes within one unit of any canvas edge. Example: on a
        /// 1000-wide canvas, an image at left 800 with width 199.5 has its right edge at 999.5,
        /// which is at least 999, so it counts as touching. A left of exactly 1 also counts,
        /// because that test is less than or equal.
        /// </summary>
        private bool IsTouchCropArea(ImageRect image)
        {
            bool retResult = false;
            double left = Canvas.GetLeft(image);
            double top = Canvas.GetTop(image);
            double right = left + image.Width;
            double bottom = top + image.Height;
            if (left <= 1 || top <= 1)
                return true;
            else if (right >= CanvasAreaX.Width - 1 ||
                bottom >= CanvasAreaX.Height - 1)
                return true;
            return retResult;
        }
        /// <summary>
        /// Same edge test as the ImageRect overload, but it reads the stored X, Y, Width and Height
        /// of the image data instead of the Canvas attached positions.
        /// </summary>
        private bool IsTouchCropArea(ImageData image)
        {
            bool retResult = false;
            double right = image.X + image.Width;
            double bottom = image.Y + image.Height;
            if (image.X <= 1 || image.Y <= 1)
                return true;
            else if (right >= CanvasAreaX.Width - 1 ||
                bottom >= CanvasAreaX.Height - 1)
                return true;
            return retResult;
        }
        /// <summary>
        /// Fills cmyk with four bytes for the palette entry chosen by the type letter. 'T' parses
        /// the theme entry's string; 'C' and 'R' hand back the stored custom or recent array
        /// itself, not a copy, so writing into cmyk afterwards changes that palette entry. Any
        /// other letter leaves cmyk untouched. A theme string with fewer than four parts, or a part
        /// outside 0 to 255, throws.
        /// </summary>
        public void GetSelectedCmykColor(ref byte[] cmyk, char CmykColorType, int SelectedCmykIndex)
        {
            if (CmykColorType == 'T')
            {
                string[] Color = ThemeColorList[SelectedCmykIndex].Cmyk.Split(',');
                cmyk = new byte[4];
                cmyk[0] = byte.Parse(Color[0]);
                cmyk[1] = byte.Parse(Color[1]);
                cmyk[2] = byte.Parse(Color[2]);
                cmyk[3] = byte.Parse(Color[3]);
            }
            else if (CmykColorType == 'C')
                cmyk = CustomColors[SelectedCmykIndex];
            else if (CmykColorType == 'R')
                cmyk = RecentColors[SelectedCmykIndex];

        }

        /// <summary>
        /// String form of the same lookup. Theme entries are returned as stored; recent and custom
        /// byte arrays are joined as "c,m,y,k", so {0,100,100,0} gives "0,100,100,0". Any letter
        /// other than 'T' or 'R', 'C' included, reads CustomColors, and an index out of range
        /// throws.
        /// </summary>
        public string GetSelectedCmykColor(char CmykColorType, int SelectedCmykIndex)
        {
            if (CmykColorType == 'T')
                return ThemeColorList[SelectedCmykIndex].Cmyk;
            else if (CmykColorType == 'R')
            {
                byte[] cmyk = RecentColors[SelectedCmykIndex];
                return cmyk[0].ToString() + "," + cmyk[1].ToString() + "," +
                       cmyk[2].ToString() + "," + cmyk[3].ToString();
            }
            else
            {
                byte[] cmyk = CustomColors[SelectedCmykIndex];
                return cmyk[0].ToString() + "," + cmyk[1].ToString() + "," +
                       cmyk[2].ToString() + "," + cmyk[3].ToString();
            }
        }

        /// <summary>
        /// Opens a new fill colour picker at the mouse when the toggle becomes checked. The
        /// unchecking click does nothing here, because FillColorPopup_Closed clears the toggle
        /// itself. The picker's own colour button is hidden so only its popup shows, and
        /// OrgCmykColor is seeded with the current fill selection. The picker stays in the fill
        /// toolbar group for as long as its popup is open.
        /// </summary>
        private void FillColorButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (FillColorButton.IsChecked != true)
                    return;
                FillColorPicker = new ColorPickerCmykView();
                FillColorPicker.SelectedColorChanged += BoxFillColor_SelectedColorChanged;
                FillColorPicker.ColorButton.IsChecked = true;
                FillColorPicker.ColorButton.Visibility = Visibility.Collapsed;
                FillColorPicker.popup.Placement = PlacementMode.Mouse;
                FillColorPicker.popup.IsOpen = true;
                FillColorPicker.popup.Closed += FillColorPopup_Closed;
                FillColorPicker.toolbarBD = this;
                FillColorPicker.OrgCmykColor = GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex);
                ToolbarGroup_FillStyleT.Items.Add(FillColorPicker);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FillColorButton_Click");
            }
        }
        /// <summary>
        /// Template-edit counterpart of FillColorButton_Click. It uses the same picker set-up, the
        /// same FillColorPicker field and the same colour handler, but the picker is hosted in the
        /// template-edit group and closed through TE_FillColorPopup_Closed.
        /// </summary>
        private void TE_FillColorButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TE_FillColorButton.IsChecked != true)
                    return;
                FillColorPicker = new ColorPickerCmykView();
                FillColorPicker.SelectedColorChanged += BoxFillColor_SelectedColorChanged;
                FillColorPicker.ColorButton.IsChecked = true;
                FillColorPicker.ColorButton.Visibility = Visibility.Collapsed;
                FillColorPicker.popup.Placement = PlacementMode.Mouse;
                FillColorPicker.popup.IsOpen = true;
                FillColorPicker.popup.Closed += TE_FillColorPopup_Closed;
                FillColorPicker.toolbarBD = this;
                FillColorPicker.OrgCmykColor = GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex);
                ToolbarGroup_C_TempEdit.Items.Add(FillColorPicker);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TE_FillColorButton_Click");
            }
        }

        /// <summary>
        /// Reverses the click set-up when the popup closes: it removes the picker from its group,
        /// unchecks the toggle so the next click opens a new picker, and drops the reference.
        /// </summary>
        private void FillColorPopup_Closed(object sender, EventArgs e)
        {
            try
            {
                ToolbarGroup_FillStyleT.Items.Remove(FillColorPicker);
                FillColorButton.IsChecked = false;
                FillColorPicker = null;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "FillColorPopup_Closed");
            }
        }
        /// <summary>
        /// Same clean-up for the template-edit fill picker, acting on the template-edit group and
        /// toggle.
        /// </summary>
        private void TE_FillColorPopup_Closed(object sender, EventArgs e)
        {
            try
            {
                ToolbarGroup_C_TempEdit.Items.Remove(FillColorPicker);
                TE_FillColorButton.IsChecked = false;
                FillColorPicker = null;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TE_FillColorPopup_Closed");
            }
        }

        /// <summary>
        /// Stroke version of FillColorButton_Click. The picker's colour choice goes to
        /// ImageLineColor_SelectedColorChanged, and its starting colour is the current stroke
        /// selection.
        /// </summary>
        private void StrokeColorButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (StrokeColorButton.IsChecked != true)
                    return;
                StrokeColorPicker = new ColorPickerCmykView();
                StrokeColorPicker.SelectedColorChanged += ImageLineColor_SelectedColorChanged;
                StrokeColorPicker.ColorButton.IsChecked = true;
                StrokeColorPicker.ColorButton.Visibility = Visibility.Collapsed;
                StrokeColorPicker.popup.Placement = PlacementMode.Mouse;
                StrokeColorPicker.popup.IsOpen = true;
                StrokeColorPicker.popup.Closed += StrokeColorPopup_Closed;
                StrokeColorPicker.toolbarBD = this;
                StrokeColorPicker.OrgCmykColor = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                ToolbarGroup_StrokeStyleT.Items.Add(StrokeColorPicker);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "StrokeColorButton_Click");
            }
        }

        /// <summary>
        /// Template-edit stroke picker, hosted in the template-edit group and closed through
        /// TE_StrokeColorPopup_Closed.
        /// </summary>
        private void TE_StrokeColorButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TE_StrokeColorButton.IsChecked != true)
                    return;
                StrokeColorPicker = new ColorPickerCmykView();
                StrokeColorPicker.SelectedColorChanged += ImageLineColor_SelectedColorChanged;
                StrokeColorPicker.ColorButton.IsChecked = true;
                StrokeColorPicker.ColorButton.Visibility = Visibility.Collapsed;
                StrokeColorPicker.popup.Placement = PlacementMode.Mouse;
                StrokeColorPicker.popup.IsOpen = true;
                StrokeColorPicker.popup.Closed += TE_StrokeColorPopup_Closed;
                StrokeColorPicker.toolbarBD = this;
                StrokeColorPicker.OrgCmykColor = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                ToolbarGroup_C_TempEdit.Items.Add(StrokeColorPicker);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "StrokeColorButton_Click");
            }
        }

        /// <summary>
        /// Removes the stroke picker from its group, unchecks its toggle and clears the field.
        /// </summary>
        private void StrokeColorPopup_Closed(object sender, EventArgs e)
        {
            try
            {
                ToolbarGroup_StrokeStyleT.Items.Remove(StrokeColorPicker);
                StrokeColorButton.IsChecked = false;
                StrokeColorPicker = null;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "StrokeColorPopup_Closed");
            }
        }

        /// <summary>
        /// Template-edit stroke picker clean-up, mirroring StrokeColorPopup_Closed.
        /// </summary>
        private void TE_StrokeColorPopup_Closed(object sender, EventArgs e)
        {
            try
            {
                ToolbarGroup_C_TempEdit.Items.Remove(StrokeColorPicker);
                TE_StrokeColorButton.IsChecked = false;
                StrokeColorPicker = null;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TE_StrokeColorPopup_Closed");
            }
        }

        /// <summary>
        /// Range part of a stroke colour change for images. It uses the CMYK string and the range
        /// that ImageLineColor_SelectedColorChanged stored before showing the wait dialog, so those
        /// fields must be set first.
        /// </summary>
        public void ChangeLineColorExecute()
        {
            ApplyAttributeToRangeCommon(ApplyAttributes.StrokeColor,
                            selectedImage, LineColorForAfterExe, LineColorRangeForAfterExe);
        }
        /// <summary>
        /// Handles a stroke colour choice from either the popup picker (when StrokeColorPicker is
        /// set) or the inline ImageLineColor control. It stores the palette type and index as the
        /// current stroke selection, then applies the colour. The brush is built from the colour
        /// obj, while the CMYK string is stored beside it. Image, illustration and shape are each
        /// checked in turn, not as alternatives.
        /// </summary>
        private void ImageLineColor_SelectedColorChanged(System.Windows.Media.Color obj)
        {
            try
            {
                string strCmyk_Before;
                if (StrokeColorPicker != null)
                {
                    StrokeCmykColorType = StrokeColorPicker.CmykColorType;
                    StrokeSelectedCmykIndex = StrokeColorPicker.SelectedCmykIndex;
                    // strCmyk_Before receives the newly chosen CMYK string, looked up from the
                    // type and index stored just above.
                    strCmyk_Before = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                    if (TemplateEditMode)
                        StrokeColorBorder.Background = new SolidColorBrush(CmykStringToColor(strCmyk_Before));
                    else if (UseCustomTemplate == true)
                    {
                        TE_StrokeColorBorder.Background = new SolidColorBrush(CmykStringToColor(strCmyk_Before));
                        // In custom template mode the page data also records the colour under the
                        // selected shape's name, as ApplyToDesignItemColor does.
                        if (UseCustomTemplate == true && selectedShape != null)
                        {
                            PageData curPage = PageDatas.GetPageData(CurrentPageIdx);
                            curPage.SetItemColor(selectedShape.Name, strCmyk_Before);
                        }
                    }
                    // The field is cleared here, so a later change on the inline control takes the
                    // else branch.
                    StrokeColorPicker = null;
                }
                else
                {
                    StrokeCmykColorType = ImageLineColor.CmykColorType;
                    StrokeSelectedCmykIndex = ImageLineColor.SelectedCmykIndex;
                    strCmyk_Before = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                }

                // While the no-stroke box is checked, only the selection is remembered: no item is
                // recoloured and the drawing-mode colours stay as they were.
                if (CImageLineStroke != null && CImageLineStroke.IsChecked == true)
                    return;

                ApplyRanges ImageRange = ApplyRanges.One;
                ImageRect image = null;
                if (selectedImage != null)
                {
                    // Outside template edit mode, spread and all-page changes are deferred. The
                    // colour and range are stored for ChangeLineColorExecute, a modal wait dialog
                    // runs the work, and the attribute area is refreshed afterwards.
                    ImageRange = GetAndSetImageStrokeApplyRange();
                    if (TemplateEditMode == false &&
                        (ImageRange == ApplyRanges.ForSpreadPages ||
                        ImageRange == ApplyRanges.ForAllPages))
                    {
                        LineColorRangeForAfterExe = ImageRange;
                        LineColorForAfterExe = strCmyk_Before;
                        WaitAlertWin waitWin = new WaitAlertWin();
                        waitWin.toolbarBD = this;
                        waitWin.TypeOfProcess = WaitAlertWin.ProcessType.IMAGE_LINE_COLOR;
                        waitWin.ShowDialog();

                        ChangeItemAttrAreaVisibility();
                    }
                    else
                    {
                        // Single-item path: the undo snapshot is taken before the change and the
                        // current data after it, with a fresh timestamp Uid set in between.
                        AddUndoDataForUpdation(selectedImage);
                        image = (ImageRect)selectedImage;
                        image.Frame.Stroke = new SolidColorBrush(obj);
                        image.Frame.StrokeColor = strCmyk_Before;
                        selectedImage.InvalidateVisual();
                        selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetCurrentDataToUndoData(selectedImage);
                    }
                }
                // Illustrations apply a wide range directly through ApplyAttributeToRangeCommon,
                // without the wait dialog that images use.
                if (selectedIllust != null)
                {
                    ImageRange = GetAndSetImageStrokeApplyRange();
                    if (TemplateEditMode == false &&
                        (ImageRange == ApplyRanges.ForSpreadPages ||
                        ImageRange == ApplyRanges.ForAllPages))
                        ApplyAttributeToRangeCommon(ApplyAttributes.StrokeColor,
                            selectedIllust, strCmyk_Before, ImageRange);
                    else
                    {
                        AddUndoDataForUpdation(selectedIllust);
                        image = selectedIllust;
                        image.Frame.Stroke = new SolidColorBrush(obj);
                        image.Frame.StrokeColor = strCmyk_Before;
                        selectedIllust.InvalidateVisual();
                        selectedIllust.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetCurrentDataToUndoData(selectedIllust);
                    }
                }
                // In a drawing mode, the colour becomes the default for the next line or box
                // drawn.
                if (drawMode == DRAW_MODE.DRAW_LINE)
                    lineColor = obj;
                if (drawMode == DRAW_MODE.DRAW_BOX)
                    boxLineColor = obj;

                // Only an exact MShape is recoloured, since subclasses fail the GetType test. The
                // stroke string is read again from the stored type and index, giving the same
                // value as strCmyk_Before.
                if (selectedShape != null && selectedShape.GetType() == typeof(MShape))
                {
                    AddUndoDataForUpdation(selectedShape);
                    ((MShape)selectedShape).Stroke = new SolidColorBrush(obj);
                    ((MShape)selectedShape).StrokeColor = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                    SetCurrentDataToUndoData(selectedShape);
                }
            }
            catch (Exception er)
            {
                DispExceptionMessage(er, null, "ImageLineColor_SelectedColorChanged");
            }
        }
        /// <summary>
        /// A null stroke disables the width, line type and colour controls; any brush enables them.
        /// </summary>
        private void ChangeEnableStateForStrokeDrawState(Brush stroke)
        {
            bool enabled = (stroke != null) ? true : false;
            CLineWidthPanel.IsEnabled = enabled;
            CLineTypePanel.IsEnabled = enabled;
            ImageLineColor.IsEnabled = enabled;
        }

        /// <summary>
        /// Reads the image range radio buttons: the first gives One, the second ForSpreadPages, and
        /// none checked falls through to ForAllPages.
        /// </summary>
        private ApplyRanges GetAndSetImageApplyRange()
        {
            if (ApplyImageRange1.IsChecked == true)
                return ApplyRanges.One;
            else if (ApplyImageRange2.IsChecked == true)
                return ApplyRanges.ForSpreadPages;
            return ApplyRanges.ForAllPages;
        }
        /// <summary>
        /// Same mapping for the frame-stroke radio buttons, which every stroke handler here uses.
        /// </summary>
        private ApplyRanges GetAndSetImageStrokeApplyRange()
        {
            if (ApplyImgStrokeRange1.IsChecked == true)
                return ApplyRanges.One;
            else if (ApplyImgStrokeRange2.IsChecked == true)
                return ApplyRanges.ForSpreadPages;
            return ApplyRanges.ForAllPages;
        }

        /// <summary>
        /// Range part of a frame on/off change for images. It reads the no-stroke box state live
        /// and uses the range stored by ImageLineStroke_Click.
        /// </summary>
        public void ChangeLineStrokeExecute()
        {
            ApplyAttributeToRangeCommon(ApplyAttributes.Stroke, selectedImage,
                ImageLineStroke.IsChecked == true, ImageRangeForLS);
        }
        /// <summary>
        /// Toggles the frame of the selected image, illustration or shape. A checked box means no
        /// stroke; unchecking builds a stroke from the toolbar width, line type and colour. With
        /// nothing selected, it only enables or disables the stroke controls.
        /// </summary>
        private void ImageLineStroke_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApplyRanges ImageRange = ApplyRanges.One;
                if (selectedImage != null)
                {
                    // Unchecking would add a frame, which an image touching the canvas edge cannot
                    // have, so the box is set back to checked and nothing changes.
                    if (IsTouchCropArea((ImageRect)selectedImage) &&
                        ImageLineStroke.IsChecked == false)
                    {
                        MessageBox2.ShowOK(Properties.Resources.STR_ErrMsg_CantSetImageFrame, Properties.Resources.STR_ErrCaption_CantSetImageFrame,
                            Properties.Resources.STR_MsgBox_ConfirmOK, MessageBoxImage.Stop);
                        ImageLineStroke.IsChecked = true;
                        return;
                    }
                    // The combo is changed before either the range path or the single path runs,
                    // so both build the frame with index 0 where index 5 was selected.
                    if (CImageLineTypeCombo.SelectedIndex == 5)
                    {
                        CImageLineTypeCombo.SelectedIndex = 0;
                    }
                    ImageRange = GetAndSetImageStrokeApplyRange();
                    if (TemplateEditMode == false &&
                        (ImageRange == ApplyRanges.ForSpreadPages ||
                        ImageRange == ApplyRanges.ForAllPages))
                    {
                        // The range is stored for ChangeLineStrokeExecute before the modal wait
                        // dialog runs it.
                        ImageRangeForLS = ImageRange;
                        WaitAlertWin waitWin = new WaitAlertWin();
                        waitWin.toolbarBD = this;
                        waitWin.TypeOfProcess = WaitAlertWin.ProcessType.IMAGE_LINE_STROKE;
                        waitWin.ShowDialog();

                        ChangeItemAttrAreaVisibility();
                    }
                    else
                    {
                        AddUndoDataForUpdation(selectedImage);
                        if (((CheckBox)sender).IsChecked == true)
                            ((ImageRect)selectedImage).Frame.Stroke = null;
                        else
                        {
                            ImageRect image = (ImageRect)selectedImage;
                            image.Frame.Type = MShape.ShapeType.Box;			// 枠初期化
                            image.Frame.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                            image.Frame.SType = CImageLineTypeCombo.SelectedIndex;
                            SetLineDashArray(image.Frame, CImageLineTypeCombo.SelectedIndex);

                            string colorStr = ImageLineColor.GetSelectedCmykColor();
                            image.Frame.StrokeColor = colorStr;
                            image.Frame.Stroke = new SolidColorBrush(CmykStringToColor(colorStr));
                            // The corner radius is checked again once the new stroke is in place.
                            CheckAndResetCornerR4Image3(image);
                        }
                        ChangeEnableStateForStrokeDrawState(((ImageRect)selectedImage).Frame.Stroke);
                        selectedImage.InvalidateVisual();
                        selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetCurrentDataToUndoData(selectedImage);
                    }
                    // Outside template edit mode, the stroke controls follow whether the frame now
                    // has a stroke. Under a custom template they are left as they are.
                    if (TemplateEditMode == false && selectedImage != null && ((ImageRect)selectedImage).Frame != null)
                    {
                        bool chkStateFlg = (((ImageRect)selectedImage).Frame.Stroke == null) ? false : true;
                        if (!UseCustomTemplate)
                            CImageLineWidthSpinner.IsEnabled = CImageLineTypeCombo.IsEnabled = ImageLineColor.IsEnabled = chkStateFlg;
                    }
                    CanvasAreaX.Focus();		// メインのエディタにフォーカスを移す
                }
                else if (selectedIllust != null)
                {
                    // For wide ranges, illustrations go straight to ApplyAttributeToRangeCommon,
                    // passing the box state as the no-stroke flag.
                    ImageRange = GetAndSetImageStrokeApplyRange();
                    if (TemplateEditMode == false &&
                        (ImageRange == ApplyRanges.ForSpreadPages ||
                        ImageRange == ApplyRanges.ForAllPages))
                        ApplyAttributeToRangeCommon(ApplyAttributes.Stroke, selectedIllust,
                                ((CheckBox)sender).IsChecked == true, ImageRange);
                    else
                    {
                        AddUndoDataForUpdation(selectedIllust);
                        if (((CheckBox)sender).IsChecked == true)
                            selectedIllust.Frame.Stroke = null;
                        else
                        {
                            // A new illustration frame gets its stroke brush and colour from the
                            // toolbar, as images do.
                            ImageRect image = selectedIllust;
                            image.Frame.Type = MShape.ShapeType.Box;	        	// 枠初期化
                            image.Frame.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                            image.Frame.SType = CImageLineTypeCombo.SelectedIndex;

                            SetLineDashArray(image.Frame, CImageLineTypeCombo.SelectedIndex);
                            string colorStr = ImageLineColor.GetSelectedCmykColor();
                            image.Frame.StrokeColor = colorStr;
                            image.Frame.Stroke = new SolidColorBrush(CmykStringToColor(colorStr));
                        }
                        ChangeEnableStateForStrokeDrawState(selectedIllust.Frame.Stroke);
                        selectedIllust.InvalidateVisual();
                        selectedIllust.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetCurrentDataToUndoData(selectedIllust);
                    }
                }
                else if (selectedShape != null)
                {
                    // ERROR 9166: 図形の枠を外して塗り潰しを外したら編集禁止の警告するように。
                    if (selectedShape.Fill == null && ((CheckBox)sender).IsChecked == true)
                    {
                        // A shape with no fill cannot also lose its stroke, because it would be
                        // left with neither. The warning is shown and the box is unchecked again.
                        MessageBox2.ShowOK(Properties.Resources.STR_ErrMsg_CantNotStrokeAndNotFill,
                            Properties.Resources.STR_ErrCaption_CantNotStrokeAndNotFill,
                            Properties.Resources.STR_MsgBox_ConfirmOK, MessageBoxImage.Warning);
                        ((CheckBox)sender).IsChecked = false;
                        return;
                    }
                    AddUndoDataForUpdation(selectedShape);
                    if (((CheckBox)sender).IsChecked == true)
                        selectedShape.Stroke = null;
                    else
                    {
                        // A restored shape stroke takes its colour from the stored stroke palette
                        // selection, not from the ImageLineColor control that images use.
                        selectedShape.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                        ((MShape)selectedShape).SType = CImageLineTypeCombo.SelectedIndex;
                        SetLineDashArray(selectedShape, CImageLineTypeCombo.SelectedIndex);
                        ((MShape)selectedShape).StrokeColor = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                        selectedShape.Stroke = new SolidColorBrush(CmykStringToColor(((MShape)selectedShape).StrokeColor));
                    }
                    ChangeEnableStateForStrokeDrawState(selectedShape.Stroke);
                    selectedShape.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    SetCurrentDataToUndoData(selectedShape);
                }
                else
                    ChangeEnableStateForStrokeDrawState(((CheckBox)sender).IsChecked == true ? null : Brushes.Transparent);
            }
            catch (Exception ev)
            {
                DispExceptionMessage(ev, null, "ImageLineStroke_Click");
            }
        }

        /// <summary>
        /// Range part of a line type change for images. It reads the combo index live and uses the
        /// range stored by ImageLineTypeCombo_SelectionChanged.
        /// </summary>
        public void ChangeLineTypeExecute()
        {
            ApplyAttributeToRangeCommon(ApplyAttributes.StrokeType, selectedImage,
                                CImageLineTypeCombo.SelectedIndex, LineTypeRangeForAfterExe);
        }
        /// <summary>
        /// Applies the toolbar line type to the selected image frame and, separately, to a selected
        /// shape, whose SType is set through an MShape cast. Nothing happens while the no-stroke
        /// box is checked.
        /// </summary>
        private void ImageLineTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CImageLineStroke != null && CImageLineStroke.IsChecked == true)
                    return;

                ApplyRanges ImageRange = ApplyRanges.One;
                if (selectedImage != null)
                {
                    ImageRange = GetAndSetImageStrokeApplyRange();
                    if (TemplateEditMode == false &&
                        (ImageRange == ApplyRanges.ForSpreadPages ||
                        ImageRange == ApplyRanges.ForAllPages))
                    {
                        // The range is stored for ChangeLineTypeExecute before the modal wait
                        // dialog runs it.
                        LineTypeRangeForAfterExe = ImageRange;
                        WaitAlertWin waitWin = new WaitAlertWin();
                        waitWin.toolbarBD = this;
                        waitWin.TypeOfProcess = WaitAlertWin.ProcessType.IMAGE_LINE_TYPE;
                        waitWin.ShowDialog();

                        ChangeItemAttrAreaVisibility();
                    }
                    else
                    {
                        AddUndoDataForUpdation(selectedImage);
                        ((ImageRect)selectedImage).Frame.SType = CImageLineTypeCombo.SelectedIndex;	// 枠線タイプ設定
                        SetLineDashArray(((ImageRect)selectedImage).Frame, CImageLineTypeCombo.SelectedIndex);
                        selectedImage.InvalidateVisual();
                        selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetCurrentDataToUndoData(selectedImage);
                    }
                    CanvasAreaX.Focus();		// メインのエディタにフォーカスを移す
                }
                if (selectedShape != null)
                {
                    AddUndoDataForUpdation(selectedShape);
                    ((MShape)selectedShape).SType = CImageLineTypeCombo.SelectedIndex;
                    SetLineDashArray(selectedShape, CImageLineTypeCombo.SelectedIndex);
                    selectedShape.InvalidateVisual();
                    selectedShape.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    SetCurrentDataToUndoData(selectedShape);
                }
            }
            catch (Exception er)
            {
                DispExceptionMessage(er, null, "ImageLineTypeCombo_SelectionChanged");
            }
        }

        /// <summary>
        /// Template-edit line type combo. Only a selected shape is updated, with the same undo
        /// bracketing as the toolbar combo; images are not touched.
        /// </summary>
        private void TE_LineTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (selectedShape != null)
                {
                    AddUndoDataForUpdation(selectedShape);
                    ((MShape)selectedShape).SType = TE_LineTypeCombo.SelectedIndex;
                    SetLineDashArray(selectedShape, TE_LineTypeCombo.SelectedIndex);
                    selectedShape.InvalidateVisual();
                    selectedShape.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    SetCurrentDataToUndoData(selectedShape);
                }
            }
            catch (Exception er)
            {
                DispExceptionMessage(er, null, "TE_LineTypeCombo_SelectionChanged");
            }
        }
    }
}
