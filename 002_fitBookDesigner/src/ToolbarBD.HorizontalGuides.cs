/*
 * Draws the hatched attention-area overlay for a page and manages the horizontal guide lines on
 * the editing canvas. A left press on the CanvasAreaH ruler captures the mouse, and the release
 * adds a new line to CanvasAreaX at GuideHorzLine1's height, wiring it through
 * AddMouseEvent4GuideLineH. Each such line can then be dragged, with positions snapped to nearby
 * millimetre marks by GetJuxtaPosition, or removed through a right-click menu. SelectedGuideLine,
 * GuidePosPopup and GuideLabel are shared between the press, move and release handlers, so a drag
 * needs its press first. Smaller helpers build a coordinate overlay, measure text, trim zeros and
 * open a page-title settings popup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace fit.BookDesigner {
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl {
        /// <summary>
        /// 保護ラインを生成する
        /// </summary>
        /// <param name="DrawUShaped">ユーザ指定</param>
        /// <param name="RightPage">右ページか</param>
        public Path MakeAttentionAreaPath(double ZoomRatio, bool DrawUShaped, bool RightPage) {
            // Builds an unfilled Path of short 45-degree strokes hatching up to five rectangles
            // around the page. Coordinates are worked out in mm and converted through mmToDot only
            // when each point is emitted.
            Path path = new Path();
            path.Name = ATTENTION_LINE_PREFIX;
            path.Stroke = new SolidColorBrush(Colors.LightGray);
            // Thickness scales inversely with ZoomRatio, e.g. 2 gives 0.5 and 0.5 gives 2.
            path.StrokeThickness = 1 / ZoomRatio;
            Panel.SetZIndex(path, LAYER_GRID_FORE); //一番後ろの階層に格納する
            StreamGeometry streamGeometry = new StreamGeometry();
            // Spacing in mm between neighbouring hatch strokes; every loop steps both endpoints by
            // this amount.
            double inc = 1.0;

            // Each loop below uses the same walk. cur starts one step below the rectangle's
            // top-left corner, slides down the left edge, then along the bottom; prev starts one
            // step right of that corner, slides along the top edge, then down the right edge; each
            // step draws cur-to-prev as its own figure. For a 3 by 2 rectangle at the origin:
            // (0,1)-(1,0), (0,2)-(2,0), (1,2)-(3,0), (2,2)-(3,1), then both reach (3,2) and the
            // loop exits without drawing that empty stroke.
            using (StreamGeometryContext context = streamGeometry.Open()) {
                double prevX = 1.0, prevY = 0, curX = 0, curY = 1.0;
                // x2seed is the left edge of the second vertical strip and y2seed the top of the
                // bottom strip, both in mm from the page origin.
                double x2seed = PaperSizeX - AttAreaCenter;
                double y2seed = PaperSizeY - AttAreaBottom;
                double x3seed = 0;

                // A spread doubles the width, so the second strip moves to the right end of the
                // doubled width and x3seed marks where the spread's middle strip begins. In a
                // spread view of a left page the second strip starts at PaperSizeX itself.
                if (SpreadTwoPage) {
                    x2seed = PaperSizeX * 2 - AttAreaCenter;
                    x3seed = PaperSizeX - AttAreaSpreadCenter;
                } else if (ViewSpreadTwoPage && !RightPage) x2seed = PaperSizeX;

                // Left strip, from -PaperOuter to AttAreaOuter and from -PaperTop to PaperSizeY +
                // PaperBottom; skipped only when DrawUShaped is set for a right page.
                if (!DrawUShaped || (DrawUShaped && !RightPage)) {
                    curX = -PaperOuter; curY = -PaperTop + 1; prevX = -PaperOuter + 1; prevY = -PaperTop;
                    while (true) {
                        // isFilled and isClosed are false and LineTo is stroked, so each step
                        // yields a single visible segment with no fill.
                        context.BeginFigure(new Point(mmToDot(curX), mmToDot(curY)), false, false);
                        context.LineTo(new Point(mmToDot(prevX), mmToDot(prevY)), true, false);
                        // prev walks right until it reaches the strip's right bound, then walks
                        // down; cur walks down until the bottom bound, then right.
                        if (prevX >= AttAreaOuter) prevY += inc;
                        else prevX += inc;
                        if (curY >= PaperSizeY + PaperBottom) curX += inc;
                        else curY += inc;
                        // The exit test runs after both points move. With bounds a whole number of
                        // mm from the start, both points need the same number of steps, so they
                        // reach the bottom-right corner together and the next stroke would have
                        // zero length.
                        if (curX >= AttAreaOuter && curY >= PaperSizeY + PaperBottom) break;
                    }
                }

                // Second vertical strip, AttAreaCenter + PaperCenter wide and offset by x2seed;
                // skipped only when DrawUShaped is set for a left page. A U-shaped right page
                // therefore omits the left strip, and a U-shaped left page omits this one.
                if (!DrawUShaped || (DrawUShaped & RightPage)) {
                    prevX = 1.0; prevY = -PaperTop; curX = 0; curY = -PaperTop + 1;
                    while (true) {
                        context.BeginFigure(new Point(mmToDot(curX + x2seed), mmToDot(curY)), false, false);
                        context.LineTo(new Point(mmToDot(prevX + x2seed), mmToDot(prevY)), true, false);
                        if (prevX >= AttAreaCenter + PaperCenter) prevY += inc;
                        else prevX += inc;
                        if (curY >= PaperSizeY + PaperBottom) curX += inc;
                        else curY += inc;
                        if (curX >= AttAreaCenter + PaperCenter && curY >= PaperSizeY + PaperBottom) break;
                    }
                }

                // Top strip from x 0 to x2seed + PaperCenter and from -PaperTop down to
                // AttAreaTop; drawn in every mode.
                prevX = 1.0; prevY = -PaperTop; curX = 0; curY = -PaperTop + 1;
                while (true) {
                    context.BeginFigure(new Point(mmToDot(curX), mmToDot(curY)), false, false);
                    context.LineTo(new Point(mmToDot(prevX), mmToDot(prevY)), true, false);
                    if (prevX >= (x2seed + PaperCenter)) prevY += inc;
                    else prevX += inc;
                    if (curY >= AttAreaTop) curX += inc;
                    else curY += inc;
                    if (curX >= x2seed + PaperCenter && curY >= AttAreaTop) break;
                }

                // Bottom strip shifted down by y2seed, from x 0 to x2seed and AttAreaBottom +
                // PaperBottom tall; also drawn in every mode.
                prevX = 1.0; prevY = 0; curX = 0; curY = 1.0;
                while (true) {
                    context.BeginFigure(new Point(mmToDot(curX), mmToDot(curY + y2seed)), false, false);
                    context.LineTo(new Point(mmToDot(prevX), mmToDot(prevY + y2seed)), true, false);
                    if (prevX >= x2seed) prevY += inc;
                    else prevX += inc;
                    if (curY >= AttAreaBottom + PaperBottom) curX += inc;
                    else curY += inc;
                    if (curX >= x2seed && curY >= AttAreaBottom + PaperBottom) break;
                }

                // Middle strip of a spread, AttAreaSpreadCenter * 2 wide starting at x3seed, drawn
                // only for spreads with a custom template.
                if (SpreadTwoPage && UseCustomTemplate) {
                    prevX = 1.0; prevY = -PaperTop; curX = 0; curY = -PaperTop + 1;
                    while (true) {
                        context.BeginFigure(new Point(mmToDot(curX + x3seed), mmToDot(curY)), false, false);
                        context.LineTo(new Point(mmToDot(prevX + x3seed), mmToDot(prevY)), true, false);
                        if (prevX >= (AttAreaSpreadCenter * 2)) prevY += inc;
                        else prevX += inc;
                        if (curY >= PaperSizeY + PaperBottom) curX += inc;
                        else curY += inc;
                        if (curX >= AttAreaSpreadCenter * 2 && curY >= PaperSizeY + PaperBottom) break;
                    }
                }
            }

            // Freezing makes the finished geometry read-only, which WPF requires before a
            // Freezable can be used across threads, and spares it change tracking.
            streamGeometry.Freeze();
            path.Data = streamGeometry;
            return path;
        }

        /// <summary>
        /// 自前水平ガイドの表示
        /// </summary>
        private void CanvasAreaH_Loaded(object sender, RoutedEventArgs e) {
            // Draws the ruler, then attaches the handlers that turn a press and release on the
            // ruler into a new horizontal guide line.
            DrawMyHorzGauge();
            CanvasAreaH.MouseLeftButtonDown += CanvasAreaH_MouseLeftButtonDown;
            CanvasAreaH.MouseMove += CanvasAreaH_MouseMove;
            CanvasAreaH.MouseUp += CanvasAreaH_MouseUp;
            CanvasAreaH.MouseLeave += CanvasAreaH_MouseLeave;
            CanvasAreaH.MouseEnter += CanvasAreaH_MouseEnter;
        }

        /// <summary>
        /// 編集領域カーソル
        /// </summary>
        private void CanvasAreaH_MouseEnter(object sender, MouseEventArgs e)
        {
            // ScrollNS is shown only while a drag from the ruler holds the capture; entering
            // without a capture leaves the cursor as it is.
            MouseIsInCanvasAreaH = true;
            if (CanvasAreaH.IsMouseCaptured) CanvasAreaH.Cursor = Cursors.ScrollNS;
        }
        /// <summary>
        /// 編集領域イベント
        /// </summary>
        private void CanvasAreaH_MouseLeave(object sender, MouseEventArgs e) {
            // Leaving resets both the WPF cursor and the CurCustomCursor tracking value, keeping
            // the two in step.
            MouseIsInCanvasAreaH = false;
            CanvasAreaH.Cursor = Cursors.Arrow;
            CurCustomCursor = CustomCursors.None;
        }

        /// <summary>
        /// 水平方向の自前ガイド線を配置し、イベントを追加する
        /// </summary>
        private void CanvasAreaH_MouseUp(object sender, MouseButtonEventArgs e) {
            // Ends a drag begun by CanvasAreaH_MouseLeftButtonDown: the capture is released and
            // the preview lines hidden before a permanent line is created.
            try {
                CanvasAreaH.ReleaseMouseCapture();
                if (GuidePosPopup != null) {
                    GuidePosPopup.IsOpen = false; GuidePosPopup = null;
                }
                if (GuideHorzLine.Visibility == Visibility.Visible) GuideHorzLine.Visibility = Visibility.Hidden;
                if (GuideHorzLine1.Visibility == Visibility.Visible) GuideHorzLine1.Visibility = Visibility.Hidden;
                // The release point is measured against CanvasAreaX, so releasing with Y outside 0
                // to its Height cancels the new guide.
                Point pt = e.GetPosition(CanvasAreaX);
                if (pt.Y >= 0 && pt.Y < CanvasAreaX.Height) {
                    //自前ガイド線
                    MShape ml = (MShape)DeepCopy(GuideHorzLine1);
                    // Counters are pre-incremented, so the first line gets suffix 1. Template
                    // guides and page guides keep separate counters and name prefixes.
                    if (UseCustomTemplate) ml.Name = GUIDE_LINE_USR_PREFIX + (++GuideUsrLineCount).ToString();
                    else ml.Name = GUIDE_LINE_PREFIX + (++GuideLineCount).ToString();
                    Panel.SetZIndex(ml, LAYER_GRID_FORE); //一番後ろの階層に格納する
                    // The new line takes GuideHorzLine1's height rather than the pointer's, and
                    // setting Y2 to the same value keeps it horizontal.
                    ml.Y2 = ml.Y1 = GuideHorzLine1.Y1; ml.Visibility = Visibility.Visible;
                    // The tooltip shows the height in mm with two decimals and trailing zeros
                    // trimmed, e.g. 12.50 becomes "ガイド(横) 12.5 mm".
                    ml.ToolTip = string.Format("ガイド(横) {0} mm", GetZeroSuppressedNum(DotToMM(ml.Y1).ToString("F2")));
                    // Handlers are attached before the line joins the canvas, so it responds to
                    // the pointer as soon as it appears.
                    AddMouseEvent4GuideLineH(ml);
                    CanvasAreaX.Children.Add(ml);
                }
            } catch (Exception x) { DispExceptionMessage(x, null, "CanvasAreaH_MouseUp", ""); }
        }

        /// <summary>
        /// ADD MOUSE EVENT
        /// </summary>
        public void AddMouseEvent4GuideLineH(MShape line) {
            // Wires one guide line to the shared drag, cursor and delete handlers; being public,
            // it lets lines built outside the ruler release get the same behaviour.
            line.MouseRightButtonDown           += GuideLine_MouseRDown;
            line.MouseEnter                     += GuideLineH_MouseEnter;
            line.MouseLeave                     += GuideLineH_MouseLeave;
            line.MouseLeftButtonDown            += GuideLineH_MouseLDown;
            line.MouseLeftButtonUp              += GuideLineH_MouseLUp;
            line.MouseMove                      += GuideLineH_MouseMove;
        }

        /// <summary>
        /// Shorthand that passes an empty error text.
        /// </summary>
        private void SetGuideMessage(string message, MouseEventArgs e, FrameworkElement element) {
            SetGuideMessage(message, e, "", element);
        }

        private void ToolbarGroup_TempEdit_SizeChanged(object sender, SizeChangedEventArgs e) {
            // A reported width under 100 is overridden with a fixed 796.
            if (e.NewSize.Width < 100) ToolbarGroup_TempEdit.Width = 796;
        }

        /// <summary>
        /// GridにLabelを表示してポインタ位置(mm)を表示
        /// </summary>
        /// <param name="message">表示文字列</param>
        private void SetGuideMessage(string message, MouseEventArgs e, string errorDisp, FrameworkElement element) {
            // The overlay is updated only when MsgDebugMode is off, and the error text is
            // forwarded as empty.
            if (!MsgDebugMode) SetGuideMessageX(message, e, "", element);
        }
        /// <summary>
        /// Shows the message in a translucent black box 50 units right of and below the pointer in
        /// CanvasAreaX coordinates, with an optional red second label.
        /// </summary>
        private void SetGuideMessageX(string message, MouseEventArgs e, string errorDisp, FrameworkElement element) {
            CreateXYCoordWindow();
            Point pt = e.GetPosition(CanvasAreaX);
            Point sp = CanvasAreaX.PointToScreen(new Point(0, 0));
            // The box is built once and reused; ClearGuideMessage removes it and nulls
            // XYCoordGrid, which makes the next call rebuild it. Z-index 1000 keeps it in front of
            // children with a lower index.
            if (XYCoordGrid == null) {
                XYCoordGrid = new Grid();
                XYCoordGrid.Background = Brushes.Black;
                XYCoordGrid.Opacity = 0.4;
                XYCoordGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                XYCoordGrid.VerticalAlignment = VerticalAlignment.Stretch;
                DropShadowEffect shadow = new DropShadowEffect();
                XYCoordGrid.Effect = shadow;
                shadow.BlurRadius = 15;
                shadow.Direction = -90;
                shadow.RenderingBias = RenderingBias.Quality;
                shadow.ShadowDepth = 2;
                Border border = new Border();
                border.BorderThickness = new Thickness(2);
                border.BorderBrush = Brushes.Transparent;
                border.HorizontalAlignment = HorizontalAlignment.Stretch;
                border.VerticalAlignment = VerticalAlignment.Stretch;
                XYCoordGrid.Children.Add(border);
                StackPanel panel = new StackPanel();
                border.Child = panel;
                panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                XYCoordLabel1 = new Label();
                XYCoordLabel1.FontSize = 20;
                XYCoordLabel1.Foreground = Brushes.White;
                panel.Children.Add(XYCoordLabel1);
                XYCoordLabel2 = new Label();
                XYCoordLabel2.FontSize = 20;
                XYCoordLabel2.Foreground = Brushes.Red;
                XYCoordLabel2.Visibility = Visibility.Collapsed;
                panel.Children.Add(XYCoordLabel2);
                CanvasAreaX.Children.Add(XYCoordGrid);
                Panel.SetZIndex(XYCoordGrid, 1000);
            }
            Canvas.SetLeft(XYCoordGrid, pt.X + 50);
            Canvas.SetTop(XYCoordGrid, pt.Y + 50);
            XYCoordLabel1.Content = message;
            // An empty errorDisp collapses the red label, so it takes no space in the horizontal
            // stack.
            if (errorDisp != "") {
                XYCoordLabel2.Content = errorDisp;
                XYCoordLabel2.Visibility = Visibility.Visible;
            } else XYCoordLabel2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// テキストの幅を計測する
        /// </summary>
        /// <param name="fontSz">フォントサイズ</param>
        /// <param name="text">テキスト</param>
        /// <param name="family">フォントファミリー</param>
        /// <param name="additional">weight=FontWeight(省略可)</param>
        public double GetTextWidth(double fontSz, string text, FontFamily family, params object[] additional) {
            // Returns the laid-out width of the text on one line in the given font; nothing is
            // drawn, hence the Transparent brush.
            FontWeight weight = FontWeights.Normal;
            // Only the first extra argument is read, and it must be a FontWeight or the cast
            // throws InvalidCastException, which is not caught here.
            if (additional != null && additional.Length > 0) weight = (FontWeight)additional[0];
            FormattedText formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal),
                fontSz, Brushes.Transparent);
            return formattedText.Width;
        }

        private void DoEvents2() {
            // Lets the dispatcher drain queued work before returning: the nested frame keeps
            // pumping messages until the Background-priority callback runs and clears Continue.
            DispatcherFrame dispatcherFrame = new DispatcherFrame();
            DispatcherOperationCallback exitFrameCallback = delegate (Object obj) {    // コールバック
                ((DispatcherFrame)obj).Continue = false;
                return null;
            };
            // Background ranks below input and rendering, so pending items of those priorities are
            // processed before the callback ends the frame.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background, exitFrameCallback, dispatcherFrame); // キューに処理を追加
            // Blocks inside a nested message loop; other handlers can run re-entrantly during this
            // call.
            Dispatcher.PushFrame(dispatcherFrame);                                  // キューから処理を取り出して処理
        }

        /// <summary>
        /// Tears down both pointer displays, the guide popup and the coordinate box; nulling the
        /// fields makes the next display be built afresh.
        /// </summary>
        private void ClearGuideMessage() {
            if (GuidePosPopup != null) {
                GuidePosPopup.IsOpen = false; GuidePosPopup = null;
            }
            if (XYCoordGrid != null) {
                CanvasAreaX.Children.Remove(XYCoordGrid); XYCoordGrid = null;
            }
            if (xyCoordWin != null) xyCoordWin.Close();
        }

        /// <summary>
        /// GuideLineHをMouseDownした
        /// </summary>
        private void GuideLineH_MouseLDown(object sender, MouseButtonEventArgs e) {
            // Button-event entry point. The three-argument overload also accepts a plain
            // MouseEventArgs in e2 when e is null, so a drag can begin from a non-button event.
            GuideLineH_MouseLDown(sender, e, null);
        }
        private void GuideLineH_MouseLDown(object sender, MouseButtonEventArgs e, MouseEventArgs e2) {
            try {
                // While editing a template, a guide can be grabbed only in selection mode.
                if (TemplateEditMode && drawMode != DRAW_MODE.DRAW_SELECT) return;
                resetSelectedItem();
                // CreateGeneralPopup fills GuideLabel through ref, so the popup and the label
                // updated during the drag come from one call.
                GuidePosPopup = CreateGeneralPopup(ref GuideLabel);
                SelectedGuideLine = (MShape)sender;
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at this line
                // even when the pointer leaves its thin stroke.
                SelectedGuideLine.CaptureMouse();
                // e takes precedence; e2 is read only when e is null.
                Point ctlPos = (e != null) ? e.GetPosition(CanvasBase) : e2.GetPosition(CanvasBase);
                GuideBasePos = CanvasBase.PointToScreen(ctlPos);
                GuideLabel.Content = string.Format("{0} mm", GetZeroSuppressedNum(DotToMM(SelectedGuideLine.Y1).ToString("F2")));
                GuidePosPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                GuidePosPopup.PlacementTarget = CanvasBase;
                GuidePosPopup.HorizontalOffset = ctlPos.X + 42;
                GuidePosPopup.VerticalOffset = ctlPos.Y + 20;
                // The lock holds the line still until the pointer has moved far enough, which
                // GuideLineH_MouseMove checks.
                GuideLineMoveLock = true;
                // Marking the press handled stops it bubbling on to parent elements.
                if (e != null) e.Handled = true; else e2.Handled = true;
            } catch (Exception ex) { if (e != null)
                    DispExceptionMessage(ex, e, "GuideLineH_MouseLDown", "");
                else DispExceptionMessage(ex, e2, "GuideLineH_MouseLDown", ""); }
        }

        /// <summary>
        /// 水平方向のガイドラインを左クリックで解放した。
        /// </summary>
        private void GuideLineH_MouseLUp(object sender, MouseButtonEventArgs e) {
            try {
                // The popup is only hidden here; GuidePosPopup stays set until CanvasAreaH_MouseUp
                // or ClearGuideMessage clears it.
                if (GuidePosPopup != null) GuidePosPopup.IsOpen = false;
                if (SelectedGuideLine != null && SelectedGuideLine.IsMouseCaptured)
                    SelectedGuideLine.ReleaseMouseCapture();
                // With no selection, further moves with the button held do nothing, since
                // GuideLineH_MouseMove requires one.
                SelectedGuideLine = null;
            } catch (Exception ex) { DispExceptionMessage(ex, null, "GuideLineH_MouseLUp", ""); }
        }

        /// <summary>
        /// 水平方向のガイドラインをドラッグして移動した
        /// </summary>
        private void GuideLineH_MouseMove(object sender, MouseEventArgs e) {
            try {
                // Moves apply only while the left button is down and GuideLineH_MouseLDown has
                // selected a line.
                if (e.LeftButton == MouseButtonState.Pressed && SelectedGuideLine != null) {
                    Point popupPos = e.GetPosition(CanvasAreaX);
                    Point pt = e.GetPosition(CanvasAreaX);
                    Double newY = pt.Y;
                    // newY is replaced by the snapped height through ref; the returned mm value is
                    // not used here.
                    Double juxtaNewY = GetJuxtaPosition(ref newY); // ±1mmの位置は、ガイドラインを合わせる
                    if (GuideLineMoveLock) {
                        // The distance is scaled by zoomRatio before comparing with
                        // actSettings.MoveStartDist. At zoom 2 a snapped shift of 1.5 counts as 3,
                        // so with a MoveStartDist of 4 the line stays put; once the threshold is
                        // passed the lock clears and later moves follow the pointer without this
                        // test.
                        if (Math.Abs(SelectedGuideLine.Y1 - newY) * zoomRatio < actSettings.MoveStartDist) return;
                        GuideLineMoveLock = false;
                    }
                    // Y1 and Y2 are set together to keep the line horizontal.
                    SelectedGuideLine.Y2 = SelectedGuideLine.Y1 = newY;
                    SelectedGuideLine.InvalidateVisual();
                    if (GuideLabel != null) {
                        GuideLabel.Content = string.Format("{0} mm", GetZeroSuppressedNum(DotToMM(newY).ToString("F2")));
                        // The tooltip takes the popup's text, so hovering after the drag shows the
                        // final height.
                        SelectedGuideLine.ToolTip = GuideLabel.Content;
                    }
                    if (GuidePosPopup != null) {
                        // The popup offset is recomputed from the pointer in CanvasAreaX
                        // coordinates, with 42 and 20 added as at the press.
                        GuidePosPopup.HorizontalOffset = popupPos.X + 42;
                        GuidePosPopup.VerticalOffset = popupPos.Y + 20;
                    }
                }
            } catch (Exception ex) { DispExceptionMessage(ex, null, "GuideLineH_MouseMove", ""); }
        }

        private double GetJuxtaPosition(ref double pos) {
            // Snaps a canvas position to a nearby mm mark and writes the snapped dot value back
            // through pos. The window, which the debug output labels as one dot in mm, narrows as
            // zoomRatio grows: about 0.265 mm at zoom 1 and 0.132 mm at zoom 2.
            double tolerance = 0.26458333333333334 / zoomRatio;
            // mmにする
            double mmpos = DotToMM(pos);
            // (int) truncates toward zero, so for positive positions each candidate is the mark at
            // or below mmpos: whole, half (via ×2), quarter (×4) and tenth (×10) mm.
            double int1 = (int)mmpos;
            double intresult = mmpos;
            double int05 = (int)(mmpos * 2) / 2.0;
            double int025 = (int)(mmpos * 4) / 4.0;
            double int01 = (int)(mmpos * 10) / 10.0;
            // Checks run from coarse to fine and the first match wins; the finer marks are tried
            // only at zoomRatio of at least 1 or 2. At zoom 1, 12.2 mm is 0.2 from 12, within
            // 0.265, giving 12; 12.6 mm is 0.6 from 12, but its half mark 12.5 is 0.1 away, giving
            // 12.5.
            if (Math.Abs(int1 - mmpos) <= tolerance) intresult = int1;
            else if (int05 - int1 == 0.5 && Math.Abs(int05 - mmpos) <= tolerance) intresult = int05;
            else if ((int025 - int1) % 0.25 > 0.0 && Math.Abs(int025 - mmpos) <= tolerance
                && zoomRatio >= 1.0) intresult = int025;
            else if ((int01 - int1) % 0.1 > 0.0 && Math.Abs(int01 - mmpos) <= tolerance
                && zoomRatio >= 2.0) intresult = int01;
            // With no mark in range pos is left untouched, so the line follows the pointer
            // exactly.
            if (intresult != mmpos) pos = mmToDot(intresult);
            Debug.WriteLine(string.Format("<GetJuxta...> mm={0}, 1mm={1}, 0.5mm={2}, 0.1mm={3}, (1dot={4}mm), ResultMM={5}",
                mmpos.ToString("F2"), int1.ToString("F2"), int05.ToString("F2"), int01.ToString("F2"), tolerance.ToString("F2"),
                intresult.ToString("F2")));
            // Returns the result in mm: either a mark or the unchanged input.
            return intresult;
        }

        /// <summary>
        /// 文字列から不要な「000」を除去
        /// </summary>
        public string GetZeroSuppressedNum(string strNum) {
            // 03.75 → 03.75  3.00 → 3  4.50 → 4.5 5.00 → 5
            if (strNum.Length > 2 && strNum[strNum.Length - 1] == '0') {
                // Expects the two-decimal text from ToString("F2"). "3.00" loses ".00" to become
                // "3"; "4.50" loses one zero to become "4.5"; "3.75" ends in a non-zero digit and
                // comes back unchanged.
                if (strNum[strNum.Length - 2] == '0' && strNum[strNum.Length - 3] == '.') return strNum.Substring(0, strNum.Length - 3);
                else return strNum.Substring(0, strNum.Length - 1);
            }
            return strNum;
        }

        /// <summary>
        /// 水平方向のガイドラインから外れてマウスポインタを移動した
        /// </summary>
        private void GuideLineH_MouseLeave(object sender, MouseEventArgs e) {
            try {
                // In zoom-range mode the cursor is left to that mode.
                if (drawMode == DRAW_MODE.SET_ZOOM_RANGE) return;
                // A cursor saved by GuideLineH_MouseEnter is restored once and then forgotten;
                // without one, the plain arrow is used.
                if (prevCursor4GuideLineH != null) {
                    SetCanvasCursor(prevCursor4GuideLineH);
                    CurCustomCursor = prevCustomCursor4GLH;
                    prevCursor4GuideLineH = null;
                } else {
                    SetCanvasCursor(Cursors.Arrow);
                    CurCustomCursor = CustomCursors.None;
                }
                // Clearing EnteredGuideLine pairs with its assignment in GuideLineH_MouseEnter, so
                // it names a line only while the pointer is over it.
                EnteredGuideLine =null;
            } catch (Exception ex) { DispExceptionMessage(ex, null, "GuideLineH_MouseLeave", ""); }
        }
        /// <summary>
        /// 水平方向のガイドラインの上にマウスポインタを移動した
        /// </summary>
        private void GuideLineH_MouseEnter(object sender, MouseEventArgs e) {
            try {
                if (drawMode == DRAW_MODE.SET_ZOOM_RANGE) return;
                // The cursor in effect before entering is saved so leaving can put it back.
                prevCursor4GuideLineH = CanvasAreaX.Cursor;
                // The custom cursor is loaded from an application resource on each entry.
                Stream cursorStream = Application.GetResourceStream(
                    new Uri(@"pack://application:,,,/Resources/GuideHLine.cur")).Stream;
                SetCanvasCursor(new Cursor(cursorStream));
                CurCustomCursor = CustomCursors.GuideHLine;
                EnteredGuideLine = (MShape)sender;
                e.Handled = true;
            } catch (Exception ex) {
                DispExceptionMessage(ex, e, "GuideLineH_MouseEnter", "");
            }
        }

        /// <summary>
        /// ガイドラインの上で右クリックしたら、ガイドライン削除のコンテキストメニューを表示
        /// </summary>
        private void GuideLine_MouseRDown(object sender, MouseEventArgs e) {
            try {
                resetSelectedItem();
                // The menu is built anew for each right click, with one delete entry.
                ContextMenu cm = new ContextMenu();
                MenuItem ctxAdd = new MenuItem();
                ctxAdd.Header = "削除(_D)";
                ctxAdd.Height = 24;
                ctxAdd.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
                ctxAdd.Name = "Context_Del";
                Image image = new Image();
                image.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/delete16.png", 
                    UriKind.RelativeOrAbsolute));
                ctxAdd.Icon = image;
                ctxAdd.Click += GuideLineDelete_Click;
                cm.Items.Add(ctxAdd);
                // SelectedGuideLine tells GuideLineDelete_Click which line to remove; the menu's
                // Closed handler clears it again.
                SelectedGuideLine = (MShape)sender;
                cm.Closed += GuideLineDelete_Closed;
                GuideLineMenu = cm;
                cm.IsOpen = true;
                e.Handled = true;
            } catch (Exception ex) { DispExceptionMessage(ex, null, "GuideLine_MouseRDown", ""); }
        }

        /// <summary>
        /// 削除メニューを不可視状態に
        /// </summary>
        private void GuideLineDelete_Closed(object sender, RoutedEventArgs e) {
            // Runs whenever the menu closes, whether or not an entry was chosen, so the selection
            // does not carry over to the next right click.
            GuideLineMenu = null;
            SelectedGuideLine = null;
        }

        /// <summary>
        /// コンテキストメニューから削除を選択
        /// </summary>
        private void GuideLineDelete_Click(object sender, RoutedEventArgs e) {
            try {
                // Deletion consists of removing the line from CanvasAreaX.
                if (SelectedGuideLine != null) CanvasAreaX.Children.Remove(SelectedGuideLine);
                if (GuideLineMenu != null) GuideLineMenu.IsOpen = false;
                SelectedGuideLine = null;
            } catch (Exception ex) { DispExceptionMessage(ex, null, "GuideLineDelete_Click", ""); }
        }
        /// <summary>
        /// 編集領域水平方向ルーラー
        /// </summary>
        private void CanvasAreaH_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                // Outside template editing, the spread view refuses new guides unless the current
                // page's data is itself a spread; the user gets a warning and no capture starts.
                if (!TemplateEditMode && ViewSpreadTwoPage) { // [ビュー隔ページ表示]の場合
                    PageData pg = PageDatas.GetPageData(CurrentPageIdx);
                    if (!pg.SpreadTwoPage) {
                        MessageBox2.ShowOK("見開きページビューではガイドラインを作成できません。",
                            "ガイドライン作成エラー", "確認(_O)", System.Windows.MessageBoxImage.Exclamation);
                        return;
                    }
                }
                // The capture makes the release reach CanvasAreaH_MouseUp even when it happens
                // over the canvas, where the new line is placed.
                MouseIsInCanvasAreaH = true; CanvasAreaH.CaptureMouse();
            } catch (Exception ex) { DispExceptionMessage(ex, null, "CanvasAreaH_MouseLeftButtonDown", ""); }
        }

        /// <summary>
        /// ページビュー上でのPopupメニューの表示。
        /// </summary>
        public void CreatePageTitleSettingPopup(Point pos) {
            // Only one such popup is kept: the previous one is closed before the new one replaces
            // PageTitleApplyPopup.
            if (PageTitleApplyPopup != null) PageTitleApplyPopup.IsOpen = false;
            System.Windows.Controls.Primitives.Popup popup = new System.Windows.Controls.Primitives.Popup();
            PageTitleApplyPopup = popup;
            // Transparency lets the 20-unit margin around the grid stay see-through, so the drop
            // shadow drawn into it is visible.
            popup.AllowsTransparency = true;
            Grid grid = new Grid();
            grid.Background = new SolidColorBrush(Colors.White);
            grid.Margin = new Thickness(20);
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.BlurRadius = 15;
            shadow.Direction = -90;
            shadow.RenderingBias = RenderingBias.Quality;
            shadow.ShadowDepth = 2;
            grid.Effect = shadow;

            StackPanel outerStack = new StackPanel();
            outerStack.Orientation = System.Windows.Controls.Orientation.Vertical;
            StackPanel innerStackU = new StackPanel();
            StackPanel innerStackL = new StackPanel();
            outerStack.Children.Add(innerStackU);
            outerStack.Children.Add(innerStackL);
            innerStackU.Orientation = System.Windows.Controls.Orientation.Horizontal;
            innerStackL.Orientation = System.Windows.Controls.Orientation.Horizontal;
            //自動採番再表示チェックボックスの矛盾した状態
            CheckBox autoNumberingChk = new CheckBox();
            autoNumberingChk.Margin = new Thickness(30, 5, 0, 0);
            autoNumberingChk.Content = "自動採番再表示";
            autoNumberingChk.Foreground = Brushes.White;
            // The box is checked only when the current area's TEXTATTR_CUSTOM_PG attribute is
            // false; when true it is unchecked, and when the attribute is missing the box keeps
            // its default unchecked state.
            if (TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, currentTA.DefAttr) != null)
                autoNumberingChk.IsChecked = (bool)TextArea.GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_CUSTOM_PG, currentTA.DefAttr) == true ? false : true;
            innerStackU.Children.Add(autoNumberingChk);
            // Kept in a field, like NumbleApplyRange below, so the apply and close handlers can
            // read the user's choices after the popup is built.
            AutoNumberingChk = autoNumberingChk;
            outerStack.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            //以下下段部分
            Label lbl = new Label();
            lbl.Foreground = new SolidColorBrush(Colors.White);
            lbl.Margin = new Thickness(20, 5, 0, 5);
            lbl.Content = "適用範囲";
            lbl.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
            innerStackL.Children.Add(lbl);
            string[] rangeSel = { "現在のページ", "見開きページ", "全ページ" };
            ComboBox cbl = new ComboBox();
            cbl.Margin = new Thickness(10, 0, 0, 0);
            cbl.Width = 120;
            cbl.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
            // Items in order: current page, spread pages, all pages; index 0 is preselected below.
            for (int i = 0; i < rangeSel.Length; i++) {
                ComboBoxItem cbli = new ComboBoxItem();
                cbli.Content = rangeSel[i];
                cbl.Items.Add(cbli);
            }
            cbl.VerticalContentAlignment = cbl.VerticalAlignment = VerticalAlignment.Center;
            cbl.SelectedIndex = 0;
            innerStackL.Children.Add(cbl);
            NumbleApplyRange = cbl;
            Button applyButton = new Button();
            applyButton.Content = "適用";
            applyButton.VerticalAlignment = VerticalAlignment.Center;
            applyButton.Margin = new Thickness(10, 0, 0, 0);
            applyButton.Width = 60;
            applyButton.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
            applyButton.Click += NumbleApplyButton_Click;
            innerStackL.Children.Add(applyButton);
            Button cancelButton = new Button();
            cancelButton.VerticalAlignment = VerticalAlignment.Center;
            cancelButton.Margin = new Thickness(10, 0, 20, 0);
            cancelButton.Width = 60;
            cancelButton.Content = "閉じる";
            cancelButton.FontFamily = new FontFamily(CONTEXT_MENU_FONT);
            cancelButton.Click += NumbleCancelButton_Click;
            innerStackL.Children.Add(cancelButton);
            Label lbl2 = new Label();
            lbl2.Margin = new Thickness(20, 0, 0, 0);
            lbl2.Content = "※変更は、「ページ番号」・「章タイトル」の双方に同時適用";
            lbl2.Foreground = new SolidColorBrush(Color.FromRgb(179, 179, 179));
            outerStack.Children.Add(lbl2);

            grid.Children.Add(outerStack);
            popup.Child = grid;
            // The selected area takes precedence over the current one for placement.
            TextArea ta = (selectedTA != null) ? selectedTA : currentTA;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            popup.PlacementTarget = ScrollViewH;
            // For a page-number area the popup is centred over a 300-unit width and placed 200
            // units down; otherwise it sits at the left edge, 100 units down.
            popup.HorizontalOffset = ((ta != null && ta.PageNumber) ? (ScrollViewH.ActualWidth - 300) / 2 : 0);
            popup.VerticalOffset = ((ta != null && ta.PageNumber) ? 200 : 100);
            popup.IsOpen = true;
        }
    }
}
