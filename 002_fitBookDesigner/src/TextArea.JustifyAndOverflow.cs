/*
 * Lays out and distributes text inside a TextArea and carries overflowing text into linked areas.
 * The justify helpers, DoJustifySamePitch for horizontal text and DoJustifySamePitchVert for
 * vertical text, start from character positions already in posList, cursorPosList and
 * LineIndexList and rewrite them in place. The font and bearing helpers feed glyph metrics into
 * that layout. LocateToVertAlignment then moves the finished block inside the frame. When text
 * does not fit, ShiftTextDataToNextParagraph passes the rest to the area named by LinkName and
 * rewires the RootTextArea, PastTextArea and NextTextArea chain, and short DispatcherTimers defer
 * redraws, focus resets and warning dialogs to a later dispatcher tick.
 */
using C1.WPF;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO.Packaging;
using System.Linq.Expressions;
using System.Drawing;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows.Media.Effects;
using System;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Documents.Serialization;

namespace fit.BookDesigner
{
    public partial class TextArea : Control, System.Windows.IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        /// <summary>
        /// Returns 1 or 0 for a page title or page number, using the page direction, the parity of
        /// CurrentPageIdx, the spread mode and which canvas holds this area. The checks run in
        /// sequence, so when several match, the last one decides. In SpreadTwoPage mode the last
        /// character of Name is parsed as an integer, so Name must end in a digit there.
        /// </summary>
        private int GetJustFittedJustifyForPageTitleOrNumber()
        {
            int setJustify = 0;
            // With normal page direction, an odd page index gives 1; with the opposite direction,
            // an even index does.
            if (!myParent.PageThumbOpositeDir && (PageNumber || PageTitle) && myParent.CurrentPageIdx % 2 == 1)
                setJustify = 1;
            if (myParent.PageThumbOpositeDir && (PageNumber || PageTitle) && myParent.CurrentPageIdx % 2 == 0)
                setJustify = 1;
            // In a two-page spread, the digit at the end of Name identifies the page half and
            // overrides the parity result.
            if (myParent.PageThumbOpositeDir && (PageNumber || PageTitle) && myParent.SpreadTwoPage && int.Parse(this.Name.Substring(this.Name.Length - 1)) == 1)
                setJustify = 0;
            if (!myParent.PageThumbOpositeDir && (PageNumber || PageTitle) && myParent.SpreadTwoPage && int.Parse(this.Name.Substring(this.Name.Length - 1)) == 2)
                setJustify = 1;
            // When two pages are shown but are not a real spread, the parent canvas decides which
            // side of the view this area sits on.
            if (!myParent.PageThumbOpositeDir && myParent.ViewSpreadTwoPage && !myParent.SpreadTwoPage && (PageNumber || PageTitle) && this.Parent == myParent.CanvasArea1)
                setJustify = 0;
            if (!myParent.PageThumbOpositeDir && myParent.ViewSpreadTwoPage && !myParent.SpreadTwoPage && (PageNumber || PageTitle) && this.Parent == myParent.CanvasArea2)
                setJustify = 1;
            if (myParent.PageThumbOpositeDir && myParent.ViewSpreadTwoPage && !myParent.SpreadTwoPage && (PageNumber || PageTitle) && this.Parent == myParent.CanvasArea1R)
                setJustify = 1;
            if (myParent.PageThumbOpositeDir && myParent.ViewSpreadTwoPage && !myParent.SpreadTwoPage && (PageNumber || PageTitle) && this.Parent == myParent.CanvasArea2)
                setJustify = 0;
            return setJustify;
        }

        /// <summary>
        /// Reads the left and right side bearings of the first character of TextList[charIndex]
        /// from a cached GlyphTypeface. The typeface caches must already be filled for that font
        /// index, which GetFontTypefaceInfoAndFontIndex does.
        /// </summary>
        private void GetBearingLeftAndRight(bool IsJapanFont, int fontIdx, int charIndex, string strFontNameE, ref double LeftBearing, ref double RightBearing)
        {
            int index = charIndex;
            ushort glyphNumber = 0;
            if (IsJapanFont)
            {
                glyphNumber = GetGlyphIndex(myParent.FontName2TypefaceList[fontIdx], TextList[index][0]);
                LeftBearing = myParent.FontName2TypefaceList[fontIdx].LeftSideBearings[glyphNumber];
                RightBearing = myParent.FontName2TypefaceList[fontIdx].RightSideBearings[glyphNumber];
            }
            else //英字
            {
                // For Latin text the fontIdx passed in is ignored and looked up again from the
                // English font name.
                fontIdx = myParent.GetFontListIndexFromNameE(strFontNameE);
                glyphNumber = GetGlyphIndex(myParent.FontName2TypefaceListE[fontIdx], TextList[index][0]);
                LeftBearing = myParent.FontName2TypefaceListE[fontIdx].LeftSideBearings[glyphNumber];
                RightBearing = myParent.FontName2TypefaceListE[fontIdx].RightSideBearings[glyphNumber];
            }
        }

        /// <summary>
        /// Picks the font for one character and returns its index in the Japanese or English font
        /// list, reporting through IsJapanFont which list was used. The first time an index is
        /// seen, it also fills the proportional flag and GlyphTypeface caches.
        /// </summary>
        private int GetFontTypefaceInfoAndFontIndex(TypeSetting ts, string strFontName, string strFontNameE, int charIndex, ref bool IsJapanFont)
        {
            int fontIdx = myParent.GetFontListIndexFromNameJ(strFontName);
            int index = charIndex;

            IsJapanFont = true;
            // The English font is used only when the character is Latin, the English font exists
            // (index not -1), and the character is not half-width katakana; otherwise the Japanese
            // index stays, which may be -1.
            if (ts.IsLatin(TextList[index][0]) && myParent.GetFontListIndexFromNameE(strFontNameE) != -1 &&
                !myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, TextList[index][0]))
            {
                fontIdx = myParent.GetFontListIndexFromNameE(strFontNameE);
                IsJapanFont = false;
            }
            // A null entry in ProportionalFlagsJ/E means not yet measured, so each font is
            // measured and its typeface stored once, on first use.
            if (IsJapanFont && fontIdx >= 0 && myParent.ProportionalFlagsJ.Count > fontIdx && myParent.ProportionalFlagsJ[fontIdx].HasValue == false)
            {
                GlyphTypeface gt = null;
                myParent.ProportionalFlagsJ[fontIdx] = IsProportionalFont(strFontName, false, ref gt);
                myParent.FontName2TypefaceList[fontIdx] = gt;
            }
            if (!IsJapanFont && fontIdx >= 0 && myParent.ProportionalFlagsE.Count > fontIdx && myParent.ProportionalFlagsE[fontIdx].HasValue == false)
            {
                GlyphTypeface gt = null;
                myParent.ProportionalFlagsE[fontIdx] = IsProportionalFont(strFontNameE, true, ref gt);
                myParent.FontName2TypefaceListE[fontIdx] = gt;
            }
            return fontIdx;
        }

        /// <summary>
        /// Keeps a line break from splitting a run of numeric-related or half-width alphabetic
        /// characters. If the break character and the one after it belong to the same run, endIndex
        /// is moved back to the character just before the run and the method returns true. It
        /// returns false and leaves endIndex as it was when no move is needed or possible.
        /// </summary>
        private bool CheckNoDevideStrings(ref int endIndex, int startIndex)
        {
            TypeSetting ts = myParent.typeSetting;
            // An endIndex outside listTypes means there is nothing to check.
            if (listTypes.Count <= endIndex || endIndex < 0)
                return false;
            int j;
            // Numeric-related types are checked first; the alphabet rule applies only to
            // characters that are not numeric-related.
            if (!ts.IsExistCharType(TypeSetting.CharTypes.IsNumRelations, listTypes[endIndex]))
            {
                if (ts.IsExistCharType(TypeSetting.CharTypes.IsAlphabetH, listTypes[endIndex]))
                {
                    // A run that ends the text, or whose next character is of another type, ends
                    // at endIndex anyway, so breaking there splits nothing.
                    if (!(endIndex + 1 < TextList.Count))
                        return false;
                    else if (endIndex + 1 < TextList.Count && !ts.IsExistCharType(TypeSetting.CharTypes.IsAlphabetH, listTypes[endIndex + 1]))
                        return false;
                    else
                    {
                        // Walks back while the run continues. Example: alphabet at indexes 7 to
                        // 11, endIndex 10: the loop stops at i 6 with j 4, so the new endIndex is
                        // 6.
                        j = 1;
                        for (int i = endIndex - j; i >= 0; j++, i--)
                            if (!ts.IsExistCharType(TypeSetting.CharTypes.IsAlphabetH, listTypes[i]))
                                break;
                        // If the run reaches back to startIndex or past the start of the text,
                        // moving the break would leave an empty line, so the break stays put.
                        if (!(endIndex - j > startIndex))
                            return false;
                        endIndex = endIndex - j;
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (!(endIndex + 1 < TextList.Count))
                return false;
            else if (endIndex + 1 < TextList.Count && !ts.IsExistCharType(TypeSetting.CharTypes.IsNumRelations, listTypes[endIndex + 1]))
                return false;
            else
            {
                j = 1;
                for (int i = endIndex - j; i >= 0; j++, i--)
                    if (!ts.IsExistCharType(TypeSetting.CharTypes.IsNumRelations, listTypes[i]))
                        break;
                if (!(endIndex - j > startIndex))
                    return false;
                endIndex = endIndex - j;
                return true;
            }
        }

        /// <summary>
        /// Moves every laid-out character down inside the frame according to TEXTATTR_JUSTIFY_V: 0
        /// or a missing attribute leaves the text alone, 1 centres it, and any other value aligns
        /// it to the bottom.
        /// </summary>
        private void LocateToVertAlignment()
        {
            int setVertAlignment = 0;
            if (GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY_V, DefAttr) != null)
                setVertAlignment = (Int32)GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY_V, DefAttr);
            if (setVertAlignment == 0)
                return;
            double yEnd = 0;
            for (int i = 0; i < TextList.Count; i++)
            {
                // The bottom of the text is the largest baseline Y plus that character's em size,
                // over all characters.
                double yPos = posList[i].Y + listFontSizeEm[i];
                if (yEnd < yPos)
                    yEnd = yPos;
            }
            double VertLocate = 0;
            // Example: Height 100 and yEnd 60 give a shift of 20 when centred and 40 when aligned
            // to the bottom.
            if (setVertAlignment == 1)
                VertLocate = (Height - yEnd) / 2;
            else
                VertLocate = Height - yEnd;
            for (int i = 0; i < TextList.Count; i++)
            {
                posList[i] = new Point(posList[i].X, posList[i].Y + VertLocate);
                cursorPosList[i] = new Point(cursorPosList[i].X, cursorPosList[i].Y + VertLocate);
            }
            // cursorPosList holds one more entry than TextList, the caret slot after the last
            // character, and it must move with the text.
            cursorPosList[TextList.Count] = new Point(cursorPosList[TextList.Count].X, cursorPosList[TextList.Count].Y + VertLocate);
        }

        /// <summary>
        /// Justifies vertical text from StartIndex to EndIndex so that each column fills
        /// RealFrameSize, spreading the spare length evenly over the gaps between characters.
        /// Columns come from the X positions already in posList. Horizontal-in-vertical groups keep
        /// their own offsets, and only their marked characters take up vertical space.
        /// </summary>
        private void DoJustifySamePitchVert(int StartIndex, int EndIndex, double RemainWidth, int ParaLineCount, double RealFrameSize, double StPos, int paraCounter)
        {
            int partCount = 0;
            int lowIdx = StartIndex;
            int tmpLineIdx = -1;

            List<bool> listPartCountUp = new List<bool>();
            List<double> listXpos = new List<double>();
            List<Point> listHorzInVertPos = new List<Point>();
            List<int> listLineIdx = new List<int>();

            double startXpos, partPitch, yPos; Point pt;

            pt = posList[StartIndex];
            startXpos = pt.X;
            listXpos.Add(startXpos);
            tmpLineIdx = 0;
            // The first pass records the X of each column, the original position of
            // horizontal-in-vertical characters and their old line indices, because the second
            // pass overwrites posList and LineIndexList.
            for (int m = StartIndex, m2 = 0; m <= EndIndex; m++, m2++)
            {
                bool add = false;
                add = true;
                partCount++;
                listPartCountUp.Add(add);
                double tmpstartXpos = startXpos;
                pt = posList[m];
                // A new column is recorded only when X changes and the line index moves forward,
                // so a repeated X on a later line is not counted twice.
                if (tmpstartXpos != pt.X && tmpLineIdx < LineIndexList[m])
                {
                    listXpos.Add(startXpos = posList[m].X);
                    tmpLineIdx = LineIndexList[m];
                }

                listHorzInVertPos.Add(new Point());
                if (listHorzInVert[m])
                    listHorzInVertPos[m2] = new Point(posList[m].X, posList[m].Y);

                listLineIdx.Add(LineIndexList[m]);
            }

            // Example: 12 characters over 2 lines give 11 gaps and a first pitch of (RemainWidth
            // plus the first em) / 11; each column then recomputes its own pitch.
            partCount -= ParaLineCount - 1;
            partPitch = (RemainWidth + listFontSizeEm[StartIndex]) / partCount;

            yPos = StPos;
            for (int m = StartIndex, n = 0, n2 = 0; m <= EndIndex; m++, n2++)
            {
                posList[m] = new Point(listXpos[n], yPos + listFontSizeEm[m]);
                if (listAlphabet[m] && (!AutoHtoV || listForceR270[m]) && !listHorzInVert[m])
                    posList[m] = new Point(listXpos[n], yPos + listFontSizeEm[m] / 2);
                cursorPosList[m] = new Point(listXpos[n], yPos);

                LineIndexList[m] = n;

                // A column closes when the next step would pass the frame and another recorded
                // column X is still available, or at the last character of the range.
                if ((m + 1 < EndIndex && yPos + partPitch + listFontSizeEm[m] > RealFrameSize && listXpos.Count > n + 1) || (m == EndIndex))
                {
                    double yPosTmp = 0;

                    // Mode 4 with a known left bearing trims the first character's leading bearing
                    // and the last character's trailing bearing (when ExistMojiTsumeList is set),
                    // so the column fits glyph edges instead of em boxes.
                    if (LBearingList[lowIdx] != -1 && ParaJustifyList[paraCounter] == 4)
                    {
                        yPosTmp = listFontSizeEm[lowIdx] - LBearingList[lowIdx];
                        for (int m2 = lowIdx + 1; m2 <= m - 1; m2++)
                            if ((listHorzInVert[m2] && IsHorzInVertExPos(m2)) || !listHorzInVert[m2])
                                yPosTmp += GetCharHeightForVert(m2, paraCounter, false);
                        if (ExistMojiTsumeList[m])
                            yPosTmp += listFontSizeEm[m] - RBearingList[m];
                        else
                            yPosTmp += GetCharHeightForVert(m, paraCounter, false);
                    }
                    else
                    {
                        for (int m2 = lowIdx; m2 <= m; m2++)
                            if ((listHorzInVert[m2] && IsHorzInVertExPos(m2)) || !listHorzInVert[m2])
                                yPosTmp += GetCharHeightForVert(m2, paraCounter, false);
                    }

                    yPos = StPos;
                    // The gap count is the number of characters in the column minus one, less the
                    // horizontal-in-vertical characters that share a slot with a marked one.
                    int maxSetIdx = m - lowIdx;
                    for (int m2 = lowIdx; m2 <= m; m2++)
                        if (listHorzInVert[m2] && !IsHorzInVertExPos(m2))
                            maxSetIdx--;
                    // The pitch is recomputed per column: frame size minus the summed character
                    // heights, divided by the gaps.
                    partPitch = (RealFrameSize - yPosTmp) / maxSetIdx;

                    //段落最初のカーソルが行揃えされた先頭の行にくるように調整
                    if (LBearingList[lowIdx] != -1 && ParaJustifyList[paraCounter] == 4)
                        yPos -= LBearingList[lowIdx];

                    for (int m2 = lowIdx, m3 = 0; m2 <= m; m2++, m3++)
                    {
                        if (listHorzInVert[m2])
                        {
                            // A horizontal-in-vertical character that has moved to another column
                            // keeps its X offset, shifted by the difference between the old and
                            // new column X.
                            if (listLineIdx[m2 - StartIndex] - listLineIdx[0] != n && n > 0)
                                posList[m2] = new Point(listHorzInVertPos[m2 - StartIndex].X - listXpos[n - 1] + listXpos[n], yPos + listFontSizeEm[m2]);
                            else
                                posList[m2] = new Point(listHorzInVertPos[m2 - StartIndex].X, yPos + listFontSizeEm[m2]);
                        }
                        else
                            posList[m2] = new Point(listXpos[n], yPos + listFontSizeEm[m2]);
                        // Rotated Latin letters are placed at the slot top; upright ones
                        // (AutoHtoV) are offset down by their width.
                        if (listAlphabet[m2] && (!AutoHtoV || listForceR270[m2]) && !listHorzInVert[m2])
                            posList[m2] = new Point(listXpos[n], yPos);
                        else if (listAlphabet[m2] && AutoHtoV)
                            posList[m2] = new Point(listXpos[n], yPos + this.widthList[m2]);
                        // The cursor Y is clamped to 0 because the bearing adjustment can move the
                        // first slot above the frame.
                        cursorPosList[m2] = new Point(listXpos[n], yPos < 0 ? 0 : yPos);

                        if (listHorzInVert[m2])
                            cursorPosList[m2] = new Point(posList[m2].X, posList[m2].Y - listFontSizeEm[m2]);

                        LineIndexList[m2] = n;

                        // Only characters that occupy a slot move yPos on; the other members of a
                        // horizontal-in-vertical group stay at the same height.
                        if ((listHorzInVert[m2] && IsHorzInVertExPos(m2)) || !listHorzInVert[m2])
                        {
                            yPos += partPitch;
                            yPos += GetCharHeightForVert(m2, paraCounter, false);
                        }
                    }

                    n++;
                    lowIdx = m + 1;
                    yPos = StPos;
                }
                else
                {
                    // While a column is still open, characters are placed using the provisional
                    // pitch; the column is laid out again when it closes.
                    if (listPartCountUp[n2])
                        yPos += partPitch;
                    double z = GetCharHeightForVert(m, paraCounter, false);
                    yPos += z;
                }
            }
        }

        /// <summary>
        /// Returns true when index is in listHorzInVertExIndex, which marks the
        /// horizontal-in-vertical characters that take a vertical slot.
        /// </summary>
        private bool IsHorzInVertExPos(int index)
        {
            bool result = false;
            for (int i = 0; i < listHorzInVertExIndex.Count; i++)
                if (listHorzInVertExIndex[i] == index)
                    result = true;
            return result;
        }

        /// <summary>
        /// Returns the vertical advance of one character. Horizontal-in-vertical and upright Latin
        /// characters use their em size, and rotated Latin uses its width. With a known bearing,
        /// ForCalc false plus mode 4 gives the em size, otherwise the width. All other characters
        /// use the em size.
        /// </summary>
        private double GetCharHeightForVert(int index, int paraCounter, bool ForCalc)
        {
            double result = 0;
            if (listAlphabet[index] && listHorzInVert[index])
                result = listFontSizeEm[index];
            else if (listAlphabet[index] && AutoHtoV && !listForceR270[index])
                result = listFontSizeEm[index];
            else if (listAlphabet[index])
                result = widthList[index];
            else if (LBearingList[index] != -1)
            {
                if (!ForCalc && ParaJustifyList[paraCounter] == 4)
                    result = listFontSizeEm[index];
                else
                    result = widthList[index];
            }
            else
                result = listFontSizeEm[index];

            return result;
        }

        /// <summary>
        /// Justifies horizontal text from StartIndex to EndIndex. The per-gap pitch comes from
        /// RemainWidth; each line is broken where it would pass RealFrameSize and handed to
        /// PaddingSpaceToOneLine to fill out. Line Y values are taken from the existing posList.
        /// </summary>
        private void DoJustifySamePitch(int StartIndex, int EndIndex, double RemainWidth, int ParaLineCount, double RealFrameSize, double StPos)
        {
            double partCount = 0;
            int lowIdx = StartIndex;

            List<bool> listPartCountUp = new List<bool>();
            List<double> listYpos = new List<double>();

            List<double> listLineFeedDiv = new List<double>();

            double startYpos, partPitch, xPos;

            Point pt = posList[StartIndex];
            startYpos = pt.Y;
            listYpos.Add(startYpos);

            bool fixChange = false;
            // Every character except the last adds one gap. A new line Y is recorded whenever Y
            // differs from the previous character's.
            for (int m = StartIndex, m2 = 0; m <= EndIndex; m++, m2++)
            {
                bool add = false;
                listLineFeedDiv.Add(1);

                if (m < EndIndex)
                {
                    add = true;

                    // Wide alphanumerics add one gap like any other character, but they also set
                    // fixChange, which stops layout once ParaLineCount lines are done.
                    if (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[m]))
                    {
                        partCount += 1;
                        fixChange = true;
                    }
                    else
                        partCount++;
                }

                listPartCountUp.Add(add);

                double tmpstartYpos = startYpos;
                pt = posList[m];
                if (tmpstartYpos != pt.Y)
                    listYpos.Add(startYpos = posList[m].Y);
            }

            // Example: 10 characters on 2 lines give 9 gaps minus 1, so 8, and a pitch of
            // RemainWidth / 8.
            partCount -= ParaLineCount - 1;
            partPitch = RemainWidth / partCount;

            xPos = StPos;
            for (int m = StartIndex, n = 0, n2 = 0; m <= EndIndex; m++, n2++)
            {
                // Each character advances by the smaller of its width and its em size, so wide
                // glyphs never push past one em.
                double tmpWidth = widthList[m];
                if (listFontSizeEm[m] < tmpWidth)
                    tmpWidth = listFontSizeEm[m];
                posList[m] = cursorPosList[m] = new Point(xPos, listYpos[n]);
                // When the next character would pass the frame, the current line from lowIdx to m
                // is finished by padding its leftover space.
                if (m + 1 < EndIndex && xPos + partPitch + tmpWidth > RealFrameSize)
                {
                    PaddingSpaceToOneLine(lowIdx, m, RealFrameSize - xPos - tmpWidth, ToolbarBD.JustifyOneLine.JUSTIFIED, RealFrameSize);

                    for (int m2 = lowIdx; m2 <= m; m2++)
                        LineIndexList[m2] = n;

                    n++;
                    lowIdx = m + 1;
                    xPos = StPos;
                    // With wide alphanumerics present, layout stops after ParaLineCount lines
                    // instead of making extra lines.
                    if (fixChange && !(n < ParaLineCount))
                        break;
                }
                else if (listPartCountUp[n2])
                    xPos += partPitch + tmpWidth;
                else
                    xPos += tmpWidth;
            }
            // The last line is padded as well; LineIndexList is not assigned for it in this
            // method.
            if (xPos > 0)
                PaddingSpaceToOneLine(lowIdx, EndIndex, RealFrameSize - xPos, ToolbarBD.JustifyOneLine.JUSTIFIED, RealFrameSize);
        }

        /// <summary>
        /// Runs when a one-line fit fails. Each call first reduces the start and end indents by 1
        /// each, down to 0, and returns so the layout can be retried. Only when both indents are 0
        /// does it raise the font reduction ratio. The original indents are saved on the first call
        /// only.
        /// </summary>
        private void DoAdjustForOneLine()
        {
            double tmpIndent1 = (double)GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr);
            double tmpIndent2 = (double)GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_EX, DefAttr);

            // The indents are captured only on the first adjustment, so later calls cannot
            // overwrite them with already-reduced values.
            if (DoAdjustOneLineAtFirst == false)
            {
                DoAdjustOneLineAtFirst = true;
                OrgIndent1BeforeAdjOneLine = tmpIndent1;
                OrgIndent2BeforeAdjOneLine = tmpIndent2;
            }

            DoAdjustOneLineIsRunning = true;
            bool indentFixed = false;
            // An indent of 1 or less drops straight to 0.
            if (tmpIndent1 != 0)
            {
                if (tmpIndent1 > 1)
                    tmpIndent1 -= 1;
                else
                    tmpIndent1 = 0;
                SetDefaultAttr(TEXTATTR.TEXTATTR_INDENT_ST, tmpIndent1);
                indentFixed = true;
            }
            if (tmpIndent2 != 0)
            {
                if (tmpIndent2 > 1)
                    tmpIndent2 -= 1;
                else
                    tmpIndent2 = 0;
                SetDefaultAttr(TEXTATTR.TEXTATTR_INDENT_EX, tmpIndent2);
                indentFixed = true;
            }
            // When an indent changed, the font size is left alone on this pass.
            if (indentFixed)
                return;

            // Each call that reaches this point shrinks the font by one more step.
            FontSmallRatio4AdjOneLine += 1;
            DoAdjustFontSizeAtFirst = true;

            // The warning is scheduled only once per area, one second later through a timer, so
            // the dialog does not interrupt the layout pass that is running.
            if (!SizeAdjustErrDisplayed)
            {
                SizeAdjustErrDisplayed = true;
                dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                dispatcherTimer.Tick += new EventHandler(DispAdjOneLineWaringMsg);
                dispatcherTimer.Start();
            }
        }

        /// <summary>
        /// Tick handler for the one-second timer; it stops the timer first so the fit warning is
        /// shown only once.
        /// </summary>
        private void DispAdjOneLineWaringMsg(object sender, EventArgs e)
        {
            dispatcherTimer.Stop();
            MessageBox2.ShowOK("エリア内に入りきらないため文字サイズを調整します。", "テキストＢＯＸ", "確認(_O)", System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Handler for the 100 ms timer started after focus moves to a linked area. It clears the
        /// timer so a new one can be created, forces a new layout and redraw, and clears
        /// AlreadyFocusLink on the root so overflow can move focus again.
        /// </summary>
        private void CallIVtimeOut(object sender, EventArgs e)
        {
            if (dispatcherTimerIV != null)
            {
                dispatcherTimerIV.Stop();
                dispatcherTimerIV = null;
            }
            InvalidateLayout = true;
            this.InvalidateVisual();
            if (RootTextArea != null)
                RootTextArea.AlreadyFocusLink = false;
        }

        /// <summary>
        /// One-shot timer handler that only redraws this area.
        /// </summary>
        private void CallIVtimeOut3(object sender, EventArgs e)
        {
            if (dispatcherTimerIV3 != null)
            {
                dispatcherTimerIV3.Stop();
                dispatcherTimerIV3 = null;
            }
            this.InvalidateVisual();
        }

        /// <summary>
        /// One-shot handler that walks the linked chain after the origin area, or after the root
        /// when there is no origin, and forces a new layout of each area that does not hold
        /// overflow text (LinkTextStringIndex -1).
        /// </summary>
        private void CallIV2timeOut(object sender, EventArgs e)
        {
            if (dispatcherTimerIV2 != null)
            {
                dispatcherTimerIV2.Stop();
                dispatcherTimerIV2 = null;
            }

            for (TextArea ta = (OriginTextArea != null) ? OriginTextArea.NextTextArea : RootTextArea.NextTextArea; ta != null; ta = ta.NextTextArea)
            {
                if (ta.LinkTextStringIndex == -1)
                {
                    ta.InvalidateLayout = true;
                    ta.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Shows the overflow dialog at most once until ResetErrorStatus clears overflowErrDisp; it
        /// does nothing unless an overflow error has been set.
        /// </summary>
        public void DispErrMsgIfErrorOccured()
        {
            if (!errorOccured)
                return;
            if (!overflowErrDisp)
            {
                // The number of characters over the limit is TextList.Count minus limittedCount.
                string msg = string.Format("流し込みするテキストの量が越えました。({0}文字が越えています。)", (TextList.Count - limittedCount));
                MessageBox2.ShowOK(msg, "テキストエリア", "確認(_O)");
            }
            overflowErrDisp = true;
        }

        public void ResetErrorStatus()
        {
            overflowErrDisp = false;
        }

        /// <summary>
        /// Handles text that no longer fits from currentIndex on. With no LinkName, the area and
        /// every earlier area in its chain is marked as overflowing. Otherwise the linked area
        /// becomes the next area in the chain and starts showing the shared text from currentIndex.
        /// Chain pointers, focus and the selection are adjusted to match.
        /// </summary>
        private void ShiftTextDataToNextParagraph(int currentIndex, bool ForReturnKey)
        {
            // With nowhere to send the text, the overflow flag goes back along the PastTextArea
            // chain so every earlier area also shows the overflow state.
            if (LinkName == null || LinkName == "")
            {
                errorOccured = true;
                OverflowArea = true;
                OverflowIndex = currentIndex;
                TextArea ta = this;
                while (true)
                {
                    ta.InvalidateVisual();
                    if (ta.PastTextArea != null)
                    {
                        ta.PastTextArea.OverflowArea = true;
                        ta = ta.PastTextArea;
                    }
                    else
                        break;
                }
                return;
            }

            int idx = 0;
            int tmpCp = 0;
            // tmpCp is the caret offset to give the next area: the caret's distance past the
            // break, or the overflow length when the caret is before the break.
            if (currentPos < currentIndex)
                tmpCp = TextList.Count - currentIndex;
            else
                tmpCp = currentPos - currentIndex;

            // The link target is looked up only on this area's own parent canvas.
            TextArea ta2 = (TextArea)myParent.GetObjectFromCanvasByName(LinkName, false, ref idx, (Canvas)this.Parent);

            //Finger2Ta3から戻って、Finger2Ta1を編集すると、finger2Ta2も含めてすべてが見えなくなるのでそれへの対応

            if (!Dir && myParent.actSettings.TextDispTuning && ta2.LinkTextStringIndex != -1)
            {
                // For horizontal text with TextDispTuning, a target that already holds an old
                // overflow offset is reset and emptied before it is relinked.
                ta2.LinkTextStringIndex = -1;
                ta2.OverflowArea = false;
                ta2.TextList.Clear();
                if (myParent.actSettings.TextDispTuning)
                    if (!Dir)
                        ta2.listFT.Clear();
            }

            // A target with its own independent text has that text appended to the root's list (or
            // this area's list when there is no root). The target is then emptied and joined into
            // this chain, and every area after it gets this root and a new PastTextArea link.
            if (ta2.LinkTextStringIndex == -1 && ta2.TextList.Count > 0)
            {
                List<string> orgTextList = TextList;
                if (RootTextArea != null)
                    orgTextList = RootTextArea.TextList;
                for (int i = 0; i < ta2.TextList.Count; i++)
                {
                    orgTextList.Add(ta2.TextList[i]);
                }
                ta2.Clear();
                ta2.currentPos = 0;
                NextTextArea = ta2;
                TextArea ta = ta2;
                TextArea taPast = this;
                while (ta != null)
                {
                    ta.RootTextArea = this.RootTextArea;
                    ta.PastTextArea = taPast;
                    taPast = ta;
                    ta = ta.NextTextArea;
                }
            }

            // LinkTextStringIndex is the offset in the shared text where the target starts showing
            // characters.
            ta2.LinkTextStringIndex = currentIndex;

            ta2.selectRangeBegin = ta2.selectRangeEnd = -1;
            OverflowArea = true;
            OverflowIndex = currentIndex;
            ta2.PastTextArea = this;

            // The root is this area when this area owns its text; otherwise it is the first
            // earlier area with LinkTextStringIndex -1.
            if (LinkTextStringIndex == -1)
                ta2.RootTextArea = this;
            else
            {
                TextArea taPast = PastTextArea;
                while (true)
                {
                    if (taPast == null || taPast.LinkTextStringIndex == -1)
                        break;
                    taPast = taPast.PastTextArea;
                }
                ta2.RootTextArea = taPast;
            }
            if (AllSelectMode)
                ta2.AllSelectMode = true;
            // A middle link without an origin area stores an offset counted from the root, so its
            // own offset is added to currentIndex.
            if (OriginTextArea == null && PastTextArea != null)
                ta2.LinkTextStringIndex = LinkTextStringIndex + currentIndex;

            // On screen the target is only invalidated; when printing, it is laid out at once in
            // the current writing direction (Dir false means horizontal).
            if (!ForPrint)
            {
                ta2.InvalidateLayout = true;
                ta2.InvalidateVisual();
            }
            else if (ForPrint && !Dir && TextList.Count > 0)
                ta2.DoLayoutHorz();
            else if (ForPrint && Dir && TextList.Count > 0)
                ta2.DoLayoutVert();


            // Focus moves on only when the caret is at or past the break and this area has
            // keyboard focus. AlreadyFocusLink on the root keeps a single overflow from moving
            // focus twice until CallIVtimeOut clears it 100 ms later.
            if (!ta2.IsFocused && currentPos >= currentIndex && this.IsKeyboardFocused && !RootTextArea.AlreadyFocusLink)
            {
                keyInFinish = true;

                myParent.ChangeTextFocusAndViewAdjustment(ta2, tmpCp, this);

                RootTextArea.AlreadyFocusLink = true;

                dispatcherTimerIV = new DispatcherTimer(DispatcherPriority.Normal);
                dispatcherTimerIV.Interval = new TimeSpan(0, 0, 0, 0, 100);
                dispatcherTimerIV.Tick += new EventHandler(CallIVtimeOut);
                dispatcherTimerIV.Start();
            }

            // Selection ends are put in order, then the end is clipped to where the linked area
            // begins, converted to this area's offset when this area is itself a linked part.
            if (selectRangeBegin != -1 && !AllSelectMode && LinkName != "")
            {
                object o = myParent.GetObjectFromCanvasByName(LinkName);
                if (o != null)
                {
                    if (selectRangeEnd < selectRangeBegin)
                    {
                        int tmp = selectRangeBegin;
                        selectRangeBegin = selectRangeEnd;
                        selectRangeEnd = tmp;
                    }
                    TextArea tmpTa = (TextArea)o;
                    if (tmpTa.LinkTextStringIndex != -1)
                    {
                        if (LinkTextStringIndex == -1 && tmpTa.LinkTextStringIndex < selectRangeEnd)
                            selectRangeEnd = tmpTa.LinkTextStringIndex;
                        else if (LinkTextStringIndex != -1 && tmpTa.LinkTextStringIndex < selectRangeEnd + LinkTextStringIndex)
                            selectRangeEnd = tmpTa.LinkTextStringIndex - LinkTextStringIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Makes an empty area that starts a chain into a new root. It detaches this area from its
        /// previous area and then follows LinkName forward, resetting each area's past and root
        /// links.
        /// </summary>
        public void CheckAndRebuildLinkInfo()
        {
            // An area inserted into the middle of a chain, or one that still has text or is
            // already its own root, is left unchanged.
            if (PastLinkName != "" && LinkTextStringIndex != -1) //途中に挿入されたエリア
                return;
            if (TextList.Count > 0)
                return;
            if (RootTextArea == this)
                return;
            RootTextArea = this;
            if (PastTextArea != null)
                PastTextArea.NextTextArea = null;
            PastTextArea = null;
            TextArea ta = this;
            TextArea eachTextArea = ta;
            TextArea rootTextArea = ta;
            object o;
            // Step i links the current area to its LinkName target. From the second step on, the
            // current area also gets the previous area as PastTextArea and this area as root.
            for (int i = 0; true; i++)
            {
                if (i > 0)
                {
                    eachTextArea.PastTextArea = ta;
                    eachTextArea.RootTextArea = rootTextArea;
                }
                o = myParent.GetObjectFromCanvasByName(eachTextArea.LinkName);
                if (o == null)
                    return;
                // Stops when the target is the root of a chain, which keeps the walk from running
                // into another chain's head or looping back to this one.
                if (((TextArea)o).RootTextArea != null && ((TextArea)o).RootTextArea.Name == ((TextArea)o).Name)
                    return;
                eachTextArea.NextTextArea = (TextArea)o;
                ta = eachTextArea;
                eachTextArea = (TextArea)o;
            }
        }

        /// <summary>
        /// Builds the chain links the first time they are needed, looking areas up on
        /// SpecificCanvas when it is given and on the parent otherwise. It runs only when this area
        /// has a LinkName and no root or past link yet.
        /// </summary>
        public void SetTextLinkInfo(Canvas SpecificCanvas)
        {
            if (LinkName != "" && RootTextArea == null && PastTextArea == null)
            {
                TextArea ta = this;
                object o;
                int i = 0;
                // Walks back through PastLinkName to the first area in the chain, stopping when a
                // name is empty or is not found.
                while (true)
                {
                    if (ta.PastLinkName == "")
                        break;
                    if (SpecificCanvas == null)
                        o = myParent.GetObjectFromCanvasByName(ta.PastLinkName);
                    else
                        o = myParent.GetObjectFromCanvasByName(ta.PastLinkName, false, ref i, SpecificCanvas);
                    if (o == null)
                        break;
                    ta = (TextArea)o;
                }

                TextArea eachTextArea = ta;
                TextArea rootTextArea = ta;
                // From the head, each LinkName target is linked as NextTextArea, and the areas
                // after the head get their PastTextArea and the head as root.
                for (int i2 = 0; true; i2++)
                {
                    if (i2 > 0)
                    {
                        eachTextArea.PastTextArea = ta;
                        eachTextArea.RootTextArea = rootTextArea;
                    }
                    if (SpecificCanvas == null)
                        o = myParent.GetObjectFromCanvasByName(eachTextArea.LinkName);
                    else
                        o = myParent.GetObjectFromCanvasByName(eachTextArea.LinkName, false, ref i, SpecificCanvas);
                    if (o == null)
                        break;
                    eachTextArea.NextTextArea = (TextArea)o;
                    ta = eachTextArea;
                    eachTextArea = (TextArea)o;
                }

                // After the walk, this area's own root is set to itself even when the head is
                // another area.
                RootTextArea = this;
            }
        }
    }
}
