/*
 * Computes the spacing and positioning adjustments applied when a line of text is laid out. It
 * covers bracket side-bearing limits, packing of punctuation space, justification padding for
 * Japanese and Latin lines, pushing a hanging character past the frame edge, proportional-font
 * detection and per-paragraph attribute lists. The methods share parallel per-character lists
 * (TextList, posList, cursorPosList, widthList, listTypes, listFontSizeEm), all indexed by the
 * same character position. The positioning methods rewrite posList and cursorPosList entries in
 * place, so they expect those lists to already hold the line's first-pass layout. Dir picks the
 * line axis: false works along X (horizontal), true along Y (vertical).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace fit.BookDesigner
{
    #region テキストエリアコントロール

    /// <summary>
    /// テキストエリアコントロール
    /// </summary>
    public partial class TextArea : Control, IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        #region テキスト突き出し処理

        /// <summary>
        /// 指定括弧スペースを調整する
        /// </summary>
        /// <param name="index">調整対象文字位置</param>
        /// <param name="ts">タイプセッティングオブジェクト</param>
        /// <param name="AdjustValue">初期値＝ルビなどの文字からの調整空きの最大値</param>
        /// <param name="NotEqStBracket">trueならば、直前の文字のベアリングを参照しない</param>
        /// <returns>調整すべき値があったか（trueならYes）</returns>
        private bool AdjustBracketSpacing(int index, TypeSetting ts, ref double AdjustValue, ref double LeftBearing, ref double RightBearing,
            int Mojitsume, bool NotEqStBracket)
        {
            int fontInfoIndex = 0;
            bool IsJapanFont = true;
            bool IsAdjust = false;
            double tmpdbl = 0.0;
            //文字幅を調べるために文字のフォントのグリフを取得する
            fontInfoIndex = GetFontTypefaceInfoAndFontIndex(ts, listFontName[index], listFontNameE[index], index, ref IsJapanFont);
            // A -1 from GetFontTypefaceInfoAndFontIndex means no glyph information, so the method
            // returns false and leaves AdjustValue and both bearings untouched.
            if (fontInfoIndex == -1)
            {
                return false;
            }
            // When the character is not a start bracket and NotEqStBracket is false, a second call
            // reads from index-1 and overwrites RightBearing; its left value is thrown away into
            // tmpdbl. The later check then measures the blank at the end of the preceding glyph,
            // which requires index to be at least 1.
            if (!this.Dir)	// 横
            {
                GetBearingLeftAndRight(IsJapanFont, fontInfoIndex, index, listFontNameE[index], ref LeftBearing, ref RightBearing);
                //前文字の右側ベアリングを取得する
                if ((!NotEqStBracket) && (!ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[index])))
                    GetBearingLeftAndRight(IsJapanFont, fontInfoIndex, (index - 1), listFontNameE[index - 1], ref tmpdbl, ref RightBearing);
            }
            else
            {
                // Vertical text reads bearings through the vertical variant, with the same
                // previous-character override as the horizontal branch.
                GetBearingLeftAndRightVert(IsJapanFont, fontInfoIndex, index, ref LeftBearing, ref RightBearing);
                if ((!NotEqStBracket) && (!ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[index])))
                    GetBearingLeftAndRightVert(IsJapanFont, fontInfoIndex, (index - 1), ref tmpdbl, ref RightBearing);
            }
            // ST括弧か
            if (ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[index]))
            {
                // Bearings arrive as fractions of an em and are scaled by this character's em
                // size. For a start bracket, the blank before the bracket's ink caps AdjustValue.
                // Example: em 20 and left bearing 0.25 give 5, so an AdjustValue of 8 is lowered
                // to 5 and true is returned.
                LeftBearing = listFontSizeEm[index] * LeftBearing;
                RightBearing = listFontSizeEm[index] * RightBearing;
                if (AdjustValue > LeftBearing)
                {
                    // 再整形
                    AdjustValue = LeftBearing;		// 実文字に重ならない最大限の位置調整を再設定
                    IsAdjust = true;
                    //従属度調整処理をもう一度実施
                    if (Mojitsume > 0 && (LeftBearing - AdjustValue) > 0)
                        AdjustValue = AdjustValue - (LeftBearing - AdjustValue) * Mojitsume;
                }
            }
            else
            {
                // For other characters the cap is the right bearing. It is scaled by the previous
                // character's em size when it was read from index-1, or by this character's em
                // size when NotEqStBracket is true.
                LeftBearing = listFontSizeEm[index] * LeftBearing;
                if (NotEqStBracket)
                    RightBearing = listFontSizeEm[index] * RightBearing;
                else
                    RightBearing = listFontSizeEm[index - 1] * RightBearing;
                if (AdjustValue > RightBearing)
                {
                    // 再整形
                    AdjustValue = RightBearing;		// 実文字に重ならない最大限の位置調整を再設定
                    IsAdjust = true;
                    //従属度調整処理をもう一度実施
                    if (Mojitsume > 0 && (RightBearing - AdjustValue) > 0)
                        AdjustValue = AdjustValue - (RightBearing - AdjustValue) * Mojitsume;
                }
            }
            // True only when AdjustValue was larger than the bearing and was lowered. The scaled
            // bearings are written back through the ref parameters in every case that reaches this
            // point.
            return IsAdjust;
        }

        /// <summary>
        /// 禁則の突き出し率リストを取得する
        /// </summary>
        /// <returns></returns>
        private int GetSpacePercentage(SpaceIndex index)
        {
            // Falls back to the parent's SpacePercentages when this area's own list is empty. The
            // SpaceIndex value is used as a list position, so the list in use must be long enough
            // to contain it.
            if (this.SpacePercentages.Count == 0)
                return myParent.SpacePercentages[(int)index];
            else
                return SpacePercentages[(int)index];
        }
        /// <summary>
        /// Rejects nextChar when it is a carriage return, an ideographic space (U+3000), a start
        /// bracket, or full- or half-width punctuation; any other character returns true.
        /// </summary>
        private bool CanAfterSpaceJE(char nextChar, TypeSetting ts)
        {
            if ((nextChar == '\r') || (nextChar == '\u3000'))
                return false;
            else
            {
                TypeSetting.CharTypes[] ctagSkipbNext = ts.GetCharTypes(nextChar);
                //次の文字が始め括弧か句読点なら不可
                if ((ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, ctagSkipbNext))
                    || (ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, ctagSkipbNext))
                    || (ts.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, ctagSkipbNext))
                    || (ts.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, ctagSkipbNext)))
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// Mirror of CanAfterSpaceJE for the preceding character: an ideographic space, an end
        /// bracket, or full- or half-width punctuation returns false; anything else returns true.
        /// </summary>
        private bool CanBeforeSpaceJE(char prevChar, TypeSetting ts)
        {
            if (prevChar == '\u3000')
                return false;
            else
            {
                TypeSetting.CharTypes[] ctagPrevSb = ts.GetCharTypes(prevChar);
                //前の文字が終わり括弧か句読点なら不可
                if ((ts.IsExistCharType(TypeSetting.CharTypes.IsExBracket, ctagPrevSb))
                    || (ts.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, ctagPrevSb))
                    || (ts.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, ctagPrevSb)))
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// 指定区間中の残りのスペースを詰める処理を行う
        /// </summary>
        /// <param name="startIndex">処理を開始する文字位置</param>
        /// <param name="endIndex">処理を終了する文字位置</param>
        /// <param name="listKernManual">手動カーニング量リスト</param>
        private void PackBySpaceOneLine(int startIndex, int endIndex, List<double> listKernManual)
        {
            int i;
            int percentge;
            double inlineSpace;
            Point pos;
            double delta;

            // inlineSpace carries the running total across the whole range, so each character's
            // shift includes every delta before it.
            inlineSpace = 0.0;
            //列中にわたして突き出し空き量を調整する（行積めの開始位置を行末にする）
            for (i = startIndex; i <= endIndex; i++)
            {
                pos = posList[i];
                percentge = -1;
                delta = 0.0;
                TypeSetting.CharTypes[] tag = listTypes[i];

                // Tries start bracket, end bracket, period, comma and center dot in that order,
                // stopping at the first class for which GetPackSpacePercentage returns something
                // other than -1.
                if ((percentge = myParent.typeSetting.GetPackSpacePercentage(TypeSetting.CharTypes.IsStBracket, tag)) == -1)
                    if ((percentge = myParent.typeSetting.GetPackSpacePercentage(TypeSetting.CharTypes.IsExBracket, tag)) == -1)
                        if ((percentge = myParent.typeSetting.GetPackSpacePercentage(TypeSetting.CharTypes.IsPeriod, tag)) == -1)
                            if ((percentge = myParent.typeSetting.GetPackSpacePercentage(TypeSetting.CharTypes.IsComma, tag)) == -1)
                                percentge = myParent.typeSetting.GetPackSpacePercentage(TypeSetting.CharTypes.IsCenterDot, tag);
                // A class percentage takes priority; otherwise only a positive manual kerning
                // value applies, read in thousandths of the width. Example: width 20 and
                // percentage 50 give delta 10; with no percentage, kerning 100 gives delta 2.
                if (percentge != -1)
                    delta = widthList[i] * percentge / 100;
                else if (listKernManual[i] > 0)
                    delta = (listKernManual[i] * widthList[i]) / 1000;

                // inlineSpace accumulates negated deltas, so Y grows by the running total: deltas
                // 10, 0, 2 shift the characters by 10, 10, 12. Only Y is changed, whatever Dir is.
                inlineSpace = inlineSpace - delta;
                // pos is a copy of the Point struct, so the change is written back to
                // posList.
                pos.Y -= inlineSpace;
                posList[i] = pos;
            }
        }

        /// <summary>
        /// 比例送りフォントの自動行分割行を詰める
        /// </summary>
        /// <param name="startIndex">行頭文字位置</param>
        /// <param name="endIndex">行末文字位置</param>
        private void PaddingSpaceToOneLineForLatin(int startIndex, int endIndex, double remainWidth)
        {
            int count = 0;
            // Extent of the frame along the line: Width for horizontal, Height for vertical.
            double FrameSize = !Dir ? this.Width : this.Height;
            double nsum = 0;
            bool noSpaceFlag = false;
            double textSpace;
            double mvpos;
            //スペースの個数とスペース以外の文字幅の総計をカウント
            for (int i = startIndex; i <= endIndex; i++)
            {
                // Only the first char of each TextList entry is tested. Spaces are counted, and
                // every other character's width is summed.
                if (TextList[i][0] == 0x20)
                {
                    count++;
                }
                else
                {
                    nsum += widthList[i];
                }
            }
            //スペースが無い場合はアルゴリズムの関係上、行全体をスペースと
            //みなして強引に間を埋めにいく
            if (count == 0)
            {
                // With no spaces, the gaps between characters take their place: characters 10
                // through 14 give 4 gaps.
                noSpaceFlag = true;
                count = endIndex - startIndex;
            }
            //文字間に挿入する空白サイズを算出
            textSpace = (FrameSize - nsum) / count;
            // Placement starts at the first character's current X, and the same new X is written
            // to both posList and cursorPosList. A space advances by textSpace instead of its own
            // width; in the no-space case every character advances by its width plus textSpace.
            mvpos = posList[startIndex].X;
            for (int i = startIndex, j = 0; i <= endIndex; i++, j++)
            {
                cursorPosList[i] = new Point(mvpos, cursorPosList[i].Y);
                posList[i] = new Point(mvpos, posList[i].Y);
                //スペースがない場合、文字間に均等に空白を挿入する
                if (noSpaceFlag)
                    mvpos += widthList[i] + textSpace;
                else
                {
                    //文字間にスペースを挿入する
                    if (TextList[i][0] == ' ')
                        mvpos += textSpace;
                    else
                        mvpos += widthList[i];
                }
            }
        }

        /// <summary>
        /// Moves a Latin line break back to a word boundary. index is the character that no longer
        /// fits, and nextPosC is pulled back by the width of whatever is removed from the line.
        /// </summary>
        private void AdjustTextForLatinLine(ref int index, int startIndex, ref double nextPosC, ref int endIndex)
        {
            bool isExistSpace = false;
            int backupIndex;
            // Looks for any space from the character before index back to startIndex.
            for (int j = index - 1; j >= startIndex; j--)
            {
                if (TextList[j][0] == ' ')
                {
                    isExistSpace = true;
                    break;
                }
            }
            
            if (isExistSpace == false)
            {
                // With no space to break at, the line ends at index itself, inside the word.
                endIndex = index;
            }
            else
            {
                // Kept so the break can return to the original position if the walk back runs off
                // the start of the line.
                backupIndex = index;

                // 現在の文字が半角アキでなければ、直前の半角アキまで戻る
                if (index > 0 && TextList[index][0] != ' ')
                {
                    // index を 1つ減らし( 直前の文字 を指す )
                    index--;
                    // Walks back over the rest of the current word, subtracting each character's
                    // width from nextPosC, and stops on the space that precedes the word.
                    while (index >= startIndex)
                    {
                        //半角アキだったら
                        if (TextList[index][0] == ' ')
                        {
                            break;
                        }
                        nextPosC -= this.widthList[index];
                        index--;
                    }
                }
                // Then steps back over the run of spaces, taking half an em off nextPosC for each,
                // so index ends on the last character of the previous word.
                for (; index >= startIndex; index--)
                {
                    //半角アキでなかったら抜ける
                    if (TextList[index][0] != ' ')
                    {
                        break;
                    }
                    nextPosC -= listFontSizeEm[index] / 2;
                }

                // Example: "ab cd" from 0 with index 4 ('d'): 'c' at 3 is subtracted, then the
                // space at 2 takes half an em, and endIndex becomes 1. If index falls below
                // startIndex, the original index is restored as the break.
                if (index < startIndex)
                {
                    index = backupIndex;
                    endIndex = index;
                }
                else
                    endIndex = index;
            }
        }
        #endregion


        /// <summary>
        /// 指定文字列が縦中横の判定に引っ かかるかどうかを判定する
        /// </summary>
        private bool CheckHorzInVertAvailable(int index, ref int numCount)
        {
            // Only a half-width numeric at index qualifies. numCount is then the length of the run
            // of half-width numerics starting there; it is left unchanged when the method returns
            // false.
            TypeSetting ts = myParent.typeSetting;
            bool horz_flg = false;
            if (ts.IsExistCharType(TypeSetting.CharTypes.IsNumericH, listTypes[index]))
            {
                numCount = 1;
                // Trace for "123年" starting at '1': '2' makes 2, '3' makes 3, and '年' stops the
                // loop, so numCount is 3. A run reaching the end of listTypes stops at the last
                // element.
                for (int i = index + 1; i < listTypes.Count; i++, numCount++)
                {
                    if (!ts.IsExistCharType(TypeSetting.CharTypes.IsNumericH, listTypes[i]))
                        break;
                }
                horz_flg = true;
            }
            return horz_flg;
        }
        /// <summary>
        /// 指定属性が属性リストに含まれるかどうか
        /// </summary>
        /// <param name="attr">検索する属性</param>
        /// <param name="attrList">属性リスト</param>
        /// <returns>含まれる場合true</returns>
        private bool IsExistSpecificAttr(TextArea.LineAttributes attr, TextArea.LineAttributes[] attrList)
        {
            // Linear scan that stops at the first match; an empty array returns false.
            if (attrList.Length == 0)
                return false;
            bool specificAttr = false;

            for (int i = 0; i < attrList.Length; i++)
            {
                if (attrList[i] == attr)
                {
                    specificAttr = true;
                    break;
                }
            }
            return specificAttr;
        }

        /// <summary>
        /// 現在行の残りスペースを文字間に割り付ける
        /// </summary>
        /// <param name="startIndex">現在処理している行頭文字位置</param>
        /// <param name="endIndex">現在行の終端位置</param>
        /// <param name="remainWidth">現在行の残りスペース</param>
        /// <param name="justify">行の揃え指定</param>
        /// <param name="RealFrameSize">枠サイズ</param>
        private void PaddingSpaceToOneLine(int startIndex, int endIndex, double remainWidth, ToolbarBD.JustifyOneLine justify, double RealFrameSize)
        {
            // Distributes remainWidth over the gaps between characters startIndex..endIndex.
            // printableSpace counts gap shares, where a full gap counts 1 and a half gap counts
            // 0.5.
            double printableSpace = 0;
            bool onlyLastSpace;
            double inlineSpace;

            // ここからパック間割付
            List<bool> listIsPaddableChar = new List<bool>();
            List<double> listPaddableCharCount = new List<double>();
            // j is the offset from startIndex, so listIsPaddableChar[j] and
            // listPaddableCharCount[j] describe the gap that follows character startIndex+j.
            for (int i = startIndex, j = 0; i <= endIndex; i++, j++)
            {
                bool IsPaddableChar = false;
                listPaddableCharCount.Add(1);
                // 縦中横で縦行の場合は間にスペースを入れないようにする
                if (this.Dir && this.listHorzInVert[i] && !IsExistAttr(TextArea.TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, i))
                {
                    // In vertical text, a horizontal-in-vertical character without the EX
                    // attribute is marked as paddable but adds nothing to printableSpace.
                    listIsPaddableChar.Add(true);
                    continue;
                }

                // A gap is paddable when it is not after the last character and either the line is
                // fully justified or both neighbours are kana, kanji numerals or "another" type.
                // Under full justification a wide alphanumeric adds half a share.
                if ((i < endIndex) &&
                    ((justify == ToolbarBD.JustifyOneLine.JUSTIFIED) ||
                    (IsSpacePaddableChar(i) && IsSpacePaddableChar(i + 1))))
                {
                    IsPaddableChar = true;
                    if (justify == ToolbarBD.JustifyOneLine.JUSTIFIED && myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[i]))
                    {
                        printableSpace += 0.5;
                        listPaddableCharCount[j] = 0.5;
                    }
                    else
                        printableSpace++;
                }
                listIsPaddableChar.Add(IsPaddableChar);
            }

            onlyLastSpace = false;
            // If no gap qualified, all endIndex-startIndex gaps share the space equally.
            if (printableSpace == 0)
            {
                // 強引にスペースに見立ててスペースを入れれ充足を果たそうとする
                printableSpace = endIndex - startIndex;
                onlyLastSpace = true;
            }


            if (this.Dir)
            {
                this.listPosAdjustFlg[startIndex] = true;
            }
            // Example: remainWidth 12 over 4 shares gives charSpace 3, and a half-share gap after
            // a wide alphanumeric gets 1.5.
            double charSpace = remainWidth / printableSpace;

            double mvpos = 0;
            // i runs one ahead of j, so character i is shifted by the space accumulated in the
            // gaps after characters startIndex..i-1.
            for (int i = startIndex + 1, j = 0; i <= endIndex; i++, j++)
            {
                // Characters before the first paddable gap keep their positions, because mvpos is
                // still 0 there.
                if ((mvpos == 0 && listIsPaddableChar[j] == false && onlyLastSpace == false))
                {
                    continue;
                }
                if (onlyLastSpace == true || listIsPaddableChar[j] == true)
                {
                    bool addMvpos = true;

                    // In vertical text a horizontal-in-vertical character advances mvpos only when
                    // it carries the ST attribute, so a grouped run moves once at its start.
                    // spaceAdjList still records the share for every member.
                    if (Dir && this.listHorzInVert[i])
                        if (!IsExistAttr(TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, i))
                            addMvpos = false;
                    if (addMvpos)
                        mvpos += charSpace * listPaddableCharCount[j];
                    spaceAdjList[i] = charSpace * listPaddableCharCount[j];
                }
                // Horizontal lines shift X. Vertical lines shift Y and mark the position as
                // adjusted in listPosAdjustFlg.
                if (!Dir)
                {
                    posList[i] = new Point(posList[i].X + mvpos, posList[i].Y);
                    cursorPosList[i] = new Point(cursorPosList[i].X + mvpos, cursorPosList[i].Y);
                }
                else
                {
                    posList[i] = new Point(posList[i].X, posList[i].Y + mvpos);
                    cursorPosList[i] = new Point(cursorPosList[i].X, cursorPosList[i].Y + mvpos);
                    listPosAdjustFlg[i] = true;
                }
            }

            //現在行の末の一つ後ろに強制改行がある場合、そいつの分もあわせておく
            if (((endIndex + 1) < TextList.Count) && (TextList[endIndex + 1][0] == '\r'))
            {
                // The cursor for a carriage return right after the line is placed at RealFrameSize
                // on the line axis, so the caret sits at the frame end.
                if (!Dir)
                    cursorPosList[endIndex + 1] = new Point(RealFrameSize, cursorPosList[endIndex + 1].Y);
                else
                    cursorPosList[endIndex + 1] = new Point(cursorPosList[endIndex + 1].X, RealFrameSize);
            }
        }

        /// <summary>
        /// True for hiragana, full-width katakana, kanji numerals or the "another" type.
        /// </summary>
        private bool IsSpacePaddableChar(int index)
        {
            return (myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsHiragana, listTypes[index])
                || myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsKatakanaZ, listTypes[index])
                || myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsKanjiNum, listTypes[index])
                || myParent.typeSetting.IsExistCharType(TypeSetting.CharTypes.IsAnother, listTypes[index]));
        }

        /// <summary>
        /// 禁則文字を枠外へ配置する
        /// </summary>
        /// <param name="linePos">現在処理している行の出力開始位置に対する補正量</param>
        /// <param name="endIndex">現在処理している行の終端</param>
        private void HangingCharToOutOfFrame(ref int endIndex, double linePos)
        {
            // When no character follows the line, nothing can hang.
            if ((endIndex + 1) >= TextList.Count)
                return;
            else
            {
                // A following character that IsHangingChar accepts for WrapIndex is pulled into
                // this line through the ref endIndex. It is placed just past the frame edge: at X
                // = Width for horizontal, or at Y = Height plus its own width for vertical, with
                // linePos on the cross axis.
                if (myParent.typeSetting.IsHangingChar(WrapIndex, TextList[endIndex + 1][0]))
                {
                    // 現在行に追い込んで、位置を設定し直す
                    endIndex++;
                    if (!Dir)
                    {
                        posList[endIndex] = cursorPosList[endIndex] = new Point(this.Width, linePos);
                        LineIndexList[endIndex] = LayoutLineIndex;
                    }
                    else
                    {
                        posList[endIndex] = cursorPosList[endIndex] = new Point(linePos, this.Height + widthList[endIndex]);
                        LineIndexList[endIndex] = LayoutLineIndex;
                    }
                }
            }
        }

        /// <summary>
        /// テンプレ編集モードでのボードの文字列描画処理
        /// </summary>
        private void DoLayoutForTemplateMode()
        {
            // pos walks TextList continuously across all lines.
            int pos = 0;
            // 手動カーニング量
            double useKerningManual = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_KERNING_MANUAL, DefAttr);
            // 太字指定
            FontWeight FontWeight = GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_BOLD, DefAttr).Value ? FontWeights.Bold : FontWeights.Normal;
            // 文字色
            string color = (string)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_COLOR, DefAttr);
            // The color attribute is a CMYK string, converted once for the whole board.
            Color penColor = ToolbarBD.CmykStringToColor(color);
            Brush penBrush = new SolidColorBrush(penColor);
            // 和文フォント名
            string fo = (string)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_FONT_J, DefAttr);
            // 文字表示用
            FontFamily ff = new FontFamily(fo);
            // テキストエリアのフォントサイズ(=フォント・ポイント)を画面上のポイント値に変換する
            double useFontSize = myParent.pointToScreen((double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_SIZE, DefAttr));
            // 斜体フラグ
            FontStyle FontStyle = GetBooleanAttr(TextArea.TEXTATTR.TEXTATTR_ITALIC, DefAttr).Value ? FontStyles.Italic : FontStyles.Normal;

            // For each line, the inner loop advances pos by at most CharCount entries. On '\r' the
            // extra pos++ steps past the break, because the loop's own increment does not run
            // after break.
            for (int line_index = 0; line_index < LineCount; line_index++)
            {
                StringBuilder widthStr = new StringBuilder();

                // 1行分の文字列取得
                for (int txt_index = 0; txt_index < CharCount; txt_index++, pos++)
                {
                    if (TextList[pos][0] == '\r')
                    {
                        pos++;
                        break;
                    }
                }

                // この行の書式付きテキストを作成する
                FormattedText useFormattedText = new FormattedText(
                        widthStr.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(ff, FontStyle, FontWeight, FontStretches.Normal),
                        useFontSize, penBrush
                    );
            }
        }
        /// <summary>
        /// プロポーショナルフォントかどうかをチェック
        /// </summary>
        /// <param name="strFontName">フォント名</param>
        /// <param name="IsEnglish">AlphaNumかどうかの判定(TRUE:欧文数字)</param>
        /// <param name="face">出力GlyphTypeface</param>
        /// <returns>プロポーショナルフォントである場合TRUE</returns>
        private bool IsProportionalFont(string strFontName, bool IsEnglish, ref GlyphTypeface face)
        {
            // Same check with mustUseJpnFont set to false.
            return IsProportionalFont(strFontName, IsEnglish, ref face, false);
        }

        /// <summary>
        /// プロポーショナルフォントかどうかをチェック
        /// </summary>
        /// <param name="strFontName">フォント名</param>
        /// <param name="IsEnglish">AlphaNumかどうかの判定(TRUE:欧文数字)</param>
        /// <param name="face">出力GlyphTypeface</param>
        /// <param name="mustUseJpnFont">和文フォントを必ず使う場合TRUE</param>
        /// <returns>プロポーショナルフォントである場合TRUE</returns>
        private bool IsProportionalFont(string strFontName, bool IsEnglish, ref GlyphTypeface face, bool mustUseJpnFont)
        {
            // Resolves a font resource key for the name, then measures a test glyph to decide
            // whether the font is proportional.
            string faceKey = "";
            Uri unit = null;
            GlyphTypeface gtReturn;
            ushort GlyphIndex;
            // 和文フォントを使う場合
            if ((!IsEnglish || !myParent.dicFontName2ListKeyE.ContainsKey(strFontName)) || mustUseJpnFont)
            {
                if (strFontName.StartsWith("游明朝 Dem"))
                    System.Diagnostics.Debug.WriteLine("");
                faceKey = myParent.dicFontName2ListKey[strFontName];	// リスト名もらう
                // Lookup order is the key, then the key with "#0" appended, then the key parsed as
                // a Uri after removing its last two characters when it contains '#'. A parse
                // failure sends a message through ToolbarBD and returns false.
                if (myParent.fontListJpn.ContainsKey(faceKey))
                    unit = myParent.fontListJpn[faceKey];
                else if (myParent.fontListJpn.ContainsKey(faceKey + "#0"))
                    unit = myParent.fontListJpn[faceKey + "#0"];
                else
                {
                    //末尾の番号を除去する
                    if (faceKey.Contains("#")) faceKey = faceKey.Substring(0, faceKey.Length - 2);
                    try
                    {
                        unit = new Uri(faceKey);
                    }
                    catch (Exception)
                    {
                        ToolbarBD.SendMessageToServer(
                            "MSG: (Error回避) <IsProportionalFont> name=[" + faceKey + "]");
                        return false;
                    }
                }
            }
            else
            {
                // The Latin table is keyed the same way. When the key is missing, the path comes
                // from dicFontName2FileName, and a parse failure reports and returns false as
                // above.
                faceKey = myParent.dicFontName2ListKeyE[strFontName];	// リスト名もらう
                if (myParent.fontListEng.ContainsKey(faceKey))
                    unit = myParent.fontListEng[faceKey];
                else
                {
                    try
                    {
                        unit = new Uri(myParent.dicFontName2FileName[strFontName]);
                    }
                    catch (Exception)
                    {
                        ToolbarBD.SendMessageToServer(
                            "MSG: (Error回避) <IsProportionalFont> name=[" + faceKey + "]");
                        return false;
                    }
                }
            }
            //グリフタイプフェイスを取得
            gtReturn = myParent.GetGlyphTypeface(strFontName);
            face = gtReturn;
            // Latin text without forcing is reported as proportional without measuring anything.
            if (IsEnglish && !mustUseJpnFont)
                return true;
            else
            {
                //文字を決め打ちで判定
                GlyphIndex = GetGlyphIndex(gtReturn, IsEnglish ? 'i' : 'ゃ');
                if (IsEnglish)
                    return (gtReturn.AdvanceWidths[GlyphIndex] != 0.5);
                else
                    return (gtReturn.AdvanceWidths[GlyphIndex] != 1);
            }
        }
        /// <summary>
        /// パラグラフ　単位のリストを作成する
        /// </summary>
        private void MakeSomeListForParagraphUnit()
        {
            // Rebuilds the four paragraph lists from scratch, adding one entry per paragraph in
            // text order.
            ParaIndentExList.Clear();
            ParaIndentStList.Clear();
            ParaLineSpList.Clear();
            ParaJustifyList.Clear();

            // パラグラフ単位の係数
            double ist = 0;
            double iex = 0;
            double istt = 0;
            double iext = 0;
            int ils = 0;
            int jst = 0;
            int ilst = 0;
            int jstt = 0;

            if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, DefAttr) != null)
                ist = istt = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, DefAttr);
            if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, DefAttr) != null)
                iex = iext = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, DefAttr);
            if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, DefAttr) != null)
                ils = ilst = (int)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, DefAttr);
            if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, DefAttr) != null)
                jst = jstt = (int)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, DefAttr);

            int lineCount = 0;
            int charCount = 0;
            for (int i = 0; i < TextList.Count; i++)
            {
                // A '\r' or '\n' closes a paragraph, and a "\r\n" pair counts as one break.
                // Example: "ab\r\ncd" yields two entries, the second added after the loop.
                if (TextList[i][0] == '\r' || TextList[i][0] == '\n')
                {
                    ParaIndentStList.Add(ist);
                    ParaIndentExList.Add(iex);
                    ParaLineSpList.Add(ils);
                    ParaJustifyList.Add(jst);
                    ist = istt;
                    iex = iext;
                    ils = ilst;
                    jst = jstt;
                    lineCount++;
                    charCount = 0;
                    //改行や改段落は同時か？
                    if (TextList[i][0] == '\r' && (i + 1 < TextList.Count && TextList[i + 1][0] == '\n'))
                        i++;
                }
                else
                {
                    //設定を見る
                    List<Attr> useAttrList = null;
                    // A character's own attributes override the current values, and a later
                    // character wins, so each entry holds the last setting seen in that paragraph.
                    // Characters beyond the end of AttrList keep the values already in effect.
                    if (i < AttrList.Count)
                    {
                        useAttrList = AttrList[i];
                        if (IsExistAttr(TEXTATTR.TEXTATTR_INDENT_ST, useAttrList))
                            ist = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_ST, useAttrList);
                        if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, useAttrList) != null)
                            iex = (double)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_INDENT_EX, useAttrList);
                        if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, useAttrList) != null)
                            ils = (int)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_LINE_SPACING, useAttrList);
                        if (GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, useAttrList) != null)
                            jst = (int)GetObjectAttr(TextArea.TEXTATTR.TEXTATTR_JUSTIFY, useAttrList);
                    }
                    charCount++;
                }
            }
            //最終行
            if (charCount > 0)
            {
                ParaIndentStList.Add(ist);
                ParaIndentExList.Add(iex);
                ParaLineSpList.Add(ils);
                ParaJustifyList.Add(jst);
                lineCount++;
            }
        }
    }
    #endregion
}
