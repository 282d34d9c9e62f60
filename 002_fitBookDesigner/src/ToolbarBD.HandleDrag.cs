/*
 * Applies one mouse-move step of dragging an edit handle to the shape, image or text item that the
 * handle belongs to. The first move that passes the threshold records an undo entry and, when the
 * selected shape is a Path, a baseline copy; later moves of the same drag reuse that state. The
 * item's exact type and the handle's name choose the branch: line endpoints, box corner radius,
 * radial or linear gradient points, box and ellipse edges, path scaling, image radius, position,
 * scale and edges, or text box edges. Each editing branch writes the new geometry and stamps the
 * item's Uid; most also check page or attention-area limits, snap to guides and, under a custom
 * template outside template edit mode, store the result as per-page additional data.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using C1.WPF;
using Microsoft.Win32;


namespace fit.BookDesigner
{
    /// <summary>
    /// ツールバー＋ステータスバーのＵＩパーツ
    /// </summary>
    public partial class ToolbarBD : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// 座標点の属性を変化する
        /// </summary>
        /// <param name="e"></param>
        /// <param name="handleChip"></param>
        private void moveHandlePos(MouseEventArgs e, System.Windows.Shapes.Path handleChip)
        {
            // Set whenever a limit check rejects or pins a coordinate; the line, box and text
            // branches pass it to SetGuideMessage as a warning text.
            bool OutOfPaper = false;
            // The pointer is read relative to the handle chip, and every branch below compares it
            // directly with Canvas.GetLeft/GetTop of the item, so both are used as one coordinate
            // space.
            Point positionM = e.GetPosition(handleChip);

            // HandleOpSetup marks a drag whose first real movement has not happened yet; this
            // block runs once per drag and then clears the flag, so the threshold and the undo
            // step are not repeated.
            if (HandleOpSetup)
            {
                // Offset from the press position HandleDownPos, used only to decide whether the
                // drag has really started.
                double offsetX = positionM.X - HandleDownPos.X;
                double offsetY = positionM.Y - HandleDownPos.Y;

                double distance = Math.Sqrt(offsetX* offsetX + offsetY * offsetY);
                // The distance is scaled by zoomRatio before it is compared with MoveStartDist.
                // Example: a 3-unit offset at zoomRatio 2 compares as 6, so with MoveStartDist 5
                // the drag starts, while at zoomRatio 1 it is ignored and HandleOpSetup stays true
                // for the next move.
                if (Math.Abs(distance * zoomRatio) < (double)actSettings.MoveStartDist)    // 微動の場合は操作には入らない
                    return;

                // Returning here also leaves HandleOpSetup set, so the setup is tried again on the
                // next move.
                if (selectedHandle == null) return;

                //----------
                // Undo対応
                //----------
                string selectedHandleName = selectedHandle.Name;
                // The item name follows the first underscore of the handle name. Example: "H_Box3"
                // gives "Box3"; with no underscore IndexOf returns -1 and Substring(0) keeps the
                // whole name.
                int ps = selectedHandleName.IndexOf('_');
                string toolChipaName = selectedHandleName.Substring(ps + 1);
                int ii = -1;
                // The lookup fills ii with the item's index on the canvas, which AddToUndo
                // receives together with the item.
                Object obj = GetObjectFromCanvasByName(toolChipaName, true, ref ii);
                // The undo entry is added before any geometry below is touched, so it is taken
                // while the item still has its pre-drag values.
                AddToUndo(obj, UndoManager.DataTypes.UPDATE, -1, ii);

                // Clearing the flag here makes every later move of this drag skip the threshold
                // and the undo step.
                HandleOpSetup = false;
                // The path branch computes its scale ratios from this copy's bounds and rebuilds
                // each point from it, so the copy has to be taken once, here at the start of the
                // drag.
                if (selectedShape != null && selectedShape.GetType() == typeof(System.Windows.Shapes.Path))
                    SavePathForHandleMove = DeepCopyPath((System.Windows.Shapes.Path)selectedShape);
            }
            //--------------
            // 線分操作
            //--------------
            Object theobj = GetItemObjectFromHandleChip(handleChip);
            // Types are compared with ==, so a subclass of MShape, Path, ImageRect or TextArea
            // matches none of the branches.
            Type type = theobj.GetType();

            // The pointer is adjusted for the guides before any branch uses it; the branches then
            // snap their resulting edges again with CheckAndAdjustPos4SnapToGuide.
            AdjustMousePos4SnapToGuide(ref positionM);

            // retval is shared by every limit check in this method and overwritten by each call,
            // so each branch reads it right after its own check; the branches treat 1 as an
            // overrun on the left or top side and 2 as one on the right or bottom side.
            int retval = 0;
            // Lines only: Free1 moves the endpoint (X1, Y1) and Free2 moves (X2, Y2). This if is
            // not part of the else-if chain below, so a line still runs through those tests, none
            // of which match it.
            if (type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Line)       // 線分を直線で移動
            {
                MShape mLinetheobj = (MShape)theobj;

                if (handleChip.Name.Contains("Free1"))
                {
                    // With Shift held, the moving endpoint is locked to the other endpoint's row
                    // or column, depending on which axis the pointer has moved further along.
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)  // Shiftキー同時押下=>垂直、水平移動
                    {
                        // When the horizontal distance from X2 is the larger one, point 1 takes
                        // the pointer's X and copies Y2, so both ends share one Y. Example:
                        // X2=100, Y2=50, pointer (180, 70): 80 > 20, so point 1 becomes (180, 50).
                        if (Math.Abs(mLinetheobj.X2 - positionM.X) > Math.Abs(mLinetheobj.Y2 - positionM.Y))    // 垂直
                        {
                            // The fourth argument carries the candidate X of the moving point;
                            // when the check fails, X1 keeps its old value and only the warning
                            // flag is raised.
                            if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, positionM.X) == false)  // 枠外チェック：枠外に出たらX方向は無視
                            {
                                mLinetheobj.X1 = positionM.X;

                                Point pt = new Point(mLinetheobj.X1, mLinetheobj.Y1);
                                // The snapped point is applied only on the axis the Shift lock
                                // leaves free, and only when the snap mode covers that axis.
                                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                                {
                                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                                        mLinetheobj.X1 = pt.X;     // ガイドに吸着
                                }
                            }
                            else
                                OutOfPaper = true;

                            // 対角線上の点Y2から垂直に移動
                            if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, positionM.Y) == false)  // 枠外チェック：枠外に出たらY方向は無視
                            {
                                // Y1 is copied from Y2 only when the check on the pointer's Y
                                // passes; if it fails, the line keeps its previous Y1.
                                mLinetheobj.Y1 = mLinetheobj.Y2;
                            }
                            else
                                OutOfPaper = true;
                        }
                        else// 水平
                        {
                            // 対角線上の点Y2から垂直に移動
                            if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, positionM.Y) == false)  // 枠外チェック：枠外に出たらY方向は無視
                            {
                                // In this case point 1 takes the pointer's Y and, further down,
                                // copies X2, so both ends share one X.
                                mLinetheobj.Y1 = positionM.Y;

                                Point pt = new Point(mLinetheobj.X1, mLinetheobj.Y1);
                                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                                {
                                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                                        mLinetheobj.Y1 = pt.Y;     // ガイドに吸着
                                }
                            }
                            else
                                OutOfPaper = true;

                            if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, positionM.X) == false)  // 枠外チェック：枠外に出たらX方向は無視
                            {
                                mLinetheobj.X1 = mLinetheobj.X2;
                            }
                            else
                                OutOfPaper = true;
                        }
                    }
                    else
                    {
                        // Without Shift each axis is checked and updated on its own, so a drag
                        // past one page edge still follows the pointer along the other axis.
                        if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, positionM.X) == false)  // 枠外チェック：枠外に出たらX方向は無視
                            mLinetheobj.X1 = positionM.X;

                        if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, positionM.Y) == false)  // 枠外チェック：枠外に出たらY方向は無視
                            mLinetheobj.Y1 = positionM.Y;

                        // Snapping runs on the point after the limit checks, and each snapped axis
                        // is checked against the page limits again before it is written.
                        Point pt = new Point(mLinetheobj.X1, mLinetheobj.Y1);
                        if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                        {
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, pt.Y) == false)
                                    mLinetheobj.Y1 = pt.Y;     // ガイドに吸着
                                else
                                    OutOfPaper = true;
                            }
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, pt.X) == false)
                                    mLinetheobj.X1 = pt.X;     // ガイドに吸着
                                else
                                    OutOfPaper = true;
                            }
                        }
                    }
                }
                // Free2 mirrors Free1, but its checks pass the distance from X1 or Y1 in the width
                // or height slot instead of an absolute position. Example: X1=40 and pointer X=140
                // pass 100 as the width.
                if (handleChip.Name.Contains("Free2"))
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)  // Shiftキー同時押下=>垂直、水平移動
                    {
                        // Same Shift lock as for Free1, measured from point 1.
                        if (Math.Abs(mLinetheobj.X1 - positionM.X) > Math.Abs(mLinetheobj.Y1 - positionM.Y))    // 垂直
                        {
                            // If this check fails, X2 stays where it was, while Y2 is still copied
                            // from Y1 below without a check of its own.
                            if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, 0, 0, positionM.X - mLinetheobj.X1) == false)  // 枠外チェック：枠外に出たらX方向は無視
                            {
                                mLinetheobj.X2 = positionM.X;

                                Point pt = new Point(mLinetheobj.X2, mLinetheobj.Y1);
                                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                                {
                                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                                        mLinetheobj.X2 = pt.X;     // ガイドに吸着
                                }
                            }
                            else
                                OutOfPaper = true;

                            // 対角線上の点Y2から垂直に移動
                            mLinetheobj.Y2 = mLinetheobj.Y1;
                        }
                        else// 水平
                        {
                            // The pointer's Y minus Y1 is passed as the height candidate;
                            // afterwards X2 is copied from X1, so both ends share one X.
                            if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, 0, 0, positionM.Y - mLinetheobj.Y1) == false)  // 枠外チェック：枠外に出たらY方向は無視
                            {
                                mLinetheobj.Y2 = positionM.Y;

                                Point pt = new Point(mLinetheobj.X1, mLinetheobj.Y2);
                                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                                {
                                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                                        mLinetheobj.Y2 = pt.Y;     // ガイドに吸着
                                }
                            }
                            else
                                OutOfPaper = true;

                            // 対角線上の点Y2から垂直に移動
                            mLinetheobj.X2 = mLinetheobj.X1;
                        }
                    }
                    else
                    {
                        if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, 0, 0, positionM.X - mLinetheobj.X1) == false)  // 枠外チェック：枠外に出たらX方向は無視
                            mLinetheobj.X2 = positionM.X;

                        if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, 0, 0, positionM.Y - mLinetheobj.Y1) == false)  // 枠外チェック：枠外に出たらY方向は無視
                            mLinetheobj.Y2 = positionM.Y;

                        // As for Free1, a snap that would leave the page is dropped for that axis
                        // and flagged instead.
                        Point pt = new Point(mLinetheobj.X2, mLinetheobj.Y2);
                        if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                        {
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (IsIntersectOutOfPaper(mLinetheobj, false, ref retval, 0, pt.Y) == false)
                                    mLinetheobj.Y2 = pt.Y;     // ガイドに吸着
                                else
                                    OutOfPaper = true;
                            }
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (IsIntersectOutOfPaper(mLinetheobj, true, ref retval, pt.X) == false)
                                    mLinetheobj.X2 = pt.X;     // ガイドに吸着
                                else
                                    OutOfPaper = true;
                            }
                        }
                    }
                }
                // Common finish for both endpoints: refresh the tooltip, stamp the Uid with the
                // current time in ITEM_UID_DATE_FORMAT and redraw.
                mLinetheobj.UpdateToolTip();

                mLinetheobj.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                mLinetheobj.InvalidateVisual();
                // Reports both endpoints in millimetres with two decimals and the angle with one;
                // the second text is the out-of-page warning, which is empty when no check failed.
                SetGuideMessage(string.Format("【点1 横={0}mm, 縦={1}mm】、【点2 横={2}mm, 縦={3}mm】, 角度={4}°", DotToMM(mLinetheobj.X1).ToString("F2"), DotToMM(mLinetheobj.Y1).ToString("F2"), DotToMM(mLinetheobj.X2).ToString("F2"), DotToMM(mLinetheobj.Y2).ToString("F2"), mLinetheobj.GetAngle().ToString("F1")), e, OutOfPaper ? "ページ外部にオブジェクトは移動できません" : "", mLinetheobj);
                TouchTemplateFlag = true;

                //--------------
                // 追加ﾃﾞｰﾀ保存
                //--------------
                if (!TemplateEditMode && UseCustomTemplate)
                    PageDatas.GetPageData(CurrentPageIdx).SetAddtionalData(
                        mLinetheobj.Name,
                        PageAdditionalData.AddtionalTypes.FOUR_SIDE,
                        new Object[] { mLinetheobj.X1, mLinetheobj.Y1, mLinetheobj.X2, mLinetheobj.Y2 }
                        );
            }

            //--------------
            // 矩形操作
            //--------------
            if (type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Box && handleChip.Name.Contains("Corner"))   // 角R操作
            {
                // Corner handle of a box: the pointer's offset from the box's top-left corner sets
                // one radius for both RadiusX and RadiusY; a pointer left of or above that corner
                // resets the radius to 0.
                MShape mBoxCMsg = (MShape)theobj;

                double nowWidthC = positionM.X;
                double nowHeightC = positionM.Y;

                // 矩形のXY座標が左上より外側
                if (nowWidthC < Canvas.GetLeft(mBoxCMsg) || nowHeightC < Canvas.GetTop(mBoxCMsg))
                    mBoxCMsg.RadiusY = mBoxCMsg.RadiusX = 0;
                else
                {
                    double newWRC = nowWidthC - Canvas.GetLeft(mBoxCMsg);       // 矩形の左上点とマウスポイントの幅
                    double newHRC = nowHeightC - Canvas.GetTop(mBoxCMsg);

                    // The smaller of the two offsets becomes the radius and is then capped at half
                    // the width or half the height. Example: box 100×40 at (10, 10), pointer (80,
                    // 70): offsets 70 and 60 give radius 60, which is capped to 40/2 = 20.
                    double newRadius = Math.Min(newWRC, newHRC);        // 幅が短い方に角Rを合わせる

                    if (newWRC < newHRC)                                // 幅が短い方で制限
                    {
                        if (newRadius > mBoxCMsg.Width / 2)              // オブジェクト外へはみ出さない
                            newRadius = mBoxCMsg.Width / 2;
                    }
                    else
                    {
                        if (newRadius > mBoxCMsg.Height / 2)             // オブジェクト外へはみ出さない
                            newRadius = mBoxCMsg.Height / 2;
                    }

                    mBoxCMsg.RadiusY = mBoxCMsg.RadiusX = newRadius;
                }

                mBoxCMsg.UpdateToolTip();

                mBoxCMsg.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                mBoxCMsg.InvalidateVisual();
                // This branch runs no limit check, so it uses the SetGuideMessage overload without
                // a warning text.
                SetGuideMessage(string.Format("角R={0}mm", DotToMM(mBoxCMsg.RadiusX).ToString("F2")), e, mBoxCMsg);
                TouchTemplateFlag = true;

                //--------------
                // 追加ﾃﾞｰﾀ保存
                //--------------
                if (!TemplateEditMode && UseCustomTemplate)
                    PageDatas.GetPageData(CurrentPageIdx).SetAddtionalData(
                        mBoxCMsg.Name,
                        PageAdditionalData.AddtionalTypes.CORNER_R,
                        new Object[] { mBoxCMsg.RadiusX }
                        );
            }
            //----------------
            // グラデーション
            //----------------
            else if (((type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Box) ||
                (type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Ellipse) ||
                (type == typeof(System.Windows.Shapes.Path))) &&
                handleChip.Name.Contains("RadiusGra"))
            {
                // 四隅半径のグラデーション操作
                System.Windows.Shapes.Shape mBoxGraMsg = (System.Windows.Shapes.Shape)theobj;
                // RadiusGra handles resize a radial gradient. The cast requires Fill to be a
                // RadialGradientBrush; any other fill throws InvalidCastException.
                RadialGradientBrush mRadialBrush1 = (RadialGradientBrush)mBoxGraMsg.Fill;

                // The pointer is read again relative to the chip, so unlike positionM it has not
                // gone through AdjustMousePos4SnapToGuide.
                double newXR = e.GetPosition(handleChip).X;
                double newYR = e.GetPosition(handleChip).Y;
                double newRadiusX = 0;
                double newRadiusY = 0;

                double mx = Canvas.GetLeft(mBoxGraMsg);
                double my = Canvas.GetTop(mBoxGraMsg);
                double mw = mBoxGraMsg.Width;
                double mh = mBoxGraMsg.Height;
                // For a Path, the reference box is its geometry bounds from GetPathBounds rather
                // than its Canvas position and Width/Height, and the relative brush values are
                // converted against those bounds.
                if (type == typeof(System.Windows.Shapes.Path))
                {
                    Rect bnd = GetPathBounds((System.Windows.Shapes.Path)mBoxGraMsg);
                    mx = bnd.X;
                    my = bnd.Y;
                    mw = bnd.Width;
                    mh = bnd.Height;
                }

                // Brush Center is relative to the reference box, so it is turned into canvas
                // coordinates first. Example: mx=0, mw=200 and Center.X=0.5 give 100.
                double newXG = mx + (mRadialBrush1.Center.X * mw);
                double newYG = my + (mRadialBrush1.Center.Y * mh);

                double newXS = Math.Abs(newXR - newXG);
                double newYS = Math.Abs(newYR - newYG);
                // The pointer's distance from the centre, as a fraction of the box size, becomes
                // the radius, capped at 1.0. Continuing the example: pointer X=150 gives
                // |150−100|/200 = 0.25, and pointer X=450 gives 1.75, which is capped to 1.0.
                newRadiusX = newXS / mw;
                newRadiusY = newYS / mh;
                if (newRadiusX > 1.0) newRadiusX = 1.0;
                if (newRadiusY > 1.0) newRadiusY = 1.0;

                mRadialBrush1.RadiusX = newRadiusX;
                mRadialBrush1.RadiusY = newRadiusY;

                mBoxGraMsg.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                TouchTemplateFlag = true;
            }
            //----------------
            // グラデーション
            //----------------
            else if (((type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Box) ||
                (type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Ellipse) ||
                (type == typeof(System.Windows.Shapes.Path))) &&
                handleChip.Name.Contains("Gradient"))
            {
                // グラデーション操作
                System.Windows.Shapes.Shape mBoxGraMsg = (System.Windows.Shapes.Shape)theobj;
                // Gradient1, Gradient2 and GradientI edit a LinearGradientBrush; any other
                // Gradient handle, such as Gradient3, edits a RadialGradientBrush. Only the brush
                // that matches the handle is assigned, the other stays null, and the cast throws
                // if Fill holds the other kind.
                LinearGradientBrush mGradientBrush1 = null;
                RadialGradientBrush mRadialBrush1 = null;

                if (handleChip.Name.Contains("Gradient1") ||
                    handleChip.Name.Contains("Gradient2") ||
                    handleChip.Name.Contains("GradientI"))     // カスタム角度
                    mGradientBrush1 = (LinearGradientBrush)mBoxGraMsg.Fill;
                else
                    mRadialBrush1 = (RadialGradientBrush)mBoxGraMsg.Fill;

                double newX = e.GetPosition(handleChip).X;
                double newY = e.GetPosition(handleChip).Y;
                double strPointX = 0;
                double strPointY = 0;

                // The pointer is turned into a fraction of the reference box on each axis, clamped
                // to 0..1. Example: mx=50, mw=200 and pointer X=100 give 0.25, while X=300 gives
                // 1.
                double mx = Canvas.GetLeft(mBoxGraMsg);
                double my = Canvas.GetTop(mBoxGraMsg);
                double mw = mBoxGraMsg.Width;
                double mh = mBoxGraMsg.Height;
                if (type == typeof(System.Windows.Shapes.Path))
                {
                    Rect bnd = GetPathBounds((System.Windows.Shapes.Path)mBoxGraMsg);
                    mx = bnd.X;
                    my = bnd.Y;
                    mw = bnd.Width;
                    mh = bnd.Height;
                }

                // X
                if (newX <= mx) strPointX = 0;
                else if (newX >= (mx + mw)) strPointX = 1;
                else strPointX = (newX - mx) / mw;
                // Y
                if (newY <= my) strPointY = 0;
                else if (newY >= (my + mh)) strPointY = 1;
                else strPointY = (newY - my) / mh;

                // 操作ハンドル別に座標操作
                if (handleChip.Name.Contains("Gradient1"))     // 始点
                    mGradientBrush1.StartPoint = new Point(strPointX, strPointY);
                else if (handleChip.Name.Contains("Gradient2")) // 終点
                    mGradientBrush1.EndPoint = new Point(strPointX, strPointY);
                else if (handleChip.Name.Contains("Gradient3")) // 中心点
                    mRadialBrush1.Center = new Point(strPointX, strPointY);
                else if (handleChip.Name.Contains("GradientI")) // カスタム角度
                {
                    // Custom stops use names of the form GradientI<index>_…; the index is the text
                    // between the 9-character marker and the first underscore of the name.
                    // Example: "GradientI2_Box1" gives Substring(9, 1) = "2". int.Parse throws if
                    // that text is not a number, and the index must exist in GradientStops.
                    int fs = handleChip.Name.IndexOf("GradientI");
                    int ls = handleChip.Name.IndexOf('_');
                    int index = int.Parse(handleChip.Name.Substring(fs + 9, ls - 9 - fs));

                    // ↑/↓ハンドルはOffsetのみを変化する
                    GradientStop gs = mGradientBrush1.GradientStops[index];
                    // Only the stop's Offset changes: it becomes the distance of the relative
                    // point from the box's top-left corner, so it ranges from 0 to about 1.414.
                    // Example: (0.6, 0.8) gives 1.0.
                    gs.Offset = Math.Sqrt(strPointX * strPointX + strPointY * strPointY);
                }
                // Gradient edits stamp the Uid and raise TouchTemplateFlag, but they store no
                // additional page data and show no guide message.
                mBoxGraMsg.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                TouchTemplateFlag = true;
            }
            //--------------
            // 矩形・楕円操作(グラデーション・角ハンドル以外)
            //--------------
            else if (((type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Box) ||
                (type == typeof(MShape) && ((MShape)theobj).Type == MShape.ShapeType.Ellipse)))
            {
                // Box and ellipse edge handles. widthC and HeightC start as the left and top
                // edges, and RightC and BottomC as the right and bottom edges; each handle moves
                // only its own edges, and the rectangle is rebuilt from all four at the end.
                MShape mBoxGraMsg = (MShape)theobj;
                double widthC = Canvas.GetLeft(mBoxGraMsg);
                double HeightC = Canvas.GetTop(mBoxGraMsg);
                double RightC = widthC + mBoxGraMsg.Width;
                double BottomC = HeightC + mBoxGraMsg.Height;

                // 左上
                if (handleChip.Name.Contains("LeftTop"))
                {
                    // Left edge: an overrun reported as 2 is ignored and the pointer still
                    // applies, while an overrun reported as 1 pins the edge at minus PaperOuter
                    // millimetres. The edge follows the pointer only while it stays at least 1 mm
                    // left of the right edge; otherwise it keeps its value.
                    if (IsIntersectOutOfPaper(mBoxGraMsg, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        // 幅変更
                        if (positionM.X <= RightC - mmToDot(1))
                            widthC = positionM.X;
                    }
                    else                // 枠外に出る
                    {
                        OutOfPaper = true;
                        // 左側に飛び出し
                        if (retval == 1)
                            widthC = -mmToDot(PaperOuter);  // 表紙相当に強制補正
                    }

                    // Same pattern for the top edge, which is pinned at minus PaperTop millimetres
                    // on an upper overrun and stays at least 1 mm above the bottom edge.
                    if (IsIntersectOutOfPaper(mBoxGraMsg, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y <= BottomC - mmToDot(1))
                            HeightC = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 上側に飛び出し
                        if (retval == 1)
                            HeightC = -mmToDot(PaperTop); // 表紙相当に強制補正
                    }
                }
                // 右上
                if (handleChip.Name.Contains("RightTop"))
                {
                    // Right edge: the width from the left edge goes to the check, and a result of
                    // 1 is ignored. A right overrun pins the edge at PaperSizeX plus PaperOuter
                    // millimetres, or at twice PaperSizeX plus PaperOuter when SpreadTwoPage is
                    // set. Example: PaperSizeX 210 and PaperOuter 3 on a spread give mmToDot(423).
                    if (IsIntersectOutOfPaper(mBoxGraMsg, true, ref retval, 0, 0, positionM.X - widthC) == false || retval == 1)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X - mmToDot(1) >= widthC)
                            RightC = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 右側の開き見開き左半分の場合
                        if (retval == 2)
                        {
                            if (SpreadTwoPage)
                                RightC = mmToDot(PaperSizeX * 2 + PaperOuter);// 見開き相当に強制補正
                            else
                                RightC = mmToDot(PaperSizeX + PaperOuter);// 単ページ相当に強制補正
                        }
                    }

                    if (IsIntersectOutOfPaper(mBoxGraMsg, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y <= BottomC - mmToDot(1))
                            HeightC = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 上側に飛び出し
                        if (retval == 1)
                            HeightC = -mmToDot(PaperTop); // 表紙相当に強制補正
                    }
                }
                // 右下
                if (handleChip.Name.Contains("RightBottom"))
                {
                    // RightBottom has no ignore rule on retval, so any failed check leaves that
                    // edge where it was and only raises the warning.
                    if (IsIntersectOutOfPaper(mBoxGraMsg, true, ref retval, 0, 0, positionM.X - widthC) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X - mmToDot(1) >= widthC)
                            RightC = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 右側の開き見開き左半分の場合
                        if (retval == 2)
                        {
                            if (SpreadTwoPage)
                                RightC = mmToDot(PaperSizeX * 2 + PaperOuter);// 見開き相当に強制補正
                            else
                                RightC = mmToDot(PaperSizeX + PaperOuter);// 単ページ相当に強制補正
                        }
                    }

                    // Bottom edge: the height from the top edge is checked, and a lower overrun
                    // pins the edge at PaperSizeY plus PaperBottom millimetres.
                    if (IsIntersectOutOfPaper(mBoxGraMsg, false, ref retval, 0, 0, 0, positionM.Y - HeightC) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y - mmToDot(1) >= HeightC)
                            BottomC = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)    // 下方向に飛び出し
                            BottomC = mmToDot(PaperSizeY + PaperBottom); // 表紙相当に強制補正
                    }
                }
                // 左下
                if (handleChip.Name.Contains("LeftBottom"))
                {
                    if (IsIntersectOutOfPaper(mBoxGraMsg, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        // 幅変更
                        if (positionM.X <= RightC - mmToDot(1))
                            widthC = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)
                            widthC = -mmToDot(PaperOuter);  // 表紙相当に強制補正
                    }

                    if (IsIntersectOutOfPaper(mBoxGraMsg, false, ref retval, 0, 0, 0, positionM.Y - HeightC) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y - mmToDot(1) >= HeightC)
                            BottomC = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)    // 下方向に飛び出し
                            BottomC = mmToDot(PaperSizeY + PaperBottom); // 表紙相当に強制補正
                    }
                }
                // 上
                if (handleChip.Name.Contains("UpDown1"))
                {
                    // The single-edge handles UpDown1, UpDown2, LeftRight1 and LeftRight2 repeat
                    // the top, bottom, left and right rules of the corner handles.
                    if (IsIntersectOutOfPaper(mBoxGraMsg, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y <= BottomC - mmToDot(1))
                            HeightC = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)    // 上方向に飛び出し
                            HeightC = -mmToDot(PaperTop); // 表紙相当に強制補正
                    }
                }
                // 下
                if (handleChip.Name.Contains("UpDown2"))
                {
                    if (IsIntersectOutOfPaper(mBoxGraMsg, false, ref retval, 0, 0, 0, positionM.Y - HeightC) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y - mmToDot(1) >= HeightC)
                            BottomC = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)    // 下方向に飛び出し
                            BottomC = mmToDot(PaperSizeY + PaperBottom); // 表紙相当に強制補正
                    }
                }
                // 左
                if (handleChip.Name.Contains("LeftRight1"))
                {
                    if (IsIntersectOutOfPaper(mBoxGraMsg, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X <= RightC - mmToDot(1))
                            widthC = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)    // 左方向に飛び出し
                            widthC = -mmToDot(PaperOuter);  // 表紙相当に強制補正
                    }
                }
                // 右
                if (handleChip.Name.Contains("LeftRight2"))
                {
                    if (IsIntersectOutOfPaper(mBoxGraMsg, true, ref retval, 0, 0, positionM.X - widthC) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X - mmToDot(1) >= widthC)
                            RightC = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 右側の開き見開き左半分の場合
                        if (retval == 2)
                        {
                            if (SpreadTwoPage)
                                RightC = mmToDot(PaperSizeX * 2 + PaperOuter);// 見開き相当に強制補正
                            else
                                RightC = mmToDot(PaperSizeX + PaperOuter);// 単ページ相当に強制補正
                        }
                    }
                }
                // 移動（中）
                if (handleChip.Name.Contains("Move"))
                {
                    // Move handle: the first event switches drawMode to DRAW_MOVE_OP and records
                    // the start point relative to CanvasAreaX along with the items' attributes;
                    // later events pass selectedList[0] and SaveObjectList[0] to MoveItemSub, so
                    // both lists must be non-empty by then.
                    if (drawMode != DRAW_MODE.DRAW_MOVE_OP)
                    {
                        drawMode = DRAW_MODE.DRAW_MOVE_OP;
                        moveStart = e.GetPosition(CanvasAreaX);
                        SaveItemsAttributeForMove();
                    }
                    else
                        MoveItemSub(selectedList[0], e, SaveObjectList[0]);
                }

                // Both corners are snapped separately, each axis only when the snap mode covers
                // it; the snapped values are not checked against the page limits again.
                Point pt = new Point(widthC, HeightC);
                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        HeightC = pt.Y;     // ガイドに吸着
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        widthC = pt.X;      // ガイドに吸着
                }
                pt = new Point(RightC, BottomC);
                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        BottomC = pt.Y;     // ガイドに吸着
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        RightC = pt.X;      // ガイドに吸着
                }

                // Min and Max rebuild a positive rectangle even if snapping pushed an edge past
                // its opposite. Example: left 120 and right 100 give left 100 and width 20.
                double newWidthC = Math.Min(widthC, RightC);
                double newHeightC = Math.Min(HeightC, BottomC);
                double tmpWidth = Math.Max(widthC, RightC) - newWidthC;
                double tmpHeight = Math.Max(HeightC, BottomC) - newHeightC;

                Canvas.SetLeft(mBoxGraMsg, newWidthC);
                Canvas.SetTop(mBoxGraMsg, newHeightC);
                // Shift with the RightBottom handle keeps the previous aspect ratio; Width and
                // Height still hold the previous size here because the new size is assigned only
                // further down. Example: 100×50 dragged to 120×80: nowRatio 0.5 ≤ 0.667, so the
                // width is kept and the height becomes 50 / (100/120) = 60, giving 120×60.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && handleChip.Name.Contains("RightBottom"))     // Shiftキー同時押下=>形状維持でリサイズ（右下ハンドルのみ対応）
                {
                    double beforeRatio = tmpHeight / tmpWidth;
                    double btmWidthRatio = 0;
                    double nowRatio = mBoxGraMsg.Height / mBoxGraMsg.Width;

                    // When the previous shape is relatively taller, the new height is kept and the
                    // width is derived from it instead. Example: 50×100 dragged to 80×120: the
                    // ratio 2 > 1.5, so the width becomes 50 / (100/120) = 60, giving 60×120.
                    if (nowRatio > beforeRatio) //幅に合わせて縦を修正
                    {
                        btmWidthRatio = mBoxGraMsg.Height / tmpHeight;
                        tmpWidth = mBoxGraMsg.Width / btmWidthRatio;
                    }
                    else                        // 高さに合わせて横を修正
                    {
                        btmWidthRatio = mBoxGraMsg.Width / tmpWidth;
                        tmpHeight = mBoxGraMsg.Height / btmWidthRatio;
                    }
                }
                // 見開き(サイズチェック)
                if (UseCustomTemplate)
                {
                    // Under a custom template each side is held to at least 1 mm after snapping.
                    if (DotToMM(tmpWidth) < 1)
                        tmpWidth = mmToDot(1);
                    if (DotToMM(tmpHeight) < 1)
                        tmpHeight = mmToDot(1);
                }
                mBoxGraMsg.Width = tmpWidth;
                mBoxGraMsg.Height = tmpHeight;
                // 角R>矩形の短い辺/2なら、矩形の短い辺/2を使用する
                if (type == typeof(MShape) && mBoxGraMsg.Type == MShape.ShapeType.Box)
                    if (mBoxGraMsg.RadiusX > 0)
                        if (Math.Min(tmpWidth, tmpHeight) / 2 < mBoxGraMsg.RadiusX)
                        {
                            // Shrinking a box until its short side is less than twice the corner
                            // radius lowers the radius to half that side and opens a hint tooltip
                            // under the TE_CornerR control.
                            mBoxGraMsg.RadiusY = mBoxGraMsg.RadiusX = Math.Min(tmpWidth, tmpHeight) / 2;    // 最大値を更新
                                                                                                             // 角Rの最大値チェック
                                                                                                             // Tooltip表示に遅延を入れるタイマー
                            if (TE_CornerR_TooltipSave == null)
                            {
                                // The previous tooltip is kept in TE_CornerR_TooltipSave, and the
                                // null test lets a new hint start only while no tooltip is held
                                // there. Because StaysOpen is true, closing is left to
                                // ToolTipOffTimer_Tick2, run by the five-second timer set up
                                // below.
                                TE_CornerR_TooltipSave = TE_CornerR.ToolTip;
                                var toolTip = new System.Windows.Controls.ToolTip { Content = "画像に枠線を付与した際に、角Rを一定値以下に設定すると表示される", IsOpen = true };
                                TE_CornerR.ToolTip = toolTip;
                                // The hint is placed relative to TE_CornerR, 5 units right and 30
                                // units down.
                                toolTip.Placement = PlacementMode.Relative;     // PlacementTargetに指定したPlacementRectangleの相対座標で表示
                                toolTip.PlacementTarget = TE_CornerR;           // ツールチップを表示させる親ボタンを指定
                                toolTip.HorizontalOffset = 5;           // Toolbarからのオフセット
                                toolTip.VerticalOffset = 30;            // Toolbarからのオフセット
                                toolTip.StaysOpen = true;               // 閉じるタイミングの制御はコード内でおこなう
                                // A new DispatcherTimer is created for each hint and kept in
                                // dispatcherTimerTLT2.
                                dispatcherTimerTLT2 = new DispatcherTimer(DispatcherPriority.Normal);
                                dispatcherTimerTLT2.Interval = new TimeSpan(0, 0, 5);   // 5秒
                                dispatcherTimerTLT2.Tick += new EventHandler(ToolTipOffTimer_Tick2);
                                dispatcherTimerTLT2.Start();
                            }
                        }

                mBoxGraMsg.UpdateToolTip();

                mBoxGraMsg.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                // Shows the new left and top edges in millimetres together with the corner radius,
                // plus the page warning when any check failed.
                SetGuideMessage(string.Format("横={0}mm, 縦={1}mm, 角R={2}mm", DotToMM(newWidthC).ToString("F2"), DotToMM(newHeightC).ToString("F2"), DotToMM(mBoxGraMsg.RadiusX).ToString("F2")), e, OutOfPaper ? "ページ外部にオブジェクトは移動できません" : "", (FrameworkElement)mBoxGraMsg);

                //--------------
                // 追加ﾃﾞｰﾀ保存
                //--------------
                if (!TemplateEditMode && UseCustomTemplate)
                    PageDatas.GetPageData(CurrentPageIdx).SetAddtionalData(
                        mBoxGraMsg.Name,
                        PageAdditionalData.AddtionalTypes.FOUR_SIDE,
                        new Object[] { Canvas.GetLeft(mBoxGraMsg), Canvas.GetTop(mBoxGraMsg), mBoxGraMsg.Width, mBoxGraMsg.Height }
                        );
                TouchTemplateFlag = true;
            }
            //--------------
            // パス操作
            //--------------
            else if (type == typeof(System.Windows.Shapes.Path))   // 元々の図形が部品以外の場合にアタッチするﾊﾝﾄﾞﾙ
            {
                // Path handles: only RightBottom changes anything, rescaling every point from the
                // copy taken at drag start. Both casts require the Data of the path and of that
                // copy to be a PathGeometry.
                System.Windows.Shapes.Path mPath = (System.Windows.Shapes.Path)theobj;

                PathGeometry pg = (PathGeometry)mPath.Data;
                PathGeometry pgb = (PathGeometry)SavePathForHandleMove.Data;
                PathFigureCollection pfc = pg.Figures;
                PathFigureCollection pfcb = pgb.Figures;

                if (handleChip.Name.Contains("RightBottom"))    // 右下ハンドル
                {
                    // The extremes start at MaxValue and MinValue and are handed by ref to the
                    // helpers, which fill them from the saved copy.
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                    GetMinXY4Path(SavePathForHandleMove, ref minX, ref minY);
                    GetMaxXY4Path(SavePathForHandleMove, ref maxX, ref maxY);
                    // Each scale factor is the pointer's distance from the saved minimum over the
                    // saved extent. Example: minX 10, maxX 110 and pointer X 160 give ratioX 1.5;
                    // a pointer left of minX gives a negative ratio.
                    double ratioX = (positionM.X - minX) / (maxX - minX);
                    double ratioY = (positionM.Y - minY) / (maxY - minY);

                    // Figures and segments of the live path and of the copy are walked by the same
                    // indices, so both must have the same structure. Each point is rebuilt from
                    // the copy through CalcPathZoom with the matching minimum and ratio, never
                    // from an already scaled live point.
                    for (int i = 0; i < pfc.Count; i++)
                    {
                        PathFigure pf = pfc[i];
                        PathFigure pfb = pfcb[i];
                        for (int j = 0; j < pf.Segments.Count; j++)
                        {
                            // The figure's start point is set again on every segment pass; a
                            // figure with no segments keeps its previous start point.
                            pf.StartPoint = new Point(CalcPathZoom(pfb.StartPoint.X, minX, ratioX), CalcPathZoom(pfb.StartPoint.Y, minY, ratioY));
                            // Types are compared exactly, so only LineSegment and BezierSegment
                            // points are rescaled, and other segment types keep their points.
                            if (pf.Segments[j].GetType() == typeof(System.Windows.Media.LineSegment))
                            {
                                System.Windows.Media.LineSegment ls = (System.Windows.Media.LineSegment)pf.Segments[j];
                                System.Windows.Media.LineSegment lsb = (System.Windows.Media.LineSegment)pfb.Segments[j];
                                ls.Point = new Point(CalcPathZoom(lsb.Point.X, minX, ratioX), CalcPathZoom(lsb.Point.Y, minY, ratioY));
                            }
                            else if (pf.Segments[j].GetType() == typeof(System.Windows.Media.BezierSegment))
                            {
                                System.Windows.Media.BezierSegment bs = (System.Windows.Media.BezierSegment)pf.Segments[j];
                                System.Windows.Media.BezierSegment bsb = (System.Windows.Media.BezierSegment)pfb.Segments[j];
                                bs.Point1 = new Point(CalcPathZoom(bsb.Point1.X, minX, ratioX), CalcPathZoom(bsb.Point1.Y, minY, ratioY));
                                bs.Point2 = new Point(CalcPathZoom(bsb.Point2.X, minX, ratioX), CalcPathZoom(bsb.Point2.Y, minY, ratioY));
                                bs.Point3 = new Point(CalcPathZoom(bsb.Point3.X, minX, ratioX), CalcPathZoom(bsb.Point3.Y, minY, ratioY));
                            }
                        }
                    }
                }
                // Paths get a new Uid but no additional page data, guide message or
                // TouchTemplateFlag.
                mPath.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            }
            //--------------
            // イメージ操作
            //--------------
            if (type == typeof(ImageRect))   // 元々の図形が部品以外の場合にアタッチするﾊﾝﾄﾞﾙ
            {
                // This flag stops a move event from entering while the image handling below is
                // running. It is cleared again on every way out of this branch.
                if (ProcessInHangleOp) return;
                ProcessInHangleOp = true;

                ImageRect myImageRect = (ImageRect)theobj;

                double widthC = 0, HeightC = 0, RightC = 0, BottomC = 0;
                // 角操作ハンドル
                if (handleChip.Name.Contains("Corner"))
                {
                    // Image corner handle: same top-left offset rule as for boxes, but the radius
                    // is capped at half the image's shorter side and is then set on the Frame and
                    // used for a rounded Clip. Example: image 80×60 at (0, 0), pointer (50, 45):
                    // min(50, 45) = 45, capped to 30.
                    double nowWidthC = positionM.X;
                    double nowHeightC = positionM.Y;

                    // 矩形のXY座標が左上より外側
                    if (nowWidthC < Canvas.GetLeft(myImageRect) || nowHeightC < Canvas.GetTop(myImageRect))
                    {
                        // Outside the top-left corner, the clip is removed and the frame radius is
                        // reset to 0.
                        if (myImageRect.Clip != null) myImageRect.Clip = null;
                        myImageRect.Frame.RadiusY = myImageRect.Frame.RadiusX = 0;
                    }
                    else
                    {
                        double newWRC = nowWidthC - Canvas.GetLeft(myImageRect);       // 矩形の左上点とマウスポイントの幅
                        double newHRC = nowHeightC - Canvas.GetTop(myImageRect);

                        double newRadius = Math.Min(newWRC, newHRC);        // 幅が短い方に角Rを合わせる

                        double newMin = Math.Min(myImageRect.Width, myImageRect.Height);
                        if (newMin / 2 < newRadius)              // オブジェクト外へはみ出さない
                            newRadius = newMin / 2;

                        myImageRect.Frame.RadiusY = myImageRect.Frame.RadiusX = newRadius;
                        // The clip rectangle is in the image's own coordinates, starting at (0,
                        // 0), with the same radius on both axes.
                        myImageRect.Clip = new RectangleGeometry(new Rect(0, 0, myImageRect.Width, myImageRect.Height), newRadius, newRadius);
                    }
                    myImageRect.InvalidateVisual();
                    myImageRect.UpdateToolTip();
                    myImageRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    ProcessInHangleOp = false;
                    return;
                }
                // 移動ハンドル
                if (handleChip.Name.Contains("MvImage"))
                {
                    // MvImage handle: the offset from the image's current centre to the pointer is
                    // passed to ImageRect.Move with true. Example: left 10 and width 100 put the
                    // centre at 60, so pointer X 90 gives an X offset of 30.
                    double nowWidthC = positionM.X;
                    double nowHeightC = positionM.Y;

                    double oldCenterX = Canvas.GetLeft(myImageRect) + myImageRect.Width / 2;
                    double oldCenterY = Canvas.GetTop(myImageRect) + myImageRect.Height / 2;

                    myImageRect.Move(new Point(nowWidthC - oldCenterX, nowHeightC - oldCenterY), true);

                    myImageRect.InvalidateVisual();
                    myImageRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    ProcessInHangleOp = false;
                    return;
                }

                // 移動（中）
                if (handleChip.Name.Contains("Move"))
                {
                    if (drawMode != DRAW_MODE.DRAW_MOVE_OP)
                    {
                        drawMode = DRAW_MODE.DRAW_MOVE_OP;
                        moveStart = e.GetPosition(CanvasAreaX);
                        SaveItemsAttributeForMove();
                    }
                    else
                        MoveItemSub(selectedList[0], e, SaveObjectList[0]);
                }
                // Edges are read from the canvas here, after the Move step, and are written back
                // at the end of the branch.
                widthC = Canvas.GetLeft(myImageRect);
                HeightC = Canvas.GetTop(myImageRect);
                RightC = widthC + myImageRect.Width;
                BottomC = HeightC + myImageRect.Height;

                // 矩形変更
                if (handleChip.Name.Contains("Resize"))
                {
                    // Resize handle: changes ImageResizeX/Y. The Source cast requires a
                    // BitmapImage. The width comes from the pointer and the height follows the
                    // bitmap's height-to-width ratio, while the pointer's Y only has to be at
                    // least 1 below the top. Example: a 600×400 bitmap with the pointer 150 right
                    // of the left edge gives 150×100.
                    BitmapImage tstBi = (BitmapImage)myImageRect.Source;
                    double orgImageRatio = tstBi.Height / tstBi.Width;
                    double testWidth = positionM.X - widthC;
                    double testHeight = positionM.Y - HeightC;
                    if (testWidth < 1 || testHeight < 1)
                    {
                        ProcessInHangleOp = false;
                        return;
                    }
                    double testWidthAct = testWidth;
                    double testHeightAct = testWidth * orgImageRatio;
                    double testWidthRbase = myImageRect.Convert300dpiTo96dpi(tstBi.Width);
                    double testHeightRbase = myImageRect.Convert300dpiTo96dpi(tstBi.Height);

                    // The scaled size may not exceed the bitmap's size after Convert300dpiTo96dpi;
                    // a larger request returns without any change.
                    if (testWidthRbase < testWidthAct || testHeightRbase < testHeightAct)   // 原寸より大きくはしない
                    {
                        ProcessInHangleOp = false;
                        return;
                    }

                    // Resize sets only ImageResizeX/Y and returns, skipping the edge, snap and
                    // additional-data steps below.
                    myImageRect.ImageResizeX = testWidthAct;
                    myImageRect.ImageResizeY = testHeightAct;
                    myImageRect.InvalidateVisual();
                    myImageRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    ProcessInHangleOp = false;
                    return;
                }
                // 左上
                if (handleChip.Name.Contains("LeftTop") && positionM.X < RightC && positionM.Y < BottomC)
                {
                    // Image corner handles act only while the pointer is on the inner side of the
                    // opposite edges, and they keep at least actSettings.ImageMinSize between
                    // edges. Example: right edge 300, ImageMinSize 20, pointer X 290: the left
                    // edge becomes 280.
                    if (IsIntersectOutOfPaper(myImageRect, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        widthC = positionM.X;
                        if (RightC < widthC + actSettings.ImageMinSize) widthC = RightC - actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        // Overruns pin image edges at the same page positions as box edges.
                        OutOfPaper = true;
                        if (retval == 1)    // 左方向に飛び出し
                            widthC = -mmToDot(PaperOuter);  // 表紙相当に強制補正
                    }

                    if (IsIntersectOutOfPaper(myImageRect, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        HeightC = positionM.Y;
                        if (BottomC < HeightC + actSettings.ImageMinSize) HeightC = BottomC - actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)    // 上方向に飛び出し
                            HeightC = -mmToDot(PaperTop); // 表紙相当に強制補正
                    }
                }
                // 右上
                if (handleChip.Name.Contains("RightTop") && positionM.X > widthC && positionM.Y < BottomC)
                {
                    if (IsIntersectOutOfPaper(myImageRect, true, ref retval, 0, 0, positionM.X - widthC) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        RightC = positionM.X;
                        if (RightC < widthC + actSettings.ImageMinSize) RightC = widthC + actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 右側の開き見開き左半分の場合
                        if (retval == 2)
                        {
                            if (SpreadTwoPage)
                                RightC = mmToDot(PaperSizeX * 2 + PaperOuter);// 見開き相当に強制補正
                            else
                                RightC = mmToDot(PaperSizeX + PaperOuter);// 単ページ相当に強制補正
                        }
                    }

                    if (IsIntersectOutOfPaper(myImageRect, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        HeightC = positionM.Y;
                        if (BottomC < HeightC + actSettings.ImageMinSize) HeightC = BottomC - actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)    // 上方向に飛び出し
                            HeightC = -mmToDot(PaperTop); // 表紙相当に強制補正
                    }
                }
                // 右下
                if (handleChip.Name.Contains("RightBottom") && positionM.X > widthC && positionM.Y > HeightC)
                {
                    if (IsIntersectOutOfPaper(myImageRect, true, ref retval, 0, 0, positionM.X - widthC) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        RightC = positionM.X;
                        if (RightC < widthC + actSettings.ImageMinSize) RightC = widthC + actSettings.ImageMinSize;    // 最小サイズ調整
                    }

                    if (IsIntersectOutOfPaper(myImageRect, false, ref retval, 0, 0, 0, positionM.Y - HeightC) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        BottomC = positionM.Y;
                        if (BottomC < HeightC + actSettings.ImageMinSize) BottomC = HeightC + actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)    // 下方向に飛び出し
                            BottomC = mmToDot(PaperSizeY + PaperBottom); // 表紙相当に強制補正
                    }
                }
                // 左下
                if (handleChip.Name.Contains("LeftBottom") && positionM.X < RightC && positionM.Y > HeightC)
                {
                    if (IsIntersectOutOfPaper(myImageRect, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        widthC = positionM.X;
                        if (RightC < widthC + actSettings.ImageMinSize) widthC = RightC - actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)
                            widthC = -mmToDot(PaperOuter);  // 表紙相当に強制補正
                    }

                    if (IsIntersectOutOfPaper(myImageRect, false, ref retval, 0, 0, 0, positionM.Y - HeightC) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        BottomC = positionM.Y;
                        if (BottomC < HeightC + actSettings.ImageMinSize) BottomC = HeightC + actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)    // 下方向に飛び出し
                            BottomC = mmToDot(PaperSizeY + PaperBottom); // 表紙相当に強制補正
                    }
                }
                // 上
                if (handleChip.Name.Contains("UpDown1"))
                {
                    // The single-edge handles have no pointer-side guard; the ImageMinSize rule
                    // alone keeps the edges apart.
                    if (IsIntersectOutOfPaper(myImageRect, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        HeightC = positionM.Y;
                        if (BottomC < HeightC + actSettings.ImageMinSize) HeightC = BottomC - actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)
                            HeightC = -mmToDot(PaperTop); // 表紙相当に強制補正
                    }
                }
                // 下
                if (handleChip.Name.Contains("UpDown2"))
                {
                    if (IsIntersectOutOfPaper(myImageRect, false, ref retval, 0, 0, 0, positionM.Y - HeightC) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        BottomC = positionM.Y;
                        if (BottomC < HeightC + actSettings.ImageMinSize) BottomC = HeightC + actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)    // 下方向に飛び出し
                            BottomC = mmToDot(PaperSizeY + PaperBottom); // 表紙相当に強制補正
                    }
                }
                // 左
                if (handleChip.Name.Contains("LeftRight1"))
                {
                    if (IsIntersectOutOfPaper(myImageRect, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        widthC = positionM.X;
                        if (RightC < widthC + actSettings.ImageMinSize) widthC = RightC - actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)    // 左方向に飛び出し
                            widthC = -mmToDot(PaperOuter);  // 表紙相当に強制補正
                    }
                }
                // 右
                if (handleChip.Name.Contains("LeftRight2"))
                {
                    if (IsIntersectOutOfPaper(myImageRect, true, ref retval, 0, 0, positionM.X - widthC) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        RightC = positionM.X;
                        if (RightC < widthC + actSettings.ImageMinSize) RightC = widthC + actSettings.ImageMinSize;    // 最小サイズ調整
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 右側の開き見開き左半分の場合
                        if (retval == 2)
                        {
                            if (SpreadTwoPage)
                                RightC = mmToDot(PaperSizeX * 2 + PaperOuter);// 見開き相当に強制補正
                            else
                                RightC = mmToDot(PaperSizeX + PaperOuter);// 単ページ相当に強制補正
                        }
                    }
                }

                // 吸着
                Point pt = new Point(widthC, HeightC);
                // Snapping can bring an edge closer than ImageMinSize to its opposite, and the
                // size floor below then restores the minimum by extending from the left or top
                // edge.
                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        HeightC = pt.Y;     // ガイドに吸着
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        widthC = pt.X;      // ガイドに吸着
                }
                pt = new Point(RightC, BottomC);
                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        BottomC = pt.Y;     // ガイドに吸着
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        RightC = pt.X;      // ガイドに吸着
                }

                // Unlike the box branch, the edges are not reordered: width is right minus left
                // and height is bottom minus top, raised to ImageMinSize if smaller.
                double newWidthC = widthC;
                double newHeightC = HeightC;
                double tmpWidth = RightC - widthC;
                double tmpHeight = BottomC - HeightC;

                if (tmpWidth < actSettings.ImageMinSize) tmpWidth = actSettings.ImageMinSize;
                if (tmpHeight < actSettings.ImageMinSize) tmpHeight = actSettings.ImageMinSize;

                if (tmpWidth < 0 || tmpHeight < 0)
                    MessageBox2.Show("zero!");
                Canvas.SetLeft(myImageRect, newWidthC);
                Canvas.SetTop(myImageRect, newHeightC);
                // The Frame is given the same size as the image.
                myImageRect.Frame.Width = myImageRect.Width = tmpWidth;
                myImageRect.Frame.Height = myImageRect.Height = tmpHeight;
                // 角R>矩形の短い辺/2なら、矩形の短い辺/2を使用する
                double minSize = Math.Min(myImageRect.Width, myImageRect.Height);
                // A frame radius above half the new shorter side is lowered to that half; a zero
                // radius stays zero.
                if (myImageRect.Frame.RadiusX > 0)
                    if (minSize / 2 < myImageRect.Frame.RadiusX)
                    {
                        myImageRect.Frame.RadiusY = myImageRect.Frame.RadiusX = minSize / 2;    // 最大値を更新
                    }
                // An existing clip is rebuilt at the new size with the frame's radii, while an
                // image without a clip stays unclipped.
                if (myImageRect.Clip != null)
                    myImageRect.Clip = new RectangleGeometry(new Rect(0, 0, myImageRect.Width, myImageRect.Height), myImageRect.Frame.RadiusX, myImageRect.Frame.RadiusY);

                // An image with an empty FileName is redrawn right after SetOwnDummyColor; MaxSize
                // mode then reruns ExecuteImageMaxSize for the new frame, and other modes just
                // redraw.
                myImageRect.SetOwnDummyColor();
                if (myImageRect.FileName == "") myImageRect.InvalidateVisual();
                // 調整ツール表示(縮小)
                if (myImageRect.DrawMode == ImageRect.DrawModes.MaxSize)    // 最大表示
                {
                    ExecuteImageMaxSize(myImageRect, true);
                }
                else
                    myImageRect.InvalidateVisual();

                myImageRect.UpdateToolTip();

                myImageRect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                TouchTemplateFlag = true;

                //--------------
                // 追加ﾃﾞｰﾀ保存
                //--------------
                if (!TemplateEditMode && UseCustomTemplate)
                    PageDatas.GetPageData(CurrentPageIdx).SetAddtionalData(
                        myImageRect.Name,
                        PageAdditionalData.AddtionalTypes.FOUR_SIDE,
                        new Object[] { Canvas.GetLeft(myImageRect), Canvas.GetTop(myImageRect), myImageRect.Width, myImageRect.Height }
                        );
                // Normal exit of the image branch, after the additional data is stored; this path
                // shows no guide message.
                ProcessInHangleOp = false;
            }
            //--------------
            // テキスト操作
            //--------------
            if (type == typeof(TextArea))   // 元々の図形が部品以外の場合にアタッチするﾊﾝﾄﾞﾙ
            {
                // Text box edges follow the box edge scheme, but they are checked with
                // IsIntersectAttentionArea and pinned 5 mm inside the paper edges rather than
                // outside them.
                TextArea theText = (TextArea)theobj;

                double tW = Canvas.GetLeft(theText);
                double tH = Canvas.GetTop(theText);
                double rW = tW + theText.Width;
                double rH = tH + theText.Height;

                // 部品幅を取得
                double nowWidthC = theText.Width;
                double nowHeightC = theText.Height;

                // marginDot is passed to mmToDot, so edges stay at least 2 mm apart. Example: with
                // the right edge at 100 mm, the left edge follows the pointer only up to 98 mm.
                double marginDot = 2;

                // 左上
                if (handleChip.Name.Contains("LeftTop"))
                {
                    // Left edge overruns: 3 pins the edge at PaperSizeX + 5 mm, and 1 pins it at 5
                    // mm, or at PaperSizeX + 5 mm on a spread when the right edge lies beyond
                    // PaperSizeX − 5 mm. Example: PaperSizeX 210 on a spread with the right edge
                    // at 300 mm puts the left edge at 215 mm.
                    if (IsIntersectAttentionArea(theText, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        // 幅変更
                        if (positionM.X <= rW - mmToDot(marginDot))
                            tW = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 横飛び出し
                        if (retval == 3) tW = mmToDot(PaperSizeX + 5);
                        if (retval == 1)
                            if (!SpreadTwoPage || rW <= mmToDot(PaperSizeX - 5))
                                // 左側に飛び出し
                                tW = mmToDot(5);
                            else
                                // 右側からの飛び出し見開き左半分の場合
                                tW = mmToDot(PaperSizeX + 5);
                    }

                    if (IsIntersectAttentionArea(theText, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y <= rH - mmToDot(marginDot))
                            tH = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)
                            tH = mmToDot(5);
                    }
                }
                // 右上
                if (handleChip.Name.Contains("RightTop"))
                {
                    // Right edge overruns (2) pin the edge at PaperSizeX − 5 mm on a single page
                    // or when the left edge is before PaperSizeX, and otherwise at 2 × PaperSizeX
                    // − 5 mm. Example: PaperSizeX 210 on a spread with the left edge at 250 mm
                    // puts the right edge at 415 mm.
                    if (IsIntersectAttentionArea(theText, true, ref retval, 0, 0, positionM.X - tW) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X - mmToDot(marginDot) >= tW)
                            rW = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)
                        {
                            if (!SpreadTwoPage)
                                rW = mmToDot(PaperSizeX - 5);   // バック幅
                            else if (tW < mmToDot(PaperSizeX))
                                rW = mmToDot(PaperSizeX - 5);   // バック幅
                            else
                                rW = mmToDot(PaperSizeX * 2 - 5);
                        }
                    }
                    if (IsIntersectAttentionArea(theText, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y <= rH - mmToDot(marginDot))
                            tH = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 1)
                            tH = mmToDot(5);
                    }
                }
                // 右下
                if (handleChip.Name.Contains("RightBottom"))
                {
                    if (IsIntersectAttentionArea(theText, true, ref retval, 0, 0, positionM.X - tW) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X - mmToDot(marginDot) >= tW)
                            rW = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)
                        {
                            if (!SpreadTwoPage)
                                rW = mmToDot(PaperSizeX - 5);   // バック幅
                            else if (tW < mmToDot(PaperSizeX))
                                rW = mmToDot(PaperSizeX - 5);   // バック幅
                            else
                                rW = mmToDot(PaperSizeX * 2 - 5);
                        }
                    }
                    // A bottom overrun pins the edge at PaperSizeY − 5 mm, just as a top overrun
                    // pins the top edge at 5 mm.
                    if (IsIntersectAttentionArea(theText, false, ref retval, 0, 0, 0, positionM.Y - tH) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y - mmToDot(marginDot) >= tH)
                            rH = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)
                            rH = mmToDot(PaperSizeY - 5);       // バック高
                    }
                }
                // 左下
                if (handleChip.Name.Contains("LeftBottom"))
                {
                    if (IsIntersectAttentionArea(theText, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        // 幅変更
                        if (positionM.X <= rW - mmToDot(marginDot))
                            tW = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 横飛び出し
                        if (retval == 3) tW = mmToDot(PaperSizeX + 5);
                        if (retval == 1)
                            if (!SpreadTwoPage || rW <= mmToDot(PaperSizeX - 5))
                                // 左側に飛び出し
                                tW = mmToDot(5);
                            else
                                // 右側からの飛び出し見開き左半分の場合
                                tW = mmToDot(PaperSizeX + 5);
                    }

                    if (IsIntersectAttentionArea(theText, false, ref retval, 0, 0, 0, positionM.Y - tH) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y - mmToDot(marginDot) >= tH)
                            rH = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)
                            rH = mmToDot(PaperSizeY - 5);       // バック高
                    }
                }
                // 上
                if (handleChip.Name.Contains("UpDown1"))
                    if (IsIntersectAttentionArea(theText, false, ref retval, 0, positionM.Y) == false || retval == 2)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y <= rH - mmToDot(marginDot))
                            tH = positionM.Y;
                    }
                    else
                    {
                        // This else pairs with the limit check above, which is the whole body of
                        // the brace-less UpDown1 test.
                        OutOfPaper = true;
                        if (retval == 1)
                            tH = mmToDot(5);
                    }

                // 下
                if (handleChip.Name.Contains("UpDown2"))
                {
                    if (IsIntersectAttentionArea(theText, false, ref retval, 0, 0, 0, positionM.Y - tH) == false)  // 枠外チェック：枠外に出たらY方向は無視
                    {
                        if (positionM.Y - mmToDot(marginDot) >= tH)
                            rH = positionM.Y;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)
                            rH = mmToDot(PaperSizeY - 5);       // バック高
                    }
                }
                // 左
                if (handleChip.Name.Contains("LeftRight1"))
                {
                    if (IsIntersectAttentionArea(theText, true, ref retval, positionM.X) == false || retval == 2)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        // 幅変更
                        if (positionM.X <= rW - mmToDot(marginDot))
                            tW = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        // 横飛び出し
                        if (retval == 3) tW = mmToDot(PaperSizeX + 5);
                        if (retval == 1)
                            if (!SpreadTwoPage || rW <= mmToDot(PaperSizeX - 5))
                                // 左側に飛び出し
                                tW = mmToDot(5);
                            else
                                // 右側からの飛び出し見開き左半分の場合
                                tW = mmToDot(PaperSizeX + 5);
                    }
                }
                // 右
                if (handleChip.Name.Contains("LeftRight2"))
                {
                    if (IsIntersectAttentionArea(theText, true, ref retval, 0, 0, positionM.X - tW) == false)  // 枠外チェック：枠外に出たらX方向は無視
                    {
                        if (positionM.X - mmToDot(marginDot) >= tW)
                            rW = positionM.X;
                    }
                    else
                    {
                        OutOfPaper = true;
                        if (retval == 2)
                        {
                            if (!SpreadTwoPage)
                                rW = mmToDot(PaperSizeX - 5);   // バック幅
                            else if (tW < mmToDot(PaperSizeX))
                                rW = mmToDot(PaperSizeX - 5);   // バック幅
                            else
                                rW = mmToDot(PaperSizeX * 2 - 5);
                        }
                    }
                }
                // 移動（中）
                if (handleChip.Name.Contains("Move"))
                {
                    if (drawMode != DRAW_MODE.DRAW_MOVE_OP)
                    {
                        drawMode = DRAW_MODE.DRAW_MOVE_OP;
                        moveStart = e.GetPosition(CanvasAreaX);
                        SaveItemsAttributeForMove();
                    }
                    else
                        MoveItemSub(selectedList[0], e, SaveObjectList[0]);
                }
                // 吸着
                Point pt = new Point(tW, tH);
                // Both text corners are snapped after the limit checks, and Min/Max then rebuild a
                // positive rectangle as in the box branch.
                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        tH = pt.Y;     // ガイドに吸着
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        tW = pt.X;      // ガイドに吸着
                }
                pt = new Point(rW, rH);
                if (CheckAndAdjustPos4SnapToGuide(ref pt))           // ガイド吸着チェック
                {
                    if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        rH = pt.Y;     // ガイドに吸着
                    if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        rW = pt.X;      // ガイドに吸着
                }

                double newWidthC = Math.Min(tW, rW);
                double newHeightC = Math.Min(tH, rH);
                double tmpWidth = Math.Max(tW, rW) - newWidthC;
                double tmpHeight = Math.Max(tH, rH) - newHeightC;

                // X1 and Y1 of the TextArea are set to the same values as its Canvas position.
                theText.X1 = newWidthC;
                Canvas.SetLeft(theText, theText.X1);
                theText.Y1 = newHeightC;
                Canvas.SetTop(theText, theText.Y1);
                theText.Width = tmpWidth;
                theText.Height = tmpHeight;

                theText.UpdateToolTip();
                theText.InvalidateLayout = true;

                // 座標確定となるのでUid更新
                theText.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                TouchTemplateFlag = true;

                //--------------
                // 追加ﾃﾞｰﾀ保存
                //--------------
                if (!TemplateEditMode && UseCustomTemplate)
                    PageDatas.GetPageData(CurrentPageIdx).SetAddtionalData(
                        theText.Name,
                        PageAdditionalData.AddtionalTypes.FOUR_SIDE,
                        new Object[] { Canvas.GetLeft(theText), Canvas.GetTop(theText), theText.Width, theText.Height }
                        );
                // The values are read back from the canvas, and left, top and width are reported
                // in millimetres; the warning here refers to the attention area rather than the
                // page.
                SetGuideMessage(string.Format("横={0}mm, 縦={1}mm, 幅={2}mm", DotToMM(Canvas.GetLeft(theText)).ToString("F2"), DotToMM(Canvas.GetTop(theText)).ToString("F2"), DotToMM(theText.Width).ToString("F2")), e, OutOfPaper ? "テキストボックスは注意領域外に移動できません" : "", theText);
            }
        }
    }
}
