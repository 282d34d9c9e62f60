/*
 * Lays out the characters of a vertical text area in columns. It resets overflow and link state,
 * clears the chained areas after this one, and, when this area continues a chain, copies its share
 * of text and attributes from the source area. It then fills parallel per-character lists
 * (formatted text, font, size, style, color, shift, widths and the bearings used for character
 * tightening) and builds one line at a time through GetAttributesOneLine, pulling each line's end
 * back for wrap rules and runs that may not be split before padding or shifting it for its
 * justification. Each finished line moves the cross-column offset on by its largest font size
 * times the line spacing percent. When the next line no longer fits in Width, the rest is handed
 * on through ShiftTextDataToNextParagraph; afterwards horizontal alignment, all-select ranges and
 * caret indexes of chained areas are settled, with GetBearingLeftAndRightVert supplying glyph
 * bearings for line-end brackets.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Timers;
using C1.WPF;
using System.Xml.Serialization;


namespace fit.BookDesigner
{
    /// <summary>
    /// テキストエリアクラス
    /// </summary>
    public partial class TextArea : System.Windows.Controls.Control, System.Windows.IWeakEventListener, System.IServiceProvider, ItemExtendProperty
    {
        /// <summary>
        /// 縦書き時のレイアウト計算
        /// </summary>
        public void DoLayoutVert()
        {
            // Per-layout state is reset first: LayoutLineIndex is incremented once per line built
            // by the loop below, and limittedCount stays -1 unless a line does not fit and the
            // text is cut at that index.
            LayoutLineIndex = 0;
            limittedCount = -1;
            errorOccured = false;
            OverflowArea = false;    //オーバーフロー状態解除
            // ts is the parent's shared TypeSetting; its character-type, line-start, line-end and
            // no-divide rules drive all line breaking below.
            TypeSetting ts = this.myParent.typeSetting;

            // listFT gets one FormattedText (or null for a carriage return) per character in the
            // attribute pass, so it must start empty to stay index-aligned with TextList.
            if (listFT.Count > 0) listFT.Clear();

            #region テキストのリンクを解除

            int indexTemp = 0;
            // When a link name is set and that object exists on the parent canvas, it is cached in
            // NextTextArea; an already cached NextTextArea is kept as it is.
            if (LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName, false, ref indexTemp, (Canvas)Parent) != null)
                if (NextTextArea == null)
                    NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName, false, ref indexTemp, (Canvas)Parent);
            //連結解除
            TextArea TextAreaTemp;
            // Walks the chain after this area, emptying each successor and setting its
            // LinkTextStringIndex and limittedCount back to -1; the walk stops at the first
            // successor whose LinkTextStringIndex is already -1, so areas beyond it are left
            // untouched.
            for (TextAreaTemp = NextTextArea; TextAreaTemp != null; TextAreaTemp = TextAreaTemp.NextTextArea)
            {
                if (TextAreaTemp.LinkTextStringIndex != -1)
                {
                    TextAreaTemp.TextList.Clear();
                    TextAreaTemp.InvalidateVisual();     //オブジェクトが過去に存在した痕跡を消す
                }
                else
                {
                    break;
                }
                // Both fields get -1 through the chained assignment, so the successor no longer
                // counts as linked in later walks of this chain.
                TextAreaTemp.limittedCount = TextAreaTemp.LinkTextStringIndex = -1;
                TextAreaTemp.OverflowArea = false;    //オーバーフロー状態解除
            }

            //前にリンクしたテキストボックスの内容をコピーする
            if (PastTextArea != null && LinkTextStringIndex != -1)
            {
                // A continuation area rebuilds its text from its LinkTextStringIndex to the end of
                // the source; e.g. LinkTextStringIndex 40 and a 100-character source give TextList
                // characters 40 to 99, 60 entries.
                TextList.Clear();
                // OriginTextArea is the source when set; RootTextArea is used only when it is
                // null.
                if (OriginTextArea != null)
                {
                    for (int i = LinkTextStringIndex; i < OriginTextArea.TextList.Count; i++)
                        TextList.Add(OriginTextArea.TextList[i]);
                    // AttrList is rebuilt from the same start index as the text, so attribute
                    // lookups by character index below read the continued range.
                    AttrList.Clear();
                    for (int i = LinkTextStringIndex; i < OriginTextArea.AttrList.Count; i++)
                        AttrList.Add(OriginTextArea.AttrList[i]);
                }
                else
                {
                    for (int i = LinkTextStringIndex; i < RootTextArea.TextList.Count; i++)
                        TextList.Add(RootTextArea.TextList[i]);
                    AttrList.Clear();
                    for (int i = LinkTextStringIndex; i < RootTextArea.AttrList.Count; i++)
                        AttrList.Add(RootTextArea.AttrList[i]);
                }
            }

            #endregion

            #region リストのクリア & サイズ設定

            while (widthList.Count < TextList.Count) widthList.Add(0);
            while (widthListOrg.Count < TextList.Count) widthListOrg.Add(0);
            while (heightList.Count < TextList.Count) heightList.Add(0);
            // posList and cursorPosList keep one entry more than TextList, the last being the
            // caret slot after the final character; posList is trimmed to that size, while the
            // width, height and bearing lists only grow, so their entries past TextList.Count can
            // remain from a longer earlier text.
            if (posList.Count > TextList.Count + 1) posList.RemoveRange(TextList.Count + 1, (posList.Count - (TextList.Count + 1)));
            for (; posList.Count < TextList.Count + 1; posList.Add(new Point())) ;
            // cursorPosList is only grown, never trimmed, so it can be longer than TextList.Count
            // + 1.
            for (; cursorPosList.Count < TextList.Count + 1; cursorPosList.Add(new Point())) ;
            while (spaceAdjList.Count < TextList.Count) spaceAdjList.Add(0);   //スペース調整リスト
            // LineIndexList and listLineAutoFeed are grown in the same loop so they keep one
            // length.
            while (LineIndexList.Count < TextList.Count) { LineIndexList.Add(0); listLineAutoFeed.Add(false); }  //行インデックスリスト   
            while (LBearingList.Count < TextList.Count) LBearingList.Add(0.0);
            // RBearingList and ExistMojiTsumeList are grown together in the same way.
            while (RBearingList.Count < TextList.Count) { RBearingList.Add(0.0); ExistMojiTsumeList.Add(false); }
            // These lists are refilled by Add in the attribute pass starting from index 0, so they
            // are emptied here rather than resized.
            if (listOutline.Count > 0) listOutline.Clear();
            if (listColor.Count > 0) listColor.Clear();
            if (listShift.Count > 0) listShift.Clear();
            if (NoDispCharList.Count > 0) NoDispCharList.Clear();
            if (listBracketShiftSt.Count > 0) listBracketShiftSt.Clear();
            if (listBracketShiftEx.Count > 0) listBracketShiftEx.Clear();
            if (listLineSp.Count > 0) listLineSp.Clear();
            if (listFontSizeEm.Count > 0) listFontSizeEm.Clear();
            if (listBold.Count > 0) listBold.Clear();
            if (listItalic.Count > 0) listItalic.Clear();
            if (listUnderline.Count > 0) listUnderline.Clear();
            if (listFontName.Count > 0) listFontName.Clear();
            if (listFontNameE.Count > 0) listFontNameE.Clear();
            if (listAlphabet.Count > 0) listAlphabet.Clear();
            if (listHorzInVert.Count > 0) listHorzInVert.Clear();
            if (listHorzInVertStIndex.Count > 0) listHorzInVertStIndex.Clear();
            if (listHorzInVertExIndex.Count > 0) listHorzInVertExIndex.Clear();
            listPosAdjustFlg.Clear();
            listProportional.Clear(); listForceR270.Clear(); listFTv.Clear(); ListSuperScript.Clear(); ListSubScript.Clear();
            //テキスト描画装飾を利用する場合
            if (this.myParent.actSettings.TextDispTuning)
            {
                while (listTextGeom.Count < TextList.Count) listTextGeom.Add(null);
            }
            // dicIndexToOrgFontSz is emptied on every layout, whatever the TextDispTuning setting.
            dicIndexToOrgFontSz.Clear();

            #endregion

            #region 文字属性情報の解析

            // listTypes gets one CharTypes array per character; a carriage return gets only
            // IsSeparator.
            listTypes = new List<TypeSetting.CharTypes[]>();
            // listCharSpaceWithoutSep holds charSp + charSpExtra per character (0 for a carriage
            // return) and is passed to GetAttributesOneLine and to the caret offset at the end of
            // the text; listExplicitStyle is filled by that call through ref.
            List<double> listCharSpaceWithoutSep = new List<double>();
            List<bool> listExplicitStyle = new List<bool>();

            //文字種を決定
            listTxtType = new List<int>();
            // listTxtType receives a type code per character of TextList and is passed unchanged
            // to the line builder.
            this.myParent.typeSetting.AnalyzeTextForCharType(TextList, ref listTxtType);

            // These are passed by ref into GetTextAttributeSpecificPos, so whatever it leaves for
            // one character is the starting value for the next; lineSp is reused later as the
            // percentage in the line advance.
            int lineSp = 100;
            double charSpExtra = 0, charSp = 0;
            bool outline = false, IsBold = false, IsItalic = false, IsUnderline = false;
            for (int i = 0; i < TextList.Count; ++i)
            {
                // Per-character outputs are reset on every iteration; name and nameE start at the
                // default font name, which a carriage return keeps as its recorded font.
                double fontEm = 0;
                double charShift = 0;
                Brush brushTemp = null;
                Color col = Colors.Transparent;
                string name = "ＭＳ 明朝", nameE = "ＭＳ 明朝";
                //TextList中のEmObj,CharSp,NameObj以外の情報を取得
                if (TextList[i][0] == '\x0D')
                {
                    // A carriage return gets null formatted text, neutral attributes and height 0,
                    // but its font size is still looked up, so it takes part in the largest-size
                    // scan of the line it ends; it then skips the shared tail below.
                    listFT.Add(null);
                    listFTv.Add(null);
                    // A bearing of -1 together with a false ExistMojiTsumeList entry marks a
                    // character without tightening.
                    LBearingList[i] = RBearingList[i] = -1;
                    listTypes.Add(new TypeSetting.CharTypes[] { TypeSetting.CharTypes.IsSeparator });
                    listCharSpaceWithoutSep.Add(0);
                    listOutline.Add(false);             //アウトライン                                    
                    listBold.Add(false);
                    listItalic.Add(false);
                    listUnderline.Add(false);
                    listFontName.Add(name);
                    listFontNameE.Add(nameE);
                    listColor.Add(Colors.Transparent);
                    listShift.Add(0);
                    listBracketShiftSt.Add(0);
                    listBracketShiftEx.Add(0);
                    listLineSp.Add(0);
                    listHorzInVert.Add(false);
                    listAlphabet.Add(false);
                    listForceR270.Add(false);
                    fontEm = GetFontSizeEm4SpecificPos(i);
                    listFontSizeEm.Add(fontEm);       //フォントサイズ
                    listProportional.Add(false);
                    ListSuperScript.Add(false);
                    ListSubScript.Add(false);
                    heightList[i] = 0;
                    listPosAdjustFlg.Add(false);
                    ExistMojiTsumeList[i] = false;
                    NoDispCharList.Add(false);
                    continue;
                }
                else
                {
                    // For every other character the type set and FormattedText come from the
                    // attributes at this position; the ref arguments return the style values
                    // stored in the tail of this iteration.
                    listTypes.Add(this.myParent.typeSetting.GetCharTypes(TextList[i][0]));
                    FormattedText ft = GetTextAttributeSpecificPos(i, Dir, ref outline, ref fontEm, ref brushTemp, ref charShift,
                        ref lineSp, ref charSp, ref IsBold, ref IsItalic, ref name, ref nameE, ref col, ref IsUnderline, ref charSpExtra);
                    listFT.Add(ft);

                    //プロポーショナルフォント情報
                    int typefaceIndex = this.myParent.GetFontListIndexFromNameJ(nameE);
                    // Proportional flag: a Latin character whose nameE is not in the Japanese font
                    // list is looked up in the Latin list; any other character uses the Japanese
                    // list by name. A flag that is null or false gives false, since only == true
                    // is tested.
                    if (typefaceIndex == -1 && this.myParent.typeSetting.IsLatin(TextList[i][0]) && ft != null)
                    {
                        typefaceIndex = this.myParent.GetFontListIndexFromNameE(nameE);
                        if (typefaceIndex != -1)
                            listProportional.Add(this.myParent.ProportionalFlagsE[typefaceIndex] == true);
                        else
                            listProportional.Add(false);
                    }
                    else
                    {
                        typefaceIndex = this.myParent.GetFontListIndexFromNameJ(name);
                        listProportional.Add(this.myParent.ProportionalFlagsJ[typefaceIndex] == true);
                    }

                    // Latin characters keep their horizontal FormattedText width and height; the
                    // vertical width is swapped in later when the character is set upright or
                    // rotated.
                    if (this.myParent.typeSetting.IsLatin(TextList[i][0]) && ft != null)
                    {
                        //使用するフォントを横書きでの幅にしてレイアウトしておき、縦書きの文字切替時に縦フォント用の幅に差し替える
                        widthList[i] = widthListOrg[i] = ft.Width;
                        heightList[i] = ft.Height;
                        // The tightening ratio for this position is a percentage; 0 or less means
                        // no tightening.
                        int mojitumeRatioTemp = GetMojitumeRatio4Pos(i);
                        //カタカナかどうかを判別
                        bool IsKata = ts.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, TextList[i][0]);
                        bool IsJapan = true;
                        //ひらがな、カタカナ、その他の日本語用に日本語用のフォント番号を取得
                        int fontTypefaceIndex = this.myParent.GetFontListIndexFromNameJ(IsKata ? name : nameE);
                        if(fontTypefaceIndex==-1&&!myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, TextList[i][0]))
                        {
                            fontTypefaceIndex = this.myParent.GetFontListIndexFromNameE(nameE);
                            IsJapan = false;
                        }
                        //プロポーショナルフラグがNULLなら持たせる
                        if (IsJapan && this.myParent.ProportionalFlagsJ[fontTypefaceIndex] == null)
                        {
                            System.Windows.Media.GlyphTypeface typeface = null;
                            this.myParent.ProportionalFlagsJ[fontTypefaceIndex] = IsProportionalFont(nameE, false, ref typeface);
                            this.myParent.FontName2TypefaceList[fontTypefaceIndex] = typeface;
                        }
                        // The Latin cache is filled only when the index is valid and the flag list
                        // is long enough to hold it.
                        if (!IsJapan && fontTypefaceIndex >= 0 && this.myParent.ProportionalFlagsE.Count > fontTypefaceIndex && this.myParent.ProportionalFlagsE[fontTypefaceIndex] == null)
                        {
                            System.Windows.Media.GlyphTypeface typeface = null;
                            this.myParent.ProportionalFlagsE[fontTypefaceIndex] = IsProportionalFont(nameE, true, ref typeface);
                            this.myParent.FontName2TypefaceListE[fontTypefaceIndex] = typeface;
                        }
                        // Tightening skips the ideographic space U+3000 and the ASCII space;
                        // bearings are scaled by font size and ratio, e.g. fontEm 20, a top
                        // bearing of 0.1 and ratio 50 give LBearingList 20 * 0.1 * 0.5 = 1.
                        if (mojitumeRatioTemp > 0 && TextList[i][0] != 0x3000 && TextList[i][0] != 0x0020)
                        {
                            double ratioTemp = mojitumeRatioTemp / 100.0;
                            ushort glyphIndex4EvenWidthTemp = 0;
                            double leftBearingTemp4EvenTemp = 0.0;
                            double rightBearingTemp4EvenTemp = 0.0;
                            if (IsJapan)
                            {
                                glyphIndex4EvenWidthTemp = GetGlyphIndex(this.myParent.FontName2TypefaceList[fontTypefaceIndex], TextList[i][0]);
                                // Top and bottom bearings are used when AutoHtoV is on and the
                                // character is not forced to R270, or when it is set horizontally
                                // within the column; otherwise left and right bearings are read.
                                if (!(AutoHtoV == false || listForceR270[i]) || listHorzInVert[i])
                                {
                                    if (IsKata)
                                    {
                                        leftBearingTemp4EvenTemp = this.myParent.FontName2TypefaceList[fontTypefaceIndex].TopSideBearings[glyphIndex4EvenWidthTemp];
                                        rightBearingTemp4EvenTemp = this.myParent.FontName2TypefaceList[fontTypefaceIndex].BottomSideBearings[glyphIndex4EvenWidthTemp];
                                    }
                                    else
                                    {
                                        // Katakana read the typeface's TopSideBearings and
                                        // BottomSideBearings directly; other characters get theirs
                                        // through GetTopAndBottomBearing with the Japanese font
                                        // name.
                                        FontBearingInfo leftAndRight = this.myParent.GetTopAndBottomBearing(name, glyphIndex4EvenWidthTemp, this.myParent.FontName2TypefaceList[fontTypefaceIndex]);
                                        leftBearingTemp4EvenTemp = leftAndRight.TopSideBearing;
                                        rightBearingTemp4EvenTemp = leftAndRight.BottomSideBearing;
                                    }
                                }
                                else
                                {
                                    leftBearingTemp4EvenTemp = this.myParent.FontName2TypefaceList[fontTypefaceIndex].LeftSideBearings[glyphIndex4EvenWidthTemp];
                                    rightBearingTemp4EvenTemp = this.myParent.FontName2TypefaceList[fontTypefaceIndex].RightSideBearings[glyphIndex4EvenWidthTemp];
                                }
                            }
                            else
                            {
                                // The Latin font branch follows the same rule, always going
                                // through GetTopAndBottomBearing for the vertical case.
                                glyphIndex4EvenWidthTemp = GetGlyphIndex(this.myParent.FontName2TypefaceListE[fontTypefaceIndex], TextList[i][0]);
                                if (!(AutoHtoV == false || listForceR270[i]) || listHorzInVert[i])
                                {
                                    FontBearingInfo leftAndRight = this.myParent.GetTopAndBottomBearing(nameE, glyphIndex4EvenWidthTemp, this.myParent.FontName2TypefaceListE[fontTypefaceIndex]);
                                    leftBearingTemp4EvenTemp = leftAndRight.TopSideBearing;
                                    rightBearingTemp4EvenTemp = leftAndRight.BottomSideBearing;
                                }
                                else
                                {
                                    leftBearingTemp4EvenTemp = this.myParent.FontName2TypefaceListE[fontTypefaceIndex].LeftSideBearings[glyphIndex4EvenWidthTemp];
                                    rightBearingTemp4EvenTemp = this.myParent.FontName2TypefaceListE[fontTypefaceIndex].RightSideBearings[glyphIndex4EvenWidthTemp];
                                }
                            }
                            // Glyph bearings are em-relative, so they are multiplied by fontEm to
                            // get layout units and by the ratio to tighten only part of them.
                            LBearingList[i] = fontEm * leftBearingTemp4EvenTemp * ratioTemp;
                            RBearingList[i] = fontEm * rightBearingTemp4EvenTemp * ratioTemp;
                            ExistMojiTsumeList[i] = true;
                        }
                        else
                        {
                            // Without tightening the -1 sentinel is stored, which later checks
                            // read through ExistMojiTsumeList.
                            LBearingList[i] = RBearingList[i] = -1;
                            ExistMojiTsumeList[i] = false;
                        }
                    }
                    else
                    {
                        // Non-Latin characters advance by the font size, one full em along the
                        // column.
                        widthList[i] = widthListOrg[i] = fontEm;
                        int fontTypefaceIndex = this.myParent.GetFontListIndexFromNameJ(name);
                        //プロポーショナルフラグがNULLなら持たせる
                        if (fontTypefaceIndex >= 0 && this.myParent.ProportionalFlagsJ.Count > fontTypefaceIndex && this.myParent.ProportionalFlagsJ[fontTypefaceIndex] == null)
                        {
                            System.Windows.Media.GlyphTypeface typeface = null;
                            this.myParent.ProportionalFlagsJ[fontTypefaceIndex] = IsProportionalFont(name, false, ref typeface);
                            this.myParent.FontName2TypefaceList[fontTypefaceIndex] = typeface;
                        }
                        int mojitumeRatio4EvenSpacingTemp = GetMojitumeRatio4Pos(i);
                        // Glyph metrics are read when tightening applies or the font is
                        // proportional; the horizontal glyph index is first mapped to its vertical
                        // form, so vertical alternates are measured.
                        if ((mojitumeRatio4EvenSpacingTemp > 0 && TextList[i][0] != 0x3000) || listProportional[i])
                        {
                            double ratioTemp = mojitumeRatio4EvenSpacingTemp / 100.0;
                            ushort gIndex = GetGlyphIndex(this.myParent.FontName2TypefaceList[fontTypefaceIndex], TextList[i][0]);
                            //VGlyph処理
                            gIndex = GetVertGlyphIndexFromHorzGid(gIndex, name);

                            // The advance height is scaled by the font size, like the bearings
                            // subtracted below.
                            if (listProportional[i]) heightList[i] = fontEm * this.myParent.FontName2TypefaceList[fontTypefaceIndex].AdvanceHeights[gIndex];

                            // For a proportional font the height becomes the advance height minus
                            // both scaled bearings; e.g. fontEm 20, advance 1.0, bearings 0.05 and
                            // 0.05 at ratio 100 give 20 - 1 - 1 = 18.
                            if (mojitumeRatio4EvenSpacingTemp > 0 && TextList[i][0] != (char)0x3000)
                            {
                                double leftBearingTemp4EvenTemp = this.myParent.FontName2TypefaceList[fontTypefaceIndex].TopSideBearings[gIndex];
                                double rightBearingTemp4EvenTemp = this.myParent.FontName2TypefaceList[fontTypefaceIndex].BottomSideBearings[gIndex];
                                LBearingList[i] = fontEm * leftBearingTemp4EvenTemp * ratioTemp;
                                RBearingList[i] = fontEm * rightBearingTemp4EvenTemp * ratioTemp;
                                if (listProportional[i])
                                    heightList[i] -= LBearingList[i] + RBearingList[i];
                                ExistMojiTsumeList[i] = true;
                            }
                        }
                        else
                        {
                            LBearingList[i] = RBearingList[i] = -1;
                            ExistMojiTsumeList[i] = false;
                        }
                    }
                    // The shared tail records the style values returned for this character;
                    // listAlphabet starts false, and spaceAdjList and LineIndexList entries are
                    // reset to 0.
                    listCharSpaceWithoutSep.Add(charSp + charSpExtra);
                    listOutline.Add(outline);
                    listShift.Add(charShift);
                    listBracketShiftSt.Add(0);
                    listBracketShiftEx.Add(0);
                    listLineSp.Add(lineSp);
                    listFontSizeEm.Add(fontEm);       //フォントサイズ
                    listBold.Add(IsBold);
                    listItalic.Add(IsItalic);
                    listUnderline.Add(IsUnderline);

                    listFontName.Add(name);
                    listFontNameE.Add(nameE);
                    listColor.Add(col);
                    listAlphabet.Add(false);
                    spaceAdjList[i] = 0;   //スペース調整リスト
                    LineIndexList[i] = 0;  //行インデックスリスト
                    listPosAdjustFlg.Add(false);
                    NoDispCharList.Add(false);

                    // A space whose FormattedText has zero width is given half the font size, e.g.
                    // 10 for size 20.
                    if (ft != null && ft.Width == 0 && TextList[i][0] == ' ')
                        widthList[i] = listFontSizeEm[i] / 2.0;
                }
            }

            //段落単位用のリストを作成
            MakeSomeListForParagraphUnit();
            //ここまで文字属性情報の解析

            #endregion

            #region 1行ずつのレイアウト設定

            List<Point> posListTemp = new List<Point>();
            // Line state threaded through GetAttributesOneLine by ref: posStartTemp and posEndTemp
            // are the first and last index of the current line, evenWidthTemp the length available
            // along the column, remainWidthTemp what is left of it, and increaseLSpTemp the
            // cross-column offset where the line starts.
            int posStartTemp = 0, posStartOutTemp = 0, posEndTemp = 0, paraPosStartTemp = 0,
                justifyTemp = 0, sttTemp = 0, chPosTemp = 0, lastIndexTemp = 0;
            double remainWidthTemp = 0, sttRemainTemp = 0, evenWidthTemp = 0, increaseLSpTemp = 0;

            // Each pass builds one line; the loop ends at the end of the text or when the next
            // line would not fit within Width.
            while (true)
            {
                //1行分の文字の属性情報を取得
                bool IsTxt = false;
                // chPosTemp keeps the paragraph start from before this call, used to look up
                // ParaJustifyList, and sttTemp the previous line's end, used as a lower bound by
                // the no-divide checks.
                chPosTemp = paraPosStartTemp;
                sttTemp = posEndTemp;
                LineAttributes[] atr = GetAttributesOneLine(posStartTemp, listCharSpaceWithoutSep, ref posListTemp, ref remainWidthTemp,
                    increaseLSpTemp, ref posStartOutTemp, ref posEndTemp, ref listExplicitStyle, listTxtType, ref IsTxt, ref paraPosStartTemp, ref justifyTemp,
                    ref sttRemainTemp, ref evenWidthTemp, ref lastIndexTemp);
                LayoutLineIndex++;

                //1行終了後のレイアウト調整
                bool IsIncludeLF = false, IsAdjustedFirstChar = false, IsAdjustedEndChar = false, IsAdjustedNoDevide = false;
                // A line is treated as ended by a line feed when its attributes include IncludeLF
                // or lack RemainWidth; such lines get the generic end padding below only if wrap
                // rules moved their end.
                if (IsExistSpecificAttr(LineAttributes.IncludeLF, atr))
                    IsIncludeLF = true;
                else if (!IsExistSpecificAttr(LineAttributes.RemainWidth, atr))
                    IsIncludeLF = true;

                bool IsEndCharWrap;
                bool lineSpFound = false;
                double maxSizeTemp = 0;

                // Line spacing starts from the default attribute and is replaced by the last
                // character in the line that has its own line spacing, found by scanning
                // backwards; the same scan finds the largest font size in the line.
                lineSp = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING, DefAttr);
                for (int posI = posEndTemp; posI >= posStartTemp; posI--)
                {
                    if (posI < AttrList.Count && GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING, AttrList[posI]) != null && !lineSpFound)
                    {
                        lineSp = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING, AttrList[posI]);
                        lineSpFound = true;
                    }
                    if (maxSizeTemp < listFontSizeEm[posI])
                        maxSizeTemp = listFontSizeEm[posI];
                }

                // The original end and remaining length are saved so the wrap adjustments can be
                // undone when they would collapse the line.
                int stOriginalTemp = posEndTemp;
                double remainWidthOriginalTemp = remainWidthTemp;
                // Repeats until the end stops moving: each pass may pull posEndTemp back for a
                // line-end-wrap character, for a following line-start-wrap character, or for a
                // no-divide run.
                while (true)
                {
                    IsEndCharWrap = false;
                    // A character that may not end a line is moved to the next line, except when
                    // it is the last character of the text.
                    if (ts.IsLineEndWrap(WrapIndex, TextList[posEndTemp][0]) && posEndTemp != TextList.Count - 1)
                    {
                        --posEndTemp;
                        IsAdjustedEndChar = IsEndCharWrap = true;
                    }

                    //インラインスタイル禁則
                    else if (TextList[posEndTemp][0] != (char)0x0D && posEndTemp + 1 < TextList.Count && ts.IsLineStartWrap(WrapIndex, TextList[posEndTemp + 1][0]))
                    {
                        // When the next character may not start a line, the end moves back one,
                        // and the loop below also takes back any run of such characters plus one
                        // character before them. Example: A B C 」 with the end at C moves the end
                        // to B, so C starts the next line together with 」.
                        --posEndTemp;
                        IsAdjustedFirstChar = IsEndCharWrap = true;
                        bool chRemainTemp = false;
                        if (posEndTemp + 1 < TextList.Count && myParent.typeSetting.IsLineStartWrap(WrapIndex, TextList[posEndTemp + 1][0])) chRemainTemp = true;
                        for (int i = posEndTemp; i > 0; --i)
                        {
                            if (myParent.typeSetting.IsLineStartWrap(WrapIndex, TextList[i][0]))
                            {
                                --posEndTemp;
                                if (!Dir)
                                {
                                    // When Dir is false the remaining length is recomputed from
                                    // the X position and width of the new end character.
                                    remainWidthTemp = evenWidthTemp - (posList[posEndTemp].X + widthList[posEndTemp]);
                                }
                                chRemainTemp = true;
                            }
                            else
                            {
                                if (chRemainTemp)
                                {
                                    --posEndTemp;
                                    if (!Dir)
                                    {
                                        remainWidthTemp = evenWidthTemp - (posList[posEndTemp].X + widthList[posEndTemp]);
                                    }
                                }
                                break;
                            }
                        }
                    }
                    // When the end character and the one before it are no-divide characters,
                    // mojisu counts the whole run (e.g. no-divide at end, end-1 and end-2 gives 3)
                    // and the end moves back by it, unless that lands exactly on the previous
                    // line's end; if only the next character is no-divide, the end moves back one.
                    if (ts.IsNoDevideChar(WrapIndex, TextList[posEndTemp][0]) && posEndTemp + 1 < TextList.Count && posEndTemp - 1 > 0)
                    {
                        int groupMarkIdx = posEndTemp;
                        if (ts.IsNoDevideChar(WrapIndex, TextList[posEndTemp - 1][0]))
                        {
                            groupMarkIdx = posEndTemp - 1;
                            int mojisu = 2;
                            for (int i = posEndTemp - 2; i >= 0; --i, ++mojisu)
                            {
                                if (!ts.IsNoDevideChar(WrapIndex, TextList[i][0])) break;
                            }
                            if (sttTemp != posEndTemp - mojisu)
                            {
                                posEndTemp -= mojisu;
                                IsEndCharWrap = IsAdjustedNoDevide = true;
                            }
                        }
                        else if (posEndTemp + 1 < TextList.Count && ts.IsNoDevideChar(WrapIndex, TextList[posEndTemp + 1][0]))
                        {
                            if (sttTemp != posEndTemp - 1)
                            {
                                posEndTemp -= 1;
                                IsEndCharWrap = IsAdjustedNoDevide = true;
                            }

                        }
                        // After a moved run, if the character at groupMarkIdx (the end, or the one
                        // before it when both were no-divide) is the prolonged sound mark U+30FC,
                        // the end moves back one more.
                        if (IsAdjustedNoDevide)
                            if (TextList[groupMarkIdx][0] == (char)0x30FC && posEndTemp > 1)
                            {
                                posEndTemp--;
                            }
                    }
                    else if (posEndTemp + 1 < TextList.Count && !AutoHtoV)
                    {
                        //新しいテキストに移る際の不具合対策として
                        //行の始まり禁則だけじゃなく、数字などの禁則要素を探る
                        bool resCheck = CheckNoDevideStrings(ref posEndTemp, sttTemp);
                        // Reached only when AutoHtoV is off and the end is not a no-divide
                        // character; a true result counts as a no-divide move and repeats the
                        // loop.
                        if (resCheck) IsEndCharWrap = IsAdjustedNoDevide = true;
                    }

                    // If the moves reach the line start, the original end and remaining length are
                    // restored and the break is kept where the line builder put it.
                    if (posEndTemp <= posStartTemp)
                    {
                        posEndTemp = stOriginalTemp;
                        remainWidthTemp = remainWidthOriginalTemp;
                        break;
                    }
                    else if (!IsEndCharWrap) break;
                }

                // After any wrap move the remaining length is recomputed from the new end's Y:
                // evenWidthTemp 300, Y 260 and width 20 leave 20 for a rotated Latin character;
                // AutoHtoV uses the font size instead of the width, and other cases use Y alone.
                if (IsAdjustedNoDevide | IsAdjustedFirstChar | IsAdjustedEndChar)
                {
                    if (listAlphabet[posEndTemp] && (!AutoHtoV || listForceR270[posEndTemp]))
                    {
                        remainWidthTemp = evenWidthTemp - (posList[posEndTemp].Y + widthList[posEndTemp]);
                    }
                    else if (AutoHtoV)
                    {
                        remainWidthTemp = evenWidthTemp - (posList[posEndTemp].Y - widthList[posEndTemp] + listFontSizeEm[posEndTemp]);
                    }
                    else
                    {
                        remainWidthTemp = evenWidthTemp - posList[posEndTemp].Y;
                    }
                }

                //EndCharにエクステンドブラケットを含んでいたら、その部分のぶら下がり分を事前に考慮して整列
                int posEndCharTemp = (TextList[posEndTemp][0] != (char)0x0D) ? posEndTemp : posEndTemp - 1;
                // When the last visible character (skipping a trailing carriage return) is an
                // IsExBracket character in a non-proportional font, its shift is its bottom
                // bearing times BracketJustify4LineBE percent times font size; e.g. 0.4, 50 and 20
                // give 0.4 * 50 / 100 * 20 = 4.
                if (listProportional.Count > posEndCharTemp && listTypes.Count > posEndCharTemp && posEndCharTemp >= 0 && !listProportional[posEndCharTemp] && ts.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[posEndCharTemp]))
                {
                    double extraRation = 0;
                    int typefaceIndex = 0;
                    bool IsJapaneseChar = true;
                    typefaceIndex = GetFontTypefaceInfoAndFontIndex(this.myParent.typeSetting, listFontName[posEndCharTemp], listFontNameE[posEndCharTemp], posEndCharTemp, ref IsJapaneseChar);
                    // With no typeface index the shift stays 0.
                    if (typefaceIndex >= 0)
                    {
                        double leftBearingTemp4EvenTemp = 0;
                        double rightBearingTemp4EvenTemp = 0;
                        GetBearingLeftAndRightVert(IsJapaneseChar, typefaceIndex, posEndCharTemp, ref leftBearingTemp4EvenTemp, ref rightBearingTemp4EvenTemp);
                        extraRation = rightBearingTemp4EvenTemp * this.myParent.BracketJustify4LineBE / 100;
                    }
                    listBracketShiftEx[posEndCharTemp] = listFontSizeEm[posEndCharTemp] * extraRation;
                }


                // Characters in the line, not counting a trailing carriage return; e.g.
                // posStartTemp 10 and posEndTemp 14 ending in 0x0D give 4.
                int lineCountTemp = posEndTemp - posStartTemp + 1;
                if (TextList[posEndTemp][0] == (char)0x0D) --lineCountTemp;

                // For paragraph justification values 4 and 3 the remaining length is recomputed
                // from the end caret position plus its size, minus any tightening bearings, and
                // then corrected for an IsExBracket last character.
                if ((ParaJustifyList[chPosTemp] == 4 || ParaJustifyList[chPosTemp] == 3))
                {
                    //例)MS Worldでの行末の半角スペースはぶら下げるのでパディング計算から除く
                    int posEndCharTempTemp = (TextList[posEndTemp][0] != (char)0x0D) ? posEndTemp : posEndTemp - 1;
                    double remainWidthOrg = remainWidthTemp;
                    remainWidthTemp = evenWidthTemp - (cursorPosList[posEndTemp].Y + ((TextList[posEndTemp][0] != (char)0x0D) ? listFontSizeEm[posEndTemp] : 0) - (ExistMojiTsumeList[posEndTemp] ? RBearingList[posEndTemp] + LBearingList[posEndTemp] : 0));
                    if (listAlphabet[posEndTemp] && AutoHtoV == false && listForceR270[posEndTemp] == false && !listHorzInVert[posEndTemp])
                        remainWidthTemp = evenWidthTemp - (posList[posEndTemp].Y + widthList[posEndTemp] - (ExistMojiTsumeList[posEndTemp] ? RBearingList[posEndTemp] : 0));
                    if (posEndCharTempTemp > 0)
                        remainWidthTemp = AdjustRemainWidthOnLastCharIsExBracket(remainWidthOrg, posEndCharTempTemp);

                    // A trailing ASCII space not set horizontally is hidden, and only the original
                    // end space adds its advance back to the remaining length; further spaces
                    // right after it are pulled into the line and hidden too, as long as non-space
                    // text still follows later.
                    int endTemp = posEndTemp;
                    while (true)
                    {
                        bool nilexist = false;
                        for (int i = posEndTemp + 1; i < TextList.Count; ++i)
                            if (TextList[i][0] != (char)0x20)
                            {
                                nilexist = true;
                                break;
                            }
                        if (TextList[posEndTemp][0] == (char)0x20 && listHorzInVert[posEndTemp] == false)
                        {
                            if (endTemp == posEndTemp)
                                if (AutoHtoV)
                                    remainWidthTemp += listFontSizeEm[posEndTemp];
                                else
                                    remainWidthTemp += widthList[posEndTemp];
                            NoDispCharList[posEndTemp] = true;
                        }
                        if (nilexist && TextList.Count > posEndTemp + 1 && TextList[posEndTemp + 1][0] == (char)0x20)
                            ++posEndTemp;
                        else break;
                    }
                }

                //行末アジャスト
                if (lineCountTemp == 1 && justifyTemp == (int)ToolbarBD.JustifyOneLine.JUSTIFIED)
                    justifyTemp = (int)ToolbarBD.JustifyOneLine.LAST_CENTER;
                // A one-character JUSTIFIED line has just been turned into LAST_CENTER, so it is
                // never spread; UNADJUSTED leaves all positions as built.
                if (justifyTemp == (int)ToolbarBD.JustifyOneLine.UNADJUSTED)
                {
                }
                else if ((justifyTemp == (int)ToolbarBD.JustifyOneLine.LAST_CENTER || justifyTemp == (int)ToolbarBD.JustifyOneLine.LAST_RIGHT) &&
                    (posStartTemp < posEndTemp || (posStartTemp == posEndTemp && TextList[posStartTemp][0] != (char)0x0D)))
                {
                    // LAST_CENTER and LAST_RIGHT move every position of a non-empty line down the
                    // column by the remaining length, or half of it when centering; e.g. 30
                    // remaining with LAST_CENTER shifts each character by 15.
                    int posEndCharTempTemp = (TextList[posEndTemp][0] != (char)0x0D) ? posEndTemp : posEndTemp - 1;
                    if (listAlphabet[posEndCharTempTemp] && AutoHtoV == false && listForceR270[posEndCharTempTemp] == false && !listHorzInVert[posEndCharTempTemp])
                        remainWidthTemp = evenWidthTemp - (posList[posEndCharTempTemp].Y + widthList[posEndCharTempTemp] - (ExistMojiTsumeList[posEndCharTempTemp] ? RBearingList[posEndCharTempTemp] : 0));
                    if (posEndCharTempTemp > 0)
                        remainWidthTemp = AdjustRemainWidthOnLastCharIsExBracket(remainWidthTemp, posEndCharTempTemp);

                    double padEven = remainWidthTemp;
                    if (justifyTemp == (int)ToolbarBD.JustifyOneLine.LAST_CENTER)
                        padEven = remainWidthTemp / 2;
                    for (int posI = posStartTemp; posI <= posEndTemp; posI++)
                    {
                        posList[posI] = new Point(posList[posI].X, posList[posI].Y + padEven);
                        cursorPosList[posI] = new Point(cursorPosList[posI].X, cursorPosList[posI].Y + padEven);
                    }
                }
                else if (((!IsIncludeLF && posEndTemp + 1 < TextList.Count) | IsAdjustedEndChar | IsAdjustedFirstChar) && posStartTemp < posEndTemp)
                {
                    // Otherwise a line that wraps without a line feed, or whose end was moved by
                    // wrap rules, is padded by PaddingSpaceToOneLine; JUSTIFIED is passed as
                    // LAST_LEFT here, since full spreading is left to the paragraph check below.
                    int posEndCharTempTemp = (TextList[posEndTemp][0] != (char)0x0D) ? posEndTemp : posEndTemp - 1;
                    if (justifyTemp == (int)ToolbarBD.JustifyOneLine.JUSTIFIED)
                        PaddingSpaceToOneLine(posStartTemp, posEndCharTempTemp, remainWidthTemp, ToolbarBD.JustifyOneLine.LAST_LEFT, evenWidthTemp);
                    else
                        PaddingSpaceToOneLine(posStartTemp, posEndCharTempTemp, remainWidthTemp, (ToolbarBD.JustifyOneLine)justifyTemp, evenWidthTemp);
                }

                // The next line starts one pitch further across: largest font size times lineSp
                // percent, e.g. size 20 and lineSp 150 add 30.
                increaseLSpTemp += maxSizeTemp * lineSp / 100;

                //均等割り付けの場合で改行文字でない時は段落最下行の場合以外、段落最後の行（改行文字の前の行）で割り付ける
                if (justifyTemp != (int)ToolbarBD.JustifyOneLine.LAST_CENTER &&
                    posStartTemp < posEndTemp && (!(posEndTemp + 1 < TextList.Count || ParaJustifyList[chPosTemp] != (int)ToolbarBD.ParaJustify.Justify) ||
                     (chPosTemp != paraPosStartTemp && (ParaJustifyList[chPosTemp] == (int)ToolbarBD.ParaJustify.Justify))))
                {
                    // Spreading applies when the paragraph is Justify and the line is either the
                    // last of the text or one after which the paragraph start moved, and the line
                    // is not LAST_CENTER and has more than one character.
                    int posEndCharTempTemp = (TextList[posEndTemp][0] != (char)0x0D) ? posEndTemp : posEndTemp - 1;
                    PaddingSpaceToOneLine(posStartTemp, posEndCharTempTemp, remainWidthTemp, ToolbarBD.JustifyOneLine.JUSTIFIED, evenWidthTemp);
                }

                //終端
                if (!(posEndTemp + 1 < TextList.Count))
                {

                    // At the end of the text the caret slot after the last character is set; its
                    // offset along the column is size plus size times spacing per thousand, e.g.
                    // 20 + 20 * 100 / 1000 = 22, using the width instead for an upright wide
                    // alphanumeric and subtracting tightening bearings unless it is an IsStBracket
                    // character.
                    int ope = TextList.Count - 1;
                    Point lastCursorPos = cursorPosList[ope];
                    double yVertOffset = listFontSizeEm[ope] + listFontSizeEm[ope] * listCharSpaceWithoutSep[ope] / 1000;
                    if (ts.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[ope]) && listHorzInVert[ope] == false && AutoHtoV == false)
                        yVertOffset = widthList[ope] + listFontSizeEm[ope] * listCharSpaceWithoutSep[ope] / 1000;
                    if (ExistMojiTsumeList[ope] && !ts.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[ope]))
                        yVertOffset -= RBearingList[ope] + LBearingList[ope];
                    // After a final carriage return the caret moves to a new line at
                    // increaseLSpTemp, starting at the default or paragraph start indent, or at
                    // the middle of the column for Middle and Justify paragraphs, or at its far
                    // end for value 1.
                    if (TextList[posEndTemp][0] == (char)0x0D)
                    {
                        double indent = 0;
                        if (GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr) != null)
                            indent = (double)GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr);
                        if (chPosTemp < ParaIndentStList.Count && ParaIndentStList[chPosTemp] != 0) indent = ParaIndentStList[chPosTemp];
                        cursorPosList[ope + 1] = new Point(increaseLSpTemp, indent);
                        if (ParaJustifyList[chPosTemp] == (int)ToolbarBD.ParaJustify.Middle || ParaJustifyList[chPosTemp] == (int)ToolbarBD.ParaJustify.Justify)
                            cursorPosList[ope + 1] = new Point(increaseLSpTemp, sttRemainTemp + evenWidthTemp / 2);
                        else if (ParaJustifyList[chPosTemp] == 1)    //右寄せ
                            cursorPosList[ope + 1] = new Point(increaseLSpTemp, sttRemainTemp + evenWidthTemp);

                        // If that new line would not fit in Width and the carriage return's own
                        // caret also overflows, its caret is placed right after the previous
                        // character, and the following slot copies that position.
                        if (increaseLSpTemp + maxSizeTemp > this.Width)
                        {
                            if (cursorPosList[posEndTemp].X + maxSizeTemp > this.Width)
                            {
                                if (listAlphabet[posEndTemp - 1] && AutoHtoV == false)
                                    cursorPosList[posEndTemp] = new Point(cursorPosList[posEndTemp - 1].X, cursorPosList[posEndTemp - 1].Y + widthList[posEndTemp - 1]);
                                else
                                    cursorPosList[posEndTemp] = new Point(cursorPosList[posEndTemp - 1].X, cursorPosList[posEndTemp - 1].Y + listFontSizeEm[posEndTemp - 1]);
                            }
                            if (cursorPosList.Count > posEndTemp + 1)
                                cursorPosList[posEndTemp + 1] = new Point(cursorPosList[posEndTemp].X, cursorPosList[posEndTemp].Y);
                        }
                    }
                    else
                    {
                        cursorPosList[ope + 1] = new Point(lastCursorPos.X, lastCursorPos.Y + yVertOffset);
                    }
                    break;
                }
                // The next line begins right after the adjusted end, so characters moved back by
                // wrap rules start it.
                posStartTemp = posEndTemp + 1;

                //次の文字が１文字入らないなら、また次行のオーバーフローとなる文字をカーソルを合わせずに排除する
                bool continueTemp = false;
                if (posStartTemp < TextList.Count)
                {
                    // When the line just built ended at a carriage return and the next line would
                    // not fit, the caret is switched off through SetCaretOnOff.
                    if (increaseLSpTemp + maxSizeTemp > this.Width && TextList[posEndTemp][0] == (char)0x0D)
                    {
                        SetCaretOnOff(false);
                    }
                    // If even the first character of the next line does not fit across Width,
                    // layout stops here: limittedCount records that index and
                    // ShiftTextDataToNextParagraph is called with it.
                    if (increaseLSpTemp + listFontSizeEm[posStartTemp] > this.Width)
                    {
                        continueTemp = true;
                    }
                }
                if (continueTemp)
                {
                    //リンク先以降にこの行が加わるのでリンク先以降のテキストを次テキストにリンクさせて元に戻す
                    limittedCount = posStartTemp;
                    ShiftTextDataToNextParagraph(posStartTemp, false);
                    break;
                }
            }

            //水平位置を決定
            LocateToHorzAlignment();

            //リンクしている限り、次テキストエリア最初までを全選択状態とする処理
            if (AllSelectMode && PastTextArea != null)
            {
                // In all-select mode a continuation area selects from 0 to the next linked area's
                // start, counted from its own LinkTextStringIndex, or to the end of the root text;
                // e.g. this area at 40 and the next at 100 give selectRangeEnd 60.
                selectRangeBegin = 0;
                if (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
                    selectRangeEnd = NextTextArea.LinkTextStringIndex - LinkTextStringIndex;
                else selectRangeEnd = RootTextArea.TextList.Count - LinkTextStringIndex;
            }
            else if (AllSelectMode && NextTextArea != null && NextTextArea.LinkTextStringIndex != -1)
                selectRangeEnd = NextTextArea.LinkTextStringIndex;

            //FormattedTextSymbolsなどの特殊操作デザインによるテキストのカーソルが次テキストの飛ぶのを防止
            if (NextTextArea != null && RootTextArea != null && RootTextArea == this)
            {
                // Only the root area resets the caret index of chained areas whose
                // LinkTextStringIndex is -1, and not while DontResetCurrentPos is set.
                for (TextArea textAreaTemp = NextTextArea; textAreaTemp != null; textAreaTemp = textAreaTemp.NextTextArea)
                {
                    if (!DontResetCurrentPos && textAreaTemp.LinkTextStringIndex == -1 && textAreaTemp.currentPos != 0)
                        textAreaTemp.currentPos = 0;
                }
            }

            // DontResetCurrentPos lasts for a single layout, since it is cleared here every time.
            DontResetCurrentPos = false;

            #endregion
        }

        /// <summary>
        /// 縦書き時の左右ベアリングを取得
        /// </summary>
        /// <param name="IsJapanFont">和文フォントか</param>
        /// <param name="fontIdx">フォントのインデックス</param>
        /// <param name="charIndex">文字のインデックス</param>
        /// <param name="LeftBearing">出力：左ベアリング</param>
        /// <param name="RightBearing">出力：右ベアリング</param>
        private void GetBearingLeftAndRightVert(bool IsJapanFont, int fontIdx, int charIndex, ref double LeftBearing, ref double RightBearing)
        {
            // The bearings returned are the glyph's em-relative values without font-size scaling;
            // the caller multiplies them by the bracket setting and the font size.
            int charIndexTemp = charIndex;
            //ベアリング計算
            ushort gIndex = 0;
            if (IsJapanFont)
            {
                gIndex = GetGlyphIndex(this.myParent.FontName2TypefaceList[fontIdx], TextList[charIndexTemp][0]);
                // For a Japanese font, non-Latin characters always use top and bottom bearings of
                // their vertical glyph; Latin characters use left and right bearings when AutoHtoV
                // is off or R270 is forced while not set horizontally, and top and bottom
                // otherwise.
                if (!((AutoHtoV == false || listForceR270[charIndexTemp]) && !listHorzInVert[charIndexTemp]) || !myParent.typeSetting.IsLatin(TextList[charIndexTemp][0]))
                {
                    // Only non-Latin glyph indexes are mapped to the vertical form; Latin ones
                    // keep the horizontal glyph.
                    if(!myParent.typeSetting.IsLatin(TextList[charIndexTemp][0]))
                        gIndex = GetVertGlyphIndexFromHorzGid(gIndex, listFontName[charIndexTemp]);
                    LeftBearing = this.myParent.FontName2TypefaceList[fontIdx].TopSideBearings[gIndex];
                    RightBearing = this.myParent.FontName2TypefaceList[fontIdx].BottomSideBearings[gIndex];
                }
                else
                {
                    LeftBearing = this.myParent.FontName2TypefaceList[fontIdx].LeftSideBearings[gIndex];
                    RightBearing = this.myParent.FontName2TypefaceList[fontIdx].RightSideBearings[gIndex];
                }
            }
            else
            {
                // For a Latin font the choice matches the Latin case above, without any vertical
                // glyph mapping.
                gIndex = GetGlyphIndex(this.myParent.FontName2TypefaceListE[fontIdx], TextList[charIndexTemp][0]);
                if (!(AutoHtoV == false || listForceR270[charIndexTemp]) || listHorzInVert[charIndexTemp])
                {
                    LeftBearing = this.myParent.FontName2TypefaceListE[fontIdx].TopSideBearings[gIndex];
                    RightBearing = this.myParent.FontName2TypefaceListE[fontIdx].BottomSideBearings[gIndex];
                }
                else
                {
                    LeftBearing = this.myParent.FontName2TypefaceListE[fontIdx].LeftSideBearings[gIndex];
                    RightBearing = this.myParent.FontName2TypefaceListE[fontIdx].RightSideBearings[gIndex];
                }
            }
        }
    }
}
