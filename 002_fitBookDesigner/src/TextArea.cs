/*
 * Maps mouse positions to character indexes and places the editing caret in a text frame that lays
 * text out in one of two directions, chosen by Dir. GetCharPosOnMousePos walks the per-character
 * layout lists (posList, cursorPosList, widthList, LineIndexList, listFontSizeEm) to find the
 * insertion index under a point. The mouse handlers store that index in currentPos and in the
 * selection fields selectRangeBegin and selectRangeEnd, then call SetCaretPos. SetCaretPos
 * measures the tallest font on the caret's line and asks the parent editor to draw the caret
 * there. BeforeLineLastCh is shared state: the hit test sets it when an index falls just after a
 * line's last character, and SetCaretPos reads it to draw the caret at that line's end rather than
 * at the next line's start. The focus handlers keep keyboard focus on a frame while it is edited,
 * and Clear resets the text and layout lists.
 */
using C1.WPF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace fit.BookDesigner
{
	public partial class TextArea : Control, IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        #region メソッドリスト

        #region OnMouseUp
        /// <summary>
        /// Returns the insertion index under the mouse point, or -1 when either posList or TextList
        /// is empty. Only one of the two arguments is read: e when it is not null, otherwise e2. A
        /// found index runs from 0 to count, and count itself means the point lies past the shown
        /// text. BeforeLineLastCh is reset on entry and set true only when the chosen index sits
        /// right after the last character of a line.
        /// </summary>
        int GetCharPosOnMousePos(MouseButtonEventArgs e, MouseEventArgs e2)
        {
            int pos = -1;
            // Holds the line index the loop last entered. It is used to notice a line change and
            // as the reference line when searching for where the next line starts.
            int minFontSizeLineIndex = -1;
            // Counts characters since the start of the current column in the Dir layout. The Dir
            // branch resets it when the cursor Y jumps back up.
            int systemIndex = 0;
            if (posList.Count == 0 || TextList.Count == 0) return pos;
            //
            Point p = e != null ? e.GetPosition(this) : e2.GetPosition(this);
            double maxFontSizeOnLine = 0;
            BeforeLineLastCh = false;
            // Hit testing normally covers every laid-out character. In an overflow frame it stops
            // at OverflowIndex, so with OverflowIndex 40 only indexes 0 to 39 are tested.
            int count = posList.Count;
            if (OverflowArea && OverflowIndex != -1)
                count = OverflowIndex;
            // Looks up the linked frame by LinkName once and caches it in NextTextArea, so later
            // calls skip the canvas lookup.
            if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null && NextTextArea == null)
                NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
            // When this frame starts a chain (its own LinkTextStringIndex is -1) and the next
            // frame records where its share of the string begins, only characters before that
            // index belong here. For example, if the next frame starts at 120, count becomes 120.
            if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1 && LinkTextStringIndex == -1) count = NextTextArea.LinkTextStringIndex;
            // Never test beyond the text itself, even if a layout list is longer.
            if (count > TextList.Count) count = TextList.Count;
            for (int i = 0; i < count; i++)
            {
                // Falls back to the frame width for the font size and to the font size for the
                // character width when the per-character lists are shorter than the text.
                double fontSize = listFontSizeEm.Count > i ? listFontSizeEm[i] : this.Width;
                double ySpace;
                double endY = 0.0;
                double width = widthList.Count > i ? widthList[i] : fontSize;
                // マウスポジションが文字幅のどの辺りにあるかの判定用プロパティ
                double ypSpace, ypSpace2;
                // With Dir false, characters advance along X within a line and lines stack along
                // Y. A line's band runs from a character's cursor Y down to endY.
                if (!Dir)
                {
                    if (LineIndexList.Count > i && minFontSizeLineIndex != LineIndexList[i])
                    {
                        maxFontSizeOnLine = GetMaxFontSizeOnThisLine(i, true, false);
                        minFontSizeLineIndex = LineIndexList[i];
                    }
                    //ラインのY座標endY
                    endY = -1;
                    // endY becomes the cursor Y of the first following character on a later line.
                    // A (0,0) cursor entry stops the search with endY at -1, and the band then
                    // extends to the frame's Height.
                    for (int j = i + 1; j < posList.Count; j++)
                    {
                        if (LineIndexList.Count > j && minFontSizeLineIndex < LineIndexList[j])
                        {
                            if (cursorPosList[j].X == 0 && cursorPosList[j].Y == 0)
                            {
                                break;
                            }
                            endY = cursorPosList[j].Y;
                            break;
                        }
                    }
                    // A line break has no glyph width, so its hit width is taken from its font
                    // size.
                    if (TextList.Count > i && TextList[i][0] == '\r')
                        width = fontSize;
                    // ypSpace2 is the tolerance to the left of the cursor. It is half the
                    // preceding character's width, or half this character's own width when i is 0.
                    if (i > 0)
                    {
                        ypSpace = widthList[i - 1];
                        ypSpace2 = ypSpace / 2;
                    }
                    else ypSpace2 = width / 2;
                    // ySpace is the gap to the next cursor when that cursor lies further right,
                    // and the right half of the gap belongs to this index. For a final extended
                    // bracket or punctuation mark, the extra space reported by
                    // AdjustRemainWidthOnLastCharIsExBracket is taken off. When the next cursor is
                    // not to the right (a wrap), twice the width is used.
                    if (i < TextList.Count && cursorPosList[i + 1].X > cursorPosList[i].X)
                    {
                        ySpace = cursorPosList[i + 1].X - cursorPosList[i].X;
                        if (i + 1 == TextList.Count && GetLastCharIsExBracketOrPunctuation(i))
                        {
                            double d = 0;
                            double dd = 0;
                            d = AdjustRemainWidthOnLastCharIsExBracket(d, i, true, ref dd, true);
                            ySpace -= (d + dd);
                        }
                    }
                    else ySpace = width * 2;
                    // This branch tests for the last character of a line, where the next character
                    // has a higher line index. If the point lies past the first quarter of its
                    // width less the bracket shift, and inside this line's band, the index after
                    // it is chosen and flagged as a line end. Example: X 200, width 20, shift 0
                    // means any p.X above 205 qualifies. Line breaks are excluded because they own
                    // that position themselves.
                    if (
                        cursorPosList.Count > i + 1
                        && LineIndexList.Count > i + 1
                        && LineIndexList[i] < LineIndexList[i + 1]
                        && p.X > cursorPosList[i].X + (widthList[i] - listBracketShiftEx[i]) / 4
                        && p.Y >= cursorPosList[i].Y
                        && TextList[i][0] != '\r'
                        && ((endY != -1 && p.Y < endY) ||
                           (endY == -1 && p.Y < this.Height)))
                    {
                        pos = i + 1;
                        BeforeLineLastCh = true;
                        break;
                    }
                    //文字情報が範囲内に存在しているかの判定
                    else if (
                        ((i >= TextList.Count && i > 0 && p.X > cursorPosList[i - 1].X)
                        || (p.X >= (cursorPosList[i].X - ypSpace2)
                        && p.X <= (cursorPosList[i].X + ySpace / 2)))
                        && p.Y >= cursorPosList[i].Y
                        && ((endY != -1 && p.Y < endY) ||
                           (endY == -1 && p.Y < this.Height))
                        )
                    {
                        // キー入力終了の場合、Xがカーソル左に来ることもある
                        if (i < TextList.Count && cursorPosList[i + 1].X < cursorPosList[i].X
                            && p.X > cursorPosList[i].X + width / 2)
                            pos = i + 1;
                        else
                            pos = i;
                        // The point fell inside this character's span [X - ypSpace2, X +
                        // ySpace/2], or past the previous cursor when i is at the text's end.
                        // Example: X 100, previous width 20, next X 120 gives a span of 90 to 110.
                        // When the next cursor wraps back left and the point is past half the
                        // width, the index after the character is chosen.
                        break;
                    }
                    //行の終端および文字判定----------------------------------------------------
                    //begin end             
                    else if (p.Y >= cursorPosList[i].Y
                        && ((endY != -1 && p.Y < endY) ||
                             (endY == -1 && p.Y < this.Height)))
                    {
                        // These are fallbacks inside the line band for when the span test failed.
                        // A point left of the cursor selects this index, and so does a line break,
                        // which makes clicks beyond a line's end land before its break.
                        if (p.X < cursorPosList[i].X)
                        {
                            pos = i;
                            break;
                        }
                        //行末の処理
                        if (TextList.Count > i && TextList[i][0] == '\r')
                        {
                            pos = i;
                            break;
                        }
                        //行始の処理
                        if (cursorPosList.Count > i + 1
                            && LineIndexList.Count > i + 1
                            && LineIndexList[i] < LineIndexList[i + 1]
                            && p.X > cursorPosList[i].X + widthList[i] / 2)
                        {
                            // This catches the line's last character with the point past half its
                            // width. The caret goes after it but stays on this line.
                            pos = i + 1;
                            BeforeLineLastCh = true;
                            break;
                        }
                    }
                }
                else // Dir
                {
                    // A cursor Y smaller than the previous one means a new column has started, so
                    // the per-column count restarts.
                    if (i > 0 && posList[i].Y < posList[i - 1].Y)
                        systemIndex = 0;
                    //横組みの場合始めは空白に挿入される
                    if (TextList[i][0] == ' ' && systemIndex == 0)
                    {
                        // Spaces at the head of a column are never hit. The decrement here and the
                        // increment at the loop's end keep systemIndex at 0, so every consecutive
                        // leading space is passed over.
                        systemIndex--;
                    }
                    else
                    {
                        if (LineIndexList.Count > i && minFontSizeLineIndex != LineIndexList[i])
                        {
                            maxFontSizeOnLine = GetMaxFontSizeOnThisLine(i, true, true);
                            minFontSizeLineIndex = LineIndexList[i];
                        }
                        //ラインのY座標endY
                        endY = -1;
                        // In the Dir layout endY holds the cursor X of the next column's first
                        // character. Space entries still at (0,0) are passed over; any other (0,0)
                        // entry ends the search with endY at -1.
                        for (int j = i + 1; j < count; j++)
                        {
                            if (LineIndexList.Count > j && minFontSizeLineIndex != LineIndexList[j])
                            {
                                //空白整形中のはずなら無視する
                                if (cursorPosList[j].X == 0 && cursorPosList[j].Y == 0 && TextList[j][0] == ' ')
                                    continue;
                                if (cursorPosList[j].X == 0 && cursorPosList[j].Y == 0)
                                {
                                    break;
                                }
                                endY = cursorPosList[j].X;
                                break;
                            }
                        }
                        // The tolerance before a character is half its font size.
                        if (i > 0)
                        {
                            ypSpace = fontSize;
                            ypSpace2 = ypSpace / 2;
                        }
                        else ypSpace2 = fontSize / 2;
                        // Along a column the gap to the next cursor is measured in Y. As in the
                        // other branch, a final bracket or punctuation mark has its extra space
                        // removed, and twice the font size is used when the next cursor is not
                        // below.
                        if (i < TextList.Count && cursorPosList[i + 1].Y > cursorPosList[i].Y)
                        {
                            ySpace = cursorPosList[i + 1].Y - cursorPosList[i].Y;
                            if (i + 1 == TextList.Count && GetLastCharIsExBracketOrPunctuation(i))
                            {
                                double d = 0;
                                double dd = 0;
                                d = AdjustRemainWidthOnLastCharIsExBracket(d, i, true, ref dd, true);
                                ySpace -= (d + dd);
                            }
                        }
                        else ySpace = fontSize * 2;
                        // Cursor X is stored as an offset from the right edge, so the screen X is
                        // Width minus it. The column's band runs from Width - endY (or 0 for the
                        // last column) to Width - cursor X. Example: Width 300, this column at 20,
                        // next at 50 gives a band of 250 to 280.
                        double baseMarginLeft = this.Width - (endY == -1 ? this.Width : endY);
                        double baseMarginTop = cursorPosList[i].Y;
                        if (i < listHorzInVert.Count && listHorzInVert[i])
                        {
                            // For horizontal-in-vertical characters, ySpace is twice the Y
                            // distance to the first later character placed lower, or twice the em
                            // size when there is none. This makes the hit area cover the whole
                            // rotated group.
                            bool exist = false;
                            for (int j = i + 1; j < cursorPosList.Count; j++)
                            {
                                if (cursorPosList[j].Y > cursorPosList[i].Y)
                                {
                                    ySpace = (cursorPosList[j].Y - cursorPosList[i].Y) * 2;
                                    exist = true;
                                    break;
                                }
                            }
                            if (!exist)
                                ySpace = listFontSizeEm[i] * 2;
                            double baseMarginRight = this.Width - cursorPosList[i].X;
                            if (p.X >= baseMarginLeft && p.X <= baseMarginRight &&
                                p.Y >= (baseMarginTop - ypSpace2) && p.Y <= (baseMarginTop + ySpace / 2))
                            {
                                if (i < TextList.Count && cursorPosList[i + 1].Y < cursorPosList[i].Y
                                    && p.Y > baseMarginTop + fontSize / 2)
                                    pos = i + 1;
                                else
                                    pos = i;
                                break;
                            }
                        }
                        else
                        {
                            if (i < listAlphabet.Count && listAlphabet[i])
                            {
                                if (AutoHtoV && !listForceR270[i])
                                    baseMarginTop = cursorPosList[i].Y;
                            }
                            //行終端
                            if (
                                posList.Count > i + 1
                                && LineIndexList.Count > i + 1
                                && LineIndexList[i] < LineIndexList[i + 1]
                                && p.Y > baseMarginTop && p.X >= baseMarginLeft
                                && p.X <= this.Width - cursorPosList[i].X
                                && TextList.Count > i
                                && TextList[i][0] != '\r'
                                )
                            {
                                // This is the column end: the next character is on a later line
                                // and the point lies below this character's top, inside the column
                                // band. The caret goes after the character and is flagged as a
                                // line end.
                                pos = i + 1;
                                BeforeLineLastCh = true;
                                break;
                            }
                            //文字情報が範囲内に存在しているかの判定
                            else if (
                                p.X >= baseMarginLeft
                                && p.X <= this.Width - posList[i].X
                                && p.Y >= (baseMarginTop - ypSpace2)
                                && p.Y <= (baseMarginTop + ySpace / 2)
                                )
                            {
                                // The point lies within this character's span in Y and inside the
                                // band. The index after it is taken only when the next cursor goes
                                // back up and the point is past half the font size.
                                if (i < TextList.Count && cursorPosList[i + 1].Y < cursorPosList[i].Y
                                    && p.Y > baseMarginTop + fontSize / 2)
                                    pos = i + 1;
                                else
                                    pos = i;
                                break;
                            }
                            //begin end             
                            else if (
                                p.X >= cursorPosList[i].X
                                && endY == -1
                                && p.X <= this.Width - cursorPosList[i].X
                                && TextList.Count > i
                                && TextList[i][0] == '\r'
                                )
                            {
                                // On the last column (endY -1), a line break whose band holds the
                                // point takes its own index.
                                pos = i;
                                break;
                            }
                            //Y軸内にある
                            else if (p.X >= baseMarginLeft && p.X <= this.Width - cursorPosList[i].X)
                            {
                                // These are fallbacks inside the column band. A point above the
                                // character, or on a line break, takes this index.
                                if (p.Y < baseMarginTop)
                                {
                                    pos = i;
                                    break;
                                }
                                //行末の処理
                                if (TextList.Count > i && TextList[i][0] == '\r')
                                {
                                    pos = i;
                                    break;
                                }
                                //行始の処理
                                if (
                                    posList.Count > i + 1
                                    && LineIndexList.Count > i + 1
                                    && LineIndexList[i] < LineIndexList[i + 1]
                                    && p.Y > baseMarginTop + ySpace / 4
                                    )
                                {
                                    // Past a quarter of ySpace on a column's last character, the
                                    // caret goes after it while staying on this column.
                                    pos = i + 1;
                                    BeforeLineLastCh = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                systemIndex++;
            }

            // A point outside all Dir columns means insertion at the end of the shown text.
            if (Dir && pos == -1)
                pos = count;

            if (!Dir && pos == -1)
            {
                // Example: with 12 shown characters and no hit, the index becomes 12 unless the
                // retry below finds a character on the last line.
                pos = count;
                //最現行の現在位置ならYを少し離した位置から再度判定する
                if (TextList.Count > 1 && LineIndexList.Count > count - 1)
                {
                    // The retry handles a point outside every line band, such as below the last
                    // line. It walks back from the last shown character while still on the same
                    // line, and accepts the first whose X span holds the point, ignoring Y. The
                    // walk stops at index 1, so index 0 is never chosen here.
                    minFontSizeLineIndex = LineIndexList[count - 1];
                    for (int i = count - 1; i >= 1; i--)
                    {
                        if (LineIndexList[i] != minFontSizeLineIndex)
                            break;
                        else
                        {
                            double ypSpace = widthList[i - 1];
                            double ypSpace2 = ypSpace / 2;
                            double ySpace = cursorPosList[i + 1].X - cursorPosList[i].X;
                            if (i + 1 == count && GetLastCharIsExBracketOrPunctuation(i))
                            {
                                double d = 0;
                                double dd = 0;
                                d = AdjustRemainWidthOnLastCharIsExBracket(d, i, true, ref dd, true);
                                ySpace -= (d + dd);
                            }
                            if (p.X >= (posList[i].X - ypSpace2) && p.X <= (posList[i].X + ySpace / 2))
                            {
                                pos = i;
                                break;
                            }
                        }
                    }
                }
            }
            return pos;
        }
        /// <summary>
        /// Mouse releases in zoom-range mode are ignored. A click that made no range (anchor equals
        /// end) drops the selection and shows the caret again. Otherwise the anchor candidate is
        /// cleared on release, so the next drag needs a new press.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (myParent.drawMode == ToolbarBD.DRAW_MODE.SET_ZOOM_RANGE)
                return;
            if (selectRangeBegin != -1 &&
                selectRangeBegin == selectRangeEnd)
            {
                selectRangeBegin = selectRangeEnd = -1;
                SetCaretOnOff(true);
            }
            SelectPosCandidate = -1;
        }
        /// <summary>
        /// A press inside the frame being typed in puts the caret on the pressed character and
        /// makes it the anchor candidate of a drag selection (see OnMouseMove).
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (myParent.currentTA != this || myParent.drawMode == ToolbarBD.DRAW_MODE.SET_ZOOM_RANGE)
                return;
            // Only the frame currently being edited reacts. A -1 hit, meaning no layout yet,
            // leaves the caret and selection as they are.
            int pos = GetCharPosOnMousePos(e, null);
            if (pos == -1) return;
            resetSelectRange();
            // Pending attributes for the caret position are kept when the press lands on the same
            // index and dropped when the caret moves.
            if (pos != currentPos) CurPosAttrs.Clear();
            currentPos = pos;
            SetCaretPos();
            SetCurrentPosAttrToScreen();
            // The order matters: selection cleared, caret index set, caret drawn, attribute
            // display refreshed, then rubber-band mode started.
            SetRubberBandMode(true);
        }
        #endregion
        #region OnMouseMove
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only the frame being edited (currentTA is this) reacts. While a frame is merely
            // selected (selectedTA set), or while another frame is edited, moves are ignored, as
            // they are in zoom-range mode.
            try
            {
                //編集できる場合(→TextArea)
                if (myParent.selectedTA == null && myParent.currentTA == null)
                    return;
                //編集できる状態の枠で範囲指定をしようとした
                if (myParent.selectedTA != null)
                    return;

                //範囲編集中だが自分以外のマウス移動
                if (myParent.currentTA != null
                    && myParent.currentTA != this)
                    return;

                if (myParent.drawMode == ToolbarBD.DRAW_MODE.SET_ZOOM_RANGE)
                    return;
                // While the left button is held, the first move onto an index other than
                // SelectPosCandidate turns that candidate into selectRangeBegin and hides the
                // caret. Every later move only updates selectRangeEnd and the caret. Example:
                // press on 5 and drag to 9 gives begin 5, end 9 and currentPos 9.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    int pos = GetCharPosOnMousePos(null, e);
                    Debug.WriteLine(string.Format("TextArea::OnMouseMove> Begin={0}, end={1}, pos={2}", selectRangeBegin, pos, e.GetPosition(this)));
                    if (pos != -1)
                    {
                        // Still over the pressed character with no selection started, so there is
                        // nothing to select yet.
                        if (selectRangeBegin == -1 && SelectPosCandidate == pos)
                            return;
                        if (selectRangeBegin == -1)
                        {
                            selectRangeBegin = SelectPosCandidate;
                            SelectPosCandidate = -1;
                            SetCaretOnOff(false);
                        }
                        selectRangeEnd = pos;
                        SetCurrentPosAttrToScreen();
                        SetSelectRangeState(true);
                        currentPos = pos;
                        SetCaretPos();
                        this.InvalidateVisual();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported through the editor's message helper instead of leaving
                // the WPF input handler.
                ToolbarBD.DispExceptionMessage(ex, null, "TextArea::OnMouseMove", "");
            }
        }
        #endregion
        #region OnGotKeyboardFocus
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            try
            {
                base.OnGotKeyboardFocus(e);
                // Unless ForceFocus is set, focus that arrives before focusReady or after
                // keyInFinish is ignored once the base handler has run.
                if (!ForceFocus)
                    if (!focusReady || keyInFinish)
                        return;
                Debug.WriteLine("[OnGotKeyboardFocus] IsKeyboardFocus={0}", this.IsKeyboardFocused);
                // IME support is created on the first accepted focus and tied to the parent
                // window; later focus events reuse it.
                if (imeSupport == null)
                {
                    imeSupport = new ImeSupport(this);
                    imeSupport.mainWin = myParent.GetMyParentWindow();
                }
                // Focus aimed at this control is confirmed as keyboard focus and marked handled.
                if (e.NewFocus == this)
                {
                    Keyboard.Focus(this);
                    e.Handled = true;
                }
                // With ForceFocus the frame only takes focus; caret placement and redraw are
                // skipped.
                if (ForceFocus)
                    return;
                // Each of the three canvases has its own caret line. If the caret line on the
                // canvas holding this frame is hidden, the caret is positioned and shown.
                if (myParent != null && this.Parent == myParent.CanvasArea1 && myParent.CaretLine.Visibility != System.Windows.Visibility.Visible
                    || myParent != null && this.Parent == myParent.CanvasArea1R && myParent.CaretLine1R.Visibility != System.Windows.Visibility.Visible
                    || myParent != null && this.Parent == myParent.CanvasArea2 && myParent.CaretLine2.Visibility != System.Windows.Visibility.Visible
                    )
                {
                    SetCaretPos();
                    SetCaretOnOff(true);
                }
                this.InvalidateVisual();
            }
            catch (Exception ex)
            {
                ToolbarBD.DispExceptionMessage(ex, null, "TextArea::OnGotKeyboardFocus", "");
            }
        }
        #endregion
        #region SetCaretPos
        /// <summary>
        /// Shorthand for a normal call that is not from rendering and not asking for the font size
        /// only.
        /// </summary>
        public void SetCaretPos()
        {
            SetCaretPos(false);
        }
        public void SetCaretPos(bool CallFromRender)
        {
            SetCaretPos(CallFromRender, false);
        }
        /// <summary>
        /// Draws the caret at currentPos through the parent's SetCaretPos. It passes the position,
        /// the direction flag, the tallest em size on the caret's line as the caret height, the
        /// character width and insertMode. The font size in screen units is returned only when the
        /// frame has no text and GetFontSizeOnly is set; every other path returns 0.
        /// </summary>
        public double SetCaretPos(bool CallFromRender, bool GetFontSizeOnly)
        {

            //originTextの場合は再描画させない
            if (PastTextArea != null && !CallFromRender && !GetFontSizeOnly)
            {
                // For a frame with PastTextArea set, a call not made from rendering also shows the
                // caret when its canvas's caret line is hidden, and positioning then continues as
                // usual.
                if (myParent != null && this.Parent == myParent.CanvasArea1 && myParent.CaretLine.Visibility != System.Windows.Visibility.Visible
                    || myParent != null && this.Parent == myParent.CanvasArea1R && myParent.CaretLine1R.Visibility != System.Windows.Visibility.Visible
                    || myParent != null && this.Parent == myParent.CanvasArea2 && myParent.CaretLine2.Visibility != System.Windows.Visibility.Visible)
                    SetCaretOnOff(true);
            }

            double size;
            // Without text, the caret goes to the point the justification selects. Its size comes
            // from the default attribute converted with pointToScreen, or is 10 as is when that
            // attribute is missing.
            if (TextList.Count == 0)
            {
                if (GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, DefAttr) == null)
                    size = 10;
                else size = myParent.pointToScreen((double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, DefAttr));
                if (GetFontSizeOnly)
                    return size;

                // Justify values 0 and 3 place the caret at the start, 1 at the end and any other
                // value at the middle. With Dir the caret stands at x = Width and moves along Y to
                // 0, Height or Height/2. Otherwise it stands at y = 0 and moves along X to 0,
                // Width or Width/2.
                int condJust = (int)GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY, DefAttr);
                // Page number and page title frames take the justification computed for their
                // fitted content instead of their attribute.
                if (PageNumber || PageTitle)
                    condJust = GetJustFittedJustifyForPageTitleOrNumber();
                if (Dir)
                {
                    if (condJust == 0 || condJust == 3)
                        myParent.SetCaretPos(this, Width, 0, true, size, size, insertMode);
                    else if (condJust == 1)
                        myParent.SetCaretPos(this, Width, Height, true, size, size, insertMode);
                    else
                        myParent.SetCaretPos(this, Width, Height / 2, true, size, size, insertMode);
                }
                else
                {
                    if (condJust == 0 || condJust == 3)
                        myParent.SetCaretPos(this, 0, 0, false, size, size, insertMode);
                    else if (condJust == 1)
                        myParent.SetCaretPos(this, Width, 0, false, size, size, insertMode);
                    else
                        myParent.SetCaretPos(this, Width / 2, 0, false, size, size, insertMode);
                }
            }
            else
            {
                // The size starts from the default attribute. It is replaced by the size stored at
                // currentPos, or, when there is no entry there (caret after the last character),
                // by the preceding character's size.
                size = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, DefAttr);
                List<Attr> attrCurrentTmp = null;
                try
                {
                    if (currentPos < AttrList.Count)
                        attrCurrentTmp = AttrList[currentPos];
                }
                catch (Exception)
                {
                    Debug.WriteLine("");
                }
                if (attrCurrentTmp != null && GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, attrCurrentTmp) != null)
                    size = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, attrCurrentTmp);
                if (attrCurrentTmp == null && AttrList.Count > 0
                    && currentPos > 0 && currentPos - 1 < AttrList.Count && AttrList[currentPos - 1] != null)
                {
                    attrCurrentTmp = AttrList[currentPos - 1];
                    if (attrCurrentTmp != null && GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, attrCurrentTmp) != null)
                        size = (double)GetObjectAttr(TEXTATTR.TEXTATTR_SIZE, attrCurrentTmp);
                }

                // Only the root frame of a linked chain limits the forward scan, to where the next
                // frame's share of the string begins.
                int mylimit = TextList.Count;
                //結合枠にHTMLが入っていたら
                if (RootTextArea == this && LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null
                    && ((TextArea)myParent.GetObjectFromCanvasByName(LinkName)).LinkTextStringIndex != -1)
                    mylimit = ((TextArea)myParent.GetObjectFromCanvasByName(LinkName)).LinkTextStringIndex;
                double fontSize = myParent.pointToScreen(size);
                double kerning_width2 = 0;
                try
                {
                    // From here size holds the width of the character at the caret, or of the last
                    // character when the caret is past the end. It is passed to the parent as the
                    // caret's second size.
                    if (currentPos >= TextList.Count)
                        size = widthList[currentPos - 1];
                    else
                        size = widthList[currentPos];

                    // The backward scan collects the largest em size on the caret's line, or on
                    // the preceding line when BeforeLineLastCh is set. It stops at a line break
                    // before the start (j > 0 lets the start character itself be a break) or at a
                    // character from another line. Example: em sizes 10, 16, 12 on the caret's
                    // line give 16.
                    double maxValue = Double.MinValue;
                    for (int i = TextList.Count <= currentPos ? TextList.Count - 1 : currentPos, j = 0; i >= 0; i--, j++)
                    {
                        if (TextList[i][0] == '\r' && j > 0)
                        {
                            break;
                        }
                        else if (BeforeLineLastCh && currentPos < LineIndexList.Count && LineIndexList[currentPos] - 1 == LineIndexList[i]
                            && listFontSizeEm[i] > maxValue)
                            maxValue = listFontSizeEm[i];
                        else if (currentPos < LineIndexList.Count && LineIndexList[currentPos] == LineIndexList[i] && listFontSizeEm[i] > maxValue)
                            maxValue = listFontSizeEm[i];
                        else if (BeforeLineLastCh && currentPos < LineIndexList.Count && LineIndexList[currentPos] - 1 != LineIndexList[i])
                            break;
                        else if (!BeforeLineLastCh && currentPos < LineIndexList.Count && LineIndexList[currentPos] != LineIndexList[i])
                            break;
                    }
                    //文章の最後で単体処理する場合
                    if (currentPos >= LineIndexList.Count && currentPos > 0)
                    {
                        // Past the last laid-out character, LineIndexList cannot be indexed at
                        // currentPos. The scan then runs back to the previous line break without
                        // line checks.
                        for (int i = currentPos - 1; i >= 0; i--)
                        {
                            if (TextList[i][0] == '\r')
                            {
                                break;
                            }
                            else if (listFontSizeEm[i] > maxValue)
                                maxValue = listFontSizeEm[i];
                        }
                    }
                    // The forward scan extends the maximum over the rest of the line up to
                    // mylimit, stopping at a break or a line change. It adds nothing when
                    // BeforeLineLastCh is set, because the caret then belongs to the previous
                    // line.
                    for (int i = currentPos; i < mylimit; i++)
                    {
                        if (TextList[i][0] == '\r')
                        {
                            break;
                        }
                        else if (!BeforeLineLastCh && currentPos < LineIndexList.Count && LineIndexList[currentPos] == LineIndexList[i] && listFontSizeEm[i] > maxValue)
                            maxValue = listFontSizeEm[i];
                        else if (!BeforeLineLastCh && currentPos < LineIndexList.Count && LineIndexList[currentPos] != LineIndexList[i])
                            break;
                    }
                    // When no size was found, the em size of the last character within mylimit is
                    // used.
                    if (maxValue == Double.MinValue)
                        maxValue = listFontSizeEm[mylimit - 1];

                    // Used only in the branch where Dir is false: there it holds whether the
                    // caret's Y lies within Height, and true means the caret is shown.
                    bool temporarily_hide = false; //テキストが表示エリア以下に表示される場合に、キャレットを非表示にする

                    //右倒し表示
                    if (Dir)
                    {
                        //textがあって改行コードがある場合はその前に設定する必要がある
                        if (BeforeLineLastCh)
                        {
                            //縦組みで見出し符属性がなければ上と下が逆になるため、補正を入れる
                            double version_diff = 0.0;
                            // The caret goes at the end of the column holding the previous
                            // character, with X mirrored from the right edge. Upright alphabetic
                            // characters that are not auto-rotated and not horizontal-in-vertical
                            // advance by their width. Others advance by em size, less both side
                            // bearings when MojiTsume is set and less the bracket shift.
                            if (ExistMojiTsumeList[currentPos - 1])
                                version_diff = LBearingList[currentPos - 1] + RBearingList[currentPos - 1];

                            if (listAlphabet[currentPos - 1] && !AutoHtoV && !listHorzInVert[currentPos - 1])
                                myParent.SetCaretPos(
                                    this,
                                    this.Width - cursorPosList[currentPos - 1].X,
                                    cursorPosList[currentPos - 1].Y + widthList[currentPos - 1],
                                    true, maxValue, size, insertMode
                                    );
                            else
                                myParent.SetCaretPos(
                                    this,
                                    this.Width - cursorPosList[currentPos - 1].X,
                                    cursorPosList[currentPos - 1].Y + listFontSizeEm[currentPos - 1] - version_diff - listBracketShiftEx[currentPos - 1],
                                    true, maxValue, size, insertMode
                                    );
                        }
                        //オーバーフローエリアに限界まで入力された場合
                        else if (OverflowArea && OverflowIndex == currentPos)
                        {
                            // In an overflow frame filled up to OverflowIndex, the caret goes
                            // after the last shown character unless that character is a line
                            // break. It is shown only while cursor X plus width fits within Width.
                            if (TextList[currentPos - 1][0] != '\r')
                                myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos - 1].X, cursorPosList[currentPos - 1].Y + listFontSizeEm[currentPos - 1], true, maxValue, size, insertMode);
                            SetCaretOnOff(cursorPosList[currentPos - 1].X + size <= Width);
                        }
                        else
                        {
                            //文章の最後で単体処理する場合でtateChuYokoの場合は次の数字へ自動移動すると後が見にくいのでそのままにする
                            if (currentPos < TextList.Count && listHorzInVert[currentPos] && (ListSuperScript[currentPos] || ListSubScript[currentPos]))
                                myParent.SetCaretPos(this, cursorPosList[currentPos].X + size, cursorPosList[currentPos].Y, true, maxValue, size, insertMode);
                            else
                            {
                                // Apart from superscript or subscript horizontal-in-vertical
                                // characters, where the caret stays on the character, the caret
                                // follows the previous character. bJugde marks a caret whose line
                                // index differs from the previous character's; then no bearing
                                // correction is applied.
                                bool bJugde = false;
                                if (currentPos > 0 && currentPos < LineIndexList.Count && LineIndexList[currentPos] != LineIndexList[currentPos - 1])
                                    bJugde = true;
                                //文章の最後の文字が拡張括弧と約物（禁則処理で訂正箇所の場合ここへ来る場合がある）の場合は処理を分岐する
                                double remain1 = 0.0;
                                double remain2 = 0.0;
                                // remain1 and remain2 receive the extra space after a final
                                // extended bracket or punctuation mark at currentPos - 1. They
                                // shorten the advance used for such characters.
                                if (currentPos > 0 && TextList[currentPos - 1][0] != '\r')
                                    remain1 = AdjustRemainWidthOnLastCharIsExBracket(remain1, currentPos - 1, true, ref remain2, true);

                                // Kerned placement applies when the previous character has
                                // bearings (LBearing not -1), the caret is not at the end, no
                                // position-adjust flag is set, the line is the same and the
                                // previous character is not an opening bracket. Y is the previous
                                // Y plus its advance minus LBearing + RBearing. Example: Y 100,
                                // width 20, bearings 2 and 1 give 117.
                                if (currentPos > 0 && LBearingList[currentPos - 1] != -1 && currentPos < TextList.Count && !listPosAdjustFlg[currentPos] && !bJugde && !myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[currentPos - 1]))
                                {
                                    kerning_width2 = LBearingList[currentPos - 1] + RBearingList[currentPos - 1];
                                    // Auto-rotated alphabetic characters advance by em size. A
                                    // final bracket or punctuation mark advances by width minus
                                    // remain1 and remain2, and any other character by width minus
                                    // the bearings.
                                    if (listAlphabet[currentPos - 1] && AutoHtoV)
                                        myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos].X, cursorPosList[currentPos - 1].Y + listFontSizeEm[currentPos - 1] - kerning_width2, true, maxValue, size, insertMode);
                                    else
                                    {
                                        //カーナルは単体文字のみ適用される
                                        //句読点はスペシャル対応のため判定から除外する
                                        if (currentPos > 0 && GetLastCharIsExBracketOrPunctuation(currentPos - 1))
                                            myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos].X, cursorPosList[currentPos - 1].Y + widthList[currentPos - 1] - remain1 - remain2, true, maxValue, size, insertMode);
                                        else
                                            myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos].X, cursorPosList[currentPos - 1].Y + widthList[currentPos - 1] - kerning_width2, true, maxValue, size, insertMode);
                                    }
                                }
                                else
                                {
                                    //文字の最後でもカーナルは単体文字のみ適用される
                                    if (currentPos > 0 && GetLastCharIsExBracketOrPunctuation(currentPos - 1))
                                        if (currentPos > 0 && currentPos < LineIndexList.Count && LineIndexList[currentPos] != LineIndexList[currentPos - 1])
                                            myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos].X, cursorPosList[currentPos].Y, true, maxValue, size, insertMode);
                                        else
                                            myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos].X, cursorPosList[currentPos - 1].Y + widthList[currentPos - 1] - remain1 - remain2, true, maxValue, size, insertMode);
                                    else
                                        myParent.SetCaretPos(this, this.Width - cursorPosList[currentPos].X, cursorPosList[currentPos].Y, true, maxValue, size, insertMode);
                                }
                                // The caret is shown only while its column, cursor X plus width,
                                // still fits within Width.
                                SetCaretOnOff(cursorPosList[currentPos].X + size <= Width);
                            }
                        }
                    }
                    //縦組み
                    else
                    {
                        // The caret goes right after the previous character on its own line. X is
                        // that character's cursor X plus width, less LBearing when MojiTsume is
                        // set and less the bracket shift. In the overflow case that follows, the
                        // caret sits after the last shown character with no correction.
                        if (BeforeLineLastCh)
                        {
                            if (ExistMojiTsumeList[currentPos - 1])
                                kerning_width2 = LBearingList[currentPos - 1];
                            myParent.SetCaretPos(
                                this,
                                cursorPosList[currentPos - 1].X + widthList[currentPos - 1] - kerning_width2 - listBracketShiftEx[currentPos - 1],
                                cursorPosList[currentPos - 1].Y,
                                false, maxValue, size, insertMode
                                );
                        }
                        //オーバーフローエリアのtextに対して、今回の編集を織込む対象文字数に達した場合
                        else if (OverflowArea && OverflowIndex == currentPos)
                            myParent.SetCaretPos(
                                this,
                                cursorPosList[currentPos - 1].X + widthList[currentPos - 1],
                                cursorPosList[currentPos - 1].Y,
                                false, maxValue, size, insertMode
                                );
                        else
                        {
                            // Here the caret is shown only while its cursor Y lies within Height,
                            // so text flowing below the frame hides it.
                            temporarily_hide = cursorPosList[currentPos].Y <= this.Height;
                            SetCaretOnOff(temporarily_hide);

                            // Past the end of the text with MojiTsume on the previous character, X
                            // is that character's posList X plus width minus its RBearing.
                            if (currentPos > TextList.Count && ExistMojiTsumeList[currentPos - 1])//例: of
                            {
                                kerning_width2 = RBearingList[currentPos - 1];

                                myParent.SetCaretPos(
                                    this,
                                    posList[currentPos - 1].X + widthList[currentPos - 1] - kerning_width2,
                                    cursorPosList[currentPos].Y,
                                    false, maxValue, size, insertMode
                                    );
                            }
                            else
                            {
                                //文字の最後でもカーナルは単体文字のみ適用される
                                double remain1 = 0.0;
                                double remain2 = 0.0;

                                // Gets the extra space after a final bracket or punctuation mark
                                // before the caret, skipping line breaks.
                                if (currentPos > 0 && TextList[currentPos - 1][0] != '\r')
                                    remain1 = AdjustRemainWidthOnLastCharIsExBracket(remain1, currentPos - 1, true, ref remain2, true);

                                // After a bracket or punctuation mark, the caret starts at its own
                                // cursor when the line changes. On the same line it goes after the
                                // mark, shortened by remain1 and remain2.
                                if (currentPos > 0 && GetLastCharIsExBracketOrPunctuation(currentPos - 1))
                                {
                                    if (currentPos > 0 && currentPos < LineIndexList.Count && LineIndexList[currentPos] != LineIndexList[currentPos - 1])
                                        myParent.SetCaretPos(
                                        this,
                                        cursorPosList[currentPos].X,
                                        cursorPosList[currentPos].Y,
                                        false, maxValue, size, insertMode
                                        );
                                    else
                                        myParent.SetCaretPos(
                                        this,
                                        cursorPosList[currentPos - 1].X + widthList[currentPos - 1] - remain1 - remain2,
                                        cursorPosList[currentPos].Y,
                                        false, maxValue, size, insertMode
                                        );
                                }
                                else
                                {
                                    //右倒し1改行目、跳ね上がり表示時に制御しない.
                                    if (currentPos > 0 && currentPos == TextList.Count && ExistMojiTsumeList[currentPos - 1])//例: of
                                    {
                                        // At the exact end of the text with MojiTsume on the last
                                        // character, X is that character's cursor X plus width
                                        // minus its LBearing.
                                        myParent.SetCaretPos(
                                            this,
                                            cursorPosList[currentPos - 1].X + widthList[currentPos - 1] - LBearingList[currentPos - 1],
                                            cursorPosList[currentPos].Y,
                                            false, maxValue, size, insertMode
                                        );
                                    }
                                    else
                                        myParent.SetCaretPos(this, cursorPosList[currentPos].X, cursorPosList[currentPos].Y, false, maxValue, size, insertMode);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Any exception while positioning is swallowed by the empty catch, leaving the caret
            // where the parent last placed it.
            return 0;
        }
        #endregion
        #region GetMaxFontSizeOnThisLine
        /// <summary>
        /// Returns the largest em size in the run of characters sharing the line of pos: the same Y
        /// when ForVert is false, or the same X when it is true, with no line break in between. The
        /// scan always goes forward, and also backward when bothStExWay is set. Example: em sizes
        /// 10, 18 and 12 on one line with pos at the 10 give 18.
        /// </summary>
        public double GetMaxFontSizeOnThisLine(int pos, bool bothStExWay, bool ForVert)
        {
            double maxValue = 0;
            double posY = 0;
            double posX = 0;
            // pos may be one past the last entry. The previous position's coordinates then
            // identify the line, and the start value stays 0 if no em size exists for pos.
            if (listFontSizeEm.Count > pos)
                maxValue = listFontSizeEm[pos];
            if (posList.Count > pos)
            {
                posY = posList[pos].Y;
                posX = posList[pos].X;
            }
            else if (pos > 0)
            {
                posY = posList[pos - 1].Y;
                posX = posList[pos - 1].X;
            }
            // In linked frames the range is capped at the next frame's start index, made relative
            // when this frame has a start index of its own. Example: this frame starts at 100 and
            // the next at 160, so limit is 60.
            int limit = TextList.Count;
            if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
            {
                if (LinkTextStringIndex == -1)
                    limit = NextTextArea.LinkTextStringIndex;
                else
                    limit = NextTextArea.LinkTextStringIndex - LinkTextStringIndex;
            }
            if (bothStExWay)
            {
                // The backward scan runs only while i is below limit, so it does nothing when pos
                // - 1 is already at or past the cap.
                for (int i = pos - 1; i >= 0 && limit > i; i--)
                {
                    if (TextList[i][0] == '\r')
                    {
                        break;
                    }
                    if ((!ForVert && posY != posList[i].Y) ||
                        (ForVert && posX != posList[i].X))
                    {
                        break;
                    }
                    if (maxValue < listFontSizeEm[i])
                        maxValue = listFontSizeEm[i];
                }
            }
            for (int i = pos + 1; i < limit; i++)
            {
                // The forward scan also stops where the em size list ends, in case it is shorter
                // than the text.
                if (!(listFontSizeEm.Count > i))
                {
                    break;
                }
                if (TextList[i][0] == '\r')
                {
                    break;
                }
                if ((!ForVert && posY != posList[i].Y) ||
                    (ForVert && posX != posList[i].X))
                {
                    break;
                }
                if (maxValue < listFontSizeEm[i])
                    maxValue = listFontSizeEm[i];
            }
            return maxValue;
        }
        #endregion
        #region clear
        /// <summary>
        /// Empties the text, attributes and the layout lists used by hit testing, and puts the
        /// caret at 0. It also drops the link start index, the count limit and the overflow state,
        /// and marks the content as original text.
        /// </summary>
        public void Clear()
        {
            widthList.Clear();
            widthListOrg.Clear();
            TextList.Clear();
            AttrList.Clear();
            posList.Clear();
            listFT.Clear();
            LineIndexList.Clear();
            Text = "";
            Attrib = "";
            DefAttrib = "";
            currentPos = 0;
            limittedCount = -1;
            LinkTextStringIndex = -1;
            IsOriginalText = true;
            OverflowArea = false;
        }
        #endregion
        #region OnLostFocus
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            try
            {
                // The routed event is marked handled and the caret hidden. A redraw follows only
                // when the mouse is not inside while a frame is edited and key input has finished.
                e.Handled = true;
                SetCaretOnOff(false);
                if (mouseIsInside && myParent.currentTA != null)
                    return;
                if (!keyInFinish)
                    return;
                this.InvalidateVisual();
            }
            catch (Exception ex)
            {
                ToolbarBD.DispExceptionMessage(ex, null, "TextArea::OnLostFocus", "");
            }
        }
        #endregion
        #region OnLostKeyboardFocus
        protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // While the mouse is inside and a frame is being edited, focus is pulled straight
                // back, so editing continues.
                if (mouseIsInside && myParent.currentTA != null)
                {
                    this.Focus();
                    return;
                }
                // Until key input has finished, losing keyboard focus skips the base handler and
                // keeps the caret state. Afterwards the base handler runs, the caret is hidden and
                // the frame redrawn.
                if (!keyInFinish)
                    return;
                base.OnLostKeyboardFocus(e);
                SetCaretOnOff(false);
                this.InvalidateVisual();
            }
            catch (Exception ex)
            {
                ToolbarBD.DispExceptionMessage(ex, null, "TextArea::OnLostKeyboardFocus", "");
            }
        }
        #endregion
        #endregion
    }
}
