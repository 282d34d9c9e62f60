/*
 * Lays out, draws and edits the text of a TextArea control set in vertical columns. The text is
 * held in TextList, one string per character, and a group of parallel lists (posList,
 * listFontSizeEm, listFT, cursorPosList and others) share its indexes. Those lists must be as long
 * as TextList before DrawTextVertical runs. DrawTextVertical re-runs DoLayoutVert when
 * InvalidateLayout is set, then draws each character through one of four branches, then the
 * overflow mark and the caret. SetPageNumberText, SetDummyTextForPageTitle, setText and
 * setTextList fill TextList, and the attribute helpers read List<Attr> entries by their first
 * match.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace fit.BookDesigner {

    public partial class TextArea : System.Windows.Controls.Control, System.Windows.IWeakEventListener, System.IServiceProvider, ItemExtendProperty {
        //..................................................... 
        /// <summary>
        /// 水平に配置された文書の行揃え処理 
        /// </summary> 
        private void DoJustifiationHorz() {
            // GetObjectAttr returns null when DefAttr has no justify entry, so a text area without
            // the attribute keeps its laid-out positions. The unboxing cast below needs the stored
            // value to be a boxed int.
            if(GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, DefAttr) == null) return;
            int Justification = (int)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, DefAttr);

            // Page number and page title areas ignore the stored value and mirror to the page
            // side. One side gets 0 (no shift) and the other gets 2. The side comes from which
            // canvas holds this control in two-page spread view, or else from the parity of
            // CurrentPageIdx. PageThumbOpositeDir swaps the two sides.
            if(PageNumber || PageTitle) {
                if(!myParent.PageThumbOpositeDir) {
                    if(myParent.ViewSpreadTwoPage && !myParent.SpreadTwoPage) {
                        if(this.Parent == myParent.CanvasArea1) Justification = 0;
                        else Justification = 2;
                    } else {
                        if(myParent.CurrentPageIdx % 2 == 0) Justification = 0;
                        else Justification = 2;
                    }
                } else {
                    if(myParent.ViewSpreadTwoPage && !myParent.SpreadTwoPage) {
                        if(this.Parent == myParent.CanvasArea1R) Justification = 2;
                        else Justification = 0;
                    } else {
                        if(myParent.CurrentPageIdx % 2 == 0) Justification = 2;
                        else Justification = 0;
                    }
                }
                // When SpreadTwoPage is set, the last character of Name is parsed as a digit to
                // pick the area, so Name must end in a digit here or int.Parse throws.
                if(myParent.PageThumbOpositeDir && myParent.SpreadTwoPage && int.Parse(Name.Substring(Name.Length - 1)) == 1) Justification = 0;
                if(!myParent.PageThumbOpositeDir && myParent.SpreadTwoPage && int.Parse(Name.Substring(Name.Length - 1)) == 2) Justification = 2;
            }

            // A value of 0 leaves the positions unchanged, and empty text has no last character to
            // measure.
            if(Justification == 0 || TextList.Count == 0) return;
            int LastRightIdx = TextList.Count - 1;
            // X座標の差が1以下なら何もしない。
            if(Math.Abs(this.Width - (posList[LastRightIdx].X + listFontSizeEm[LastRightIdx])) <= 1) return;
            // RightX is the right edge of the last character, that is its X plus its em size.
            double RightX = posList[LastRightIdx].X + listFontSizeEm[LastRightIdx];
            double LastRightY = posList[LastRightIdx].Y;
            // This scans backward for the first character with a smaller Y, and the character
            // after it starts the last line. For example, Ys of 0,0,20,20,20 stop at i=1, which
            // gives IdxLastLine=2. If every Y is equal, IdxLastLine stays 0 and the whole text is
            // treated as one line.
            int IdxLastLine = 0;
            for(int i = LastRightIdx - 1; i >= 0; i--) {
                if(posList[i].Y < LastRightY) {
                    IdxLastLine = i + 1;
                    break;
                }
            }
            double vx = 0; // velocityX
            // Value 2 shifts the last line by half the free space and value 1 by all of it. With
            // Width 200 and RightX 120, value 2 moves it by 40 and value 1 by 80. Only characters
            // from IdxLastLine onward are moved, in place in posList.
            if(Justification == 2) vx = this.Width / 2 - RightX / 2;
            else if(Justification == 1) vx = this.Width - RightX;
            if(Justification == 1 || Justification == 2) {
                for(int i = IdxLastLine; i < TextList.Count; i++) posList[i] = new System.Windows.Point(posList[i].X + vx, posList[i].Y);
            } else if(Justification == 3) {
                // A last line of one character has no gaps, and this return also keeps stepX from
                // dividing by zero.
                if(IdxLastLine >= TextList.Count - 1) return;
                double deltaX = this.Width - RightX;
                double stepX = deltaX / (TextList.Count - 1 - IdxLastLine);

                vx = stepX;
                for(int i = IdxLastLine + 1; i < TextList.Count; i++, vx += stepX) posList[i] = new System.Windows.Point(posList[i].X + vx, posList[i].Y);
            }
        }
        /// <summary>
        /// Appends each character of the placeholder prompt as a one-character string. TextList is
        /// not cleared first, so the caller must make sure it is empty.
        /// </summary>
        void SetDummyTextForPageTitle() { // タイトルがない場合のダミーを登録する
            string dummy = "ここに章タイトルを入力して下さい";
            for(int i = 0; i < dummy.Length; i++) TextList.Add(new string(dummy[i], 1));
        }

        /// <summary>
        /// Overload that always writes the number into TextList.
        /// </summary>
        void SetPageNumberText() {
            SetPageNumberText(true);
        }

        /// <summary>
        /// ページ番号を設定を行う
        /// </summary>
        /// <param name="NeedSetToTextList">TextListに設定を行う.VisionTextに内容を反映したい場合は,
        /// このパラメータにfalseを設定して，戻り値の内容を反映すること</param>
        public string SetPageNumberText(bool NeedSetToTextList) {
            // TextList is cleared only when it will be refilled below. With false, the current
            // text and attributes stay as they are and only the returned string is computed.
            if(NeedSetToTextList) TextList.Clear();

            int nowPage = myParent.CurrentPageIdx;
            // On screen in spread view, both canvases show a pair of pages while CurrentPageIdx
            // names only one of them. An odd index steps back one page for the first canvas of the
            // pair (CanvasArea1, or CanvasArea1R in the opposite direction), and an even index
            // steps forward one page for CanvasArea2. The casts require Parent to be a Canvas.
            if(ForPrint == false && myParent.ViewSpreadTwoPage) {
                if(myParent.CurrentPageIdx % 2 == 1) {
                    if(myParent.PageThumbOpositeDir == false && ((System.Windows.Controls.Canvas)Parent).Name == "CanvasArea1") nowPage--;
                    if(myParent.PageThumbOpositeDir == true && ((System.Windows.Controls.Canvas)Parent).Name == "CanvasArea1R") nowPage--;
                } else {
                    if(((System.Windows.Controls.Canvas)Parent).Name == "CanvasArea2") nowPage++;
                }
            }
            string strNum = null;
            // The number is PageNumStart plus the page index minus 2, where the index is nowPage
            // on screen and PrintPageIndex when printing. With PageNumStart 1 and nowPage 3 this
            // gives "2". In the opposite direction with spread pages, the screen index is taken
            // one higher, which gives "3".
            if(myParent.PageThumbOpositeDir == false || myParent.SpreadTwoPage == false)
                strNum = string.Format("{0}", myParent.PageNumStart + (ForPrint == false ? nowPage : myParent.PrintPageIndex) - 2);
            else
                strNum = string.Format("{0}", myParent.PageNumStart + (ForPrint == false ? nowPage + 1 : myParent.PrintPageIndex) - 2);
            // The second number area uses an offset of -1 in normal direction, so it reads one
            // above the first. With PageNumStart 1 and nowPage 3 it shows "3".
            if(Name == "PTEXT_NUMBLE2") {
                if(myParent.PageThumbOpositeDir == false)
                    strNum = string.Format("{0}", myParent.PageNumStart + (ForPrint == false ? nowPage : myParent.PrintPageIndex) - 1);
                else
                    strNum = string.Format("{0}", myParent.PageNumStart + (ForPrint == false ? nowPage : myParent.PrintPageIndex) - 2);
            }
            if(Name == "PTEXT_NUMBLE1" && ForPrint && myParent.PageThumbOpositeDir && myParent.PageInfo4Print.SpreadTwoPage)
                strNum = string.Format("{0}", myParent.PageNumStart + myParent.PrintPageIndex - 1); // 印刷見開き時, 裏扉のTEXT_NUMBLE1が1

            if(NeedSetToTextList) {
                // When the number has two or more digits, the attributes of the first character
                // are copied to position 1 so the second digit is styled like the first. The
                // non-short-circuit & still evaluates strNum.Length, which is safe because strNum
                // is always assigned above.
                if(AttrList.Count >= 1 & strNum.Length > 1) {
                    for(int j = 0; j < AttrList[0].Count; j++) {
                        Attr attrOrg = AttrList[0][j];
                        SetAttribute(attrOrg.attr, attrOrg.value, 1);
                    }
                }
                // Each digit becomes its own TextList entry, as DrawTextVertical expects.
                for(int k = 0; k < strNum.Length; k++) TextList.Add(new string(strNum[k], 1));
            }
            System.Diagnostics.Debug.WriteLine("TextArea::SetPageNumberText>> strNum=[" + strNum + "], Name=[" + Name + "]");

            // Callers that pass false use this string to show the number without changing
            // TextList.
            return strNum;
        }

        private void DrawTextVertical(System.Windows.Media.DrawingContext dc) {
            double w = this.Width, h = this.Height;
            double fSize = 0;
            double fSizeChar = 0;
            double fSizeMax = 0;
            // These typefaces, glyph converters and adjustment metrics live for the whole loop.
            // They are reloaded in the vertical-glyph branch only when the font changes, so
            // consecutive characters in one font reuse them.
            System.Windows.Media.GlyphTypeface glTypeFace = null;
            System.Windows.Media.GlyphTypeface glTypeFaceEng = null;
            System.Windows.Media.GlyphTypeface glTypeFacePrv = null;
            System.Windows.Media.GlyphTypeface glTypeFaceAnk = null;
            System.Windows.Media.GlyphTypeface glTypeFaceLdot = null;
            System.Windows.Media.GlyphTypeface glTypeFaceDbDot = null;
            WaterTrans.TypeLoader.TypefaceInfo typefaceInfo = null;

            WaterTrans.TypeLoader.SingleGlyphConverter sgcVert = null;
            WaterTrans.TypeLoader.SingleGlyphConverter sgcVert2 = null;

            WaterTrans.TypeLoader.SingleAdjustmentMetrics SAMhalf = null;
            WaterTrans.TypeLoader.SingleAdjustmentMetrics SAMpro = null;
            WaterTrans.TypeLoader.SingleAdjustmentMetrics SAMhalf2 = null;
            WaterTrans.TypeLoader.SingleAdjustmentMetrics SAMpro2 = null;

            Uri fontUri = null;
            string dicFontNameEng;
            string oldFontNameEng = null;
            // The grid is drawn first so that the selection and the text paint over it.
            DispGridVert(dc);

            // With a valid layout the selection is drawn now, behind the text. With a stale layout
            // it is drawn after DoLayoutVert, so the highlight uses the new positions.
            if(selectRangeBegin != -1 && InvalidateLayout == false) DrawVertRangeSelectArea(dc);
            if(InvalidateLayout == true) {
                // Layout is redone when there is text and no previous linked area, or when there
                // is text but no positions yet. It is also redone for a linked area with
                // LinkTextStringIndex -1 and its own text, or when the origin or root area holds
                // text past LinkTextStringIndex.
                if((PastTextArea == null && TextList.Count > 0) ||
                                (posList.Count == 0 && TextList.Count > 0) ||
                                (PastTextArea != null && LinkTextStringIndex == -1 && TextList.Count > 0) ||
                                (PastTextArea != null && LinkTextStringIndex != -1 && OriginTextArea != null && OriginTextArea.TextList.Count > LinkTextStringIndex) ||
                                (PastTextArea != null && LinkTextStringIndex != -1 && RootTextArea.TextList.Count > LinkTextStringIndex)
                ) {
                    DoLayoutVert();
                }
                if(selectRangeBegin != -1) DrawVertRangeSelectArea(dc);
                // Clearing the flag means later renders reuse posList until something invalidates
                // the layout again.
                InvalidateLayout = false;
            }

            // The debug lists are rebuilt on every render, with entries appended as characters are
            // drawn below.
            if(myParent.TextDebugMode) {
                list4VertTextDebug.Clear();
                listBaseline4Debug.Clear();
            }
            if(LinkName != null && LinkName != "") DrawLinkFigure(dc);

            // A limittedCount of -1 means no limit. Otherwise only that many characters are drawn,
            // clamped to the length of TextList.
            int drawCnt = limittedCount != -1 ? limittedCount : TextList.Count;
            int lastLineCnt = -1;
            if(drawCnt > TextList.Count) drawCnt = TextList.Count;
            for(int i = 0; i < drawCnt; i++) {
                bool b = listOutline[i];
                bool bold = listBold[i];
                bool Italic = listItalic[i];
                bool underline = listUnderline[i];
                bool mainTextSide = false;
                System.Windows.Media.Brush br = null;
                string fName = listFontName[i]; // 表示用フォント名
                string fNameEng = listFontNameE[i];

                // fSizeMax, the largest font size on the current line, is recomputed only when
                // LineIndexList moves to a new line. Smaller characters are centred against it.
                if(lastLineCnt != LineIndexList[i]) {
                    fSizeMax = GetMaxFontSizeOnThisLine(i, false, true);
                    lastLineCnt = LineIndexList[i];
                }
                // This branch handles horizontal-in-vertical characters, which are drawn upright
                // from listFT at a position measured from the right edge of the control.
                if(listHorzInVert[i]) {
                    System.Windows.Point p = posList[i];
                    double fontSizeEm = listFontSizeEm[i];
                    // 縦中横の場合は英数文字のフォントにして行揃えする。
                    double adjustVal = 0;
                    fontUri = null;
                    // The font URI is looked up first in the English font list and then in the
                    // Japanese one. It only decides whether glTypeFaceEng is loaded.
                    if(myParent.dicFontName2ListKeyE.ContainsKey(listFontNameE[i]) && myParent.fontListEng.ContainsKey(myParent.dicFontName2ListKeyE[listFontNameE[i]]))
                        fontUri = myParent.fontListEng[myParent.dicFontName2ListKeyE[listFontNameE[i]]];
                    else if(myParent.dicFontName2ListKey.ContainsKey(listFontNameE[i]) && myParent.fontListJpn.ContainsKey(myParent.dicFontName2ListKey[listFontNameE[i]]))
                        fontUri = myParent.fontListJpn[myParent.dicFontName2ListKey[listFontNameE[i]]];
                    if(fontUri != null) glTypeFaceEng = myParent.GetGlyphTypeface(listFontNameE[i]);
                    // Latin characters other than half-width katakana take their vertical offset
                    // from the English font, and the rest take it from the Japanese font. Half the
                    // value is then used with its sign reversed.
                    if(myParent.typeSetting.IsLatin(TextList[i][0]) == true && myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, TextList[i][0]) == false)
                        adjustVal = GetAdjustVertPos(listFontNameE[i], true, listFontSizeEm[i], false) / -2.0;
                    else
                        adjustVal = GetAdjustVertPos(listFontName[i], false, listFontSizeEm[i], true) / -2.0;

                    //縦中横時の横位置を計算し，調整する。A;GetFontSizeEm4SpecificPos。横中縦の中は必ず半角文字。            
                    double sizeEm = GetFontSizeEm4SpecificPos(i);
                    // Superscript or subscript sets the vertical reference to the midpoint of the
                    // area size and the character size, then moves it by a percentage scaled by
                    // 72/96. With sizeEm 16, a character of 8 and SuperScriptPos 30, the result is
                    // 12 + 16×0.3×0.75 = 15.6.
                    if(ListSuperScript[i] == true || ListSubScript[i] == true) {
                        fontSizeEm = sizeEm / 2 + listFontSizeEm[i] / 2;
                        if(ListSuperScript[i] == true) fontSizeEm += sizeEm * myParent.SuperScriptPos / 100 / 96 * 72;
                        if(ListSubScript[i] == true) fontSizeEm -= sizeEm * myParent.SubScriptPos / 100 / 96 * 72;
                    }
                    double xpos = 0;
                    double ypos = 0;
                    // Outlined characters are stroked with the outline pen and a transparent fill,
                    // and other characters are drawn as plain text. Both record the drawing origin
                    // in xpos and ypos.
                    if(listOutline[i] == true) {
                        br = new System.Windows.Media.SolidColorBrush(listColor[i]);
                        System.Windows.Media.Geometry gm = listFT[i].BuildGeometry(new Point(xpos = this.Width - p.X - sizeEm + listShift[i], ypos = p.Y - fontSizeEm - adjustVal));
                        dc.DrawGeometry(System.Windows.Media.Brushes.Transparent, new System.Windows.Media.Pen(br, myParent.GetOutlineWidth(listFontSizeEm[i])), gm);
                    } else {
                        dc.DrawText(listFT[i], new Point(xpos = this.Width - p.X - sizeEm + listShift[i], ypos = p.Y - fontSizeEm - adjustVal));
                    }
                    // The drawn origin of a raised or lowered character becomes its cursor
                    // position. When it moves, a new 100 ms timer is created and started to run
                    // CallIVtimeOut3.
                    if(ListSuperScript[i] == true || ListSubScript[i] == true) {
                        System.Windows.Point now = new System.Windows.Point(cursorPosList[i].X, cursorPosList[i].Y);
                        cursorPosList[i] = new System.Windows.Point(xpos, ypos);
                        if((cursorPosList[i].X == now.X && cursorPosList[i].Y == now.Y) == false) {
                            dispatcherTimerIV3 = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                            dispatcherTimerIV3.Interval = new TimeSpan(0, 0, 0, 0, 100);
                            dispatcherTimerIV3.Tick += new EventHandler(CallIVtimeOut3);
                            dispatcherTimerIV3.Start();
                        }
                    }
                    // A 0 baseline keeps listBaseline4Debug at one entry for each character drawn
                    // in this branch.
                    if(myParent.TextDebugMode) listBaseline4Debug.Add(0);
                } else if(listAlphabet[i] && AutoHtoV == true && listForceR270[i] == false) {
                    // 横組文書を右に90度回転させる
                    System.Windows.Point p = posList[i];
                    // Automatically rotated alphabet characters are drawn from listFTv, with the
                    // shift converted to screen units by pointToScreen.
                    double yPos = myParent.pointToScreen(listShift[i]);
                    // This centres the character across the line width. With fSizeMax 20 and a
                    // character size of 12, the offset is 4.
                    double adjustBaseLineX = (fSizeMax - listFontSizeEm[i]) / 2;
                    double adjustVal = 0;
                    fontUri = null;

                    if(myParent.dicFontName2ListKeyE.ContainsKey(listFontNameE[i]) && myParent.fontListEng.ContainsKey(myParent.dicFontName2ListKeyE[listFontNameE[i]]))
                        fontUri = myParent.fontListEng[myParent.dicFontName2ListKeyE[listFontNameE[i]]];
                    else if(myParent.dicFontName2ListKey.ContainsKey(listFontNameE[i]) && myParent.fontListJpn.ContainsKey(myParent.dicFontName2ListKey[listFontNameE[i]]))
                        fontUri = myParent.fontListJpn[myParent.dicFontName2ListKey[listFontNameE[i]]];
                    if(fontUri != null) glTypeFaceEng = myParent.GetGlyphTypeface(listFontNameE[i]);
                    // Half-width katakana takes its offset from the Japanese font and other
                    // characters take it from the English font, halved and negated as in the
                    // branch above.
                    if(myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, TextList[i][0])) adjustVal = GetAdjustVertPos(listFontName[i], false, listFontSizeEm[i], false) / -2.0;
                    else adjustVal = GetAdjustVertPos(listFontNameE[i], true, listFontSizeEm[i], false) / -2.0;
                    if(listOutline[i] == true) {
                        br = new System.Windows.Media.SolidColorBrush(listColor[i]);
                        System.Windows.Media.Geometry gm = listFTv[i].BuildGeometry(new Point(this.Width - p.X - adjustBaseLineX - (listFontSizeEm[i] + widthList[i]) / 2 + yPos, p.Y - widthList[i] - adjustVal));
                        dc.DrawGeometry(System.Windows.Media.Brushes.Transparent, new System.Windows.Media.Pen(br, myParent.GetOutlineWidth(listFontSizeEm[i])), gm);
                    } else {
                        dc.DrawText(listFTv[i], new Point(this.Width - p.X - adjustBaseLineX - (listFontSizeEm[i] + widthList[i]) / 2 + yPos, p.Y - widthList[i] - adjustVal));
                    }
                    // The underline runs down the right edge of the column, at Width minus X,
                    // starting at the character's top (Y minus its width).
                    if(listUnderline[i] == true) { // アンダーライン描画
                        System.Windows.Media.Pen pn = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(listColor[i]), GetUnderlineWidth(fSizeMax));
                        double lX = this.Width - posList[i].X;
                        double lY = posList[i].Y - widthList[i];

                        // If the next character sits lower in the column, the underline runs to
                        // that character's top, found from its width for horizontal alphabet and
                        // from its em size otherwise. If not, the underline is one em long.
                        if(i + 1 < TextList.Count && posList[i].Y < posList[i + 1].Y) {
                            // 次が横組文字列の場合
                            if(listAlphabet[i + 1] && listForceR270[i + 1] == false)
                                dc.DrawLine(pn, new System.Windows.Point(lX, lY), new System.Windows.Point(lX, posList[i + 1].Y - widthList[i + 1]));
                            else
                                dc.DrawLine(pn, new System.Windows.Point(lX, lY), new System.Windows.Point(lX, posList[i + 1].Y - listFontSizeEm[i + 1]));
                        } else {
                            dc.DrawLine(pn, new System.Windows.Point(lX, lY), new System.Windows.Point(lX, lY + listFontSizeEm[i]));
                        }
                    }
                    if(myParent.TextDebugMode) listBaseline4Debug.Add(0);
                } else if(listAlphabet[i]) {     // 欧文・アルファベットの切り出し
                    System.Windows.Point p = posList[i];
                    double shift = listShift[i];
                    shift += listFontSizeEm[i];
                    // p is a copy of the Point struct, so centring it against fSizeMax does not
                    // change posList.
                    p.X += (fSizeMax - listFontSizeEm[i]) / 2;
                    // Despite its name, yPos is the horizontal drawing coordinate, measured from
                    // the right edge plus the converted shift.
                    double yPos = this.Width - p.X - listFontSizeEm[i] + myParent.pointToScreen(listShift[i]);
                    double baseLine = p.Y - listFontSizeEm[i];

                    double adjustVal = 0;
                    fontUri = null;
                    if(myParent.dicFontName2ListKeyE.ContainsKey(listFontNameE[i]) && myParent.fontListEng.ContainsKey(myParent.dicFontName2ListKeyE[listFontNameE[i]]))
                        fontUri = myParent.fontListEng[myParent.dicFontName2ListKeyE[listFontNameE[i]]];
                    else if(myParent.dicFontName2ListKey.ContainsKey(listFontNameE[i]) && myParent.fontListJpn.ContainsKey(myParent.dicFontName2ListKey[listFontNameE[i]]))
                        fontUri = myParent.fontListJpn[myParent.dicFontName2ListKey[listFontNameE[i]]];
                    if(fontUri != null) glTypeFaceEng = myParent.GetGlyphTypeface(listFontNameE[i]);
                    // Unlike the two branches above, the offset here is half the value with its
                    // sign kept.
                    if(myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, TextList[i][0])) adjustVal = GetAdjustVertPos(listFontName[i], false, listFontSizeEm[i], false) / 2;
                    else adjustVal = GetAdjustVertPos(listFontNameE[i], true, listFontSizeEm[i], false) / 2;

                    //縦中横時の横位置を計算し，調整する。A;GetFontSizeEm4SpecificPos。横中縦の中は，必ず半角文字。            
                    double sizeEm = GetFontSizeEm4SpecificPos(i);
                    // The superscript size percentage is written into DefAttr from the parent's
                    // setting the first time it is missing. It then scales sizeEm, so 16 at 75
                    // becomes 12.
                    if(ListSuperScript[i] == true) {
                        if(GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT_SIZE, DefAttr) == null) SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT_SIZE, myParent.SuperScriptSize);
                        double parConst = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SUPERSCRIPT_SIZE, DefAttr); // 85% 75%などの係数
                        sizeEm = sizeEm * parConst / 100;
                    }
                    if(ListSubScript[i] == true) {
                        if(GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT_SIZE, DefAttr) == null) SetDefaultAttr(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT_SIZE, myParent.SubScriptSize);
                        double parConst = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SUBSCRIPT_SIZE, DefAttr); // 85% 75%などの係数
                        sizeEm = sizeEm * parConst / 100;
                    }
                    // The text is rotated -270 degrees about its own drawing origin and then
                    // translated by sizeEm. The two Pop calls below must match these two pushes,
                    // or every later character would be drawn rotated.
                    dc.PushTransform(new System.Windows.Media.RotateTransform(-270, yPos - adjustVal, baseLine)); // 指定された軸の周りを回転する
                    dc.PushTransform(new System.Windows.Media.TranslateTransform(sizeEm, -1 * sizeEm));
                    if(listOutline[i] == true) {
                        br = new System.Windows.Media.SolidColorBrush(listColor[i]);
                        System.Windows.Media.Geometry gm = listFT[i].BuildGeometry(new Point(yPos - adjustVal, baseLine));
                        dc.DrawGeometry(System.Windows.Media.Brushes.Transparent, new System.Windows.Media.Pen(br, myParent.GetOutlineWidth(listFontSizeEm[i])), gm);
                    } else {
                        dc.DrawText(listFT[i], new Point(yPos - adjustVal, baseLine));
                    }
                    dc.Pop();
                    dc.Pop();
                    if(listUnderline[i] == true) { // アンダーライン描画
                        System.Windows.Media.Pen pn = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(listColor[i]), GetUnderlineWidth(fSizeMax));
                        double lX = yPos;
                        double lY = cursorPosList[i].Y;
                        // When there is no next character, the next one is '\r', or the next one
                        // sits higher (a new column), the underline covers this character's own
                        // width, half an em for a space, minus the bracket shift.
                        if(!(TextList.Count > i + 1 && TextList[i + 1][0] != '\r') || posList[i].Y > posList[i + 1].Y) {
                            double gap = TextList[i][0] == ' ' ? listFontSizeEm[i] / 2.0 : widthList[i];
                            dc.DrawLine(pn, new System.Windows.Point(lX, lY), new System.Windows.Point(lX, lY + gap - listBracketShiftEx[i]));
                        } else if(i + 1 < TextList.Count && posList[i].Y < posList[i + 1].Y && listAlphabet[i + 1]) {
                            // 次が横組文字列の場合
                            dc.DrawLine(pn, new System.Windows.Point(lX, lY), new System.Windows.Point(lX, cursorPosList[i + 1].Y));
                        } else {
                            double gap = TextList[i][0] == ' ' ? listFontSizeEm[i] / 2.0 : widthList[i];
                            dc.DrawLine(pn, new System.Windows.Point(lX, lY), new System.Windows.Point(lX, lY + gap));
                        }
                    }

                    // In debug mode the glyph typeface is loaded once from the English font name.
                    // If no font list holds that name, continue skips only the debug record,
                    // because drawing has already happened.
                    if(myParent.TextDebugMode) {
                        if(glTypeFaceDbDot == null) {
                            string n = myParent.dicFontName2ListKeyE[fNameEng];
                            if(myParent.fontListEng.ContainsKey(n)) fontUri = myParent.fontListEng[n];
                            else if(myParent.fontListJpn.ContainsKey(n)) fontUri = myParent.fontListJpn[n];
                            else continue;
                            glTypeFaceDbDot = new System.Windows.Media.GlyphTypeface(fontUri);
                        }
                        // Records the top, bottom, left and right side bearings and the distance
                        // from the baseline to the bottom of the black box for each drawn alphabet
                        // character.
                        ushort gIdx = GetGlyphIndex(glTypeFaceDbDot, TextList[i][0]);
                        List<double> lst = new List<double>();
                        lst.Add(glTypeFaceDbDot.TopSideBearings[gIdx]);
                        lst.Add(glTypeFaceDbDot.BottomSideBearings[gIdx]);
                        lst.Add(glTypeFaceDbDot.LeftSideBearings[gIdx]);
                        lst.Add(glTypeFaceDbDot.RightSideBearings[gIdx]);
                        lst.Add(glTypeFaceDbDot.DistancesFromHorizontalBaselineToBlackBoxBottom[gIdx]);
                        list4VertTextDebug.Add(lst);
                        listBaseline4Debug.Add(glTypeFaceDbDot.Baseline);
                    }
                } else {
                    // For vertical Japanese glyphs, the typeface and converters are reloaded when
                    // nothing is loaded yet or the font name changes. oldFontNameEng holds the
                    // last name loaded here, which is the display font name, not an English one.
                    if(glTypeFace == null || sgcVert2 == null || (oldFontNameEng != null && oldFontNameEng != fName)) {
                        // The font key is tried as it is and then with "#0" appended. The fragment
                        // of the URI selects the face inside a font collection.
                        string dicStr = myParent.dicFontName2ListKey[fName];
                        if(myParent.fontListJpn.ContainsKey(dicStr)) fontUri = myParent.fontListJpn[dicStr];
                        else if(myParent.fontListJpn.ContainsKey(dicStr + "#0")) {
                            try {
                                fontUri = myParent.fontListJpn[dicStr + "#0"];
                            } catch(Exception) {
                                ToolbarBD.SendMessageToServer("MSG: (Error回避) <DrawTextVertical> name=[" + dicStr + "]");
                                continue;
                            }
                        }
                        glTypeFace = myParent.GetGlyphTypeface(fName);
                        // The URI fragment gives the face index, so "#2" becomes 2 and an empty
                        // fragment becomes 0.
                        int addrVal = fontUri.Fragment == "" ? 0 : int.Parse(fontUri.Fragment.Replace("#", ""));
                        // TypefaceInfo and the two vertical glyph converters are built once per
                        // font name and kept in the dictionaries. The adjustment metrics below are
                        // fetched again on each font change.
                        if(dicFontName2TypefaceInfo.ContainsKey(fName)) {
                            typefaceInfo = dicFontName2TypefaceInfo[fName];
                            sgcVert = dicFontName2SGT[fName];
                            sgcVert2 = dicFontName2SGT2[fName];
                        } else {
                            typefaceInfo = new WaterTrans.TypeLoader.TypefaceInfo(glTypeFace.GetFontStream(), addrVal);
                            dicFontName2TypefaceInfo.Add(fName, typefaceInfo);
                            sgcVert = typefaceInfo.GetVerticalGlyphConverter();     // 全角のGlyphIndex変換
                            sgcVert2 = typefaceInfo.GetAdvancedVerticalGlyphConverter();  // 半角のGlyphIndex変換
                            dicFontName2SGT.Add(fName, sgcVert);
                            dicFontName2SGT2.Add(fName, sgcVert2);
                        }
                        SAMhalf = typefaceInfo.GetHalfAdjustmentMetrics(true);
                        SAMpro = typefaceInfo.GetProportionalAdjustmentMetrics(true);
                        SAMhalf2 = typefaceInfo.GetHalfAdjustmentMetrics(false);
                        SAMpro2 = typefaceInfo.GetProportionalAdjustmentMetrics(false);

                        glTypeFaceLdot = null;
                        glTypeFaceAnk = null;
                        glTypeFacePrv = null;
                        oldFontNameEng = fName;
                    }
                    string aChar = TextList[i];
                    char aChar2 = aChar[0];
                    ushort uIdx = 0;
                    // With ConvertToDoubleMute set, characters found in dicHorzToVertChar are
                    // replaced by their mapped character before the glyph lookup.
                    if(myParent.ConvertToDoubleMute && myParent.typeSetting.dicHorzToVertChar.ContainsKey(aChar2)) {
                        aChar2 = myParent.typeSetting.dicHorzToVertChar[aChar2];
                        aChar = aChar2.ToString();
                    }
                    // The glyph index goes through the half-width vertical converter and then the
                    // full-width one. Both run in that order, so the second can act on the output
                    // of the first.
                    uIdx = GetGlyphIndex(glTypeFace, aChar);
                    if(sgcVert2.CanConvert(uIdx)) {
                        uIdx = sgcVert2.Convert(uIdx);
                    }
                    if(sgcVert.CanConvert(uIdx)) {
                        uIdx = sgcVert.Convert(uIdx);
                    }
                    // Glyph 0 means the font has no glyph for the character, and the character is
                    // skipped without drawing.
                    if(uIdx == 0) continue;
                    System.Windows.Media.GlyphTypeface glTemp = glTypeFace;
                    glTemp = myParent.GetGlyphTypeface(oldFontNameEng);
                    fSize = listFontSizeEm[i];
                    System.Windows.Media.Geometry gmet;
                    // Without TextDispTuningV, the outline is built on every render with a hinting
                    // size of fSize/6. With it, the outline is built at fSize once, stored in
                    // listTextGeom and reused.
                    if(myParent.actSettings.TextDispTuningV == false) {
                        gmet = glTemp.GetGlyphOutline(uIdx, fSize, fSize / 6);
                    } else {
                        if(listTextGeom[i] == null) {
                            gmet = glTemp.GetGlyphOutline(uIdx, fSize, fSize);
                        } else {
                            gmet = listTextGeom[i];
                        }
                    }
                    if(myParent.actSettings.TextDispTuningV == true) listTextGeom[i] = gmet;

                    double yPos = myParent.pointToScreen(listShift[i]);
                    // With a font baseline of 0.88 of the em and fSize 20, topPos is 0.12×20 =
                    // 2.4.
                    double topPos = (1 - glTemp.Baseline) * fSize; // ベースラインから文字の上部までの距離を取得
                    // A smaller character is centred across the line. With fSizeMax 24 and fSize
                    // 16, the offset is 4.
                    double adj = (fSizeMax - fSize) / 2; // 行内でセンタリングを行う
                    double adjustVal = GetAdjustVertPos(listFontName[i], false, listFontSizeEm[i], true) / 2;

                    // The transform is set again on each render, including on a cached geometry,
                    // so a change in position still takes effect.
                    gmet.Transform = new System.Windows.Media.TranslateTransform(
                        this.Width - posList[i].X - adj - fSize + yPos,
                        posList[i].Y - topPos + adjustVal);
                    WaterTrans.TypeLoader.PositionInfo positionInfo = new WaterTrans.TypeLoader.PositionInfo();
                    if(SAMpro.HasAdjustment(uIdx)) {
                        positionInfo = SAMpro.GetAdjustment(uIdx);
                    } else if(SAMhalf.HasAdjustment(uIdx))
                        positionInfo = SAMhalf.GetAdjustment(uIdx);
                    br = new System.Windows.Media.SolidColorBrush(listColor[i]);
                    // Outlined characters are stroked with a transparent fill, and the others are
                    // filled in their colour with an invisible zero-width pen.
                    if(b == true) {
                        dc.DrawGeometry(System.Windows.Media.Brushes.Transparent, new System.Windows.Media.Pen(br, myParent.GetOutlineWidth(listFontSizeEm[i])), gmet);
                    } else {
                        dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(listColor[i]), new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 0), gmet);
                    }
                    // The actual font baseline is recorded, unlike the 0 used for the
                    // horizontal-in-vertical and auto-rotated branches.
                    if(myParent.TextDebugMode) listBaseline4Debug.Add(glTemp.Baseline);
                    // The underline normally starts at this character's cursor Y. It starts
                    // instead just after a preceding unrotated alphabet character on the same
                    // line, at that character's Y plus its width (half an em for a space).
                    if(listUnderline[i] == true) { // アンダーライン描画
                        System.Windows.Media.Pen pn = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(listColor[i]), GetUnderlineWidth(fSizeMax));
                        double lX = this.Width - posList[i].X;
                        double lY = posList[i].Y;
                        double lNewY = cursorPosList[i].Y;
                        if(i > 0 && listAlphabet[i - 1] && AutoHtoV == false && listForceR270[i - 1] == false && LineIndexList[i] == LineIndexList[i - 1]) {
                            double gap = TextList[i - 1][0] == ' ' ? listFontSizeEm[i - 1] / 2.0 : widthList[i - 1];
                            lNewY = posList[i - 1].Y + gap;
                        }
                        // 次の文字が別の行にある場合は、lYをposList[i + 1].Y - listFontSizeEm[i + 1]にする
                        if(TextList.Count > i + 1 && TextList[i + 1][0] != '\r' && !listHorzInVert[i + 1] && (listAlphabet[i + 1] == false || (listAlphabet[i + 1] == true && AutoHtoV == false))) {
                            if(lY < posList[i + 1].Y && LineIndexList[i] != LineIndexList[i + 1])
                                lY = posList[i + 1].Y - listFontSizeEm[i + 1];
                        }
                        // The end point depends on what follows. At the end of a line the
                        // underline ends at lY less the bracket shift. Before more vertical text
                        // on the same line it ends at the next character's cursor. Before
                        // unrotated alphabet it ends at that character's Y.
                        if(i + 1 < TextList.Count && (TextList[i + 1][0] == '\r' || LineIndexList[i] != LineIndexList[i + 1]))
                            dc.DrawLine(pn, new System.Windows.Point(lX, lNewY), new System.Windows.Point(lX, lY - listBracketShiftEx[i]));  // 行末処理
                        else if(i + 1 < TextList.Count && !listAlphabet[i + 1] && !listHorzInVert[i + 1] && LineIndexList[i] == LineIndexList[i + 1])  // 同一行上に欧文以外が続く場合
                            dc.DrawLine(pn, new System.Windows.Point(lX, lNewY), new System.Windows.Point(lX, cursorPosList[i + 1].Y));
                        else if(i + 1 < TextList.Count && listAlphabet[i + 1] && AutoHtoV == false && !listHorzInVert[i + 1]) {       // 欧文かの判断（縦で横の文字を連続して入力した場合）
                            dc.DrawLine(pn, new System.Windows.Point(lX, lNewY), new System.Windows.Point(lX, posList[i + 1].Y - listBracketShiftEx[i]));
                        } else {
                            dc.DrawLine(pn, new System.Windows.Point(lX, lNewY), new System.Windows.Point(lX, lY - listBracketShiftEx[i]));
                        }
                    }
                }
            }
            // The overflow mark is drawn last, over the text.
            if(OverflowArea == true && TextList.Count > 0) DrawOverflowMark(dc);
            // The caret is hidden when it lies past the overflow index. Otherwise it is shown only
            // when there is no selection, and its position is updated.
            if(keyInFinish == false) {
                if(OverflowArea && OverflowIndex != -1 && currentPos > OverflowIndex) SetCaretOnOff(false);
                else {
                    if(selectRangeBegin == -1) SetCaretOnOff(true);
                    SetCaretPos(true);
                }
            }
        }

        /// <summary>
        /// The underline thickness is a twentieth of the font size, so a 20 size gives 1.0.
        /// </summary>
        public double GetUnderlineWidth(double fontSize) {
            return fontSize / 20.0;
        }

        /// <summary>
        /// Returns 0, which callers treat as a missing glyph, for a null typeface or a character
        /// the font does not map. A single char cannot carry a surrogate pair.
        /// </summary>
        private ushort GetGlyphIndex(System.Windows.Media.GlyphTypeface gtf, char c) {
            int i = (int)((uint)c);
            if(gtf == null) return 0;
            if(gtf.CharacterToGlyphMap.ContainsKey(i)) return gtf.CharacterToGlyphMap[i];
            else return 0;
        }
        /// <summary>
        /// A surrogate pair in the first two chars is joined into one code point. This overload
        /// needs a non-empty string and a non-null typeface, since it checks neither.
        /// </summary>
        private ushort GetGlyphIndex(System.Windows.Media.GlyphTypeface gtf, string s) {
            int i = 0;
            if(!char.IsSurrogate(s[0])) i = s[0];
            else i = char.ConvertToUtf32(s[0], s[1]);
            if(gtf.CharacterToGlyphMap.ContainsKey(i)) return gtf.CharacterToGlyphMap[i];
            else return 0;
        }
        
        /// <summary>
        /// Returns the value of the first entry of the given type cast to bool, or null when the
        /// list is null or has no such entry. The cast throws if that value is not a bool.
        /// </summary>
        public static bool? GetBooleanAttr(TEXTATTR type, List<Attr> attrs) {
            bool? res = null;
            if(attrs == null) return res;
            for(int i = 0; i < attrs.Count; i++) {
                Attr attr = attrs[i];
                if(attr.attr == type) {
                    res = (bool)attr.value;
                    break;
                }
            }
            return res;
        }
        /// <summary>
        /// A position at or past the end of AttrList counts as having no attribute.
        /// </summary>
        public bool IsExistAttr(TEXTATTR type, int pos) {
            if(AttrList.Count <= pos) return false;
            List<Attr> attrs = AttrList[pos];
            return IsExistAttr(type, attrs);
        }
        public bool IsExistAttr(TEXTATTR type, List<Attr> attrs) {
            if(attrs == null) return false;
            for(int i = 0; i < attrs.Count; i++) {
                Attr attr = attrs[i];
                if(attr.attr == type) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first matching value as it is stored, or null when the list is null or has
        /// no match. Callers such as DoJustifiationHorz check for null before casting.
        /// </summary>
        public static object GetObjectAttr(TEXTATTR type, List<Attr> attrs) {
            object res = null;
            if(attrs == null) return res;
            for(int i = 0; i < attrs.Count; i++) {
                Attr attr = attrs[i];
                if(attr.attr == type) {
                    res = attr.value;
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// A pos of -1 writes at the caret and then advances it. A '\n' that directly follows a
        /// final '\r' is dropped, so CR LF is stored as one '\r'.
        /// </summary>
        public void setText(string str, int pos) {
            bool forAdd = false;
            if(pos == -1) {
                if(TextList.Count > 0 && TextList[TextList.Count - 1][0] == '\r' && str[0] == '\n') return;
                pos = currentPos;
                forAdd = true;
            }
            // A half-width space at the start of a line becomes a full-width space. The start of a
            // line is position 0, after '\r', or a cursor X of 0 in one direction (Dir false) or Y
            // of 0 in the other (Dir true).
            if(str == " " &&
                                    (pos == 0 || (pos > 0 &&
                                    (TextList[pos - 1] == "\r" ||
                                    (Dir == false && cursorPosList.Count > pos && cursorPosList[pos].X == 0) ||
                                    (Dir == true && cursorPosList.Count > pos && cursorPosList[pos].Y == 0)))
                                )
                        ) {
                str = "　";
            }
            // A position inside the list overwrites that entry, and only a position at or past the
            // end appends.
            if(pos < TextList.Count) {
                TextList[pos] = str;
            } else TextList.Add(str);
            if(PageTitle == true && TextList.Count > 0) DummyTextDraw = false;
            myParent.ApplyPresetKeyInText(this, pos);
            if(forAdd) currentPos++;
            // StopUpdateTextArray2String lets a batch of edits skip rebuilding Text and the
            // tooltip after each character.
            if(!StopUpdateTextArray2String) {
                TextListToStringText();
                UpdateToolTip();
            }
        }

        /// <summary>
        /// Rebuilds Text by joining the TextList entries in order.
        /// </summary>
        public void TextListToStringText() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for(int i = 0; i < TextList.Count; i++) sb.Append(TextList[i]);
            Text = sb.ToString();
        }

        /// <summary>
        /// Splits Text into text elements, so surrogate pairs and combining sequences stay as
        /// single entries, and a null Text becomes empty. When printing and not a page number area,
        /// TextList is not cleared and the elements are appended to what it already holds.
        /// </summary>
        public void setTextList() {
            if(Text == null) Text = "";
            System.Globalization.StringInfo str = new System.Globalization.StringInfo(Text);
            if(ForPrint == false) TextList.Clear();
            if(ForPrint == true && PageNumber == true) TextList.Clear();
            for(int i = 0; i < str.LengthInTextElements; i++) TextList.Add(str.SubstringByTextElements(i, 1));
        }
    }
}
