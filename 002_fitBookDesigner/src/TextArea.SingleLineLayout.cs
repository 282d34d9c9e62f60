/*
 * Lays out one line of text, horizontally or vertically depending on Dir. It starts at startIndex
 * and walks the shared per-character lists until a line feed, or until the next character would
 * pass the frame edge. For each character it fills posList (glyph origin) and cursorPosList (caret
 * position), applying side bearings, kerning in thousandths of an em, bracket and punctuation
 * squeezing, Japanese–English spacing and horizontal-in-vertical groups. The line's extent comes
 * back through the ref parameters (end index, remaining width, start position, usable frame size,
 * justification), and the return value is the set of flags describing how the line ended.
 * LineIndexList, listLineAutoFeed and the position lists are class state written here, and
 * paraCounter and HinVlistIndex are advanced so that a following call continues with the next
 * paragraph and group.
 */
using Microsoft.Win32;
using MyOpenDialogLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using FontFamily = System.Windows.Media.FontFamily;
using fit.BookDesigner;

namespace fit.BookDesigner
{
    //################################
    //
    //　テキストエリア
    //
    //################################
    public partial class TextArea : System.Windows.Controls.Control, System.Windows.IWeakEventListener, System.IServiceProvider, ItemExtendProperty
    {
        /// <summary>
        /// Returns the LineAttributes gathered for the line: IncludeLF when a line feed ends it,
        /// IncludeDigit when it holds a wide alphanumeric, EndedWrap or StartWrap when line-end or
        /// line-start rules apply at an overflow, and RemainWidth when more than 0.5 units of the
        /// frame stay unused. endIndex comes back as the last character on the line, inclusive.
        /// </summary>
        private LineAttributes[] GetAttributesOneLine(
            int startIndex,
            List<double> listKernManual,
            ref List<System.Windows.Point> posListOneLine,
            ref Double remainWidth,
            double lPos,
            ref int charCounter,
            ref int endIndex,
            ref List<Boolean> listAdjustFlg,
            List<int> listTxtTypes,
            ref Boolean AllCharIsDigit,
            ref int paraCounter,
            ref int justify,
            ref double StPos,
            ref double RealFrameSize,
            ref int HinVlistIndex)
        {
            TypeSetting typeSetting = myParent.typeSetting;
            List<LineAttributes> listAttr = new List<LineAttributes>();
            double leftPos = 0;
            // The line is measured along the writing direction: Width for horizontal text, Height
            // for vertical; the end indent is taken off below.
            double frameSize = (Dir == false ? Width : Height);
            double cursorLeftPos;
            double currentPos = 0;
            double IndentExPos = (double)GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_EX, DefAttr);

            // Keeps the paragraph index as it was on entry, because a line feed increments
            // paraCounter before the empty-line cursor placement at the end reads that paragraph's
            // justification.
            int paraCounterReal = paraCounter;
            if (paraCounter < ParaIndentExList.Count)
            {
                // A per-paragraph end indent of 0 means no override, so the default attribute
                // value stays in effect.
                if (ParaIndentExList[paraCounter] != 0)
                    IndentExPos = ParaIndentExList[paraCounter];
            }
            frameSize -= IndentExPos;
            // RealFrameSize hands back the usable length after the end indent, e.g. a Width of 400
            // with an end indent of 20 gives 380.
            RealFrameSize = frameSize;
            int i = startIndex;
            if (GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr) != null)
                leftPos = (double)GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr);
            // 1行目はスタート位置が違う
            if (paraCounter < ParaIndentStList.Count)
            {
                // The paragraph's start indent replaces the default only when the line's first
                // character carries an explicit start-indent attribute.
                if (IsExistAttr(TEXTATTR.TEXTATTR_INDENT_ST, startIndex))
                    leftPos = ParaIndentStList[paraCounter];
            }
            // StPos records the line start before any bearing or kerning moves leftPos; the
            // empty-line cursor and the vertical group position after a carriage return are both
            // measured from it.
            StPos = leftPos;
            // Default justification; the first character's own attribute may replace it inside the
            // loop.
            justify = (int)GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY, DefAttr);
            AllCharIsDigit = true;
            charCounter = 0;
            // The loop breaks on a line feed or at the wrap point, leaving i on the line's last
            // character, or runs past the end of TextList, which is clamped after the loop.
            // charCounter counts characters placed on this line and is 0 only for the first one.
            for (; i < TextList.Count; i++, charCounter++)
            {
                cursorLeftPos = leftPos;
                bool bfStBracket = false;
                bool bfExBracket = false;
                bool bfPunc = false;
                if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]))
                    bfStBracket = true;
                if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i]))
                    bfExBracket = true;
                if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, listTypes[i]) ||
                   typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[i]))
                    bfPunc = true;
                // cursor_plus keeps the left bearing taken off this character so the
                // closing-bracket recomputation below can add it back; spaceAdjAfter keeps any
                // Japanese–English space added after it so a vertical wrap can remove it again.
                double cursor_plus = 0;
                double spaceAdjAfter = 0;

                // 1文字目の送り量調整（左詰めのためにカーソル戻し）
                int paraMojiPitch = GetMojitumeRatio4Pos(i);
                // A left bearing of -1 marks a character without bearing data. Otherwise the glyph
                // is pulled back by its left bearing so it sits flush, except for opening
                // brackets, which get their own line-start treatment. On the first character of
                // the line the shift is also stored in listBracketShiftSt.
                if (Dir == false && LBearingList[i] != -1 && !bfStBracket)
                {
                    leftPos -= cursor_plus = LBearingList[i];
                    if (charCounter == 0)
                        listBracketShiftSt[i] = LBearingList[i];
                }
                if (Dir == true && LBearingList[i] != -1 && !bfStBracket)
                {
                    leftPos -= cursor_plus = LBearingList[i];
                    if (charCounter == 0)
                        listBracketShiftSt[i] = LBearingList[i];
                }

                // 字間を調整
                bool bExistsAuto = false;
                // Characters past the end of AttrList get no per-character kerning or
                // justification override.
                if (i < AttrList.Count)
                {
                    List<Attr> attr = AttrList[i];
                    // Kerning is skipped on the first character of the line, so a line never
                    // starts shifted by kerning, and on horizontal-in-vertical characters in
                    // vertical text.
                    if (!(Dir && listHorzInVert[i]) && charCounter > 0)
                    {
                        double kerning = 0;
                        if (GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_MANUAL, attr) != null)
                            kerning = (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_MANUAL, attr);// 手動字詰め
                        if (GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO, attr) != null)
                        {
                            kerning += (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO, attr);// コメント毎字詰め
                            bExistsAuto = true;
                        }
                        // Kerning is in thousandths of an em: with a 12-unit em and combined
                        // kerning of -50, both glyph and cursor move by 12 × -50 / 1000 = -0.6.
                        leftPos += listFontSizeEm[i] * (kerning / 1000d);
                        cursorLeftPos += listFontSizeEm[i] * (kerning / 1000d);
                    }
                    // Only the first character of the line can override the justification for the
                    // whole line.
                    if (charCounter == 0 && GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY, attr) != null)
                        justify = (int)GetObjectAttr(TEXTATTR.TEXTATTR_JUSTIFY, attr);
                }
                // 字間自動調整(コメント毎の字詰め)
                // 条件1：対象の文字にコメント設定されていないこと(false == bExistsAuto)
                // 条件2：次の文字であること(0 < charCounter)
                // 条件3：コメント設定による字詰め量が「0」でないこと
                if (!bExistsAuto && 0 < charCounter && GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO, DefAttr) != null)
                {
                    // The default automatic kerning is used only for characters without their own
                    // automatic kerning, so the two are never added together; a value of 0 adds
                    // nothing.
                    double AutoAdj = (double)GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_AUTO, DefAttr);
                    if (!(AutoAdj == 0f))
                    {
                        leftPos += listFontSizeEm[i] * (AutoAdj / 1000d);
                        cursorLeftPos += listFontSizeEm[i] * (AutoAdj / 1000d);
                    }
                }

                // In vertical text the axes swap: lPos becomes X and the advance runs along Y,
                // with the glyph origin placed widthList[i] further along than the cursor.
                if (Dir == false)
                {
                    posList[i] = new Point(leftPos, lPos);
                    cursorPosList[i] = new Point(cursorLeftPos, lPos);
                }
                else
                {
                    // 縦書きの字間は右から左に流れる文字送り調整として表現
                    posList[i] = new Point(lPos, leftPos + widthList[i]);
                    cursorPosList[i] = new Point(lPos, cursorLeftPos);
                }

                // 見開き印刷設定であるときに、見開き左右それぞれのページ番号が存在する行で、スペース判定とみなされる場合、
                // 表示はされないスペース扱いの行のスペース文字のカーソル位置が最後に描画された位置になるように調整する(印刷時の範囲選択時に残存してしまうため)
                if (charCounter == 0 && 0 < startIndex &&
                    NoDispCharList[startIndex - 1] &&
                    TextList[startIndex - 1][0] == ' ')
                {
                    // Walks back from the character before this line over consecutive spaces,
                    // giving every hidden space this character's cursor position. A selection over
                    // that hidden run then ends where this line starts. The walk stops at index 0
                    // or at the first non-space.
                    int k = startIndex - 1;
                    while (true)
                    {
                        if (k < 0)
                            break;
                        if (TextList[k][0] != ' ')
                            break;
                        if (NoDispCharList[k])
                            cursorPosList[k] = new Point(cursorPosList[i].X, cursorPosList[i].Y);
                        k--;
                    }
                }

                // 行頭を禁則として送りとして持ってくる
                if (charCounter == 0 && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]))
                {
                    // Fallback squeeze for an opening bracket at the start of a line: half an em,
                    // used when no font index is found for the character.
                    double rate = 0.5;  // デフォルトはJISで定められた値
                    int j = 0;
                    bool isJapanFont = true;
                    j = GetFontTypefaceInfoAndFontIndex(typeSetting, listFontName[i], listFontNameE[i], i, ref isJapanFont);
                    if (0 <= j)
                    {
                        double widthL = 0;
                        double widthR = 0;
                        if (!Dir)
                            GetBearingLeftAndRight(isJapanFont, j, i, listFontNameE[i], ref widthL, ref widthR);
                        else
                            GetBearingLeftAndRightVert(isJapanFont, j, i, ref widthL, ref widthR);
                        // The bracket justification percentage is pushed toward 100 by the
                        // paragraph's pitch percentage when it is at most 99: for example 50 with
                        // pitch 20 becomes 50 + 50 × 20 / 100 = 60.
                        double adjustFactor = myParent.BracketJustify4LineBE;
                        if (0 < paraMojiPitch && adjustFactor <= 99)
                        {
                            adjustFactor += (100 - adjustFactor) * paraMojiPitch / 100d;
                        }
                        // rate becomes the bracket's left bearing, as a fraction of the em, times
                        // that percentage: widthL 0.5 at 60 gives 0.3, so a 10-unit em pulls the
                        // bracket back 3 units.
                        rate = widthL * adjustFactor / 100;
                    }
                    // The shift is stored in listBracketShiftSt and applied to leftPos and to the
                    // glyph origin already stored, while the cursor stays where it was placed
                    // above.
                    leftPos -= listBracketShiftSt[i] = (listFontSizeEm[i] * rate);
                    if (Dir == false)
                        posList[i] = new Point(posList[i].X - (listFontSizeEm[i] * rate), posList[i].Y);
                    else
                        posList[i] = new Point(posList[i].X, posList[i].Y - (listFontSizeEm[i] * rate));
                }

                // 改行文字の位置を直前の文字の送りに合わせる
                if (TextList[i][0] == '\r' || TextList[i][0] == '\n')
                {
                    // A line feed has no width of its own, so its cursor is moved to just after
                    // the previous character, following the last glyph actually drawn. Each
                    // direction treats wide alphanumerics, characters with bearing squeezing
                    // (ExistMojiTsumeList) and closing brackets separately.
                    if (Dir == false && i > 0 && TextList[i - 1][0] != '\r' &&
                        typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[i - 1]))
                        cursorPosList[i] = new Point(cursorPosList[i - 1].X + widthList[i - 1], cursorPosList[i - 1].Y);
                    else if (Dir == true && i > 0 && TextList[i - 1][0] != '\r')
                    {
                        // 横に来る文字はその場に置いて縦に来る文字は位置を直す
                        if (ExistMojiTsumeList[i - 1])
                        { 
                            // With squeezing on the previous character, its advance is one em less
                            // both bearings, e.g. 10 − 1 − 1.5 = 7.5 past its cursor.
                            cursorPosList[i] = new Point(cursorPosList[i].X, cursorPosList[i - 1].Y + listFontSizeEm[i - 1] - RBearingList[i - 1] - LBearingList[i - 1]);
                        }
                        else
                        {
                            // 改行前が()の時も感嘆符の時と同様にマイナスの送りをカーソルにも反映させる
                            double marginSize = 0;

                            // 括弧終わりの場合には、前の文字送りの大きさで調整しないように修正 2017.11.17
                            marginSize = AdjustRemainWidthOnLastCharIsExBracket(marginSize, i);
                            // A positive margin from the closing-bracket helper replaces part of
                            // the previous character's em. Otherwise only an upright wide
                            // alphanumeric moves the cursor, by its glyph width.
                            if (0 < marginSize)
                            {
                                cursorPosList[i] = new Point(cursorPosList[i].X, cursorPosList[i - 1].Y + listFontSizeEm[i - 1] - marginSize);
                            }
                            else if (typeSetting.IsExistCharType(
                                    TypeSetting.CharTypes.IsWideAlphaNum,
                                    listTypes[i - 1]) &&
                                !listHorzInVert[i - 1] &&
                                !AutoHtoV)
                            {
                                cursorPosList[i] = new Point(cursorPosList[i - 1].X, cursorPosList[i - 1].Y + widthList[i - 1]);
                            }
                        }
                    }
                    else if (Dir == false && i > 0 && ExistMojiTsumeList[i - 1] &&
                            !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i - 1]))
                        cursorPosList[i] = new Point(cursorPosList[i - 1].X + listFontSizeEm[i - 1] - RBearingList[i - 1] - LBearingList[i - 1], cursorPosList[i].Y);
                    else if (Dir == false && i > 0)
                    {
                        // In horizontal text after a closing bracket, a positive margin puts the
                        // cursor at the previous cursor plus its em less that margin; otherwise
                        // the cursor stays where it was placed.
                        double marginSize = 0;

                        // 括弧終わりの場合には、前の文字送りの大きさで調整しないように修正 2017.11.17
                        marginSize = AdjustRemainWidthOnLastCharIsExBracket(marginSize, i);
                        if (0 < marginSize)
                        {
                            // RBearingのデータを元に文字送り量を調整
                            cursorPosList[i] = new Point(cursorPosList[i - 1].X + listFontSizeEm[i - 1] - marginSize, cursorPosList[i].Y);
                        }
                    }
                    // The line feed stays on this line and becomes endIndex, and paraCounter moves
                    // on to the next paragraph for the following call.
                    listAttr.Add(LineAttributes.IncludeLF);
                    LineIndexList[i] = LayoutLineIndex;
                    paraCounter++;
                    // Every character from startIndex through the line feed is marked as not
                    // auto-wrapped.
                    for (int j = startIndex; j <= i; j++)
                        listLineAutoFeed[j] = false;
                    break;
                }
                else if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[i]))
                {
                    // IncludeDigit is added at most once per line.
                    if (!(listAttr.Contains(LineAttributes.IncludeDigit)))
                        listAttr.Add(LineAttributes.IncludeDigit);
                    if (Dir == true)
                    {
                        // In vertical text a wide alphanumeric is flagged in listAlphabet, and
                        // half-width brackets are forced via listForceR270. Characters not
                        // auto-converted by AutoHtoV, or forced, are placed at leftPos without the
                        // glyph-width offset other vertical characters get.
                        listAlphabet[i] = true;
                        if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracketH, listTypes[i]) ||
                            typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketH, listTypes[i]))
                            listForceR270[i] = true;
                        if (!AutoHtoV || listForceR270[i])
                            posList[i] = new Point(lPos, leftPos);
                    }
                }
                else
                    AllCharIsDigit = false;



                // 連数字のテートー
                bool bIsAlphaR270 = false;
                // True for a vertical alphabet character that is not forced via listForceR270 and
                // is either auto-converted or in a horizontal-in-vertical group; Japanese–English
                // spacing is skipped for it below.
                if (Dir == true && listAlphabet[i] && !listForceR270[i] && (AutoHtoV || listHorzInVert[i]))
                    bIsAlphaR270 = true;

                /*****************************/
                // スペース自動調整
                /*****************************/
                // 直前の文字が全角空白かどうか
                bool prevIsWideSpace = (0 < i && TextList[i - 1][0] == '\u3000') ? true : false;
                // 和欧文間隔、欧和文間隔の調整
                // 条件：評価対象の文字が行の先頭以外であること
                if (0 < charCounter)
                {
                    // True when the previous character is a period or comma; used in the
                    // paired-squeeze test below.
                    Boolean compZenKakuPunc = false;
                    if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPeriod, listTypes[i - 1])) compZenKakuPunc = true;
                    if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsComma, listTypes[i - 1])) compZenKakuPunc = true;
                    double widthSpace = 0;

                    double b1Right = 0;
                    double b2Left = 0;

                    // 座布団
                    if ((compZenKakuPunc && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i]) && !Dir) 
                        || (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]) && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPeriod, listTypes[i])) 
                        || (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]) && !Dir && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsComma, listTypes[i])) 
                        || (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketZ, listTypes[i - 1]) && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsComma, listTypes[i])) 
                        || (compZenKakuPunc && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i])) 
                        || (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]) && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i])) 
                        || (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i - 1]) && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i])) 
                        || (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]) && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i])))
                    {
                        // For the listed pairs of punctuation and brackets (e.g. a closing bracket
                        // then a period, or two opening brackets in a row), the squeeze starts at
                        // half the previous character's width and is refined by
                        // AdjustBracketSpacing.
                        Point cachePos = posList[i];
                        widthSpace = widthList[i - 1] / 2;
                        AdjustBracketSpacing(i, typeSetting, ref widthSpace, ref b1Right, ref b2Left, paraMojiPitch, false);

                        //注記文字列の行頭配置の際に、本文部分と注記部分との間を詰めてしまうため。
                        if (widthSpace < (b1Right * paraMojiPitch / 100))
                        {
                            // The squeeze is never less than the previous right bearing scaled by
                            // the paragraph pitch: b1Right 2 at pitch 50 gives at least 1.
                            widthSpace = (b1Right * paraMojiPitch / 100);
                        }

                        // The glyph moves back by the whole squeeze, while the horizontal cursor
                        // moves back by the squeeze less b1Right, ending b1Right further along
                        // than the glyph.
                        leftPos -= widthSpace;
                        if (Dir == false)
                        {
                            posList[i] = new Point(leftPos, cachePos.Y);
                            cursorLeftPos = cursorLeftPos - widthSpace + b1Right;
                            cursorPosList[i] = new Point(cursorLeftPos, cachePos.Y);
                        }
                        else
                        {
                            posList[i] = new Point(cachePos.X, cachePos.Y - widthSpace);
                            cursorPosList[i] = new Point(cachePos.X, cursorPosList[i].Y - widthSpace + b1Right);
                        }
                    }
                    else
                    {
                        // 「付きの括弧
                        // 行頭処理と同様の手段でカーソル戻し
                        double rate = double.MinValue;
                        // rate is the percentage of an em to remove: 50 less the user setting for
                        // full-width forms, 25 less it for half-width ones. Opening brackets are
                        // judged on this character, closing brackets and punctuation on the
                        // previous one; there mode = 1 points the proportional checks at i − 1,
                        // and double.MinValue means no case applied.
                        int mode = 0;
                        if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracketZ, listTypes[i]))
                            rate = 50 - GetSpacePercentage(SpaceIndex.ST_BRACKET_Z);
                        else if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracketH, listTypes[i]))
                            rate = 25 - GetSpacePercentage(SpaceIndex.ST_BRACKET_H);
                        else if (0 < i && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketZ, listTypes[i - 1]))
                        { rate = 50 - GetSpacePercentage(SpaceIndex.EX_BRACKET_Z); mode = 1; }
                        else if (0 < i && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketH, listTypes[i - 1]))
                        { rate = 25 - GetSpacePercentage(SpaceIndex.EX_BRACKET_H); mode = 1; }
                        else if (0 < i && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, listTypes[i - 1]))
                        { rate = 50 - GetSpacePercentage(SpaceIndex.SEPARATOR_Z); mode = 1; }
                        else if (0 < i && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[i - 1]))
                        { rate = 25 - GetSpacePercentage(SpaceIndex.SEPARATOR_H); mode = 1; }
                        // The squeeze applies when a rate was found and either this character is
                        // fixed-pitch (with a nonzero rate, or any rate when the previous
                        // character is not an opening bracket) or the reference character at i −
                        // mode is proportional.
                        if (
                            (!listProportional[i] && rate != double.MinValue && rate != 0) ||
                            (!listProportional[i] && 0 < i && rate != double.MinValue && !typeSetting.IsExistCharType(
                                                                TypeSetting.CharTypes.IsStBracket,
                                                                listTypes[i - 1]) &&
                                                            !(typeSetting.IsExistCharType(
                                                                  TypeSetting.CharTypes.IsExBracket,
                                                                  listTypes[i]) &&
                                                              typeSetting.IsExistCharType(
                                                                  TypeSetting.CharTypes.IsStBracket,
                                                                  listTypes[i - 1]))) ||
                            (
                                listProportional[i - mode] &&
                                !(rate == double.MinValue)
                            )
                        )
                        {
                            // 括弧類は行頭、行末に禁則調整あり
                            if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]))
                                widthSpace = listFontSizeEm[i] * rate / 100;
                            else
                                widthSpace = listFontSizeEm[i - 1] * rate / 100;
                            // 2018/02/13 エスケープ文字「\」を半角表現するために、標準の幅より広くなるのを回避するために追加修正
                            if (listProportional[i])
                            {
                                // Example: rate 50 on a 10-unit opening bracket gives 5. If the
                                // bracket is proportional with a 6-unit glyph, the 4 units by
                                // which it is already narrower than the em are taken off, leaving
                                // 1; Latin characters compare against half an em instead.
                                if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]))
                                {
                                    if (typeSetting.IsLatin(TextList[i][0])) widthSpace -= listFontSizeEm[i] / 2 - widthList[i];
                                    else widthSpace -= listFontSizeEm[i] - widthList[i];
                                }
                                else
                                {
                                    if (typeSetting.IsLatin(TextList[i][0])) widthSpace -= listFontSizeEm[i - 1] / 2 - widthList[i - 1];
                                    else widthSpace -= listFontSizeEm[i - 1] - widthList[i - 1];
                                }
                            }
                            else
                                AdjustBracketSpacing(i, typeSetting, ref widthSpace, ref b1Right, ref b2Left, paraMojiPitch, false);
                            // The origin before the squeeze, used as the reference for the
                            // bearing-based recomputations below.
                            Point cachePos = posList[i];
                            // True when no bearing or kerning has yet separated glyph and cursor;
                            // an opening bracket's horizontal cursor is then left in place when
                            // the glyph moves.
                            bool needStBracketCursorMove = (leftPos == cursorLeftPos);
                            // For a proportional reference character the squeeze is recomputed
                            // from bearings fetched again from the font through
                            // GetBearingLeftAndRight or its vertical form.
                            if (listProportional[i - mode])
                            {
                                /*****************************/
                                // スペース自動調整調整
                                /*****************************/
                                // RBearing、LBearingを加味
                                double excRBearing = 0;
                                double inLBearing = 0;
                                double b1 = 0;
                                double b2 = 0;
                                double b1r = 0;
                                double b2l = 0;
                                int widthIndex = 0;
                                int widthIndex2 = 0;
                                bool bRet = true;
                                bool bRet2 = true;
                                // Bearings of the previous character are fetched when it is a
                                // closing bracket or punctuation, or when this character is an
                                // opening bracket; this character's bearings only in the
                                // opening-bracket case. A negative font index leaves them at 0 and
                                // skips the recomputation.
                                if (0 < i &&
                                    ((typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]) ||
                                    typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuation, listTypes[i - 1])) ||
                                    typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i])))
                                {

                                    bool isExStBracketExExist = typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]);  // 評価対象要素は「丸括弧開き閉じ」ならtrue
                                    excRBearing = (!ExistMojiTsumeList[i - 1] ? 0 : RBearingList[i - 1]);

                                    widthIndex = GetFontTypefaceInfoAndFontIndex(typeSetting, listFontName[i - 1], listFontNameE[i - 1], i - 1, ref bRet);
                                    if (0 <= widthIndex)
                                    {
                                        // 前のファイルがまだ読まれていないセーブファイルではRBearingがまだ読まれていないので、
                                        //　ここで再取得する
                                        if (!Dir)
                                            GetBearingLeftAndRight(bRet, widthIndex, i - 1, listFontNameE[i - 1], ref b1, ref b1r);
                                        else
                                            GetBearingLeftAndRightVert(bRet, widthIndex, i - 1, ref b1, ref b1r);

                                        if (isExStBracketExExist)
                                        {
                                            widthIndex2 = GetFontTypefaceInfoAndFontIndex(typeSetting, listFontName[i], listFontNameE[i], i, ref bRet2);
                                            if (0 <= widthIndex2)
                                            {
                                                if (!Dir)
                                                    GetBearingLeftAndRight(bRet2, widthIndex2, i, listFontNameE[i], ref b2l, ref b2);
                                                else
                                                    GetBearingLeftAndRightVert(bRet2, widthIndex2, i, ref b2l, ref b2);
                                            }
                                        }
                                    }
                                }

                                if (0 < i && (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]) ||
                                    typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuation, listTypes[i - 1])))
                                {
                                    excRBearing = (!ExistMojiTsumeList[i - 1] ? 0 : RBearingList[i - 1]);
                                    if (0 <= widthIndex)
                                    {
                                        // b1r comes back as a fraction of the em and is scaled to
                                        // layout units here.
                                        b1r *= listFontSizeEm[i - 1];
                                        // エクステンダー機能を追加された際に、エクステンダー機能の前に来る文字が()文字であった場合に、
                                        // 送りが反映されずに表示される不具合(送りの小さい()ダッシュの後ろにエクステンダー機能が来ている時)/*2017.10.08*/
                                        if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i - 1]))
                                        {
                                            // When the squeeze exceeds the previous bracket's
                                            // right bearing b1r less the bearing already removed
                                            // (excRBearing), it is recomputed so this origin lands
                                            // at the previous position plus width minus b1r, less
                                            // cursor_plus. For a non-Latin character in vertical
                                            // text the result is reduced by one em of this
                                            // character.
                                            if (Dir == false && posList[i - 1].X + widthList[i - 1] - excRBearing - widthSpace < posList[i - 1].X + widthList[i - 1] - b1r)
                                            {// 送りが短い場合
                                                widthSpace = cachePos.X - (posList[i - 1].X + widthList[i - 1] - b1r) + cursor_plus;
                                            }
                                            else if (Dir == true && !listHorzInVert[i - 1] && !AutoHtoV && posList[i - 1].Y + widthList[i - 1] - excRBearing - widthSpace < posList[i - 1].Y + widthList[i - 1] - b1r)
                                            {// 送りが短い場合
                                                if (typeSetting.IsLatin(TextList[i][0]))
                                                    widthSpace = cachePos.Y - (posList[i - 1].Y + widthList[i - 1] - b1r) + cursor_plus;
                                                else
                                                    widthSpace = cachePos.Y - listFontSizeEm[i] - (posList[i - 1].Y + widthList[i - 1] - b1r) + cursor_plus;
                                            }
                                        }
                                    }
                                }
                                else if (0 < i && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[i]))
                                {
                                    // For an opening bracket, if the previous glyph's end less its
                                    // applied right bearing lies past this origin plus its applied
                                    // left bearing after the squeeze, the squeeze is recomputed so
                                    // the origin lands at that end less both bearings.
                                    inLBearing = (!ExistMojiTsumeList[i] ? 0 : LBearingList[i]);
                                    if (0 <= widthIndex2)
                                    {
                                        b2l *= listFontSizeEm[i];
                                        if (Dir == false && posList[i - 1].X + widthList[i - 1] - excRBearing > posList[i].X + inLBearing - widthSpace)
                                        {// 送りが長い場合
                                            widthSpace = cachePos.X - (posList[i - 1].X + widthList[i - 1] - excRBearing - inLBearing);
                                        }
                                        else if (Dir == true && !listHorzInVert[i - 1] && !AutoHtoV && posList[i - 1].Y + widthList[i - 1] - excRBearing > posList[i].Y + inLBearing - widthSpace)
                                        {// 送りが長い場合
                                            widthSpace = cachePos.Y - (posList[i - 1].Y + widthList[i - 1] - excRBearing - inLBearing);
                                        }
                                    }
                                }
                            }
                            // The squeeze is applied to leftPos and the glyph in both directions;
                            // the cursor follows only under the conditions below.
                            leftPos -= widthSpace;
                            if (Dir == false)
                            {
                                posList[i] = new Point(leftPos, cachePos.Y);
                                // Horizontally the cursor moves with the glyph, except for an
                                // opening bracket whose cursor still coincided with the glyph
                                // before the squeeze.
                                if (!needStBracketCursorMove || !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket,
                                        listTypes[i]))
                                {
                                    cursorLeftPos -= widthSpace;
                                    cursorPosList[i] = new Point(cursorLeftPos, cachePos.Y);
                                }
                            }
                            else
                            {

                                posList[i] = new Point(cachePos.X, cachePos.Y - widthSpace);
                                // Vertically, when glyph and cursor still coincided, the cursor is
                                // set one em before the moved glyph origin (0 for an unrotated
                                // alphabet character), but only for a proportional character or a
                                // squeeze driven by the previous character.
                                if (!needStBracketCursorMove)
                                {
                                    cursorLeftPos -= widthSpace;
                                    cursorPosList[i] = new Point(cachePos.X, cursorLeftPos);
                                }
                                else if (listProportional[i] ||
                                         (!listProportional[i] && mode == 1))
                                {
                                    double winY = listFontSizeEm[i];
                                    if (listAlphabet[i] && (!AutoHtoV || listForceR270[i]) && !listHorzInVert[i])
                                        winY = 0;
                                    cursorPosList[i] = new Point(cachePos.X, posList[i].Y - winY);
                                }
                            }
                        }
                    }

                    // 和欧文間隔自動調整
                    bool bBF = false;
                    // Bit 1 of listTxtTypes asks for a Japanese–English space before this
                    // character; bBF cancels it after an opening bracket.
                    if ((listTxtTypes[i] & 1) != 0 &&
                        typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, 
                            typeSetting.GetCharTypes(TextList[i - 1][0]))) bBF = true;

                    if ((!Dir || !bIsAlphaR270) &&
                       ((listTxtTypes[i] & 1) != 0 &&
                        CanBeforeSpaceJE(TextList[i - 1][0], typeSetting) && !bBF &&
                        !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketH, listTypes[i]) &&
                        !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracketH, listTypes[i]) &&
                        !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[i])))
                    {
                        // The space is a percentage of this character's em: a 10-unit em at 25
                        // percent adds 2.5. Horizontally the glyph and cursor are reset to the new
                        // leftPos, the cursor shifted by the left bearing when squeezing is on.
                        double spaceAdj = listFontSizeEm[i] * GetSpacePercentage(SpaceIndex.JPN_ENG) / 100;
                        leftPos += spaceAdj;
                        if (Dir == false)
                        {
                            posList[i] = cursorPosList[i] = new Point(leftPos, lPos);
                            if (ExistMojiTsumeList[i])
                                cursorPosList[i] = new Point(leftPos + LBearingList[i], lPos);
                        }
                        else
                        {
                            cursorLeftPos += spaceAdj;
                            posList[i] = new Point(lPos, (leftPos));
                            cursorPosList[i] = new Point(lPos, (leftPos));
                        }

                    }
                }
                /*****************************/
                // スペース自動調整終わり

                if ((!Dir || !bIsAlphaR270) && (listTxtTypes[i] & 4) != 0 && !prevIsWideSpace)
                {
                    // Bit 4 asks for a space after this character. It is added only when a next
                    // character exists, accepts it (CanAfterSpaceJE) and is not a closing bracket,
                    // when this character is not a half-width opening bracket, closing bracket or
                    // half-width punctuation, and never right after an ideographic space.
                    if (i + 1 < TextList.Count && CanAfterSpaceJE(TextList[i + 1][0], typeSetting) &&
                    !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i + 1]) &&
                    !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracketH, listTypes[i]) &&
                    !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[i]) &&
                    !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[i])
                    )
                    {
                        // Added to leftPos before the advance is measured, so it widens this
                        // character's advance instead of moving its glyph.
                        spaceAdjAfter = listFontSizeEm[i] * GetSpacePercentage(SpaceIndex.JPN_ENG) / 100;
                        leftPos += spaceAdjAfter;
                        if (Dir == true)
                            cursorLeftPos += spaceAdjAfter;
                    }
                }

                /*****************************/
                // 文字幅、禁則、マジック調整
                /*****************************/
                // 2017.10.24 エクステンダーに関する修正により変更
                double widChar = 0;
                bool bHav = false;
                // 段落での送り量マジック調整
                if (Dir == true && listHorzInVert[i])
                {
                    // A horizontal-in-vertical group runs from i to the end index stored at
                    // listHorzInVertExIndex[HinVlistIndex]. cnt counts its characters, and
                    // widthBefore sums their widths plus the manual kerning between them (e.g.
                    // three characters give cnt 3). The index then moves on to the next group.
                    int cnt = 1;
                    double widthBefore = 0;
                    double horzWidth;
                    for (int wk = i; wk < TextList.Count; wk++, cnt++)
                    {
                        widthBefore += widthList[wk];
                        if (listHorzInVertExIndex[HinVlistIndex] == wk)
                        { 
                            break;
                        }
                        widthBefore += listFontSizeEm[wk] * listKernManual[wk] / 1000d;
                    }
                    HinVlistIndex++;

                    horzWidth = 0;
                    // The group is centred on the column using the original font size from
                    // dicIndexToOrgFontSz when present, else the em: an em of 10 and a group width
                    // of 16 shift X by −5 + 8 = +3.
                    if (dicIndexToOrgFontSz.ContainsKey(i)) horzWidth = dicIndexToOrgFontSz[i];
                    else horzWidth = listFontSizeEm[i];

                    double winX, winY;
                    winX = posList[i].X - horzWidth / 2 + widthBefore / 2;
                    winY = 0;
                    double winX2 = winX;
                    // The group's Y follows the previous character: after a carriage return it is
                    // StPos plus one em. Otherwise it is the previous Y plus its em, plus its
                    // width for a wide alphanumeric, less the bearings applied. On the line's
                    // first character it is one em.
                    if (0 < charCounter)
                    {
                        if (TextList[i - 1][0] == '\r')
                            winY = StPos + listFontSizeEm[i];
                        else
                        {
                            if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[i - 1]))
                                winY = posList[i - 1].Y + listFontSizeEm[i - 1] + widthList[i - 1];
                            else
                                winY = posList[i - 1].Y + listFontSizeEm[i - 1];
                            if (ExistMojiTsumeList[i - 1])
                                winY -= RBearingList[i - 1];
                            if (ExistMojiTsumeList[i])
                                winY -= LBearingList[i];
                        }
                    }
                    else winY = listFontSizeEm[i];
                    // Members share that Y, and X steps down by each preceding member's width;
                    // wide alphanumerics also step by manual kerning and get their cursor offset
                    // by em less width. Each member gets this line's index, and its cursor is
                    // shifted by its left bearing when known.
                    for (int k = 0, l = i; k < cnt; winX -= widthList[l], winX2 -= widthList[l], k++, l++)
                    {
                        winX -= listFontSizeEm[l] * listKernManual[l] / 1000d;
                        if (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[l]))
                        {
                            posList[l] = new Point(winX, winY);
                            cursorPosList[l] = new Point(winX + listFontSizeEm[l] - widthList[l], winY - listFontSizeEm[l]);
                        }
                        else
                        {
                            posList[l] = new Point(winX2, winY);
                            cursorPosList[l] = new Point(winX2, winY - listFontSizeEm[l]);
                        }
                        LineIndexList[l] = LayoutLineIndex;
                        if (widChar < listFontSizeEm[l])
                            widChar = listFontSizeEm[l];
                        if (LBearingList[l] != -1)
                        {
                            cursorPosList[l] = new Point(cursorPosList[l].X, cursorPosList[l].Y + LBearingList[l]);
                        }
                    }
                    // i jumps to the group's last character, so the loop's increment continues
                    // after the group; the advance below is measured from that character.
                    i += cnt - 1;
                    bHav = true;
                }

                // Auto-converted vertical alphabet characters are also kept out of the word-based
                // advance below.
                if (Dir == true && listAlphabet[i] && !listForceR270[i] && AutoHtoV)
                    bHav = true;

                // 単語ベースの文字折り返し判定
                if ((!Dir || !bHav) && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[i]))
                {
                    // currentPos is the end of this character's advance and becomes leftPos for
                    // the next one. A half-width space advances half an em. Horizontally, a
                    // fixed-pitch Latin character advances half an em less its squeezed right
                    // bearing (not for punctuation or closing brackets), a proportional one its
                    // glyph width less that bearing, and other wide alphanumerics their glyph
                    // width.
                    if (TextList[i][0] == ' ')
                    {
                        currentPos = leftPos + listFontSizeEm[i] / 2;
                    }
                    else
                    {
                        if (Dir == false)
                        {
                            if (typeSetting.IsLatin(TextList[i][0]) && listProportional[i] == false)
                                currentPos = leftPos + listFontSizeEm[i] / 2 - ((!ExistMojiTsumeList[i] || bfPunc || bfExBracket) ? 0 : RBearingList[i]);
                            else if (typeSetting.IsLatin(TextList[i][0]) && listProportional[i] == true)
                                currentPos = leftPos + widthList[i] - ((!ExistMojiTsumeList[i]) ? 0 : RBearingList[i]);
                            else
                                currentPos = leftPos + widthList[i];
                        }
                        else
                        {
                            currentPos = leftPos + widthList[i] - ((!ExistMojiTsumeList[i] || bfPunc || bfExBracket) ? 0 : RBearingList[i]);
                        }
                    }
                }
                else if (Dir == false && listProportional.Count > i && listProportional[i] == true)
                {
                    // Other proportional characters in horizontal text advance by glyph width plus
                    // manual kerning in thousandths of an em.
                    currentPos = leftPos + widthList[i] + listFontSizeEm[i] * listKernManual[i] / 1000;
                }
                else if (!bHav && ExistMojiTsumeList[i] && ParaJustifyList[paraCounter] != 4 && ParaJustifyList[paraCounter] != 3)
                {
                    // With squeezing on and paragraph justification other than 3 or 4, horizontal
                    // characters advance by glyph width, vertical ones by em or glyph width less
                    // the right bearing.
                    if (Dir == true)
                    {

                        if (Dir == true && (listAlphabet[i] && AutoHtoV || listHorzInVert[i]) && ExistMojiTsumeList[i])
                            currentPos = leftPos + listFontSizeEm[i] - RBearingList[i];
                        else
                            currentPos = leftPos + widthList[i] - ((!ExistMojiTsumeList[i] || bfExBracket) ? 0 : RBearingList[i]);
                    }
                    else
                        currentPos = leftPos + widthList[i];
                }
                else if (!Dir || !listHorzInVert[i])
                {
                    // The common case: one em less the right bearing when squeezing is on, with
                    // closing brackets and punctuation keeping the full em.
                    if (Dir == true && (listAlphabet[i] && AutoHtoV || listHorzInVert[i]) && ExistMojiTsumeList[i] && !bfExBracket)
                        currentPos = leftPos + listFontSizeEm[i] - RBearingList[i];
                    else
                        currentPos = leftPos + listFontSizeEm[i] - ((!ExistMojiTsumeList[i] || bfExBracket || bfPunc) ? 0 : RBearingList[i]);
                }
                else if (Dir == true && (ListSuperScript[i] || ListSubScript[i]) && listHorzInVert[i])
                    currentPos = leftPos + widChar;
                else
                {
                    // Remaining horizontal-in-vertical characters advance by one em less the right
                    // bearing when squeezed; superscripts and subscripts in a group use the
                    // group's largest em instead.
                    if (Dir == true && (listAlphabet[i] && AutoHtoV || listHorzInVert[i]) && ExistMojiTsumeList[i])
                    {
                        currentPos = leftPos + listFontSizeEm[i] - RBearingList[i];
                    }
                    else currentPos = leftPos + listFontSizeEm[i] - ((!ExistMojiTsumeList[i]) ? 0 : RBearingList[i]);
                }

                // 文字列の折り返し判定は、評価対象の文字の位置から次の文字を足した数を基とする
                // 次の文字の左用紙境界線からはみ出した分を用紙境界側に流す
                double revCurrentPos = currentPos + ((i + 1 < TextList.Count) ? widthList[i + 1] : 0);
                // 次の文字の前に和欧文間隔が入る場合はその分を足しこむ
                if (!Dir && i + 1 < TextList.Count && (listTxtTypes[i + 1] & 1) != 0)
                {
                    // Horizontally the wrap test looks one character ahead: the end of this
                    // advance plus the next glyph's width, plus the Japanese–English space when
                    // bit 1 is set on the next character, measured with this character's em.
                    revCurrentPos += listFontSizeEm[i] * GetSpacePercentage(SpaceIndex.JPN_ENG) / 100;
                }

                if (Dir == true)
                {

                    if (LBearingList[i] != -1 && ParaJustifyList[paraCounter] == 4)
                        revCurrentPos = currentPos + ((i + 1 < TextList.Count) ? widthListOrg[i + 1] : 0);
                    else
                        revCurrentPos = currentPos + ((i + 1 < TextList.Count) ? widthList[i + 1] : 0);
                    double widthAddEI = 0;
                    // widthAddEI is the Japanese–English space that would precede the next
                    // character, sized by that character's em.
                    if (!bIsAlphaR270 && i + 1 < TextList.Count && CanBeforeSpaceJE(TextList[i][0], typeSetting) &&
                        (listTxtTypes[i + 1] & 1) != 0)
                    {
                        widthAddEI = listFontSizeEm[i + 1] * GetSpacePercentage(SpaceIndex.JPN_ENG) / 100;
                    }
                    // Vertically the look-ahead is the next glyph's width when it is an upright
                    // wide alphanumeric, otherwise its full em, plus widthAddEI.
                    if (i + 1 < TextList.Count && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[i + 1]) &&
                        (!AutoHtoV || listForceR270[i + 1]))
                    {   // 連数字のテートー
                        revCurrentPos = currentPos + ((i + 1 < TextList.Count) ? widthList[i + 1] : 0) + widthAddEI;
                    }
                    else
                        revCurrentPos = currentPos + ((i + 1 < TextList.Count) ? listFontSizeEm[i + 1] : 0) + widthAddEI;
                }

                // 全角空白は行末に文字列として持っていかない
                if (i + 1 < TextList.Count &&
                    TextList[i + 1][0] == '\u3000')
                    revCurrentPos = currentPos + listFontSizeEm[i + 1];

                // 半角空白も行末に文字列として持っていかない
                if (i + 1 < TextList.Count &&
                    TextList[i + 1][0] == ' ')
                    revCurrentPos = currentPos + listFontSizeEm[i + 1] / 2;

                // After the space rules above (an ideographic space counts one em, a half-width
                // space half an em), a following carriage return adds nothing, so a line feed
                // alone never triggers a wrap.
                if (i + 1 < TextList.Count &&
                    TextList[i + 1][0] == '\r')
                    revCurrentPos = currentPos;

                // Example: a frameSize of 380, currentPos 372 and a 10-unit next glyph give 382 >
                // 380, so the line ends after this character.
                if (revCurrentPos > frameSize)
                {
                    // EndedWrap is flagged when this character may not end a line and is neither
                    // first on the line nor last in the text; StartWrap when the next character
                    // may not begin a line. Both reset currentPos to this character's start, so
                    // remainWidth is measured without it.
                    if (charCounter > 0 && myParent.typeSetting.IsLineEndWrap(WrapIndex, TextList[i][0])
                        && i != TextList.Count - 1)   // 次に文字がくることを確認してラインフラグを立てる
                    {
                        listAttr.Add(LineAttributes.EndedWrap);
                        currentPos = leftPos;
                    }
                    if (i + 1 < TextList.Count &&
                        myParent.typeSetting.IsLineStartWrap(WrapIndex, TextList[i + 1][0]))
                    {
                        listAttr.Add(LineAttributes.StartWrap);
                        currentPos = leftPos;
                    }
                    LineIndexList[i] = LayoutLineIndex;
                    // In vertical text the space added after this character is removed again,
                    // since it falls at the line end.
                    if (Dir == true && spaceAdjAfter > 0)
                        currentPos -= spaceAdjAfter;
                    // Characters of a line ended by overflow are marked as auto-wrapped; the
                    // character at i stays on this line.
                    for (int j = startIndex; j <= i; j++)
                        listLineAutoFeed[j] = true;
                    break;
                }
                else
                {
                    // The character fits, so the next one starts at the end of its advance.
                    LineIndexList[i] = LayoutLineIndex;
                    leftPos = currentPos;
                }
            }
            AllCharIsDigit = false;
            // A leftover below 0.5 counts as a full line: with frameSize 380, currentPos 379.7
            // gives remainWidth 0, while 360 gives 20 and flags RemainWidth.
            if (frameSize - currentPos > 0.5)
            {
                listAttr.Add(LineAttributes.RemainWidth);
                remainWidth = frameSize - currentPos;
            }
            else
                remainWidth = 0;

            // endIndex is inclusive. If the loop ran off the end of TextList it is clamped to the
            // last index, and that final line is marked as not auto-wrapped.
            endIndex = i;
            if (!(endIndex < TextList.Count))//末尾
            {
                endIndex = TextList.Count - 1;
                for (int j = startIndex; j <= endIndex; j++)
                    listLineAutoFeed[j] = false;
            }
            // A line holding only a carriage return has no glyph to align, so its cursor follows
            // the entry paragraph's justification. Values 0 or 3 place it at StPos, 2 or 4 centre
            // it, and any other value puts it at the end; e.g. StPos 0 with remainWidth 200 puts
            // it at 100 when centred.
            if (startIndex == endIndex && TextList[endIndex][0] == '\r')
            {
                // 改行のみの行は段落の揃えに合わせてカーソルを配置
                if (ParaJustifyList[paraCounterReal] == 0 ||
                    ParaJustifyList[paraCounterReal] == 3)
                {
                    if (Dir == false)
                        cursorPosList[startIndex] = new Point(StPos, lPos);
                    else
                        cursorPosList[startIndex] = new Point(lPos, StPos);
                }
                else if (ParaJustifyList[paraCounterReal] == 2 ||
                         ParaJustifyList[paraCounterReal] == 4)
                {
                    if (Dir == false)
                        cursorPosList[startIndex] = new Point(StPos + remainWidth / 2, lPos);
                    else
                        cursorPosList[startIndex] = new Point(lPos, StPos + remainWidth / 2);
                }
                else
                {
                    if (Dir == false)
                        cursorPosList[startIndex] = new Point(StPos + remainWidth, lPos);
                    else
                        cursorPosList[startIndex] = new Point(lPos, StPos + remainWidth);
                }
            }

            // The flags come back in the order they were added.
            return listAttr.ToArray();
        }
    }
}
