/*
 * Ends a mouse gesture on the page canvas and routes it by the current drawing mode. It can finish
 * a zoom-range band, select every item a rubber band touches, build a text box from the band using
 * the toolbar's font and layout settings, add a point to a path, or close a handle drag or move.
 * Items created during the gesture (currentLine, currentRect and the others) are registered with
 * undo and then cleared. The undo helpers send data to UnDoMgrT in template edit mode and to
 * UnDoMgr otherwise. Reflection helpers climb the type hierarchy to reach an object's Events list
 * and event key fields, and two methods detach or attach item mouse handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Web;
using System.Windows.Media;
using System.Windows.Input;
using System.Resources;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Microsoft.Win32;
using C1.WPF;
using C1.WPF.Docking;
using MyOpenDialog = MyOpenDialogLibrary.MyOpenDialog;
using Path = System.Windows.Shapes.Path;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Turns the alignment toggle buttons into a number for TEXTATTR_JUSTIFY_V. The vertical
        /// buttons give up 0, center 1 and down 2, and 0 is the result when none is checked.
        /// </summary>
        private int GetJustifyNumVFromButtons()
        {
            int justifyNum = 0;
            if (TextVertAlignUp.IsChecked == true)
                justifyNum = 0;
            else if (TextVertAlignCenter.IsChecked == true)
                justifyNum = 1;
            else if (TextVertAlignDn.IsChecked == true)
                justifyNum = 2;

            // When the horizontal buttons are visible they override the vertical result, numbered
            // left 2, center 1 and right 0. If the horizontal buttons are visible but none is
            // checked, the vertical value stands; for example, Down checked and no horizontal
            // button checked still returns 2.
            if (TextHorzAlignLeft.Visibility == Visibility.Visible)
            {
                if (TextHorzAlignLeft.IsChecked == true)
                    justifyNum = 2;
                else if (TextHorzAlignCenter.IsChecked == true)
                    justifyNum = 1;
                else if (TextHorzAlignRight.IsChecked == true)
                    justifyNum = 0;
            }

            return justifyNum;
        }

        /// <summary>
        /// Exceptions are passed to DispExceptionMessage, so a failed attribute update never
        /// escapes the click event.
        /// </summary>
        private void TextJustify_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                    // The new value comes from the justify buttons and is applied through
                    // SetTextAreaAttribute, so the buttons' checked state must already reflect the
                    // click.
                    int selJustNum = GetJustifyNumFromButtons();
                    SetTextAreaAttribute(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, selJustNum);
            }
            catch (Exception ex)
            {
                DispExceptionMessage(ex, null, "TextJustify_Click", "揃え");
            }
        }

        /// <summary>
        /// Turns the justify buttons into a number for TEXTATTR_JUSTIFY: left 0, center 2, right 1,
        /// last-line-left 3, fill 4. Center is 2 and right is 1 here, unlike
        /// GetJustifyNumVFromButtons, so the two helpers cannot be swapped.
        /// </summary>
        private int GetJustifyNumFromButtons()
        {
            int justifyNum = 0;
            if (TextJustifyLeft.IsChecked == true)
                justifyNum = 0;
            else if (TextJustifyCenter.IsChecked == true)
                justifyNum = 2;
            else if (TextJustifyRight.IsChecked == true)
                justifyNum = 1;
            else if (TextJustifyLastLeft.IsChecked == true)
                justifyNum = 3;
            else if (TextJustifyFill.IsChecked == true)
                justifyNum = 4;

            // When TextJustifyUp is visible, the vertical justify set overrides the horizontal one
            // with the same numbering (up 0, centerV 2, down 1, lastUp 3, fillV 4). If none of
            // that set is checked, the horizontal value is kept.
            if (TextJustifyUp.Visibility == Visibility.Visible)
            {
                if (TextJustifyUp.IsChecked == true)
                    justifyNum = 0;
                else if (TextJustifyCenterV.IsChecked == true)
                    justifyNum = 2;
                else if (TextJustifyDown.IsChecked == true)
                    justifyNum = 1;
                else if (TextJustifyLastUp.IsChecked == true)
                    justifyNum = 3;
                else if (TextJustifyFillV.IsChecked == true)
                    justifyNum = 4;
            }

            return justifyNum;
        }

        /// <summary>
        /// Steps run in a fixed order, and several of them return early. Mouse capture is released
        /// first, then the open gradient menu, group move and zoom range are checked. After that
        /// come rubber-band selection, text box creation, path points and handle or move
        /// completion, and last the pending new items are registered in undo.
        /// </summary>
        private void CanvasArea_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The sender must be a Canvas; any other sender makes the cast throw, and the
                // catch at the end reports it.
                Canvas ca = (Canvas)sender;
                // Capture is released on the canvas and on the selected image before any early
                // return, so later mouse events are not still routed to them.
                if (ca.IsMouseCaptured) ca.ReleaseMouseCapture();
                if (selectedImage != null)
                    if (selectedImage.IsMouseCaptured) selectedImage.ReleaseMouseCapture();

                // A MOVE_IMAGE_PRE that reaches the button release without a move simply ends
                // here.
                if (drawMode == DRAW_MODE.MOVE_IMAGE_PRE) drawMode = DRAW_MODE.DRAW_NONE;

                // While the gradient menu exists the release is consumed and nothing else runs,
                // not even ClearGuideMessage.
                if (menuGradient != null)
                {
                    e.Handled = true;
                    return;
                }

                ClearGuideMessage();

                // In group move mode the release is handed to GroupArea_MouseUp for the new group
                // when there is one, and nothing after this block runs.
                if (groupMoveMode)
                {
                    if (selectedNewGroup != null) GroupArea_MouseUp(selectedNewGroup, e);
                    e.Handled = true;
                    return;
                }

                // The band is chosen for the active canvas: RubberRect2 for CanvasArea2,
                // RubberRect1R for CanvasArea1R, otherwise RubberRect. Only the zoom branch uses
                // currRR; band selection and text box creation below always read RubberRect.
                Rectangle currRR = RubberRect;
                if (CanvasAreaX == CanvasArea2) currRR = RubberRect2;
                else if (CanvasAreaX == CanvasArea1R) currRR = RubberRect1R;
                // A visible band in SET_ZOOM_RANGE means a range was dragged. The view zooms to
                // it, the band is hidden, and the previous mode and cursor come back. Selection
                // mode is switched back on only if the previous mode was DRAW_NONE, and
                // ZoomButton2 is unchecked.
                if (drawMode == DRAW_MODE.SET_ZOOM_RANGE && currRR.Visibility == Visibility.Visible)
                {
                    AreaZoomCalcAndExec();
                    currRR.Visibility = Visibility.Hidden;
                    drawMode = PrevDrawMode;
                    CanvasAreaX.Cursor = prevCursor;
                    if (drawMode == DRAW_MODE.DRAW_NONE) ChangeViaSelectionMode(true);

                    if (((ToggleButton)ZoomButton2).IsChecked == true) ((ToggleButton)ZoomButton2).IsChecked = false;
                    e.Handled = true;
                    return;
                }
                else if (drawMode == DRAW_MODE.SET_ZOOM_RANGE)
                {
                    // In zoom mode with no visible band (a release without a drag), range
                    // selection is cancelled instead of zooming.
                    CancelZoomRangeSelectMode();
                    e.Handled = true;
                    return;
                }

                //ラバーバンドで囲んだ部分にある描画アイテムを全て選択モードに
                if (drawMode == DRAW_MODE.DRAW_NONE && RubberRect.Visibility == Visibility.Visible
                    && UseCustomTemplate == true
                    && (RubberRect.Width > 10 || RubberRect.Height > 10))
                {
                    //他の選択を解除
                    if (selectedList.Count >= 1)
                    {
                        resetSelectedItem();
                    }

                    // This branch needs DRAW_NONE, UseCustomTemplate and a band wider or taller
                    // than 10 units; for example, 5×30 qualifies but 8×8 only hides the band in
                    // the else branch. The band is hidden first, but its position and size are
                    // still read below.
                    RubberRect.Visibility = Visibility.Hidden;
                    // scl and sct are the band's top-left corner, and sbr and sbb its bottom-right
                    // corner.
                    double scl = Canvas.GetLeft(RubberRect);//この位置から
                    double sct = Canvas.GetTop(RubberRect);
                    double sbr = scl + RubberRect.Width;    //右下の位置
                    double sbb = sct + RubberRect.Height;

                    double iel;//画像
                    double iet;
                    double ex = double.MaxValue;   //現在見ているオブジェクト
                    double ey = double.MaxValue;
                    double w = double.MinValue;
                    double h = double.MinValue;

                    // Every canvas child is tested against the band. Hidden items, guide lines,
                    // page numbers, page titles, and illustrations whose IllustType is not Image are
                    // skipped.
                    GroupInfo currGr = new GroupInfo();

                    //移動可能なオブジェクトを選択モードに
                    for (int mbm8 = 0; mbm8 < CanvasAreaX.Children.Count; mbm8++)
                    {
                        double xLeftStart = 0;
                        double yTopStart = 0;
                        double width = 0;
                        double height = 0;

                        // A line's box is built from its endpoints rather than canvas position.
                        // For example, X1=50, X2=20, Y1=10, Y2=40 gives a box at (20,10) of size
                        // 30×30. Guide lines are recognised by their name prefixes and skipped.
                        if (CanvasAreaX.Children[mbm8].GetType() == typeof(MShape) && ((MShape)CanvasAreaX.Children[mbm8]).Type == MShape.ShapeType.Line)
                        {
                            MShape curr = (MShape)CanvasAreaX.Children[mbm8];
                            if (curr.Visibility == Visibility.Hidden) continue;
                            if (curr.Name.StartsWith(GUIDE_LINE_PREFIX) || curr.Name.StartsWith(PGUIDE_LINE_PREFIX) || curr.Name.StartsWith(GUIDE_LINE_USR_PREFIX)
                                        || curr.Name.StartsWith("GuideHorzLine") || curr.Name.StartsWith("GuideVertLine")) continue;
                            xLeftStart = Math.Min(curr.X1, curr.X2); ;//この位置から
                            yTopStart = Math.Min(curr.Y1, curr.Y2);
                            width = Math.Max(curr.X1, curr.X2) - Math.Min(curr.X1, curr.X2);
                            height = Math.Max(curr.Y1, curr.Y2) - Math.Min(curr.Y1, curr.Y2);
                        }
                        else if (CanvasAreaX.Children[mbm8].GetType() == typeof(MShape))
                        {
                            // ラバーバンド選択でSHAPEが選択されてて、デッドロックしている不具合の修正
                            if (((MShape)CanvasAreaX.Children[mbm8]).Visibility == Visibility.Hidden) continue;
                            // Other MShape kinds use their attached Canvas position and their
                            // Width and Height.
                            xLeftStart = Canvas.GetLeft(CanvasAreaX.Children[mbm8]);//この位置から
                            yTopStart = Canvas.GetTop(CanvasAreaX.Children[mbm8]);
                            width = ((MShape)CanvasAreaX.Children[mbm8]).Width;
                            height = ((MShape)CanvasAreaX.Children[mbm8]).Height;
                        }

                        else if (CanvasAreaX.Children[mbm8].GetType() == typeof(ImageRect))
                        {
                            //画像【20130130　イラストには当たり判定を行わない】
                            ImageRect curr = (ImageRect)CanvasAreaX.Children[mbm8];
                            // Illustrations are not hit-tested by the band unless their IllustType
                            // is Image.
                            if ((curr.ImageType == ImageRect.ImageTypes.Illust) && (curr.IllustType != ImageRect.IllustTypes.Image)) continue;
                            if (curr.Visibility == Visibility.Hidden) continue;
                            xLeftStart = Canvas.GetLeft(CanvasAreaX.Children[mbm8]);//この位置から
                            yTopStart = Canvas.GetTop(CanvasAreaX.Children[mbm8]);
                            width = ((ImageRect)CanvasAreaX.Children[mbm8]).Width;
                            height = ((ImageRect)CanvasAreaX.Children[mbm8]).Height;
                        }

                        else if (CanvasAreaX.Children[mbm8].GetType() == typeof(TextArea))
                        {
                            //テキスト(ノンブルやトンボ情報以外)
                            TextArea curr = (TextArea)CanvasAreaX.Children[mbm8];
                            // Text areas flagged PageNumber or PageTitle never join a band
                            // selection.
                            if (curr.PageNumber || curr.PageTitle) continue;
                            if (curr.Visibility == Visibility.Hidden) continue;
                            xLeftStart = Canvas.GetLeft(CanvasAreaX.Children[mbm8]);//この位置から
                            yTopStart = Canvas.GetTop(CanvasAreaX.Children[mbm8]);
                            width = ((TextArea)CanvasAreaX.Children[mbm8]).Width;
                            height = ((TextArea)CanvasAreaX.Children[mbm8]).Height;
                        }
                        else continue;

                        iel = xLeftStart + width;
                        iet = yTopStart + height;
                        // The test is intersection, not containment, so an item only partly inside
                        // the band is selected. For example, an item at (0,0) of size 20×20 and a
                        // band at (15,15) of size 100×100 overlap, so the item is selected.
                        Rect rect = new Rect(xLeftStart, yTopStart, width, height);
                        if (rect.IntersectsWith(new Rect(scl, sct, RubberRect.Width, RubberRect.Height)))
                        {
                            // Every hit is added to selectedList and given handles, so several
                            // items can be selected by one band.
                            selectedList.Add(CanvasAreaX.Children[mbm8]);
                            addHandles(CanvasAreaX.Children[mbm8]);
                        }
                    }

                    //もし１件だけ選択したなら、それは選択中のオブジェクトです。
                    if (selectedList.Count == 1)
                    {
                        // When exactly one item is hit, it also becomes selectedShape,
                        // selectedImage or selectedTA, so single-item commands work on it. Types
                        // are compared exactly, so subclasses do not match.
                        if (selectedList[0].GetType() == typeof(MShape))
                            selectedShape = (Shape)selectedList[0];
                        else if (selectedList[0].GetType() == typeof(ImageRect))
                            selectedImage = (Image)selectedList[0];
                        else if (selectedList[0].GetType() == typeof(TextArea))
                            selectedTA = (TextArea)selectedList[0];

                    }
                }
                else if (drawMode == DRAW_MODE.DRAW_NONE && RubberRect.Visibility == Visibility.Visible && UseCustomTemplate)
                {
                    //1回のダブルクリックを誤認識して指定サイズ以下の時もある
                    RubberRect.Visibility = Visibility.Hidden; //直線であったりの時はここに来て、keyEvent待ちで表示され続けるので"DeleteRectのダブルクリック"で消えない状態対策
                                                               //リサイズ取り消しのため
                }

                //テキストボックス
                if (drawMode == DRAW_MODE.DRAW_TEXT_AREA && RubberRect.Visibility == Visibility.Visible)
                {
                    // A text box is built from the band's position and size, and X1/Y1 match the
                    // canvas position. The name uses the pre-incremented counter: textMaxNum 4
                    // gives "TEXT_5" and leaves the counter at 5.
                    RubberRect.Visibility = Visibility.Hidden;
                    currentTA = new TextArea();
                    // startPoint is updated to the release point in canvas coordinates.
                    startPoint = e.GetPosition(CanvasAreaX);
                    currentTA.Y1 = Canvas.GetTop(RubberRect);
                    Canvas.SetTop(currentTA, Canvas.GetTop(RubberRect));
                    currentTA.X1 = Canvas.GetLeft(RubberRect);
                    Canvas.SetLeft(currentTA, Canvas.GetLeft(RubberRect));
                    currentTA.Width = RubberRect.Width;
                    currentTA.Height = RubberRect.Height;
                    currentTA.Name = "TEXT_" + ++textMaxNum;//
                    currentTA.AllowDrop = true;
                    currentTA.Focusable = true;
                    currentTA.myParent = this;
                    currentTA.focusReady = false;
                    currentTA.keyInFinish = true;
                    currentTA.IsParagraph = false;
                    // The grid display is turned on only under UseCustomTemplate.
                    if (UseCustomTemplate) currentTA.GridDisp = true;

                    //フォント属性の初期値設定
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BOLD,
                        ToolbarTextBold.IsChecked);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC,
                        ToolbarTextItalic.IsChecked);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_UNDERLINE,
                        ToolbarTextUnderline.IsChecked);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_OUTLINE,
                        ToolbarTextOutline.IsChecked);

                    // The Japanese font is read from fontNameList at FontName's index. FontNameE
                    // index 0 reuses that same font for English; any other index is shifted down
                    // by one into fontNameListE, so index 3 reads fontNameListE[2].
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, fontNameList[FontName.SelectedIndex]);
                    if (FontNameE.SelectedIndex == 0)
                        currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, fontNameList[FontName.SelectedIndex]);
                    else
                        currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_FONT_E, fontNameListE[FontNameE.SelectedIndex - 1]);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, FontColor.GetSelectedCmykColor());

                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_DIR,
                        TextDirToggleBtn.IsChecked);
                    // Horizontal and vertical justification come from the same helpers the toolbar
                    // uses, so a new box matches the buttons on screen.
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY,
                        GetJustifyNumFromButtons());
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY_V,
                        GetJustifyNumVFromButtons());

                    // Indent spinner values are converted from millimetres with mmToDot before
                    // being stored.
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, mmToDot(IndentStart.Value));
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, mmToDot(IndentEnd.Value));

                    // Font size defaults to 10. A selected item's content is read with
                    // double.Parse, which throws on non-numeric text and is reported by the catch.
                    // With no selection, the typed text goes through TryParse, which sets dummy to
                    // 0 when parsing fails, so unreadable text gives size 0, not 10.
                    double dummy = 10;
                    var itemTmp = (ComboBoxItem)FontSizeCB.SelectedItem;
                    if (itemTmp != null)
                        dummy = double.Parse(itemTmp.Content.ToString());
                    else
                        double.TryParse(FontSizeCB.Text, out dummy);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, dummy);

                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_BASELINE,
                        BaselineSpinner.Value);  // 文字置き
                    // Line spacing and kerning spinner values are truncated to int, while the
                    // baseline keeps its double value.
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING,
                        (int)LineSpacingSpinner.Value);  // 行間置き 
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING,
                        (int)MojiTumeSpinner.Value);     // 文字詰め 
                    // Manual kerning stays 0.0 when nothing is selected and the box is empty.
                    // dummy is reset to 0 so auto kerning starts from 0, not from the font size.
                    double kernm = 0.0;
                    dummy = 0;
                    itemTmp = (ComboBoxItem)KernManualCB.SelectedItem;
                    if (itemTmp != null)
                        kernm = double.Parse(itemTmp.Content.ToString());
                    else if (KernManualCB.Text != "")
                        double.TryParse(KernManualCB.Text, out kernm);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL,
                        kernm);   // 文字サイズから日本語と英語の間隔で詰める
                    itemTmp = (ComboBoxItem)KernAutoCB.SelectedItem;
                    if (itemTmp != null)
                        dummy = double.Parse(itemTmp.Content.ToString());
                    else if (KernAutoCB.Text != "")
                        double.TryParse(KernAutoCB.Text, out dummy);
                    currentTA.SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_AUTO,
                        dummy);   // 約物同士の間隔が 1/2角になるように詰める

                    // The tooltip is refreshed only after every default attribute is set, so it
                    // reflects the final values.
                    currentTA.UpdateToolTip();

                    // A band with zero width or height adds no canvas child, but the Uid,
                    // serialisation and undo steps below still run.
                    if (currentTA.Width > 0 && currentTA.Height > 0)
                    {
                        Panel.SetZIndex(currentTA, LAYER_TEXT_BOX);
                        ((Canvas)sender).Children.Add(currentTA);
                    }

                    // The Uid is the current time in ITEM_UID_DATE_FORMAT.
                    currentTA.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    currentTA.AttrListToString();
                    AddToUndo(currentTA, UndoManager.DataTypes.ADD);  //本当にUNDOに登録するのは、ここ
                    // currentTA is cleared once the box is registered in undo, and the zoom
                    // settings are then restored.
                    currentTA = null;
                    BackToOriginalZoomSettings();

                    TouchTemplateFlag = true;
                }

                //ぬりえパスの描画
                if (drawMode == DRAW_MODE.DRAW_PATH)
                {
                    // In path mode each release adds a straight segment to the release point on
                    // the first figure of currentPath. currentPath's Data must be a PathGeometry
                    // with at least one figure, or the cast or index throws into the catch.
                    var geometory = (PathGeometry)currentPath.Data;
                    var pathFigureCollection = geometory.Figures;
                    var pathFigure = pathFigureCollection[0];

                    Point pt = e.GetPosition(CanvasAreaX);
                    var segment = new LineSegment(pt, true);
                    pathFigure.Segments.Add(segment);
                    // The Uid is refreshed on every point. The early return keeps the mode at
                    // DRAW_PATH and skips the pending-item undo steps below.
                    currentPath.Uid = System.DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    e.Handled = true;
                    return;
                }


                // ハンドルのドラッグ　または、オブジェクトの移動
                if (drawMode == DRAW_MODE.DRAW_HANDLE_OP || drawMode == DRAW_MODE.DRAW_MOVE_OP)
                {
                    // Handle chips are rebuilt from the dragged handle, or from the first handle
                    // in handleList when no handle was grabbed; with no handles at all, nothing is
                    // rebuilt.
                    if (selectedHandle == null)
                    {
                        if (handleList.Count > 0)
                            ReCreateHandleChips(handleList[0]);
                    }
                    else
                        ReCreateHandleChips(selectedHandle);

                    if (drawMode == DRAW_MODE.DRAW_MOVE_OP)
                    {
                        // For a move, only the first selected item is handed to
                        // SetCurrentDataToUndoData, even when several items moved.
                        if (selectedList.Count > 0) SetCurrentDataToUndoData(selectedList[0]);
                        //移動によってハンドルチップの位置が変わるので、MouseDownの前に作ったハンドラチップを操作しないで、
                        //データへのポインタから取得したチップを使用する
                        for (int m1 = 0; m1 < selectedList.Count; m1++) addHandles(selectedList[m1]);
                    }
                    else
                    {
                        // For a handle drag, the item owning the handle is looked up and its state
                        // handed to undo before any size correction below.
                        object currItem = GetItemObjectFromHandleChip(selectedHandle);
                        SetCurrentDataToUndoData(currItem);
                        // Under UseCustomTemplate, a resized image that has both a file name and a
                        // loaded source is refitted according to its DrawMode: FitToFrame or
                        // MaxSize.
                        if (UseCustomTemplate && currItem.GetType() == typeof(ImageRect))
                        {
                            ImageRect IrtoCheck = (ImageRect)currItem;
                            if (IrtoCheck.FileName != "" && IrtoCheck.Source != null)
                            {
                                if (IrtoCheck.DrawMode == ImageRect.DrawModes.FitToFrame)
                                    ExecuteImageFitSize(IrtoCheck, true);
                                else if (IrtoCheck.DrawMode == ImageRect.DrawModes.MaxSize)
                                    ExecuteImageMaxSize(IrtoCheck, true);
                            }
                        }

                        if (UseCustomTemplate && currItem.GetType() == typeof(TextArea))
                        {
                            TextArea ItoCheck = (TextArea)currItem;
                            // A text box cannot shrink below one line of its font. The size is
                            // converted with pointToScreen; horizontal text (Dir false) limits the
                            // height and vertical text limits the width. For example, if one line
                            // is 14 screen units and the box was dragged to 9, it is set back to
                            // 14 and a warning is shown.
                            double TAsize = (double)TextArea.GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, ItoCheck.DefAttr);
                            double InLength = pointToScreen(TAsize);
                            bool chagedByMouse = false;
                            if (ItoCheck.Dir == false)
                            {     // 横書きのとき
                                if (ItoCheck.Height < InLength)
                                { ItoCheck.Height = InLength; chagedByMouse = true; }
                            }
                            else
                            {                   //縦書き
                                if (ItoCheck.Width < InLength)
                                { ItoCheck.Width = InLength; chagedByMouse = true; }
                            }
                            if (chagedByMouse)
                            {
                                MessageBox2.ShowOK("使用中フォントサイズの1行以下のサイズには、テキストボックスは縮小できません。" + Environment.NewLine
                                     + "テキストボックスを小さくしたい場合、先に使用フォントサイズを縮小してください", "テキストボックスサイズの制限", "閉じる(_O)", MessageBoxImage.Warning, 800);
                                // After such a correction the handle chips are recreated for
                                // selectedTA, so they match the enlarged box.
                                resetHandleChip();
                                if (selectedTA != null) addHandles(selectedTA);
                            }
                        }
                        CanvasAreaX.InvalidateVisual();
                    }

                    // Once a handle drag or move ends, the mode returns to DRAW_NONE. The matching
                    // select toggle is checked: Toolbar_SelMode2 in template edit mode,
                    // Toolbar_TE_SelMode under a custom template.
                    drawMode = DRAW_MODE.DRAW_NONE;

                    if (TemplateEditMode)
                        Toolbar_SelMode2.IsChecked = true;
                    else if (UseCustomTemplate)
                        Toolbar_TE_SelMode.IsChecked = true;

                    // The SizeAll cursor left by a move goes back to Arrow, and selectedHandle is
                    // cleared so the next drag starts fresh.
                    if (CanvasAreaX.Cursor == Cursors.SizeAll)
                    {
                        SetCanvasCursor(Cursors.Arrow);
                    }
                    selectedHandle = null;
                }

                // Each item created during the gesture is registered in undo as ADD and then set
                // to null, so a later release cannot register it again.
                if (currentLine != null)
                    AddToUndo(currentLine, UndoManager.DataTypes.ADD);
                currentLine = null;

                if (currentRect != null)
                    AddToUndo(currentRect, UndoManager.DataTypes.ADD);
                currentRect = null;
                
                if (currentImage != null)
                    AddToUndo(currentImage, UndoManager.DataTypes.ADD);
                currentImage = null;
                
                if (currentEllipse != null)
                    AddToUndo(currentEllipse, UndoManager.DataTypes.ADD);
                currentEllipse = null;

                if (currentIllust != null)
                    AddToUndo(currentIllust, UndoManager.DataTypes.ADD);
                currentIllust = null;

                ClearGuideMessage();

                // Under UseCustomTemplate each drawing tool makes one item at a time. Afterwards
                // the mode returns to DRAW_NONE and the select-mode click handler runs with null
                // arguments.
                if (UseCustomTemplate && (drawMode == DRAW_MODE.DRAW_BOX || drawMode == DRAW_MODE.DRAW_LINE
                    || drawMode == DRAW_MODE.DRAW_CIRCLE || drawMode == DRAW_MODE.DRAW_TEXT_AREA
                    || drawMode == DRAW_MODE.DRAW_IMAGE_AREA))
                {
                    drawMode = DRAW_MODE.DRAW_NONE;
                    if (UseCustomTemplate) Toolbar_TE_SelMode.IsChecked = true;
                    Toolbar_TE_SelectMode_Click(null, null);
                }
                //これをやらないと inDrawモードのときにSHIFTでテキストボックスの大きさを調整したときに
                //挙動がおかしくなるとともに、いつまでもテキストボックスの位置調整モードに入らない状態が続く不具合あり
                e.Handled = true;

            }
            catch (Exception ex)
            {
                // The event args are passed along with the exception and the method name to
                // DispExceptionMessage.
                DispExceptionMessage(ex, e, "CanvasArea_MouseUp", "");
            }
        }

        //単一追加
        private void AddToUndo(object data, UndoManager.DataTypes type)
        {
            // Single-item overloads default the page and data indexes to -1 and the reason to
            // UNKNOWN, and wrap the item in a one-element array.
            AddToUndo(data, type, -1, -1);
        }

        private void AddToUndo(object data, UndoManager.DataTypes type, int PageIndex, int DataIndex)
        {
            AddToUndo(data, type, PageIndex, DataIndex, UndoManager.UndoReason.UNKNOWN);
        }
        /// <summary>
        /// UnDoMgrT takes no reason argument, so in template edit mode the reason is dropped.
        /// </summary>
        private void AddToUndo(object data, UndoManager.DataTypes type, int PageIndex, int DataIndex, UndoManager.UndoReason reason)
        {
            if (TemplateEditMode)
                UnDoMgrT.AddUndoData(new object[] { data }, type, PageIndex, DataIndex);
            else
                UnDoMgr.AddUndoData(new object[] { data }, type, PageIndex, DataIndex, reason);
        }

        //複数ならAdd
        public void AddToUndo(object[] datas, UndoManager.DataTypes type, int PageIndex, int DataIndex)
        {
            AddToUndo(datas, type, PageIndex, DataIndex, UndoManager.UndoReason.UNKNOWN);
        }
        /// <summary>
        /// Array version of the same routing; the caller supplies the array, which is passed
        /// through as is.
        /// </summary>
        public void AddToUndo(object[] datas, UndoManager.DataTypes type, int PageIndex, int DataIndex, UndoManager.UndoReason reason)
        {
            if (TemplateEditMode)
                UnDoMgrT.AddUndoData(datas, type, PageIndex, DataIndex);
            else
                UnDoMgr.AddUndoData(datas, type, PageIndex, DataIndex, reason);
        }

        /// <summary>
        /// Gives the item's current state to the active undo manager's SetCurrentData4Updation,
        /// chosen by TemplateEditMode like AddToUndo. In this file it runs when a move or handle
        /// drag ends.
        /// </summary>
        public void SetCurrentDataToUndoData(object data)
        {
            if (TemplateEditMode)
                UnDoMgrT.SetCurrentData4Updation(new object[] { data });
            else
                UnDoMgr.SetCurrentData4Updation(new object[] { data });
        }

        private void SetCurrentDataToUndoDatas(object[] datas)
        {
            if (TemplateEditMode)
                UnDoMgrT.SetCurrentData4Updation(datas);
            else
                UnDoMgr.SetCurrentData4Updation(datas);

        }


        /// <summary>
        /// リフレクション情報を獲得
        /// </summary>
        /// <param name="objType"></param>
        /// <returns></returns>
        private static System.Reflection.MethodInfo GetEventsMethod(Type objType)
        {
            // Finds the getter of a property named Events using the All flags. If the type does
            // not declare it, the search repeats on each base type, and null is returned once no
            // base type is left.
            System.Reflection.MethodInfo getter = objType.GetMethod("get_Events", All);
            if (getter == null && objType.BaseType != null)
                getter = GetEventsMethod(objType.BaseType);
            return getter;
        }

        /// <summary>
        /// EventHandlerListを取得する
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static EventHandlerList GetEvents(object obj)
        {
            // The Events getter is invoked on obj and its result cast to EventHandlerList; null is
            // returned when no getter exists anywhere in the hierarchy.
            System.Reflection.MethodInfo mi = GetEventsMethod(obj.GetType());
            if (mi == null) return null;
            return (EventHandlerList)mi.Invoke(obj, new object[] { });
        }

        /// <summary>
        /// These flags match public and non-public, static and instance members, with names
        /// compared case-insensitively.
        /// </summary>
        private static System.Reflection.BindingFlags All
        {
            get
            {
                return
                    System.Reflection.BindingFlags.IgnoreCase |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;
            }
        }

        private static System.Reflection.FieldInfo GetEventIDField(Type objType, string eventName)
        {
            // The key field is named "Event" plus the event name; for example, "Click" looks for
            // "EventClick", climbing base types until it is found or none remain.
            System.Reflection.FieldInfo field = objType.GetField("Event" + eventName, All);
            if (field == null && objType.BaseType != null)
                field = GetEventIDField(objType.BaseType, eventName);
            return field;
        }

        private static object GetEventID(object obj, string eventName)
        {
            // Returns the field's value, used as a key into the Events list, or null when no such
            // field exists. For a static field, GetValue ignores obj.
            System.Reflection.FieldInfo field = GetEventIDField(obj.GetType(), eventName);
            if (field == null) return null;
            return field.GetValue(obj);
        }

        /// <summary>
        /// すべての図形のイベントハンドラを解除
        /// </summary>
        public void DeleteMouseEventHandlerForAllItem()
        {
            //キャンバスエリアの個数分、繰り返す
            for (var i = 0; i < CanvasAreaX.Children.Count; i++)
            {
                // Hidden or collapsed children are skipped, so their handlers stay attached.
                if (CanvasAreaX.Children[i].Visibility == Visibility.Hidden || CanvasAreaX.Children[i].Visibility == Visibility.Collapsed) continue; //Visibilityがhiddenの場合、マウスイベントの削除を飛ばす
                Type currType = CanvasAreaX.Children[i].GetType();
                if (currType == typeof(Line)) { }
                else if (currType == typeof(ImageRect))
                {
                    ImageRect currConv = (ImageRect)CanvasAreaX.Children[i];
                    // Removing a newly built delegate still works because delegates compare equal
                    // when they share target and method.
                    currConv.MouseLeftButtonDown -= new System.Windows.Input.MouseButtonEventHandler(ItemArea_MouseLeftDown);
                    currConv.MouseRightButtonDown -= new System.Windows.Input.MouseButtonEventHandler(ItemArea_MouseRDown);
                    currConv.MouseMove -= new System.Windows.Input.MouseEventHandler(ItemArea_MouseMove);
                    currConv.MouseLeave -= new System.Windows.Input.MouseEventHandler(ItemArea_MouseLeave);
                    // The drag handlers depend on ImageType: Image items use the ImageArea_ pair,
                    // and every other type uses the IllustBox_ pair.
                    if (currConv.ImageType == ImageRect.ImageTypes.Image)
                    {
                        currConv.DragOver -= new System.Windows.DragEventHandler(ImageArea_DragOver);
                        currConv.Drop -= new System.Windows.DragEventHandler(ImageArea_Drop);
                    }
                    else
                    {
                        currConv.DragOver -= new System.Windows.DragEventHandler(IllustBox_DragOver);
                        currConv.Drop -= new System.Windows.DragEventHandler(IllustBox_Drop);
                    }
                    currConv.MouseUp -= new System.Windows.Input.MouseButtonEventHandler(ItemArea_MouseUp);
                }
                else if (currType.IsSubclassOf(typeof(Shape)))
                {
                    // ImageRect is tested before this Shape branch. Among Paths, only those whose
                    // name starts with PATH_NAME_PREFIX lose handlers.
                    if (currType == typeof(Path) && ((FrameworkElement)CanvasAreaX.Children[i]).Name.StartsWith(PATH_NAME_PREFIX) == false) continue;
                    Shape currConv = (Shape)CanvasAreaX.Children[i];
                    currConv.MouseLeftButtonDown -= new MouseButtonEventHandler(ItemArea_MouseLeftDown);
                    currConv.MouseRightButtonDown -= new MouseButtonEventHandler(ItemArea_MouseRDown);
                    currConv.MouseMove -= new MouseEventHandler(ItemArea_MouseMove);
                    currConv.MouseLeave -= new MouseEventHandler(ItemArea_MouseLeave);
                    currConv.MouseUp -= new MouseButtonEventHandler(ItemArea_MouseUp);
                }
                else if (currType == typeof(TextArea))
                {
                    // Text areas lose only drag-over, drop, mouse-up and right-down handlers; no
                    // left-down or move handlers are removed here.
                    TextArea currConv = (TextArea)CanvasAreaX.Children[i];
                    currConv.DragOver -= new DragEventHandler(TextArea_DragOver);
                    currConv.Drop -= new DragEventHandler(TextArea_Drop);
                    currConv.MouseUp -= new MouseButtonEventHandler(ItemArea_MouseUp);
                    currConv.MouseRightButtonDown -= new MouseButtonEventHandler(ItemArea_MouseRDown);
                }
            }
        }

        /// <summary>
        /// 単一図形に、マウスイベントの追加
        /// </summary>
        /// <param name="shape">処理を登録する図形オブジェクト</param>
        public void AddMouseEventHandler4ShapeItem(Shape shape)
        {
            // In template edit or custom template mode every shape gets the same five handlers,
            // matching the set that DeleteMouseEventHandlerForAllItem removes.
            if (TemplateEditMode || UseCustomTemplate)
            {
                shape.MouseLeftButtonDown += ItemArea_MouseLeftDown;
                shape.MouseRightButtonDown += ItemArea_MouseRDown;
                shape.MouseMove += ItemArea_MouseMove;
                shape.MouseLeave += ItemArea_MouseLeave;
                shape.MouseUp += ItemArea_MouseUp;
            }
            else
            {
                // Otherwise only MShape items of type Line, Ellipse or Box get handlers, since the
                // negated test is true for Line or Ellipse and Box is added by the OR. These
                // shapes also get MouseEnter but no MouseUp.
                if (shape.GetType() == typeof(MShape) && (!(((MShape)shape).Type != MShape.ShapeType.Line && ((MShape)shape).Type != MShape.ShapeType.Ellipse) || ((MShape)shape).Type == MShape.ShapeType.Box))
                {
                    shape.MouseLeftButtonDown += new MouseButtonEventHandler(ItemArea_MouseLeftDown);
                    shape.MouseMove += new MouseEventHandler(ItemArea_MouseMove);
                    shape.MouseLeave += new MouseEventHandler(ItemArea_MouseLeave);
                    shape.MouseEnter += new MouseEventHandler(ItemArea_MouseEnter);
                    if (UseCustomTemplate) shape.MouseRightButtonDown += ItemArea_MouseRDown4C; //レイアウト用
                }
            }
        } //← AddMouseEventHandler4ShapeItem 終わり   
    }
}
