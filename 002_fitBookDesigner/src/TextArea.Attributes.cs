/*
 * Holds a text area's character and line attributes as lists of Attr entries: AttrList has one
 * list per character position, DefAttr holds the area-wide defaults, and CurPosAttrs holds those
 * pending at the caret. StringToAttrList rebuilds these lists from the XML strings DefAttrib and
 * Attrib and from the comma-separated SpaceValues. AttrListToString writes them back, so the two
 * act as a load and save pair around editing. The setters replace an existing entry of the same
 * kind instead of adding a second one. When a change affects drawing, they reset the cached
 * per-character render data in listFT and listTextGeom. Helpers on the parent reuse FormattedText
 * and Typeface objects, looked up by hashes of their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;
using System.Xml.Serialization;
using C1.WPF;

using System.ComponentModel.Design;

using MyOpenDialogLibrary;

namespace fit.BookDesigner
{
    /// <summary>
    /// テキストエリア
    /// </summary>
    public partial class TextArea : System.Windows.Controls.Control, System.Windows.IWeakEventListener, IServiceProvider, ItemExtendProperty
    {
        /// <summary>
        /// One attribute entry: a TEXTATTR kind paired with an untyped value whose runtime type
        /// depends on the kind. For example, SetDefaultAttr casts the TEXTATTR_DIR value to bool,
        /// and StringToAttrList casts the WRAP_INDEX value to Int32.
        /// </summary>
        [Serializable()]
        public class Attr
        {
            public TEXTATTR attr; 			// 属性の種類
            public object value;			// 属性の値
        }
        //文字の属性
        public enum TEXTATTR
        {
            /// <summary>
            /// The XmlEnum strings are the names written into the serialized attribute XML.
            /// Changing one means strings saved with the old name no longer deserialize, while
            /// renaming the C# member alone does not affect them.
            /// </summary>
            [System.Xml.Serialization.XmlEnum("BOLD")]
            TEXTATTR_BOLD = 1,			// 太字
            [System.Xml.Serialization.XmlEnum("ITALIC")]
            TEXTATTR_ITALIC,			// イタリック

            [System.Xml.Serialization.XmlEnum("COLOR")]
            TEXTATTR_COLOR,				// 色
            [System.Xml.Serialization.XmlEnum("SIZE")]
            TEXTATTR_SIZE,				// サイズ(EM)
            [System.Xml.Serialization.XmlEnum("FONT_J")]
            TEXTATTR_FONT_J,				// 日本語フォント
            [System.Xml.Serialization.XmlEnum("FONT_E")]
            TEXTATTR_FONT_E,				// 英語フォント

            [System.Xml.Serialization.XmlEnum("UNDERLINE")]
            TEXTATTR_UNDERLINE,			// 下線
            [System.Xml.Serialization.XmlEnum("OUTLINE")]
            TEXTATTR_OUTLINE,			// 輪郭
            [System.Xml.Serialization.XmlEnum("DIR")]
            TEXTATTR_DIR,				// 縦書きか横書きか    ------- 行属性

            [System.Xml.Serialization.XmlEnum("BASELINE")]
            TEXTATTR_BASELINE,			// ベースライン(暗黙値を設定する)

            /// <summary>
            /// BASELINE takes 10, so 11 is skipped here; the members after this one continue from
            /// 12 in order, so HORZ_IN_VERT is 13, SUPERSCRIPT is 14, and so on.
            /// </summary>
            [System.Xml.Serialization.XmlEnum("LINE_SPACING")]
            TEXTATTR_LINE_SPACING = 12,		// 行間  ------- 行属性

            [System.Xml.Serialization.XmlEnum("HORZ_IN_VERT")]
            TEXTATTR_HORZ_IN_VERT,		// 縦組み時の横組み文字エリア
            [System.Xml.Serialization.XmlEnum("SUPER_SCRIPT")]
            TEXTATTR_SUPERSCRIPT,		// 上付き文字か
            [System.Xml.Serialization.XmlEnum("SUB_SCRIPT")]
            TEXTATTR_SUBSCRIPT,			// 下付き文字か

            [System.Xml.Serialization.XmlEnum("JUSTIFY")]
            TEXTATTR_JUSTIFY,			// 均等割付   ------- 行属性
            [System.Xml.Serialization.XmlEnum("JUSTIFYV")]
            TEXTATTR_JUSTIFY_V,			// 均等配置    ------- 行属性

            [System.Xml.Serialization.XmlEnum("INDENT_ST")]
            TEXTATTR_INDENT_ST,			// １行目のインデント  ------- 行属性
            [System.Xml.Serialization.XmlEnum("INDENT_EX")]
            TEXTATTR_INDENT_EX,			// ２行目以降のインデント  ------- 行属性
            
            [System.Xml.Serialization.XmlEnum("KERNING")]
            TEXTATTR_KERNING,			// カーニング  ------- 行属性
            [System.Xml.Serialization.XmlEnum("KERNING_M")]
            TEXTATTR_KERNING_MANUAL,	// カーニング量 ------- 行属性
            [System.Xml.Serialization.XmlEnum("KERNING_A")]
            TEXTATTR_KERNING_AUTO,		// カーニング量 ------- 行属性
            
            [System.Xml.Serialization.XmlEnum("CUSTOM_PG")]
            TEXTATTR_CUSTOM_PG,			// PageProperty(pageprop.csのCreateCustomPropで生成した構造体のクラス名はうまく動かないので取り扱いに注意する)

            [System.Xml.Serialization.XmlEnum("HORZ_IN_VERT_ST")]
            TEXTATTR_HORZ_IN_VERT_ST,	// 縦組み時の横組み文字エリアの文字サイズ   ------- 行属性
            [System.Xml.Serialization.XmlEnum("HORZ_IN_VERT_EX")]
            TEXTATTR_HORZ_IN_VERT_EX,	// 縦組み時の横組み文字エリアの文字サイズの変倍  ------- 行属性

            [System.Xml.Serialization.XmlEnum("AUTO_H_IN_V")]
            TEXTATTR_AUTO_HINV,			// 縦組み時の自動横組み文字エリア  ------- 行属性

            [System.Xml.Serialization.XmlEnum("WRAP_INDEX")]
            TEXTATTR_WRAP_INDEX,		// ラッパーインデックス  ------- 行属性
            [System.Xml.Serialization.XmlEnum("FONT_SAME_JE")]
            TEXTATTR_FONTE_SAME_J,	    // 要素属性  ------- 行属性
            [System.Xml.Serialization.XmlEnum("SUPER_SCRIPT_SIZE")]
            TEXTATTR_SUPERSCRIPT_SIZE,	// SuperScriptSize上付き文字のサイズ
            [System.Xml.Serialization.XmlEnum("SUPER_SCRIPT_POS")]
            TEXTATTR_SUPERSCRIPT_POS,   // SuperScriptPos上付き文字の位置
            [System.Xml.Serialization.XmlEnum("SUB_SCRIPT_SIZE")]
            TEXTATTR_SUBSCRIPT_SIZE,	// SubScriptSize下付き文字のサイズ
            [System.Xml.Serialization.XmlEnum("SUB_SCRIPT_POS")]
            TEXTATTR_SUBSCRIPT_POS,     // SubScriptPos下付き文字の位置
        };

        /// <summary>
        /// The values 1 to 6 are plain sequential codes with no Flags attribute, so they are not
        /// meant to be combined.
        /// </summary>
        enum LineAttributes {
            IncludeLF = 1,          // 改行を含む=改行でコロンされているか
            RemainWidth = 2,        // 残りスペースがあるか
            LineFeeded = 3,         // 改行でコロンされているか
            EndedWrap = 4,          // Wrapper終了要素位置を含む
            IncludeDigit = 5,       // 数の連続を含む
            StartWrap = 6           // Wrapper開始要素位置を含む
        };
    
        /// <summary>
        /// テキストの属性文字列を配列に展開する
        /// </summary>
        public void StringToAttrList()
        {
            // Holds the untyped result, because the static overload returns object and gives null
            // when parsing fails.
            object or;

            // DefAttrib is parsed only when it is non-empty; otherwise DefAttr keeps its current
            // contents. If the parse fails, the method returns at once and leaves Dir, AutoHtoV,
            // WrapIndex, AttrList and SpacePercentages unchanged.
            if (DefAttrib != "")
            {
                or = StringToAttrList(DefAttrib, DefAttr);
                if ((or == null))
                    return;
                DefAttr = (List<Attr>)or;
            }
            // Dir becomes true only when DefAttr has a DIR entry that reads as true; a missing
            // entry makes the comparison false.
            if ((((GetBooleanAttr(TEXTATTR.TEXTATTR_DIR, DefAttr) == true))))
                Dir = true;
            else
                Dir = false;
            // AutoHtoV and WrapIndex are overwritten only when DefAttr has their entry, so a
            // missing entry keeps the value already set on the object.
            if (GetBooleanAttr(TEXTATTR.TEXTATTR_AUTO_HINV, DefAttr) != null)
                AutoHtoV = (GetBooleanAttr(TEXTATTR.TEXTATTR_AUTO_HINV, DefAttr) == true);
            if (GetObjectAttr(TEXTATTR.TEXTATTR_WRAP_INDEX, DefAttr) != null)
                WrapIndex = (Int32)GetObjectAttr(TEXTATTR.TEXTATTR_WRAP_INDEX, DefAttr);
            // With no per-character attribute string the method stops here, so SpaceValues is not
            // read in that case either.
            if ((Attrib == null) || (Attrib == ""))
                return;

            // This parse is not inside a try, so malformed Attrib XML throws to the caller, unlike
            // the default-attribute parse above.
            using (MemoryStream mstrm = new MemoryStream(StringToByteArrayUtf8(Attrib)))
            {
                // The serializer type comes from the current AttrList instance, so AttrList must
                // be non-null here; the deserialized list then replaces it.
                XmlSerializer xs = new XmlSerializer(AttrList.GetType());
                using (StreamReader sr = new StreamReader(mstrm, System.Text.Encoding.UTF8))
                {
                    AttrList = (List<List<Attr>>)xs.Deserialize(sr);
                }
            }
            if (SpaceValues != null && SpaceValues != "")
            {
                // The list is cleared before refilling so loaded values replace the old ones
                // instead of being appended.
                if (SpacePercentages.Count > 0)
                    SpacePercentages.Clear();
                try
                {
                    // For example, "50,25,50" gives [50, 25, 50]. An item such as "x" makes
                    // int.Parse throw, which sends control to the catch block.
                    string[] values = SpaceValues.Split(new char[] { ',' });
                    for (int i = 0; i < values.Length; i++)
                    {
                        SpacePercentages.Add(int.Parse(values[i]));
                    }
                }
                catch (Exception)
                {
                    // テストVer
                    ToolbarBD.SendMessageToServer("MSG: (Error回避) StringToAttrList-> SpacePercentage異常 [" + SpaceValues + "]");
                    // The list is cleared first, so any values parsed before the failure are
                    // discarded; seven fallback entries then take their place.
                    SpacePercentages.Clear();
                    // Error回避
                    SpacePercentages.Add(50);
                    SpacePercentages.Add(25);
                    SpacePercentages.Add(50);
                    SpacePercentages.Add(25);
                    SpacePercentages.Add(50);
                    SpacePercentages.Add(25);
                    SpacePercentages.Add(25);
                }
            }
        }

        /// <summary>
        /// テキストの属性文字列を配列に展開する
        /// </summary>
        /// <param name="str">属性を展開した文字配列</param>
        /// <param name="list">属性を展開した構造体配列に値を展開して返す</param>
        /// <returns>属性を展開した構造体配列</returns>
        public static object StringToAttrList(String str, List<Attr> list)
        {
            // The list argument is used only for its runtime type, and the returned object is a
            // new list. Any exception, such as bad XML or a null string or list, is swallowed and
            // makes the method return null.
            try
            {
                using (MemoryStream mstrm = new MemoryStream(StringToByteArrayUtf8(str)))
                {
                    XmlSerializer xs = new XmlSerializer(list.GetType());
                    using (StreamReader sr = new StreamReader(mstrm, System.Text.Encoding.UTF8))
                    {
                        return (object)xs.Deserialize(sr);
                    }
                }
            }
            catch (Exception) {
            }
            return (null);
        }

        /// <summary>
        /// UTF-8文字列をバイト配列に変換する
        /// </summary>
        /// <param name="value">UTF-8文字列</param>
        /// <returns>バイト配列</returns>
        public static byte[] StringToByteArrayUtf8(String value)
        {
            // GetBytes writes no byte-order mark, so the bytes are just the encoded text, which
            // the UTF-8 StreamReader in the callers reads back.
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(value);
        }

        /// <summary>
        /// テキストの属性配列を文字列に展開する
        /// </summary>
        public void AttrListToString()
        {
            // WrapIndex is copied into DefAttr first so the saved defaults carry it;
            // StringToAttrList reads it back from there.
            SetDefaultAttr(TEXTATTR.TEXTATTR_WRAP_INDEX, WrapIndex);

            // 先頭部分の属性文字列展開
            DefAttrib = AttrListToString(DefAttr);

            XmlSerializer xs = new XmlSerializer(typeof(List<List<Attr>>));
            MemoryStream mstrm = new MemoryStream();
            // A null encoding makes XmlTextWriter write UTF-8, which matches the UTF-8 reader used
            // when the string is parsed again.
            XmlTextWriter xmltw = new XmlTextWriter(mstrm, null);
            List<List<Attr>> tmp = AttrList;
            // When this area is linked to a previous area (PastTextArea is set and
            // LinkTextStringIndex is not -1), an empty list is serialized instead of AttrList. In
            // that case Attrib stores no per-character attributes.
            if (PastTextArea != null && LinkTextStringIndex != -1) {
                tmp = new List<List<Attr>>();
            }
            xs.Serialize(xmltw, tmp);
            // The stream is rewound so that ReadToEnd reads from the start of the written XML
            // instead of returning an empty string.
            mstrm.Position = 0;
            Attrib = new StreamReader(mstrm).ReadToEnd();
            mstrm.Close();

            // The values are joined with bare commas, for example [50, 25, 50] gives "50,25,50",
            // which is the form StringToAttrList splits. An empty list gives "", which the reader
            // skips.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < SpacePercentages.Count; i++) {
                if (i > 0)
                    sb.Append(',');
                sb.Append(SpacePercentages[i]);
            }
            SpaceValues = sb.ToString();
        }

        /// <summary>
        /// 属性構造体配列を属性文字列に展開する
        /// </summary>
        /// <param name="list">属性構造体配列</param>
        /// <returns>属性文字列</returns>
        public static String AttrListToString(List<Attr> list)
        {
            // This is the same serialize-and-read-back pattern as the instance method;
            // AttrListToString() uses it for DefAttr.
            XmlSerializer xs = new XmlSerializer(list.GetType());
            MemoryStream mstrm = new MemoryStream();
            XmlTextWriter xmltw = new XmlTextWriter(mstrm, null);
            xs.Serialize(xmltw, list);
            mstrm.Position = 0;
            String sr = new StreamReader(mstrm).ReadToEnd();
            mstrm.Close();
            return (sr);
        }

        /// <summary>
        /// 属性文字列の配列を検索サイズ分に拡大する
        /// </summary>
        /// <param name="pos">拡大位置までのサイズ</param>
        private void AdjustAttrListArraySize(int pos)
        {
            int i;
            // 属性配列の大きさを検査し必要なら拡大しておく
            if (!(pos < AttrList.Count))
            {
                // Pads AttrList with empty lists until index pos exists. For example, with Count 3
                // and pos 5, addCount is 3 and Count becomes 6, covering indexes 0 to 5. A
                // negative pos adds nothing.
                int addCount = pos - AttrList.Count + 1;
                for (i = 0; i < addCount; i++)
                {
                    List<Attr> list = new List<Attr>();
                    AttrList.Add(list);
                }
            }
        }

        /// <summary>
        /// 属性文字列を設定する
        /// </summary>
        /// <param name="attrText">属性文字列</param>
        /// <param name="value">値</param>
        /// <param name="pos">属性文字列を設定する要素</param>
        public void SetAttribute(TEXTATTR attrText, Object value, int pos)
        {
            // This ensures AttrList[pos] exists before it is indexed below.
            AdjustAttrListArraySize(pos);
            switch (attrText)
            {
                // These kinds change how a glyph is drawn, so the cached entry at pos is reset to
                // null. listFT is reset in horizontal mode and listTextGeom in vertical mode, and
                // only when the matching tuning setting is on and the cache reaches pos.
                case TEXTATTR.TEXTATTR_BOLD:
                case TEXTATTR.TEXTATTR_ITALIC:
                case TEXTATTR.TEXTATTR_FONT_J:
                case TEXTATTR.TEXTATTR_FONT_E:
                case TEXTATTR.TEXTATTR_SIZE:
                case TEXTATTR.TEXTATTR_COLOR:
                case TEXTATTR.TEXTATTR_UNDERLINE:
                case TEXTATTR.TEXTATTR_SUBSCRIPT:
                case TEXTATTR.TEXTATTR_SUPERSCRIPT:
                    if ((Dir == false) && myParent.actSettings.TextDispTuning)
                        if(listFT.Count > pos)
                            listFT[pos] = null;
                    if ((Dir == true) && myParent.actSettings.TextDispTuningV)
                        if (listTextGeom.Count > pos)
                            listTextGeom[pos] = null;
                    break;
            }
            List<Attr> list = AttrList[pos];
            SetAttributePrimitive(list, attrText, value);
            // FONT_E and FONTE_SAME_J exclude each other at a single position: setting either one
            // removes the other.
            if (attrText == TEXTATTR.TEXTATTR_FONT_E) RemoveAttribute(TEXTATTR.TEXTATTR_FONTE_SAME_J, pos);
            if (attrText == TEXTATTR.TEXTATTR_FONTE_SAME_J) RemoveAttribute(TEXTATTR.TEXTATTR_FONT_E, pos);
        }

        /// <summary>
        /// 属性を設定する
        /// </summary>
        /// <param name="attrText">属性</param>
        /// <param name="value">属性値</param>
        public void SetAttributeForCurPos(TEXTATTR attrText, Object value)
        {
            // These four kinds are ignored at the caret; CopyAttribute skips the same four.
            switch (attrText)
            {
                case TEXTATTR.TEXTATTR_KERNING_MANUAL:			//	カーニング量 ------- 行属性
                case TEXTATTR.TEXTATTR_HORZ_IN_VERT:			//	縦組み時の横組み文字エリア
                case TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX:			//	縦組み時の横組み文字エリアの文字サイズの変倍  ------- 行属性
                case TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST:			//	縦組み時の横組み文字エリアの文字サイズ   ------- 行属性
                    return;
            }

            //行頭の行云々を行う際にその行テキスト全てに対し属性変更を行う
            if (currentPos < TextList.Count && TextList[currentPos][0] == '\r' && (currentPos == 0 || currentPos > 0 && TextList[currentPos - 1][0] == '\r'))
            {
                if (attrText == TEXTATTR.TEXTATTR_SIZE || attrText == TEXTATTR.TEXTATTR_JUSTIFY ||
                    attrText == TEXTATTR.TEXTATTR_INDENT_ST || attrText == TEXTATTR.TEXTATTR_INDENT_EX)
                {
                    SetAttribute(attrText, value, currentPos);
                }
            }
            // In every case that passes the early return, the value is also stored in CurPosAttrs.
            SetAttributePrimitive(CurPosAttrs, attrText, value);
        }

        /// <summary>
        /// カーソル位置から属性を削除する
        /// </summary>
        /// <param name="attrText">属性</param>
        public void RemoveAttributeForCurPos(TEXTATTR attrText)
        {
            int i;
            // The loop counts down so that RemoveAt does not shift an unvisited entry into the
            // current index; every entry of the kind is removed.
            for (i = CurPosAttrs.Count - 1; !(i < 0); i--)
                if (CurPosAttrs[i].attr == attrText)
                    CurPosAttrs.RemoveAt(i);
        }

        /// <summary>
        /// デフォルト属性を削除する
        /// </summary>
        /// <param name="attrText">属性</param>
        public void RemoveDefaultAttr(TEXTATTR attrText)
        {
            int i;
            for (i = DefAttr.Count - 1; !(i < 0); i--)
                if (DefAttr[i].attr == attrText)
                    DefAttr.RemoveAt(i);
        }

        /// <summary>
        /// 指定属性を削除する
        /// </summary>
        /// <param name="attrText">属性</param>
        /// <param name="listAttr">属性を展開したプロパティ</param>
        public static void RemoveSpecificAttr(TEXTATTR attrText, List<Attr> listAttr)
        {
            int i;
            for (i = listAttr.Count - 1; !(i < 0); i--)
                if (listAttr[i].attr == attrText)
                    listAttr.RemoveAt(i);
        }

        /// <summary>
        /// 属性を削除する
        /// </summary>
        /// <param name="attrText">属性</param>
        public void RemoveAttribute(TEXTATTR attrText)
        {
            // With no selection (selectRangeBegin is -1), only the caret position is affected.
            // Otherwise the range is ordered and its end is exclusive: begin 7 and end 3 give
            // positions 3 to 6.
            if (selectRangeBegin == -1)
                RemoveAttribute(attrText, currentPos);
            else
            {
                int begin = selectRangeBegin;
                int end = selectRangeEnd;
                if (begin > end)
                {
                    begin = selectRangeEnd;
                    end = selectRangeBegin;
                }
                for (int i = begin; i < end; i++)
                    RemoveAttribute(attrText, i);
            }
        }
        
        /// <summary>
        /// 属性を削除する
        /// </summary>
        /// <param name="attrText">属性</param>
        /// <param name="pos">属性を削除する文字配列の位置</param>
        public void RemoveAttribute(TEXTATTR attrText, int pos)
        {
            // A pos beyond AttrList does nothing and does not grow the list. The listFT cache is
            // reset only for subscript and superscript.
            if (pos < AttrList.Count) {
                List<Attr> list = AttrList[pos];
                if (list == null)
                    return;
                int i;
                for (i = list.Count - 1; !(i < 0); i--)
                    if (list[i].attr == attrText)
                    {
                        list.RemoveAt(i);
                        if (pos < listFT.Count && (attrText == TEXTATTR.TEXTATTR_SUBSCRIPT || attrText == TEXTATTR.TEXTATTR_SUPERSCRIPT))
                            listFT[pos] = null;
                    }
            }
        }

        /// <summary>
        /// 属性を別の配列にコピーする
        /// </summary>
        /// <param name="fromPos">コピー元配列の位置</param>
        /// <param name="toPos">コピー先配列の位置</param>
        private void CopyAttribute(int fromPos, int toPos)
        {
            // Both positions must already exist in AttrList, because this method does not grow it.
            // Entries are appended rather than merged, so if toAttr already has one of these
            // kinds, both entries remain.
            List<Attr> fromAttr = AttrList[fromPos];
            if (fromAttr == null || fromAttr.Count == 0)
                return;
            List<Attr> toAttr = AttrList[toPos];
            int i;
            for (i = 0 ; i < fromAttr.Count; i++)
            {
                if (fromAttr[i].attr == TEXTATTR.TEXTATTR_KERNING_MANUAL ||      //	カーニング量 ------- 行属性
                    fromAttr[i].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT ||        //	縦組み時の横組み文字エリア
                    fromAttr[i].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT_EX ||     //	縦組み時の横組み文字エリアの文字サイズの変倍  ------- 行属性
                    fromAttr[i].attr == TEXTATTR.TEXTATTR_HORZ_IN_VERT_ST)       //	縦組み時の横組み文字エリアの文字サイズ   ------- 行属性
                        continue;
                // A new Attr is created so that a later in-place update at one position does not
                // change the other; the value object itself is shared.
                Attr Attr = new Attr();
                Attr.attr = fromAttr[i].attr;
                Attr.value = fromAttr[i].value;
                toAttr.Add(Attr);
            }
        }

        /// <summary>
        /// 属性が含まれているかを調査する
        /// </summary>
        /// <param name="list">属性文字列の配列</param>
        /// <param name="type">属性</param>
        /// <returns>含まれている:true, 含まれていない:false</returns>
        private bool IsExistAttrType(List<Attr> list, TEXTATTR type)
        {
            // A null or empty list counts as not containing the kind.
            if (list == null || list.Count == 0)
                return false;
            bool ret = false;
            int i;
            for (i = 0; i < list.Count; i++)
            {
                Attr l = list[i];
                if (l.attr == type)
                {
                    ret = true;
                    break;
                }
            }
            return (ret);
        }

        /// <summary>
        /// プリミティブな属性を設定する
        /// </summary>
        /// <param name="list">属性文字列の配列</param>
        /// <param name="type">属性</param>
        /// <param name="value">属性値</param>
        public static void SetAttributePrimitive(List<Attr> list, TEXTATTR type, Object value)
        {
            int i;
            // After the loop, ch holds the last matching index. That entry is updated in place, so
            // any other list holding the same Attr instance sees the change as well.
            int ch = -1;
            for (i = 0; i < list.Count; i++)
            {
                Attr l = list[i];
                if (l.attr == type)
                    ch = i;
            }
            if (ch == -1)
            {
                Attr l = new Attr();
                l.attr = type;
                l.value = value;
                list.Add(l);
            }
            else
            {
                Attr l = list[ch];
                l.attr = type;
                l.value = value;
            }
        }

        /// <summary>
        /// デフォルト属性を設定する
        /// </summary>
        /// <param name="type">属性</param>
        /// <param name="value">属性値</param>
        public void SetDefaultAttr(TEXTATTR type, Object value)
        {
            // Dir follows a new DIR default at once; the (bool) cast requires a boxed bool value.
            SetAttributePrimitive(DefAttr, type, value);
            if (type == TEXTATTR.TEXTATTR_DIR)
                Dir = (bool)value;
            switch (type)
            {
                // A default applies to every character, so the whole cache is cleared rather than
                // one position. WRAP_INDEX is not in this list, so the call made while saving
                // leaves the caches alone.
                case TEXTATTR.TEXTATTR_BOLD:
                case TEXTATTR.TEXTATTR_ITALIC:
                case TEXTATTR.TEXTATTR_FONT_J:
                case TEXTATTR.TEXTATTR_FONT_E:
                case TEXTATTR.TEXTATTR_UNDERLINE:
                case TEXTATTR.TEXTATTR_DIR:
                case TEXTATTR.TEXTATTR_SIZE:
                case TEXTATTR.TEXTATTR_COLOR:
                    if ((myParent != null) && (myParent.actSettings != null))
                        if (Dir == false && myParent.actSettings.TextDispTuning) listFT.Clear();
                    if ((myParent != null) && (myParent.actSettings != null))
                        if (Dir == true && myParent.actSettings.TextDispTuningV)
                            listTextGeom.Clear();
                    break;
            }
        }

        /// <summary>
        /// FormattedTextをDictionaryに追加する
        /// </summary>
        /// <param name="Text">テキスト</param>
        /// <param name="Bold">太字</param>
        /// <param name="Italic">イタリック</param>
        /// <param name="FontName">フォント名</param>
        /// <param name="fontSizeEm">サイズ</param>
        /// <param name="color">色</param>
        /// <param name="newFT">FormattedText</param>
        private void AddFormattedTextDic(Char Text, Boolean IsVertical, Boolean Bold, Boolean Italic, String FontName, Double fontSizeEm, Color color, FormattedText newFT)
        {
            // The key is the hash computed by FmtTextData. If the key is already present, the
            // existing FormattedText is kept and newFT is not stored.
            FmtTextData ftd = new FmtTextData();
            ftd.Text = Text;
            ftd.Bold = Bold;
            ftd.Italic = Italic;
            ftd.fontSizeEm = fontSizeEm;
            ftd.color = color;
            int key = ftd.GetHashCode();
            if (!myParent.dicHashToFText.ContainsKey(key))
                myParent.dicHashToFText.Add(key, newFT);
        }

        /// <summary>
        /// Dictionaryからの文字データの解析
        /// </summary>
        /// <param name="Text">検索テキスト</param>
        /// <param name="Bold">太字</param>
        /// <param name="Italic">イタリック</param>
        /// <param name="FontName">フォント名</param>
        /// <param name="fontSizeEm">サイズ</param>
        /// <param name="color">色</param>
        private FormattedText GetFormattedTextFromDic(Char Text, Boolean IsVertical, Boolean Bold, Boolean Italic, String FontName, Double fontSizeEm, Color color)
        {
            FmtTextData ftd = new FmtTextData();
            ftd.Text = Text;
            ftd.Bold = Bold;
            ftd.Italic = Italic;
            ftd.fontSizeEm = fontSizeEm;
            ftd.color = color;
            // The key is built the same way as in AddFormattedTextDic, so a lookup with equal
            // field values finds the earlier entry; the method returns null when nothing is
            // stored.
            int key = ftd.GetHashCode();
            FormattedText ft = null;
            if (myParent.dicHashToFText.ContainsKey(key))
                return myParent.dicHashToFText[key];
            return (ft);
        }

        /// <summary>
        /// Typefaceの情報を取得and格納
        /// </summary>
        /// <param name="FontName">フォント名</param>
        /// <param name="Bold">bool型</param>
        /// <param name="Italic">bool型</param>
        /// <returns>Typeface</returns>
        private Typeface GetAndSetTypefaceData(string FontName, bool Bold, bool Italic)
        {
            // Searches the parent's list linearly, matching on the font name's hash plus Bold and
            // Italic. On a miss it builds a Typeface with Normal stretch and appends it, so later
            // calls with the same inputs return that instance.
            if (myParent.listTypeface.Count > 0)
                for (int i = 0; i < myParent.listTypeface.Count; i++)
                {
                    TypefaceData tfd = myParent.listTypeface[i];
                    if (tfd.HashFN == FontName.GetHashCode() && tfd.Bold == Bold && tfd.Italic == Italic)
                        return tfd.typeface;
                }
            TypefaceData tf = new TypefaceData();
            tf.FontName = FontName;
            tf.HashFN = FontName.GetHashCode();
            tf.Bold = Bold;
            tf.Italic = Italic;
            tf.typeface = new Typeface(new FontFamily(FontName), Italic ? FontStyles.Italic : FontStyles.Normal, Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            myParent.listTypeface.Add(tf);
            return tf.typeface;
        }

        /// <summary>
        /// 行間のスペース構成要素
        /// </summary>
        public enum SpaceIndex
        {
            /// <summary>
            /// The values 0 to 6 give seven indexes, the same count as the fallback entries added
            /// in StringToAttrList.
            /// </summary>
            ST_BRACKET_Z = 0,
            ST_BRACKET_H = 1,
            EX_BRACKET_Z = 2,
            EX_BRACKET_H = 3,
            SEPARATOR_Z = 4,
            SEPARATOR_H = 5,
            JPN_ENG = 6,
        }
        
        private enum KeyType
        {
            KEY_UNKNOWN,
            KEY_ESCAPE,
            KEY_INSERT,
            KEY_BEFORE_CHAR,
            KEY_NEXT_CHAR,
            KEY_DELETE,
            KEY_BACK,
            KEY_BEFORE_LINE,
            KEY_NEXT_LINE,
            KEY_HOME,
            KEY_END
        }
        /// <summary>
        /// Boxingコストを抑制する
        /// </summary>
        private static class Boxes
        {
            /// <summary>
            /// The two boxed values are allocated once, and Box returns one of them, so converting
            /// a bool to object here allocates nothing new.
            /// </summary>
            public static readonly Object False = false;
            public static readonly Object True = true;
            public static Object Box(bool value)
            {
                return value ? Boxes.True : Boxes.False;
            }
        }
    }

    /// <summary>
    /// FormattedText 検索用Hash
    /// </summary>
    public class FmtTextData
    {
        public char Text;
        public bool IsVertical;
        public bool Bold;
        public bool Italic;
        public string FontName;
        public double fontSizeEm;
        public Color color;

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines Text, Bold, Italic, fontSizeEm and color with a multiplier of 31.
                // unchecked lets the product wrap instead of throwing on overflow. The dictionary
                // is keyed by this int alone, so Equals plays no part in lookups.
                int h = Text.GetHashCode();
                h = h * 31 + Bold.GetHashCode();
                h = h * 31 + Italic.GetHashCode();
                h = h * 31 + fontSizeEm.GetHashCode();
                h = h * 31 + color.GetHashCode();
                return h;
            }
        }
    }

    /// <summary>
    /// Typeface 検索用Hash
    /// </summary>
    public class TypefaceData
    {
        /// <summary>
        /// A cache entry for GetAndSetTypefaceData; HashFN stores FontName.GetHashCode() so that
        /// lookups compare integers.
        /// </summary>
        public Typeface typeface;
        public string FontName;
        public int HashFN;
        public bool Bold;
        public bool Italic;
    }
}
