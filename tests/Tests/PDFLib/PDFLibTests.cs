/*
 * Drives the PDF library the way the print path does. init opens a temp PDF, and createPage and
 * append collect lines, boxes, ellipses and text. page.output then writes each page's content
 * stream into the shared global object store, and OutputPage pulls object 5 from it, inflates the
 * stream and returns the drawing operators as text. Other tests check the area boxes made from
 * trim and bleed settings, the output profile text in the catalog, font loading and subsetting,
 * glyph choice for vertical text and characters beyond U+FFFF, and the exceptions raised for a
 * missing or unreadable font file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using fit.PDFLib;
using fit.PDFLib.FontLib;
using Ionic.Zlib;
using Xunit;

namespace Tests.PDFLib
{
    // fitPDFLib as the editor's print code drives it (ToolbarBD.PrintToPdf, ToolbarBD.PdfItemOutput): init, createPage, append, then
    // each page's output into the object store. PDFLibrary.output itself needs WPF (PDFImage), so the
    // tests call page.output(i) the way output() does, after numbering the page as output() does.
    public class PDFLibTests
    {
        /// <summary>
        /// Font files on the test machine's file system; the tests that load fonts need them
        /// present.
        /// </summary>
        const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        const string IpaGothic = "/usr/share/fonts/opentype/ipafont-gothic/ipag.ttf";

        /// <summary>
        /// Each call opens its own uniquely named temp PDF; init returns 0 on success, and from
        /// then on the file exists, as the first box test checks.
        /// </summary>
        static PDFLibrary NewPdf()
        {
            PDFLibrary pdf = new PDFLibrary();
            Assert.Equal(0, pdf.init(Path.Combine(Path.GetTempPath(), "pdflib" + Guid.NewGuid().ToString("N") + ".pdf")));
            return pdf;
        }

        // what output() does for page 0 before page.output(0): number its content stream
        static string OutputPage(PDFLibrary pdf, PDFPage page)
        {
            // page.output(0) takes its content stream's object number from this map, and the lines
            // below read object 5 back.
            pdf.global.pageObjList.Add(0, 5);
            page.output(0);
            // ISO-8859-1 maps each byte to one char, so the offsets found in this string equal
            // byte offsets in raw and cut out the compressed stream exactly.
            string obj = Encoding.GetEncoding("ISO-8859-1").GetString(pdf.global.getDicOutPutData(5));
            Assert.StartsWith("5 0 obj\r\n<< /Length ", obj);
            // "stream\r\n" is 8 characters, so start is the first byte after it; end is where the
            // CRLF before endstream begins, so body holds only the zlib data.
            int start = obj.IndexOf("stream\r\n") + 8, end = obj.LastIndexOf("\r\nendstream");
            byte[] raw = pdf.global.getDicOutPutData(5);
            byte[] body = new byte[end - start];
            Array.Copy(raw, start, body, 0, body.Length);
            return Encoding.ASCII.GetString(ZlibStream.UncompressBuffer(body));
        }

        /// <summary>
        /// The colour is four CMYK percentages; in the shapes test, "0,0,0,100" comes out as 0 0 0
        /// 1.
        /// </summary>
        static List<PDFTextAttr> Attrs(string load)
        {
            return new List<PDFTextAttr> {
                new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, "DejaVu Sans"),
                new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_E, load),
                new PDFTextAttr(PDFTextAttr.Attribute.FontSize, 12.0),
                new PDFTextAttr(PDFTextAttr.Attribute.Color, "0,0,0,100") };
        }

        /// <summary>
        /// Dir true asks for vertical writing, which the vertical test sees as the Identity-V
        /// encoding.
        /// </summary>
        static List<PDFTextAttr> Ipa(bool vertical)
        {
            return new List<PDFTextAttr> {
                new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, "IPAGothic"),
                new PDFTextAttr(PDFTextAttr.Attribute.FontLoadName_J, IpaGothic),
                new PDFTextAttr(PDFTextAttr.Attribute.Dir, vertical) };
        }

        [Fact]
        public void InitWithoutIccGivesTheAreaBoxesAroundTheTrim()
        {
            PDFLibrary pdf = NewPdf();
            Assert.True(File.Exists(pdf.global.PdfFileName));
            pdf.createPage();
            pdf.global.UseTombo = true;
            pdf.global.TrimLeft = pdf.global.TrimRight = pdf.global.TrimTop = pdf.global.TrimBottom = 3;
            string boxes = pdf.GetSomeAreaBoxTexts(0);
            pdf.close();
            // F3 followed by TrimEnd('0') builds the number the way the box text prints it, e.g.
            // 12.340 becomes 12.34.
            Assert.StartsWith("/MediaBox [0 0 " + PDFLibrary.MMtoPoint(236).ToString("F3").TrimEnd('0') + " ", boxes);
            Assert.Contains("/TrimBox [" + PDFLibrary.MMtoPoint(13).ToString("F3").TrimEnd('0') + " ", boxes);
            Assert.Equal(PDFLibrary.MMtoPoint(13), pdf.global.TrimPosX, 6);
            Assert.Equal(PDFLibrary.MMtoPoint(297), pdf.global.PaperSizePtY, 6);
        }

        [Fact]
        public void PdfxCatalogNamesALongOutputProfile()
        {
            PDFLibrary pdf = NewPdf();
            pdf.global.usePDFX = true;
            pdf.global.IccProfile = "Japan Color 2011 Coated (JC2011) for sheet-fed offset printing";
            pdf.global.IccReference = "Japan Color 2011 Coated";
            // out2Stream writes the resource objects straight to the open file, so the catalog
            // text can be read back after close without running output().
            pdf.global.resObj.out2Stream(pdf.global.binWriter);
            pdf.close();
            string s = File.ReadAllText(pdf.global.PdfFileName, Encoding.GetEncoding("ISO-8859-1"));
            Assert.Contains("/Info(" + pdf.global.IccProfile + ")/OutputConditionIdentifier(" + pdf.global.IccReference + ")", s);
        }

        [Fact]
        public void UnequalBleedsGiveATrimBoxOfThePaperSize()
        {
            PDFLibrary pdf = NewPdf();
            pdf.createPage();
            pdf.global.UseTombo = true;
            pdf.global.TrimRight = pdf.global.TrimBottom = 6;
            string boxes = pdf.GetSomeAreaBoxTexts(0);
            pdf.close();
            // Utility.GetNumStr is the library's own number formatter, so the expected text is
            // built exactly as the box text is.
            Func<double, string> pt = mm => Utility.GetNumStr(PDFLibrary.MMtoPoint(mm), "F3");
            // The expected TrimBox spans 10 to 220 mm across and 16 to 313 mm up, which is 210 by
            // 297 mm, although the right and bottom bleeds differ from the others.
            Assert.Contains("/TrimBox [" + pt(10) + " " + pt(16) + " " + pt(220) + " " + pt(313) + "]", boxes);
        }

        [Fact]
        public void PageWritesLinesBoxesEllipsesAndTextInPageCoordinates()
        {
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            page.append(new PDFLine(10, 20, 110, 20, 2, 1.5, 0, 0, "0,0,0,100"));
            page.append(new PDFBox(0, 0, 50, 40, -1, 0, "0,0,0,0", 1, "0,100,0,0", 0));
            page.append(new PDFBox(0, 0, 50, 40, 0, 2, "100,0,0,0", 0, "", 5));
            PDFEllipse ellipse = new PDFEllipse(30, 30, 10, 5, 0, 1, "0,0,100,0", 1, "0,0,0,50");
            ellipse.SetOpacity(0.5);
            page.append(ellipse);
            PDFText text = new PDFText(new List<PDFTextAttr> {
                new PDFTextAttr(PDFTextAttr.Attribute.FontName_J, "MS-Gothic"),
                new PDFTextAttr(PDFTextAttr.Attribute.FontSize, 9.0) });
            text.Append("あ", 40, 80, new List<PDFTextAttr>());
            text.Append("い", 40, 92, new List<PDFTextAttr> { new PDFTextAttr(PDFTextAttr.Attribute.Dir, true) });
            page.append(text);
            string s = OutputPage(pdf, page);
            pdf.close();

            // shapes: 96 dpi, y down, origin at the trim's top left
            Assert.Contains("q\r\n0.75 0 0 -0.75 0.000 841.890 cm\r\n", s);
            // The 2 before the width gives the dash pattern [3 3]; the width 1.5 becomes 1.50 w,
            // and CMYK 0,0,0,100 becomes the stroke colour 0 0 0 1 K.
            Assert.Contains("[3 3] 0 d\r\n1.50 w\r\n0 0 0 1 K\r\n10.00 20.00 m 110.00 20.00 l S", s);
            // This box's fill colour 0,100,0,0 becomes 0 1 0 0 k, and re f fills the rectangle.
            Assert.Contains("0 1 0 0 k\r\n0.00 0.00 50.00 40.00 re f", s);
            // The second box, whose last argument is 5, is drawn as a path closed with h and
            // stroked, not as an re rectangle.
            Assert.Contains("h S\r\n", s);
            // Opacity makes the ellipse draw under the extended graphics state /EGS1; its path
            // starts at the centre x minus the x radius, 30 − 10 = 20, at y 30.
            Assert.Contains("/EGS1 gs\r\n[] 0 d\r\n1.00 w\r\n0 0 1 0 K\r\n0 0 0 0.5 k\r\n20.00 30.00 m", s);
            Assert.Same(ellipse, pdf.global.ExtGSObjs[0]);
            // text: not embedded, Unicode codes; horizontal on the baseline, vertical from the top centre
            Assert.Equal("UniJIS-UCS2-H", pdf.global.pdfPR.getFontData(0).EncodingName);
            Assert.Equal("UniJIS-UCS2-V", pdf.global.pdfPR.getFontData(1).EncodingName);
            // With no load name, the Japanese face uses the UCS-2 CMap, so あ is written as its
            // code 3042. x is 40 × 0.75 = 30.00, and y is 841.89 − 80 × 0.75 = 781.89 lowered 7.92
            // to the baseline.
            Assert.Contains("/F1 9 Tf\r\n0 0 0 1 k\r\n0 Tr\r\n1 0 0 1 30.00 773.97 Tm\r\n<3042> Tj", s);
            // Vertical: x 30 + 9/2 = 34.50 centres the 9 pt glyph, and y 841.89 − 92 × 0.75 =
            // 772.89 is the top of the character.
            Assert.Contains("/F2 9 Tf\r\n1 0 0 1 34.50 772.89 Tm\r\n<3044> Tj", s);
        }

        [Fact]
        public void RealFontGivesMetricsWidthsAndAChecksummedSubset()
        {
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            PDFText text = new PDFText(Attrs(DejaVu));
            text.Append("A", 0, 0, null);
            text.Append("\u00C4", 20, 0, null);     // composite: A + dieresis
            page.append(text);
            string s = OutputPage(pdf, page);
            pdf.close();

            FontData font = pdf.global.pdfPR.getFontData(0);
            Assert.True(pdf.global.pdfPR.getIsEmbed(0));
            Assert.Equal("DejaVuSans", font.baseFontName);
            Assert.Equal("Identity-H", font.EncodingName);
            // With Identity-H the code written is the glyph ID, so A's glyph 36 appears as <0024>,
            // and fGlyphTable maps 36 back to 'A'.
            Assert.Equal('A', font.fGlyphTable[(char)36]);     // code (glyph ID) → character, as the ToUnicode map writes it
            Assert.Contains("/F1 12 Tf", s);
            Assert.Contains("<0024> Tj", s);
            // The second argument prints the values if the assert fails.
            Assert.True(font.ascent > 700 && font.descent < -200 && font.CapHeight > 600, font.ascent + " " + font.descent);
            Assert.Equal(4, font.FontBBox.Split(' ').Length);
            // Ä is already in the table from the Append above, so the keys stay the two glyphs, in
            // the order first used.
            int aumlaut = font.AddChar('\u00C4');
            Assert.Equal(new[] { (char)36, (char)aumlaut }, new List<char>(font.fGlyphTable.Keys).ToArray());
            // createWidth writes one entry per glyph: the code followed by its width in brackets.
            Assert.Equal("36 [684] " + aumlaut + " [684]", font.createWidth());

            byte[] sub = font.getFontFile2(font.fGlyphTable);
            Assert.Equal(0xB1B0AFBA, SumWords(sub, 0, sub.Length));
            var tables = new Dictionary<string, int[]>();
            // The table count is the 16-bit value at offset 4; the table records start at byte 12
            // and are 16 bytes each: tag, checksum, offset, length.
            int n = BE(sub, 4, 2);
            for (int i = 0; i < n; i++)
            {
                int rec = 12 + 16 * i;
                int off = BE(sub, rec + 8, 4), len = BE(sub, rec + 12, 4);
                tables[Encoding.ASCII.GetString(sub, rec, 4)] = new[] { off, len };
                // Each other table is summed over its length rounded up to a multiple of 4, e.g.
                // 53 becomes 56.
                if (Encoding.ASCII.GetString(sub, rec, 4) != "head")
                    Assert.Equal((uint)BE(sub, rec + 4, 4), SumWords(sub, off, (len + 3) & ~3));
            }
            // The subset keeps only these nine tables, stored in tag order.
            Assert.Equal(new[] { "cvt ", "fpgm", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "prep" }, new List<string>(tables.Keys).ToArray());
            int loca = tables["loca"][0], glyf = tables["glyf"][0];
            // loca is read as 4-byte offsets, so a glyph's length is the next offset minus its
            // own; unused glyphs keep zero-length slots, so glyph IDs such as 36 stay valid.
            Func<int, int> glyphLength = g => BE(sub, loca + 4 * (g + 1), 4) - BE(sub, loca + 4 * g, 4);
            Assert.True(glyphLength(36) > 0);
            Assert.Equal(0, glyphLength(37));       // 'B' is not used
            // A glyph's first 16-bit field is its contour count, and 0x8000 or above is negative,
            // which marks a composite.
            Assert.True(BE(sub, glyf + BE(sub, loca + 4 * aumlaut, 4), 2) >= 0x8000);    // composite kept
            // its first component is 'A'; the second (the dieresis, used by no character) is kept too
            int first = glyf + BE(sub, loca + 4 * aumlaut, 4) + 10;
            Assert.Equal(36, BE(sub, first + 2, 2));
            // Flag bit 0 makes the two arguments 16-bit words, so the record is 8 bytes, otherwise
            // 6; second then points at the next component.
            int second = first + ((BE(sub, first, 2) & 1) != 0 ? 8 : 6);
            Assert.True(glyphLength(BE(sub, second + 2, 2)) > 0);
        }

        [Fact]
        public void OneFontFileUnderTwoFaceNamesGivesTwoFonts()
        {
            // a .ttc holds several faces in one file, so the face name is part of the font's key
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            PDFText text = new PDFText(Attrs(DejaVu));
            text.Append("a", 0, 0, null);
            text.Append("b", 20, 0, new List<PDFTextAttr> { new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, "Other Face") });
            // Naming the first face again goes back to F1 rather than adding a third font.
            text.Append("c", 40, 0, new List<PDFTextAttr> { new PDFTextAttr(PDFTextAttr.Attribute.FontName_E, "DejaVu Sans") });
            page.append(text);
            string s = OutputPage(pdf, page);
            pdf.close();
            Assert.Equal(2, pdf.global.pdfPR.getFontRefDataCount());
            Assert.True(s.LastIndexOf("/F1 12 Tf") > s.IndexOf("/F2 12 Tf"), s);     // back to the first face
        }

        [Fact]
        public void FaceOfACollectionGivenAsFileHashNumber()
        {
            // a .ttc of two faces, named as the editor's font table names them: "file.ttc#1" is the second
            byte[][] faces = { File.ReadAllBytes(DejaVu), File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf") };
            // 20 header bytes come first; the face offsets at bytes 12 and 16 are filled in below,
            // followed by both font files unchanged.
            byte[] ttc = new byte[20 + faces[0].Length + faces[1].Length];
            Encoding.ASCII.GetBytes("ttcf\0\u0001\0\0\0\0\0\u0002").CopyTo(ttc, 0);
            // put writes v big-endian at the given position, highest byte first.
            Action<int, int> put = (at, v) => { for (int k = 0; k < 4; k++) ttc[at + k] = (byte)(v >> 24 - 8 * k); };
            for (int f = 0, pos = 20; f < 2; pos += faces[f++].Length)
            {
                faces[f].CopyTo(ttc, pos);
                put(12 + 4 * f, pos);
                // Table offsets in a font count from the start of its own file, so each record's
                // offset gets pos added, e.g. a table at 300 in the second face becomes pos + 300.
                for (int i = 0; i < BE(faces[f], 4, 2); i++) put(pos + 20 + 16 * i, pos + BE(faces[f], 20 + 16 * i, 4));
            }
            string file = Path.Combine(Path.GetTempPath(), "pdflib" + Guid.NewGuid().ToString("N") + ".ttc");
            File.WriteAllBytes(file, ttc);
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            // "#1" picks the second face, counting from zero, so the second face's base name is
            // expected.
            PDFText text = new PDFText(Attrs(file + "#1"));
            text.Append("A", 0, 0, null);
            page.append(text);
            OutputPage(pdf, page);
            pdf.close();
            File.Delete(file);
            Assert.Equal("DejaVuSansMono", pdf.global.pdfPR.getFontData(0).baseFontName);
        }

        [Fact]
        public void VerticalTextTakesTheFontsVerticalGlyphs()
        {
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            PDFText text = new PDFText(Ipa(true));
            text.Append("。", 0, 0, null);
            page.append(text);
            string s = OutputPage(pdf, page);
            pdf.close();
            FontData font = pdf.global.pdfPR.getFontData(0);
            char gid = new List<char>(font.fGlyphTable.Keys)[0];
            Assert.Equal("Identity-V", font.EncodingName);
            Assert.NotEqual(font.cmap.getGlyphId('。'), gid);     // GSUB vert's form, not the horizontal one
            Assert.Equal('。', font.fGlyphTable[gid]);            // the ToUnicode map gives the character back
            // The content stream shows the vertical glyph ID, since Identity-V writes glyph IDs
            // rather than character codes.
            Assert.Contains(string.Format("<{0:X4}> Tj", (int)gid), s);
        }

        [Fact]
        public void CharacterBeyondU_FFFFWithASelectorTakesItsGlyph()
        {
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            PDFText text = new PDFText(Ipa(false));
            text.Append("\U0002000B\U000E0100", 0, 0, null);    // a surrogate pair and a selector the font has no sequence for
            page.append(text);
            string s = OutputPage(pdf, page);
            pdf.close();
            FontData font = pdf.global.pdfPR.getFontData(0);
            // getGlyphId takes the whole code point, which needs two UTF-16 units in the string.
            int gid = font.cmap.getGlyphId(0x2000B);
            Assert.NotEqual(0, gid);
            // The table's value holds the whole code point, not a single char, so it can map back
            // to the surrogate pair.
            Assert.Equal(0x2000B, font.fGlyphTable[(char)gid]);
            Assert.Contains(string.Format("<{0:X4}> Tj", gid), s);
        }

        [Fact]
        public void SelectorWithOnlyADefaultTableGivesTheDefaultGlyph()
        {
            // cmap format 14: one record for VS17 with a default table of U+20B9F and no non-default table (offset 0)
            byte[] cmap = {
                0, 14, 0, 0, 0, 29, 0, 0, 0, 1,
                0x0E, 0x01, 0x00, 0, 0, 0, 21, 0, 0, 0, 0,
                0, 0, 0, 1, 0x02, 0x0B, 0x9F, 0 };
            // The raw subtable is passed with the base code point and the selector; the expected
            // answer is the library's default-sequence constant.
            Assert.Equal(CMAPTable.DEFAULT_UVS_GLYPH_INDEX, new CMAPTable().getGlyphId14(0x20B9F, 0xE0100, cmap));
        }

        [Fact]
        public void MissingFontFileStopsThePageWithFontFileNotFound()
        {
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            PDFText text = new PDFText(Attrs(Path.Combine(Path.GetTempPath(), "no-such-font.ttf")));
            text.Append("A", 0, 0, null);
            page.append(text);
            // The page is numbered as OutputPage does, but page.output is called directly so the
            // assertion can catch its exception.
            pdf.global.pageObjList.Add(0, 5);
            Assert.Throws<FontFileNotFoundException>(() => page.output(0));
            pdf.close();
        }

        [Fact]
        public void FileThatIsNoFontStopsThePageWithFontFileError()
        {
            // GetTempFileName creates a uniquely named file, and the text written into it is no
            // font, so the file exists but cannot be read as one.
            string notFont = Path.GetTempFileName();
            File.WriteAllText(notFont, "this is not a TrueType font");
            PDFLibrary pdf = NewPdf();
            PDFPage page = pdf.createPage();
            PDFText text = new PDFText(Attrs(notFont));
            text.Append("A", 0, 0, null);
            page.append(text);
            pdf.global.pageObjList.Add(0, 5);
            Assert.Throws<FontFileErrorException>(() => page.output(0));
            pdf.close();
        }

        /// <summary>
        /// Reads len bytes at pos as one big-endian value, e.g. bytes 01 02 give 258; with len 4 a
        /// set top bit makes the int negative.
        /// </summary>
        static int BE(byte[] b, int pos, int len)
        {
            int v = 0;
            for (int i = 0; i < len; i++) v = (v << 8) | b[pos + i];
            return v;
        }

        /// <summary>
        /// Adds big-endian 32-bit words from pos, letting the sum wrap on overflow; it steps by 4,
        /// so callers pass lengths rounded up to a multiple of 4.
        /// </summary>
        static uint SumWords(byte[] b, int pos, int len)
        {
            uint sum = 0;
            for (int i = pos; i < pos + len; i += 4) sum = unchecked(sum + (uint)BE(b, i, 4));
            return sum;
        }
    }
}
