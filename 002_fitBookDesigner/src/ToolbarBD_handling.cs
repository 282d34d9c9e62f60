/*
 * Moves selected items, checks whether an item or a text area lies beyond the paper or inside its
 * 5 mm edge band, and builds the selection and gradient handles drawn over the selected item.
 * Handles are cloned from the template paths HandleChip, HandleChipC and HandleChipG. Their sizes
 * are divided by zoomRatio so they keep a fixed on-screen size. Each handle is recorded in
 * handleList, placed on the selected object's parent canvas and wired to the shared Handle_* mouse
 * handlers. Both bounds checks convert dots to millimetres with DotToMM, do nothing unless
 * UseCustomTemplate is set, and report the offending side through minOverIs1.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using fit.BookDesigner.Properties;
using Microsoft.Win32;

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        // アイテムの移動共通
        private void MoveItemSub(object item, MouseEventArgs e, object OrgItem, params object[] additional)
        {
            // The offset is start minus current, so dragging right gives a negative value:
            // moveStart.X = 100 and a cursor at 130 give offsetX = -30. moveStart must already
            // hold the drag origin.
            Point moveCur = e.GetPosition(CanvasAreaX);
            var offsetX = moveStart.X - moveCur.X;
            var offsetY = moveStart.Y - moveCur.Y;
            double offsetXRet = 0, offsetYRet = 0;

            // Capture is released before the move, so the element stops receiving every mouse
            // event once it has been moved.
            if (((FrameworkElement)item).IsMouseCaptured)
                ((FrameworkElement)item).ReleaseMouseCapture();

            // A caller-supplied pair replaces the computed offsets. The array must then hold at
            // least two boxed doubles, because unboxing an int or reading a missing second element
            // throws.
            if (additional != null && additional.Length > 0)
            {
                offsetX = (double)additional[0];
                offsetY = (double)additional[1];
            }

            // The offsets returned through offsetXRet and offsetYRet are not used by this caller.
            MoveItemCommonSub(item, offsetX, offsetY, false, e, OrgItem, false, ref offsetXRet, ref offsetYRet, null, new object[0]);
            // Raised after every move, even when the offset is zero.
            TouchTemplateFlag = true;
        }

        // 白紙編集時はみ出しデータをチェックする
        private bool IsIntersectOutOfPaper(object item, bool CheckHorz, ref int minOverIs1, params object[] additionalValues)
        {
            // Returns true when the item's bounding box passes the paper edge plus its outer
            // margin on the checked axis. minOverIs1 becomes 1 for the left or top side and 2 for
            // the right or bottom side, and is left unchanged when nothing is over. The method
            // always returns false when UseCustomTemplate is off.
            bool IsOver = false;

            if (UseCustomTemplate)
            {
                // A null item gives position 0,0 and size 0, so only the additionalValues
                // overrides can make it fail the check.
                var mshape = (item == null ? null : (UIElement)item);
                var isLine = false;

                // mshape がnullだったので対策してみる
                var x = (mshape != null ? Canvas.GetLeft(mshape) : 0);
                var y = (mshape != null ? Canvas.GetTop(mshape) : 0);
                double wEtc = 0, hEtc = 0;

                // Types are matched exactly with GetType(), so a subclass of these types falls
                // through with width and height of 0.
                if (mshape != null && mshape.GetType() == typeof(MShape))
                {
                    // For example, X1 = 50 and X2 = 20 give x = 20 and width 30, whichever end was
                    // drawn first.
                    if (((MShape)mshape).Type == MShape.ShapeType.Line) // 直線は端点から範囲を求める
                    {
                        var shape = (MShape)mshape;
                        x = shape.X1 <= shape.X2 ? shape.X1 : shape.X2;
                        y = shape.Y1 <= shape.Y2 ? shape.Y1 : shape.Y2;
                        wEtc = Math.Abs(shape.X2 - shape.X1);
                        hEtc = Math.Abs(shape.Y2 - shape.Y1);
                        isLine = true;
                    }
                    else
                    {
                        wEtc = ((MShape)mshape).Width;
                        hEtc = ((MShape)mshape).Height;
                    }
                }
                else if (mshape != null && mshape.GetType() == typeof(ImageRect))
                {
                    wEtc = ((ImageRect)mshape).Width;
                    hEtc = ((ImageRect)mshape).Height;
                }
                else if (mshape != null && mshape.GetType() == typeof(Canvas))
                {
                    wEtc = ((Canvas)mshape).Width;
                    hEtc = ((Canvas)mshape).Height;
                }

                // Only one override applies, and the array length picks it, not the element's
                // position. Length 1 replaces x with element 0. Length 2 replaces only y with
                // element 1, and element 0 is ignored. Length 3 replaces only the width, and
                // length 4 only the height. To override the height, a caller passes four values,
                // of which only the last is read.
                if (additionalValues != null && additionalValues.Length == 1) x = (double)additionalValues[0];
                else if (additionalValues != null && additionalValues.Length == 2) y = (double)additionalValues[1];
                else if (additionalValues != null && additionalValues.Length == 3) wEtc = (double)additionalValues[2];
                else if (additionalValues != null && additionalValues.Length == 4) hEtc = (double)additionalValues[3];

                // Millimetres are needed because PaperSizeX, PaperSizeY and the margins are
                // compared in mm.
                var xMM = DotToMM(x);
                var yMM = DotToMM(y);
                var xMM2 = xMM + DotToMM(wEtc);
                var yMM2 = yMM + DotToMM(hEtc);
                // One call checks one axis only; callers needing both directions call twice.
                if (CheckHorz)
                {
                    // The left edge may sit up to PaperOuter mm left of zero. With PaperOuter = 3,
                    // xMM = -2 passes and -4 is over. The right-hand checks use >=, so touching
                    // the limit already counts as over.
                    if (xMM < -PaperOuter) // 左がはみ出た
                    {
                        IsOver = true;
                        minOverIs1 = 1;
                    }
                    else if (SpreadTwoPage) // 見開きは二ページ分の幅
                    {
                        // A spread is two pages wide. With PaperSizeX = 210 and PaperOuter = 3, a
                        // right edge at 423 mm or beyond is over.
                        if (xMM2 >= PaperSizeX * 2 + PaperOuter)
                        {
                            IsOver = true;
                            minOverIs1 = 2;
                        }
                    }
                    else if (xMM2 >= PaperSizeX + PaperOuter)
                    {
                        IsOver = true;
                        minOverIs1 = 2;
                    }
                }
                else
                {
                    // The vertical limits use separate top and bottom margins: PaperTop above zero
                    // and PaperBottom below PaperSizeY.
                    if (yMM < -PaperTop) // 天
                    {
                        IsOver = true;
                        minOverIs1 = 1;
                    }
                    else if (yMM2 >= PaperSizeY + PaperBottom) // 地
                    {
                        IsOver = true;
                        minOverIs1 = 2;
                        Debug.WriteLine("<IsIntersectOutOfPaper> Y Over yMM2=" + yMM2.ToString() + ", PaperSizeY=" + PaperSizeY.ToString());
                    }
                }
            }

            return IsOver;
        }

        // テキストがアタリを超えていないかチェックする
        private bool IsIntersectAttentionArea(TextArea text, bool CheckHorz, ref int minOverIs1, params object[] additionalValues)
        {
            // Returns true when the text area reaches into the 5 mm band along the paper edges. In
            // a spread the band also lies on either side of the centre fold. minOverIs1 is 1 for
            // left or top, 2 for right or bottom, and 3 when a box crosses the right-page side of
            // the fold band. It is left unchanged when nothing is over.
            bool IsOver = false;

            if (UseCustomTemplate)
            {
                // A null text gives zero geometry. That is expected while a new area is being
                // dragged, because the rubber band supplies the values below.
                var x = (text != null ? Canvas.GetLeft(text) : 0);
                var y = (text != null ? Canvas.GetTop(text) : 0);
                var wEtc = (text != null ? text.Width : 0);
                var hEtc = (text != null ? text.Height : 0);
                // While a new text area is being drawn, RubberRect's geometry replaces the text's
                // geometry, so the check follows the rectangle under the mouse.
                if (drawMode == DRAW_MODE.DRAW_TEXT_AREA) // マウスドラッグ中(まだ非登録)
                {
                    x = Canvas.GetLeft(RubberRect);
                    y = Canvas.GetTop(RubberRect);
                    wEtc = RubberRect.Width;
                    hEtc = RubberRect.Height;
                }
                // The override is chosen by array length in the same way as in
                // IsIntersectOutOfPaper: length 1 sets x, 2 sets y, 3 sets width and 4 sets
                // height.
                if (additionalValues != null && additionalValues.Length == 1) x = (double)additionalValues[0];
                else if (additionalValues != null && additionalValues.Length == 2) y = (double)additionalValues[1];
                else if (additionalValues != null && additionalValues.Length == 3) wEtc = (double)additionalValues[2];
                else if (additionalValues != null && additionalValues.Length == 4) hEtc = (double)additionalValues[3];

                var xMM = DotToMM(x);
                var yMM = DotToMM(y);
                var xMM2 = xMM + DotToMM(wEtc);
                var yMM2 = yMM + DotToMM(hEtc);
                // Narrow boxes need their own fold check below, because a box no wider than the 10
                // mm fold band can lie inside it without crossing either of its edges.
                var NarrowRW = DotToMM(wEtc) <=10; // テキストエリアの幅が10mm以下のとき

                if (CheckHorz) // 横書き
                {
                    // Both a negative dot position and a start closer than 5 mm to the left edge
                    // count as a left overrun.
                    if (x < 0 || xMM < 5 )
                    {
                        IsOver = true;
                        minOverIs1 = 1;
                    }
                    else if (SpreadTwoPage)
                    {
                        // The left page spans 0 to PaperSizeX and the right page spans PaperSizeX
                        // to twice that. With PaperSizeX = 182 the fold band is 177 to 187 mm. A
                        // box from 180 to 190 ends past 187 and starts before it, so it gives 3. A
                        // box from 150 to 180 fails this test but passes the next one, giving 2.
                        if (xMM2 > PaperSizeX + 5 && xMM < PaperSizeX + 5)
                        {
                            IsOver = true;
                            minOverIs1 = 3;
                        }
                        else if (xMM < PaperSizeX - 5 && xMM2 > PaperSizeX - 5)
                        {
                            IsOver = true;
                            minOverIs1 = 2;
                        }
                        else if(xMM2 > PaperSizeX * 2 - 5 && xMM >= PaperSizeX + 5) // 右端オーバーかつ右ページの右
                        {
                            IsOver = true;
                            minOverIs1 = 2;
                        }
                        else if (NarrowRW && xMM >= PaperSizeX - 5 && xMM2 <= PaperSizeX + 5)
                        {
                            IsOver = true;
                            minOverIs1 = 2;
                        }
                    }
                    else if ( xMM >= PaperSizeX - 5 || xMM2 >= PaperSizeX - 5)
                    {
                        IsOver = true;
                        minOverIs1 = 2;
                    }
                }
                else // 正確ではないが アタリの縦チェック
                {
                    // Vertically only the top and bottom bands are checked; no fold band applies
                    // in this direction.
                    if (y < 0 || yMM < 5)
                    {
                        IsOver = true;
                        minOverIs1 = 1;
                    }
                    else if (yMM >= PaperSizeY - 5 || yMM2 >= PaperSizeY - 5)
                    {
                        IsOver = true;
                        minOverIs1 = 2;
                    }
                }
            }

            return IsOver;
        }

        // Pathの外接矩形を求める
        private Rect GetPathBounds(Path path)
        {
            // With these seed values the box is only correct for coordinates between 0 and 9999.
            double xMin = 9999.0, yMin = 9999.0;
            double xMax = 0, yMax = 0;
            var sg = (PathGeometry)path.Data;

            // Only the first figure is measured. Of its segments, only LineSegment end points and
            // a QuadraticBezierSegment's end point Point2 are counted, so curve control points and
            // other segment types add nothing.
            PathFigure pf = sg.Figures[0];
            GetMinMaxXY(ref xMin, ref yMin, ref xMax, ref yMax, pf.StartPoint.X, pf.StartPoint.Y);
            for (int i = 0; i < pf.Segments.Count; i++)
            {
                if (pf.Segments[i].GetType() == typeof(LineSegment))
                {
                    var p = (LineSegment)pf.Segments[i];
                    GetMinMaxXY(ref xMin, ref yMin, ref xMax, ref yMax, p.Point.X, p.Point.Y);
                }
                else if (pf.Segments[i].GetType() == typeof(QuadraticBezierSegment))
                {
                    var p = (QuadraticBezierSegment)pf.Segments[i];
                    GetMinMaxXY(ref xMin, ref yMin, ref xMax, ref yMax, p.Point2.X, p.Point2.Y);
                }
            }

            // For points spanning x 10 to 60 and y 5 to 25, the result is Rect(10, 5, 50, 20).
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }


        /// <summary>
        /// Adds a cyan resize handle at the image's current display corner. A selected image takes
        /// priority over a selected illustration.
        /// </summary>
        private void addHandleImageResize()
        {
            ImageRect imgT1 = (selectedImage != null ? (ImageRect)selectedImage : selectedIllust);
            // No handle is added when the image has no file name, its file no longer exists, or it
            // has no Source.
            if (imgT1.FileName == "" || !System.IO.File.Exists(imgT1.FileName) || imgT1.Source == null)
                return;

            var handleResize = (Path)DeepCopy(HandleChip);
            handleResize.Name = "HandleResize_" + imgT1.Name;
            var x = Canvas.GetLeft(imgT1);
            var y = Canvas.GetTop(imgT1);
            // Source must be a BitmapImage; any other ImageSource makes this cast throw.
            var bmp = (BitmapImage)imgT1.Source;

            // 画像原寸指定が入っているときは、サイズ0は原寸であるので、それがわかるようにする
            if (imgT1.ImageResizeX == -1)
            {
                // With the original-size marker of -1, the handle sits at the bitmap's own size
                // converted from 300 dpi to 96 dpi. Otherwise it sits at the stored ImageResizeX
                // and ImageResizeY offsets.
                x = x + imgT1.Convert300dpiTo96dpi(bmp.Width);
                y = y + imgT1.Convert300dpiTo96dpi(bmp.Height);
            }
            else
            {
                x = x + imgT1.ImageResizeX;
                y = y + imgT1.ImageResizeY;
            }

            var gHs = (CombinedGeometry)handleResize.Data;
            var gHs2 = (GeometryGroup)gHs.Geometry1;
            var handle = (RectangleGeometry)gHs2.Children[0];
            // The square spans x - 3 to x + 4 in units divided by zoomRatio, so it stays 7 screen
            // pixels wide. At zoomRatio 2 it covers x - 1.5 to x + 2.
            handle.Rect = new Rect( x - 3 / zoomRatio, y - 3 / zoomRatio, 7 / zoomRatio, 7 / zoomRatio);
            handleResize.Fill = new SolidColorBrush(Colors.Cyan);

            handleResize.Visibility = Visibility.Visible;
            // The handle is kept in handleList together with every other handle and assist line
            // created in this code.
            handleList.Add(handleResize);
            handleResize.MouseLeftButtonUp += Handle_MouseUp;
            handleResize.MouseDown += Handle_MouseDown;
            handleResize.MouseMove += Handle_MouseMove;
            handleResize.MouseLeave += Handle_MouseLeave;
            handleResize.ToolTip = "拡大か縮小する範囲を指定します";
            // The image's Parent must be a Canvas for the handle to be added.
            Panel.SetZIndex(handleResize, LAYER_HANDLE);
            ((Canvas)imgT1.Parent).Children.Add(handleResize);
        }

        /// <summary>
        /// Places the layout handles first, chosen by the selected object's exact type. Gradient
        /// handles follow for boxes, ellipses and paths with a gradient fill. A null object adds
        /// nothing.
        /// </summary>
        private void addHandles(object selectedObj)
        {
            if (selectedObj == null) return;

            double x, y;
            Type SType = selectedObj.GetType();
            // No handles are shown unless template editing or a custom template is active.
            if (!TemplateEditMode && !UseCustomTemplate) return;

            // A straight line gets exactly two square handles, one on each end point.
            if (SType == typeof(MShape) && ((MShape)selectedObj).Type == MShape.ShapeType.Line) // 直線は両端にハンドル
            {
                var shape = (MShape)selectedObj;
                addHandle(selectedObj, shape.X1, shape.Y1, "Free1");
                addHandle(selectedObj, shape.X2, shape.Y2, "Free2");
            }
            else if (SType == typeof(Canvas)) // フリーハンド描画
            {
                var imcv = (Canvas)selectedObj;
                x = Canvas.GetLeft(imcv);
                y = Canvas.GetTop(imcv);
                // Freehand canvases get four round white corner handles. The trailing true marks
                // them as auxiliary, so they receive no mouse or key handlers.
                addHandle(selectedObj, x, y, "LeftTop", false, Colors.White, true);
                addHandle(selectedObj, x, y + imcv.Height, "LeftBottom", false, Colors.White, true);
                addHandle(selectedObj, x + imcv.Width, y, "RightTop", false, Colors.White, true);
                addHandle(selectedObj, x + imcv.Width, y + imcv.Height, "RightBottom", false, Colors.White, true);
            }
            else if ( SType == typeof(MShape) &&
                (((MShape)selectedObj).Type == MShape.ShapeType.Box || ((MShape)selectedObj).Type == MShape.ShapeType.Ellipse) ) // ボックスと楕円
            {
                Shape shape = (Shape)selectedObj;
                x = Canvas.GetLeft(shape);
                y = Canvas.GetTop(shape);
                // Boxes and ellipses get eight handles: four corners and the midpoints of each
                // side.
                addHandle(selectedObj, x, y, "LeftTop");
                addHandle(selectedObj, x, y + shape.Height, "LeftBottom");
                addHandle(selectedObj, x + shape.Width, y, "RightTop");
                addHandle(selectedObj, x + shape.Width, y + shape.Height, "RightBottom");
                addHandle(selectedObj, x + shape.Width / 2, y, "UpDown1");
                addHandle(selectedObj, x + shape.Width / 2, y + shape.Height, "UpDown2");
                addHandle(selectedObj, x, y + shape.Height / 2, "LeftRight1");
                addHandle(selectedObj, x + shape.Width, y + shape.Height / 2, "LeftRight2");
                // Only boxes whose SType is not 5 also get the Corner handle.
                if (((MShape)selectedObj).Type == MShape.ShapeType.Box && ((MShape)selectedObj).SType != 5) // 角丸を変更するCornerハンドル
                    addHandleCorner(selectedObj, x, y, "Corner");
            }
            else if (SType== typeof(Path))
            {
                Path pthT1 = (Path)selectedObj;
                // The bounds are seeded with MaxValue and MinValue so the first path point always
                // replaces them.
                var xMin = double.MaxValue;
                var yMin = double.MaxValue;
                var xMax = double.MinValue;
                var yMax = double.MinValue;
                GetMinXY4Path(pthT1, ref xMin, ref yMin);
                GetMaxXY4Path(pthT1, ref xMax, ref yMax);
                x = xMin;
                y = yMin;
                var wEtc = xMax - xMin;
                var hEtc = yMax - yMin;
                addHandle(selectedObj, x, y, "LeftTop");
                addHandle(selectedObj, x, y + hEtc, "LeftBottom");
                addHandle(selectedObj, x + wEtc, y, "RightTop");
                addHandle(selectedObj, x + wEtc, y + hEtc, "RightBottom");
                addHandle(selectedObj, x + wEtc / 2, y, "UpDown1");
                addHandle(selectedObj, x + wEtc / 2, y + hEtc, "UpDown2");
                addHandle(selectedObj, x, y + hEtc / 2, "LeftRight1");
                addHandle(selectedObj, x + wEtc, y + hEtc / 2, "LeftRight2");
            }
            else if (SType == typeof(ImageRect)) // 画像
            {
                var imrT1 = (ImageRect)selectedObj;
                double wEtc, hEtc;
                x = Canvas.GetLeft(imrT1);
                y = Canvas.GetTop(imrT1);
                wEtc = imrT1.Width;
                hEtc = imrT1.Height;
                addHandle(selectedObj, x, y, "LeftTop");
                addHandle(selectedObj, x, y + hEtc, "LeftBottom");
                addHandle(selectedObj, x + wEtc, y, "RightTop");
                addHandle(selectedObj, x + wEtc, y + hEtc, "RightBottom");
                addHandle(selectedObj, x + wEtc / 2, y, "UpDown1");
                addHandle(selectedObj, x + wEtc / 2, y + hEtc, "UpDown2");
                addHandle(selectedObj, x, y + hEtc / 2, "LeftRight1");
                addHandle(selectedObj, x + wEtc, y + hEtc / 2, "LeftRight2");
                // Images also get the MvImage handle anchored at their top-left corner.
                addHandleMvImage(selectedObj, x, y, "MvImage");
            }
            else if (SType == typeof(TextArea)) // テキストエリア
            {
                var txtT1 = (TextArea)selectedObj;
                x = Canvas.GetLeft(txtT1);
                y = Canvas.GetTop(txtT1);
                addHandle(selectedObj, x, y, "LeftTop");
                addHandle(selectedObj, x, y + txtT1.Height, "LeftBottom");
                addHandle(selectedObj, x + txtT1.Width, y, "RightTop");
                addHandle(selectedObj, x + txtT1.Width, y + txtT1.Height, "RightBottom");
                addHandle(selectedObj, x + txtT1.Width / 2, y, "UpDown1");
                addHandle(selectedObj, x + txtT1.Width / 2, y + txtT1.Height, "UpDown2");
                addHandle(selectedObj, x, Canvas.GetTop(txtT1) + txtT1.Height / 2, "LeftRight1");
                addHandle(selectedObj, x + txtT1.Width, y + txtT1.Height / 2, "LeftRight2");
            }

            // グラデーションフィルを編集するハンドル
            if (SType == typeof(MShape) &&
                (((MShape)selectedObj).Type == MShape.ShapeType.Box || ((MShape)selectedObj).Type == MShape.ShapeType.Ellipse))
            {
                var shape = (MShape)selectedObj;
                // Brush points are relative to the shape, from 0 to 1. For a shape at left 40 with
                // width 100, StartPoint.X = 0.2 puts Gradient1 at x = 60.
                if (shape.Fill != null && shape.Fill.GetType() == typeof(LinearGradientBrush))
                {
                    var lBrush = (LinearGradientBrush)shape.Fill;
                    var xGra = Canvas.GetLeft(shape);
                    var yGra = Canvas.GetTop(shape);
                    double xGra1, yGra1, xGra2, yGra2;

                    addHandleGradation(selectedObj, xGra + (xGra1 = lBrush.StartPoint.X * shape.Width),
                                                    yGra + (yGra1 = lBrush.StartPoint.Y * shape.Height),
                                       "Gradient1");
                    addHandleGradation(selectedObj, xGra + (xGra2 = lBrush.EndPoint.X * shape.Width),
                                                    yGra + (yGra2 = lBrush.EndPoint.Y * shape.Height),
                                       "Gradient2");

                    // Only the inner stops get handles, so with two or fewer stops the loop does
                    // not run. Each inner handle is placed at the shape's left edge plus (end -
                    // start) times the stop offset. With start 20, end 80 and offset 0.5, that
                    // gives left + 30.
                    for (var i = 1; i < lBrush.GradientStops.Count - 1; i++)
                    {
                        var gStp = lBrush.GradientStops[i];
                        var strT1 = string.Format("GradientI{0}", i);

                        addHandleGradation(selectedObj, xGra + (xGra2-xGra1)*gStp.Offset,
                                                        yGra + (yGra2-yGra1)*gStp.Offset,
                                           strT1);
                    }
                }
                else if (shape.Fill != null && shape.Fill.GetType() == typeof(RadialGradientBrush))
                {
                    var xGra = Canvas.GetLeft(shape);
                    var yGra = Canvas.GetTop(shape);
                    var rBrush = (RadialGradientBrush)shape.Fill;

                    addHandleGradation(selectedObj, xGra + rBrush.Center.X * shape.Width,
                                                    yGra + rBrush.Center.Y * shape.Height,
                                       "Gradient3");

                    // RadiusGra sits at centre plus radius, scaled by size. With Center 0.5,
                    // RadiusX 0.5 and width 100, it lands at left + 100.
                    addHandleGradation(selectedObj, xGra + (rBrush.Center.X + rBrush.RadiusX) * shape.Width,
                                                    yGra + (rBrush.Center.Y + rBrush.RadiusY) * shape.Height,
                                       "RadiusGra");

                    // Inner radial stop handles are placed from the shape's geometric centre,
                    // moving diagonally by half the size times the offset. They do not depend on
                    // the brush's Center or Radius.
                    var radX_ = shape.Width / 2;
                    var radY_ = shape.Height / 2;
                    for (var i = 1; i < rBrush.GradientStops.Count - 1; i++)
                    {
                        var gStp = rBrush.GradientStops[i];
                        var strT1 = string.Format("GradientI{0}", i);

                        addHandleGradation(selectedObj, xGra + radX_ + radX_ * gStp.Offset,
                                                        yGra + radY_ + radY_ * gStp.Offset,
                                           strT1);
                    }
                }
            }

            if (SType == typeof(Path))
            {
                // Path gradients are placed within the GetPathBounds rectangle, which measures the
                // first figure only. No inner-stop handles are added for paths.
                var rect = GetPathBounds((Path)selectedObj);
                var shape = (Shape)selectedObj;

                if (shape.Fill != null && shape.Fill.GetType() == typeof(LinearGradientBrush))
                {
                    var lBrush = (LinearGradientBrush)shape.Fill;
                    addHandleGradation(selectedObj, rect.X + lBrush.StartPoint.X * rect.Width,
                                                    rect.Y + lBrush.StartPoint.Y * rect.Height,
                                       "Gradient1");
                    addHandleGradation(selectedObj, rect.X + lBrush.EndPoint.X * rect.Width,
                                                    rect.Y + lBrush.EndPoint.Y * rect.Height,
                                        "Gradient2");
                }
                else if (shape.Fill != null && shape.Fill.GetType() == typeof(RadialGradientBrush))
                {
                    var rBrush = (RadialGradientBrush)shape.Fill;

                    addHandleGradation(selectedObj, rect.X + rBrush.Center.X * rect.Width,
                                                    rect.Y + rBrush.Center.Y * rect.Height,
                                       "Gradient3");

                    addHandleGradation(selectedObj, rect.X + (rBrush.Center.X + rBrush.RadiusX) * rect.Width,
                                                    rect.Y + (rBrush.Center.Y + rBrush.RadiusY) * rect.Height,
                                       "RadiusGra");
                }
            }
        }

        /// <summary>
        /// Lowers minX and minY to the smallest coordinate in every figure, so the caller must seed
        /// them with large values. A figure's start point counts only when the figure has at least
        /// one segment. LineSegment and BezierSegment points count, including the cubic control
        /// points. QuadraticBezierSegment and other segment types add nothing here, unlike in
        /// GetPathBounds.
        /// </summary>
        private void GetMinXY4Path(Path path, ref double minX, ref double minY)
        {
            PathGeometry pathGeometry = (PathGeometry)path.Data;
            PathFigureCollection pathFigures = pathGeometry.Figures;
            for (int i = 0; i < pathFigures.Count; i++)
            {
                PathFigure pathFigure = pathFigures[i];
                for (int j = 0; j < pathFigure.Segments.Count; j++)
                {
                    minX = Math.Min(minX, pathFigure.StartPoint.X);
                    minY = Math.Min(minY, pathFigure.StartPoint.Y);

                    if (pathFigure.Segments[j].GetType() == typeof(LineSegment))
                    {
                        LineSegment lineSeg = (LineSegment)pathFigure.Segments[j];
                        minX = Math.Min(minX, lineSeg.Point.X);
                        minY = Math.Min(minY, lineSeg.Point.Y);
                    }
                    else if (pathFigure.Segments[j].GetType() == typeof(BezierSegment))
                    {
                        BezierSegment bezierSeg = (BezierSegment)pathFigure.Segments[j];
                        minX = Math.Min(minX, bezierSeg.Point1.X);
                        minY = Math.Min(minY, bezierSeg.Point1.Y);
                        minX = Math.Min(minX, bezierSeg.Point2.X);
                        minY = Math.Min(minY, bezierSeg.Point2.Y);
                        minX = Math.Min(minX, bezierSeg.Point3.X);
                        minY = Math.Min(minY, bezierSeg.Point3.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors GetMinXY4Path for the maxima and follows the same rules on start points and
        /// segment types. The caller must seed maxX and maxY with small values.
        /// </summary>
        private void GetMaxXY4Path(Path path, ref double maxX, ref double maxY)
        {
            PathGeometry pathGeometry = (PathGeometry)path.Data;
            PathFigureCollection pathFigures = pathGeometry.Figures;
            for (int i = 0; i < pathFigures.Count; i++)
            {
                PathFigure pathFigure = pathFigures[i];
                for (int j = 0; j < pathFigure.Segments.Count; j++)
                {
                    maxX = Math.Max(maxX, pathFigure.StartPoint.X);
                    maxY = Math.Max(maxY, pathFigure.StartPoint.Y);
                    if (pathFigure.Segments[j].GetType() == typeof(LineSegment))
                    {
                        LineSegment lineSeg = (LineSegment)pathFigure.Segments[j];
                        maxX = Math.Max(maxX, lineSeg.Point.X);
                        maxY = Math.Max(maxY, lineSeg.Point.Y);
                    }
                    else if (pathFigure.Segments[j].GetType() == typeof(BezierSegment))
                    {
                        BezierSegment bezierSeg = (BezierSegment)pathFigure.Segments[j];
                        maxX = Math.Max(maxX, bezierSeg.Point1.X);
                        maxY = Math.Max(maxY, bezierSeg.Point1.Y);
                        maxX = Math.Max(maxX, bezierSeg.Point2.X);
                        maxY = Math.Max(maxY, bezierSeg.Point2.Y);
                        maxX = Math.Max(maxX, bezierSeg.Point3.X);
                        maxY = Math.Max(maxY, bezierSeg.Point3.Y);
                    }
                }
            }
        }

        // アシスト線-Bezier
        private void AddBezierAssistLine(double x1, double y1, double x2, double y2)
        {
            var lLine = new Line();
            lLine.X1 = x1; lLine.Y1 = y1; lLine.X2 = x2; lLine.Y2 = y2;
            lLine.Stroke = new SolidColorBrush(Colors.BlueViolet);
            // Both the stroke width and the 4-unit dashes are divided by zoomRatio, so they look
            // the same at every zoom.
            lLine.StrokeThickness = 1 / zoomRatio;
            Panel.SetZIndex(lLine, 888);
            var daC = new DoubleCollection();
            daC.Add(4 / zoomRatio);
            daC.Add(4 / zoomRatio);
            lLine.StrokeDashArray = daC;

            handleList.Add(lLine);
            // This later SetZIndex call is the one that takes effect, leaving the line on the
            // LAYER_HANDLE_SUB layer.
            Panel.SetZIndex(lLine, LAYER_HANDLE_SUB);
            // Assist lines always go on CanvasAreaX and into handleList, whatever the selected
            // object's parent is.
            CanvasAreaX.Children.Add(lLine);
        }

        //-------------------------------------
        private void addHandle(object selectedObj, double x, double y, string strSufix)
        {
            // The default handle is an interactive white square.
            addHandle(selectedObj, x, y, strSufix, false, Colors.White);
        }

        private void addHandle(object selectedObj, double x, double y, string strSufix,
                               bool IsLorC, // 角なら:false つまりrectTでなく:true つまりellipseT
                               Color color, // Lineと頂点は白 (Colors.LightGreenは例外的にhandleのFillとStrokeを変更なし)
                               params object[] additionals)
        {
            // IsLorC selects the template: false clones the square HandleChip and true clones the
            // round HandleChipC.
            Path handle = !IsLorC ? (Path)DeepCopy(HandleChip) : (Path)DeepCopy(HandleChipC);
            bool IsAuxLine = false; // trueならマウスイベントを付けない
            // If present, the first extra argument must be a boxed bool; true makes this an
            // auxiliary handle.
            if (additionals != null && additionals.Length > 0)
                IsAuxLine = (bool)additionals[0];

            // The name joins the suffix and the owner's name, for example "HandleLeftTop_box1" for
            // an object named box1.
            handle.Name = "Handle" + strSufix + "_" + ((FrameworkElement)selectedObj).Name;
            var gHs = (CombinedGeometry)handle.Data;
            var gHs2 = (GeometryGroup)gHs.Geometry1;
            if (!IsLorC)
            {
                // 通常
                var rect = (RectangleGeometry)gHs2.Children[0];
                rect.Rect = new Rect(x - 3 / zoomRatio, y - 3 / zoomRatio, 7 / zoomRatio, 7 / zoomRatio);
            }
            else
            {
                // 円形ハンドル
                var elli = (EllipseGeometry)gHs2.Children[0];
                elli.Center = new Point(x, y);
                // The round handle has radius 4 / zoomRatio, so it keeps 8 screen pixels across at
                // any zoom.
                elli.RadiusX = elli.RadiusY = 4 / zoomRatio;

                // Color is applied only to round handles. LightGreen keeps the template's fill and
                // stroke; any other colour becomes the fill, with a magenta outline.
                if (color != Colors.LightGreen)
                {
                    handle.Fill = new SolidColorBrush(color);
                    handle.Stroke = new SolidColorBrush(Colors.Magenta);
                }
            }
            handle.StrokeThickness = 1 / zoomRatio;

            handle.Visibility = Visibility.Visible;
            handleList.Add(handle);
            if (!IsAuxLine)
            {
                handle.MouseLeftButtonUp += Handle_MouseUp;
                handle.MouseDown += Handle_MouseDown;
                handle.MouseMove += Handle_MouseMove;
                handle.MouseLeave += Handle_MouseLeave;
                handle.MouseEnter += Handle_MouseEnter;
                handle.KeyDown += Handle_KeyDown;
                handle.MouseRightButtonDown += Handle_MouseRDown;
            }

            // The tooltip test looks at the whole name, owner's name included. An object whose
            // name contains "Center" therefore gets this tooltip on every handle.
            if (handle.Name.Contains("Center"))
            {
                var spTT = new StackPanel();
                spTT.Orientation = Orientation.Vertical;
                spTT.Background = new SolidColorBrush(Colors.Transparent);

                const string TT_FNBase = "pack://application:,,,/Resources/";

                var imgI_Tab = new Image();
                imgI_Tab.Source = new BitmapImage(new Uri( TT_FNBase + "Tab2Menu96x32.png", UriKind.RelativeOrAbsolute ));
                imgI_Tab.Opacity = 0.7;
                spTT.Children.Add(imgI_Tab);

                var lblD = new Label();
                lblD.Content = "TABキーを入力するとメニューが表示されます";
                lblD.Opacity = 0.7;
                spTT.Children.Add(lblD);
                handle.ToolTip = spTT;
            }

            Panel.SetZIndex(handle, LAYER_HANDLE);
            // Objects not yet placed in a parent get their handles on CanvasAreaX; otherwise the
            // parent must be a Canvas.
            if (((FrameworkElement)selectedObj).Parent == null) CanvasAreaX.Children.Add(handle);
            else ((Canvas)((FrameworkElement)selectedObj).Parent).Children.Add(handle);
        }

        private void addHandleGradation(object selectedObj, double x, double y, string strSufix)
        {
            // Builds a diamond handle for gradient editing from the HandleChipG template.
            Path handle = DeepCopyPath(HandleChipG);

            handle.Name = "Handle" + strSufix + "_" + ((FrameworkElement)selectedObj).Name;
            var gHs = (PathGeometry)handle.Data;
            var pFigure = gHs.Figures[0];
            // s is half the diamond's diagonal. At zoomRatio 1, s = 5 and Gradient1 moves 10 down,
            // while Gradient2 and inner-stop handles move 10 up. Gradient3 and RadiusGra stay on
            // their point.
            var s = 5 / zoomRatio;
            if (strSufix == "Gradient1")
                y += (s*2);
            else if (strSufix == "Gradient2")
                y -= (s*2);
            else if(strSufix.Contains("GradientI"))
                y -= (s*2);

            // The template must hold at least three LineSegments; their points become the right,
            // bottom and left corners after the top start point.
            pFigure.StartPoint = new Point(x, y-s);
            ((LineSegment)pFigure.Segments[0]).Point = new Point(x+s, y);
            ((LineSegment)pFigure.Segments[1]).Point = new Point(x, y+s);
            ((LineSegment)pFigure.Segments[2]).Point = new Point(x-s, y);
            handle.StrokeThickness = 1 / zoomRatio;

            handle.Visibility = Visibility.Visible;
            handleList.Add(handle);
            // Unlike addHandle, this reacts to any button release and attaches no MouseEnter or
            // KeyDown handler.
            handle.MouseUp += Handle_MouseUp;
            handle.MouseDown += Handle_MouseDown;
            handle.MouseMove += Handle_MouseMove;
            handle.MouseLeave += Handle_MouseLeave;
            handle.MouseRightButtonDown += Handle_MouseRDown;
            // The selected object's Parent must be a Canvas; there is no fallback to CanvasAreaX
            // here.
            Panel.SetZIndex(handle, LAYER_HANDLE);
            ((Canvas)((FrameworkElement)selectedObj).Parent).Children.Add(handle);
        }
    }
}
