/*
 * Collects characters placed one by one at absolute 96-dpi positions, each carrying a snapshot of
 * cumulative text attributes, and writes them out as one PDF text object. Append clones the
 * current TextState before applying new attributes, so every character keeps the state that was in
 * force when it was added. output walks the characters in order and picks the Latin or Japanese
 * font for each one, registering it through GetFont in the shared global.pdfPR resources. It
 * writes font and colour operators only when they differ from the previous character's, then a
 * text matrix and a one-glyph Tj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using fit.PDFLib.FontLib;

namespace fit.PDFLib
{
    /// <summary>
    /// テキストの属性
    /// </summary>
    public class PDFTextAttr
    {
        public enum Attribute
        {
            Bold, Italic, Underline, Outline, FontSize,
            FontName_J, FontName_E, FontLoadName_J, FontLoadName_E,
            RubySize, Dir, Horz, Color, Rotation
        }

        public Attribute Attr;
        /// <summary>
        /// Apply converts Value by attribute: booleans and the size go through Convert, names and
        /// colour through a string cast, so a non-string given for a name throws.
        /// </summary>
        public object Value { get; set; }

        public PDFTextAttr(Attribute attr, object value)
        {
            Attr = attr;
            Value = value;
        }
    }

    /// <summary>
    /// 1文字ずつ位置を指定して追加するテキスト。座標は96dpiのdot、(x, y)は文字の仮想ボディの左上
    /// </summary>
    public class PDFText : PDFObject
    {
        public string AllText = "";

        // 文字毎の属性（Appendで渡された属性は以降の文字にも引き継がれる）
        private class TextState
        {
            public bool Bold, Italic, Outline, Dir, Rotation;
            public double FontSize = 10.5;
            public string FontNameJ = "", FontNameE = "", FontLoadNameJ = "", FontLoadNameE = "";
            public string Color = "0,0,0,100";

            public TextState Clone()
            {
                // All fields are value types or strings, so this shallow copy shares nothing that
                // can be changed in place.
                return (TextState)MemberwiseClone();
            }

            /// <summary>
            /// Entries apply in list order, so a later entry for the same attribute overrides an
            /// earlier one; a null list or an unlisted attribute keeps the previous value.
            /// </summary>
            public void Apply(List<PDFTextAttr> attrs)
            {
                if (attrs == null) return;
                foreach (PDFTextAttr a in attrs)
                {
                    switch (a.Attr)
                    {
                        case PDFTextAttr.Attribute.Bold: Bold = Convert.ToBoolean(a.Value); break;
                        case PDFTextAttr.Attribute.Italic: Italic = Convert.ToBoolean(a.Value); break;
                        case PDFTextAttr.Attribute.Outline: Outline = Convert.ToBoolean(a.Value); break;
                        case PDFTextAttr.Attribute.Dir: Dir = Convert.ToBoolean(a.Value); break;
                        case PDFTextAttr.Attribute.Rotation: Rotation = Convert.ToBoolean(a.Value); break;
                        case PDFTextAttr.Attribute.FontSize: FontSize = Convert.ToDouble(a.Value); break;
                        case PDFTextAttr.Attribute.FontName_J: FontNameJ = (string)a.Value ?? ""; break;
                        case PDFTextAttr.Attribute.FontName_E: FontNameE = (string)a.Value ?? ""; break;
                        case PDFTextAttr.Attribute.FontLoadName_J: FontLoadNameJ = (string)a.Value ?? ""; break;
                        case PDFTextAttr.Attribute.FontLoadName_E: FontLoadNameE = (string)a.Value ?? ""; break;
                        case PDFTextAttr.Attribute.Color: Color = (string)a.Value; break;
                        // 下線は呼び出し側が線（PDFLine）で描く。Horz・RubySizeは文字の配置を変えない
                    }
                }
            }
        }

        private class TextChar
        {
            public string Text;
            public double X, Y;
            public TextState State;
        }

        private TextState current = new TextState();
        private List<TextChar> chars = new List<TextChar>();
        private bool forProtection = false;

        public PDFText(List<PDFTextAttr> attrs)
        {
            current.Apply(attrs);
        }

        public void Append(string ch, double x, double y, List<PDFTextAttr> attrs)
        {
            // Cloning first leaves the State objects already stored in chars untouched; applying
            // in place would also change every earlier character that shares it.
            current = current.Clone();
            current.Apply(attrs);
            chars.Add(new TextChar { Text = ch, X = x, Y = y, State = current });
        }

        // データ保護用の文字：本文ではない（アーティファクト）として出力し、テキスト抽出の対象外にする
        public void SetForProtection()
        {
            forProtection = true;
        }

        public override void output(MemoryStream ms)
        {
            // With no characters nothing is written, not even an empty BT/ET pair.
            if (chars.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            if (forProtection) sb.Append("/Artifact BMC\r\n");
            sb.Append("BT\r\n");
            // Font and colour settings persist inside BT/ET, so each is written only when its
            // formatted string differs from the previous character's.
            string lastFont = null, lastColor = null;
            foreach (TextChar tc in chars)
            {
                if (string.IsNullOrEmpty(tc.Text)) continue;
                TextState st = tc.State;
                // サロゲートペアは1つのコードポイント、続く文字は異体字セレクタとしてグリフを引く
                int c = char.ConvertToUtf32(tc.Text, 0), n = c > 0xFFFF ? 2 : 1;
                // 欧文は欧文フォント、それ以外は和文フォント
                bool latin = c < 0x250 && st.FontNameE + st.FontLoadNameE != "";
                string name = latin ? st.FontNameE : st.FontNameJ;
                string load = latin ? st.FontLoadNameE : st.FontLoadNameJ;
                // A rotated character is laid out horizontally, so only unrotated vertical text
                // gets the vertical font.
                bool vertical = st.Dir && !st.Rotation;
                int fi = GetFont(name, load, vertical);
                FontData fd = global.pdfPR.getFontData(fi);
                // The second argument is the code point after the base character, or 0. For 葛
                // followed by U+E0100 the text has length 3, n is 1 and the selector read at index
                // 1 is 0xE0100; a lone BMP character has length 1 = n and gives 0.
                int code = fd.AddChar(c, tc.Text.Length > n ? char.ConvertToUtf32(tc.Text, n) : 0);

                string font = string.Format("/F{0} {1} Tf\r\n", global.pdfPR.getFontRefDataIndex(fi), Utility.GetNumStr(st.FontSize, "F3"));
                if (font != lastFont) sb.Append(lastFont = font);

                // 塗り・袋文字（線のみ）・太字（塗り＋線）
                string color = Utility.ColorStringToPDFColorString(st.Color, true, global);
                if (st.Outline || st.Bold)
                {
                    // Example: size 10.5 with Bold gives a 0.315 line width; Outline takes
                    // global.OutlineWidthPer percent of the size instead.
                    double lw = st.Outline ? st.FontSize * global.OutlineWidthPer / 100 : st.FontSize * 0.03;
                    color += Utility.ColorStringToPDFColorString(st.Color, false, global) + lw.ToString("F3") + " w\r\n";
                }
                // Render mode 1 strokes only, 2 fills and strokes, and 0 fills; Outline wins over
                // Bold.
                color += (st.Outline ? 1 : st.Bold ? 2 : 0) + " Tr\r\n";
                if (color != lastColor) sb.Append(lastColor = color);

                double size = st.FontSize;
                // 0.75 turns 96-dpi dots into 72-per-inch points, and y is flipped from the page
                // top: Y = 96 dots lands 72 points below PaperSizePtY.
                double x = tc.X * 0.75, top = global.PaperSizePtY - tc.Y * 0.75;
                double a = 1, b = 0, cc = 0, d = 1;
                if (vertical)
                    x += size / 2;      // 縦書きの原点は仮想ボディの上辺中央
                else if (st.Rotation)
                {
                    // 時計回りに90度回転：ベースラインを縦に置く
                    a = 0; b = -1; cc = 1; d = 0;
                    // With the matrix [0 -1 1 0] the baseline runs down the page; for example,
                    // size 10 and descent 120 move x left by 1.2.
                    x -= size * fd.descent / 1000;
                }
                else
                    top -= size * global.pdfPR.getAscent(fi) / 1000;
                if (st.Italic)
                {
                    // 斜体：[1 0 k 1] × 回転
                    const double k = 0.21;
                    // The shear is composed with the rotation, so upright text gets [1 0 0.21 1]
                    // and rotated text gets [0 -1 1 -0.21].
                    cc += k * a;
                    d += k * b;
                }
                // Each Tm sets an absolute position, so no character depends on the advance of the
                // one before. The glyph code is written as four hex digits: 0x41 gives <0041>.
                sb.AppendFormat("{0} {1} {2} {3} {4} {5} Tm\r\n<{6:X4}> Tj\r\n", Utility.GetNumStr(a, "F3"), Utility.GetNumStr(b, "F3"),
                    Utility.GetNumStr(cc, "F3"), Utility.GetNumStr(d, "F3"), x.ToString("F2"), top.ToString("F2"), code);
            }
            sb.Append("ET\r\n");
            if (forProtection) sb.Append("EMC\r\n");
            WriteString(ms, sb.ToString());
        }

        // フォントをページリソースに登録し（登録済みならそれを使う）、その番号を返す
        private int GetFont(string name, string load, bool vertical)
        {
            // When there are no page resources, a fresh set with an empty FontList is created and
            // kept in global.pdfPR for later calls.
            if (global.pdfPR == null)
            {
                global.pdfPR = new PDFPageResources(0, 0);
                global.pdfPR.setFontInfo(new FontList());
            }
            PDFPageResources pr = global.pdfPR;
            // .ttcは1つのファイルに複数の書体があるので、ファイル名と書体名で区別する
            string key = (load != "" ? load + "," + name : name) + (vertical ? ",V" : ",H");
            for (int i = 0; i < pr.getFontRefDataCount(); i++)
            {
                if (pr.getFontRefDataName(i) == key) return i;
            }
            FontRefData frd = new FontRefData();
            frd.fontName = key;
            // fontNum counts from 1, while the index this method returns counts from 0.
            frd.fontNum = pr.getFontRefDataCount() + 1;
            // An empty load name gives a non-embedded font built from the name alone.
            frd.isEmbed = load != "";
            // "a.ttc#2" yields file "a.ttc" and face 2; without the suffix the whole load name is
            // the file and the face is -1.
            Match face = Regex.Match(load, @"^(.+)#(\d+)$");     // .ttcの書体は「ファイル名#番号」
            frd.fontdata = frd.isEmbed ? new FontData(pr.getFontInfo().GetFontFile(face.Success ? face.Groups[1].Value : load), name, vertical, face.Success ? int.Parse(face.Groups[2].Value) : -1) : new FontData(name, vertical);
            pr.setFontRefData(frd);
            return pr.getFontRefDataCount() - 1;
        }
    }
}
