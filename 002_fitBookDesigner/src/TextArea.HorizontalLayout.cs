/*
 * Lays out a text area's characters into lines and fills the per-character position lists that
 * drawing and the caret use. DoLayoutHorz first resets linked follow-on areas and copies this
 * area's slice of the shared text. It then builds parallel per-character lists such as widths,
 * bearings, font sizes, proportional flags and colours. In its line loop, GetAttributesOneLine
 * places one line, line-breaking rules pull the break point back, and the leftover width is
 * recomputed and spread by the justify mode. Text past Height goes to
 * ShiftTextDataToNextParagraph, and the two private helpers decide how much of a line-final
 * closing bracket or punctuation width is given back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Timers;

namespace fit.BookDesigner {
  public partial class TextArea : Control, IWeakEventListener, IServiceProvider, ItemExtendProperty {
    /// <summary>
    /// Rebuilds every per-character list from TextList, then places characters into posList and
    /// cursorPosList one line per outer loop pass. The lists here are only grown, never shrunk, so
    /// entries past TextList.Count keep values from earlier passes.
    /// </summary>
    public void DoLayoutHorz() {
      TypeSetting typeSetting = myParent.typeSetting;

      Stopwatch sw = new Stopwatch();
      sw.Start();

      #region 調整行1行1段落モードの場合
      // A previous one-line adjustment changed the indents, so the saved values are restored and
      // its flags cleared before layout starts from the user's settings.
      if(DoAdjustOneLineAtFirst) {
        // もとに戻す
        SetDefaultAttr(TEXTATTR.TEXTATTR_INDENT_ST, OrgIndent1BeforeAdjOneLine);
        SetDefaultAttr(TEXTATTR.TEXTATTR_INDENT_EX, OrgIndent2BeforeAdjOneLine);

        FontSmallRatio4AdjOneLine = 0;
        DoAdjustOneLineAtFirst = false;
        DoAdjustFontSizeAtFirst = false;
      }
      #endregion

      OverflowArea = false;
      // Taken before the chain below is reset, so the next area is still invalidated at the end if
      // it was linked before this pass.
      int orgLinkTextIndex = NextTextArea != null ? NextTextArea.LinkTextStringIndex : -1;

      // 繋げるべきテキストエリアがまとまってきちんとレイアウトされていないときに、レイアウトするようにする


      int rft = 0;
      // The linked area is looked up by LinkName among the children of this control's Canvas
      // parent, only while NextTextArea is still unset.
      if(LinkName != "" && myParent.GetObjectFromCanvasByName(LinkName, false, ref rft, (Canvas)Parent) != null && NextTextArea == null) NextTextArea = (TextArea)myParent.GetObjectFromCanvasByName(LinkName, false, ref rft, (Canvas)Parent);

      // Clears every following area whose LinkTextStringIndex is not -1 and sets that index to -1.
      // This pass then refills them from this area's overflow. The walk stops at the first area
      // that is not linked.
      if(NextTextArea != null) {
        TextArea nt = NextTextArea;
        while(nt != null) {
          if(nt.LinkTextStringIndex != -1) {
            nt.TextList.Clear();
            if(myParent.actSettings.TextDispTuning) nt.listFT.Clear();
            nt.InvalidateLayout = true;
            nt.InvalidateVisual();
            nt.OverflowArea = false;
            nt.LinkTextStringIndex = -1;
            nt = nt.NextTextArea;
          } else
            break;
        }
      }

      LayoutLineIndex = 0;
      // limittedCount stays -1 unless a line overflows Height, in which case it becomes the index
      // of the first character not shown.
      limittedCount = -1;
      errorOccured = false;
      // リンクしているボックスの場合はテキストがクリアされていて、大本からリンクしたテキストを持ってくる事
      if(PastTextArea != null && LinkTextStringIndex != -1) {
        TextList.Clear();
        if(OriginTextArea != null) {
          for(int i = LinkTextStringIndex; i < OriginTextArea.TextList.Count; i++) TextList.Add(OriginTextArea.TextList[i]);
          AttrList.Clear();
          for(int i = LinkTextStringIndex; i < OriginTextArea.AttrList.Count; i++) AttrList.Add(OriginTextArea.AttrList[i]);
        } else {
          for(int i = LinkTextStringIndex; i < RootTextArea.TextList.Count; i++) TextList.Add(RootTextArea.TextList[i]);
          AttrList.Clear();
          for(int i = LinkTextStringIndex; i < RootTextArea.AttrList.Count; i++) AttrList.Add(RootTextArea.AttrList[i]);
        }
      }

      #region キャッシュを使って一気にレイアウト
      // listFT caches one FormattedText per character and survives between passes only when
      // TextDispTuning is on.
      if(listFT.Count > 0) {
        if(!myParent.actSettings.TextDispTuning) listFT.Clear();
      }
      while(widthList.Count < TextList.Count) widthList.Add(0);
      while(widthListOrg.Count < TextList.Count) widthListOrg.Add(0);
      while(posList.Count < TextList.Count + 1) posList.Add(new System.Windows.Point());
      while(cursorPosList.Count < TextList.Count + 1) cursorPosList.Add(new System.Windows.Point());
      while(spaceAdjList.Count < TextList.Count) spaceAdjList.Add(0);
      // These loops size the lists to at least TextList.Count; posList and cursorPosList get one
      // extra slot for the caret after the last character. LineIndexList grows with
      // listLineAutoFeed, and RBearingList grows with ExistMojiTsumeList.
      while(LineIndexList.Count < TextList.Count) {
        LineIndexList.Add(0);
        listLineAutoFeed.Add(false);
      }
      while(LBearingList.Count < TextList.Count) LBearingList.Add(0);
      while(RBearingList.Count < TextList.Count) {
        RBearingList.Add(0);
        ExistMojiTsumeList.Add(false);
      }
      while(listParagraphIndex.Count < TextList.Count) listParagraphIndex.Add(0);

      // These lists are refilled with Add in the character loop, so they are emptied first to keep
      // entry i matching character i; the script lists are used only when printing.
      if(listOutline.Count > 0) listOutline.Clear();
      if(listLineSp.Count > 0) listLineSp.Clear();
      if(listColor.Count > 0) listColor.Clear();
      if(listShift.Count > 0) listShift.Clear();
      if(NoDispCharList.Count > 0) NoDispCharList.Clear();
      if(listBracketShiftSt.Count > 0) listBracketShiftSt.Clear();
      if(listBracketShiftEx.Count > 0) listBracketShiftEx.Clear();
      if(listFontSizeEm.Count > 0) listFontSizeEm.Clear();
      if(listProportional.Count > 0) listProportional.Clear();
      if(listFontName.Count > 0) listFontName.Clear();
      if(listFontNameE.Count > 0) listFontNameE.Clear();
      if(listUnderline.Count > 0) listUnderline.Clear();
      if(ForPrint && ListSuperScript.Count > 0) ListSuperScript.Clear();
      if(ForPrint && ListSubScript.Count > 0) ListSubScript.Clear();

      listTypes = new List<TypeSetting.CharTypes[]>();
      List<double> listSpace = new List<double>();
      List<bool> listAutoInd = new List<bool>();

      // 行割ルーチンで形態素解析するのに使う
      listTxtType = new List<int>();
      // The character-kind list for the whole text is built once before the loop and later passed
      // into GetAttributesOneLine for each line.
      myParent.typeSetting.AnalyzeTextForCharType(TextList, ref listTxtType);

      // Line spacing is a percentage, 100 being single spacing. It and the flags below are
      // declared outside the loop and passed by ref, so each character starts from the previous
      // character's values.
      int orgLineSpaceVal = 100;
      // 同じ行の単語の属性を調べる
      bool orgfOutline = false;
      bool orgfColoring = false;
      bool orgfDecoration = false;
      bool orgfUnderline = false;
      // Counts the '\r' entries passed so far and is stored as each ordinary character's paragraph
      // index; in "ab\rc", a and b get 0 and c gets 1.
      int linechgcount = 0;

      // Each TextList entry is a string, but only its first character is examined.
      for(int ci = 0; ci < TextList.Count; ++ci) {
        #region DrawingContext.DrawTextに渡すテキスト書式情報オブジェクトを得る
        double orgFontSize = 0;

        Brush orgColor = null;
        Color grcol = Colors.Transparent;
        double orgShift = 0;
        double orgSpace = 0;
        double orgExtraSpace = 0;
        string fntname = "";
        string fntname2 = "";

        // A paragraph break adds neutral placeholder values to every list so that indices stay
        // aligned; bearings of -1 mark that no squeezing applies.
        if(TextList[ci][0] == '\r') {
          // With tuning on and slot ci already cached, the slot is overwritten with null;
          // otherwise a null is appended.
          if(!myParent.actSettings.TextDispTuning || !(listFT.Count > ci)) listFT.Add(null);
          else if(listFT.Count > ci) listFT[ci] = null;

          LBearingList[ci] = RBearingList[ci] = -1;
          listTypes.Add(new TypeSetting.CharTypes[] { TypeSetting.CharTypes.IsSeparator });
          listSpace.Add(0);
          listOutline.Add(false);
          listColor.Add(Colors.Transparent);
          listShift.Add(0);
          listBracketShiftSt.Add(0);
          listBracketShiftEx.Add(0);
          listLineSp.Add(0);
          // The em size of a '\r' is still recorded because an empty line later takes its height
          // from it.
          orgFontSize = GetFontSizeEm4SpecificPos(ci);

          orgFontSize = GetFontSizeEm4SpecificPos(ci);

          listFontSizeEm.Add(orgFontSize);
          listProportional.Add(false);
          listFontName.Add(fntname);
          listFontNameE.Add(fntname2);
          ExistMojiTsumeList[ci] = false;
          if(ForPrint) {
            ListSuperScript.Add(false);
            ListSubScript.Add(false);
          }
          listUnderline.Add(false);
          NoDispCharList.Add(false);
          ++linechgcount;
        } else {
          listParagraphIndex[ci] = linechgcount;
          // Returns the measured glyph for position ci and writes the resolved attributes into the
          // ref variables.
          FormattedText ft = GetTextAttributeSpecificPos(ci, Dir, ref orgfOutline, ref orgFontSize, ref orgColor, ref orgShift, ref orgLineSpaceVal,
                    ref orgSpace, ref orgfColoring, ref orgfDecoration, ref fntname, ref fntname2, ref grcol, ref orgfUnderline, ref orgExtraSpace);  // 夫々の文字情報を得る
          if(!myParent.actSettings.TextDispTuning || !(listFT.Count > ci)) listFT.Add(ft);
          // With tuning on, a null result falls back to the cached glyph from an earlier pass.
          if(myParent.actSettings.TextDispTuning && ft == null && listFT[ci] != null) ft = listFT[ci];
          listFontName.Add(fntname);
          listFontNameE.Add(fntname2);
          int ttno = 0;
          bool isJapanFont = true;
          // Returns the font's index and reports whether it is the Japanese font; a negative index
          // skips the bearing and proportional lookups below.
          ttno = GetFontTypefaceInfoAndFontIndex(typeSetting, fntname, fntname2,
                ci, ref isJapanFont);
          listFontSizeEm.Add(orgFontSize);

          widthList[ci] = ft.Width;

          // 半角スペースと全角スペースの幅が0になるので、強制的にフォントサイズから幅を代入する
          if(ft.Width == 0 && TextList[ci][0] == 12288) widthList[ci] = listFontSizeEm[ci];
          // A zero-width ASCII space gets half the em size, e.g. 10 for a 20-unit font; the line
          // above gives a zero-width U+3000 ideographic space the full em.
          if(ft.Width == 0 && TextList[ci][0] == ' ') widthList[ci] = listFontSizeEm[ci] / 2;
          // 全角英数字が続く場合はカーニング値で直前の文字幅を調整する
          if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, typeSetting.GetCharTypes(TextList[ci][0]))) {
            // Kerning between two consecutive wide alphanumerics changes the earlier one's width
            // by amt thousandths of that width, e.g. amt -50 on width 20 gives 19. A character
            // right after a '\r' is skipped.
            if(ci > 0 && TextList[ci - 1][0] != '\r') // 直前の文字が1文字目でないこと
              if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[ci - 1])) {
                short amt = 0;
                if(typeSetting.GetKerningShiftValue(TextList[ci - 1][0], TextList[ci][0], ref amt))
                  widthList[ci - 1] += widthList[ci - 1] * (amt / 1000.0);
              }
          }

          // A non-Japanese font uses ProportionalFlagsE. A Latin character in a Japanese font is
          // checked against the actual font. Other characters use ProportionalFlagsJ, and an index
          // out of range counts as not proportional.
          if(!isJapanFont && ttno >= 0 && myParent.ProportionalFlagsE.Count > ttno) listProportional.Add(myParent.ProportionalFlagsE[ttno] == true);
          else if(ttno >= 0 && myParent.ProportionalFlagsJ.Count > ttno) {
            if(typeSetting.IsLatin(TextList[ci][0])) {
              GlyphTypeface orgGTface = null;
              listProportional.Add(IsProportionalFont(fntname, true, ref orgGTface, true));
            } else listProportional.Add(myParent.ProportionalFlagsJ[ttno] == true);
          } else listProportional.Add(false);


          // 詰め対象文字（プロポートリアルフォントでもプロポーショナルで幅をとっていない文字を詰める！）
          int LBRratio = GetMojitumeRatio4Pos(ci);
          // The position's ratio is a percentage applied to font bearings given in em units. For
          // example, em 20, right bearing 0.1 and ratio 50 give 1.0. Except for closing brackets,
          // a non-proportional character's width loses that right bearing.
          if(LBRratio > 0 && TextList[ci][0] != 12288 && TextList[ci][0] != ' ' && ttno >= 0) {
            double mojituRatio = LBRratio / 100.0;
            double LBearing = 0;
            double RBearing = 0;
            GetBearingLeftAndRight(isJapanFont, ttno, ci, fntname2, ref LBearing, ref RBearing);
            LBearingList[ci] = listFontSizeEm[ci] * LBearing * mojituRatio;
            RBearingList[ci] = listFontSizeEm[ci] * RBearing * mojituRatio;
            if(!typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsExBracket, TextList[ci][0]))
              if(!listProportional[ci])
                widthList[ci] = ft.Width - RBearingList[ci];
            ExistMojiTsumeList[ci] = true;
          } else {
            LBearingList[ci] = RBearingList[ci] = -1;
            ExistMojiTsumeList[ci] = false;
          }

          // The remaining lists are appended for this character. The colour cast expects a
          // SolidColorBrush from the attribute lookup.
          TypeSetting.CharTypes[] chartype = myParent.typeSetting.GetCharTypes(TextList[ci][0]);
          listTypes.Add(chartype);
          listSpace.Add(orgSpace + orgExtraSpace);
          listOutline.Add(orgfOutline);
          listColor.Add(((SolidColorBrush)orgColor).Color);
          listShift.Add(orgShift);
          listBracketShiftSt.Add(0);
          listBracketShiftEx.Add(0);
          listLineSp.Add(orgLineSpaceVal);
          // These entries are reset here and filled in by the line layout routines.
          spaceAdjList[ci] = 0;
          LineIndexList[ci] = 0;
          listUnderline.Add(orgfUnderline);
          NoDispCharList.Add(false);
        }
        #endregion DrawingContext.DrawTextに渡すテキスト書式情報オブジェクトを得る
      }
      // Runs once all per-character lists are complete and before the line loop, which reads
      // ParaJustifyList and ParaIndentStList.
      MakeSomeListForParagraphUnit();
      #endregion キャッシュを使って一気にレイアウト

      List<System.Windows.Point> pointList = new List<System.Windows.Point>();

      // fromIndex is the first character of the current line and posCount its last; both advance
      // line by line until the text ends or overflows.
      int fromIndex = 0;
      int toIndex = 0; // レイアウト最終文字列
      int posCount = 0;
      int justifyMode = 0;
      int fOldFontJustify = 0;
      int oldFromIndex = -1;
      double remainWidth = 0;
      double remainWidthSum = 0;
      double maxPosX = 0;
      double posY = 0;
      double lineOriginX = 0;
      int countJustifyInLine = 0;
      int last_g_si = 0;

      #region 一行BOXに表示する文字列を探してレイアウトする
      while(true) { // 一行BOXに表示する文字列を探してレイアウトする
        bool fAlphabet = false;
        // last_g_si is taken before GetAttributesOneLine updates it, and oldFromIndex then selects
        // the paragraph settings used for this line.
        oldFromIndex = last_g_si;
        int lastPosCount = posCount;

        #region  一行BOXに表示する文字列の実質の表示幅を決定
        // Places characters from fromIndex on, sets posCount to the last one that fits,
        // remainWidth to the unused width and maxPosX to the line width. The returned flags say
        // whether the line ended at a '\r' or left width over.
        LineAttributes[] lineAttributes = GetAttributesOneLine(fromIndex, listSpace, ref pointList, ref remainWidth, posY, ref toIndex, ref posCount, ref listAutoInd, listTxtType, ref fAlphabet, ref last_g_si,
                    ref justifyMode, ref lineOriginX, ref maxPosX, ref fOldFontJustify);  // fromIndex<=toIndex
        remainWidthSum += remainWidth;
        countJustifyInLine++;
        LayoutLineIndex++;
        #endregion 一行BOXに表示する文字列の実質の表示幅を決定

        bool fDone = false;
        bool modified = false;
        bool modReturn = false;
        bool modBackNextlineNoDevide = false;
        bool modWrapAfter = false;
        // Kept so that if the line-breaking rules would leave the line empty, the original break
        // is restored.
        int orgamt = posCount;
        double orgRemain = remainWidth;

        #region 改行文字の絡む処理
        // Repeats while a rule moved the break point, since each move can bring a new character to
        // the line end.
        while(true) {
          modified = false;
          if(posCount >= TextList.Count || TextList.Count == 0) {
            break;
          }
          // A character that may not end a line is pushed to the next line, unless it is the last
          // character of the text.
          if(typeSetting.IsLineEndWrap(WrapIndex, TextList[posCount][0]) && !(posCount == TextList.Count - 1)) { // 行末禁則文字は追い出して改行"（［｛〔〈《「『【＼＄（［｛｢£¥＼＄＠＃
            posCount--;
            modReturn = modified = true;
          } else if(TextList[posCount][0] != '\r' && posCount + 1 < TextList.Count && typeSetting.IsLineStartWrap(WrapIndex, TextList[posCount + 1][0])) {
            posCount--;
            modWrapAfter = modified = true; // 行頭にきたら改行有りでレイアウトし直す"！？?!　゛゜ヽヾゝゞ々仝〃，．・）］｝、。，.,) 	]};･・＞≫）］｝｢！？?! 　゛゜ヽヾゝゞ々仝〃ー
            bool inLineStartWrapRun = false;
            if(posCount + 1 < TextList.Count && myParent.typeSetting.IsLineStartWrap(WrapIndex, TextList[posCount + 1][0])) inLineStartWrapRun = true;
            for(int i = posCount; i > 0; i--)
              if(myParent.typeSetting.IsLineStartWrap(WrapIndex, TextList[i][0])) {
                posCount--;
                if(!Dir) remainWidth = maxPosX - (posList[posCount].X + widthList[posCount]);
                inLineStartWrapRun = true;
              } else {
                if(inLineStartWrapRun) {
                  posCount--;
                  if(!Dir) remainWidth = maxPosX - (posList[posCount].X + widthList[posCount]);
                }
                break;
              }
          } else if(IsExistSpecificAttr(LineAttributes.IncludeLF, lineAttributes)) {
            fDone = true;
          } else if(!IsExistSpecificAttr(LineAttributes.RemainWidth, lineAttributes)) {
            fDone = true;
          }


          // Characters that must not be separated move to the next line together. With indices 8
          // to 10 such characters and 7 not, num counts to 3 and the break moves from 10 to 7,
          // unless that returns to the previous line's end.
          if(posCount + 1 < TextList.Count && posCount - 1 > 0 && typeSetting.IsNoDevideChar(WrapIndex, TextList[posCount][0])) { // 分離禁止文字にかかったら
            int firstI = posCount;
            #region 分離禁止文字の前である場合
            if(typeSetting.IsNoDevideChar(WrapIndex, TextList[posCount - 1][0])) { // 分離禁止文字の前である場合
              firstI = posCount - 1;
              int num = 2;
              // 分離禁止文字の前の連続1の数を探して、その前から改行
              for(int zi = posCount - 2; zi >= 0; zi--, num++)
                if(!typeSetting.IsNoDevideChar(WrapIndex, TextList[zi][0])) break;
              if(lastPosCount != posCount - num) {
                posCount -= num;
                modBackNextlineNoDevide = modified = true; // 分離禁止文字があったら
              }
            } else if(posCount + 1 < TextList.Count && typeSetting.IsNoDevideChar(WrapIndex, TextList[posCount + 1][0]) && lastPosCount != posCount - 1) { // 分離禁止文字が続いたらその前から改行(前の文字が分離禁止文字の前である場合)
              posCount--;
              modBackNextlineNoDevide = modified = true;
            }
            // 長音記号「ー」に対する処理
            if(modBackNextlineNoDevide && TextList[firstI][0] == 0x30fc && posCount > 1) {
              posCount--;
            }
            #endregion
          } else if(posCount + 1 < TextList.Count) {
            // Other than the single-character cases above, multi-character no-divide strings are
            // checked and may move posCount.
            bool movedForNoDevide = CheckNoDevideStrings(ref posCount, lastPosCount);
            if(movedForNoDevide) modified = modBackNextlineNoDevide = true;
          }

          // If the moves left nothing after fromIndex, the first break and its width are kept so
          // that every line has at least one character.
          if(posCount <= fromIndex) {
            posCount = orgamt;
            remainWidth = orgRemain;
            break; // 1文字もない場合はボーツと抜ける。
          }

          // もともと行できまっていたが、禁則処理で前に押し出されなかった場合のみ、元の文字数にする
          if(!modified) break;
        }
        #endregion 改行文字の絡む処理

        #region 行末追い出しによる残りの幅を修正
        // After a move, the unused width is measured from the new last character. In the Dir
        // layout the Y axis is used, with the measured width for unrotated Latin and the em size
        // otherwise.
        if(modBackNextlineNoDevide | modWrapAfter | modReturn)
          if(!Dir) remainWidth = maxPosX - (posList[posCount].X + widthList[posCount]);
          else {
            if(listAlphabet[posCount] && (!AutoHtoV || listForceR270[posCount])) remainWidth = maxPosX - (posList[posCount].Y + widthList[posCount]);
            else remainWidth = maxPosX - (posList[posCount].Y + listFontSizeEm[posCount]);
          }
        #endregion 行末追い出しによる残りの幅を修正

        // The last visible character, stepping over a trailing '\r'.
        int orgWidthCalcIndex = (TextList.Count > 0 && TextList[posCount][0] != '\r') ? posCount : posCount - 1;
        #region remainWidthの最終調整
        // プロポーショナルでないフォントで行末が閉じ括弧の場合
        if(listProportional.Count > orgWidthCalcIndex && listTypes.Count > orgWidthCalcIndex && orgWidthCalcIndex >= 0 && !listProportional[orgWidthCalcIndex] && typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[orgWidthCalcIndex])) {
          double LB = 0;
          int fontIdx = 0;
          bool isJapanFont = true;
          fontIdx = GetFontTypefaceInfoAndFontIndex(typeSetting, listFontName[orgWidthCalcIndex], listFontNameE[orgWidthCalcIndex],
                orgWidthCalcIndex, ref isJapanFont);
          if(fontIdx >= 0) {
            double LBr = 0;
            double RBr = 0;
            GetBearingLeftAndRight(isJapanFont, fontIdx, orgWidthCalcIndex, listFontNameE[orgWidthCalcIndex],
                    ref LBr, ref RBr);
            // A non-proportional closing bracket at the line end gets a shift of em × right
            // bearing × BracketJustify4LineBE/100, e.g. 20 × 0.5 × 50/100 = 5.
            LB = RBr * myParent.BracketJustify4LineBE / 100.0;
          }

          listBracketShiftEx[orgWidthCalcIndex] = listFontSizeEm[orgWidthCalcIndex] * LB;  // リストにもセットして、文字単位調整にも対応させておく
        }
        #endregion remainWidthの最終調整


        #region 行の最大ラインスペースを調べる
        bool fLineSpFound = false;
        // Scanning back from the line end, the last character with its own spacing attribute
        // overrides the default, and the tallest em size in the line is found.
        orgLineSpaceVal = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING, DefAttr); // 全体の属性のデフォルトラインスペース
        double tmpMaxFSize = 0;
        for(int i = posCount; i >= fromIndex; i--) {
          if(i < AttrList.Count && GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING, AttrList[i]) != null && !fLineSpFound) {
            orgLineSpaceVal = (int)GetObjectAttr(TEXTATTR.TEXTATTR_LINE_SPACING, AttrList[i]);
            fLineSpFound = true;
          }

          if(tmpMaxFSize < listFontSizeEm[i]) tmpMaxFSize = listFontSizeEm[i];
        }
        // An empty line, holding only its '\r', takes that break's size as its height.
        if(fromIndex == posCount && TextList[posCount][0] == '\r') tmpMaxFSize = listFontSizeEm[posCount];
        #endregion 行の最大ラインスペースを調べる

        // 強制,自動禁則ハンギング有りの長さ調整
        if(PageNumber || PageTitle) justifyMode = GetJustFittedJustifyForPageTitleOrNumber();

        #region 印刷時、頁番が見開きの対象の頁によって左寄せ、右寄せになるように変更するのに対応（子テキストエリア側で対応）
        // When printing a page title or number, its alignment alternates by page. The spread case
        // reads the digit at the end of the control's Name, and int.Parse throws if that character
        // is not a digit.
        if(ForPrint && (PageTitle || PageNumber)) {
          if(!myParent.PageThumbOpositeDir) {
            if(myParent.PrintSpreadTwoPage) {
              if(int.Parse(this.Name.Substring(this.Name.Length - 1)) == 1) justifyMode = 0; else justifyMode = 1;
            } else {
              if(myParent.PrintPageIndex % 2 == 0) justifyMode = 0; else justifyMode = 1;
            }
          } else {
            if(myParent.PrintSpreadTwoPage) {
              if(int.Parse(this.Name.Substring(this.Name.Length - 1)) == 1) justifyMode = 0; else justifyMode = 1;
            } else {
              if(myParent.PrintPageIndex % 2 == 1) justifyMode = 0; else justifyMode = 1;
            }
          }
        }
        #endregion

        // Character count of the line, not counting a trailing '\r'.
        int lgng = posCount - fromIndex + 1;

        // Stops before any TextList index is read, which on empty text would be out of range.
        bool compForT = GetBooleanAttr(TEXTATTR.TEXTATTR_CUSTOM_PG, DefAttr) == true && PageNumber && ForPrint && TextList.Count == 0;
        if(compForT) break;
        if(posCount >= 0 && TextList[posCount][0] == '\r') lgng--;

        // A one-character line under mode 4 is shifted by half the remainder like mode 2.
        if(lgng == 1 && justifyMode == 4) justifyMode = 2;

        #region 両端を揃えて割り付け

        #region 両端揃えの場合
        // For paragraph modes 3 and 4, the unused width is recomputed from the last character's
        // caret position and em size, minus its bearings when squeezed; Latin uses its measured
        // width instead.
        if(ParaJustifyList[oldFromIndex] == 4 || ParaJustifyList[oldFromIndex] == 3) { // 両端揃え
          double orgRW = remainWidth;

          remainWidth = maxPosX - (cursorPosList[posCount].X + listFontSizeEm[posCount] - (TextList[posCount][0] == '\r' || ExistMojiTsumeList[posCount] == false ? 0 : RBearingList[posCount] + LBearingList[posCount]));
          if(typeSetting.IsLatin(TextList[posCount][0]))
            remainWidth = maxPosX - (posList[posCount].X + (TextList[posCount][0] == '\r' ? 0 : widthList[posCount] - (ExistMojiTsumeList[posCount] == false ? 0 : RBearingList[posCount])));

          // 行末が閉じ括弧・句読点の場合の残り幅を調整
          if(posCount > 0) {
            double orgRW2 = remainWidth;
            // The helper returns its input unchanged when the last character is not a closing
            // bracket or punctuation, and in that case the recomputed width is kept.
            remainWidth = AdjustRemainWidthOnLastCharIsExBracket(orgRW, posCount);
            if(orgRW == remainWidth) remainWidth = orgRW2;
          }

          // 行末に続く半角スペースを表示しないようにする
          int orgCC2 = posCount;
          // Trailing ASCII spaces are hidden and the first one's width is added back. posCount
          // advances over further spaces only while non-space text remains after them.
          while(true) {
            bool completeRestWords = false;
            for(int i = posCount + 1; i < TextList.Count; i++)
              if(TextList[i][0] != ' ') { completeRestWords = true; break; }
            if(TextList[posCount][0] == ' ') {
              if(orgCC2 == posCount)
                remainWidth += widthList[posCount];
              NoDispCharList[posCount] = true;
            }
            if(completeRestWords && TextList.Count > posCount + 1 && TextList[posCount + 1][0] == ' ')
              ++posCount;
            else break;
          }
        }
        #endregion 両端揃えの場合

        #region 余りを左右に分配して、割り付け
        // 左右(上下を含む)に余りを分配して、割り付け
        if(justifyMode == 0) {
        } else if((justifyMode == 2 || justifyMode == 1) && (fromIndex < posCount || (fromIndex == posCount && TextList[fromIndex][0] != '\r'))) {
          // Modes 1 and 2 shift the whole line by the remainder or half of it. For example, 30
          // left over under mode 2 moves every posList and cursorPosList X by 15.
          double adjRW = ExistMojiTsumeList[posCount] == false ? 0 : RBearingList[posCount];
          if(typeSetting.IsLatin(TextList[posCount][0]))
            remainWidth = maxPosX - (posList[posCount].X + (TextList[posCount][0] == '\r' ? 0 : widthList[posCount]));
          else if(!GetLastCharIsExBracketOrPunctuation(posCount))
            remainWidth = maxPosX - (posList[posCount].X + listFontSizeEm[posCount] - adjRW);
          if(posCount > 0) {
            remainWidth = AdjustRemainWidthOnLastCharIsExBracket(remainWidth, posCount);
          }

          double diff = remainWidth;
          if(justifyMode == 2) diff = remainWidth / 2;
          for(int i = fromIndex; i <= posCount; i++) {
            posList[i] = new System.Windows.Point(posList[i].X + diff, posList[i].Y);
            cursorPosList[i] = new System.Windows.Point(cursorPosList[i].X + diff, cursorPosList[i].Y);
          }
        } else if(((!fDone && posCount + 1 < TextList.Count) | modReturn | modWrapAfter | modBackNextlineNoDevide) && fromIndex < posCount) {
          // 残り幅を行内に割り付け
          int toPos = posCount;
          // A line broken early, not at a '\r', spreads its remainder among its characters. Latin
          // uses its own routine, and mode 4 is treated as LAST_LEFT.
          if(TextList[posCount][0] == '\r') --toPos;
          if(fAlphabet) PaddingSpaceToOneLineForLatin(fromIndex, toPos, remainWidth);
          else {
            if(justifyMode == 4) PaddingSpaceToOneLine(fromIndex, toPos, remainWidth, ToolbarBD.JustifyOneLine.LAST_LEFT, maxPosX);
            else PaddingSpaceToOneLine(fromIndex, toPos, remainWidth, (ToolbarBD.JustifyOneLine)justifyMode, maxPosX);
          }
        }
        #endregion 余りを左右に分配して、割り付け

        #endregion 両端を揃えて割り付け

        #region 次の行以下を表示
        // The next line starts lower by the tallest em times the spacing percentage, e.g. 20 ×
        // 150/100 = 30.
        posY += tmpMaxFSize * orgLineSpaceVal / 100.0;

        // Paragraph mode 4 pads again at the end of the text or when last_g_si moved past
        // oldFromIndex, then resets the accumulated width.
        if(justifyMode != 2 && fromIndex < posCount && ParaJustifyList[oldFromIndex] == 4 && (posCount + 1 >= TextList.Count || oldFromIndex != last_g_si)) {
          int toPos = posCount;
          if(TextList[posCount][0] == '\r') --toPos;
          PaddingSpaceToOneLine(fromIndex, toPos, remainWidth, (ToolbarBD.JustifyOneLine)justifyMode, maxPosX);
          remainWidthSum = 0;
          countJustifyInLine = 0;
        }

        if(oldFromIndex != last_g_si) { remainWidthSum = 0; countJustifyInLine = 0; }
        if(IsExistSpecificAttr(LineAttributes.IncludeLF, lineAttributes)) remainWidthSum = 0; // 行末に改行があったら幅割合をリセットする

        // After the final line, the caret slot past the last character is set. Its width is em
        // plus letter spacing in thousandths of em, e.g. 20 + 20×100/1000 = 22, minus the right
        // bearing for squeezed characters other than opening brackets.
        if(posCount + 1 >= TextList.Count) {
          // 最終文字の次のカーソル位置を設定する
          int lastIndex = TextList.Count - 1;
          System.Windows.Point lastPos = posList[lastIndex];
          double lastWidth = listFontSizeEm[lastIndex] + listFontSizeEm[lastIndex] * listSpace[lastIndex] / 1000.0;
          if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsWideAlphaNum, listTypes[lastIndex])) lastWidth = widthList[lastIndex] + listFontSizeEm[lastIndex] * listSpace[lastIndex] / 1000.0;
          if(TextList[lastIndex][0] != '\r' && ExistMojiTsumeList[lastIndex] && !typeSetting.IsExistCharType(TypeSetting.CharTypes.IsStBracket, listTypes[lastIndex])) lastWidth -= RBearingList[lastIndex];
          // Text ending in '\r' puts the caret on a new line at the paragraph indent, centred for
          // modes 2 and 4 and right-aligned for mode 1.
          if(TextList[posCount][0] == '\r') {
            double pstart = 0;
            if(GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr) != null)
              pstart = (double)GetObjectAttr(TEXTATTR.TEXTATTR_INDENT_ST, DefAttr);

            if(oldFromIndex < ParaIndentStList.Count && ParaIndentStList[oldFromIndex] != 0) pstart = ParaIndentStList[oldFromIndex];

            cursorPosList[lastIndex + 1] = new System.Windows.Point(pstart, posY);
            if(ParaJustifyList[oldFromIndex] == 2 || ParaJustifyList[oldFromIndex] == 4) cursorPosList[lastIndex + 1] = new System.Windows.Point(lineOriginX + maxPosX / 2, posY);
            else if(ParaJustifyList[oldFromIndex] == 1) cursorPosList[lastIndex + 1] = new System.Windows.Point(lineOriginX + maxPosX, posY);
          } else cursorPosList[lastIndex + 1] = new System.Windows.Point(lastPos.X + lastWidth, lastPos.Y);
          break;
        }

        fromIndex = posCount + 1;

        // A Latin line's successor skips one leading space.
        if(fAlphabet && fromIndex + 1 < TextList.Count && TextList[fromIndex][0] == ' ') fromIndex++;

        bool fOverflow = false;
        // The next line overflows when its first character's em would pass Height. Its index is
        // stored and the remaining text is handed on to the next paragraph.
        if(fromIndex < TextList.Count)
          if(posY + listFontSizeEm[fromIndex] > this.Height) fOverflow = true;

        if(fOverflow) {
          limittedCount = fromIndex;
          ShiftTextDataToNextParagraph(fromIndex, false);
          break;
        }
        #endregion 次の行以下を表示
      }
      #endregion 一行BOXに表示する文字列を探してレイアウトする

      // In select-all mode the origin or root area sets its selection end at the next area's link
      // start and starts a 100 ms timer for CallIV2timeOut.
      if(AllSelectMode && (OriginTextArea == this | RootTextArea == this) && NextTextArea != null) {
        if(NextTextArea.LinkTextStringIndex == -1) selectRangeEnd = TextList.Count;
        else selectRangeEnd = NextTextArea.LinkTextStringIndex;
        dispatcherTimerIV2 = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Normal);
        dispatcherTimerIV2.Interval = new TimeSpan(0, 0, 0, 0, 100);
        dispatcherTimerIV2.Tick += new EventHandler(CallIV2timeOut);
        dispatcherTimerIV2.Start();
      }

      // The next area is re-laid out if it was linked before or now, or holds cached glyphs.
      if(NextTextArea != null && (NextTextArea.LinkTextStringIndex != -1 || orgLinkTextIndex != -1 || NextTextArea.listFT.Count > 0)) {
        NextTextArea.InvalidateLayout = true;
        NextTextArea.listFT.Clear();
        NextTextArea.InvalidateVisual();
      }
      // A linked area inherits select-all from its predecessor and selects its own slice. With
      // LinkTextStringIndex 100 and the next link at 180, the end is 80.
      if(LinkTextStringIndex != -1 && PastTextArea != null && PastTextArea.AllSelectMode && !AllSelectMode) {
        AllSelectMode = true;
        selectRangeBegin = 0;
        selectRangeEnd = (NextTextArea != null && NextTextArea.LinkTextStringIndex != -1) ? NextTextArea.LinkTextStringIndex - LinkTextStringIndex : TextList.Count;
      }
      // 次の欄の情報＝マニュアル設定があったらもとに戻す
      if(NextTextArea != null && RootTextArea != null && RootTextArea == this) {
        // The root area resets the caret of every following unlinked area unless
        // DontResetCurrentPos is set; that flag is cleared right after for the next pass.
        for(TextArea te = NextTextArea; te != null; te = te.NextTextArea) {
          if(DontResetCurrentPos == false && te.LinkTextStringIndex == -1 && te.currentPos != 0) te.currentPos = 0;
        }
      }
      DontResetCurrentPos = false;

      // Runs only after every position in the area is final.
      LocateToVertAlignment();
      sw.Stop();
    }


    /// <summary>
    /// Same check, but only for non-proportional characters.
    /// </summary>
    private bool GetLastCharIsExBracketOrPunctuation(int index) {
      return GetLastCharIsExBracketOrPunctuation(index, false);
    }

    /// <summary>
    /// True when index is in range and the character is a closing bracket or full- or half-width
    /// punctuation, and either NoUseProFont is set or the character is not proportional.
    /// </summary>
    private bool GetLastCharIsExBracketOrPunctuation(int index, bool NoUseProFont) {
      TypeSetting typeSetting = myParent.typeSetting;
      if(index < 0 || !(listProportional.Count > index)) return false;
      else
        if(((!NoUseProFont && index < listProportional.Count && listProportional[index] == false) | NoUseProFont) &&
          index < listTypes.Count &&
            (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[index]) ||
            typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, listTypes[index]) ||
            typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[index])))
        return true;
      else return false;
    }

    /// <summary>
    /// Adjusts the width without requesting the left bearing.
    /// </summary>
    private double AdjustRemainWidthOnLastCharIsExBracket(double remainWidth, int index) {
      double dmy = 0;
      return AdjustRemainWidthOnLastCharIsExBracket(remainWidth, index, false, ref dmy, false);
    }

    /// <summary>
    /// Adds back part of a line-final closing bracket's or punctuation's em. This is half the em if
    /// the font is missing, otherwise em × RB × bjb/100, with bjb raised toward 100 by the
    /// squeezing ratio. With setting 60 and ratio 50, bjb is 80; RB 0.5 and em 20 add 8.
    /// </summary>
    private double AdjustRemainWidthOnLastCharIsExBracket(double remainWidth, int index, bool fGetLBearing,
      ref double OutLBearing, bool ForceGetLB) {
      TypeSetting typeSetting = myParent.typeSetting;
      if(index < 0 || !(TextList.Count > index)) return remainWidth;
      else {
        // A trailing '\r' is stepped over so the character before it is checked.
        if(TextList[index][0] == '\r') index--;
        if(index < 0) return remainWidth;
        else {
          double actualPer = double.MinValue;
          // actualPer is the nominal spacing (50 full-width, 25 half-width) minus the configured
          // percentage. It only gates the adjustment when the left bearing is requested without
          // ForceGetLB.
          if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketZ, listTypes[index])) actualPer = 50 - GetSpacePercentage(SpaceIndex.EX_BRACKET_Z);
          else if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracketH, listTypes[index])) actualPer = 25 - GetSpacePercentage(SpaceIndex.EX_BRACKET_H);
          else if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, listTypes[index])) actualPer = 50 - GetSpacePercentage(SpaceIndex.SEPARATOR_Z);
          else if(typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[index])) actualPer = 25 - GetSpacePercentage(SpaceIndex.SEPARATOR_H);


          if((!fGetLBearing | ForceGetLB | (fGetLBearing && actualPer != double.MinValue && actualPer != 0))
            && (typeSetting.IsExistCharType(TypeSetting.CharTypes.IsExBracket, listTypes[index])
            || typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationZ, listTypes[index])
            || typeSetting.IsExistCharType(TypeSetting.CharTypes.IsPunctuationH, listTypes[index]))
            ) {
            int ratio = GetMojitumeRatio4Pos(index);
            double ratioMF = 0.5;
            int ttno = 0;
            bool isJapanFont = true;
            ttno = GetFontTypefaceInfoAndFontIndex(typeSetting, listFontName[index], listFontNameE[index],
                index, ref isJapanFont);
            if(ttno >= 0) {
              double LB = 0;
              double RB = 0;
              // The Dir layout uses the vertical bearing values.
              if(!Dir) GetBearingLeftAndRight(isJapanFont, ttno, index, listFontNameE[index],
                      ref LB, ref RB);
              else GetBearingLeftAndRightVert(isJapanFont, ttno, index,
                      ref LB, ref RB);


              if(fGetLBearing)
                OutLBearing = listFontSizeEm[index] * LB * ratio / 100.0;
              double bjb = myParent.BracketJustify4LineBE;
              if(ratio > 0 && bjb <= 99.0) bjb += (100.0 - bjb) * ratio / 100.0;  // 全角半角どっちも禁則に入る時
              ratioMF = RB * bjb / 100.0;
            }
            remainWidth += listFontSizeEm[index] * ratioMF;
          }
          return remainWidth;
        }
      }
    }
  }
}
