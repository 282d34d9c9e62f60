/*
 * Handles the toolbar side of editing on the design canvas. It covers dragging vertical guide
 * lines, with a popup showing their position in mm, and spinner and colour-picker changes to line
 * width, transparency, corner radius and item colour. ApplyAttributeToRangeCommon spreads one
 * attribute over the current page, its spread, or all pages. It loads each other page into
 * CanvasAreaX (or edits its PageData directly), saves it and rebuilds its thumbnail, and finishes
 * on the current page. The same routine records before-values into an UndoImageAttr when given a
 * source item, and replays them when given UndoImageData instead. LineWidthProcessing and
 * GuideLineMoveLock are shared flags that gate reentry and drag start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.ComponentModel;        // For INotifyPropertyChanged

using C1.WPF;
using MyOpenDialogLibrary;
using fit.BookDesigner.Properties;

using WaterTrans.TypeLoader;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        // ガイド移動
        private void GuideLineV_MouseLDown(object sender, MouseButtonEventArgs e, MouseEventArgs e2)
        {
            try
            {
                // A guide drag does not start while a template is being edited with a drawing tool
                // active.
                if (TemplateEditMode == true && drawMode != DRAW_MODE.NONE) { return; }
                // Any current item selection is cleared before the guide line takes over the
                // mouse.
                resetSelectedItem();
                // CreateGeneralPopup fills GuideLabel through ref; the popup and label are reused
                // by MouseMove to follow the pointer.
                GuidePosPopup = CreateGeneralPopup(ref GuideLabel);

                // Capturing the mouse keeps move and up events coming to this line even when the
                // pointer slips off its thin stroke.
                SelectedGuideLine = (MShape)(sender);
                SelectedGuideLine.CaptureMouse();

                // The handler serves both button events (e) and plain mouse events (e2); positions
                // come from whichever argument was supplied.
                Point pt2 = (e != null) ? e.GetPosition(CanvasBase) : e2.GetPosition(CanvasBase);
                // The label starts at the line's current X1, converted from dots to mm and
                // formatted with two decimals before zero suppression.
                GuideLabel.Content = string.Format("{0} mm", GetZeroSuppressedNum(DotToMM(SelectedGuideLine.X1).ToString("F2")));

                Point pt = CanvasAreaX.PointToScreen((e != null) ? e.GetPosition(CanvasAreaX) : e2.GetPosition(CanvasAreaX));
                // GuideBasePos keeps the screen position of the press point.
                GuideBasePos = CanvasBase.PointToScreen(pt2);
                // The popup is placed relative to CanvasBase, 42 units right of and 20 units below
                // the pointer; MouseMove keeps the same offsets.
                GuidePosPopup.Placement = PlacementMode.Relative;
                GuidePosPopup.PlacementTarget = CanvasBase;
                GuidePosPopup.HorizontalOffset = pt2.X + 42;
                GuidePosPopup.VerticalOffset = pt2.Y + 20;
                // The lock makes MouseMove ignore small movements until the pointer has travelled
                // actSettings.MoveStartDist from the line.
                GuideLineMoveLock = true;
                // Marking the event handled stops the canvas underneath from starting its own
                // action for the same press.
                if (e != null) { e.Handled = true; } else { e2.Handled = true; }
            }
            catch (Exception ex)
            {
                // The error is reported with whichever event argument was present.
                if (e != null) { DispExceptionMessage(ex, e, "GuideLineV_MouseLDown", ""); }
                else { DispExceptionMessage(ex, e2, "GuideLineV_MouseLDown", ""); }
            }
        }

        /// <summary>
        /// Releasing the button ends the drag: the popup closes, capture is released, and clearing
        /// SelectedGuideLine makes MouseMove stop moving the line.
        /// </summary>
        private void GuideLineV_MouseLUp(object sender, MouseButtonEventArgs e)
        {
            if (GuidePosPopup != null) { GuidePosPopup.IsOpen = false; }
            if (SelectedGuideLine != null && SelectedGuideLine.IsMouseCaptured) { SelectedGuideLine.ReleaseMouseCapture(); }
            SelectedGuideLine = null;
        }

        /// <summary>
        /// Moves the selected guide only while the left button is held and a line was picked in
        /// MouseLDown.
        /// </summary>
        private void GuideLineV_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed && SelectedGuideLine != null)
                {
                    // ptO (CanvasBase coordinates) positions the popup; pt (CanvasAreaX
                    // coordinates) gives the new X of the line.
                    Point ptO = e.GetPosition(CanvasBase);
                    Point pt = e.GetPosition(CanvasAreaX);
                    double dist = pt.X;

                    // dist is passed by ref, so the position used below is whatever
                    // GetJuxtaPosition leaves in it.
                    double jDist = GetJuxtaPosition(ref dist);
                    // Until the lock clears, the distance to X1 is scaled by zoomRatio and
                    // compared to the start threshold. With zoomRatio 2 and MoveStartDist 3, a
                    // 1-unit offset gives 2 < 3 and nothing moves. Once exceeded, the lock is
                    // dropped for the rest of the drag.
                    if (GuideLineMoveLock)
                    {
                        // start moving
                        if (Math.Abs(SelectedGuideLine.X1 - dist) * zoomRatio < actSettings.MoveStartDist) { return; }
                        else { GuideLineMoveLock = false; }
                    }

                    // Setting both X coordinates keeps the line vertical.
                    SelectedGuideLine.X1 = SelectedGuideLine.X2 = dist;
                    SelectedGuideLine.InvalidateVisual();

                    if (GuideLabel != null)
                    {
                        // The mm readout is refreshed from the new position and copied to the
                        // tooltip, so it is still visible after the popup closes.
                        GuideLabel.Content = string.Format("{0} mm", GetZeroSuppressedNum(DotToMM(dist).ToString("F2")));
                        SelectedGuideLine.ToolTip = GuideLabel.Content;
                    }

                    if (GuidePosPopup != null)
                    {
                        // The popup follows the pointer with the same offsets used when the drag
                        // began.
                        GuidePosPopup.HorizontalOffset = ptO.X + 42;
                        GuidePosPopup.VerticalOffset = ptO.Y + 20;
                    }
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "GuideLineV_MouseMove", "");
            }
        }

        private void GuideLineV_MouseLeave(object sender, MouseEventArgs e)
        {
            // In zoom-range selection the zoom cursor is left alone.
            if (drawMode == DRAW_MODE.SET_ZOOM_RANGE) { return; }
            // The cursor saved on MouseEnter is restored once and then forgotten; without a saved
            // one the arrow cursor is used.
            if (prevCursor4GuideLineV != null)
            {
                SetCanvasCursor(prevCursor4GuideLineV);
                CurCustomCursor = prevCustomCursor4GLV;
                prevCursor4GuideLineV = null;
            }
            else
            {
                SetCanvasCursor(Cursors.Arrow);
                CurCustomCursor = CustomCursors.None;
            }
            CurCustomCursor = CustomCursors.None;
            // Clearing EnteredGuideLine records that the pointer is no longer over a guide.
            EnteredGuideLine = null;
        }

        private void GuideLineV_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // Zoom-range selection keeps its own cursor, so entering a guide changes nothing
                // there.
                if (drawMode == DRAW_MODE.SET_ZOOM_RANGE) { return; }
                // The current canvas cursor and custom-cursor kind are saved so MouseLeave can put
                // them back.
                prevCursor4GuideLineV = CanvasAreaX.Cursor;
                prevCustomCursor4GLV = CurCustomCursor;
                Stream StreamCursor;
                // The guide cursor is loaded from the application's packed resources each time a
                // guide is entered.
                StreamCursor = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/GuideVLine.cur")).Stream;
                SetCanvasCursor(new Cursor(StreamCursor));
                CurCustomCursor = CustomCursors.GuideVLine;
                // EnteredGuideLine remembers which guide is under the pointer.
                EnteredGuideLine = (MShape)(sender);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, e, "GuideLineV_MouseEnter", "");
            }
        }

        private void ImageLineWidthSpinner_ValueChanged(object sender, object e)
        {
            try
            {
                // Widths under 0.1 mm are refused with a warning, and the spinner is set back to
                // its Minimum without applying anything.
                if (((C1NumericBox)sender).Value < 0.1)
                {
                    MessageBox2.ShowOK(Properties.Resources.STR_ErrMsg_LWisNotZero, Properties.Resources.STR_ErrCaption_LWisNotZero,
                                      Properties.Resources.STR_MsgBox_ConfirmOK, MessageBoxImage.Warning);
                    ((C1NumericBox)sender).Value = ((C1NumericBox)sender).Minimum;
                    return;
                }

                // LineWidthProcessing blocks reentry: a change that arrives while a previous one
                // is still being applied is only logged.
                if (LineWidthProcessing == true)
                {
                    System.Diagnostics.Debug.WriteLine("<LineWidthProcessing> Time=[" + DateTime.Now.ToString() + "]");
                    return;
                }

                LineWidthProcessing = true;
                ApplyRanges applyRange = ApplyRanges.One;
                // For a selected image, the apply-range choice is read through
                // GetAndSetImageStrokeApplyRange.
                if (selectedImage != null)
                {
                    ImageRect imgRect = (ImageRect)(object)selectedImage;
                    applyRange = GetAndSetImageStrokeApplyRange();
                    // Outside template editing, spread and all-page ranges go through
                    // ApplyAttributeToRangeCommon with the mm value. Everything else changes only
                    // this image.
                    if (TemplateEditMode == false && 
                       (applyRange == ApplyRanges.ForSpreadPages || applyRange == ApplyRanges.ForAllPages))
                        ApplyAttributeToRangeCommon(ApplyAttributes.StrokeThickness, selectedImage, ((C1NumericBox)sender).Value, applyRange);
                    else
                    {
                        // Undo data is captured before the change and completed after it, so the
                        // undo entry holds both states.
                        AddUndoDataForUpdation(selectedImage);
                        imgRect = (ImageRect)(object)selectedImage;
                        ((ImageRect)(object)selectedImage).Frame.StrokeThickness = mmToDot(((C1NumericBox)sender).Value);
                        // The dash pattern is reapplied for the frame's stroke type after the
                        // thickness changes.
                        SetLineDashArray(imgRect.Frame, imgRect.Frame.SType);

                        selectedImage.InvalidateVisual();
                        // The image's Uid is stamped with the current time in
                        // ITEM_UID_DATE_FORMAT.
                        selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                        SetCurrentDataToUndoData(selectedImage);
                        selectedImage.InvalidateVisual();
                        selectedImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

                        // A wider line may need a larger corner radius; this check can warn and
                        // raise the corner spinner.
                        CheckAndResetCornerR4Image(imgRect);
                    }
                }

                // A selected shape takes the new width directly, without a range choice or undo
                // entry.
                if (selectedShape != null)
                {
                    selectedShape.StrokeThickness = mmToDot(((C1NumericBox)sender).Value);
                    selectedShape.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                }

                // The flag is cleared on both the normal and the exception path, so a failure does
                // not block later width changes.
                LineWidthProcessing = false;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "ImageLineWidthSpinner_ValueChanged", "");
                LineWidthProcessing = false;
            }
        }

        private void TTransparentSpinner_ValueChanged(object sender, C1.WPF.PropertyChangedEventArgs<double> e)
        {
            try
            {
                // Only a selected shape is affected; the spinner value is truncated to int.
                if (selectedShape != null)
                {
                    ((MShape)(object)selectedShape).Transparent = (int)((C1NumericBox)sender).Value;
                    selectedShape.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    selectedShape.InvalidateVisual();
                    // The transparency is also written into the current page's PageData under the
                    // shape's name, so stored page data matches the canvas.
                    PageData pageData = PageDatas.GetPageData(CurrentPageIdx);
                    pageData.SetItemTransparent(selectedShape.Name, ((MShape)(object)selectedShape).Transparent);
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TTransparentSpinner_ValueChanged", "");
            }
        }

        private void TE_LineWidthSpinner_ValueChanged(object sender, C1.WPF.PropertyChangedEventArgs<double> e)
        {
            try
            {
                // The template-edit variant resets widths under 0.1 mm to the Minimum without a
                // message and carries on, so the reset value is what gets applied below.
                if (((C1NumericBox)sender).Value < 0.1)
                {
                    ((C1NumericBox)sender).Value = ((C1NumericBox)sender).Minimum;
                }

                if (LineWidthProcessing == true)
                {
                    System.Diagnostics.Debug.WriteLine("<LineWidthProcessing> Time=[" + DateTime.Now.ToString() + "]");
                    return;
                }

                LineWidthProcessing = true;
                // Only a selected shape is changed here, in dots converted from the mm spinner
                // value.
                if (selectedShape != null)
                {
                    selectedShape.StrokeThickness = mmToDot(((C1NumericBox)sender).Value);
                    selectedShape.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                }

                LineWidthProcessing = false;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TE_LineWidthSpinner_ValueChanged", "");
                LineWidthProcessing = false;
            }
        }

        private bool CheckAndResetCornerR4Image2(ImageRect image, double Radius)
        {
            try
            {
                double mmRadius = DotToMM(Radius);
                double mmLineW = DotToMM(image.Frame.StrokeThickness);
                // Frames without a stroke, or with no rounding at all, need no correction.
                if (image.Frame.Stroke == null || mmRadius == 0) return false;
                if (mmLineW <= mmRadius) return false;
                int newRadius = (int)(mmLineW * 0.5 + 1);
                // The tiny offset before truncation lets a radius like 2.9999999 mm, left by the
                // dot/mm round trip, count as 3.
                if (newRadius > (int)(mmRadius + 0.000000005))
                {
                    image.Frame.RadiusX = image.Frame.RadiusY = mmToDot(newRadius);
                    CornerRadiusSpinner.Value = newRadius;
                    return true;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "CheckAndResetCornerR4Image2", "");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same rule as above but on stored ImageData, used for pages that are not loaded on the
        /// canvas. The radius is rounded to the nearest mm, and only the data changes; no spinner
        /// or message is involved. Example: radius 1.4 mm rounds to 1, and a 4 mm stroke gives
        /// int(3) = 3 &gt; 1, so Radius becomes 3 mm in dots.
        /// </summary>
        private bool CheckAndResetCornerR4Image3a(ImageData image)
        {
            try
            {
                int mmRadius = (int)Math.Round(DotToMM(image.Radius));
                if (image.Stroke == null || mmRadius == 0) return false;
                double mmLineW = DotToMM(image.Stroke.Thickness);
                if (mmLineW <= mmRadius) return false;
                int newRadius = (int)(mmLineW * 0.5 + 1);
                if (newRadius > mmRadius)
                {
                    image.Radius = mmToDot(newRadius);
                    return true;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "CheckAndResetCornerR4Image3", "");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Takes the radius from the frame's RadiusX, rounded to whole mm, and the width from the
        /// line-width spinner. When the radius is too small, it shows the warning with the required
        /// value and sets the corner spinner; the frame itself is not touched here.
        /// </summary>
        private void CheckAndResetCornerR4Image3(ImageRect image)
        {
            try
            {
                int mmRadius = (int)(Math.Round(DotToMM(image.Frame.RadiusX)));
                double mmLineW = ImageLineWidthSpinner.Value;
                if (image.Frame.Stroke == null || mmRadius == 0) return;
                if (mmLineW <= mmRadius) return;
                int newRadius = (int)(mmLineW * 0.5 + 1);
                if (newRadius > mmRadius)
                {
                    string msg = string.Format(Properties.Resources.STR_ErrMsg_CornerTooSmall, newRadius);
                    MessageBox2.ShowOK(msg, Properties.Resources.STR_ErrCaption_CornerTooSmall, Properties.Resources.STR_MsgBox_ConfirmOK, MessageBoxImage.Warning);
                    CornerRadiusSpinner.Value = newRadius;
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "CheckAndResetCornerR4Image3", "");
            }
        }

        /// <summary>
        /// Both values come from the spinners. The radius is truncated after adding 0.005, so 1.996
        /// counts as 2 while 1.99 stays 1. Returns true only when the spinner was raised, after the
        /// user has seen the warning.
        /// </summary>
        private bool CheckAndResetCornerR4Image(ImageRect image)
        {
            try
            {
                int mmRadius = (int)(CornerRadiusSpinner.Value + 0.005);
                double mmLineW = ImageLineWidthSpinner.Value;
                if (image.Frame.Stroke == null || mmRadius == 0) return false;
                if (mmLineW <= mmRadius) return false;
                int newRadius = (int)(mmLineW * 0.5 + 1);
                if (newRadius > mmRadius)
                {
                    string msg = string.Format(Properties.Resources.STR_ErrMsg_CornerTooSmall, newRadius);
                    MessageBox2.ShowOK(msg, Properties.Resources.STR_ErrCaption_CornerTooSmall, Properties.Resources.STR_MsgBox_ConfirmOK, MessageBoxImage.Warning);
                    CornerRadiusSpinner.Value = newRadius;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "CheckAndResetCornerR4Image", "");
                return false;
            }
        }

        private void BookItemColor_SelectedColorChanged(System.Windows.Media.Color obj)
        {
            try
            {
                // The colour button tooltip shows the CMYK value even when nothing is selected.
                SetCmykValueToTooltip(BookItemColor.ColorButton, BookItemColor.GetSelectedCmykColor());

                if (selectedShape == null) return;

                ApplyRanges Range = ApplyRanges.One;
                // The first checked range button wins; with none checked the change applies to the
                // selected item only.
                if (ApplyRangItemColor1.IsChecked == true)
                    Range = ApplyRanges.One;
                else if (ApplyRangItemColor2.IsChecked == true)
                    Range = ApplyRanges.ForSpreadPages;
                else if (ApplyRangItemColor3.IsChecked == true)
                    Range = ApplyRanges.ForAllPages;

                // Spread and all-page ranges run in a modal WaitAlertWin configured with the
                // range, this toolbar and the CMYK value; the pages are marked touched once the
                // dialog closes.
                if (Range == ApplyRanges.ForAllPages || Range == ApplyRanges.ForSpreadPages)
                {
                    WaitAlertWin wa = new WaitAlertWin();
                    wa.ApplyRange = Range;
                    wa.toolbarBD = this;
                    wa.SelectedCmyk = BookItemColor.GetSelectedCmykColor();
                    wa.TypeOfProcess = WaitAlertWin.ProcessType.ITEM_COLOR;
                    wa.ShowDialog();
                    PageDatas.SetTouchFlag();
                    return;
                }

                // For a single item the undo snapshot brackets the colour change, as in the width
                // handler.
                AddUndoDataForUpdation(selectedShape);
                SetDesignItemColor(selectedShape, BookItemColor.GetSelectedCmykColor());
                SetCurrentDataToUndoData(selectedShape);

                if (selectedShape != null)
                {
                    // The current page's PageData is updated by shape name, and the page thumbnail
                    // is rebuilt.
                    PageData pageData = PageDatas.GetPageData(CurrentPageIdx);
                    pageData.SetItemColor(selectedShape.Name, BookItemColor.GetSelectedCmykColor());
                    WaitDrawFinishAndRemakePageThumb();
                    PageDatas.SetTouchFlag();
                }
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "BookItemColor_SelectedColorChanged", "");
            }
        }

        private void SetDesignItemTransparent(Shape shape, int transparent)
        {
            ((MShape)(object)shape).Transparent = transparent;
        }

        private void SetDesignItemColor(Shape shape, string strCmyk)
        {
            // The CMYK string is kept on the MShape next to the converted brush, so the exact CMYK
            // text survives alongside the screen colour.
            Color color = CmykStringToColor(strCmyk);
            // A shape without a stroke does not gain one.
            if (shape.Stroke != null)
            {
                ((MShape)(object)shape).StrokeColor = strCmyk;
                shape.Stroke = new SolidColorBrush(color);
            }
            // Only an existing solid fill is recoloured; shapes with no fill or another brush type
            // keep their fill.
            if (shape.Fill != null && shape.Fill.GetType() == typeof(System.Windows.Media.SolidColorBrush))
            {
                ((MShape)(object)shape).FillColor = strCmyk;
                shape.Fill = new SolidColorBrush(color);
            }
        }

        public void ApplyAttributeToRangeCommon(ApplyAttributes Attr, object Item, object Value, ApplyRanges Range)
        {
            // A null UndoImageData means a new change is being applied rather than an undo being
            // replayed.
            ApplyAttributeToRangeCommon(Attr, Item, Value, Range, null);
        }

        public void ApplyAttributeToRangeCommon(ApplyAttributes Attr, object Item, object Value, ApplyRanges Range, UndoImageAttr UndoImageData)
        {
            ImageRect imgRect = null;
            UndoImageAttr undoImage = null;
            // When the source item is exactly an ImageRect or MShape, a recording object is
            // created and before-values are collected into it. With a null or other item,
            // undoImage stays null and every value is read back from UndoImageData. This replay
            // mode uses the "page,index" keys written during recording.
            if (Item != null && Item.GetType() == typeof(ImageRect))
            {
                undoImage = new UndoImageAttr();
                undoImage.Range = Range;
                undoImage.Attr = Attr;
                undoImage.BeforeValues = new List<object>();
            }
            else if (Item != null && Item.GetType() == typeof(MShape))
            {
                undoImage = new UndoImageAttr();
                undoImage.Range = Range;
                undoImage.Attr = Attr;
                undoImage.BeforeValues = new List<object>();
            }
            int ImageCounter = 0;
            int ItemCounter = 0;
            // AreaProperty marks attributes that are edited directly in each page's ImageDataList,
            // without loading the page onto the canvas.
            bool AreaProperty = false;
            bool checkOkResetCnRImage = false;

            if (Attr == ApplyAttributes.StrokeThickness || Attr == ApplyAttributes.CornerRadius) AreaProperty = true;

            if (Range == ApplyRanges.ForAllPages || Range == ApplyRanges.ForSpreadPages)
            {
                // ForAllPages covers index 0 to the page count. opositeSign points to the facing
                // page: +1 from an even index, -1 from an odd one.
                int StartIdx = 0, EndIdx = PageDatas.GetPageCount();        // ForAllPages    
                int opositeSign = ((CurrentPageIdx % 2 == 0) ? 1 : -1);
                if (Range == ApplyRanges.ForSpreadPages)                    // ForSpreadPages
                {
                    // A spread starts at the even index of the pair: page 5 gives indices 4 and 5
                    // (EndIdx 6). With SpreadTwoPage only StartIdx is visited.
                    StartIdx = (CurrentPageIdx / 2) * 2; EndIdx = StartIdx + 2;
                    if (SpreadTwoPage) EndIdx = StartIdx + 1;
                }

                if (Attr != ApplyAttributes.ItemColor)
                {
                    // Loading other pages replaces the canvas contents, so the current page is
                    // saved first for canvas-based attributes.
                    if (AreaProperty == false) SavePageContents(CurrentPageIdx);
                    if (Item != null) imgRect = (ImageRect)Item;
                    // The canvas in use is kept and put back after the loop, because the per-page
                    // loads may point CanvasAreaX elsewhere.
                    Canvas bkCanvasAreaX = CanvasAreaX;
                    for (int pageCnt = StartIdx; pageCnt < EndIdx; pageCnt++)
                    {
                        // The current page is left for ApplyToCurrentPageForImageOrShape after the
                        // loop.
                        if (pageCnt == CurrentPageIdx) continue;    // exclude current Page
                        PageData pageData = PageDatas.GetPageData(pageCnt);
                        if (pageData.IsEmptyPage)
                        {
                            continue;
                        }

                        // Width and radius are written straight into each page's ImageDataList.
                        if (AreaProperty)
                        {
                            bool TaskSet = false;
                            ImageCounter = 0;
                            for (int imgCnt = 0; imgCnt < pageData.ImageDataList.Count; imgCnt++)
                            {
                                ImageData imgData = pageData.ImageDataList[imgCnt];
                                // For stroke thickness, images for which IsTouchCropArea is true
                                // are skipped.
                                if (Attr == ApplyAttributes.StrokeThickness && IsTouchCropArea(imgData)) { continue; }
                                if (Attr != ApplyAttributes.StrokeThickness && Attr != ApplyAttributes.CornerRadius) continue;
                                // A key such as "4,2" (page 4, third entry) maps to the position
                                // of its before-value. Thickness is stored in mm and radius as
                                // stored, so replay can feed them back unchanged.
                                if (undoImage != null)
                                {
                                    undoImage.dicKeyToValueIndex.Add(pageCnt.ToString() + "," + imgCnt.ToString(), undoImage.BeforeValues.Count);
                                    if (Attr == ApplyAttributes.StrokeThickness)
                                        undoImage.BeforeValues.Add(DotToMM(imgData.Stroke.Thickness));
                                    else
                                        undoImage.BeforeValues.Add(imgData.Radius);
                                }
                                else
                                    Value = UndoImageData.BeforeValues[UndoImageData.dicKeyToValueIndex[pageCnt.ToString() + "," + imgCnt.ToString()]];

                                // Thickness values are in mm and converted to dots; radius values
                                // are assigned as they are.
                                if (Attr == ApplyAttributes.StrokeThickness)
                                    imgData.Stroke.Thickness = mmToDot((double)Value);
                                else
                                    imgData.Radius = (double)Value;

                                // A corner raised by the width rule sets a flag, so a single
                                // warning is shown at the end instead of one per image.
                                if (CheckAndResetCornerR4Image3a(imgData))
                                {
                                    checkOkResetCnRImage = true;
                                }

                                TaskSet = true;
                            }   // for Image count

                            // Thumbnails are flagged for refresh when something changed. The
                            // exception is the facing page in two-page view, which is redrawn with
                            // the current page.
                            if (pageData.ImageDataList.Count > 0 & TaskSet == true)
                            {
                                if (!ViewSpreadTwoPage || pageCnt != (CurrentPageIdx + opositeSign))
                                {
                                    Grid gridData = PageDatas.GetThumbnailGrid(pageCnt);
                                    SetPageThumbnailUpdateState(gridData, true);
                                }
                            }

                            // During replay of a spread in two-page view, the page is reloaded
                            // onto the canvas so the restored values are displayed.
                            if (undoImage == null && Range == ApplyRanges.ForSpreadPages && ViewSpreadTwoPage)
                            {
                                ChangeJustFitCanvas(pageData.SpreadTwoPage, pageCnt);
                                AllClearItemAndETC();
                                if (System.IO.File.Exists(pageData.TemplateName) || pageData.TemplateTextData != null)
                                {
                                    fileMgr.ReadTemplateFile(pageData.TemplateName, null, false, pageData, pageCnt);
                                }
                                LoadPageContents(pageCnt);
                            }
                        }
                        else
                        {
                            // Canvas attributes need the page rebuilt: canvas fitted, items
                            // cleared, template read when its file exists or inline template text
                            // is present, then saved contents loaded.
                            ChangeJustFitCanvas(pageData.SpreadTwoPage, pageCnt);
                            AllClearItemAndETC();
                            if (System.IO.File.Exists(pageData.TemplateName) || pageData.TemplateTextData != null)
                                fileMgr.ReadTemplateFile(pageData.TemplateName, null, false, pageData, pageCnt);
                            LoadPageContents(pageCnt);
                            ImageCounter = 0;
                            for (int imgCnt = 0; imgCnt < CanvasAreaX.Children.Count; imgCnt++)
                            {
                                if (CanvasAreaX.Children[imgCnt].GetType() == typeof(ImageRect))
                                {
                                    ImageRect imgElement = (ImageRect)CanvasAreaX.Children[imgCnt];
                                    // The counter advances before the mono and no-stroke skips, so
                                    // each image keeps the same index in recording and replay.
                                    if (imgElement.ImageType != ImageRect.ImageTypes.Normal) continue;   // Exclude Line Image
                                    ImageCounter++;
                                    if (imgElement.SourceIsMono && Attr == ApplyAttributes.EffectImage) continue;
                                    if (Attr == ApplyAttributes.StrokeColor && imgElement.Frame.Stroke == null) continue;
                                    if (undoImage != null)
                                        undoImage.dicKeyToValueIndex.Add(pageCnt.ToString() + "," + (ImageCounter - 1).ToString(), undoImage.BeforeValues.Count);
                                    else
                                        Value = UndoImageData.BeforeValues[UndoImageData.dicKeyToValueIndex[pageCnt.ToString() + "," + (ImageCounter - 1).ToString()]];

                                    bool checkOkResetCnR = false;
                                    // undoImage is null during replay, so ApplyToImageAttribute
                                    // receives the recording object only when recording.
                                    ApplyToImageAttribute(Attr, imgElement, Value, undoImage, ref checkOkResetCnR);
                                    if (checkOkResetCnR) checkOkResetCnRImage = true;
                                    // After an effect is applied, the image's new UniqueID is
                                    // copied to the PageData entries with the same name, so stored
                                    // data refers to the processed image.
                                    if (Attr == ApplyAttributes.EffectImage)
                                    {
                                        if (imgElement.SourceIsMono) continue;   // Monochrome画像はスキップ
                                        for (int i = 0; i < pageData.ImageDataList.Count; i++)
                                            if (pageData.ImageDataList[i].Name == imgElement.Name)
                                                pageData.ImageDataList[i].UniqueID = imgElement.UniqueID;
                                    }
                                    imgElement.InvalidateVisual();
                                }
                            }
                            // Each edited page is saved from the canvas before the next page
                            // overwrites it, and its thumbnail is rebuilt.
                            SavePageContents(pageCnt);
                            WaitDrawFinishAndRemakePageThumb(pageCnt, true, true);
                            // A two-page spread shares one thumbnail and one load, so its second
                            // index is skipped.
                            if (pageData.SpreadTwoPage == true) pageCnt++;   // 2ページ連続を一つのPageThumbで表示しているので +1 
                        }
                    }
                    CanvasAreaX = bkCanvasAreaX;
                }
                else if (Attr == ApplyAttributes.ItemColor)       // ItemColor 
                {
                    // まず,最初に現在表示中のCanvasPageを保存しておく
                    SavePageContents(CurrentPageIdx);
                    Canvas bkCanvasAreaX = CanvasAreaX;
                    for (int pageCnt = StartIdx; pageCnt < EndIdx; pageCnt++)
                    {
                        if (pageCnt == CurrentPageIdx) continue;    // exclude current Page
                        PageData pageData = PageDatas.GetPageData(pageCnt);
                        if (pageData.IsEmptyPage)
                        {
                            // An empty two-page spread also skips its partner index.
                            if (pageData.SpreadTwoPage == true) pageCnt++;   // 2ページ連続を一つのPageThumbで表示しているので +1 
                            continue;
                        }

                        ChangeJustFitCanvas(pageData.SpreadTwoPage, pageCnt);
                        AllClearItemAndETC();
                        if (System.IO.File.Exists(pageData.TemplateName) || pageData.TemplateTextData != null)
                            fileMgr.ReadTemplateFile(pageData.TemplateName, null, false, pageData, pageCnt);
                        LoadPageContents(pageCnt);
                        ItemCounter = 0;
                        for (int shpCnt = 0; shpCnt < CanvasAreaX.Children.Count; shpCnt++)
                        {
                            if (CanvasAreaX.Children[shpCnt].GetType() == typeof(MShape))
                            {
                                MShape shape = (MShape)CanvasAreaX.Children[shpCnt];
                                // Only shapes whose names carry the line, rectangle or circle
                                // prefix are counted, so ItemCounter indexes the same shapes on
                                // record and replay.
                                if (shape.Name.StartsWith(LINE_NAME_PREFIX) == false && shape.Name.StartsWith(RECT_NAME_PREFIX) == false
                                   && shape.Name.StartsWith(CIRCLE_NAME_PREFIX) == false) continue;
                                if (undoImage == null)
                                    Value = UndoImageData.BeforeValues[UndoImageData.dicKeyToValueIndex[pageCnt.ToString() + "," + ItemCounter.ToString()]];
                                else
                                    undoImage.dicKeyToValueIndex.Add(pageCnt.ToString() + "," + ItemCounter.ToString(), undoImage.BeforeValues.Count);

                                ApplyToDesignItemColor(shape, Value, undoImage, pageData);
                                ItemCounter++;
                            }
                        }   // shape Count ///

                        SavePageContents(pageCnt);
                        WaitDrawFinishAndRemakePageThumb(pageCnt, true, true);
                        if (pageData.SpreadTwoPage == true) pageCnt++;   // 2ページ連続を一つのPageThumbで表示しているので +1 
                    }
                    CanvasAreaX = bkCanvasAreaX;
                }
            } // if (Range == ApplyRanges.ForAllPages || Range == ApplyRanges.ForSpreadPages) {

            // In two-page view of single pages, an all-page change to a canvas attribute redraws
            // the facing page: index 6 redraws 7, and 7 redraws 6.
            if (ViewSpreadTwoPage && SpreadTwoPage == false && Range == ApplyRanges.ForAllPages && AreaProperty == false)
            {
                if (CurrentPageIdx % 2 == 0) RedrawCanvasForViewSpreadMode((CurrentPageIdx / 2) * 2 + 1);
                else RedrawCanvasForViewSpreadMode((CurrentPageIdx / 2) * 2);
            }

            if (AreaProperty == false) RedrawOpositeCanvasForViewSpreadMode();

            // The current page is brought back onto the canvas. Canvas attributes also reload its
            // template and contents, since the loop left other pages' items there.
            PageData pageData_ = PageDatas.GetPageData(CurrentPageIdx);
            ChangeJustFitCanvas(pageData_.SpreadTwoPage, CurrentPageIdx);

            if (AreaProperty == false)
            {
                AllClearItemAndETC();
                if (File.Exists(pageData_.TemplateName) || pageData_.TemplateTextData != null)
                    fileMgr.ReadTemplateFile(pageData_.TemplateName, null, false, pageData_, CurrentPageIdx);
                LoadPageContents(CurrentPageIdx);
            }

            // The current page is edited on the live canvas; keys use CurrentPageIdx and the
            // counters are reset inside the helper.
            bool checkOkResetCnR_ = ApplyToCurrentPageForImageOrShape(Attr, undoImage, Value,
                                                               UndoImageData, ref ImageCounter,
                                                               ref ItemCounter, pageData_, false);
            // One warning covers corner radii raised on any page, telling the user the radius was
            // corrected automatically.
            if (checkOkResetCnR_ || checkOkResetCnRImage)
            {
                string msg = "枠線の線幅に対して、角Rが設定値不足だったため、角Rの設定値を自動補正しました。" + Environment.NewLine +
                    "（角Rには、線幅の６割程度の設定値が必要です）";
                MessageBox2.ShowOK(msg, "コーナーＲ指定警告", "確認(_O)", MessageBoxImage.Warning);
            }
            WaitDrawFinishAndRemakePageThumb();

            // While recording, the visible facing page in two-page view also gets the new value.
            if (ViewSpreadTwoPage && SpreadTwoPage == false && undoImage != null &&
               (Range == ApplyRanges.ForSpreadPages || Range == ApplyRanges.ForAllPages))
                ApplyToOpositePageForImageOrShape(Attr, Value);

            // All before-values go into one undo entry tied to the current page, so one undo
            // restores every page touched.
            if (undoImage != null)
                AddToUndo(new object[] { undoImage }, UndoManager.DataTypes.IMAGE_ATTR, CurrentPageIdx, -1);
        }

        private void ApplyToOpositePageForImageOrShape(ApplyAttributes Attr, object Value)
        {
            // The facing page is CurrentPageIdx + 1 from an even page and CurrentPageIdx - 1 from
            // an odd one.
            int opositeSign = ((CurrentPageIdx % 2 == 0) ? 1 : -1);
            PageData pageData = PageDatas.GetPageData(CurrentPageIdx + opositeSign);
            Canvas bkCanvasAreaX = CanvasAreaX;
            int ImageCounter = 0, ItemCounter = 0;
            if (pageData.IsEmptyPage == false)
            {
                // An even current page uses CanvasArea2 for its partner. An odd one uses
                // CanvasArea1, or CanvasArea1R when PageThumbOpositeDir is set.
                if (CurrentPageIdx % 2 == 0)
                    CanvasAreaX = CanvasArea2;
                else if (!PageThumbOpositeDir)
                    CanvasAreaX = CanvasArea1;
                else
                    CanvasAreaX = CanvasArea1R;
                // ForOpositePage true means no undo keys are written or read here; Value is
                // applied as given and no PageData is passed.
                ApplyToCurrentPageForImageOrShape(Attr, null, Value, null, ref ImageCounter, ref ItemCounter, null, true);
                WaitDrawFinishAndRemakePageThumb(CurrentPageIdx + opositeSign, true, false);
            }
            // The facing page is saved and the previous canvas is restored.
            SavePageContents(CurrentPageIdx + opositeSign);
            CanvasAreaX = bkCanvasAreaX;
        }

        /// <summary>
        /// Walks the children of CanvasAreaX. Normal ImageRects are handled for every attribute but
        /// ItemColor, and prefixed MShapes only for ItemColor. Outside facing-page use, each hit
        /// either records an undo key with CurrentPageIdx or reads its replay value by that key.
        /// The counters start at zero and are handed back through ref.
        /// </summary>
        private bool ApplyToCurrentPageForImageOrShape(ApplyAttributes Attr, UndoImageAttr undoImage, object Value,
                                                      UndoImageAttr UndoImageData, ref int ImageCounter,
                                                      ref int ItemCounter, PageData curPage, bool ForOpositePage)
        {
            bool checkOkResetCnR_ = false;
            ImageCounter = 0;
            ItemCounter = 0;
            for (int child = 0; child < CanvasAreaX.Children.Count; child++)
            {
                if (CanvasAreaX.Children[child].GetType() == typeof(ImageRect) && Attr != ApplyAttributes.ItemColor)
                {
                    ImageRect imgElement = (ImageRect)CanvasAreaX.Children[child];
                    // Line images are not counted, matching the other-page loop so indexes line
                    // up.
                    if (imgElement.ImageType != ImageRect.ImageTypes.Normal) continue;   // Exclude Line Image
                    ImageCounter++;
                    // As in the other-page loop, the counter advances before these skips.
                    if (imgElement.SourceIsMono && Attr == ApplyAttributes.EffectImage) continue;
                    if (Attr == ApplyAttributes.StrokeColor && imgElement.Frame.Stroke == null) continue;
                    if (ForOpositePage == false)
                    {
                        if (undoImage != null)
                            undoImage.dicKeyToValueIndex.Add(CurrentPageIdx.ToString() + "," + (ImageCounter - 1).ToString(), undoImage.BeforeValues.Count);
                        else
                            Value = UndoImageData.BeforeValues[UndoImageData.dicKeyToValueIndex[CurrentPageIdx.ToString() + "," + (ImageCounter - 1).ToString()]];
                    }

                    bool checkOkResetCnR = false;
                    ApplyToImageAttribute(Attr, imgElement, Value, undoImage, ref checkOkResetCnR);
                    if (checkOkResetCnR) checkOkResetCnR_ = true;

                    imgElement.InvalidateVisual();
                }

                if (CanvasAreaX.Children[child].GetType() == typeof(MShape) && Attr == ApplyAttributes.ItemColor)
                {
                    MShape shape = (MShape)CanvasAreaX.Children[child];
                    if (shape.Name.StartsWith(LINE_NAME_PREFIX) == false && shape.Name.StartsWith(RECT_NAME_PREFIX) == false
                       && shape.Name.StartsWith(CIRCLE_NAME_PREFIX) == false)
                        continue;
                    // Here recording versus replay is decided by whether UndoImageData was
                    // supplied.
                    if (ForOpositePage == false)
                    {
                        if (UndoImageData != null)
                            Value = UndoImageData.BeforeValues[UndoImageData.dicKeyToValueIndex[CurrentPageIdx.ToString() + "," + ItemCounter.ToString()]];
                        else
                            undoImage.dicKeyToValueIndex.Add(CurrentPageIdx.ToString() + "," + ItemCounter.ToString(), undoImage.BeforeValues.Count);
                    }

                    ApplyToDesignItemColor(shape, Value, undoImage, curPage);
                    ItemCounter++;
                }
            }
            // Reports whether any image's corner radius was raised, so the caller can show the
            // warning once.
            return checkOkResetCnR_;
        }
    }
}
