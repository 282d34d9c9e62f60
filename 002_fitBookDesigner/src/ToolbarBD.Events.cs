/*
 * Drives all mouse-move behaviour on a design canvas. It first filters out moves that belong to
 * guide dragging, text editing or group boxes, then updates the coordinate gauge, the zoom window
 * and guide snapping. It then branches on drawMode to grow whatever shape or rubber band is being
 * dragged. Most drawing branches follow two phases: while the current object field is null, or the
 * rubber rectangle is collapsed, a pressed move creates the object at the pointer and records
 * startPoint; later moves resize it from startPoint to the pointer. The handler never resets those
 * fields, so a new object only starts once they are null or collapsed again.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;


namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl, IComponentConnector, IStyleConnector
{
        /// <summary>
        /// The sender is used as the working canvas, so one handler serves the main canvas,
        /// CanvasArea2 and CanvasArea1R. If the sender is not a Canvas, the cast below throws and
        /// the exception goes to the catch block.
        /// </summary>
        private void CanvasArea_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
      {
          // Every branch runs inside this try, so a failure while drawing is shown through
          // DispExceptionMessage instead of leaving the event handler.
          try
          {
          // ガイドマウス操作中。ガイドを動かしたとき描画範囲を除外できるようにする
          if (CurCustomCursor == CustomCursors.Unlock) return;

          // When a horizontal or vertical guide cursor is active, hovering without the left button
          // does nothing. Only a drag goes on to the rest of the handler.
          if ((CurCustomCursor == CustomCursors.GuideHLine || CurCustomCursor == CustomCursors.GuideVLine) && e.LeftButton != MouseButtonState.Pressed) return;

          // In object-select mode, a move over a text area that is not on a guide line and not
          // inside a group box stops here. The drawing and selection logic below does not run for
          // it.
          if (drawMode == DRAW_MODE.DRAW_OBJ_SELECT && !IsInGuideLine(sender, e) && IsInTextArea(sender, e, null, false) && !IsInGroupBox(sender, e))
            {
                if (IsInGroupBox(sender, e))
                    e.Handled = true;
                return;
            }

            // In text-input mode, a move that IsInTextArea accepts ends here, so the shape logic
            // below never reacts while text is being typed.
            if (drawMode == DRAW_MODE.DRAW_TEXT_INPUT && IsInTextArea(sender, e, null, true))
                return;

            // canvas1 and the later "sender as Canvas" expressions refer to the same object. New
            // shapes are added to, and mouse capture is taken on, this canvas.
            var canvas1 = (Canvas)sender;
            // 座標ゲージの更新
            SetGaugePos(e);

            // ズームウインドウに追従させる
            if (zoomWindow != null)
                zoomWindow.ReflectToCanvas(e.GetPosition(sender as Canvas));

            // ガイドにスナップさせる
            if (DoGuideToSnap)
                CheckSnapToGuide(e.GetPosition(sender as Canvas));

            // スポイト中の場合
            if (IsSpuitMode)
            {
                // The eyedropper takes priority over every drawing mode. After sampling at the
                // pointer the handler returns, so no shape is created or resized while it is
                // active.
                EyeDropperOnMousePos(e.GetPosition(canvas1), canvas1);
                return;
            }

            // グループ移動中は...
            if (groupMoveMode)
            {
                // A group drag has two phases. Until groupMoveStarted is set, moves only test
                // whether the pointer has travelled far enough. After that, MoveGroupArea does the
                // actual moving.
                if (groupMoveStarted)
                    MoveGroupArea(e);
                else
                {
                    // A moveGroupIndex of -1 selects selectedNewGroup as the target; any other
                    // value indexes GroupBoxList.
                    Canvas targetBox = moveGroupIndex != -1 ? GroupBoxList[moveGroupIndex] : selectedNewGroup;
                    // 開始位置から一定距離以上、カーソルが移動したか？
                    Point p1 = e.GetPosition(sender as Canvas);
                    // The offsets are taken from moveStart, the point where the group press began,
                    // in canvas coordinates.
                    double wx = Math.Abs(p1.X - moveStart.X);
                    double wy = Math.Abs(p1.Y - moveStart.Y);
                    // This is the straight-line distance. For example, offsets of 3 and 4 give 5.
                    double dis = Math.Sqrt(wx * wx + wy * wy);

                    // The distance is multiplied by zoomRatio so the threshold works in screen
                    // units. With zoomRatio 2 and MoveStartDist 4, a canvas distance of 1.5 scales
                    // to 3, which is below 4, so the drag has not started yet.
                    if (Math.Abs(dis * zoomRatio) < actSettings.MoveStartDist)
                        return;

                    ((Rectangle)targetBox.Children[0]).StrokeThickness = 0.3 / zoomRatio;
                    // Once this is set, later moves skip the threshold test and go straight to
                    // MoveGroupArea.
                    groupMoveStarted = true;
                    // resetHandleChip runs once, at the moment the group drag begins.
                    resetHandleChip();
                }
                // A group drag uses up the move, whether or not it has started; none of the
                // drawing branches below run.
                return;
            }

            // マウスの位置を取得する
            Point np = e.GetPosition(sender as Canvas);
            // テンプレート編集モードの場合、おなじみの移動処理を行う
            if (TemplateEditMode)
            {
                // In template edit mode moveItem gets the first chance at the move. When it
                // returns true, the move belonged to an item drag and no drawing branch runs.
                if (moveItem(e, (Canvas)sender))
                    return;
            }
            // Tphotoの場合、描画モードでかつ動かせるんだったら
            else if (UseCustomTemplate && (drawMode == DRAW_MODE.DRAW_OBJ_SELECT || drawMode == DRAW_MODE.DRAW_MOVE_OP))
            {
                // With a custom template, item moving is only tried in the select and
                // move-operation modes. Other modes go straight to the drawing branches.
                if (moveItem(e, (Canvas)sender))
                    return;
            }

            // ガイド補正した場合
            AdjustMousePos4SnapToGuide(ref np);

            // num2 is only passed by ref to the IsIntersectOutOfPaper and IsIntersectAttentionArea
            // calls below; this method never reads it.
            int num2 = 0;
            // Only the box branch sets this, when its width or height had to be clamped. The guide
            // message then adds a note that objects cannot move outside the page.
            bool mayFieldOutFlag = false;

            // ラインを引く
            if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_LINE)
            {
                // A null currentLine means this is the first pressed move of a line drag. The line
                // is created here with zero length, and later moves only move its end point.
                if (currentLine == null)
                {
                    // The start point is tested on the X axis and then on the Y axis. If either
                    // call reports an intersection, a warning is shown and no line is created.
                    if (IsIntersectOutOfPaper(null, true, ref num2, np.X) || IsIntersectOutOfPaper(null, false, ref num2, 0, np.Y))
                    {
                        MessageBox2.ShowOK("注意領域内または用紙外に直線を配置することはできません。", "直線の配置不可", "確認(_O)",
                        MessageBoxImage.Warning);
                        return;
                    }

                    // The pointer is copied so CheckAndAdjustPos4SnapToGuide can adjust the copy,
                    // and only the axes named by SnapType are taken back into np.
                    var line_p1 = new Point(np.X, np.Y);
                    var ret_snap = CheckAndAdjustPos4SnapToGuide(ref line_p1);

                    if (ret_snap)
                    {
                        // SnapToHorz takes only the snapped Y, SnapToVert takes only the snapped
                        // X, and SnapToBoth takes both. The same mapping is used in every drawing
                        // branch below.
                        if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            np.Y = line_p1.Y;
                        if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            np.X = line_p1.X;
                    }

                    // Both end points start at the pointer. Because X1 equals X2, the first guide
                    // message always shows the top/bottom form, with equal values.
                    currentLine = new MShape();
                    currentLine.X1 = np.X;
                    currentLine.Y1 = np.Y;
                    currentLine.X2 = np.X;
                    currentLine.Y2 = np.Y;

                    // ガイドメッセージ
                    if (currentLine.X1 == currentLine.X2)
                        SetGuideMessage($"上={DotToMM(currentLine.Y1).ToString("F2")}mm, 下={DotToMM(currentLine.Y2).ToString("F2")}mm", e, currentLine);
                    else if (currentLine.Y1 == currentLine.Y2)
                        SetGuideMessage($"左={DotToMM(currentLine.X1).ToString("F2")}mm, 右={DotToMM(currentLine.X2).ToString("F2")}mm", e, currentLine);
                    else ClearGuideMessage();

                    // StrokeColor keeps the CMYK string itself, while Stroke holds a brush
                    // converted from it for display.
                    var sel_stroke_color_str = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                    currentLine.Stroke = new SolidColorBrush(CmykStringToColor(sel_stroke_color_str));
                    currentLine.StrokeColor = sel_stroke_color_str;

                    currentLine.Type = MShape.ShapeType.Line;
                    currentLine.toolbarBD = this;
                    // テンプレートを開いている場合、項目のパラメータから、各種アイテムの数値を取得する
                    if (TemplateEditMode)
                    {
                        // The arrows, line type and width come from the template-edit controls.
                        // The spinner value is converted with mmToDot before it is stored as
                        // StrokeThickness.
                        currentLine.StartArrow = CArrowStartCombo.SelectedIndex;
                        currentLine.EndArrow = CArrowEndCombo.SelectedIndex;
                        currentLine.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                        currentLine.SType = CImageLineTypeCombo.SelectedIndex;
                    }
                    else if (UseCustomTemplate)
                    {
                        // With a custom template the same properties come from the TE_ controls.
                        // If neither mode is active, these properties are left as MShape sets
                        // them.
                        currentLine.StartArrow = TE_ArrowStartCombo.SelectedIndex;
                        currentLine.EndArrow = TE_ArrowEndCombo.SelectedIndex;
                        currentLine.StrokeThickness = mmToDot(TE_LineWidthSpinner.Value);
                        currentLine.SType = TE_LineTypeCombo.SelectedIndex;
                    }
                    // ダッシュタイプをセットする
                    SetLineDashArray(currentLine, CImageLineTypeCombo.SelectedIndex);

                    // lineMaxNum is incremented before use, so the first line gets the suffix 1
                    // and every new line gets a higher number than any earlier one.
                    currentLine.Name = LINE_NAME_PREFIX + (++lineMaxNum).ToString();

					// The line takes the layer under the pointer only when that layer is above
					// LAYER_DESIGN_PARTS. A result of -1, or any lower layer, puts it on
					// LAYER_DESIGN_PARTS.
					int zi = GetLayerOnMousePos(np);
					if (zi != -1 && zi > LAYER_DESIGN_PARTS)
						Panel.SetZIndex(currentLine, zi);
					else
						Panel.SetZIndex(currentLine, LAYER_DESIGN_PARTS);

						canvas1.Children.Add(currentLine);
                    // Capturing the mouse keeps move events coming to this canvas even when the
                    // drag leaves its bounds.
                    canvas1.CaptureMouse();

                    // Uid is stamped with the current time in ITEM_UID_DATE_FORMAT. It is
                    // rewritten on later moves, so it follows the most recent change.
                    currentLine.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
					// The template is marked as changed as soon as a line is created.
					TouchTemplateFlag = true;
					// The creating move ends here, and the next pressed move extends the line.
					return;
				}
				else
				{
					// The end point is snapped with the same SnapType rules as the start point.
					var line_p2 = new Point(np.X, np.Y);

					var ret_snap = CheckAndAdjustPos4SnapToGuide(ref line_p2);

					if (ret_snap)
					{
						if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
							np.Y = line_p2.Y;
						if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
							np.X = line_p2.X;
					}

					// With Shift held, the line takes the axis the raw pointer has moved along
					// more. For example, a move of 30 across and 10 down from X1,Y1 makes the line
					// horizontal, with Y2 set to Y1. The test uses the unsnapped pointer position.
					if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    {
                        // SHIFTキーを押したら、45度に制限する
                        if (Math.Abs(currentLine.X1 - e.GetPosition((Canvas)sender).X) >
                            Math.Abs(currentLine.Y1 - e.GetPosition((Canvas)sender).Y))
                        {
                            // 横方向に移動
                            if (!IsIntersectOutOfPaper(currentLine, true, ref num2, 0, 0, np.X - currentLine.X1)) currentLine.X2 = np.X;
                            // Y2 is forced to Y1 even when the new X2 was rejected, so the line
                            // stays horizontal at its old length.
                            currentLine.Y2 = currentLine.Y1;
                        }
                        else
                        {
                            // 縦方向に移動
                            if (!IsIntersectOutOfPaper(currentLine, false, ref num2, 0, 0, 0, np.Y - currentLine.Y1)) currentLine.Y2 = np.Y;
                            // Likewise, X2 is forced to X1 even when the new Y2 was rejected.
                            currentLine.X2 = currentLine.X1;
                        }
                    }
                    else
                    {
                        // Without Shift, each axis is accepted on its own. An axis whose new
                        // offset is rejected keeps its previous end coordinate, so the line stops
                        // at the boundary only along that axis.
                        if (!IsIntersectOutOfPaper(currentLine, true, ref num2, 0, 0, np.X - currentLine.X1)) currentLine.X2 = np.X;
                        if (!IsIntersectOutOfPaper(currentLine, false, ref num2, 0, 0, 0, np.Y - currentLine.Y1)) currentLine.Y2 = np.Y;
                    }

                    // The tooltip and the visual are refreshed after each change to the end point.
                    currentLine.UpdateToolTip();
                    currentLine.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT); ;
                    currentLine.InvalidateVisual();

                    // ガイドメッセージ
                    if (currentLine.X1 == currentLine.X2)
                        SetGuideMessage($"上={DotToMM(currentLine.Y1).ToString("F2")}mm, 下={DotToMM(currentLine.Y2).ToString("F2")}mm", e, currentLine);
                    else if (currentLine.Y1 == currentLine.Y2)
                        SetGuideMessage($"左={DotToMM(currentLine.X1).ToString("F2")}mm, 右={DotToMM(currentLine.X2).ToString("F2")}mm", e, currentLine);
                    else ClearGuideMessage();
                }
            }

            // パスを引く
            if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_PATH && currentPath != null)
            {
                // currentPath.Data is taken to be a PathGeometry whose first figure ends in a
                // LineSegment. Only that last segment's point follows the pointer; earlier
                // segments stay where they are.
                PathGeometry myPathGeometry = (PathGeometry)currentPath.Data;
                PathFigureCollection myPathFigureCollection = myPathGeometry.Figures;
                PathFigure myPathFigure = myPathFigureCollection[0];
                LineSegment myLineSegment = (LineSegment)myPathFigure.Segments[myPathFigure.Segments.Count - 1];
                myLineSegment.Point = new Point(np.X, np.Y);
                currentPath.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            }

            // 四角を引く
            if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_BOX)
            {
                // The box pointer is snapped before the null check, so both the start corner and
                // the dragged corner land on guides.
                var box_p1 = new Point(np.X, np.Y);
                var ret_snap = CheckAndAdjustPos4SnapToGuide(ref box_p1);

                if (ret_snap)
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        np.Y = box_p1.Y;
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        np.X = box_p1.X;
                }


                // A null currentRect means this move creates the box; all later pressed moves
                // resize it.
                if (currentRect == null)
                {
                    // As with lines, a start point that either axis test rejects shows a warning
                    // and creates nothing.
                    if (IsIntersectOutOfPaper(null, true, ref num2, np.X) || IsIntersectOutOfPaper(null, false, ref num2, 0, np.Y))
                    {
                        MessageBox2.ShowOK("注意領域内または用紙外に四角を配置することはできません。", "四角の配置不可", "確認(_O)",
                        MessageBoxImage.Warning);
                        return;
                    }

                    currentRect = new MShape();
                    // startPoint fixes the anchor corner that every later resize is measured from.
                    startPoint = np;
                    Canvas.SetTop(currentRect, np.Y);
                    Canvas.SetLeft(currentRect, np.X);

                    currentRect.Type = MShape.ShapeType.Box;
                    currentRect.Width = 0;
                    currentRect.Height = 0;
                    currentRect.toolbarBD = this;
                    // 色設定を取得
                    var sel_stroke_color_str = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                    // In template edit mode, a checked TImageLineStroke leaves the box without a
                    // stroke. With a custom template, stroke and line type are set only in the
                    // STROKE sub-mode.
                    if (TemplateEditMode)
                    {
                        currentRect.SType = CImageLineTypeCombo.SelectedIndex;
                        if (TImageLineStroke.IsChecked == true)
                            currentRect.Stroke = null;
                        else
                            currentRect.Stroke = new SolidColorBrush(CmykStringToColor(sel_stroke_color_str));
                        currentRect.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                    }
                    else if (UseCustomTemplate && subDrawMode == SUB_DRAW_MODE.STROKE)
                    {
                        currentRect.SType = TE_LineTypeCombo.SelectedIndex;
                        currentRect.Stroke = new SolidColorBrush(CmykStringToColor(sel_stroke_color_str));
                        currentRect.StrokeThickness = mmToDot(TE_LineWidthSpinner.Value);
                    }
                    // StrokeColor is recorded in every case, even when Stroke is null.
                    currentRect.StrokeColor = sel_stroke_color_str;

                    SetLineDashArray(currentRect, CImageLineTypeCombo.SelectedIndex);
                    // Template edit mode takes the fill type from CBoxFillCombo. A custom template
                    // in FILL sub-mode always passes fill type 1 with the selected fill color.
                    if (TemplateEditMode)
                        SetFillType(currentRect, CBoxFillCombo.SelectedIndex, GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex));
                    else if(UseCustomTemplate && subDrawMode == SUB_DRAW_MODE.FILL)
                        SetFillType(currentRect,1, GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex));

                    // Boxes have their own counter, incremented before use the same way as lines.
                    currentRect.Name = RECT_NAME_PREFIX + (++rectMaxNum).ToString();

                    int zi = GetLayerOnMousePos(np);
                    if (zi != -1 && zi > LAYER_DESIGN_PARTS)
                        Panel.SetZIndex(currentRect, zi);
                    else
                        Panel.SetZIndex(currentRect, LAYER_DESIGN_PARTS);

                    // The corner-radius spinner is set back to 0 for each new box, and the TE_ one
                    // too when a custom template is in use.
                    TCornerRadiusSpinner.Value = 0;
                    if (UseCustomTemplate)
                        TE_CornerR.Value = 0;

                    canvas1.Children.Add(currentRect);
                    canvas1.CaptureMouse();

                    if (UseCustomTemplate)
                    {
                        // For a custom template, the current page data records a color under the
                        // box name: the fill color in FILL sub-mode, otherwise the stroke color.
                        PageData pageData1 = PageDatas.GetPageData(CurrentPageIdx);
                        if (subDrawMode == SUB_DRAW_MODE.FILL)
                            pageData1.SetItemColor(currentRect.Name, GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex));
                        else
                            pageData1.SetItemColor(currentRect.Name, sel_stroke_color_str);
                    }

                    currentRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

                    SetGuideMessage(
                        $"横={DotToMM(np.X).ToString("F2")}mm, 縦={DotToMM(np.Y).ToString("F2")}mm, 幅={DotToMM(currentRect.Width).ToString("F2")}mm, 高さ={DotToMM(currentRect.Height).ToString("F2")}mm",
                        e, currentRect);
                    // The box is created at zero size, and the creating move returns before any
                    // resizing.
                    TouchTemplateFlag = true;
                    return;
                }

                // The rectangle is normalised so that dragging in any direction works. For
                // example, start 100,100 and pointer 60,130 give left 60, top 100, width 40 and
                // height 30.
                Point pos = np;
                double left = Math.Min(pos.X, startPoint.X);
                double top = Math.Min(pos.Y, startPoint.Y);
                double meWc = Math.Max(pos.X, startPoint.X) - left;
                double meHc = Math.Max(pos.Y, startPoint.Y) - top;

                Canvas.SetTop(currentRect, top);
                Canvas.SetLeft(currentRect, left);
                // The width is accepted only if the far-edge test passes. Otherwise it is clamped
                // so the right edge sits 5 mm inside the paper width, or inside twice the paper
                // width when SpreadTwoPage is set.
                if (!IsIntersectOutOfPaper(currentRect, true, ref num2, 0, 0, np.X - Canvas.GetLeft(currentRect))) currentRect.Width = meWc;
                else
                {
                    // 領域外ではみ出した
                    mayFieldOutFlag = true;

                    if (SpreadTwoPage == false) currentRect.Width = mmToDot(PaperSizeX - 5) - Canvas.GetLeft(currentRect);
                    else currentRect.Width = mmToDot(PaperSizeX * 2 - 5) - Canvas.GetLeft(currentRect);
                }
                // A rejected height is clamped to 5 mm inside the paper height. Unlike the width,
                // the spread setting does not change this limit.
                if (!IsIntersectOutOfPaper(currentRect, false, ref num2, 0, 0, 0, np.Y - Canvas.GetTop(currentRect))) currentRect.Height = meHc;
                else
                {
                    // 領域外ではみ出した
                    mayFieldOutFlag = true;
                    currentRect.Height = mmToDot(PaperSizeY - 5) - Canvas.GetTop(currentRect);
                }
                // Shift makes a square from the smallest of the raw and clamped sizes, so clamping
                // still holds. For example, a raw 80 by 50 with the width clamped to 40 becomes 40
                // by 40.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    currentRect.Height = currentRect.Width = Math.Min(Math.Min(meWc, meHc), Math.Min(currentRect.Width, currentRect.Height));
                currentRect.UpdateToolTip();
                currentRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                // This guide message overload carries the out-of-page note when mayFieldOutFlag is
                // set, and an empty string otherwise.
                SetGuideMessage(
                    $"横={DotToMM(left).ToString("F2")}mm, 縦={DotToMM(top).ToString("F2")}mm, 幅={DotToMM(currentRect.Width).ToString("F2")}mm, 高さ={DotToMM(currentRect.Height).ToString("F2")}mm",
                    e, (mayFieldOutFlag ? "ページ外部にオブジェクトは移動できません":""), currentRect);
            }

            // 正円形を引く
            if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_CIRCLE)
            {
                var box_p1 = new Point(np.X, np.Y);
                var ret_snap = CheckAndAdjustPos4SnapToGuide(ref box_p1);

                if (ret_snap)
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        np.Y = box_p1.Y;
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        np.X = box_p1.X;
                }


                // An ellipse is created without a paper check and without returning. The same move
                // then runs the resizing code below, where pointer equals startPoint, so the size
                // stays zero.
                if (currentEllipse == null)
                {
                    currentEllipse = new MShape();
                    startPoint = np;
                    Canvas.SetTop(currentEllipse, np.Y);
                    Canvas.SetLeft(currentEllipse, np.X);
                    currentEllipse.Width = 0;
                    currentEllipse.Height = 0;
                    currentEllipse.toolbarBD = this;
                    currentEllipse.Type = MShape.ShapeType.Ellipse;

                    var sel_stroke_color_str = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);
                    if (TemplateEditMode)
                    {
                        currentEllipse.SType = CImageLineTypeCombo.SelectedIndex;
                        if (TImageLineStroke.IsChecked == true)
                            currentEllipse.Stroke = null;
                        else
                            currentEllipse.Stroke = new SolidColorBrush(CmykStringToColor(sel_stroke_color_str));
                        currentEllipse.StrokeThickness = mmToDot(CImageLineWidthSpinner.Value);
                    }
                    else if (UseCustomTemplate && subDrawMode == SUB_DRAW_MODE.STROKE)
                    {
                        currentEllipse.SType = TE_LineTypeCombo.SelectedIndex;
                        currentEllipse.Stroke = new SolidColorBrush(CmykStringToColor(sel_stroke_color_str));
                        currentEllipse.StrokeThickness = mmToDot(TE_LineWidthSpinner.Value);
                    }
                    // Stroke, fill, naming, layering and page-data color are handled exactly as
                    // for boxes, using the ellipse counter.
                    currentEllipse.StrokeColor = sel_stroke_color_str;

                    SetLineDashArray(currentEllipse, CImageLineTypeCombo.SelectedIndex);
                    if (TemplateEditMode)
                        SetFillType(currentEllipse, CBoxFillCombo.SelectedIndex, GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex));
                    else if (UseCustomTemplate && subDrawMode == SUB_DRAW_MODE.FILL)
                        SetFillType(currentEllipse, 1, GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex));

                    currentEllipse.Name = CIRCLE_NAME_PREFIX + (++ellipseMaxNum).ToString();

                    int zi = GetLayerOnMousePos(np);
                    if (zi != -1 && zi > LAYER_DESIGN_PARTS)
                        Panel.SetZIndex(currentEllipse, zi);
                    else
                        Panel.SetZIndex(currentEllipse, LAYER_DESIGN_PARTS);

                    canvas1.Children.Add(currentEllipse);
                    canvas1.CaptureMouse();
                    if (UseCustomTemplate)
                    {
                        PageData pageData1 = PageDatas.GetPageData(CurrentPageIdx);
                        if (subDrawMode == SUB_DRAW_MODE.FILL)
                            pageData1.SetItemColor(currentEllipse.Name, GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex));
                        else
                            pageData1.SetItemColor(currentEllipse.Name, sel_stroke_color_str);
                    }

                    currentEllipse.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

                    SetGuideMessage(
                        $"横={DotToMM(np.X).ToString("F2")}mm, 縦={DotToMM(np.Y).ToString("F2")}mm, 幅={DotToMM(currentEllipse.Width).ToString("F2")}mm, 高さ={DotToMM(currentEllipse.Height).ToString("F2")}mm",
                        e, currentEllipse);
					TouchTemplateFlag = true;
				}

				Point pos = np;
				double left = Math.Min(pos.X, startPoint.X);
				double top = Math.Min(pos.Y, startPoint.Y);
				double meWc = Math.Max(pos.X, startPoint.X) - left;
				double meHc = Math.Max(pos.Y, startPoint.Y) - top;

				Canvas.SetTop(currentEllipse, top);
				Canvas.SetLeft(currentEllipse, left);
				// Ellipse width and height are applied with no paper clamping.
				currentEllipse.Width = meWc;
				currentEllipse.Height = meHc;
				// Shift makes a circle whose diameter is the smaller of the two drag extents.
				if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
					currentEllipse.Height = currentEllipse.Width = Math.Min(meWc, meHc);
				currentEllipse.UpdateToolTip();
				currentEllipse.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
				SetGuideMessage(
					$"横={DotToMM(left).ToString("F2")}mm, 縦={DotToMM(top).ToString("F2")}mm, 幅={DotToMM(currentEllipse.Width).ToString("F2")}mm, 高さ={DotToMM(currentEllipse.Height).ToString("F2")}mm",
					e, currentEllipse);
			}

			// イラスト画像を引く
			if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_ILLUST)
			{
				var image_p1 = new Point(np.X, np.Y);
				var ret_snap = CheckAndAdjustPos4SnapToGuide(ref image_p1);

				if (ret_snap)
				{
					if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
						np.Y = image_p1.Y;
					if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
						np.X = image_p1.X;
				}

				// An illustration is created at 10 by 10 on the fixed LAYER_BACK_ILLUST1 layer,
				// whatever layer is under the pointer. The same move then runs the resize code.
				if (currentIllust == null)
				{
					currentIllust = new ImageRect();
					currentIllust.ImageType = ImageRect.ImageTypes.Illust;

					startPoint = np;
					Canvas.SetTop(currentIllust, np.Y);
					Canvas.SetLeft(currentIllust, np.X);
					currentIllust.Width = 10;
					currentIllust.Height = 10;
					// Illustrations use IllustBoxMaxNum, incremented before use like the other
					// counters.
					currentIllust.Name = ILLUST_NAME_PREFIX + (++IllustBoxMaxNum).ToString();
					currentIllust.myParent = this;
					currentIllust.Frame.toolbarBD = this;

					Panel.SetZIndex(currentIllust, LAYER_BACK_ILLUST1);
					canvas1.Children.Add(currentIllust);

					currentIllust.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

					SetGuideMessage(
						$"横={DotToMM(np.X).ToString("F2")}mm, 縦={DotToMM(np.Y).ToString("F2")}mm, 幅={DotToMM(currentIllust.Width).ToString("F2")}mm, 高さ={DotToMM(currentIllust.Height).ToString("F2")}mm",
						e, currentIllust);
					TouchTemplateFlag = true;
				}
				Point pos = np;
				double left = Math.Min(pos.X, startPoint.X);
				double top = Math.Min(pos.Y, startPoint.Y);
				double meWc = Math.Max(pos.X, startPoint.X) - left;
				double meHc = Math.Max(pos.Y, startPoint.Y) - top;

				Canvas.SetLeft(currentIllust, left);
				Canvas.SetTop(currentIllust, top);
				// Neither side can go below 10. For example, a drag 4 wide and 25 high gives 10 by
				// 25.
				currentIllust.Width = meWc < 10 ? 10 : meWc;
				currentIllust.Height = meHc < 10 ? 10 : meHc;

				// 色の置き換え
				currentIllust.SetOwnDummyColor();

				currentIllust.UpdateToolTip();
				currentIllust.InvalidateVisual();
				currentIllust.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
				SetGuideMessage(
					$"横={DotToMM(left).ToString("F2")}mm, 縦={DotToMM(top).ToString("F2")}mm, 幅={DotToMM(currentIllust.Width).ToString("F2")}mm, 高さ={DotToMM(currentIllust.Height).ToString("F2")}mm",
					e, currentIllust);

			}

			// 写真画像を引く
			if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_IMAGE_AREA)
			{
				var image_p1 = new Point(np.X, np.Y);
				var ret_snap = CheckAndAdjustPos4SnapToGuide(ref image_p1);

				if (ret_snap)
				{
					if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
						np.Y = image_p1.Y;
					if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
						np.X = image_p1.X;
				}

				GeometryGroup geometryGroup = null;
				if (currentImage == null)
				{
					// A photo area whose start point is rejected on either axis shows a warning
					// and is not created.
					if (IsIntersectOutOfPaper(null, true, ref num2, np.X) || IsIntersectOutOfPaper(null, false, ref num2, 0, np.Y))
					{
						MessageBox2.ShowOK("注意領域内または用紙外にイメージを配置することはできません。", "イメージの配置不可", "確認(_O)",
						MessageBoxImage.Warning);
						return;
					}

					currentImage = new ImageRect();

					startPoint = np;
					Canvas.SetTop(currentImage, np.Y);
					Canvas.SetLeft(currentImage, np.X);
					currentImage.Width = 10;
					currentImage.Height = 10;
					geometryGroup = new GeometryGroup();
					geometryGroup.Children.Add(new RectangleGeometry(new Rect(
						e.GetPosition(canvas1).X,
						e.GetPosition(canvas1).Y,
						1,
						1)));
					currentImage.Frame.toolbarBD = this;
					// When CImageLineStroke is not checked, the frame becomes a Box shape with the
					// selected line type.
					if (CImageLineStroke.IsChecked != true)
					{
						currentImage.Frame.Type = MShape.ShapeType.Box;
						currentImage.Frame.SType = CImageLineTypeCombo.SelectedIndex;
						currentImage.Frame.Stroke = null;
					}
					currentImage.AllowDrop = true;
					currentImage.myParent = this;
					currentImage.Frame.Stroke = null;
					currentImage.Frame.StrokeColor = "100,0,0,0";

					currentImage.Name = IMAGE_NAME_PREFIX + (++imageMaxNum).ToString();

					// Photo areas accept a layer equal to LAYER_DESIGN_PARTS, where shapes need a
					// higher one. Otherwise they fall back to LAYER_BACK_ILLUST2.
					int zi = GetLayerOnMousePos(np);
					if (zi != -1 && zi >= LAYER_DESIGN_PARTS)
						Panel.SetZIndex(currentImage, zi);
					else
						Panel.SetZIndex(currentImage, LAYER_BACK_ILLUST2);
					canvas1.Children.Add(currentImage);
					canvas1.CaptureMouse();

					currentImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

					SetGuideMessage(
						$"横={DotToMM(np.X).ToString("F2")}mm, 縦={DotToMM(np.Y).ToString("F2")}mm, 幅={DotToMM(currentImage.Width).ToString("F2")}mm, 高さ={DotToMM(currentImage.Height).ToString("F2")}mm",
						e, currentImage);
					TouchTemplateFlag = true;
					// As with lines and boxes, the creating move ends here and resizing starts on
					// the next move.
					return;
				}
				Point pos = np;
				double left = Math.Min(pos.X, startPoint.X);
				double top = Math.Min(pos.Y, startPoint.Y);
				double meWc = Math.Max(pos.X, startPoint.X) - left;
				double meHc = Math.Max(pos.Y, startPoint.Y) - top;
				// Left, top, width and height are each accepted on their own. A rejected value
				// keeps its previous setting. Width and height are tested at their far edge, using
				// the 10 minimum.
				if (!IsIntersectOutOfPaper(null, true, ref num2, left)) Canvas.SetLeft(currentImage, left);
				if (!IsIntersectOutOfPaper(null, false, ref num2, 0, top)) Canvas.SetTop(currentImage, top);

				if (!IsIntersectOutOfPaper(null, true, ref num2, 0, 0, left + (meWc < 10 ? 10 : meWc))) currentImage.Width = meWc < 10 ? 10 : meWc;
				if (!IsIntersectOutOfPaper(null, false, ref num2, 0, 0, 0, top + (meHc < 10 ? 10 : meHc))) currentImage.Height = meHc < 10 ? 10 : meHc;

				// The frame sits at the image's origin and always takes the dragged size, even
				// when the image's own width or height was rejected.
				Canvas.SetLeft(currentImage.Frame, 0);
				Canvas.SetTop(currentImage.Frame, 0);
				currentImage.Frame.Width = meWc < 10 ? 10 : meWc;
				currentImage.Frame.Height = meHc < 10 ? 10 : meHc;

				currentImage.UpdateToolTip();

				// 色の置き換え
				currentImage.SetOwnDummyColor();

				currentImage.InvalidateVisual();
				currentImage.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
				SetGuideMessage(
						$"横={DotToMM(left).ToString("F2")}mm, 縦={DotToMM(top).ToString("F2")}mm, 幅={DotToMM(currentImage.Width).ToString("F2")}mm, 高さ={DotToMM(currentImage.Height).ToString("F2")}mm",
						e, currentImage);
			}

			// ズーム領域を決める
			if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.SET_ZOOM_RANGE)
            {
                // The rubber rectangle belongs to the sending canvas: CanvasArea2 uses
                // RubberRect2, CanvasArea1R uses RubberRect1R, and any other canvas uses
                // RubberRect.
                Rectangle workRect = RubberRect;
                if (sender == CanvasArea2)
                    workRect = RubberRect2;
                else if (sender == CanvasArea1R)
                    workRect = RubberRect1R;

                // A collapsed rectangle means no zoom drag is in progress, so this move starts
                // one.
                if (workRect.Visibility == Visibility.Collapsed)
                {
                    startPoint = np;
                    Canvas.SetTop(workRect, np.Y);
                    Canvas.SetLeft(workRect, np.X);
                    workRect.Width = 0;
                    workRect.Height = 0;
                    DoubleCollection dc = new DoubleCollection();
                    // The dash lengths and thickness are divided by zoomRatio so they keep their
                    // on-screen size. At zoomRatio 2 the dashes become 1.5 and 1 and the thickness
                    // becomes 0.5.
                    dc.Add(3 / zoomRatio);
                    dc.Add(2 / zoomRatio);
                    workRect.StrokeDashArray = dc;
                    workRect.Stroke = Brushes.Cyan;
                    workRect.StrokeThickness = 1 / zoomRatio;
                    workRect.Visibility = Visibility.Visible;
                    canvas1.CaptureMouse();
                    workRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

                    return;
                }
                Point pos = np;
                double left = Math.Min(pos.X, startPoint.X);
                double top = Math.Min(pos.Y, startPoint.Y);
                double meWc = Math.Max(pos.X, startPoint.X) - left;
                double meHc = Math.Max(pos.Y, startPoint.Y) - top;

                Canvas.SetTop(workRect, top);
                Canvas.SetLeft(workRect, left);
                workRect.Width = meWc;
                workRect.Height = meHc;
                workRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                // A zoom drag returns here, so the selection, text and handle branches below never
                // see it.
                return;
            }



            // Only whether any selected item lies under the pointer matters here; the loop stops
            // at the first match.
            bool selItemMouseOverOK = false;
            if (selectedList.Count > 0)
            {
                for (int i = 0; i < selectedList.Count; i++)
                {
                    if (MousePosIsInItem(selectedList[i], e))
                    {
                        Debug.WriteLine("MousePosIsInItem=[" + selectedList[i].GetType().ToString() + "]");
                        selItemMouseOverOK = true;
                        break;
                    }
                }
            }

            // T_Photoの場合のオブジェクト範囲指定
            if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_OBJ_SELECT 
                && UseCustomTemplate && this.SelectedGuideLine == null && selItemMouseOverOK == false)
            {
                // With a custom template in select mode, a rubber-band selection starts only when
                // no guide line is selected and the pointer is not over a selected item. Pressing
                // on a selected item therefore does not start a band.
                if (RubberRect.Visibility == Visibility.Collapsed)
                {
                    startPoint = np;
                    Canvas.SetTop(RubberRect, np.Y);
                    Canvas.SetLeft(RubberRect, np.X);
                    RubberRect.Width = 0;
                    RubberRect.Height = 0;
                    DoubleCollection dc = new DoubleCollection();
                    dc.Add(2 / zoomRatio);
                    dc.Add(1 / zoomRatio);
                    RubberRect.StrokeDashArray = dc;
                    RubberRect.Stroke = Brushes.Blue;
                    // This band's thickness stays at 1 and is not scaled by zoomRatio, unlike the
                    // zoom rectangle.
                    RubberRect.StrokeThickness = 1;
                    RubberRect.Visibility = Visibility.Visible;
                    canvas1.CaptureMouse();
                    RubberRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    return;
                }
                Point pos = np;
                double left = Math.Min(pos.X, startPoint.X);
                double top = Math.Min(pos.Y, startPoint.Y);
                double meWc = Math.Max(pos.X, startPoint.X) - left;
                double meHc = Math.Max(pos.Y, startPoint.Y) - top;

                Canvas.SetTop(RubberRect, top);
                Canvas.SetLeft(RubberRect, left);
                RubberRect.Width = meWc;
                RubberRect.Height = meHc;
                RubberRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            }

            // テキスト配置モードの場合
            if (e.LeftButton == MouseButtonState.Pressed && drawMode == DRAW_MODE.DRAW_TEXT_AREA)
            {
                // ガイド補正した場合
                var text_p1 = new Point(np.X, np.Y);
                // The text-area pointer is snapped with the same SnapType rules before the band is
                // started or resized.
                var ret_snap = CheckAndAdjustPos4SnapToGuide(ref text_p1);

                if (ret_snap)
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        np.Y = text_p1.Y;
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        np.X = text_p1.X;
                }


                if (RubberRect.Visibility == Visibility.Collapsed)
                {
                    if (UseCustomTemplate)
                    {
                        // The band size is set to zero before the caution-area check. A rejected
                        // start then returns with the band still collapsed.
                        RubberRect.Width = RubberRect.Height = 0;
                        if (IsIntersectAttentionArea(null, true, ref num2, np.X) || IsIntersectAttentionArea(null, false, ref num2, 0, np.Y))
                        {
                            MessageBox2.ShowOK("注意領域内または用紙外にテキストを配置することはできません。", "テキスト配置不可", "確認(_O)",
                            MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // Outside custom templates the start point is not checked, and the band starts
                    // wherever the pointer is.
                    startPoint = np;
                    Canvas.SetTop(RubberRect, np.Y);
                    Canvas.SetLeft(RubberRect, np.X);
                    RubberRect.Width = 0;
                    RubberRect.Height = 0;
                    DoubleCollection dc = new DoubleCollection();
                    dc.Add(2 / zoomRatio);
                    dc.Add(1 / zoomRatio);
                    RubberRect.StrokeDashArray = dc;
                    RubberRect.Stroke = Brushes.Black;
                    RubberRect.StrokeThickness = 1;
                    RubberRect.Visibility = Visibility.Visible;
                    canvas1.CaptureMouse();
                    RubberRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    return;
                }

                Point pos = np;
                double left = Math.Min(pos.X, startPoint.X);
                double top = Math.Min(pos.Y, startPoint.Y);
                double meWc = Math.Max(pos.X, startPoint.X) - left;
                double meHc = Math.Max(pos.Y, startPoint.Y) - top;

                // Each edge is kept where it was when it would enter the caution area. Width and
                // height are tested by their far edge.
                if (!IsIntersectAttentionArea(null, false, ref num2, 0, top)) Canvas.SetTop(RubberRect, top);
                if (!IsIntersectAttentionArea(null, true, ref num2, left)) Canvas.SetLeft(RubberRect, left);
                if (!IsIntersectAttentionArea(null, true, ref num2, 0, 0, meWc)) RubberRect.Width = meWc;
                if (!IsIntersectAttentionArea(null, false, ref num2, 0, 0, 0, meHc)) RubberRect.Height = meHc;
                RubberRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);

                // The message shows the computed left and top, even when an edge was held back,
                // along with the band's actual width and height.
                SetGuideMessage(
                    $"横={DotToMM(left).ToString("F2")}mm, 縦={DotToMM(top).ToString("F2")}mm, 幅={DotToMM(RubberRect.Width).ToString("F2")}mm, 高さ={DotToMM(RubberRect.Height).ToString("F2")}mm",
                    e, RubberRect);
            }

            // ハンドルのコントロールポイントを動かす
            if (e.LeftButton == MouseButtonState.Pressed &&
                drawMode == DRAW_MODE.DRAW_HANDLE_OP && selectedHandle != null)
            {
                // Handle dragging runs only while a handle is selected in handle-operation mode.
                // moveHandlePos does the work.
                moveHandlePos(e, selectedHandle);
            }
          }
          catch (Exception ex)
          {
              // The method name is passed so the message says which handler failed. The event is
              // not marked handled here.
              DispExceptionMessage(ex, null, "CanvasArea_MouseMove", "");
          }

        }
    }
}
