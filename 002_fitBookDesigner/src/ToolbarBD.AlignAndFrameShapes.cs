/*
 * Toolbar handlers that move the selected elements so that they line up with the page or with the
 * margin rectangle, plus builders that draw the frame design in CMYK-derived colours on a page
 * canvas. Each alignment handler follows the same sequence: check the selection, snapshot it for
 * undo, shift each element by one axis, redraw the handles, then record the result for undo.
 * CreateFrameDesignShape is the entry point for frames: it picks a target canvas and page index,
 * then dispatches by frame type to helper builders. Those builders add rectangles or
 * rounded-corner paths to the canvas at the frame-design Z layer, named from FRAME_DESIGN_PREFIX.
 * All frame geometry is worked out in millimetres from the paper size and bleed fields and
 * converted with mmToDot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using C1.WPF.Toolbar;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// Centres every selected element horizontally, either on the page or on the margin
        /// rectangle. Each element is measured and shifted on its own against the same vertical
        /// centre line, not against the bounds of the whole selection.
        /// </summary>
        private void AlignHorzCenter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty selection is a no-op, so no undo entry is created for it.
                if (selectedList.Count == 0) return;
                // When aligning to the margins, the reference comes from MarginRect's canvas
                // position and size, so the handler stops if IsNotExistMarginRect reports there is
                // none. IsChecked is a nullable bool, so a null state counts as unchecked, which
                // means margin mode.
                if (AlignWholePage.IsChecked != true && IsNotExistMarginRect()) return;

                // ◆元に戻す情報作成：一括での座標情報(X,Y座標)更新
                this.AddUndoDatasForUpdation(GetSelectionListToFrameworkArray());

                // Locals are declared outside the loop and reassigned for each selected element.
                FrameworkElement w;
                Rect r;
                double left;
                double left2;
                // Each iteration moves only along X; the Y offset passed is always 0.
                for (int i = 0; i < selectedList.Count; i++)
                {
                    // The cast assumes every item in selectedList is a FrameworkElement; any other
                    // item throws, and the catch below reports it.
                    w = (FrameworkElement)selectedList[i];
                    // r is the element's bounds as returned by GetElementToRectBounds; only its
                    // Left and Width are used here.
                    r = GetElementToRectBounds(w);

                    // The page's horizontal centre. For a canvas 600 wide this is 300.
                    left = CanvasAreaX.Width / 2d;
                    // The element's own centre. For Left 100 and Width 50 this is 125.
                    left2 = r.Left + r.Width / 2d;

                    // The offset passed is the element centre minus the target centre. With the
                    // page this gives 125 - 300 = -175. With a MarginRect at left 40 and width
                    // 520, the target is 40 + 260 = 300, so the result is the same.
                    if (AlignWholePage.IsChecked == true)
                        MoveItemCommonSub(selectedList[i], left2 - left, 0d, true);
                    else
                        MoveItemCommonSub(selectedList[i], left2 - (Canvas.GetLeft(MarginRect) + MarginRect.Width / 2d), 0d, true);
                }
                // Redrawn once, after every element has moved, rather than once per element.
                ReDrawHandleChip();

                // ◆元に戻す情報作成：[元に戻す]情報リストに、[やり直し]情報を登録
                this.SetCurrentDataToUndoDatas(selectedList.ToArray());
            }
            catch (Exception ex)
            {
                // Any exception is reported through DispExceptionMessage with this handler's name,
                // and the click ends without rethrowing.
                DispExceptionMessage(ex, null, "AlignHorzCenter_Click", "");
            }
        }

        /// <summary>
        /// Aligns the right edge of every selected element to the page's right edge, or to the
        /// margin rectangle's right edge, shifting along X only.
        /// </summary>
        private void AlignHorzRight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same guards as the horizontal centring handler: nothing selected, or margin mode
                // without a margin rectangle, means no change.
                if (selectedList.Count == 0) return;
                if (AlignWholePage.IsChecked != true && IsNotExistMarginRect()) return;

                // ◆元に戻す情報作成：一括での座標情報(X,Y座標)更新
                this.AddUndoDatasForUpdation(GetSelectionListToFrameworkArray());

                // Working variables that are reassigned for each selected element.
                FrameworkElement w;
                Rect r;
                double right;
                // Every element is offset independently against the same right-hand reference
                // line.
                for (int i = 0; i < selectedList.Count; i++)
                {
                    // Cast to FrameworkElement so its bounds can be read.
                    w = (FrameworkElement)selectedList[i];
                    // Bounds of the current element; Left plus Width gives its right edge.
                    r = GetElementToRectBounds(w);

                    // For Left 100 and Width 50 the right edge is 150.
                    right = r.Left + r.Width;
                    // The offset is the element's right edge minus the target edge. Against a page
                    // 600 wide this is 150 - 600 = -450. Against a MarginRect at left 40 and width
                    // 520 it is 150 - 560 = -410.
                    if (AlignWholePage.IsChecked == true)
                        MoveItemCommonSub(selectedList[i], right - CanvasAreaX.Width, 0d, true);
                    else
                        MoveItemCommonSub(selectedList[i], right - (Canvas.GetLeft(MarginRect) + MarginRect.Width), 0d, true);
                }
                // Handles are redrawn after the whole loop has finished.
                ReDrawHandleChip();

                // ◆元に戻す情報作成：[元に戻す]情報リストに、[やり直し]情報を登録
                this.SetCurrentDataToUndoDatas(selectedList.ToArray());
            }
            catch (Exception ex)
            {
                // Failures are reported under this handler's name and are not rethrown.
                DispExceptionMessage(ex, null, "AlignHorzRight_Click", "");
            }
        }

        /// <summary>
        /// Aligns the top edge of every selected element to the page top or to the margin
        /// rectangle's top, shifting along Y only.
        /// </summary>
        private void AlignVertTop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same early exits as the other alignment handlers.
                if (selectedList.Count == 0) return;
                if (AlignWholePage.IsChecked != true && IsNotExistMarginRect()) return;

                // ◆元に戻す情報作成：一括での座標情報(X,Y座標)更新
                this.AddUndoDatasForUpdation(GetSelectionListToFrameworkArray());

                // Working variables that are reassigned for each selected element.
                FrameworkElement w;
                Rect r;
                // The X offset is always 0, so elements keep their horizontal positions.
                for (int i = 0; i < selectedList.Count; i++)
                {
                    // The cast relies on each selected item being a FrameworkElement.
                    w = (FrameworkElement)selectedList[i];
                    // Only r.Top is used from the bounds here.
                    r = GetElementToRectBounds(w);
                    // The page top is 0, so the offset is just the element's top, for example 80.
                    // Against a MarginRect whose top is 30, the offset is 80 - 30 = 50.
                    if (AlignWholePage.IsChecked == true)
                        MoveItemCommonSub(selectedList[i], 0d, r.Top, true);
                    else
                        MoveItemCommonSub(selectedList[i], 0d, r.Top - Canvas.GetTop(MarginRect), true);
                }
                // Selection handles are refreshed once the moves are done.
                ReDrawHandleChip();

                // ◆元に戻す情報作成：[元に戻す]情報リストに、[やり直し]情報を登録
                this.SetCurrentDataToUndoDatas(selectedList.ToArray());
            }
            catch (Exception ex)
            {
                // Exceptions are shown with this handler's name and then swallowed.
                DispExceptionMessage(ex, null, "AlignVertTop_Click", "");
            }
        }

        /// <summary>
        /// Centres every selected element vertically on the page or on the margin rectangle. It
        /// mirrors the horizontal centring handler, using Top and Height.
        /// </summary>
        private void AlignVertCenter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is done for an empty selection.
                if (selectedList.Count == 0) return;
                // In margin mode the handler needs MarginRect, because its top and height define
                // the target centre.
                if (AlignWholePage.IsChecked != true && IsNotExistMarginRect()) return;

                // ◆元に戻す情報作成：一括での座標情報(X,Y座標)更新
                this.AddUndoDatasForUpdation(GetSelectionListToFrameworkArray());

                // Working variables that are reassigned for each selected element.
                FrameworkElement w;
                Rect r;
                double top;
                double top2;
                // Each element is shifted along Y only, against the same horizontal centre line.
                for (int i = 0; i < selectedList.Count; i++)
                {
                    // The cast assumes each selected item is a FrameworkElement.
                    w = (FrameworkElement)selectedList[i];
                    // The vertical centre is read from these bounds.
                    r = GetElementToRectBounds(w);
                    // The page's vertical centre. For a canvas 800 high this is 400.
                    top = CanvasAreaX.Height / 2d;
                    // The element's centre. For Top 80 and Height 40 this is 100.
                    top2 = r.Top + r.Height / 2d;
                    // The offset is the element centre minus the target centre. With the page this
                    // gives 100 - 400 = -300. With a MarginRect at top 30 and height 740, the
                    // target is 30 + 370 = 400.
                    if (AlignWholePage.IsChecked == true)
                        MoveItemCommonSub(selectedList[i], 0d, top2 - top, true);
                    else
                        MoveItemCommonSub(selectedList[i], 0d, top2 - (Canvas.GetTop(MarginRect) + MarginRect.Height / 2d), true);
                }
                // Redrawn once after all selected elements have been shifted.
                ReDrawHandleChip();

                // ◆元に戻す情報作成：[元に戻す]情報リストに、[やり直し]情報を登録
                this.SetCurrentDataToUndoDatas(selectedList.ToArray());
            }
            catch (Exception ex)
            {
                // Errors are reported with this method's name and not propagated.
                DispExceptionMessage(ex, null, "AlignVertCenter_Click", "");
            }
        }

        /// <summary>
        /// Aligns the bottom edge of every selected element to the page bottom or to the margin
        /// rectangle's bottom, shifting along Y only.
        /// </summary>
        private void AlignVertBottom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same guard order as the other handlers: the selection is checked first, then the
                // margin rectangle.
                if (selectedList.Count == 0) return;
                if (AlignWholePage.IsChecked != true && IsNotExistMarginRect()) return;

                // ◆元に戻す情報作成：一括での座標情報(X,Y座標)更新
                this.AddUndoDatasForUpdation(GetSelectionListToFrameworkArray());

                // Working variables that are reassigned for each selected element.
                FrameworkElement w;
                Rect r;
                double bottom;
                // Each element is offset against the same bottom reference line.
                for (int i = 0; i < selectedList.Count; i++)
                {
                    // The cast relies on the item being a FrameworkElement.
                    w = (FrameworkElement)selectedList[i];
                    // Top plus Height of these bounds gives the element's bottom edge.
                    r = GetElementToRectBounds(w);

                    // For Top 80 and Height 40 the bottom edge is 120.
                    bottom = r.Top + r.Height;
                    // The offset is the element's bottom minus the target bottom. Against a page
                    // 800 high this is 120 - 800 = -680. Against a MarginRect at top 30 and height
                    // 740 it is 120 - 770 = -650.
                    if (AlignWholePage.IsChecked == true)
                        MoveItemCommonSub(selectedList[i], 0d, bottom - CanvasAreaX.Height, true);
                    else
                        MoveItemCommonSub(selectedList[i], 0d, bottom - (Canvas.GetTop(MarginRect) + MarginRect.Height), true);
                }
                // Handles are redrawn after the whole loop.
                ReDrawHandleChip();

                // ◆元に戻す情報作成：[元に戻す]情報リストに、[やり直し]情報を登録
                this.SetCurrentDataToUndoDatas(selectedList.ToArray());
            }
            catch (Exception ex)
            {
                // Failures end up in DispExceptionMessage under this handler's name.
                DispExceptionMessage(ex, null, "AlignVertBottom_Click", "");
            }
        }

        #region 枠デザインメソッド

        /// <summary>
        /// 適用範囲取得
        /// </summary>
        /// <returns></returns>
        private ApplyRanges GetApplyRangeTypeForFrameDesign()
        {
            // Defaults to One, so One is returned when none of the three range toggles is checked.
            ApplyRanges range = ApplyRanges.One;
            // The toggles are tested in order, and the first checked one decides the range.
            if (ApplyFrameRang1.IsChecked == true)
                range = ApplyRanges.One;
            else if (ApplyFrameRange2.IsChecked == true)
                range = ApplyRanges.ForSpreadPages;
            else if (ApplyFrameRange3.IsChecked == true)
                range = ApplyRanges.ForAllPages;
            // Exactly one of One, ForSpreadPages or ForAllPages is returned.
            return range;
        }

        /// <summary>
        /// 枠デザインの色が変わった際のイベント
        /// </summary>
        /// <param name="obj">変更後の色</param>
        private void FrameFillColor_SelectedColorChanged(Color obj)
        {
            // Falls back to FramePattern1 when no pattern toggle is checked.
            C1ToolbarToggleButton btn = FramePattern1;
            // The first checked pattern button, in order 1 to 5, is the one re-applied.
            if (FramePattern1.IsChecked == true)
                btn = FramePattern1;
            else if (FramePattern2.IsChecked == true)
                btn = FramePattern2;
            else if (FramePattern3.IsChecked == true)
                btn = FramePattern3;
            else if (FramePattern4.IsChecked == true)
                btn = FramePattern4;
            else if (FramePattern5.IsChecked == true)
                btn = FramePattern5;
            // ChangeFrameDesign_Click is called directly with the chosen button as sender and null
            // event args, so that handler must accept a null RoutedEventArgs.
            ChangeFrameDesign_Click(btn, null); // ボタンか押されたことにする
        }

        /// <summary>
        /// 枠デザインShape作成
        /// </summary>
        /// <param name="page"></param>
        /// <param name="location"></param>
        /// <param name="strCmyk"></param>
        /// <param name="PageIndex"></param>
        public void CreateFrameDesignShape(PageData page, PageData.FrameTypes location, string strCmyk, int PageIndex)
        {
            // Passing a null canvas makes the main overload draw on CanvasAreaX.
            CreateFrameDesignShape(page, location, strCmyk, null, PageIndex);
        }


        /// <summary>
        /// 枠デザインShape作成
        /// </summary>
        /// <param name="location">枠デザインの位置情報：0左,1上,2開(電算),3コの字,ほか</param>
        /// <param name="strCmyk">CMYK文字列（外枠のShape.Fill用）</param>
        public void CreateFrameDesignShape(PageData page, PageData.FrameTypes location, String strCmyk, Canvas canvas, int PageIndex)
        {
            // CanvasAreaX is the target unless the caller supplies another canvas.
            Canvas TargetCanvas = CanvasAreaX;
            if (canvas != null) TargetCanvas = canvas;

            // An empty page gets no frame. A null page gets past this check, but the frame-type
            // branches below still read page members.
            if (page != null && page.IsEmptyPage) return;
            // A PageIndex of -1 means the current page. The resulting index drives every odd/even
            // side decision below.
            int Paging = CurrentPageIdx;
            if (PageIndex != -1) Paging = PageIndex;

            // The CMYK string is converted once into a WPF Color for the brushes. The string
            // itself is also stored on shapes through FillColor and StrokeColor.
            Color cmyk = CmykStringToColor(strCmyk);
            // This box is only used by the AROUND and rounded USHAPED paths. Other cases build
            // their own shapes, so there it is never added to a canvas.
            MShape FrameBox = new MShape();
            MShape FrameBox2 = null;
            FrameBox.Type = MShape.ShapeType.Box;
            FrameBox.Stroke = null;
            FrameBox.FillColor = strCmyk;
            FrameBox.Fill = new SolidColorBrush(cmyk);
            // The origin is the trim corner, so the frame starts one outer bleed to the left and
            // one top bleed above it. For PaperOuter 3 and PaperTop 3, the values are -mmToDot(3)
            // and -mmToDot(3).
            double X1 = -mmToDot(PaperOuter);
            double Y1 = -mmToDot(PaperTop);

            // location値に応じて描画する場所を変更
            switch (location)
            {
                // A single top bar, named with index 1.
                case PageData.FrameTypes.HEADER:
                    // 上の枠デザイン
                    CreateFrameDesignForTop(X1, Y1, cmyk, 1, TargetCanvas, strCmyk, page);
                    // No side number is assigned for a header frame.
                    break;
                // A single bottom bar, named with index 1. The bottom bar computes its own Y and
                // ignores Y1.
                case PageData.FrameTypes.FOOTER:
                    // 下の枠デザイン
                    CreateFrameDesignForBottom(X1, Y1, cmyk, 1, TargetCanvas, strCmyk, page);
                    // The footer case likewise leaves FrameSideNum untouched.
                    break;
                // A single vertical bar on the page's outer side. The helper picks left or right
                // from Paging.
                case PageData.FrameTypes.OUTER:
                    // 外側の枠デザイン
                    CreateFrameDesignForOuter(X1, Y1, cmyk, 1, TargetCanvas, strCmyk, Paging, page);

                    // 左右開き判定（仮）
                    if (page.FrameSideNum != -1)
                    {
                        // A FrameSideNum of -1 is kept as it is. Otherwise, outside spread view or
                        // without reversed direction, even pages get 1 and odd pages get 2; for
                        // example, page 4 gives 1. In spread view with reversed direction this
                        // flips, so odd pages get 1. The final else is never reached, because the
                        // two conditions cover every case.
                        if (!ViewSpreadTwoPage || !PageThumbOpositeDir)
                            page.FrameSideNum = (Paging % 2 == 0 ? 1 : 2);
                        else if (ViewSpreadTwoPage && PageThumbOpositeDir)
                            page.FrameSideNum = (Paging % 2 == 1 ? 1 : 2);
                        else
                            page.FrameSideNum = 1;
                    }
                    // End of the OUTER case.
                    break;
                // Rounded corners use a path: the Around builder for a spread page, the U-shape
                // builder otherwise. Square corners are built from three rectangles with indices
                // 1, 2 and 3, so their names stay distinct.
                case PageData.FrameTypes.USHAPED:
                    // コの字の枠デザイン
                    if (page.FrameIsRoundCorner)
                    {
                        // For a spread page the frame spans both halves, so the Around builder
                        // draws it.
                        if (page.SpreadTwoPage)
                            CreateFrameDesignForAround(FrameBox, FrameBox2, X1, Y1, strCmyk, TargetCanvas, page, cmyk);
                        else
                            CreateFrameDesignForUShape(X1, Y1, cmyk, 1, TargetCanvas, strCmyk, Paging, page);
                    }
                    else
                    {
                        // 外側の枠デザイン
                        CreateFrameDesignForOuter(X1, Y1, cmyk, 1, TargetCanvas, strCmyk, Paging, page);
                        // 上の枠デザイン
                        CreateFrameDesignForTop(X1, Y1, cmyk, 2, TargetCanvas, strCmyk, page);
                        // 下の枠デザイン
                        CreateFrameDesignForBottom(X1, Y1, cmyk, 3, TargetCanvas, strCmyk, page);
                    }

                    // 左右開き判定（仮）
                    if (page.FrameSideNum != -1)
                        page.FrameSideNum = (Paging % 2 == 0 ? 1 : 2);
                    // Unlike the OUTER case, this side number uses parity only and ignores spread
                    // view and direction. The page is updated here after the shapes are drawn.
                    break;

                // In spread view a single page is framed with four rectangles: outer, top, bottom
                // and the centre strip, with indices 1 to 4. The Around builder is called when
                // corners are rounded, when spread view is off, or when the page is a spread. It
                // then adds a stroked box, a rounded path, or both.
                case PageData.FrameTypes.AROUND:

                    // Only in spread view with a non-spread page: the frame is built from separate
                    // bars, because each half of the spread is framed on its own canvas.
                    if (ViewSpreadTwoPage && page.SpreadTwoPage == false)
                    {
                        // 外側の枠デザイン
                        CreateFrameDesignForOuter(X1, Y1, cmyk, 1, TargetCanvas, strCmyk, Paging, page);
                        // 上の枠デザイン
                        CreateFrameDesignForTop(X1, Y1, cmyk, 2, TargetCanvas, strCmyk, page);
                        // 下の枠デザイン
                        CreateFrameDesignForBottom(X1, Y1, cmyk, 3, TargetCanvas, strCmyk, page);
                        // 小口枠デザイン
                        CreateFrameDesignForCenter(X1, Y1, cmyk, 4, TargetCanvas, strCmyk, Paging);
                    }

                    // Around枠デザイン
                    if (!(!page.FrameIsRoundCorner && ViewSpreadTwoPage) || page.SpreadTwoPage)
                    {
                        // The condition reduces to FrameIsRoundCorner or not ViewSpreadTwoPage or
                        // SpreadTwoPage. So in spread view, a square-cornered single page gets
                        // only the rectangles above.
                        CreateFrameDesignForAround(FrameBox, FrameBox2, X1, Y1, strCmyk, TargetCanvas, page, cmyk);
                    }

                    // AROUND leaves FrameSideNum unchanged. Frame types not listed in the switch
                    // draw nothing.
                    break;
            }
        }

        /// <summary>
        /// Around枠デザイン
        /// </summary>
        /// <param name="FrameBox"></param>
        /// <param name="FrameBox2"></param>
        /// <param name="X1"></param>
        /// <param name="Y1"></param>
        /// <param name="strCmyk"></param>
        /// <param name="TargetCanvas"></param>
        /// <param name="page"></param>
        /// <param name="color"></param>
        private void CreateFrameDesignForAround(MShape FrameBox, MShape FrameBox2, double X1, double Y1, string strCmyk, Canvas TargetCanvas, PageData page, Color color)
        {
            // The stroked box is drawn only outside spread view or for a spread page. In spread
            // view with a single page it is skipped, because the caller has already drawn
            // rectangles.
            if (!ViewSpreadTwoPage || page.SpreadTwoPage)
            {
                // The box starts at the outer and top bleed corner passed in.
                Canvas.SetLeft(FrameBox, X1);
                Canvas.SetTop(FrameBox, Y1);
                // The spread width covers two papers plus an outer bleed on each side. For
                // example, with PaperSizeX 182 and PaperOuter 3, that is 182*2 + 3 + 3 = 370 mm. A
                // single page is PaperSizeX + PaperOuter + PaperCenter, which gives 187 mm when
                // PaperCenter is 2.
                if (page.SpreadTwoPage)
                    FrameBox.Width = mmToDot(PaperSizeX * 2d + PaperOuter + PaperOuter); // 小口の分2mm足す
                else
                    FrameBox.Width = mmToDot(PaperSizeX + PaperOuter + PaperCenter); // 小口の分2mm足す
                // The full bleed height: paper height plus top and bottom bleed.
                FrameBox.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
                // The box is outlined with a stroke FrameDesignWidthMM thick and has no fill, so
                // the page content stays visible inside it.
                FrameBox.Stroke = new SolidColorBrush(color);
                // The CMYK source string is kept alongside the converted brush.
                FrameBox.StrokeColor = strCmyk;
                // The stroke thickness is the frame width converted from mm.
                FrameBox.StrokeThickness = mmToDot(FrameDesignWidthMM);
                // With no fill, only the stroke border is painted.
                FrameBox.Fill = null;
                // The name combines the prefix, FD_AROUND and "1".
                FrameBox.Name = FRAME_DESIGN_PREFIX + FD_AROUND + "1";
                // The box is made non-focusable and disabled, and with hit testing off, mouse
                // input goes to whatever lies beneath it.
                FrameBox.Focusable = FrameBox.IsEnabled = false;
                // The frame never receives mouse hits.
                FrameBox.IsHitTestVisible = false;
                // It is placed on the shared frame-design layer.
                Panel.SetZIndex(FrameBox, LAYER_FRAME_DESIGN);
                // The box becomes a child of the target canvas.
                TargetCanvas.Children.Add(FrameBox);
            }

            // A filled band with rounded inner corners is added, together with a patch that covers
            // a gap at the top centre.
            if (page.FrameIsRoundCorner)//角丸であること
            {
                // パス作成
                Path path = new Path();
                // Every arc in this figure turns clockwise.
                SweepDirection sweepDirection = SweepDirection.Clockwise;
                // The corner radius in dots.
                double r = mmToDot(FrameDesignR);
                // The inner edge of each band, measured from the trim origin: the band starts at
                // minus the bleed and is FrameDesignWidthMM wide. With a width of 10 and PaperTop
                // 3, the top inner edge is at 7 mm.
                double top = mmToDot(FrameDesignWidthMM - PaperTop);     // 枠デザイン幅(上)[dot]
                // The bottom band is measured the same way, from FrameDesignWidthMM minus
                // PaperBottom.
                double bottom = mmToDot(FrameDesignWidthMM - PaperBottom);    // 枠デザイン幅(下)[dot]
                // The centre-side band is measured from FrameDesignWidthMM minus PaperCenter.
                double innder = mmToDot(FrameDesignWidthMM - PaperCenter);    // 枠デザイン幅(小口)[dot]
                // The outer-side band is measured from FrameDesignWidthMM minus PaperOuter.
                double outer = mmToDot(FrameDesignWidthMM - PaperOuter);      // 枠デザイン幅(外側)[dot]
                // The bottom bleed edge: paper height plus bottom bleed.
                double height = mmToDot(PaperSizeY + PaperBottom);// 背景枠高さ
                // The right-hand extent before adjustment: paper width plus the centre allowance.
                double width = mmToDot(PaperSizeX + PaperCenter); // 背景枠幅
                // The trim width, which is twice the paper width for a spread.
                double w2 = mmToDot(PaperSizeX);                  // 用紙幅
                // The trim height, used for the bottom inner edge.
                double h2 = mmToDot(PaperSizeY);                  // 用紙高さ

                // A spread doubles the paper width, and its far edge is extended by PaperOuter.
                if (page.SpreadTwoPage)
                {
                    // The spread extent: two papers plus one outer bleed.
                    width = mmToDot(PaperSizeX * 2d + PaperOuter);
                    // The trim width covers both papers.
                    w2 = mmToDot(PaperSizeX * 2d);
                }

                // With the X1 from CreateFrameDesignShape, which is minus mmToDot(PaperOuter),
                // this gives exactly 0.
                X1 = X1 + mmToDot(PaperOuter);   // 背景枠開始点X1
                // The centre allowance is taken back off the right-hand extent.
                width = width - mmToDot(PaperCenter);  // 小口の2mmをなしにする
                // Each arc is a quarter circle of radius r.
                Size size = new Size(r, r);
                // 輪郭作成
                PathGeometry pathGeometry = new PathGeometry();
                // One closed figure traces both the outer bleed rectangle and the rounded inner
                // opening. The two are joined through a slit at the top centre, at w2/2 plus or
                // minus r, so filling the figure leaves a band.
                PathFigure pathFigure = new PathFigure();
                // 上左
                pathFigure.StartPoint = new Point(outer, r + top);// 起点:外側、上+r
                // The top-left inner corner.
                pathFigure.Segments.Add(new ArcSegment(new Point(r + outer, top), size, 0.0, false, sweepDirection, false));// 外側横線へ
                // Along the top inner edge to just left of the centre slit.
                pathFigure.Segments.Add(new LineSegment(new Point(w2 / 2 - r, top), false));          // 用紙上部の左へ
                // Up through the band to Y1.
                pathFigure.Segments.Add(new LineSegment(new Point(w2 / 2 - r, Y1), false));           // 折り線まで上に
                // Left along the outer top edge.
                pathFigure.Segments.Add(new LineSegment(new Point(X1, Y1), false));                   // 用紙外側上部へ
                // Down the outer left edge to the bottom bleed.
                pathFigure.Segments.Add(new LineSegment(new Point(X1, height), false));               // 用紙外側下部の左上へ
                // Along the bottom bleed to the right-hand extent.
                pathFigure.Segments.Add(new LineSegment(new Point(width, height), false));            // 用紙の末端の下へ（右下）

                //上右
                pathFigure.Segments.Add(new LineSegment(new Point(width, Y1), false));                // 用紙の末端の上へ（右上）
                // Back along the top to just right of the slit.
                pathFigure.Segments.Add(new LineSegment(new Point(w2 / 2 + r, Y1), false));           // 折り線まで上に
                // Down to the top inner edge.
                pathFigure.Segments.Add(new LineSegment(new Point(w2 / 2 + r, top), false));          // 用紙上部の右へ
                // Along the top inner edge towards the right inner corner.
                pathFigure.Segments.Add(new LineSegment(new Point(w2 - innder - r, top), false));     // 内側横線の左へ

                // 下右
                pathFigure.Segments.Add(new ArcSegment(new Point(w2 - innder, r + top), size, 0.0, false, sweepDirection, false));// 内側、上+r
                // Down the right inner edge.
                pathFigure.Segments.Add(new LineSegment(new Point(w2 - innder, h2 - bottom - r), false)); // 用紙の側面上部の右へ
                // The bottom-right inner corner.
                pathFigure.Segments.Add(new ArcSegment(new Point(w2 - innder - r, h2 - bottom), size, 0.0, false, sweepDirection, false)); // 外側横線の左へ
                // 下左
                pathFigure.Segments.Add(new LineSegment(new Point(r + outer, h2 - bottom), false));    // 用紙の側面上部の左へ
                // The bottom-left inner corner. Closing the figure returns to the start point.
                pathFigure.Segments.Add(new ArcSegment(new Point(outer, h2 - bottom - r), size, 0.0, false, sweepDirection, false)); // 外側横線の左へ

                // Closing the figure joins the last arc back to the start point.
                pathFigure.IsClosed = true;// 輪郭をクローズ
                // The figure is added to the geometry that the path displays.
                pathGeometry.Figures.Add(pathFigure);

                // The geometry becomes the path's data.
                path.Data = pathGeometry;
                // The path's name uses the prefix plus "2".
                path.Name = FRAME_DESIGN_PREFIX + "2";
                // It shares the frame-design Z layer with the other frame shapes.
                Panel.SetZIndex(path, LAYER_FRAME_DESIGN);
                // Only the fill is painted. The segments are created unstroked and Stroke is null.
                path.Fill = new SolidColorBrush(color);
                // No outline is drawn around the band.
                path.Stroke = null;
                // Mouse hits pass through the band to the content beneath.
                path.IsHitTestVisible = false;
                // The band is added to the target canvas.
                TargetCanvas.Children.Add(path);

                //小口の背景
                FrameBox2 = new MShape();
                // A plain box shape is used for the patch.
                FrameBox2.Type = MShape.ShapeType.Box;
                // The patch has no outline.
                FrameBox2.Stroke = null;
                // It is filled with the same colour as the band.
                FrameBox2.Fill = new SolidColorBrush(color);
                // The CMYK string is kept on the patch as well.
                FrameBox2.FillColor = strCmyk;
                // The box starts 1 dot left of the slit.
                Canvas.SetLeft(FrameBox2, w2 / 2 - r - 1);
                // Its top is at the outer top edge.
                Canvas.SetTop(FrameBox2, Y1);
                // The slit is 2r wide, so a width of 2r + 2 overlaps the band by 1 dot on each
                // side.
                FrameBox2.Width = r * 2 + 2;
                // The patch is one band width tall.
                FrameBox2.Height = mmToDot(FrameDesignWidthMM);
                // Its name is the prefix plus "3".
                FrameBox2.Name = FRAME_DESIGN_PREFIX + "3";
                // The patch ignores mouse hits.
                FrameBox2.IsHitTestVisible = false;
                // It sits on the same Z layer as the band.
                Panel.SetZIndex(FrameBox2, LAYER_FRAME_DESIGN);
                // The patch is added to the target canvas.
                TargetCanvas.Children.Add(FrameBox2);
            }
        }

        /// <summary>
        /// コの字枠デザイン
        /// </summary>
        /// <param name="X1"></param>
        /// <param name="Y1"></param>
        /// <param name="color"></param>
        /// <param name="ItemIndex"></param>
        /// <param name="TargetCanvas"></param>
        /// <param name="strCmyk"></param>
        /// <param name="PageIndex"></param>
        /// <param name="page"></param>
        private void CreateFrameDesignForUShape(double X1, double Y1, Color color, int ItemIndex, Canvas TargetCanvas, string strCmyk, int PageIndex, PageData page)
        {
            // パス作成
            Path path = new Path();

            // The default right-hand extent: paper width plus the centre allowance.
            double width = mmToDot(PaperSizeX + PaperCenter);      // 背景枠幅
            // Left-start pages get a band along the top, left and bottom that is open to the
            // right. These are odd pages with reversed direction, even pages otherwise, and spread
            // pages. All other pages get the mirrored band, open to the left.
            if ((PageThumbOpositeDir && PageIndex % 2 == 1) || (!PageThumbOpositeDir && PageIndex % 2 == 0) || page.SpreadTwoPage)
            {
                // In spread view the left-start band ends at the trim edge, with no centre
                // allowance.
                if (ViewSpreadTwoPage) width = mmToDot(PaperSizeX);
                // 左から
                double height = mmToDot(PaperSizeY + PaperBottom); // 背景枠高さ
                // The corner radius in dots.
                double r = mmToDot(FrameDesignR);               // 角丸（左下・上右）
                // The band thickness in dots.
                double br = mmToDot(FrameDesignWidthMM);          // 枠線幅
                // Each arc is a quarter circle of radius r.
                Size size = new Size(r, r);
                // The left-start outline runs leftward at the top, so its arcs turn
                // counter-clockwise.
                SweepDirection sweepDirection = SweepDirection.Counterclockwise;
                {
                    // A single closed figure holds the whole U-shaped band.
                    PathGeometry pathGeometry = new PathGeometry();
                    // The figure is built segment by segment below.
                    PathFigure pathFigure = new PathFigure();
                    // The start point is the top-right corner of the band.
                    pathFigure.StartPoint = new Point(width, Y1);// 右上
                    // Down one band thickness.
                    pathFigure.Segments.Add(new LineSegment(new Point(width, Y1 + br), false));   // 下へ
                    // Along the band's inner edge.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1 + br + r, Y1 + br), false)); // 左へ
                    // The rounded top-left inner corner.
                    pathFigure.Segments.Add(new ArcSegment(new Point(X1 + br, Y1 + br + r), size, 0.0, false, sweepDirection, false));// 下へ円弧
                    // Down the inner edge.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1 + br, height - br - r), false));        // 下へ
                    // The rounded bottom-left inner corner.
                    pathFigure.Segments.Add(new ArcSegment(new Point(X1 + br + r, height - br), size, 0.0, false, sweepDirection, false));// 右へ円弧
                    // Along the inner bottom edge to the open side.
                    pathFigure.Segments.Add(new LineSegment(new Point(width, height - br), false)); // 右へ
                    // Down to the bleed.
                    pathFigure.Segments.Add(new LineSegment(new Point(width, height), false));      // 下へ
                    // Along the bleed edge to the left.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1, height), false));   // 左へ
                    // Up to the start height. Closing the figure returns to the start point.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1, Y1), false));     // 上へ
                    // Closing the figure makes the band a filled region.
                    pathFigure.IsClosed = true;// 輪郭をクローズ
                    // The figure is added to the geometry.
                    pathGeometry.Figures.Add(pathFigure);
                    // The geometry becomes the path's data.
                    path.Data = pathGeometry;
                    // Both branches use the same name, the prefix plus "1".
                    path.Name = FRAME_DESIGN_PREFIX + "1";
                    // The path goes on the frame-design Z layer.
                    Panel.SetZIndex(path, LAYER_FRAME_DESIGN);
                    // The band is filled with the frame colour.
                    path.Fill = new SolidColorBrush(color);
                    // No outline is drawn.
                    path.Stroke = null;
                    // The band is added to the target canvas.
                    TargetCanvas.Children.Add(path);
                }
            }
            else
            {
                // In spread view the right-start band starts at the trim edge, X = 0.
                if (ViewSpreadTwoPage) X1 = 0d;
                // 右から
                double height = mmToDot(PaperSizeY + PaperBottom); // 背景枠高さ
                // The corner radius in dots.
                double r = mmToDot(FrameDesignR);               // 角丸（左下・上右）
                // The band thickness in dots.
                double br = mmToDot(FrameDesignWidthMM);          // 枠線幅
                // Each arc is a quarter circle of radius r.
                Size size = new Size(r, r);
                // The mirrored outline runs rightward at the top, so its arcs turn clockwise.
                SweepDirection sweepDirection = SweepDirection.Clockwise;
                {
                    // A single closed figure holds the mirrored band.
                    PathGeometry pathGeometry = new PathGeometry();
                    // The figure is built segment by segment below.
                    PathFigure pathFigure = new PathFigure();
                    // The start point is the band's top-left corner, on its open side.
                    pathFigure.StartPoint = new Point(X1, Y1);               // 起点
                    // Down one band thickness.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1, Y1 + br), false)); // 下へ
                    // Along the inner edge toward the right.
                    pathFigure.Segments.Add(new LineSegment(new Point(width - br - r, Y1 + br), false));   // 右へ
                    // The rounded top-right inner corner.
                    pathFigure.Segments.Add(new ArcSegment(new Point(width - br, Y1 + br + r), size, 0.0, false, sweepDirection, false)); // 下へ
                    // Down the inner edge.
                    pathFigure.Segments.Add(new LineSegment(new Point(width - br, height - br - r), false));// 下へ
                    // The rounded bottom-right inner corner.
                    pathFigure.Segments.Add(new ArcSegment(new Point(width - br - r, height - br), size, 0.0, false, sweepDirection, false)); // 左へ
                    // Back along the inner bottom edge to the open side.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1, height - br), false));          // 左へ
                    // Down to the bleed.
                    pathFigure.Segments.Add(new LineSegment(new Point(X1, height), false));  // 下へ
                    // Along the bleed edge to the right-hand extent.
                    pathFigure.Segments.Add(new LineSegment(new Point(width, height), false));// 右へ
                    // Up the outer right edge. Closing the figure returns to the start point.
                    pathFigure.Segments.Add(new LineSegment(new Point(width, Y1), false));                   // 上へ
                    // The figure is closed so it fills as a band.
                    pathFigure.IsClosed = true;
                    // The figure is added to the geometry.
                    pathGeometry.Figures.Add(pathFigure);
                    // The geometry becomes the path's data.
                    path.Data = pathGeometry;
                    // Same name as in the left-start branch.
                    path.Name = FRAME_DESIGN_PREFIX + "1";
                    // The path goes on the frame-design Z layer.
                    Panel.SetZIndex(path, LAYER_FRAME_DESIGN);
                    // The band is filled with the frame colour.
                    path.Fill = new SolidColorBrush(color);
                    // No outline is drawn.
                    path.Stroke = null;
                    // The band is added to the target canvas.
                    TargetCanvas.Children.Add(path);
                }
            }
        }

        /// <summary>
        /// 上の枠デザイン
        /// </summary>
        /// <param name="X1"></param>
        /// <param name="Y1"></param>
        /// <param name="color"></param>
        /// <param name="ItemIndex"></param>
        /// <param name="TargetCanvas"></param>
        /// <param name="strCmyk"></param>
        /// <param name="page"></param>
        private void CreateFrameDesignForTop(double X1, double Y1, Color color, int ItemIndex, Canvas TargetCanvas, string strCmyk, PageData page)
        {
            // A filled bar of frame width along the top bleed.
            MShape FrameBox = new MShape();
            // A plain box shape.
            FrameBox.Type = MShape.ShapeType.Box;
            // No outline.
            FrameBox.Stroke = null;
            // Filled with the frame colour.
            FrameBox.Fill = new SolidColorBrush(color);
            // The CMYK string is kept for the box.
            FrameBox.FillColor = strCmyk;
            // A spread page spans both papers plus both outer bleeds. For PaperSizeX 182 and
            // PaperOuter 3, that is 370 mm.
            if (page.SpreadTwoPage)
                FrameBox.Width = mmToDot(PaperSizeX * 2 + PaperOuter + PaperOuter); // 小口の分2mm足す
            else
            {
                // In single view the page extends past the trim by the outer bleed and the centre
                // allowance.
                if (!ViewSpreadTwoPage)
                {
                    // The single-view width is PaperSizeX + PaperOuter + PaperCenter.
                    FrameBox.Width = mmToDot(PaperSizeX + PaperOuter + PaperCenter); // 小口の分2mm足す                
                }
                else
                {
                    // In spread view each half is only paper width plus one outer bleed.
                    FrameBox.Width = mmToDot(PaperSizeX + PaperOuter);
                    // && binds tighter than ||, so this is (not reversed and CanvasArea2) or
                    // (reversed and CanvasArea1R). On those canvases the shift moves X1 from minus
                    // the outer bleed to 0, so the bar ends one outer bleed past the right trim
                    // edge.
                    if (!PageThumbOpositeDir && TargetCanvas == CanvasArea2 || PageThumbOpositeDir && TargetCanvas == CanvasArea1R)
                        X1 = X1 + mmToDot(PaperOuter);
                }
            }

            // The left edge is X1, after any shift above.
            Canvas.SetLeft(FrameBox, X1);
            // The bar is aligned to the top bleed edge.
            Canvas.SetTop(FrameBox, Y1);
            // The bar is one frame width tall.
            FrameBox.Height = mmToDot(FrameDesignWidthMM);
            // ItemIndex keeps names distinct: 1 when the bar is drawn alone, 2 when it is part of
            // a composite frame.
            FrameBox.Name = FRAME_DESIGN_PREFIX + FD_TOP + ItemIndex.ToString();
            // The bar goes on the frame-design Z layer.
            Panel.SetZIndex(FrameBox, LAYER_FRAME_DESIGN);
            // The bar is added to the target canvas.
            TargetCanvas.Children.Add(FrameBox);
        }

        /// <summary>
        /// 下の枠デザイン
        /// </summary>
        /// <param name="X1"></param>
        /// <param name="Y1"></param>
        /// <param name="color"></param>
        /// <param name="ItemIndex"></param>
        /// <param name="TargetCanvas"></param>
        /// <param name="strCmyk"></param>
        /// <param name="page"></param>
        private void CreateFrameDesignForBottom(double X1, double Y1, Color color, int ItemIndex, Canvas TargetCanvas, string strCmyk, PageData page)
        {
            // The same as the top bar, but aligned to the bottom bleed edge.
            MShape FrameBox = new MShape();
            // A plain box shape.
            FrameBox.Type = MShape.ShapeType.Box;
            // No outline.
            FrameBox.Stroke = null;
            // Filled with the frame colour.
            FrameBox.Fill = new SolidColorBrush(color);
            // The CMYK string is kept for the box.
            FrameBox.FillColor = strCmyk;
            // Spread pages span both papers and both outer bleeds.
            if (page.SpreadTwoPage)
                FrameBox.Width = mmToDot(PaperSizeX * 2 + PaperOuter + PaperOuter); // 小口の分2mm足す
            else
            {
                // Single view adds the outer bleed and the centre allowance.
                if (!ViewSpreadTwoPage)
                    FrameBox.Width = mmToDot(PaperSizeX + PaperOuter + PaperCenter); // 小口の分2mm足す                
                else
                {
                    // In spread view the bar is paper width plus one outer bleed.
                    FrameBox.Width = mmToDot(PaperSizeX + PaperOuter);
                    // The same canvas and direction test as the top bar, moving X1 to 0 on those
                    // canvases.
                    if (!PageThumbOpositeDir && TargetCanvas == CanvasArea2 || PageThumbOpositeDir && TargetCanvas == CanvasArea1R)
                        X1 = X1 + mmToDot(PaperOuter);
                }
            }

            // The horizontal placement matches the top bar.
            Canvas.SetLeft(FrameBox, X1);
            // Y1 is not used for placement. For PaperSizeY 257, width 10 and PaperBottom 3, the
            // top is at 250 mm, so the bar ends at the 260 mm bleed edge.
            Canvas.SetTop(FrameBox, mmToDot(PaperSizeY - FrameDesignWidthMM + PaperBottom));
            // The bar is one frame width tall.
            FrameBox.Height = mmToDot(FrameDesignWidthMM);
            // Named with FD_BOTTOM and ItemIndex: 1 when drawn alone, 3 in composites.
            FrameBox.Name = FRAME_DESIGN_PREFIX + FD_BOTTOM + ItemIndex.ToString();
            // The bar goes on the frame-design Z layer.
            Panel.SetZIndex(FrameBox, LAYER_FRAME_DESIGN);
            // The bar is added to the target canvas.
            TargetCanvas.Children.Add(FrameBox);
        }

        /// <summary>
        /// 小口枠デザイン
        /// </summary>
        /// <param name="X1"></param>
        /// <param name="Y1"></param>
        /// <param name="color"></param>
        /// <param name="ItemIndex"></param>
        /// <param name="TargetCanvas"></param>
        /// <param name="strCmyk"></param>
        /// <param name="PageIndex"></param>
        private void CreateFrameDesignForCenter(double X1, double Y1, Color color, int ItemIndex, Canvas TargetCanvas, string strCmyk, int PageIndex)
        {
            // A full-height strip on the centre side, used only by the spread-view AROUND frame.
            MShape FrameBox = new MShape();
            // A plain box shape.
            FrameBox.Type = MShape.ShapeType.Box;
            // No outline.
            FrameBox.Stroke = null;
            // Filled with the frame colour.
            FrameBox.Fill = new SolidColorBrush(color);
            // The CMYK string is kept for the strip.
            FrameBox.FillColor = strCmyk;
            // The strip starts at Y1, the top bleed.
            Canvas.SetTop(FrameBox, Y1);
            // The parity test matches the outer bar and the U-shape. Left-start pages put the
            // strip near the right edge; other pages put it at X 0.
            if ((PageThumbOpositeDir && PageIndex % 2 == 1) || (!PageThumbOpositeDir && PageIndex % 2 == 0))
                Canvas.SetLeft(FrameBox, mmToDot(PaperSizeX + PaperOuter - FrameDesignWidthMM));
            else
                Canvas.SetLeft(FrameBox, 0);
            // The width is the frame width minus the centre allowance. For 10 and 2, that is 8 mm.
            FrameBox.Width = mmToDot(FrameDesignWidthMM - PaperCenter);
            // The full bleed height.
            FrameBox.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
            // Named with FD_KOGUCHI and ItemIndex, which is 4 from the AROUND case.
            FrameBox.Name = FRAME_DESIGN_PREFIX + FD_KOGUCHI + ItemIndex.ToString();
            // The strip goes on the frame-design Z layer.
            Panel.SetZIndex(FrameBox, LAYER_FRAME_DESIGN);
            // The strip is added to the target canvas.
            TargetCanvas.Children.Add(FrameBox);
        }

        /// <summary>
        /// 外側枠デザイン
        /// </summary>
        /// <param name="strcmyk">CMYK文字列</param>
        private void CreateFrameDesignForOuter(double X1, double Y1, Color color, int ItemIndex, Canvas TargetCanvas, string strCmyk, int PageIndex, PageData page)
        {
            // A full-height bar of frame width on the outer side, plus a second bar on the far
            // side for spread pages.
            MShape FrameBox = new MShape();
            // A plain box shape.
            FrameBox.Type = MShape.ShapeType.Box;
            // No outline.
            FrameBox.Stroke = null;
            // Filled with the frame colour.
            FrameBox.Fill = new SolidColorBrush(color);
            // The CMYK string is kept for the bar.
            FrameBox.FillColor = strCmyk;
            // The bar starts at Y1, the top bleed.
            Canvas.SetTop(FrameBox, Y1);
            // Left-start pages and spread pages put the bar at the left bleed, X1. Other pages put
            // it so that it ends at PaperSizeX + PaperCenter: for 182, 2 and 10, it starts at 174
            // mm and ends at 184.
            if ((PageThumbOpositeDir && PageIndex % 2 == 1) || (!PageThumbOpositeDir && PageIndex % 2 == 0) || page.SpreadTwoPage)
                Canvas.SetLeft(FrameBox, X1);
            else
                Canvas.SetLeft(FrameBox, mmToDot(PaperSizeX + PaperCenter - FrameDesignWidthMM)); // 枠デザイン用に背景矩形表示する場合、小口で2mm余分に広げているので、その分ここで足しておく
            // The bar is one frame width wide.
            FrameBox.Width = mmToDot(FrameDesignWidthMM);
            // The full bleed height.
            FrameBox.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
            // This uses FD_KOGUCHI like the centre strip, and ItemIndex, which is 1 from every
            // caller here, keeps the names apart.
            FrameBox.Name = FRAME_DESIGN_PREFIX + FD_KOGUCHI + ItemIndex.ToString();

            // A spread also needs a bar on its far edge.
            if (page.SpreadTwoPage)
            {
                // The far-edge bar for a spread.
                MShape FrameBox2 = new MShape();
                // A plain box shape.
                FrameBox2.Type = MShape.ShapeType.Box;
                // No outline.
                FrameBox2.Stroke = null;
                // Filled with the frame colour.
                FrameBox2.Fill = new SolidColorBrush(color);
                // The CMYK string is kept for the bar.
                FrameBox2.FillColor = strCmyk;
                // It starts at the top bleed.
                Canvas.SetTop(FrameBox2, Y1);
                // It ends at 2 × PaperSizeX + PaperOuter. For 182, 3 and 10, it starts at 357 mm
                // and ends at 367.
                Canvas.SetLeft(FrameBox2, mmToDot(PaperSizeX * 2 + PaperOuter - FrameDesignWidthMM)); // 枠デザイン用に背景矩形表示する場合、小口で2mm余分に広げているので、その分ここで足しておく
                // One frame width wide.
                FrameBox2.Width = mmToDot(FrameDesignWidthMM);
                // The full bleed height.
                FrameBox2.Height = mmToDot(PaperSizeY + PaperTop + PaperBottom);
                // Named with the prefix and ItemIndex + 1, without FD_KOGUCHI.
                FrameBox2.Name = FRAME_DESIGN_PREFIX + (ItemIndex + 1).ToString();
                // The far-edge bar goes on the frame-design Z layer.
                Panel.SetZIndex(FrameBox2, LAYER_FRAME_DESIGN);
                // It is added before the first bar, which is placed last.
                TargetCanvas.Children.Add(FrameBox2);
            }

            // The first bar is layered and added only after any far-edge bar.
            Panel.SetZIndex(FrameBox, LAYER_FRAME_DESIGN);
            // The near-side bar is added to the target canvas.
            TargetCanvas.Children.Add(FrameBox);
        }

        #endregion

    }
}
