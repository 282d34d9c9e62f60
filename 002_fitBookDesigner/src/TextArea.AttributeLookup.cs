/*
 * Reads per-character text attributes and turns them into drawing state for a text frame. Every
 * lookup first checks the character's own attribute list and then the frame's default attributes.
 * GetTextAttributeSpecificPos uses this to update the caller's running style values, fill
 * per-character flag lists, and create or cache one character's FormattedText. The same lookup,
 * with the pending input attributes checked first, sets the toolbar state. The remaining code
 * draws the link mark to the next linked frame, clears or deselects the other frames of a chain,
 * and passes deletions in a flowed-in frame on to the frame that owns the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace fit.BookDesigner
{
    /// <summary>
    /// テキストエリアの属性参照・描画補助
    /// </summary>
    public partial class TextArea : System.Windows.Controls.Control, IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        #region 文字位置の属性

        /// <summary>
        /// 指定位置の属性値を取得する（その文字の属性になければ枠の既定属性、どちらにもなければnull）
        /// </summary>
        private object GetAttrValue4Pos(TEXTATTR type, int pos)
        {
            // Positions outside AttrList skip the character lookup and use DefAttr only. This
            // covers negative positions and positions past the last attribute entry, such as the
            // caret at the end.
            object value = null;
            if (pos >= 0 && pos < AttrList.Count)
                value = GetObjectAttr(type, AttrList[pos]);
            // Only a null result from the character list falls through to DefAttr. If both give
            // null, the caller gets null and applies its own fallback.
            return value ?? GetObjectAttr(type, DefAttr);
        }

        /// <summary>
        /// 指定位置の文字サイズ(EM・画面上の値)を取得する。上付き・下付きの縮小は含まない
        /// </summary>
        /// <param name="pos">文字位置</param>
        public double GetFontSizeEm4SpecificPos(int pos)
        {
            object size = GetAttrValue4Pos(TEXTATTR.TEXTATTR_SIZE, pos);
            // Size is stored in points and converted to screen units by the parent toolbar. A
            // missing size gives 0.
            return (size == null) ? 0.0 : myParent.pointToScreen((double)size);
        }

        /// <summary>
        /// 指定位置の文字詰め率(%)を取得する
        /// </summary>
        /// <param name="pos">文字位置</param>
        public int GetMojitumeRatio4Pos(int pos)
        {
            object ratio = GetAttrValue4Pos(TEXTATTR.TEXTATTR_KERNING, pos);
            // Returns 0 when neither the character nor the defaults carry a kerning ratio.
            return (ratio == null) ? 0 : (int)ratio;
        }

        /// <summary>
        /// 指定位置の文字属性を取得し、その文字のFormattedTextを作る
        /// 属性が文字にも既定属性にもない項目は、渡された値（直前の文字の値）のままにする
        /// 横組みでTextDispTuningの時、listFTにその文字のキャッシュがあればnullを返す（呼び出し側がキャッシュを使う）
        /// </summary>
        private FormattedText GetTextAttributeSpecificPos(int pos, bool IsVert, ref bool Outline, ref double FontSizeEm, ref Brush FontBrush,
            ref double Shift, ref int LineSpacing, ref double CharSpace, ref bool Bold, ref bool Italic, ref string FontNameJ, ref string FontNameE,
            ref Color FontColor, ref bool Underline, ref double ExtraSpace)
        {
            // Each attribute below overwrites its ref value only when a value is found, so an
            // unset attribute keeps the value the caller passed in from the previous character.
            object value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_OUTLINE, pos)) != null) Outline = (bool)value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_BOLD, pos)) != null) Bold = (bool)value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_ITALIC, pos)) != null) Italic = (bool)value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_UNDERLINE, pos)) != null) Underline = (bool)value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_LINE_SPACING, pos)) != null) LineSpacing = (int)value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_BASELINE, pos)) != null) Shift = (double)value;
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_COLOR, pos)) != null)
            {
                // Colours are stored as CMYK strings. A new brush is made only when a colour is
                // found; otherwise the caller's brush is kept, and it is created near the end if
                // still null.
                FontColor = ToolbarBD.CmykStringToColor((string)value);
                FontBrush = new SolidColorBrush(FontColor);
            }
            // 字間(1/1000EM)：手動はその文字の指定だけ、自動は文字の指定がなければ既定値
            object manual = (pos < AttrList.Count) ? GetObjectAttr(TEXTATTR.TEXTATTR_KERNING_MANUAL, AttrList[pos]) : null;
            CharSpace = (manual == null) ? 0.0 : (double)manual;
            value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_KERNING_AUTO, pos);
            // Automatic extra spacing does fall back to the default, and it is 0 when neither list
            // has it.
            ExtraSpace = (value == null) ? 0.0 : (double)value;

            // フォント：欧文フォントは「和文と同じ」指定があれば和文フォント
            if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_FONT_J, pos)) != null) FontNameJ = (string)value;
            // The character's list decides "same as Japanese font" if it carries either that flag
            // or its own Latin font; otherwise DefAttr decides. Example: a character with only
            // FONT_E set gives sameJ = false even when DefAttr says same-as-Japanese, so its own
            // Latin font is used.
            bool sameJ;
            if (pos < AttrList.Count && (IsExistAttr(TEXTATTR.TEXTATTR_FONTE_SAME_J, AttrList[pos]) || IsExistAttr(TEXTATTR.TEXTATTR_FONT_E, AttrList[pos])))
                sameJ = GetBooleanAttr(TEXTATTR.TEXTATTR_FONTE_SAME_J, AttrList[pos]) == true;
            else
                sameJ = GetBooleanAttr(TEXTATTR.TEXTATTR_FONTE_SAME_J, DefAttr) == true;
            // FontNameJ was already updated above, so the Latin font follows the Japanese font
            // found for this same character.
            if (sameJ)
                FontNameE = FontNameJ;
            else if ((value = GetAttrValue4Pos(TEXTATTR.TEXTATTR_FONT_E, pos)) != null)
                FontNameE = (string)value;

            // サイズ：上付き・下付きは縮小し、横組みではベースラインを上下に移す(ポイント)
            object size = GetAttrValue4Pos(TEXTATTR.TEXTATTR_SIZE, pos);
            // A missing size gives 0 pt, which makes the character's em size 0.
            double sizePt = (size == null) ? 0.0 : (double)size;
            bool super = GetAttrValue4Pos(TEXTATTR.TEXTATTR_SUPERSCRIPT, pos) as bool? == true;
            // Superscript takes precedence: if both flags are set, the character is treated as
            // superscript only.
            bool sub = !super && GetAttrValue4Pos(TEXTATTR.TEXTATTR_SUBSCRIPT, pos) as bool? == true;
            // These flag lists are indexed by character position. SetFlag4Pos pads any gap with
            // false, so a position can be written before the ones below it exist.
            SetFlag4Pos(ListSuperScript, pos, super);
            SetFlag4Pos(ListSubScript, pos, sub);
            // 縦中横（縦組みだけ。開始・終了位置も記録する）。強制270度回転のフラグは行の組版で設定する
            // 両リストは改行と同じく横組みでも文字ごとに持つ（組版が文字位置で読む）
            bool hinv = IsVert && pos < AttrList.Count && IsExistAttr(TEXTATTR.TEXTATTR_HORZ_IN_VERT, AttrList[pos]);
            SetFlag4Pos(listHorzInVert, pos, hinv);
            if (hinv && IsExistAttr(TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST, AttrList[pos])) listHorzInVertStIndex.Add(pos);
            if (hinv && IsExistAttr(TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX, AttrList[pos])) listHorzInVertExIndex.Add(pos);
            // Cleared for every character visited, so a value from an earlier pass is overwritten.
            SetFlag4Pos(listForceR270, pos, false);
            FontSizeEm = myParent.pointToScreen(sizePt);
            if (super || sub)
            {
                TEXTATTR sizeAttr = super ? TEXTATTR.TEXTATTR_SUPERSCRIPT_SIZE : TEXTATTR.TEXTATTR_SUBSCRIPT_SIZE;
                object ratio = GetObjectAttr(sizeAttr, DefAttr);
                // The reduction ratio is the frame default's superscript or subscript size
                // percentage, or the toolbar's setting when the default has none. Example: a 16 px
                // em with ratio 60 gives 16 × 60 / 100 = 9.6 px.
                FontSizeEm = FontSizeEm * ((ratio != null) ? (double)ratio : (super ? myParent.SuperScriptSize : myParent.SubScriptSize)) / 100;
                // In horizontal text the baseline moves, in points, by a percentage of the
                // unreduced size; 10 pt with SuperScriptPos 33 adds 3.3 to Shift. Vertical text
                // gets no shift here.
                if (!IsVert)
                {
                    if (super) Shift += sizePt * myParent.SuperScriptPos / 100;
                    else Shift -= sizePt * myParent.SubScriptPos / 100;
                }
            }
            if (FontBrush == null)
                FontBrush = new SolidColorBrush(FontColor);

            // 横組みのキャッシュがあればそれを使う
            bool useCache = !IsVert && myParent.actSettings.TextDispTuning && listFT.Count > pos;
            if (useCache && listFT[pos] != null)
                return null;

            // pos must index TextList here. The first UTF-16 unit of the character string decides
            // which font is used.
            string ch = TextList[pos];
            // Latin characters use the Latin font unless they match CharTypes.IsKatakanaH; every
            // other character uses the Japanese font.
            bool latin = myParent.typeSetting.IsLatin(ch[0]) && !myParent.typeSetting.IsMatchCharType(TypeSetting.CharTypes.IsKatakanaH, ch[0]);
            Typeface typeface = GetAndSetTypefaceData(latin ? FontNameE : FontNameJ, Bold, Italic);
            FormattedText ft = new FormattedText(ch, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSizeEm, FontBrush);
            // This only fills an existing slot; listFT is never grown here.
            if (useCache)
                listFT[pos] = ft;
            if (IsVert)
            {
                // 縦組みで立てて描く欧文用
                while (listFTv.Count < pos) listFTv.Add(null);
                if (listFTv.Count == pos) listFTv.Add(ft); else listFTv[pos] = ft;
            }
            return ft;
        }

        /// <summary>
        /// 文字ごとのフラグを設定する（足りない分はfalseで埋める）
        /// </summary>
        private static void SetFlag4Pos(System.Collections.Generic.List<bool> list, int pos, bool value)
        {
            // Example: with Count 2 and pos 5, indices 2 to 4 are padded with false, then value is
            // appended at 5.
            while (list.Count < pos)
                list.Add(false);
            if (list.Count == pos)
                list.Add(value);
            else
                list[pos] = value;
        }

        #endregion

        #region ツールバー・ツールチップ

        /// <summary>
        /// カーソル位置の文字属性をツールバー（文字装飾ボタン・フォント・サイズ・色）に反映する
        /// 次に入力する文字の属性(CurPosAttrs)、カーソル直前の文字の属性、既定属性の順に参照する
        /// </summary>
        public void SetCurrentPosAttrToScreen()
        {
            if (myParent == null)
                return;
            // The caret sits between characters, so the character before it supplies the style. At
            // position 0 the first character is used.
            int pos = (currentPos > 0) ? currentPos - 1 : 0;
            // 表示を変えるだけなので、ツールバーの変更イベントで属性を書き戻さない
            bool cantUpd = myParent.CantUpdAttr2SelectText;
            myParent.CantUpdAttr2SelectText = true;
            myParent.ToolbarTextBold.IsChecked = GetCurPosBool(TEXTATTR.TEXTATTR_BOLD, pos);
            myParent.ToolbarTextItalic.IsChecked = GetCurPosBool(TEXTATTR.TEXTATTR_ITALIC, pos);
            myParent.ToolbarTextUnderline.IsChecked = GetCurPosBool(TEXTATTR.TEXTATTR_UNDERLINE, pos);
            myParent.ToolbarTextOutline.IsChecked = GetCurPosBool(TEXTATTR.TEXTATTR_OUTLINE, pos);
            myParent.ToolbarTextSuperScript.IsChecked = GetCurPosBool(TEXTATTR.TEXTATTR_SUPERSCRIPT, pos);
            myParent.ToolbarTextSubScript.IsChecked = GetCurPosBool(TEXTATTR.TEXTATTR_SUBSCRIPT, pos);
            // フォント・サイズ・色
            string nameJ = GetCurPosValue(TEXTATTR.TEXTATTR_FONT_J, pos) as string;
            int idx = (nameJ == null) ? -1 : myParent.GetFontListIndexFromNameJ(nameJ);
            // An unknown font name leaves the combo box selection unchanged.
            if (idx != -1) myParent.FontName.SelectedIndex = idx;
            // 欧文フォント：文字に欧文の指定があればその指定、なければ既定属性の「和文と同じ」
            List<Attr> attrsE = DefAttr;
            // Uses the first of CurPosAttrs and the character's list that carries either
            // Latin-font attribute. If neither carries one, DefAttr decides.
            foreach (List<Attr> attrs in new List<Attr>[] { CurPosAttrs, (pos < AttrList.Count) ? AttrList[pos] : null })
                if (attrs != null && attrsE == DefAttr && (IsExistAttr(TEXTATTR.TEXTATTR_FONTE_SAME_J, attrs) || IsExistAttr(TEXTATTR.TEXTATTR_FONT_E, attrs)))
                    attrsE = attrs;
            if (GetBooleanAttr(TEXTATTR.TEXTATTR_FONTE_SAME_J, attrsE) == true)
                myParent.FontNameE.SelectedIndex = 0;
            else
            {
                string nameE = GetCurPosValue(TEXTATTR.TEXTATTR_FONT_E, pos) as string;
                idx = (nameE == null) ? -1 : myParent.GetFontListIndexFromNameE(nameE);
                if (idx != -1) myParent.FontNameE.SelectedIndex = idx + 1;
            }
            // A missing size or colour leaves those controls as they were.
            object size = GetCurPosValue(TEXTATTR.TEXTATTR_SIZE, pos);
            if (size != null) myParent.SetFontSizeToScreen((double)size);
            string color = GetCurPosValue(TEXTATTR.TEXTATTR_COLOR, pos) as string;
            if (color != null) myParent.FontColor.SetSelectedCmyk(color);
            myParent.CantUpdAttr2SelectText = cantUpd;
        }

        private bool GetCurPosBool(TEXTATTR type, int pos)
        {
            // A missing value or a non-bool value counts as unchecked.
            return GetCurPosValue(type, pos) as bool? == true;
        }

        private object GetCurPosValue(TEXTATTR type, int pos)
        {
            // Pending attributes for the next typed character take priority over the character's
            // stored attributes and the defaults.
            return GetObjectAttr(type, CurPosAttrs) ?? GetAttrValue4Pos(type, pos);
        }

        /// <summary>
        /// ツールチップ（枠名・字詰め・行数・テキストの先頭）を更新する
        /// </summary>
        public void UpdateToolTip()
        {
            // The first line shows the frame name, characters per line and line count.
            string tip = string.Format("{0}  {1}字×{2}行", Name, CharCount, LineCount);
            // Carriage returns become spaces so the preview stays on one line. Text longer than 40
            // characters is cut to 40 plus an ellipsis.
            string text = (Text ?? "").Replace("\r", " ");
            if (text.Length > 0)
                tip += Environment.NewLine + ((text.Length > 40) ? text.Substring(0, 40) + "…" : text);
            ToolTip = tip;
        }

        #endregion

        #region 連結枠

        /// <summary>
        /// 連結先の枠へのリンクマーク（この枠の出口から次の枠の入口への線）を描く
        /// 横組みは右下→左上、縦組みは左下→右上
        /// </summary>
        private void DrawLinkFigure(DrawingContext dc)
        {
            if (!IsDisplayLinkMark)
                return;
            int index = -1;
            // Looks up the linked frame by name on this frame's parent canvas; if it is not found
            // there, nothing is drawn.
            TextArea next = myParent.GetObjectFromCanvasByName(LinkName, false, ref index, Parent as Canvas) as TextArea;
            if (next == null)
                return;
            Pen pen = new Pen(Brushes.SteelBlue, 0.5);
            // The start point is this frame's exit: bottom-left for vertical text, bottom-right
            // for horizontal text.
            Point from = Dir ? new Point(0, Height) : new Point(Width, Height);
            // The end point is the next frame's entry in this frame's coordinates: its top-right
            // if vertical, its top-left if horizontal. Example: next frame at left 300, this frame
            // at 100, next frame vertical with width 50, so X = 300 − 100 + 50 = 250.
            Point to = new Point(Canvas.GetLeft(next) - Canvas.GetLeft(this) + (next.Dir ? next.Width : 0),
                Canvas.GetTop(next) - Canvas.GetTop(this));
            dc.DrawLine(pen, from, to);
            dc.DrawEllipse(Brushes.SteelBlue, null, from, 2, 2);
            dc.DrawEllipse(Brushes.SteelBlue, null, to, 2, 2);
        }

        /// <summary>
        /// 連結枠全体の全選択に対する処理
        /// </summary>
        /// <param name="ClearText">連結している他の枠のテキストを消す</param>
        /// <param name="ResetSelect">連結している他の枠の選択範囲を解除する</param>
        private void ProcessAllSelectText(bool ClearText, bool ResetSelect)
        {
            if (RootTextArea == null)
                return;
            // Walks the chain from the root through NextTextArea, skipping this frame. Nothing
            // happens when there is no root.
            for (TextArea ta = RootTextArea; ta != null; ta = ta.NextTextArea)
            {
                if (ta == this)
                    continue;
                if (ClearText)
                {
                    ta.Clear();
                    // Cleared frames must be laid out again on their next render.
                    ta.InvalidateLayout = true;
                }
                if (ResetSelect)
                    ta.selectRangeBegin = ta.selectRangeEnd = -1;
                ta.InvalidateVisual();
            }
        }

        /// <summary>
        /// 指定テキストエリアのフォーマットテキストを作り直す
        /// この枠が前の枠から流し込まれたテキストを表示している場合は、持ち主の枠（OriginTextArea、なければRootTextArea）
        /// のテキストから削除して持ち主を再レイアウトする
        /// </summary>
        /// <param name="DeleteStPos">文字削除開始位置 -1の場合は削除なし</param>
        /// <param name="DeleteExPos">文字削除終了位置</param>
        /// <param name="ForInternalCall">内部呼び出し（削除の扱いは同じ）</param>
        /// <returns>持ち主の枠で処理した場合true（呼び出し側は自分のリストを削らない）</returns>
        private bool SendInvalidateForLinkedText(int DeleteStPos, int DeleteExPos, bool ForInternalCall)
        {
            // Only a frame showing text flowed from an earlier frame is handled here. A head frame
            // (no previous frame, or index -1) returns false, and the caller then edits its own
            // lists.
            if (PastTextArea == null || LinkTextStringIndex == -1)
                return false;
            // OriginTextArea, when set, is preferred over RootTextArea as the owner. An owner that
            // is this frame itself also returns false.
            TextArea owner = OriginTextArea ?? RootTextArea;
            if (owner == null || owner == this)
                return false;
            if (DeleteStPos != -1)
            {
                // Local positions are shifted by this frame's start index in the owner's text, and
                // the end is clamped to the owner's last index. Example: index 120 and deletion of
                // 3 to 5 remove owner positions 123 to 125.
                int st = LinkTextStringIndex + DeleteStPos;
                int ex = Math.Min(LinkTextStringIndex + DeleteExPos, owner.TextList.Count - 1);
                // Deleting from the end backwards keeps the lower indices valid. AttrList may be
                // shorter than TextList, so it is trimmed only where an entry exists.
                for (int i = ex; i >= st; i--)
                {
                    owner.TextList.RemoveAt(i);
                    owner.SetHinVattrChangeForRemoveChar(i);
                    if (i < owner.AttrList.Count)
                        owner.AttrList.RemoveAt(i);
                }
                // When no text is left, any remaining attribute entries are dropped.
                if (owner.TextList.Count == 0)
                    owner.AttrList.Clear();
                owner.TextListToStringText();
            }
            // The owner's cached formatted text and geometry are discarded, and both the owner and
            // this frame are marked for a new layout.
            owner.listFT.Clear();
            owner.listTextGeom.Clear();
            owner.InvalidateLayout = true;
            owner.InvalidateVisual();
            InvalidateLayout = true;
            InvalidateVisual();
            return true;
        }

        /// <summary>
        /// ラバーバンド（ドラッグによる範囲選択）の開始・終了
        /// 開始時はカーソル位置を選択の起点候補にし、終了時は候補を消す
        /// </summary>
        public void SetRubberBandMode(bool IsOn)
        {
            // -1 means there is no candidate.
            SelectPosCandidate = IsOn ? currentPos : -1;
        }

        #endregion

        #region インターフェイス

        object IServiceProvider.GetService(Type serviceType)
        {
            // Returns this control for any requested type it is an instance of, and null
            // otherwise, including for a null type.
            return (serviceType != null && serviceType.IsInstanceOfType(this)) ? this : null;
        }

        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // 弱いイベントの購読はしていない
            return false;
        }

        #endregion
    }
}
