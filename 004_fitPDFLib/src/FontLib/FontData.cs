/*
 * Loads a TrueType font or TrueType collection and derives what a PDF font resource needs:
 * descriptor metrics in 1000-unit em space, a /W width string and a subset font program. FontList
 * reads each font file once and hands out its bytes, and the byte-array FontData constructor picks
 * a face, indexes its table directory, then reads the metric, glyph and cmap tables and, for
 * vertical text, substitution converters. AddChar records each used glyph in fGlyphTable, and
 * createWidth and getFontFile2 work from such a table, so they belong after the text is laid out.
 * The name-only constructor skips all parsing, and FontRefData links a FontData to the object
 * numbers of its PDF resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WaterTrans.TypeLoader;

namespace fit.PDFLib.FontLib
{
    /// <summary>
    /// ページリソースに登録したフォントの参照情報（/F{fontNum} と各オブジェクト番号）
    /// </summary>
    public class FontRefData
    {
        public string fontName;
        public int fontNum;
        public FontData fontdata;
        public bool isEmbed;
        public int objRef;
        public int refFontData;
        public int refFontsObjDescendantFonts;
        public int refFontsObjFontDescriptor;
        public int refFontsObjFontFile2;
        public int refFontsObjToUnicode;

        /// <summary>
        /// Returns the ascent already scaled to 1000 units per em; fontdata must be set, otherwise
        /// this throws NullReferenceException.
        /// </summary>
        public int getAscent()
        {
            return fontdata.ascent;
        }
    }

    /// <summary>
    /// 文書内で読み込んだフォントファイル（同じファイルは一度だけ読む）
    /// </summary>
    public class FontList
    {
        /// <summary>
        /// Cache keyed by the resolved path, so a bare name and its full Fonts-folder path share
        /// one entry and every caller gets the same byte array.
        /// </summary>
        private Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        // ファイル名だけの場合はWindowsのFontsフォルダから読む
        public byte[] GetFontFile(string fileName)
        {
            string path = fileName;
            // Only relative names are combined with the system Fonts folder, e.g. "font.ttc"
            // becomes that folder plus "font.ttc", while a rooted path is used as given.
            if (!Path.IsPathRooted(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fileName);
            byte[] data;
            if (files.TryGetValue(path, out data)) return data;
            // Checked before reading so a missing file surfaces as FontFileNotFoundException;
            // nothing is cached when it throws.
            if (!File.Exists(path)) throw new FontFileNotFoundException("フォントファイルが見つかりません: " + path);
            data = File.ReadAllBytes(path);
            files.Add(path, data);
            return data;
        }
    }

    /// <summary>
    /// TrueTypeフォント（.ttf/.ttc）の情報とサブセットの作成
    /// </summary>
    public class FontData
    {
        public string baseFontName;
        public string EncodingName;
        /// <summary>
        /// Default glyph width for glyphs left out of /W, in 1000-unit em space.
        /// </summary>
        public int DW = 1000;
        public int ascent;
        public int descent;
        public int CapHeight;
        public int Flags;
        public double ItalicAngle;
        public int stemV;
        public string FontBBox;
        // 使用したグリフID（テキストに書くコード）→ 文字。ToUnicodeはこの順に <コード> <文字> を書き、先頭と末尾をコード範囲にする
        public SortedDictionary<char, int> fGlyphTable = new SortedDictionary<char, int>();

        public CMAPTable cmap;
        public HMTXTable hmtx;
        public LOCATable loca;
        public GLYFTable glyf;
        public MAXPTable maxp;
        public CVTTable cvt;

        /// <summary>
        /// Whole font file; stays null for the name-only constructor, which is how AddChar tells
        /// the two modes apart.
        /// </summary>
        private byte[] data;
        private Dictionary<string, long[]> tables = new Dictionary<string, long[]>();    // tag → {offset, length}
        /// <summary>
        /// Font design grid from head; every metric passes through ToPdfUnit to be rescaled from
        /// it.
        /// </summary>
        private int unitsPerEm;
        private SingleGlyphConverter vrt2, vert;     // 縦書きの字形（画面のTextAreaと同じく vrt2 → vert の順に置き換える）

        /// <summary>
        /// 埋め込まないフォント（名前で参照し、文字はUnicodeで書く）
        /// </summary>
        public FontData(string fontName, bool vertical)
        {
            baseFontName = ToPdfName(fontName);
            // Predefined Unicode CMaps, so text codes are Unicode values and no font program is
            // needed.
            EncodingName = vertical ? "UniJIS-UCS2-V" : "UniJIS-UCS2-H";
            // 和文フォントの標準的な仮想ボディ
            ascent = 880;
            descent = -120;
            CapHeight = 700;
            Flags = 4;
            stemV = 80;
            FontBBox = "0 -120 1000 880";
        }

        /// <summary>
        /// フォントファイルを解析する。.ttcはfaceIndex番目（-1ならfaceNameの書体、無ければ先頭）を使う
        /// </summary>
        public FontData(byte[] fontFile, string faceName, bool vertical, int faceIndex = -1)
        {
            data = fontFile;
            // Identity CMaps, paired with the glyph IDs that AddChar returns as text codes.
            EncodingName = vertical ? "Identity-V" : "Identity-H";
            try
            {
                // Data shorter than 12 bytes gets tag 0 and ends in the not-TrueType error.
                uint tag = data.Length >= 12 ? ReadU32(0) : 0;
                if (tag == 0x74746366)  // 'ttcf'
                {
                    int numFonts = (int)ReadU32(8);
                    // A given faceIndex (0 or more) skips the loop; otherwise each face's
                    // directory is loaded in turn and the first face whose name list contains
                    // faceName sets faceIndex, which ends the loop.
                    for (int i = 0; i < numFonts && faceIndex < 0; i++)
                    {
                        ReadTableDirectory(ReadU32(12 + 4 * i));
                        if (faceName != null && GetNames().Contains(faceName)) faceIndex = i;
                    }
                    // Loads the chosen face again because, with no match, the loop leaves the last
                    // face loaded while faceIndex is still -1 and face 0 is wanted.
                    ReadTableDirectory(ReadU32(12 + 4 * Math.Max(faceIndex, 0)));
                }
                else if (tag == 0x00010000 || tag == 0x74727565)    // TrueType / 'true'
                    ReadTableDirectory(0);
                else
                    throw new FontFileErrorException("TrueTypeフォントではありません");
                // These seven tables are checked before parsing so later Table lookups on them
                // cannot miss; OS/2, post, name, cvt, fpgm and prep are optional.
                foreach (string t in new string[] { "head", "hhea", "hmtx", "maxp", "cmap", "loca", "glyf" })
                    if (!tables.ContainsKey(t)) throw new FontFileErrorException("フォントに" + t + "テーブルがありません");
                ReadTables(faceName);
                // The converters are built from the same face index the tables were read from,
                // after the search has settled it.
                if (vertical) { TypefaceInfo ti = new TypefaceInfo(new MemoryStream(data), Math.Max(faceIndex, 0)); vrt2 = ti.GetAdvancedVerticalGlyphConverter(); vert = ti.GetVerticalGlyphConverter(); }
            }
            catch (FontFileErrorException) { throw; }
            catch (Exception e)
            {
                // Any other failure, such as reading past the end of a truncated file, is wrapped,
                // so callers only need to catch FontFileErrorException.
                throw new FontFileErrorException("フォントファイルを読み込めません", e);
            }
        }

        /// <summary>
        /// Big-endian reads at absolute file offsets, as all sfnt fields are big-endian.
        /// </summary>
        private uint ReadU32(long pos) { return ByteConverter.BEBytesToUint(data, pos, 4); }
        private int ReadU16(long pos) { return (int)ByteConverter.BEBytesToUint(data, pos, 2); }
        private int ReadS16(long pos) { return ByteConverter.BEBytesToInt(data, pos, 2); }
        private long Table(string tag) { return tables[tag][0]; }
        /// <summary>
        /// Rescales with rounding: 1802 with unitsPerEm 2048 gives 1802*1000/2048 = 879.9, so 880.
        /// </summary>
        private int ToPdfUnit(int v) { return (int)Math.Round(v * 1000.0 / unitsPerEm); }

        /// <summary>
        /// Offset is the start of an offset table: 0 for a single font, a per-face offset in a
        /// collection; stored table offsets count from the start of the file.
        /// </summary>
        private void ReadTableDirectory(long offset)
        {
            // Cleared so that, while scanning collection faces, no table of an earlier face
            // survives.
            tables.Clear();
            int numTables = ReadU16(offset + 4);
            for (int i = 0; i < numTables; i++)
            {
                // Each 16-byte record holds tag, checksum, offset and length; only offset (+8) and
                // length (+12) are kept.
                long rec = offset + 12 + 16 * i;
                string tag = Encoding.ASCII.GetString(data, (int)rec, 4);
                tables[tag] = new long[] { ReadU32(rec + 8), ReadU32(rec + 12) };
            }
        }

        private byte[] TableBytes(string tag)
        {
            // Returns a copy, so getFontFile2 can patch head without changing data.
            byte[] ret = new byte[tables[tag][1]];
            Array.Copy(data, tables[tag][0], ret, 0, ret.Length);
            return ret;
        }

        // nameテーブルの名前（ファミリー名・フルネーム）と PostScript名
        private List<string> GetNames()
        {
            List<string> names = new List<string>();
            // Without a name table the list is empty: the collection search matches nothing and
            // the PostScript name falls back to faceName.
            if (!tables.ContainsKey("name")) return names;
            long t = Table("name");
            int count = ReadU16(t + 2);
            // String storage begins at the table start plus stringOffset; each record's offset is
            // relative to it.
            long strings = t + ReadU16(t + 4);
            for (int i = 0; i < count; i++)
            {
                long rec = t + 6 + 12 * i;
                int platform = ReadU16(rec), nameId = ReadU16(rec + 6), len = ReadU16(rec + 8), off = ReadU16(rec + 10);
                // Keeps family (1), full (4) and PostScript (6) names only.
                if (nameId != 1 && nameId != 4 && nameId != 6) continue;
                // Platforms 0 and 3 store UTF-16BE; any other platform is read as single-byte
                // text.
                string s = platform == 3 || platform == 0
                    ? Encoding.BigEndianUnicode.GetString(data, (int)(strings + off), len)
                    : ByteConverter.BytesToString(data, strings + off, len, "ASCII");
                // The leading slash marks PostScript names so ReadTables can pick them out of the
                // list.
                names.Add(nameId == 6 ? "/" + s : s);
            }
            return names;
        }

        private void ReadTables(string faceName)
        {
            long head = Table("head"), hhea = Table("hhea");
            // Must be set before the first ToPdfUnit call below.
            unitsPerEm = ReadU16(head + 18);
            // head bytes 36 to 42 hold xMin, yMin, xMax and yMax.
            FontBBox = string.Format("{0} {1} {2} {3}", ToPdfUnit(ReadS16(head + 36)), ToPdfUnit(ReadS16(head + 38)), ToPdfUnit(ReadS16(head + 40)), ToPdfUnit(ReadS16(head + 42)));
            // indexToLocFormat 1 means 32-bit loca offsets; anything else means 16-bit halved
            // offsets.
            bool longLoca = ReadS16(head + 50) == 1;

            maxp = new MAXPTable();
            maxp.Raw = TableBytes("maxp");
            maxp.Version = (ushort)ReadU16(Table("maxp"));
            maxp.NumGlyphs = (ushort)ReadU16(Table("maxp") + 4);
            int numGlyphs = maxp.NumGlyphs;

            int numberOfHMetrics = ReadU16(hhea + 34);
            hmtx = new HMTXTable((ushort)numberOfHMetrics, (ushort)Math.Max(numGlyphs, numberOfHMetrics));
            hmtx.Raw = TableBytes("hmtx");

            ascent = ToPdfUnit(ReadS16(hhea + 4));
            descent = ToPdfUnit(ReadS16(hhea + 6));
            // Cap height falls back to ascent when OS/2 gives none.
            CapHeight = ascent;
            int weight = 400;
            if (tables.ContainsKey("OS/2"))
            {
                long os2 = Table("OS/2");
                weight = ReadU16(os2 + 4);
                // sCapHeight at byte 88 exists only from OS/2 version 2, and the length test
                // guards shorter tables.
                if (ReadU16(os2) >= 2 && tables["OS/2"][1] >= 90) CapHeight = ToPdfUnit(ReadS16(os2 + 88));
            }
            // Estimates stem width from weight class, truncating: 400 gives 10 + 220*350/900 =
            // 95.6, so 95; 700 gives 168.
            stemV = (int)(10 + 220 * (weight - 50) / 900.0);

            bool fixedPitch = false;
            if (tables.ContainsKey("post"))
            {
                // italicAngle is a fixed-point value at post+4; isFixedPitch is the 32-bit field
                // at post+12.
                ItalicAngle = ByteConverter.BEBytesToDouble(data, Table("post") + 4, 2, 2);
                fixedPitch = ReadU32(Table("post") + 12) != 0;
            }
            // Descriptor flags: 4 always, 1 for fixed pitch, 64 when italic by angle or by head
            // macStyle bit 1; a proportional upright font gives 4, a monospaced italic one 69.
            Flags = 4 | (fixedPitch ? 1 : 0) | (ItalicAngle != 0 || (ReadU16(head + 44) & 2) != 0 ? 64 : 0);

            string psName = null;
            // First PostScript name wins; without one faceName is used, then "Font".
            foreach (string n in GetNames()) if (n.StartsWith("/")) { psName = n.Substring(1); break; }
            baseFontName = ToPdfName(psName ?? faceName ?? "Font");

            // loca / glyf
            loca = new LOCATable();
            loca.Raw = TableBytes("loca");
            loca.fOffsets = new uint[numGlyphs + 1];
            for (int i = 0; i <= numGlyphs; i++)
                loca.fOffsets[i] = longLoca ? ReadU32(Table("loca") + 4 * i) : (uint)ReadU16(Table("loca") + 2 * i) * 2;
            glyf = new GLYFTable();
            glyf.Raw = TableBytes("glyf");
            // glyf shares the offsets array, which is where getGlyphData looks up each glyph's
            // bytes.
            glyf.fOffsets = loca.fOffsets;

            if (tables.ContainsKey("cvt "))
            {
                cvt = new CVTTable();
                cvt.Raw = TableBytes("cvt ");
                // Table holds signed 16-bit values; integer division drops an odd trailing byte.
                cvt._cvt = new short[cvt.Raw.Length / 2];
                for (int i = 0; i < cvt._cvt.Length; i++) cvt._cvt[i] = (short)ByteConverter.BEBytesToInt(cvt.Raw, 2 * i, 2);
            }
            ReadCmap();
        }

        // Unicodeのcmap（format 4 / 12 / 14）を読む
        private void ReadCmap()
        {
            long t = Table("cmap");
            cmap = new CMAPTable();
            cmap.Raw = TableBytes("cmap");
            cmap.Version = (ushort)ReadU16(t);
            cmap.NumTables = (ushort)ReadU16(t + 2);
            cmap.PlatformID = new ushort[cmap.NumTables];
            cmap.EncodingID = new ushort[cmap.NumTables];
            cmap.Offset = new uint[cmap.NumTables];
            for (int i = 0; i < cmap.NumTables; i++)
            {
                cmap.PlatformID[i] = (ushort)ReadU16(t + 4 + 8 * i);
                cmap.EncodingID[i] = (ushort)ReadU16(t + 6 + 8 * i);
                cmap.Offset[i] = ReadU32(t + 8 + 8 * i);
                long sub = t + cmap.Offset[i];
                int format = ReadU16(sub);
                // Unicode platform, or Microsoft with any encoding but symbol, counts as Unicode.
                bool unicode = cmap.PlatformID[i] == CMAPTable.PLATFORM_UNICODE || cmap.PlatformID[i] == CMAPTable.PLATFORM_MICROSOFT && cmap.EncodingID[i] != CMAPTable.ENCODING_SYMBOL;
                // Only the first matching subtable of each format is kept; later ones of that
                // format are ignored.
                if (format == CMAPTable.FORMAT4 && unicode && cmap.fCmap4 == null)
                {
                    // Copies the whole format 4 subtable, header included, as 16-bit words, sized
                    // by its length field at +2.
                    cmap.fCmap4 = new char[ReadU16(sub + 2) / 2];
                    for (int j = 0; j < cmap.fCmap4.Length; j++) cmap.fCmap4[j] = (char)ReadU16(sub + 2 * j);
                }
                else if (format == CMAPTable.FORMAT12 && unicode && cmap.fCmap12 == null)
                {
                    // Format 12 is copied as 32-bit words, sized by its 32-bit length at +4.
                    cmap.fCmap12 = new int[ReadU32(sub + 4) / 4];
                    for (int j = 0; j < cmap.fCmap12.Length; j++) cmap.fCmap12[j] = (int)ReadU32(sub + 4 * j);
                }
                else if (format == CMAPTable.FORMAT14 && cmap.fCmap14 == null)
                {
                    // Format 14 is kept as raw bytes from any platform, sized by its 32-bit length
                    // at +2.
                    cmap.fCmap14 = new byte[ReadU32(sub + 2)];
                    Array.Copy(data, sub, cmap.fCmap14, 0, cmap.fCmap14.Length);
                }
            }
            // Format 4 is required even when a format 12 subtable exists.
            if (cmap.fCmap4 == null) throw new FontFileErrorException("フォントにUnicodeのcmapがありません");
        }

        // PDFの名前に使えない文字を #xx にする
        private static string ToPdfName(string name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                // Printable ASCII passes except delimiters and '#'; every other UTF-8 byte becomes
                // #XX, e.g. "A Font" gives "A#20Font" and each byte of a non-ASCII name is
                // escaped.
                if (b > 0x20 && b < 0x7f && "()<>[]{}/%#".IndexOf((char)b) < 0) sb.Append((char)b);
                else sb.AppendFormat("#{0:X2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 文字（コードポイントと異体字セレクタ）を使用文字に登録し、テキストに書くコード（埋め込み時はグリフID、埋め込まない時はUnicode）を返す
        /// </summary>
        public int AddChar(int c, int varSelector = 0)
        {
            // Name-only fonts write Unicode, so the code point is returned unchanged and nothing
            // is recorded.
            if (data == null) return c;
            // The selector goes to the cmap lookup together with the code point.
            int gid = cmap.getGlyphId(c, varSelector);
            // vert is applied to the output of vrt2, not to the horizontal glyph directly.
            if (vert != null) gid = vert.Convert(vrt2.Convert((ushort)gid));
            // The first character seen for a glyph is kept; a later character mapping to the same
            // glyph does not replace it, so ToUnicode reports the first.
            if (!fGlyphTable.ContainsKey((char)gid)) fGlyphTable.Add((char)gid, c);
            return gid;
        }

        // /W 配列の中身（"gid [幅]" の並び）
        public string createWidth()
        {
            StringBuilder sb = new StringBuilder();
            // Keys ascend, so entries come in glyph order; glyph 3 advancing 1024 of 2048 units
            // gives "3 [500]".
            foreach (int gid in fGlyphTable.Keys)
                sb.AppendFormat("{0} [{1}] ", gid, ToPdfUnit((int)hmtx.getAdvanceWidth(hmtx.numberOfHMetrics, gid)));
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 使用グリフ（複合グリフの部品を含む）だけを残したサブセットフォント。グリフIDは元のまま
        /// </summary>
        public byte[] getFontFile2(SortedDictionary<char, int> glyphTable)
        {
            int numGlyphs = maxp.NumGlyphs;
            HashSet<int> used = new HashSet<int>();
            Queue<int> queue = new Queue<int>();
            // Glyph 0 is always part of the subset.
            queue.Enqueue(0);
            foreach (int gid in glyphTable.Keys) queue.Enqueue(gid);
            while (queue.Count > 0)
            {
                int gid = queue.Dequeue();
                // IDs past the font are skipped, and HashSet.Add returns false for a glyph already
                // taken, so components shared by several glyphs are processed once.
                if (gid >= numGlyphs || !used.Add(gid)) continue;
                // A negative numberOfContours in the 10-byte glyph header marks a composite; its
                // component IDs are queued so the subset holds every part it draws.
                byte[] g = glyf.getGlyphData((uint)gid);
                // numberOfContoursが負なら複合グリフ：部品のグリフも含める
                if (g.Length >= 10 && ByteConverter.BEBytesToInt(g, 0, 2) < 0)
                    foreach (char comp in glyf.getCompositGlyph(new FontDataReader(g, 10))) queue.Enqueue(comp);
            }

            // glyf と long形式の loca
            MemoryStream newGlyf = new MemoryStream();
            // loca is always rebuilt in 32-bit form with numGlyphs+1 entries, so glyph IDs keep
            // their positions.
            byte[] newLoca = new byte[(numGlyphs + 1) * 4];
            for (int gid = 0; gid < numGlyphs; gid++)
            {
                // The entry is written before the skip, so an unused glyph gets the same offset as
                // the next one and so zero length.
                OpenTypeDataType.putBE4Bytes(newLoca, gid * 4, (int)newGlyf.Length);
                if (!used.Contains(gid)) continue;
                byte[] g = glyf.getGlyphData((uint)gid);
                newGlyf.Write(g, 0, g.Length);
                while (newGlyf.Length % 4 != 0) newGlyf.WriteByte(0);
            }
            // Last entry closes the span of the final glyph.
            OpenTypeDataType.putBE4Bytes(newLoca, numGlyphs * 4, (int)newGlyf.Length);

            byte[] head = TableBytes("head");
            // checkSumAdjustment must be zero while checksums are summed; it is filled in at the
            // end.
            OpenTypeDataType.putBE4Bytes(head, 8, 0);       // checkSumAdjustment
            // Matches the 32-bit loca written above.
            OpenTypeDataType.putBE2Bytes(head, 50, 1);      // indexToLocFormat = long

            // Ordinal comparison sorts tags by byte value, the order a table directory lists them
            // in.
            SortedDictionary<string, byte[]> outTables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            outTables["head"] = head;
            outTables["hhea"] = TableBytes("hhea");
            // hmtx and maxp go in unchanged; glyph IDs and the glyph count are not renumbered, so
            // they still fit.
            outTables["hmtx"] = hmtx.Raw;
            outTables["maxp"] = maxp.Raw;
            outTables["loca"] = newLoca;
            outTables["glyf"] = newGlyf.ToArray();
            foreach (string t in new string[] { "cvt ", "fpgm", "prep" })
                if (tables.ContainsKey(t)) outTables[t] = TableBytes(t);

            int n = outTables.Count;
            // Directory search fields derive from the table count; rangeShift is n*16 minus
            // searchRange.
            int entrySelector = OpenTypeDataType.PowerOf2(n);
            int searchRange = (1 << entrySelector) * 16;
            int size = 12 + 16 * n;
            // Size is the 12-byte header, n 16-byte records and every table padded to a 4-byte
            // boundary.
            foreach (byte[] b in outTables.Values) size += (b.Length + 3) & ~3;
            byte[] font = new byte[size];
            int idx = OpenTypeDataType.putBE4Bytes(font, 0, 0x00010000);
            idx = OpenTypeDataType.putBE2Bytes(font, idx, n);
            idx = OpenTypeDataType.putBE2Bytes(font, idx, searchRange);
            idx = OpenTypeDataType.putBE2Bytes(font, idx, entrySelector);
            idx = OpenTypeDataType.putBE2Bytes(font, idx, n * 16 - searchRange);
            int pos = 12 + 16 * n, headPos = 0;
            foreach (KeyValuePair<string, byte[]> t in outTables)
            {
                // The checksum is summed over the zero-padded copy, while the record keeps the
                // unpadded length.
                byte[] padded = new byte[(t.Value.Length + 3) & ~3];
                Array.Copy(t.Value, padded, t.Value.Length);
                idx = OpenTypeDataType.putBE4Bytes(font, idx, OpenTypeDataType.getId(t.Key));
                idx = OpenTypeDataType.putBE4Bytes(font, idx, OpenTypeDataType.calcSum(padded));
                idx = OpenTypeDataType.putBE4Bytes(font, idx, pos);
                idx = OpenTypeDataType.putBE4Bytes(font, idx, t.Value.Length);
                Array.Copy(padded, 0, font, pos, padded.Length);
                // Remembers where head landed so its checkSumAdjustment can be patched once all
                // bytes are placed.
                if (t.Key == "head") headPos = pos;
                pos += padded.Length;
            }
            // ファイル全体のチェックサムから checkSumAdjustment を求める
            OpenTypeDataType.putBE4Bytes(font, headPos + 8, unchecked((int)0xB1B0AFBA - OpenTypeDataType.calcSum(font)));
            return font;
        }
    }
}
