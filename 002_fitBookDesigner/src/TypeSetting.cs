/*
 * Classifies characters for Japanese typesetting and holds the related layout rules: line-start
 * and line-end prohibitions, no-split and hanging characters per WrapIndex, squeeze percentages
 * per class, Latin kerning pairs and vertical-writing substitutes. The constructor seeds the
 * default squeeze values and loads four rule lists of nine numbered XML files each, and
 * RefreshDictionary can reload them later. GetCharTypes combines code-point ranges with fixed
 * character tables and caches the result per character. AnalyzeTextForCharType uses IsLatin and
 * the half-width katakana class to mark where Latin runs meet Japanese text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace fit.BookDesigner
{
    /// <summary>
    /// 日本語組版の規則（文字クラス、禁則、分割禁止、ぶら下げ、約物の詰め、カーニング、縦組用文字）
    /// 禁則などの文字リストはデータフォルダの LSW00n.xml（行頭禁則）、LEW00n.xml（行末禁則）、
    /// NOR00n.xml（分割禁止）、LOW00n.xml（ぶら下げ）から読む（n = WrapIndex + 1）。
    /// </summary>
    public class TypeSetting
    {
        /// <summary>
        /// 文字クラス。0～26 の番号は TextInfo の表示名と CharAdjustValues の添字に対応する。
        /// </summary>
        public enum CharTypes
        {
            /// <summary>
            /// IsHiragana through IsNumericZ are decided by code-point ranges in GetCharTypes, not
            /// by a table, while IsStBracket (8) and IsExBracket (9) are derived only from the
            /// full-width bracket tables.
            /// </summary>
            IsHiragana,         // 0 平仮名
            IsKatakanaH,        // 1 カタカナ(半角)
            IsKatakanaZ,        // 2 カタカナ(全角)
            IsAlphabetH,        // 3 英字(半角)
            IsAlphabetZ,        // 4 英字(全角)
            IsNumericH,         // 5 数字(半角)
            IsNumericZ,         // 6 数字(全角)
            IsKanjiNum,         // 7 漢数字
            IsStBracket,        // 8 始め括弧類（全角）
            IsExBracket,        // 9 終わり括弧類（全角）
            IsHyphen,           // 10 ハイフン
            IsSeparator,        // 11 区切り文字（以下 14 まで全角）
            IsCenterDot,        // 12 中点類
            IsPeriod,           // 13 句点類
            IsComma,            // 14 読点
            IsInseparable,      // 15 分離禁止文字
            IsIteration,        // 16 繰り返し記号
            IsProlonged,        // 17 長音記号
            IsSmallKana,        // 18 小書きの仮名
            IsPrefix,           // 19 前置省略記号
            IsPostfix,          // 20 後置省略記号
            IsIdeographicSpace, // 21 和字間隔
            IsEqual,            // 22 等号記号
            IsOperator,         // 23 演算記号
            IsWideAlphaNum,     // 24 広義の英数字
            IsPrefixH,          // 25 前置省略記号(半角)
            IsAnother,          // 26 漢字など（どのクラスにも入らない文字）
            /// <summary>
            /// From here on, members have no number in the 0–26 table; they come from
            /// dicTypeToChars or are derived in GetCharTypes, yet each still has a slot in
            /// CharAdjustValues, whose length is the full member count of 35.
            /// </summary>
            IsStBracketH,       // 始め括弧(半角)
            IsStBracketZ,       // 始め括弧(全角)
            IsExBracketH,       // 終わり括弧(半角)
            IsExBracketZ,       // 終わり括弧(全角)
            /// <summary>
            /// Never listed in dicTypeToChars; GetCharTypes adds it whenever a character is in
            /// IsPunctuationH or IsPunctuationZ.
            /// </summary>
            IsPunctuation,      // 約物（句読点・中点・区切り）
            IsPunctuationH,     // 約物(半角)
            IsPunctuationZ,     // 約物(全角)
            IsNumRelations,     // 数字とその間の記号（行末で分けない）
        }

        /// <summary>
        /// 広義の英数字。空白の前が英数字（グリフのベアリングを測る対象）、後ろがその他の記号。
        /// </summary>
        public static readonly string cWideAlphaNum =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz !\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

        // 文字クラスごとの文字（範囲で決まるクラスは GetCharTypes で判定する）
        private static readonly Dictionary<CharTypes, string> dicTypeToChars = new Dictionary<CharTypes, string>()
        {
            { CharTypes.IsKanjiNum, "〇一二三四五六七八九十百千万億兆" },
            { CharTypes.IsStBracketH, "([{｢" },
            { CharTypes.IsStBracketZ, "‘“（〔［｛〈《「『【〘〖〝｟«" },
            { CharTypes.IsExBracketH, ")]}｣" },
            { CharTypes.IsExBracketZ, "’”）〕］｝〉》」』】〙〗〟｠»" },
            { CharTypes.IsHyphen, "‐〜゠–-" },
            { CharTypes.IsSeparator, "！？‼⁇⁈⁉" },
            { CharTypes.IsCenterDot, "・：；" },
            { CharTypes.IsPeriod, "。．" },
            { CharTypes.IsComma, "、，" },
            { CharTypes.IsInseparable, "—…‥〳〴〵" },
            { CharTypes.IsIteration, "ヽヾゝゞ々〻" },
            { CharTypes.IsProlonged, "ーｰ" },
            { CharTypes.IsSmallKana, "ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶㇰㇱㇲㇳㇴㇵㇶㇷㇸㇹㇺㇻㇼㇽㇾㇿｧｨｩｪｫｬｭｮｯ" },
            { CharTypes.IsPrefix, "￥＄￡＃€№" },
            { CharTypes.IsPostfix, "°′″℃￠％‰ℓ" },
            { CharTypes.IsIdeographicSpace, "\u3000" },
            { CharTypes.IsEqual, "＝≠≒≡=" },
            { CharTypes.IsOperator, "＋－×÷±+*/" },
            { CharTypes.IsPrefixH, "$\\#¥£" },
            { CharTypes.IsPunctuationH, ".,:;!?｡､･" },
            { CharTypes.IsPunctuationZ, "。、．，・：；！？" },
            { CharTypes.IsNumRelations, "0123456789０１２３４５６７８９.,:/%．，：／％" },
        };

        // 欧文のカーニング（前の文字, 後の文字 → 1/1000em）
        private static readonly Dictionary<string, short> dicKerningPairs = new Dictionary<string, short>()
        {
            { "AV", -80 }, { "AW", -60 }, { "AY", -80 }, { "AT", -60 }, { "Av", -40 }, { "Aw", -40 }, { "Ay", -40 },
            { "VA", -80 }, { "WA", -60 }, { "YA", -80 }, { "TA", -60 }, { "LT", -80 }, { "LV", -80 }, { "LW", -60 },
            { "LY", -80 }, { "PA", -60 }, { "FA", -60 }, { "To", -80 }, { "Te", -80 }, { "Ta", -80 }, { "Vo", -60 },
            { "Ve", -60 }, { "Va", -60 }, { "Yo", -80 }, { "Ye", -80 }, { "Ya", -80 }, { "Wo", -40 }, { "We", -40 },
            { "Wa", -40 }, { "P.", -100 }, { "P,", -100 }, { "T.", -80 }, { "T,", -80 }, { "V.", -80 }, { "V,", -80 },
            { "Y.", -100 }, { "Y,", -100 }, { "F.", -80 }, { "F,", -80 },
        };

        /// <summary>約物の詰め量（文字幅に対する%）。添字は CharTypes の番号</summary>
        public int[] CharAdjustValues = new int[Enum.GetValues(typeof(CharTypes)).Length];

        /// <summary>縦組で置き換える文字（横組用 → 縦組用）</summary>
        public Dictionary<char, char> dicHorzToVertChar = new Dictionary<char, char>()
        {
            { '“', '〝' }, { '”', '〟' },
            { '←', '↓' }, { '↑', '←' }, { '→', '↑' }, { '↓', '→' },
        };

        /// <summary>縦組で半角数字を自動で縦中横にする</summary>
        public bool AutoHorzInVertHalfNumeric;
        /// <summary>ToolbarBD への参照（型は持たない：WPF を使わずに組版規則だけを扱えるように）</summary>
        public object toolbarBD;

        /// <summary>
        /// Joined directly to the file names in LoadCharLists, so it must end with a path
        /// separator.
        /// </summary>
        private string dataDir;
        /// <summary>
        /// Per-character cache of GetCharTypes results; entries are never removed, because a
        /// character's classes depend only on the fixed tables and ranges, not on the reloadable
        /// files.
        /// </summary>
        private Dictionary<char, CharTypes[]> dicCharToTypes = new Dictionary<char, CharTypes[]>();
        // WrapIndex ごとの文字リスト
        private List<HashSet<char>> listLineStartWrap = new List<HashSet<char>>();
        /// <summary>
        /// Like listLineStartWrap, this list and the two below hold nine sets after loading, one
        /// per WrapIndex 0–8, even when files are missing.
        /// </summary>
        private List<HashSet<char>> listLineEndWrap = new List<HashSet<char>>();
        private List<HashSet<char>> listNoDevide = new List<HashSet<char>>();
        private List<HashSet<char>> listHanging = new List<HashSet<char>>();

        /// <param name="DataDir">データフォルダ（末尾に区切り文字付き）</param>
        public TypeSetting(string DataDir)
        {
            dataDir = DataDir;
            // Only the full-width bracket classes (8, 9), center dots, periods and commas start at
            // 50% of the character width; every other class stays 0 until CharAdjustValues is
            // changed.
            CharAdjustValues[(int)CharTypes.IsStBracket] = 50;
            CharAdjustValues[(int)CharTypes.IsExBracket] = 50;
            CharAdjustValues[(int)CharTypes.IsCenterDot] = 50;
            CharAdjustValues[(int)CharTypes.IsPeriod] = 50;
            CharAdjustValues[(int)CharTypes.IsComma] = 50;
            // Loading runs inside the constructor, so creating a TypeSetting reads up to 36 files,
            // and a malformed file throws from here.
            RefreshDictionary();
        }

        /// <summary>
        /// 禁則・分割禁止・ぶら下げの文字リストをデータフォルダから読み直す（WrapIndex 0～8）
        /// </summary>
        public void RefreshDictionary()
        {
            // Each list is replaced by a freshly read one rather than merged, so characters
            // removed from a file stop matching after the reload.
            listLineStartWrap = LoadCharLists("LSW");
            listLineEndWrap = LoadCharLists("LEW");
            listNoDevide = LoadCharLists("NOR");
            listHanging = LoadCharLists("LOW");
        }

        /// <summary>
        /// Reads prefix001.xml to prefix009.xml as serialized List&lt;string&gt; and returns nine
        /// sets in file order, so file n becomes index n-1, which is WrapIndex n-1.
        /// </summary>
        private List<HashSet<char>> LoadCharLists(string prefix)
        {
            List<HashSet<char>> lists = new List<HashSet<char>>();
            XmlSerializer serializer = new XmlSerializer(typeof(List<string>));
            for (int n = 1; n <= 9; n++)
            {
                HashSet<char> set = new HashSet<char>();
                // Example: prefix "LSW" with n = 2 gives dataDir + "LSW002.xml".
                string file = string.Format("{0}{1}00{2}.xml", dataDir, prefix, n);
                // A missing file still adds an empty set, keeping the later indexes aligned with
                // their WrapIndex.
                if (File.Exists(file))
                {
                    // Only the first character of each non-empty string is kept, so an entry "ab"
                    // adds just 'a', and duplicates collapse in the HashSet.
                    using (StreamReader sr = new StreamReader(file, new UTF8Encoding(false)))
                        foreach (string s in (List<string>)serializer.Deserialize(sr))
                            if (!string.IsNullOrEmpty(s)) set.Add(s[0]);
                }
                lists.Add(set);
            }
            return lists;
        }

        /// <summary>
        /// Any wrapIndex outside 0..Count-1, such as -1 or 9, gives false, so no rule applies and
        /// nothing throws.
        /// </summary>
        private static bool IsInList(List<HashSet<char>> lists, int wrapIndex, char c)
        {
            return wrapIndex >= 0 && wrapIndex < lists.Count && lists[wrapIndex].Contains(c);
        }

        /// <summary>行頭禁則文字（行の先頭に置けない）</summary>
        public bool IsLineStartWrap(int wrapIndex, char c)
        {
            return IsInList(listLineStartWrap, wrapIndex, c);
        }

        /// <summary>行末禁則文字（行の末尾に置けない）</summary>
        public bool IsLineEndWrap(int wrapIndex, char c)
        {
            return IsInList(listLineEndWrap, wrapIndex, c);
        }

        /// <summary>分割禁止文字（続いた時に行で分けない）</summary>
        public bool IsNoDevideChar(int wrapIndex, char c)
        {
            return IsInList(listNoDevide, wrapIndex, c);
        }

        /// <summary>ぶら下げ文字（行末の外に出して組む）</summary>
        public bool IsHangingChar(int wrapIndex, char c)
        {
            return IsInList(listHanging, wrapIndex, c);
        }

        /// <summary>欧文扱いの文字（ラテン文字と半角カナ）</summary>
        public bool IsLatin(char c)
        {
            // Every code point below U+0250 (ASCII, Latin-1, Latin Extended-A/B, including space
            // and control codes) counts as Latin, and so does the half-width katakana block
            // U+FF61–U+FF9F; 'é' is Latin, 'あ' is not.
            return c < 0x0250 || (c >= 0xFF61 && c <= 0xFF9F);
        }

        /// <summary>
        /// A null types array gives false instead of throwing.
        /// </summary>
        public bool IsExistCharType(CharTypes type, CharTypes[] types)
        {
            return types != null && Array.IndexOf(types, type) >= 0;
        }

        public bool IsMatchCharType(CharTypes type, char c)
        {
            return IsExistCharType(type, GetCharTypes(c));
        }

        /// <summary>
        /// 文字の属するクラスをすべて返す。どれにも入らなければ IsAnother。
        /// </summary>
        public CharTypes[] GetCharTypes(char c)
        {
            CharTypes[] ret;
            // A cached array is returned as the same instance every time, so callers must not
            // modify it.
            if (dicCharToTypes.TryGetValue(c, out ret)) return ret;

            List<CharTypes> list = new List<CharTypes>();
            // The range checks are independent, so one character can gain several classes; 'ゝ'
            // (U+309D) becomes both IsHiragana and IsIteration.
            if ((c >= 0x3041 && c <= 0x3096) || (c >= 0x309D && c <= 0x309F)) list.Add(CharTypes.IsHiragana);
            if (c >= 0xFF61 && c <= 0xFF9F) list.Add(CharTypes.IsKatakanaH);
            // U+31F0–U+31FF also appear in the IsSmallKana table, so 'ㇰ' gets both IsKatakanaZ and
            // IsSmallKana.
            if ((c >= 0x30A1 && c <= 0x30FA) || (c >= 0x30FD && c <= 0x30FF) || (c >= 0x31F0 && c <= 0x31FF)) list.Add(CharTypes.IsKatakanaZ);
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) list.Add(CharTypes.IsAlphabetH);
            if ((c >= 'Ａ' && c <= 'Ｚ') || (c >= 'ａ' && c <= 'ｚ')) list.Add(CharTypes.IsAlphabetZ);
            if (c >= '0' && c <= '9') list.Add(CharTypes.IsNumericH);
            if (c >= '０' && c <= '９') list.Add(CharTypes.IsNumericZ);
            // Every table containing the character adds its class; '.' gets IsPunctuationH and
            // IsNumRelations here, then IsWideAlphaNum and IsPunctuation below.
            foreach (KeyValuePair<CharTypes, string> kv in dicTypeToChars)
                if (kv.Value.IndexOf(c) >= 0) list.Add(kv.Key);
            // The space is in cWideAlphaNum but excluded here, so ' ' matches nothing and ends up
            // as IsAnother.
            if (cWideAlphaNum.IndexOf(c) >= 0 && c != ' ') list.Add(CharTypes.IsWideAlphaNum);
            // 括弧類（詰めの対象）は全角のみ。約物は半角・全角とも総称に入れる
            if (list.Contains(CharTypes.IsStBracketZ)) list.Add(CharTypes.IsStBracket);
            // '」' therefore becomes IsExBracketZ plus IsExBracket, and
            // GetPackSpacePercentage(IsExBracket, ...) returns 50 for it by default.
            if (list.Contains(CharTypes.IsExBracketZ)) list.Add(CharTypes.IsExBracket);
            if (list.Contains(CharTypes.IsPunctuationH) || list.Contains(CharTypes.IsPunctuationZ)) list.Add(CharTypes.IsPunctuation);
            // Only characters that no range or table matched get IsAnother, such as '字', so the
            // returned array is never empty.
            if (list.Count == 0) list.Add(CharTypes.IsAnother);

            ret = list.ToArray();
            // IsAnother results are cached too, so every later lookup of a character is a
            // dictionary hit.
            dicCharToTypes[c] = ret;
            return ret;
        }

        /// <summary>
        /// types が type を含めばそのクラスの詰め量(%)、含まなければ -1
        /// </summary>
        public int GetPackSpacePercentage(CharTypes type, CharTypes[] types)
        {
            // -1 separates "class absent" from a present class whose squeeze is 0; '。' with
            // IsPeriod returns CharAdjustValues[13], which is 50 by default.
            if (!IsExistCharType(type, types)) return -1;
            return CharAdjustValues[(int)type];
        }

        /// <summary>
        /// 欧文の組み合わせにカーニング値（1/1000em）があれば amount に入れて true
        /// </summary>
        public bool GetKerningShiftValue(char prev, char cur, ref short amount)
        {
            short value;
            // The key is the two characters as a string, matched case-sensitively: ('A','V') gives
            // -80, i.e. -0.96pt at 12pt, while ('a','v') finds nothing and leaves amount
            // untouched.
            if (!dicKerningPairs.TryGetValue(new string(new char[] { prev, cur }), out value)) return false;
            amount = value;
            return true;
        }

        /// <summary>
        /// 和欧文間隔を入れる位置を調べる。欧文の並びの先頭で直前が和文なら 1、
        /// 末尾で直後が和文なら 4 を立てる（TextList の要素ごとに１つ）。
        /// </summary>
        public void AnalyzeTextForCharType(List<string> textList, ref List<int> listTxtType)
        {
            // A passed list is reused after clearing, so the result always has exactly one entry
            // per textList element.
            if (listTxtType == null) listTxtType = new List<int>();
            listTxtType.Clear();
            for (int i = 0; i < textList.Count; i++)
            {
                int flags = 0;
                // Only Latin elements get flags; Japanese elements and blanks get 0.
                // ["日","A","B","本"] gives [0,1,4,0], and a lone "A" between two kana gives 1|4 =
                // 5.
                if (IsLatinWordChar(textList[i]))
                {
                    if (i > 0 && IsJapaneseChar(textList[i - 1])) flags |= 1;
                    if (i + 1 < textList.Count && IsJapaneseChar(textList[i + 1])) flags |= 4;
                }
                listTxtType.Add(flags);
            }
        }

        private bool IsLatinWordChar(string s)
        {
            // Only the first character is checked: it must be above the space (so no blanks or
            // control codes), Latin by IsLatin, and not half-width katakana, which IsLatin also
            // accepts. An empty string is never Latin.
            return s.Length > 0 && s[0] > ' ' && IsLatin(s[0]) && !IsMatchCharType(CharTypes.IsKatakanaH, s[0]);
        }

        private bool IsJapaneseChar(string s)
        {
            // Carriage returns and U+3000 are excluded, so a Latin run next to a line break or an
            // ideographic space gets no flag on that side; an empty string is never Japanese.
            return s.Length > 0 && s[0] != '\r' && s[0] != '\u3000' && (!IsLatin(s[0]) || IsMatchCharType(CharTypes.IsKatakanaH, s[0]));
        }
    }
}
