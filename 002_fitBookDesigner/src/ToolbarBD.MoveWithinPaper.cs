/*
 * Moves one design item on the canvas by a drag or alignment offset, then snaps it to guides and
 * keeps it inside the paper. During a drag the new position is rebuilt from the base item
 * (orgItem) minus the offset, while alignment (ForJustification) shifts the item's own current
 * position. Snapping goes through CheckAndAdjustPos4SnapToGuide, filtered by SnapType, and
 * overflow is limited with IsIntersectOutOfPaper or, for text areas, IsIntersectAttentionArea. The
 * GetAdjustResult, preCheck and moveWithoutOverflow switches turn a move into a trial that reports
 * snap offsets through DistAdjustX/DistAdjustY or puts the item back. A completed move updates the
 * guide message, tool tip, Uid timestamp and redraw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using C1.WPF.Theming;
using System.Windows.Controls.Primitives;
using System.Diagnostics.Eventing;
using System.Xml.Serialization;

namespace fit.BookDesigner
{
    /// <summary>
    /// ToolbarBD.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolbarBD : UserControl
    {
        #region "アライメント調整モジュール"
        /// <summary>
        /// 指定したオブジェクトの座標を指マウスアクションで移動するポイントからの距離で
        /// ドラッグの結果オブジェクトが指定のエリアからはみ出すか調べる ### 2022/04/26 adjustResultにオプション追加
        /// </summary>
        /// <param name="item">移動するオブジェクト</param>
        /// <param name="distanceX">移動幅X</param>
        /// <param name="distanceY">移動幅Y</param>
        /// <param name="ForJustification"> true = 強制整列時の呼び出し、false = マウスドラッグ時の呼び出し</param>
        /// <param name="e">MouseEvent</param>
        /// <param name="orgItem">contextMenuで右クリックしたオブジェクト = base</param>
        /// <param name="GetAdjustResult">true = 移動量調整値取得のチェック処理、false = 座標調整代入型の処理  (DistAdjustX、DistAdjustY戻り値)にセットする</returns>
        /// <param name="DistAdjustX">adjustResults=true時の戻り値 指定した移動幅distanceX調整後のDistance にはみ出しがない場合は distanceX がセットされる</param>
        /// <param name="DistAdjustY">adjustResults=true時の戻り値 指定した移動幅distanceY調整後のDistance にはみ出しがない場合は distanceY がセットされる</param>
        /// <param name="AdjustForceFlag">true=注意領域スナップ調整</param>
        /// <param name="additional">bool = moveWithoutOverflowフラグ true = 用紙サイズをオーバーする場合は移動しない( Object.X += distanceX)にしない、false = オブジェクトをオーバーして移動させる ※ Defailt = false　※ +1= preCheckフラグ (adjustResults=true時に意味を持つ)</returns>
        bool MoveItemCommonSub(
            object item, double distanceX, double distanceY,
            bool ForJustification, MouseEventArgs e, object? orgItem, bool GetAdjustResult, ref double DistAdjustX, ref double DistAdjustY
            , bool? AdjustForceFlag = null, params object[] additional
            )
        {
            // The result starts false and is set true only by the clamp blocks for groups, boxes,
            // ellipses, images and text areas. Several paths return directly instead: true on a
            // type mismatch or after a successful adjust-result check, and false when an
            // adjust-result check finds overflow.
            bool returnFlg = false;
            // moveWithoutOverflow comes from additional[0]. When it is set, the move, snap and
            // limit run, but the position is put back before returning, so the caller only learns
            // the outcome. This holds for lines, groups, boxes, ellipses, images and text areas;
            // plain Rectangle and Path items have no such restore.
            bool moveWithoutOverflow = false;
            // preCheck comes from additional[1] and matters only together with GetAdjustResult. It
            // lets the trial continue past snapping into the overflow check and undoes the trial
            // position when overflow is found, instead of returning true right after snapping. For
            // images it also keeps the snap from being applied.
            bool preCheck = false;

            // Each option is cast with (bool), so anything other than a bool in these slots throws
            // InvalidCastException. Missing slots leave both options false.
            if (additional != null && additional.Length != 0)
            {
                moveWithoutOverflow = (bool)additional[0];
            }
            if (additional != null && additional.Length > 1)
            {
                preCheck = (bool)additional[1];
            }

            // The branches below compare the exact runtime type with ==, so a subclass of a
            // handled type matches none of them and the method returns false without moving
            // anything. The branches are separate ifs rather than else-ifs; the three MShape
            // branches also test Type, so at most one of them does work.
            Type t = item.GetType();

            // checkPos is the probe passed by ref to CheckAndAdjustPos4SnapToGuide. It goes in as
            // a candidate corner and, when that call returns true, comes back holding the snapped
            // coordinates.
            Point checkPos = new();

            // x and y track the candidate top-left corner during a drag, and x2 and y2 the
            // matching bottom-right corner.
            double x = 0;
            double y = 0;
            double x2 = 0;
            double y2 = 0;
            // flg receives the side reported by the intersect checks. Every clamp below treats 1
            // as the left edge (X check) or the top edge (Y check); text areas also treat 3 as a
            // separate case on a two-page spread.
            int flg = 0;

            // During a drag the base item must have the same runtime type as the moved item,
            // because each branch casts orgItem to that type. On a mismatch nothing moves and true
            // is returned. Alignment calls skip this test.
            if (orgItem != null && !ForJustification)
            {
                if (t != orgItem.GetType())
                {
                    return true;
                }
            }

            // Line shapes (MShape of type Line) move by their two endpoints rather than by
            // Canvas.Left/Top.
            if (t == typeof(MShape))
            {
                if (((MShape)item).Type == MShape.ShapeType.Line)
                {
                    MShape path = (MShape)item;
                    // In a drag both endpoints are rebuilt from the base shape's endpoints, so
                    // repeated calls with a growing distance do not accumulate on the previous
                    // result.
                    if (!ForJustification)
                    {
                        // orgItem is dereferenced without a null check on this path, so a drag
                        // call for a line needs a base shape.
                        MShape shape = (MShape)orgItem!;

                        // DistAdjust算出用の保存
                        var X1 = 0.0;
                        var Y1 = 0.0;
                        var X2 = 0.0;
                        var Y2 = 0.0;
                        // The endpoints are saved in adjust-result mode and with moveWithoutOverflow,
                        // because only those put them back.
                        if (GetAdjustResult || moveWithoutOverflow)
                        {
                            X1 = path.X1;
                            Y1 = path.Y1;
                            X2 = path.X2;
                            Y2 = path.Y2;
                        }

                        // The distance is subtracted, so a positive distanceX moves the line left.
                        // For example, base X1 = 120 with distanceX = 20 gives X1 = 100.
                        path.X1 = shape.X1 - distanceX;
                        path.Y1 = shape.Y1 - distanceY;
                        // A null AdjustForceFlag counts as true; only an explicit false skips
                        // guide snapping here.
                        if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
                        {
                            checkPos = new(path.X1, path.Y1);
                            // SnapToHorz adjusts Y, SnapToVert adjusts X and SnapToBoth adjusts
                            // both. DistAdjust receives the old coordinate minus the snapped one,
                            // the same sense as distance. For example, Y1 = 48 snapped to 50 gives
                            // DistAdjustY = -2.
                            if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                            {
                                if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                                {
                                    if (GetAdjustResult) DistAdjustY = path.Y1 - checkPos.Y;
                                    path.Y1 = checkPos.Y;
                                }
                                if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                                {
                                    if (GetAdjustResult) DistAdjustX = path.X1 - checkPos.X;
                                    path.X1 = checkPos.X;
                                }
                            }
                        }

                        // The second endpoint is snapped on its own after the first. If both
                        // endpoints snap, its DistAdjust values replace those from the first
                        // endpoint.
                        path.X2 = shape.X2 - distanceX;
                        path.Y2 = shape.Y2 - distanceY;
                        if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
                        {
                            checkPos = new(path.X2, path.Y2);
                            if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                            {
                                if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                                {
                                    if (GetAdjustResult) DistAdjustY = path.Y2 - checkPos.Y;
                                    path.Y2 = checkPos.Y;
                                }
                                if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                                {
                                    if (GetAdjustResult) DistAdjustX = path.X2 - checkPos.X;
                                    path.X2 = checkPos.X;
                                }
                            }
                        }


                        // Horizontal overflow is tested only when there was horizontal movement.
                        // The left limit is -PaperOuter. The right limit is PaperSizeX +
                        // PaperOuter, or twice PaperSizeX + PaperOuter on a two-page spread, all
                        // in mm converted with mmToDot.
                        if (distanceX != 0 && IsIntersectOutOfPaper(path, true, ref flg))
                        {
                            // hosei is the horizontal span, which the clamp keeps. For example, X1
                            // = 30 and X2 = 130 give hosei = 100. On left overflow (flg 1), X1,
                            // the smaller value, becomes -mmToDot(PaperOuter) and X2 becomes that
                            // value + 100, so the line's length is unchanged.
                            var hosei = Math.Abs(path.X1 - path.X2);
                            if (flg == 1)
                            {
                                if (path.X1 < path.X2)
                                {
                                    path.X1 = -mmToDot(PaperOuter);
                                    path.X2 = path.X1 + hosei;
                                }
                                else
                                {
                                    path.X2 = -mmToDot(PaperOuter);
                                    path.X1 = path.X2 + hosei;
                                }
                            }
                            else if (SpreadTwoPage)
                            {
                                // On a spread, the larger X is pinned to the second page's right
                                // limit and the other endpoint is placed hosei to its left.
                                if (path.X2 > path.X1)
                                {
                                    path.X2 = mmToDot((PaperSizeX * 2) + PaperOuter);
                                    path.X1 = path.X2 - hosei;
                                }
                                else
                                {
                                    path.X1 = mmToDot((PaperSizeX * 2) + PaperOuter);
                                    path.X2 = path.X1 - hosei;
                                }
                            }
                            else
                            {
                                // On a single page, the larger X is pinned to PaperSizeX +
                                // PaperOuter and the other endpoint is placed hosei to its left.
                                if (path.X2 > path.X1)
                                {
                                    path.X2 = mmToDot(PaperSizeX + PaperOuter);
                                    path.X1 = path.X2 - hosei;
                                }
                                else
                                {
                                    path.X1 = mmToDot(PaperSizeX + PaperOuter);
                                    path.X2 = path.X1 - hosei;
                                }
                            }

                            // In adjust-result mode, overflow ends the call with false. With
                            // preCheck the saved endpoints are restored first; without it the
                            // clamped line stays in place.
                            if (GetAdjustResult)
                            {
                                if (preCheck)
                                {
                                    path.X1 = X1;
                                    path.Y1 = Y1;
                                    path.X2 = X2;
                                    path.Y2 = Y2;
                                }
                                return false;
                            }
                        }

                        // Vertical overflow is handled the same way with the vertical span. The
                        // top limit is -PaperTop and the bottom limit is PaperSizeY + PaperTop.
                        if (distanceY != 0 && IsIntersectOutOfPaper(path, false, ref flg))
                        {
                            var hosei = Math.Abs(path.Y1 - path.Y2);
                            if (flg == 1)
                            {
                                if (path.Y1 < path.Y2)
                                {
                                    path.Y1 = -mmToDot(PaperTop);
                                    path.Y2 = path.Y1 + hosei;
                                }
                                else
                                {
                                    path.Y2 = -mmToDot(PaperTop);
                                    path.Y1 = path.Y2 + hosei;
                                }
                            }
                            else
                            {
                                if (path.Y2 > path.Y1)
                                {
                                    path.Y2 = mmToDot(PaperSizeY + PaperTop);
                                    path.Y1 = path.Y2 - hosei;
                                }
                                else
                                {
                                    path.Y1 = mmToDot(PaperSizeY + PaperTop);
                                    path.Y2 = path.Y1 - hosei;
                                }
                            }
                            if (GetAdjustResult)
                            {
                                if (preCheck)
                                {
                                    path.X1 = X1;
                                    path.Y1 = Y1;
                                    path.X2 = X2;
                                    path.Y2 = Y2;
                                }
                                return false;
                            }

                        }
                        // An adjust-result call that finds no overflow restores the endpoints and
                        // returns true, so the line ends where it started and only DistAdjust
                        // carries the snap result. DistAdjust is written only when a snap fired;
                        // otherwise the caller's values stay as passed in.
                        if (GetAdjustResult)
                        {
                            path.X1 = X1;
                            path.Y1 = Y1;
                            path.X2 = X2;
                            path.Y2 = Y2;
                            return true;
                        }

                        // Check用 値戻し
                        if (moveWithoutOverflow)
                        {
                            // moveWithoutOverflow undoes the move after the overflow check.
                            // returnFlg is still false here, because nothing in the line branch
                            // sets it.
                            path.X1 = X1;
                            path.Y1 = Y1;
                            path.X2 = X2;
                            path.Y2 = Y2;
                            if (groupMoveMode && GetAdjustResult) return true;
                            return returnFlg;
                        }


                        // The guide text shows end coordinates in mm to two decimals. A vertical
                        // line shows top and bottom; a horizontal line shows left and right.
                        if (path.X1 == path.X2 && e != null)
                        {
                            SetGuideMessage(
                                string.Format(
                                    "上={0}mm, 下={1}mm",
                                    DotToMM(path.Y1).ToString("F2"),
                                    DotToMM(path.Y2).ToString("F2")),
                                e, path
                            );
                        }
                        else if (path.Y1 == path.Y2 && e != null)
                        {
                            SetGuideMessage(
                                string.Format(
                                    "左={0}mm, 右={1}mm",
                                    DotToMM(path.X1).ToString("F2"),
                                    DotToMM(path.X2).ToString("F2")),
                                e, path);
                        }
                        else
                        {
                            // Any other line, or a call without a mouse event, clears the guide
                            // message.
                            ClearGuideMessage();
                        }
                    }
                    else
                    {
                        // Alignment shifts both endpoints of the line itself, with no snapping and
                        // no paper limit.
                        path.X1 = path.X1 - distanceX;
                        path.Y1 = path.Y1 - distanceY;
                        path.X2 = path.X2 - distanceX;
                        path.Y2 = path.Y2 - distanceY;
                    }

                    // A line move that gets this far refreshes the tool tip, stamps Uid with the
                    // current time in ITEM_UID_DATE_FORMAT and requests a redraw.
                    path.UpdateToolTip();
                    path.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                    path.InvalidateVisual();
                }
            }

            // Plain Rectangle items snap during a drag but get no paper limit, guide message, tool
            // tip or Uid update, and moveWithoutOverflow does not put them back.
            if (t == typeof(Rectangle))
            {
                // This cast also runs for alignment calls. A null orgItem casts to null here and
                // is not read on that path.
                Rectangle orgRect = (Rectangle)orgItem!;
                Rectangle rect = (Rectangle)item;
                var orgLeft = Canvas.GetLeft(rect);
                var orgTop = Canvas.GetTop(rect);

                // In a drag, Left/Top are rebuilt from the base rectangle minus the offset, and
                // the new top-left becomes the first snap probe.
                if (!ForJustification)
                {
                    Canvas.SetLeft(rect, x = Canvas.GetLeft(orgRect) - distanceX);
                    Canvas.SetTop(rect, y = Canvas.GetTop(orgRect) - distanceY);
                    checkPos = new(x, y);
                }
                else
                {
                    // Alignment shifts the rectangle's current Left/Top, and the snap step below
                    // is skipped for it.
                    Canvas.SetLeft(rect, Canvas.GetLeft(rect) - distanceX);
                    Canvas.SetTop(rect, Canvas.GetTop(rect) - distanceY);
                }
                if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
                {
                    // The top-left corner is tried first. Only when that corner does not snap is
                    // the bottom-right corner (x + Width, y + Height) tried.
                    if (!ForJustification && CheckAndAdjustPos4SnapToGuide(ref checkPos))
                    {
                        if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        {
                            // The vertical snap fixes Left and reports x minus the snapped X as
                            // DistAdjustX.
                            if (GetAdjustResult) DistAdjustX = x - checkPos.X;
                            Canvas.SetLeft(rect, x = checkPos.X);
                            Debug.WriteLine("(Rectangle) saveRect.X=["
                                + x.ToString("F1") + "], distanceX=[" + distanceX.ToString("F1") +
                                "], CheckPos.X=[" + checkPos.X.ToString("F1") + "]");
                        }
                        if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        {
                            if (GetAdjustResult) DistAdjustY = y - checkPos.Y;
                            Canvas.SetTop(rect, y = checkPos.Y);
                        }
                    }
                    else if (!ForJustification)
                    {
                        // OVERの補正
                        checkPos = new(x2 = x + rect.Width, y2 = y + rect.Height);
                        // When the bottom-right corner snaps, Left/Top are derived back from it.
                        // For example, x = 100 and Width = 50 give x2 = 150; a snap to 152 sets
                        // Left = 102 and DistAdjustX = -2.
                        if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                        {
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustX = x2 - checkPos.X;
                                Canvas.SetLeft(rect, x = checkPos.X - rect.Width);
                            }
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustY = y2 - checkPos.Y;
                                Canvas.SetTop(rect, y = checkPos.Y - rect.Height);
                            }
                        }
                    }
                }
            }

            // Canvas items, labelled GROUP in the guide message, follow the same drag, alignment
            // and corner-snap steps as Rectangle and are then held inside the paper.
            if (t == typeof(Canvas))
            {
                // The base group is cast even when aligning; it is read only on the drag path.
                Canvas orgCanvas = (Canvas)orgItem!;
                Canvas canvas = (Canvas)item;
                // orgLeft/orgTop keep the position from before this call, so trial modes can put
                // the group back.
                var orgLeft = Canvas.GetLeft(canvas);
                var orgTop = Canvas.GetTop(canvas);
                if (!ForJustification)
                {
                    Canvas.SetLeft(canvas, x = Canvas.GetLeft(orgCanvas) - distanceX);
                    Canvas.SetTop(canvas, y = Canvas.GetTop(orgCanvas) - distanceY);
                    checkPos = new(x, y);
                }
                else
                {
                    Canvas.SetLeft(canvas, Canvas.GetLeft(canvas) - distanceX);
                    Canvas.SetTop(canvas, Canvas.GetTop(canvas) - distanceY);
                }

                // With AdjustForceFlag set to false this whole block is skipped, so a group gets
                // neither snapping nor the paper limit.
                if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
                {
                    // check用 座標設定
                    if (!ForJustification && CheckAndAdjustPos4SnapToGuide(ref checkPos))
                    {
                        if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                        {
                            if (GetAdjustResult) DistAdjustX = x - checkPos.X;
                            Canvas.SetLeft(canvas, x = checkPos.X);
                            Debug.WriteLine("(Canvas) saveRect.X=["
                                + x.ToString("F1") + "], distanceX=[" + distanceX.ToString("F1") +
                                "], CheckPos.X=[" + checkPos.X.ToString("F1") + "]");
                        }
                        if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                        {
                            if (GetAdjustResult) DistAdjustY = y - checkPos.Y;
                            Canvas.SetTop(canvas, y = checkPos.Y);
                        }
                    }
                    else if (!ForJustification)
                    {
                        // OVERの補正
                        checkPos = new(x2 = x + canvas.Width, y2 = y + canvas.Height);
                        // The bottom-right fallback works as for Rectangle, using the group's
                        // Width and Height.
                        if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                        {
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustX = x2 - checkPos.X;
                                Canvas.SetLeft(canvas, x = checkPos.X - canvas.Width);
                            }
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustY = y2 - checkPos.Y;
                                Canvas.SetTop(canvas, y = checkPos.Y - canvas.Height);
                            }
                        }
                    }

                    // 警告矩形が指定用紙からはみ出さないように制限をかける異常を対処

                    if (GetAdjustResult && !preCheck) return true;

                    // Unlike snapping, the paper limit also runs for alignment calls. An
                    // adjust-result call without preCheck has already returned true just above,
                    // leaving the snapped but unlimited position in place.
                    if (distanceX != 0 && IsIntersectOutOfPaper(canvas, true, ref flg))
                    {
                        // Left overflow puts Left at -PaperOuter. Right overflow puts the right
                        // edge at PaperSizeX + PaperOuter, or twice PaperSizeX + PaperOuter on a
                        // spread. For example, with PaperSizeX = 210, PaperOuter = 3 and a 50 mm
                        // wide group, Left becomes mmToDot(213) - mmToDot(50).
                        if (flg == 1)
                            Canvas.SetLeft(canvas, -mmToDot(PaperOuter));
                        else if (SpreadTwoPage)
                            Canvas.SetLeft(canvas, mmToDot((PaperSizeX * 2) + PaperOuter) - canvas.Width);
                        else
                            Canvas.SetLeft(canvas, mmToDot(PaperSizeX + PaperOuter) - canvas.Width);

                        // returnFlg marks that a clamp changed the position. It selects the
                        // warning text in the guide message and is what moveWithoutOverflow
                        // callers get back.
                        returnFlg = true;

                        // Here GetAdjustResult implies preCheck, because the other case returned
                        // earlier. The group is put back and false reports the overflow.
                        if (GetAdjustResult)
                        {
                            if (preCheck)
                            {
                                Canvas.SetLeft(canvas, orgLeft);
                                Canvas.SetTop(canvas, orgTop);
                            }
                            return false;
                        }
                    }

                    if (distanceY != 0 && IsIntersectOutOfPaper(canvas, false, ref flg))
                    {
                        // The vertical limit puts the top at -PaperTop, or the bottom edge at
                        // PaperSizeY + PaperBottom.
                        if (flg == 1)
                            Canvas.SetTop(canvas, -mmToDot(PaperTop));
                        else
                            Canvas.SetTop(canvas, mmToDot(PaperSizeY + PaperBottom) - canvas.Height);

                        returnFlg = true;

                        if (GetAdjustResult)
                        {
                            if (preCheck)
                            {
                                Canvas.SetLeft(canvas, orgLeft);
                                Canvas.SetTop(canvas, orgTop);
                            }
                            return false;
                        }
                    }
                }
                // In a trial move the group returns to its position from before the call. The
                // clamp flag is returned, or true when groupMoveMode is on for an adjust-result
                // call.
                if (moveWithoutOverflow)
                {
                    Canvas.SetLeft(canvas, orgLeft);
                    Canvas.SetTop(canvas, orgTop);
                    if (groupMoveMode && GetAdjustResult) return true;
                    return returnFlg;
                }

                // After a drag, the guide shows the group's Left/Top in mm. When a clamp fired it
                // adds a note that objects cannot be moved outside the page.
                if (ForJustification == false && e != null)
                {
                    SetGuideMessage(
                        string.Format(
                            "(GROUP) 横={0}mm, 縦={1}mm",
                            DotToMM(Canvas.GetLeft(canvas)).ToString("F2"),
                            DotToMM(Canvas.GetTop(canvas)).ToString("F2")),
                        e,
                        returnFlg == true ? "ページ外部にオブジェクトは移動できません" : "",
                        canvas);
                }
                // The group's Uid is stamped with the current time and a redraw is requested.
                canvas.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
                canvas.InvalidateVisual();
            }

            // Box shapes (MShape of type Box) repeat the group steps: drag or alignment, corner
            // snap, paper limit, trial restore, guide message and tool tip.
            if (t == typeof(MShape))
			{
				if (((MShape)item).Type == MShape.ShapeType.Box)
				{
					MShape orgRect = (MShape)orgItem!;
					MShape rect = (MShape)item;
					// orgLeft/orgTop keep the box's position from before the call, for the
					// preCheck and moveWithoutOverflow restores.
					var orgLeft = Canvas.GetLeft(rect);
					var orgTop = Canvas.GetTop(rect);

					if (!ForJustification)
					{
						Canvas.SetLeft(rect, x = Canvas.GetLeft(orgRect) - distanceX);
						Canvas.SetTop(rect, y = Canvas.GetTop(orgRect) - distanceY);
						checkPos = new(x, y);
					}
					else
					{
						Canvas.SetLeft(rect, Canvas.GetLeft(rect) - distanceX);
						Canvas.SetTop(rect, Canvas.GetTop(rect) - distanceY);
					}
					if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
					{
						// As for Rectangle, the bottom-right corner is probed only when the
						// top-left does not snap.
						if (!ForJustification && CheckAndAdjustPos4SnapToGuide(ref checkPos))
						{
							if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
							{
								if (GetAdjustResult) DistAdjustX = x - checkPos.X;
								Canvas.SetLeft(rect, x = checkPos.X);
								Debug.WriteLine("(Box) saveRect.X=["
									+ x.ToString("F1") + "], distanceX=[" + distanceX.ToString("F1") +
									"], CheckPos.X=[" + checkPos.X.ToString("F1") + "]");
							}
							if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
							{
								if (GetAdjustResult) DistAdjustY = y - checkPos.Y;
								Canvas.SetTop(rect, y = checkPos.Y);
							}
						}
						else if (!ForJustification)
						{
							// OVERの補正
							checkPos = new(x2 = x + rect.Width, y2 = y + rect.Height);
							if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
							{
								if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
								{
									if (GetAdjustResult) DistAdjustX = x2 - checkPos.X;
									Canvas.SetLeft(rect, x = checkPos.X - rect.Width);
								}
								if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
								{
									if (GetAdjustResult) DistAdjustY = y2 - checkPos.Y;
									Canvas.SetTop(rect, y = checkPos.Y - rect.Height);
								}
							}
						}

						// An adjust-result call without preCheck stops here and keeps the snapped
						// box. The paper limit below also applies to alignment calls, as long as
						// AdjustForceFlag is not false.
						if (GetAdjustResult && !preCheck) return true;

						// 警告矩形が指定用紙からはみ出さないように制限をかける
						if (distanceX != 0 && IsIntersectOutOfPaper(rect, true, ref flg))
						{
							// The clamp targets match the group case: -PaperOuter on the left, and
							// the page or spread right limit minus Width on the right.
							if (flg == 1)
								Canvas.SetLeft(rect, -mmToDot(PaperOuter));
							else if (SpreadTwoPage)
								Canvas.SetLeft(rect, mmToDot((PaperSizeX * 2) + PaperOuter) - rect.Width);
							else
								Canvas.SetLeft(rect, mmToDot(PaperSizeX + PaperOuter) - rect.Width);

							returnFlg = true;

							if (GetAdjustResult)
							{
								if (preCheck)
								{
									Canvas.SetLeft(rect, orgLeft);
									Canvas.SetTop(rect, orgTop);
								}
								return false;
							}

						}

						// The vertical limit puts the top at -PaperTop, or the bottom edge at
						// PaperSizeY + PaperBottom minus Height.
						if (distanceY != 0 && IsIntersectOutOfPaper(rect, false, ref flg))
						{
							if (flg == 1)
								Canvas.SetTop(rect, -mmToDot(PaperTop));
							else
								Canvas.SetTop(rect, mmToDot(PaperSizeY + PaperBottom) - rect.Height);

							returnFlg = true;

							if (GetAdjustResult)
							{
								if (preCheck)
								{
									Canvas.SetLeft(rect, orgLeft);
									Canvas.SetTop(rect, orgTop);
								}
								return false;
							}
						}
					}

					// A trial move puts the box back and reports whether a clamp would have
					// happened.
					if (moveWithoutOverflow)
					{
						Canvas.SetLeft(rect, orgLeft);
						Canvas.SetTop(rect, orgTop);
						if (groupMoveMode && GetAdjustResult) return true;
						return returnFlg;
					}

					// After a drag, the guide adds the corner radius (RadiusX, in mm) to the
					// position, plus the page warning when clamped.
					if (ForJustification == false && e != null)
					{
						SetGuideMessage(
							string.Format(
								"横={0}mm, 縦={1}mm, 角R={2}mm",
								DotToMM(Canvas.GetLeft(rect)).ToString("F2"),
								DotToMM(Canvas.GetTop(rect)).ToString("F2"),
								DotToMM(rect.RadiusX).ToString("F2")),
							e,
							returnFlg == true ? "ページ外部にオブジェクトは移動できません" : "",
							rect);
					}

					// The tool tip and Uid timestamp are refreshed and a redraw is requested.
					rect.UpdateToolTip();
					rect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
					rect.InvalidateVisual();
				}
			}

			// Ellipses (MShape of type Ellipse) snap both corners in sequence during a drag: first
			// the top-left, then the bottom-right computed from the possibly snapped x and y.
			// Where both corners snap, the second result wins.
			if (t == typeof(MShape))
			{
				if (((MShape)item).Type == MShape.ShapeType.Ellipse)
				{
					MShape rect = (MShape)item;
					var orgLeft = Canvas.GetLeft(rect);
					var orgTop = Canvas.GetTop(rect);

					// Unlike groups and boxes, the paper limit for ellipses sits inside the drag
					// path, so an alignment call only shifts the ellipse.
					if (!ForJustification)
					{
						MShape orgCircle = (MShape)orgItem!;
						Canvas.SetLeft(rect, x = Canvas.GetLeft(orgCircle) - distanceX);
						Canvas.SetTop(rect, y = Canvas.GetTop(orgCircle) - distanceY);

						if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
						{
							checkPos = new(x, y);
							if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
							{
								if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
								{
									if (GetAdjustResult) DistAdjustX = x - checkPos.X;
									Canvas.SetLeft(rect, x = checkPos.X);
								}
								if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
								{
									if (GetAdjustResult) DistAdjustY = y - checkPos.Y;
									Canvas.SetTop(rect, y = checkPos.Y);
								}
							}
							// For example, top-left x = 98 snaps to 100; with Width 40 the
							// bottom-right probe starts at 140. A snap there to 141 moves Left to
							// 101 and overwrites DistAdjustX with -1.
							checkPos = new(x2 = x + rect.Width, y2 = y + rect.Height);
							if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
							{
								if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
								{
									if (GetAdjustResult) DistAdjustX = x2 - checkPos.X;
									Canvas.SetLeft(rect, x = checkPos.X - rect.Width);
								}
								if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
								{
									if (GetAdjustResult) DistAdjustY = y2 - checkPos.Y;
									Canvas.SetTop(rect, y = checkPos.Y - rect.Height);
								}
							}

							// An adjust-result call without preCheck stops here and keeps the
							// snapped ellipse.
							if (GetAdjustResult && !preCheck) return true;
						}

						// 警告矩形が指定用紙からはみ出さないように制限をかける
						if (distanceX != 0 && IsIntersectOutOfPaper(rect, true, ref flg))
						{
							// This limit lies outside the AdjustForceFlag block, so it runs even
							// when snapping is turned off. Its targets are the same as for groups.
							if (flg == 1)
								Canvas.SetLeft(rect, -mmToDot(PaperOuter));
							else if (SpreadTwoPage)
								Canvas.SetLeft(rect, mmToDot((PaperSizeX * 2) + PaperOuter) - rect.Width);
							else
								Canvas.SetLeft(rect, mmToDot(PaperSizeX + PaperOuter) - rect.Width);

							returnFlg = true;

							if (GetAdjustResult)
							{
								if (preCheck)
								{
									Canvas.SetLeft(rect, orgLeft);
									Canvas.SetTop(rect, orgTop);
								}
								return false;
							}

						}

						// The vertical limit works as for boxes, with PaperBottom for the lower
						// edge.
						if (distanceY != 0 && IsIntersectOutOfPaper(rect, false, ref flg))
						{
							if (flg == 1)
								Canvas.SetTop(rect, -mmToDot(PaperTop));
							else
								Canvas.SetTop(rect, mmToDot(PaperSizeY + PaperBottom) - rect.Height);

							returnFlg = true;

							if (GetAdjustResult)
							{
								if (preCheck)
								{
									Canvas.SetLeft(rect, orgLeft);
									Canvas.SetTop(rect, orgTop);
								}
								return false;
							}
						}
					}
					else
					{
						// Alignment shifts the ellipse's current position without snapping or
						// limits.
						Canvas.SetLeft(rect, Canvas.GetLeft(rect) - distanceX);
						Canvas.SetTop(rect, Canvas.GetTop(rect) - distanceY);
					}

					// moveWithoutOverflow puts the ellipse back for drag and alignment calls
					// alike.
					if (moveWithoutOverflow)
					{
						Canvas.SetLeft(rect, orgLeft);
						Canvas.SetTop(rect, orgTop);
						if (groupMoveMode && GetAdjustResult) return true;
						return returnFlg;
					}

					// After a drag, the guide shows Left/Top in mm, plus the page warning when
					// clamped.
					if (ForJustification == false && e != null)
					{
						SetGuideMessage(
							string.Format(
								"横={0}mm, 縦={1}mm",
								DotToMM(Canvas.GetLeft(rect)).ToString("F2"),
								DotToMM(Canvas.GetTop(rect)).ToString("F2")),
							e,
							returnFlg == true ? "ページ外部にオブジェクトは移動できません" : "",
							rect);
					}
					// The tool tip and Uid timestamp are refreshed and a redraw is requested.
					rect.UpdateToolTip();
					rect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
					rect.InvalidateVisual();
				}
			}
            
            // Pathの移動は標準処理でなくて、相対的に移動する仕様（だから、図形が壊れない。）
            if (t == typeof(System.Windows.Shapes.Path))
            {
                System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)item;
                // In a drag, every point of every figure is rebuilt from the point at the same
                // index in the base path. The base path must have at least as many figures, and a
                // segment of the same type at each segment index, or the indexing or casts throw.
                if (!ForJustification)
                {
                    System.Windows.Shapes.Path pathOrg = (System.Windows.Shapes.Path)orgItem!;
                    // Both Data values must be PathGeometry; any other geometry fails the cast.
                    var pathGeometory = (PathGeometry)path.Data;
                    var pathGeometoryOrg = (PathGeometry)pathOrg.Data;
                    var figuresP = pathGeometory.Figures;
                    var figuresO = pathGeometoryOrg.Figures;

                    for (int i = 0; i < pathGeometory.Figures.Count; i++)
                    {
                        PathFigure fig = figuresP[i];
                        PathFigure figOg = figuresO[i];

                        // For example, a base StartPoint of (40, 60) with a distance of (10, -5)
                        // gives (30, 65).
                        x = figOg.StartPoint.X - distanceX;
                        y = figOg.StartPoint.Y - distanceY;
                        fig.StartPoint = new(x, y);

                        // Only LineSegment, BezierSegment and QuadraticBezierSegment points are
                        // moved. A segment of any other type keeps its old points.
                        for (int j = 0; j < fig.Segments.Count; j++)
                        {
                            if (fig.Segments[j].GetType() == typeof(LineSegment))
                            {
                                LineSegment seg = (LineSegment)fig.Segments[j];
                                x = ((LineSegment)figOg.Segments[j]).Point.X - distanceX;
                                y = ((LineSegment)figOg.Segments[j]).Point.Y - distanceY;
                                seg.Point = new(x, y);
                                continue;
                            }
                            if (fig.Segments[j].GetType() == typeof(BezierSegment))
                            {
                                BezierSegment seg = (BezierSegment)fig.Segments[j];
                                {
                                    x = ((BezierSegment)figOg.Segments[j]).Point1.X - distanceX; ;
                                    y = ((BezierSegment)figOg.Segments[j]).Point1.Y - distanceY;
                                    seg.Point1 = new(x, y);
                                }
                                {
                                    x = ((BezierSegment)figOg.Segments[j]).Point2.X - distanceX; ;
                                    y = ((BezierSegment)figOg.Segments[j]).Point2.Y - distanceY;
                                    seg.Point2 = new(x, y);
                                }
                                {
                                    x = ((BezierSegment)figOg.Segments[j]).Point3.X - distanceX; ;
                                    y = ((BezierSegment)figOg.Segments[j]).Point3.Y - distanceY;
                                    seg.Point3 = new(x, y);
                                }
                                continue;
                            }
                            if (fig.Segments[j].GetType() == typeof(QuadraticBezierSegment))
                            {
                                QuadraticBezierSegment seg = (QuadraticBezierSegment)fig.Segments[j];
                                {
                                    x = ((QuadraticBezierSegment)figOg.Segments[j]).Point1.X - distanceX; ;
                                    y = ((QuadraticBezierSegment)figOg.Segments[j]).Point1.Y - distanceY;
                                    seg.Point1 = new(x, y);
                                }
                                {
                                    x = ((QuadraticBezierSegment)figOg.Segments[j]).Point2.X - distanceX; ;
                                    y = ((QuadraticBezierSegment)figOg.Segments[j]).Point2.Y - distanceY;
                                    seg.Point2 = new(x, y);
                                }
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    // Justification shifts the current points of every figure in place, with
                    // no snapping and no paper check.
                    PathGeometry pathGeometory = (PathGeometry)path.Data;
                    var figuresP = pathGeometory.Figures;
                    foreach (PathFigure fig in figuresP)
                    {

                    checkPos = new(fig.StartPoint.X - distanceX, fig.StartPoint.Y - distanceY);
                    fig.StartPoint = new(checkPos.X, checkPos.Y);

                    // Alignment shifts the same three segment types in place; other segment types
                    // are left as they are.
                    for (int j = 0; j < fig.Segments.Count; j++)
                    {
                        if (fig.Segments[j].GetType() == typeof(LineSegment))
                        {
                            LineSegment seg = (LineSegment)fig.Segments[j];
                            checkPos = new(seg.Point.X - distanceX, seg.Point.Y - distanceY);
                            seg.Point = new(checkPos.X, checkPos.Y);
                            continue;
                        }
                        if (fig.Segments[j].GetType() == typeof(QuadraticBezierSegment))
                        {
                            QuadraticBezierSegment seg = (QuadraticBezierSegment)fig.Segments[j];
                            {
                                checkPos = new(seg.Point1.X - distanceX, seg.Point1.Y - distanceY);
                                seg.Point1 = new(checkPos.X, checkPos.Y);
                            }
                            {
                                checkPos = new(seg.Point2.X - distanceX, seg.Point2.Y - distanceY);
                                seg.Point2 = new(checkPos.X, checkPos.Y);
                            }
                            continue;
                        }
                        if (fig.Segments[j].GetType() == typeof(BezierSegment))
                        {
                            BezierSegment seg = (BezierSegment)fig.Segments[j];
                            seg.Point1 = new(seg.Point1.X - distanceX, seg.Point1.Y - distanceY);
                            seg.Point2 = new(seg.Point2.X - distanceX, seg.Point2.Y - distanceY);
                            seg.Point3 = new(seg.Point3.X - distanceX, seg.Point3.Y - distanceY);
                            continue;
                        }
                    }
                    }
                }
                // Paths get no snapping, paper limit, trial restore, guide message or redraw
                // request; only the Uid timestamp is updated.
                path.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            }

            // Images follow the ellipse pattern: both corners are snapped and the paper limit sits
            // inside the drag path. The difference is that in preCheck mode snapping only computes
            // DistAdjust and never moves the image.
            if (t == typeof(ImageRect))
            {
                ImageRect imgrect = (ImageRect)item;
                var orgLeft = Canvas.GetLeft(imgrect);
                var orgTop = Canvas.GetTop(imgrect);

                // The base image is read only on the drag path; alignment uses the image's own
                // position.
                if (!ForJustification)
                {
                    ImageRect orgImgRect = (ImageRect)orgItem!;
                    Canvas.SetLeft(imgrect, x = Canvas.GetLeft(orgImgRect) - distanceX);
                    Canvas.SetTop(imgrect, y = Canvas.GetTop(orgImgRect) - distanceY);
                    Debug.WriteLine("Image Move Name=[" + imgrect.Name + "], X,Y=["+x.ToString("F0") +", "+ y.ToString("F0") );

                    if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
                    {
                        checkPos = new(x, y);
                        if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                        {
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustX = x - checkPos.X;
                                // With preCheck, x and y are not reassigned either, so the
                                // bottom-right probe starts from the unsnapped top-left.
                                if (!preCheck) Canvas.SetLeft(imgrect, x = checkPos.X);
                            }
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustY = y - checkPos.Y;
                                if (!preCheck) Canvas.SetTop(imgrect, y = checkPos.Y);
                            }
                        }

                        // OVERの補正
                        checkPos = new(x2 = x + imgrect.Width, y2 = y + imgrect.Height);
                        if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                        {
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustX = x2 - checkPos.X;
                                // A bottom-right snap sets Left to the snapped X minus Width. With
                                // preCheck, only DistAdjust is written.
                                if (!preCheck) Canvas.SetLeft(imgrect, x = checkPos.X - imgrect.Width);
                            }
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustY = y2 - checkPos.Y;
                                if (!preCheck) Canvas.SetTop(imgrect, y = checkPos.Y - imgrect.Height);
                            }
                        }

                        // An adjust-result call without preCheck stops after snapping and keeps
                        // the snapped image.
                        if (GetAdjustResult && !preCheck) return true;
                    }

                    // 警告矩形が指定用紙からはみ出さないように制限をかける
                    if (distanceX != 0 && IsIntersectOutOfPaper(imgrect, true, ref flg))
                    {
                        // The paper limits are the same as for groups: -PaperOuter, or the page or
                        // spread right limit minus Width.
                        if (flg == 1)
                            Canvas.SetLeft(imgrect, -mmToDot(PaperOuter));
                        else if (SpreadTwoPage)
                            Canvas.SetLeft(imgrect, mmToDot((PaperSizeX * 2) + PaperOuter) - imgrect.Width);
                        else
                            Canvas.SetLeft(imgrect, mmToDot(PaperSizeX + PaperOuter) - imgrect.Width);

                        returnFlg = true;

                        if (GetAdjustResult)
                        {
                            if (preCheck)
                            {
                                Canvas.SetLeft(imgrect, orgLeft);
                                Canvas.SetTop(imgrect, orgTop);
                            }
                            return false;
                        }
                    }

                    // The vertical limit puts the top at -PaperTop, or the bottom edge at
                    // PaperSizeY + PaperBottom.
                    if (distanceY != 0 && IsIntersectOutOfPaper(imgrect, false, ref flg))
                    {
                        if (flg == 1)
                            Canvas.SetTop(imgrect, -mmToDot(PaperTop));
                        else
                            Canvas.SetTop(imgrect, mmToDot(PaperSizeY + PaperBottom) - imgrect.Height);

                        returnFlg = true;

                        if (GetAdjustResult)
                        {
                            if (preCheck)
                            {
                                Canvas.SetLeft(imgrect, orgLeft);
                                Canvas.SetTop(imgrect, orgTop);
                            }
                            return false;
                        }
                    }
                    // A trial move puts the image back and returns the clamp flag, or true in
                    // group adjust-result mode.
                    if (moveWithoutOverflow)
                    {
                        Canvas.SetLeft(imgrect, orgLeft);
                        Canvas.SetTop(imgrect, orgTop);
                        if (groupMoveMode && GetAdjustResult) return true;
                        return returnFlg;
                    }

                    // No ForJustification test is needed here, because this code runs only on the
                    // drag path.
                    if (e != null)
                    {
                        SetGuideMessage(
                            string.Format(
                                "横={0}mm, 縦={1}mm",
                                DotToMM(Canvas.GetLeft(imgrect)).ToString("F2"),
                                DotToMM(Canvas.GetTop(imgrect)).ToString("F2")),
                            e,
                            returnFlg == true ? "ページ外部にオブジェクトは移動できません" : "",
                            imgrect);
                    }
                
                    // The tool tip is refreshed only after a drag; alignment leaves it as it was.
                    imgrect.UpdateToolTip();

                }
                else
                {
                    // Alignment shifts the image's current position without snapping or limits.
                    Canvas.SetLeft(imgrect, Canvas.GetLeft(imgrect) - distanceX);
                    Canvas.SetTop(imgrect, Canvas.GetTop(imgrect) - distanceY);
                }

                // The dummy colour is set after drag and alignment alike. An explicit redraw is
                // requested only when FileName is empty.
                imgrect.SetOwnDummyColor();
                if (imgrect.FileName == "") imgrect.InvalidateVisual();

                // The Uid timestamp is updated for both paths.
                imgrect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            }

            // Text areas also write their new position into X1/Y1. They are held inside the
            // attention area (IsIntersectAttentionArea) rather than the paper. In
            // moveWithoutOverflow mode, several steps write target coordinates into DistAdjust
            // instead of moving the box.
            if (t == typeof(TextArea))
            {
                TextArea txtrect = (TextArea)item;
                var orgLeft = Canvas.GetLeft(txtrect);
                var orgTop = Canvas.GetTop(txtrect);

                if (!ForJustification)
                {
                    // The base text area is cast only on the drag path.
                    TextArea orgRect = (TextArea)orgItem!;

                    // Chained assignment gives Left and X1 the same value, so the probes below
                    // read X1/Y1 as the candidate top-left.
                    Canvas.SetLeft(txtrect, txtrect.X1 = Canvas.GetLeft(orgRect) - distanceX);
                    Canvas.SetTop(txtrect, txtrect.Y1 = Canvas.GetTop(orgRect) - distanceY);

                    if ((AdjustForceFlag == null) || (AdjustForceFlag == true))
                    {
                        checkPos = new(txtrect.X1, txtrect.Y1);
                        if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                        {
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                // With moveWithoutOverflow, the snap is not applied and
                                // DistAdjustX is overwritten with the snapped coordinate itself
                                // rather than an offset. For example, X1 = 98 snapped to 100 gives
                                // DistAdjustX = -2 in adjust-result mode alone, but 100 with
                                // moveWithoutOverflow.
                                if (GetAdjustResult) DistAdjustX = txtrect.X1 - checkPos.X;
                                if (moveWithoutOverflow)
                                    DistAdjustX = checkPos.X;
                                else
                                    Canvas.SetLeft(txtrect, txtrect.X1 = checkPos.X);
                            }
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustY = txtrect.Y1 - checkPos.Y;
                                if (moveWithoutOverflow)
                                    DistAdjustY = checkPos.Y;
                                else
                                    Canvas.SetTop(txtrect, txtrect.Y1 = checkPos.Y);
                            }
                        }

                        // OVERの補正
                        checkPos = new(x2 = txtrect.X1 + txtrect.Width, y2 = txtrect.Y1 + txtrect.Height);
                        // The bottom-right snap is applied even under moveWithoutOverflow. The
                        // restore near the end of the branch puts the text area back.
                        if (CheckAndAdjustPos4SnapToGuide(ref checkPos))
                        {
                            if (SnapType == SnapTypes.SnapToVert || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustX = x2 - checkPos.X;
                                Canvas.SetLeft(txtrect, txtrect.X1 = checkPos.X - txtrect.Width);
                            }
                            if (SnapType == SnapTypes.SnapToHorz || SnapType == SnapTypes.SnapToBoth)
                            {
                                if (GetAdjustResult) DistAdjustY = y2 - checkPos.Y;
                                Canvas.SetTop(txtrect, txtrect.Y1 = checkPos.Y - txtrect.Height);
                            }

                        }
                        // An adjust-result call without preCheck stops here with the snapped text
                        // area in place.
                        if (GetAdjustResult && !preCheck) return true;
                    }

                    // 警告矩形にかからないように制限をかける
                    if (distanceX != 0 && IsIntersectAttentionArea(txtrect, true, ref flg))
                    {
                        // On left overflow (flg 1), Left goes to 5 mm. With moveWithoutOverflow,
                        // that target Left is written into DistAdjustX instead.
                        if (flg == 1)
                        {
                            if (moveWithoutOverflow)
                                DistAdjustX = mmToDot(5);
                            else
                                Canvas.SetLeft(txtrect, mmToDot(5));
                        }
                        else if (!SpreadTwoPage)
                        {
                            // On a single page, the right edge is placed 5 mm inside PaperSizeX.
                            // For example, PaperSizeX = 210 and a 50 mm wide box give Left = 155
                            // mm.
                            if (moveWithoutOverflow)
                                DistAdjustX = mmToDot(PaperSizeX - 5) - txtrect.Width;
                            else
                                Canvas.SetLeft(txtrect, mmToDot(PaperSizeX - 5) - txtrect.Width);
                        }
                        else
                        {
                            // On a spread, flg 3 puts Left at 5 mm past PaperSizeX.
                            if (flg == 3)
                            {
                                if (moveWithoutOverflow)
                                    DistAdjustX = mmToDot(PaperSizeX + 5);
                                else
                                    Canvas.SetLeft(txtrect, mmToDot(PaperSizeX + 5));
                            }
                            else
                            {
                                // Other right-side overflow on a spread is resolved by which side
                                // of PaperSizeX the current Left lies on. Below PaperSizeX, the
                                // right edge goes 5 mm inside PaperSizeX; otherwise it goes 5 mm
                                // inside twice PaperSizeX. For example, Left 180 mm on 210 mm
                                // pages with a 50 mm width gives Left = 155 mm.
                                if (DotToMM(Canvas.GetLeft(txtrect)) < PaperSizeX)
                                {
                                    if (moveWithoutOverflow)
                                        DistAdjustX = mmToDot(PaperSizeX - 5) - txtrect.Width;
                                    else
                                        Canvas.SetLeft(txtrect, mmToDot(PaperSizeX - 5) - txtrect.Width);
                                }
                                else
                                {
                                    if (moveWithoutOverflow)
                                        DistAdjustX = mmToDot(PaperSizeX * 2 - 5) - txtrect.Width;
                                    else
                                        Canvas.SetLeft(txtrect, mmToDot(PaperSizeX * 2 - 5) - txtrect.Width);
                                }
                            }
                        }
                        // returnFlg selects the text-box warning and is what moveWithoutOverflow
                        // callers receive.
                        returnFlg = true;

                        // With preCheck, the pre-call position is restored before false is
                        // returned; without preCheck, the call has already returned.
                        if (GetAdjustResult)
                        {
                            if (preCheck)
                            {
                                Canvas.SetLeft(txtrect, orgLeft);
                                Canvas.SetTop(txtrect, orgTop);
                            }
                            return false;
                        }
                    }

                    // The vertical attention limit puts the top at 5 mm, or the bottom edge 5 mm
                    // above PaperSizeY. moveWithoutOverflow reports the target through DistAdjustY
                    // instead.
                    if (distanceY != 0 && IsIntersectAttentionArea(txtrect, false, ref flg))
                    {
                        if (flg == 1)
                        {
                            if (moveWithoutOverflow)
                                DistAdjustY = mmToDot(5);
                            else
                                Canvas.SetTop(txtrect, mmToDot(5));
                        }
                        else
                        {
                            if (moveWithoutOverflow)
                                DistAdjustY = mmToDot(PaperSizeY - 5) - txtrect.Height;
                            else
                                Canvas.SetTop(txtrect, mmToDot(PaperSizeY - 5) - txtrect.Height);
                        }
                        returnFlg = true;

                        if (GetAdjustResult)
                        {
                            if (preCheck)
                            {
                                Canvas.SetLeft(txtrect, orgLeft);
                                Canvas.SetTop(txtrect, orgTop);
                            }
                            return false;
                        }
                    }

                    // After a drag, the guide shows Left/Top in mm. When limited, it adds a note
                    // that text boxes cannot leave the attention area.
                    if (e != null)
                    {
                        SetGuideMessage(
                            string.Format(
                                "横={0}mm, 縦={1}mm",
                                DotToMM(Canvas.GetLeft(txtrect)).ToString("F2"),
                                DotToMM(Canvas.GetTop(txtrect)).ToString("F2")),
                            e,
                            returnFlg == true ? "テキストボックスは注意領域外に移動できません" : "",
                            txtrect);
                    }
                }
                else
                {
                    // Alignment shifts only Canvas.Left/Top; X1/Y1 keep their previous values on
                    // this path.
                    Canvas.SetLeft(txtrect, Canvas.GetLeft(txtrect) - distanceX);
                    Canvas.SetTop(txtrect, Canvas.GetTop(txtrect) - distanceY);
                }

                // moveWithoutOverflow puts the text area back for both paths and returns the limit
                // flag.
                if (moveWithoutOverflow)
                {
                    Canvas.SetLeft(txtrect, orgLeft);
                    Canvas.SetTop(txtrect, orgTop);
                    if (groupMoveMode && GetAdjustResult) return true;
                    return returnFlg;
                }

                // A text area named by PastLinkName is looked up on the canvas and redrawn if
                // found; the name lookup runs twice.
                if (txtrect.PastLinkName != "")
                {
                    //関連したテキストエリアがせっていされているなら、リンクしたテキストエリアをインバリデートする
                    if (GetObjectFromCanvasByName(txtrect.PastLinkName) != null)
                    {
                        var rect = (TextArea)GetObjectFromCanvasByName(txtrect.PastLinkName)!;
                        rect.InvalidateVisual();
                    }
                }
                // A text area with a non-empty LinkName requests its own redraw.
                if (txtrect.LinkName != null && txtrect.LinkName != "")
                {
                    txtrect.InvalidateVisual();
                }

                // The tool tip and Uid timestamp are refreshed for drag and alignment alike.
                txtrect.UpdateToolTip();
                txtrect.Uid = DateTime.Now.ToString(ITEM_UID_DATE_FORMAT);
            }
            
            // This is reached by every item kind that did not return earlier. It is true only if a
            // clamp set returnFlg.
            return returnFlg;
        }
		#endregion
	}
}
