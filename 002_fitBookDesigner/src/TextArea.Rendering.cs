/*
 * Draws a WPF text frame and works out its selection highlight. OnRender paints a grey input
 * backdrop and hands vertical text to DrawTextVertical. For horizontal text it draws the grid and
 * link indicators, redoes the layout when InvalidateLayout is set, and then draws each glyph. The
 * glyph data comes from parallel per-character lists (posList, cursorPosList, listFT,
 * listFontSizeEm, listColor and others), all indexed like TextList. Text can flow from one area to
 * the next through NextTextArea and LinkTextStringIndex, and layout first clears that downstream
 * overflow. Render exceptions are logged, and the first one is shown later by a one-second
 * DispatcherTimer.
 */
using C1.WPF.Toolbar;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using WaterTrans.TypeLoader;

namespace fit.BookDesigner {
    public partial class TextArea : Control, IWeakEventListener, IServiceProvider, ItemExtendProperty {
        #region 主要な関数

        /// <summary>
        /// Maps a horizontal glyph id to its vertical form for the named font. The font must be
        /// registered in dicFontName2ListKey, or the lookup throws.
        /// </summary>
        public ushort GetVertGlyphIndexFromHorzGid(ushort gid, string strFontName) {
            TypefaceInfo typefaceInfo = null;
            SingleGlyphConverter sgc = null;
            SingleGlyphConverter sgc2 = null;
            string listKey = myParent.dicFontName2ListKey[strFontName];
            Uri uri = myParent.fontListJpn[listKey];
            GlyphTypeface fontTypefaceJPN = myParent.GetGlyphTypeface(strFontName);
            // The face index within a font collection comes from the URI fragment, so "#1" gives 1
            // and an empty fragment gives 0.
            int face = (uri.Fragment == "") ? 0 : System.Int32.Parse(uri.Fragment.Replace("#", ""));
            // The three per-font caches are only filled together in the else branch, so testing
            // one key is enough to read all three.
            if (dicFontName2TypefaceInfo.ContainsKey(strFontName)) {
                typefaceInfo = dicFontName2TypefaceInfo[strFontName];
                sgc = dicFontName2SGT[strFontName];
                sgc2 = dicFontName2SGT2[strFontName];
            } else {
                typefaceInfo = new TypefaceInfo(fontTypefaceJPN.GetFontStream(), face);
                dicFontName2TypefaceInfo.Add(strFontName, typefaceInfo);
                sgc = typefaceInfo.GetVerticalGlyphConverter();
                sgc2 = typefaceInfo.GetAdvancedVerticalGlyphConverter();
                dicFontName2SGT.Add(strFontName, sgc);
                dicFontName2SGT2.Add(strFontName, sgc2);
            }
            // The advanced converter runs first, and the basic converter then sees its output;
            // swapping the order can change which glyph results.
            if (sgc2.CanConvert(gid)) gid = sgc2.Convert(gid);
            if (sgc.CanConvert(gid)) gid = sgc.Convert(gid);
            return gid;
        }

        #region 本文を配置する関数(横)

        /// <summary>
        /// Shifts every laid-out character to centre it or push it right. Align 0 (or a missing
        /// attribute) does nothing, 1 centres, and any other value aligns right.
        /// </summary>
        private void LocateToHorzAlignment() {
            int Align = 0;
            if (GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY_V, DefAttr) != null) Align = (int)GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY_V, DefAttr);
            if (Align == 0) return;
            double fWidth = 0.0;
            // The text width is the largest right edge, posList.X + listFontSizeEm, over all
            // characters.
            for (int i = 0; i < TextList.Count; i++) {
                double fX = posList[i].X + listFontSizeEm[i];
                if (fWidth < fX) fWidth = fX;
            }
            double fShift = 0.0;
            // Example: Width 100 and text width 60 give a shift of 20 when centred, or 40
            // otherwise.
            if (Align == 1) fShift = (Width - fWidth) / 2;
            else fShift = Width - fWidth;
            for (int i = 0; i < TextList.Count; i++) {
                posList[i] = new Point(posList[i].X + fShift, posList[i].Y);
                cursorPosList[i] = new Point(cursorPosList[i].X + fShift, cursorPosList[i].Y);
            }
            // cursorPosList holds one more entry than TextList: the caret after the last
            // character. It needs its own shift, so cursorPosList must have at least
            // TextList.Count + 1 entries.
            int lastIndex = TextList.Count;
            cursorPosList[lastIndex] = new Point(cursorPosList[lastIndex].X + fShift, cursorPosList[lastIndex].Y);
        }
        #endregion

        /// <summary>
        /// Draws two thin grey guide lines from this paragraph toward the area named LinkName, in
        /// this control's local coordinates. Any exception from a missing area ends up in
        /// OnRender's catch block.
        /// </summary>
        private void DrawParagraphLinkLine(DrawingContext dc) {
            TextArea obj = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
            System.Windows.Media.Pen pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 0.3);
            double linkedLeft = Canvas.GetLeft(obj);
            double myLeft = Canvas.GetLeft(this);
            double linkedTop = Canvas.GetTop(obj);
            double myTop = Canvas.GetTop(this);
            double linkedRight = Canvas.GetLeft(obj);
            double myRight = myLeft + Width;
            double myBottom = myTop + Height;
            // Three cases. If the text is horizontal and the linked area lies wholly to the right,
            // the top and bottom edges are extended rightward. Else, if it lies wholly below, the
            // left and right edges are extended down. Otherwise the top and bottom edges are
            // extended to the linked area's Canvas.GetLeft value.
            if ((!Dir) && myRight < linkedLeft) {
                dc.DrawLine(pen, new Point(Width, 0), new Point(linkedLeft - myLeft, 0));
                dc.DrawLine(pen, new Point(Width, Height), new Point(linkedLeft - myLeft, Height));
            } else if (myBottom < linkedTop) {
                dc.DrawLine(pen, new Point(0, Height), new Point(0, linkedTop - myTop));
                dc.DrawLine(pen, new Point(Width, Height), new Point(Width, linkedTop - myTop));
            } else {
                dc.DrawLine(pen, new Point(0, 0), new Point(linkedRight - myLeft, 0));
                dc.DrawLine(pen, new Point(0, Height), new Point(linkedRight - myLeft, Height));
            }
        }

        private void DrawOverflowMark(DrawingContext dc) {
            // Draws a red circle of radius 4 with a plus sign, centred 5 units outside the bottom
            // corner. It sits right of the frame for horizontal text and left of it for vertical
            // text. Each arm of the plus reaches 4 units from the centre, so the mark lies outside
            // the control's bounds.
            if (!Dir) {
                System.Windows.Media.Pen pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Red, 0.5);
                dc.DrawEllipse(System.Windows.Media.Brushes.Transparent, pen, new Point(Width + 5.0, Height - 5.0), 4, 4);
                dc.DrawLine(pen, new Point(Width + 1, Height - 5.0), new Point(Width + 9.0, Height - 5.0));
                dc.DrawLine(pen, new Point(Width + 5.0, Height - 9.0), new Point(Width + 5.0, Height - 1.0));
            } else {
                System.Windows.Media.Pen pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Red, 0.5);
                dc.DrawEllipse(System.Windows.Media.Brushes.Transparent, pen, new Point(-5.0, Height - 5.0), 4, 4);
                dc.DrawLine(pen, new Point(-9.0, Height - 5.0), new Point(-1.0, Height - 5.0));
                dc.DrawLine(pen, new Point(-5.0, Height - 9.0), new Point(-5.0, Height - 1.0));
            }
        }
        /// <summary>
        /// 自分のあふれ文字を消す
        /// </summary>
        public void ClearTextForLinkedText() {
            // Work happens only when this area is the head of a chain (LinkTextStringIndex -1) and
            // the next area holds overflow.
            if (NextTextArea == null) return;
            if (NextTextArea != null && NextTextArea.LinkTextStringIndex == -1) return;
            if (LinkTextStringIndex == -1 && NextTextArea.LinkTextStringIndex != -1) {
                TextArea nextArea = NextTextArea;
                // Each downstream area loses its text, link index and overflow flag. The walk
                // stops at the first area whose successor holds no overflow. The test reads the
                // successor's index, not the one just reset.
                while (true) {
                    nextArea.TextList.Clear();
                    nextArea.LinkTextStringIndex = -1;
                    nextArea.OverflowArea = false;
                    if (nextArea.NextTextArea != null && nextArea.NextTextArea.LinkTextStringIndex != -1) {
                        nextArea = nextArea.NextTextArea;
                    } else break;
                }
            }
        }
        protected override void OnRender(DrawingContext dc) {
            try {
                // The English font-name map is rebuilt or checked on every render, before any
                // glyph or font-adjust lookup in this pass.
                myParent.CreateFontName2ListKeyEN();
                if (!keyInFinish) {
                    // The backdrop only appears while input is unfinished. PushOpacity must be
                    // matched by Pop, or the opacity would leak into every later drawing call.
                    dc.PushOpacity(myParent.actSettings.TextInputFillOpacity);
                    dc.DrawRectangle(System.Windows.Media.Brushes.LightGray, null, new Rect(0.0, 0.0, Width, Height));
                    dc.Pop();
                }
                // This local shadows the member Dir. If the attribute were missing, the cast would
                // throw into the catch block below.
                bool Dir = ((bool)GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_DIR, DefAttr));                
                // Vertical text is drawn entirely by DrawTextVertical, so nothing after this
                // applies to it.
                if (Dir) {
                    DrawTextVertical(dc);
                    return;
                }

                DispGridHorz(dc);

                // Dir is always false by this point. The highlight is drawn before the glyphs so
                // that text paints over the cyan; with a pending layout it is drawn at 162
                // instead.
                if (!Dir && selectRangeBegin != -1 && !InvalidateLayout) DrawHorzRangeSelectArea(dc);

                if (LinkName != null && LinkName != "") {
                    if (IsParagraph) DrawParagraphLinkLine(dc);
                    else DrawLinkFigure(dc);
                }

                if (InvalidateLayout) {
                    // An empty page-title area gets placeholder text for this render only. It is
                    // drawn at half opacity and removed from TextList at the end of OnRender.
                    if (PageTitle && TextList.Count == 0) {
                        SetDummyTextForPageTitle();
                        DummyTextDraw = true;
                    } else DummyTextDraw = false;

                    SetPageNumberToText();                    

                    // A continuation area with no text cannot be overflowing.
                    if (PastTextArea != null && TextList.Count == 0) OverflowArea = false;
                    // Layout runs for a head area with text (or one not yet positioned or
                    // unlinked). It also runs for a continuation whose start index still falls
                    // inside its source. Example: the root holds 120 characters and this area
                    // starts at 80, so layout runs; if the root shrinks to 70, it is skipped.
                    bool needLayout = (TextList.Count > 0 && (PastTextArea == null || posList.Count == 0 || LinkTextStringIndex == -1))
                        || (PastTextArea != null && LinkTextStringIndex != -1 && ((OriginTextArea != null && OriginTextArea.TextList.Count > LinkTextStringIndex) || RootTextArea.TextList.Count > LinkTextStringIndex));
                    if (needLayout) {
                        // Downstream overflow is cleared before layout so that DoLayoutHorz can
                        // hand out the overflow afresh.
                        ClearTextForLinkedText();
                        DoLayoutHorz();
                    }
                    // Select-all with no selection covers this area's own characters. Example: if
                    // the next area starts at index 50, selectRangeEnd becomes 49.
                    if (selectRangeBegin == -1 && AllSelectMode) {
                        selectRangeBegin = 0;
                        if (NextTextArea == null || (NextTextArea != null && NextTextArea.LinkTextStringIndex == -1)) selectRangeEnd = TextList.Count - 1; else selectRangeEnd = NextTextArea.LinkTextStringIndex - 1;
                    }
                    if (selectRangeBegin != -1) DrawHorzRangeSelectArea(dc);
                    // Clearing the flag makes later renders reuse the stored positions until
                    // something asks for layout again.
                    InvalidateLayout = false;
                }

                // limittedCount of -1 means no limit. Any limit above TextList.Count is clamped to
                // the count.
                int cnt = (limittedCount != -1) ? limittedCount : TextList.Count;
                int lastLineIndex = -1;
                double fontSizeEM = 0.0;
                if (cnt > TextList.Count) cnt = TextList.Count;
                for (int i = 0; i < cnt; i++) {
                    // The line's maximum font size is recomputed only when LineIndexList moves to
                    // a new line, so characters of one line must be contiguous.
                    if (lastLineIndex != LineIndexList[i]) {
                        fontSizeEM = GetMaxFontSizeOnThisLine(i, false, false);
                        lastLineIndex = LineIndexList[i];
                    }
                    
                    Point newPos = posList[i];
                    Brush Color = new SolidColorBrush(listColor[i]);
                    if (DummyTextDraw) Color.Opacity = 0.5;
                    double shift = listShift[i];
                    // The baseline shift is given in points and converted to screen units;
                    // subtracting it from Y raises the glyph.
                    double shiftY = (shift == 0.0) ? (0.0) : myParent.pointToScreen(shift);
                    // Smaller glyphs are centred vertically in the line. Example: line maximum 20
                    // and glyph 12 give Y += 4.
                    newPos.Y += (fontSizeEM - listFontSizeEm[i]) / 2;
                    double adjustPos = 0.0;
                    // Latin characters, apart from those of the IsKatakanaH type, are adjusted
                    // using the Latin font name in listFontNameE. Only the first char of each
                    // TextList entry is tested.
                    if (myParent.typeSetting.IsLatin(TextList[i][0]) && !myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH,TextList[i][0])) {
                        adjustPos = GetAdjustVertPos(listFontNameE[i], true, listFontSizeEm[i],false);                        
                    } else {
                        adjustPos = GetAdjustVertPos(listFontName[i], false, listFontSizeEm[i],false);
                    }

                    // Only half of the font-specific offset is applied here. For example, an
                    // offset of 2.0 moves the glyph by 1.0.
                    if (adjustPos != 0.0) newPos.Y += adjustPos / 2;

                    if (listOutline[i]) {
                        // Outlined characters are stroked as geometry with a transparent fill. The
                        // stroke width scales with the glyph's font size.
                        Geometry geo = listFT[i].BuildGeometry(new Point(newPos.X, newPos.Y - shiftY));
                        dc.DrawGeometry(System.Windows.Media.Brushes.Transparent, new System.Windows.Media.Pen(Color, myParent.GetOutlineWidth(listFontSizeEm[i])), geo);
                    } else {
                        // A missing or null FormattedText skips the rest of this iteration,
                        // underline included.
                        if (listFT.Count <= i || listFT[i] == null) continue;
                        dc.DrawText(listFT[i], (shiftY == 0.0) ? (newPos) : (new Point(newPos.X, newPos.Y - shiftY)));
                    }
                    // The underline sits at the line's maximum font size below the top. If the
                    // next character is on the same line and is not a carriage return, the
                    // underline runs to that character's caret so adjacent underlines join.
                    // Otherwise it ends at this glyph's width, less the bracket shift and, when
                    // ExistMojiTsumeList is set, the right bearing.
                    if (listUnderline[i]) {
                        System.Windows.Media.Pen pen = new System.Windows.Media.Pen(new SolidColorBrush(listColor[i]), GetUnderlineWidth(fontSizeEM));
                        double X = cursorPosList[i].X;
                        double Y = posList[i].Y;
                        if (TextList.Count > i + 1 && TextList[i + 1][0] != '\r' && X <= posList[i + 1].X) {                            
                            dc.DrawLine(pen, new Point(X, Y + fontSizeEM), new Point(cursorPosList[i + 1].X, Y + fontSizeEM));
                        } else {
                            double right = ((ExistMojiTsumeList[i])) ? (RBearingList[i]) : (0.0);
                            dc.DrawLine(pen, new Point(X, Y + fontSizeEM), new Point(X + widthList[i] - listBracketShiftEx[i] - right, Y + fontSizeEM));
                        }
                    }
                }
                if (OverflowArea && TextList.Count > 0) DrawOverflowMark(dc);
                if (!keyInFinish) {
                    // The caret is hidden once its index is past the overflow point. Otherwise it
                    // is shown only with no active selection, and it is always repositioned.
                    if (OverflowArea && currentPos > OverflowIndex) SetCaretOnOff(false);
                    else {
                        if (selectRangeBegin == -1) SetCaretOnOff(true);
                        SetCaretPos(true);
                    }
                }
                if (DummyTextDraw) TextList.Clear();
            } catch (Exception ex) {
                Debug.WriteLine("TextArea::OnRender");
                Debug.WriteLine(ex.StackTrace);
                if (ex.InnerException != null) {
                    Debug.WriteLine(ex.InnerException);
                    Debug.WriteLine(ex.InnerException.StackTrace);
                }
                if (RenderExceptionCnt == 0) {
                    renderEx = ex;
                    dispatcherTimerEX = new DispatcherTimer(DispatcherPriority.Normal);
                    dispatcherTimerEX.Interval = new TimeSpan(0, 0, 1);
                    dispatcherTimerEX.Tick += new EventHandler(ExDispTimeOut);
                    dispatcherTimerEX.Start();
                }
                RenderExceptionCnt++;
            }
        }

        /// <summary>
        /// Returns a vertical offset as a percentage of fontSize, taken from the font's
        /// LocalFontInfo. Half-width horizontal uses HankakuAdjustY, half-width vertical uses
        /// HankakuAdjustX, full-width horizontal uses ZenkakuAdjustY, and full-width vertical uses
        /// ZenkakuVAdjustY.
        /// </summary>
        public double GetAdjustVertPos(string FontName, bool IsHankaku,double fontSize,bool IsVertical) {
            // The two font names tested here return 0 for full-width text without any lookup. An
            // unknown font also returns 0.
            if ((FontName == "ＭＳ ゴシック" || FontName == "ＭＳ 明朝") && IsHankaku == false) {
                return 0.0;
            } else {
                LocalFontInfo lfi = myParent.GetLocalFontInfo(FontName);
                if (lfi == null) return 0.0;
                // Example: fontSize 20 with HankakuAdjustY 10 gives 2.0.
                if (IsHankaku && IsVertical==false) return fontSize * lfi.HankakuAdjustY / 100.0;
                if (IsHankaku && IsVertical == true) return fontSize * lfi.HankakuAdjustX / 100.0;
                if (IsHankaku == false && IsVertical == false) return fontSize * lfi.ZenkakuAdjustY / 100.0;
                return fontSize * lfi.ZenkakuVAdjustY / 100.0;
            }
        }

        void ExDispTimeOut(object sender, EventArgs e) {
            // The timer is one-shot. It is stopped and dropped before the stored renderEx is
            // shown, so the message appears once.
            if (dispatcherTimerEX != null) {
                dispatcherTimerEX.Stop();
                dispatcherTimerEX = null;
            }
            ToolbarBD.DispExceptionMessage(renderEx, null, "TextArea::OnRender", "");
        }
        /// <summary>
        ///ノンブル設定がオンなら文字列を用意する
        /// </summary>
        public void SetPageNumberToText() {
            // Only automatic page numbers are generated. A custom-page attribute set to true
            // suppresses them, and a missing attribute counts as false.
            if (PageNumber) {// ノンブル設定がオンなら
                bool customPg = false;
                if (GetBooleanAttr(TEXTATTR.TEXTATTR_CUSTOM_PG, this.DefAttr) != null) {
                    if ((bool)GetBooleanAttr(TEXTATTR.TEXTATTR_CUSTOM_PG, this.DefAttr) == true)
                        customPg = true;
                }
                if (!customPg) SetPageNumberText();
            }
        }

        
        #region ハイライト(横)
        /// <summary>
        /// ハイライトエリアを計算して矩形を描く(横用)
        /// </summary>
        /// <param name="dc"></param>
        private void DrawHorzRangeSelectArea(DrawingContext dc) {
            // The range is normalised so that rb <= re, and an equal begin and end draws nothing.
            // Characters rb through re-1 are highlighted between caret positions.
            int rb = selectRangeBegin;
            int re = selectRangeEnd;
            if (rb == re) return;
            if (selectRangeEnd < selectRangeBegin) {
                rb = selectRangeEnd;
                re = selectRangeBegin;
            }
            bool OverFlowBackup = false;

            // The range is clipped at the overflow index so that characters pushed into the next
            // area stay unhighlighted. The code steps back over a carriage return, and
            // OverFlowBackup records that clipping happened.
            if (OverflowArea && OverflowIndex != -1 && re > OverflowIndex) {
                re = OverflowIndex;
                OverFlowBackup = true;
                if (TextList[re][0] == '\r') re--;
            }
            if (cursorPosList.Count == 0) return;

            // If rb is past the caret list, the previous caret entry is used.
            Point pb = (cursorPosList.Count <= rb) ? cursorPosList[rb - 1] : cursorPosList[rb];
            Point pe = pb;
            if (posList.Count > re) {//次の文字の左上     
                pe = cursorPosList[re];
                // The end caret lies at or left of the start, or re is the text end, so the line
                // wrapped. The end is then rebuilt from the last character's right edge. That edge
                // loses the left bearing under ExistMojiTsumeList (except for start brackets) and
                // also the right bearing for end brackets.
                if (pe.X <= pb.X && re > 0 || re == TextList.Count) {//at finish of line
                    bool ExistStBracket = myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[re - 1]);
                    double addright = ((ExistMojiTsumeList[re - 1] && !ExistStBracket)) ? (LBearingList[re - 1]) : (0.0);
                    if (ExistMojiTsumeList[re - 1]&& myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket,listTypes[re-1]))
                        addright+= RBearingList[re - 1];

                    // If the previous entry is a carriage return, stepping back 2 lands on the
                    // last visible character.
                    int added = (TextList[re - 1][0] == '\r') ? (2) : (1);// 'sutemi' is delete EnterChr
                    double tempHosei = 0.0;
                    double temp = 0.0;
                    tempHosei = AdjustRemainWidthOnLastCharIsExBracket(tempHosei, re - added, true, ref temp, false);

                    if (GetLastCharIsExBracketOrPunctuation(re - added))
                        pe.X = cursorPosList[re - added].X + widthList[re - added] - tempHosei - temp;
                    else
                        pe.X = cursorPosList[re - 1].X + widthList[re - 1] - addright - tempHosei;
                }
            }
            // When clipped by overflow, the end becomes the right edge of the character just
            // before re.
            if (OverflowArea && OverflowIndex < re) {
                pe = cursorPosList[re - 1];
                pe.X += widthList[re - 1];
            }
            if (re == OverflowIndex && OverFlowBackup) {
                pe = cursorPosList[re - 1];
                pe.X += widthList[re - 1];
            }
            // The first selected character's size is the reference for the uniformity check below.
            double fontSizeEM = GetFontSizeEm4SpecificPos(rb);
            try {//if pe.Y>surpose is NextLine 
                // If the end still lies left of the start, or re reaches the end of posList, the
                // end is recomputed from character re-1. Index errors are only logged.
                if ((posList.Count == re || pe.X < pb.X) && re > 0) {
                    bool ExistStBracket = myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[re - 1]);
                    double addright = ((ExistMojiTsumeList[re - 1] && !ExistStBracket)) ? (LBearingList[re - 1]) : (0.0);
                    if (ExistMojiTsumeList[re - 1] && myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[re - 1]))
                        addright += RBearingList[re - 1];
                    pe = new Point(cursorPosList[re - 1].X + widthList[re - 1] - addright, cursorPosList[re - 1].Y);
                }
            } catch (Exception ex) {
                Debug.WriteLine(ex.StackTrace);
            }
            
            // One rectangle suffices when every character has the same size and top, with no
            // carriage return and no hidden character. Otherwise each character gets its own
            // rectangle.
            bool IsSameFontSize = true;
            bool IsSameTop = true;
            for (int i = rb + 1; i < re; i++) {
                if (TextList.Count <= i) break;
                if (TextList[i][0] == '\r') {
                    IsSameTop = false;
                    break;
                }
                double sizeEM = GetFontSizeEm4SpecificPos(i);
                if (fontSizeEM != sizeEM) IsSameFontSize = false;
                if (posList.Count > i && pb.Y != posList[i].Y) IsSameTop = false;
                if (i >= posList.Count) break;
                if (NoDispCharList[i]) IsSameTop = false;
            }

            if (IsSameFontSize && IsSameTop && !NoDispCharList[rb]) {
                double fontSizeEM2 = GetMaxFontSizeOnThisLine(rb, true, false);
                CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), pb.X, pb.Y, Math.Abs(pe.X - pb.X), fontSizeEM2);

            } else {
                // Each character spans from its caret to the next caret. Carriage returns and
                // hidden characters are skipped, and the loop stops when no next caret exists.
                for (int i = rb; i < re && i < TextList.Count; i++) {
                    if (TextList[i][0] == '\r') continue;
                    if (cursorPosList.Count <= i + 1) break;
                    if (NoDispCharList[i]) continue;
                    double fontSizeEM2 = GetMaxFontSizeOnThisLine(i, true, false);
                    pb = cursorPosList[i];
                    pe = cursorPosList[i + 1];
                    // The character just before the overflow clip ends at its own width rather
                    // than at the next caret.
                    if (i + 1 == OverflowIndex && OverFlowBackup) {
                        pe = new Point(cursorPosList[i].X, cursorPosList[i].Y);
                        pe.X += widthList[i];
                    }
                    fontSizeEM = GetFontSizeEm4SpecificPos(i);
                    bool ExistStBracket = myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]);
                    // At a line end the next caret lies to the left, so the width is used, less
                    // bearings.
                    if (pe.X < pb.X) {// at finish of line
                        double addright = ((ExistMojiTsumeList[i])) ? (LBearingList[i]) : (0.0);
                        if (ExistMojiTsumeList[i] && myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i]))
                            addright += RBearingList[i];
                        CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), pb.X, pb.Y, widthList[i] - addright, fontSizeEM2);
                    } else if (i + 1 == TextList.Count && ExistMojiTsumeList[i]) {//last char and ExistMojiTsume
                        double addright = ((ExistMojiTsumeList[i] && !ExistStBracket)) ? (LBearingList[i]) : (0.0);
                        if (ExistMojiTsumeList[i] && myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i]))
                            addright += RBearingList[i];
                        CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), pb.X, pb.Y, Math.Abs(pe.X - pb.X) - addright, fontSizeEM2);
                    } else {
                        // Rectangles are clipped at the control width. Example: pb.X 90, pe.X 110
                        // and Width 100 give a width of 10.
                        if (pb.X + Math.Abs(pe.X - pb.X) > Width)
                            CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), pb.X, pb.Y, Math.Abs(Width - pb.X), fontSizeEM2);
                        else
                            CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), pb.X, pb.Y, Math.Abs(pe.X - pb.X), fontSizeEM2);
                    }
                }
            }
        }
        #endregion
        #region ハイライト(縦)
        /// <summary>
        /// ハイライトエリアを計算して矩形を描く(縦用)
        /// </summary>
        /// <param name="dc"></param>
        private void DrawVertRangeSelectArea(DrawingContext dc) {
            // The range is normalised, but unlike the horizontal case an empty range does not
            // return early.
            int rb = selectRangeBegin;
            int re = selectRangeEnd;
            if (selectRangeEnd < selectRangeBegin) {
                rb = selectRangeEnd;
                re = selectRangeBegin;
            }
            bool OverFlowBackup = false;

            if (OverflowArea && OverflowIndex != -1 && re > OverflowIndex) {
                re = OverflowIndex;
                OverFlowBackup = true;
                if (TextList[re][0] == '\r') re--;
            }

            // In select-all mode with a linked area present, the end becomes the index where the
            // linked area's text begins.
            if (AllSelectMode && LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName) != null) {
                TextArea ta = (TextArea)myParent.GetObjectFromCanvasByName(LinkName);
                if (ta.LinkTextStringIndex != -1) re = ta.LinkTextStringIndex;
            }

            if (cursorPosList.Count == 0) return;
            Point pb = cursorPosList[rb];
            Point pe = pb;
            if (posList.Count > re) {//次の文字の左上     
                pe = cursorPosList[re];
                // Y is the advance direction here. An end caret at or above the start means the
                // column wrapped. Upright Latin characters with AutoHtoV use their font size as
                // height; other characters use their width less the bearings.
                if (pe.Y <= pb.Y && re > 0 || re == TextList.Count) {//at finish of line
                    bool ExistStBracket = myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[re - 1]);
                    double sizeShift = ((ExistMojiTsumeList[re - 1] && !ExistStBracket)) ? (LBearingList[re - 1] +RBearingList[re-1]) : (0.0);
                    double sizeHosei = 0.0;
                    double memBottomSpace = 0.0;
                    int added = (TextList[re - 1][0] == '\r') ? (2) : (1);// 'sutemi' is delete EnterChr
                    sizeHosei = AdjustRemainWidthOnLastCharIsExBracket(sizeHosei, re - added, true, ref memBottomSpace, false);
                    if (listAlphabet[re - 1] && AutoHtoV)
                        pe.Y = cursorPosList[re - 1].Y + listFontSizeEm[re - 1] - sizeShift;
                    else {
                        if (GetLastCharIsExBracketOrPunctuation(re - added))
                            pe.Y = cursorPosList[re - added].Y + widthList[re - added] - sizeHosei - memBottomSpace;
                        else
                            pe.Y = cursorPosList[re - 1].Y + widthList[re - 1] - sizeShift;
                    }
                }
            }
            // The end of a clipped range is the last kept character's top plus its font size.
            if (re == OverflowIndex && OverFlowBackup) {
                pe = cursorPosList[re - 1];
                pe.Y += listFontSizeEm[re - 1];
            }

            double fontSizeEM = GetFontSizeEm4SpecificPos(rb);
            bool IsSameFontSize = true;
            bool IsSameShift = true;
            // Both flags break on horizontal-in-vertical characters. The size flag also breaks on
            // differing sizes and hidden characters, and the shift flag when a character sits in
            // another column.
            for (int i = rb + 1; i < re; i++) {
                if (TextList.Count <= i || TextList[i].Length == 0) {
                    break;
                }
                if (TextList[i][0] != '\r') {
                    if (listHorzInVert.Count > i && listHorzInVert[i]) IsSameFontSize = IsSameShift = false;
                    double sizeEM = GetFontSizeEm4SpecificPos(i);
                    if (fontSizeEM != sizeEM) IsSameFontSize = false;
                    if (posList.Count > i && pb.X != posList[i].X)
                        if (i >= listHorzInVert.Count || !listHorzInVert[i])
                            IsSameShift = false;
                    if (NoDispCharList[i]) IsSameFontSize = false;
                }
            }
            // A single horizontal-in-vertical character is always drawn by the per-character path.
            if (rb + 1 == re && rb < listHorzInVert.Count && listHorzInVert[rb]) IsSameShift = false;
            // tri starts at re and is lowered to each list count that re exceeds. The widthList
            // test is applied last.
            if (OverflowArea && OverflowIndex < re) {
                int tri = re;
                if (re > cursorPosList.Count) tri = cursorPosList.Count;
                if (re > widthList.Count) tri = widthList.Count;
                pe = cursorPosList[tri - 1];
                pe.Y += widthList[tri - 1];
            }
 
            int adtionalLine = re;
            #region リマーク
            // The index is capped at listAlphabet's count so that the lookup at 472 stays within
            // that list.
            if (listAlphabet.Count < adtionalLine && listAlphabet.Count > 0) adtionalLine = listAlphabet.Count;
            #endregion
            try {//if pe.Y>surpose is NextLine
                if ((posList.Count == adtionalLine || pe.Y < pb.Y) && adtionalLine > 0) pe.Y = cursorPosList[adtionalLine - 1].Y + ((listAlphabet[adtionalLine - 1] && !AutoHtoV) ? (widthList[adtionalLine - 1]) : (listFontSizeEm[adtionalLine - 1]));
            } catch (Exception ex) {
                Debug.WriteLine(ex.StackTrace);
            }
            // Rectangle x is Width - X, so caret X values count from the right edge.
            if (IsSameFontSize && IsSameShift && !NoDispCharList[rb]) {
                double fontSizeEM2 = GetMaxFontSizeOnThisLine(rb, true, true);
                // A horizontal-in-vertical start draws one rectangle whose length is the sum of
                // the widths from rb to re-1.
                if (rb < listHorzInVert.Count && listHorzInVert[rb]) {
                    double totalLen = 0.0;
                    for (int i = rb; i < re; i++) totalLen += widthList[i];
                    CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - widthList[rb], pb.Y, totalLen, fontSizeEM);
                } else {
                    double diff2 = 0.0;
                    double memBottomSpace = 0.0;
                    // Either end is pulled in by the space that
                    // AdjustRemainWidthOnLastCharIsExBracket reports, when the neighbouring
                    // character is a bracket or punctuation.
                    if (rb > 0 && !ExistMojiTsumeList[rb]) {
                        diff2 = AdjustRemainWidthOnLastCharIsExBracket(diff2, rb - 1, true, ref memBottomSpace, false);
                        if (GetLastCharIsExBracketOrPunctuation(rb - 1)) pb.Y -= diff2;
                    }
                    if (re > 0 && re < ExistMojiTsumeList.Count && GetLastCharIsExBracketOrPunctuation(re - 1) && !ExistMojiTsumeList[re]) {
                        diff2 = AdjustRemainWidthOnLastCharIsExBracket(diff2, re - 1, true, ref memBottomSpace, false);
                        pe.Y -= diff2;
                    }
                    CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - fontSizeEM2, pb.Y, fontSizeEM2, pe.Y - pb.Y);
                }
            } else {
                // Last limits the loop to this area's own characters. Example: this area starts at
                // 80 and the next at 150, so Last is 70.
                int Last = TextList.Count;
                if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
                    if (LinkTextStringIndex == -1)
                        Last = NextTextArea.LinkTextStringIndex;
                    else
                        Last = NextTextArea.LinkTextStringIndex - LinkTextStringIndex;

                for (int i = rb; i < re && i < Last; i++) {
                    if (TextList[i][0] == '\r') continue;
                    if (NoDispCharList[i]) continue;
                    double fontSizeEM2 = GetMaxFontSizeOnThisLine(i, true, true);
                    if (i + 1 >= cursorPosList.Count) continue;
                    pb = cursorPosList[i];
                    pe = cursorPosList[i + 1];
                    fontSizeEM = GetFontSizeEm4SpecificPos(i);
                    double diff = ((ExistMojiTsumeList[i])) ? (RBearingList[i] + LBearingList[i]) : (0.0);
                    if (OverflowArea && i + 1 == OverflowIndex) {
                        pe = new Point(cursorPosList[i].X, cursorPosList[i].Y);
                        pe.Y += fontSizeEM;
                    }
                    // Sub- and superscripts inside horizontal-in-vertical text use pb.X unmirrored
                    // and the glyph's own size.
                    if (listHorzInVert[i]) {
                        if (ListSubScript[i] || ListSuperScript[i])
                            CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), pb.X, pb.Y, widthList[i], listFontSizeEm[i]);
                        else
                            CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - widthList[i], pb.Y, widthList[i], fontSizeEM);
                    }
                    else if (pe.Y < pb.Y) {
                        if (listAlphabet[i] && !AutoHtoV) CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - fontSizeEM2, pb.Y, fontSizeEM2, widthList[i] - diff);
                        else CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - fontSizeEM2, pb.Y, fontSizeEM2, fontSizeEM - diff);
                    } else if (i + 1 == TextList.Count && ExistMojiTsumeList[i])
                        CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - fontSizeEM2, pb.Y, fontSizeEM2, pe.Y - pb.Y);
                    else {
                        double diff2 = 0.0;
                        double memBottomSpace = 0.0;
                        if (i > 0)
                            diff2 = AdjustRemainWidthOnLastCharIsExBracket(diff2, i - 1, true, ref memBottomSpace, false);

                        if (i > 0 && GetLastCharIsExBracketOrPunctuation(i - 1)) pb.Y -= diff2;
                        CallDrawRectangle(dc, System.Windows.Media.Brushes.Cyan, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 1.0), Width - pb.X - fontSizeEM2, pb.Y, fontSizeEM2, pe.Y - pb.Y);
                    }
                }
               
            }

        }
        #endregion
        /// <summary>
        /// 指定の矩形描画
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="brush"></param>
        /// <param name="pen"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="W"></param>
        /// <param name="H"></param>
        private void CallDrawRectangle(DrawingContext dc, Brush brush, System.Windows.Media.Pen pen, double X, double Y, double W, double H) {
            // Zero or negative sizes, which the subtractions above can produce, are skipped. A WPF
            // Rect rejects a negative width or height.
            if (W <= 0.0 || H <= 0.0) return;
            dc.DrawRectangle(brush, pen, new Rect(X, Y, W, H));
        }

        #endregion
    }   


}
