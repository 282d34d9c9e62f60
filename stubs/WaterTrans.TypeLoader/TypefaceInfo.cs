// Stand-in for WaterTrans.TypeLoader's TypefaceInfo: reads one face of a .ttf/.otf or .ttc font file
// (the table directory and the GSUB and GPOS tables) and hands out the vertical glyph substitutions
// ('vert', 'vrt2') and the half-width and proportional single adjustments ('halt'/'vhal', 'palt'/'vpal').
using System;
using System.Collections.Generic;
using System.IO;

namespace WaterTrans.TypeLoader
{
    public class TypefaceInfo
    {
        private const uint CollectionTag = 0x74746366; // 'ttcf'

        // Script tags whose features are preferred for Japanese text, in order, and the language system tried first.
        private static readonly string[] PreferredScripts = { "kana", "hani", "DFLT" };
        private const string JapaneseLangSys = "JAN ";

        private readonly byte[] gsub;
        private readonly byte[] gpos;

        /// <summary>Reads the face at faceIndex of the font in stream (faceIndex is 0 for a font that is not a collection).</summary>
        public TypefaceInfo(Stream stream, int faceIndex)
        {
            long faceOffset = 0;
            stream.Position = 0;
            if (ReadUInt32(stream) == CollectionTag)
            {
                stream.Position = 8;
                uint count = ReadUInt32(stream);
                if (faceIndex < 0 || faceIndex >= count) throw new ArgumentOutOfRangeException("faceIndex");
                stream.Position = 12 + 4 * faceIndex;
                faceOffset = ReadUInt32(stream);
            }
            else if (faceIndex != 0)
            {
                throw new ArgumentOutOfRangeException("faceIndex");
            }

            stream.Position = faceOffset + 4;
            byte[] numTables = ReadBytes(stream, 2);
            int tableCount = numTables[0] << 8 | numTables[1];
            byte[] records = ReadBytes(stream, 6 + 16 * tableCount);
            for (int i = 0; i < tableCount; i++)
            {
                int r = 6 + 16 * i;
                string tag = OpenTypeReader.Tag(records, r);
                if (tag != "GSUB" && tag != "GPOS") continue;
                stream.Position = OpenTypeReader.UInt32(records, r + 8);
                byte[] table = ReadBytes(stream, (int)OpenTypeReader.UInt32(records, r + 12));
                if (tag == "GSUB") gsub = table; else gpos = table;
            }
        }

        /// <summary>Number of faces in the font file: the count of a .ttc collection, otherwise 1.</summary>
        public static int GetCollectionCount(Stream stream)
        {
            stream.Position = 0;
            if (ReadUInt32(stream) != CollectionTag) return 1;
            stream.Position = 8;
            return (int)ReadUInt32(stream);
        }

        /// <summary>Vertical alternates (GSUB 'vert').</summary>
        public SingleGlyphConverter GetVerticalGlyphConverter()
        {
            return new SingleGlyphConverter(ReadSubstitutions("vert"));
        }

        /// <summary>Vertical alternates and rotation (GSUB 'vrt2').</summary>
        public SingleGlyphConverter GetAdvancedVerticalGlyphConverter()
        {
            return new SingleGlyphConverter(ReadSubstitutions("vrt2"));
        }

        /// <summary>Alternate half widths: GPOS 'vhal' for vertical text, 'halt' for horizontal text.</summary>
        public SingleAdjustmentMetrics GetHalfAdjustmentMetrics(bool isVertical)
        {
            return new SingleAdjustmentMetrics(ReadAdjustments(isVertical ? "vhal" : "halt"));
        }

        /// <summary>Proportional alternate metrics: GPOS 'vpal' for vertical text, 'palt' for horizontal text.</summary>
        public SingleAdjustmentMetrics GetProportionalAdjustmentMetrics(bool isVertical)
        {
            return new SingleAdjustmentMetrics(ReadAdjustments(isVertical ? "vpal" : "palt"));
        }

        /// <summary>Glyph mapping of the feature's single substitution lookups (type 1, or type 7 holding type 1),
        /// applied one after another in lookup-list order.</summary>
        private Dictionary<ushort, ushort> ReadSubstitutions(string feature)
        {
            var result = new Dictionary<ushort, ushort>();
            if (gsub == null) return result;
            var t = new OpenTypeReader(gsub);
            foreach (int lookup in t.LookupsOfFeature(feature, PreferredScripts, JapaneseLangSys))
            {
                var map = new Dictionary<ushort, ushort>();
                foreach (int sub in t.Subtables(lookup, 1, 7))
                {
                    int format = t.U16(sub);
                    var coverage = t.Coverage(sub + t.U16(sub + 2));
                    foreach (var c in coverage)
                    {
                        if (map.ContainsKey(c.Key)) continue; // the first subtable that covers a glyph applies
                        if (format == 1)
                            map[c.Key] = (ushort)(c.Key + t.S16(sub + 4));
                        else if (format == 2 && c.Value < t.U16(sub + 4))
                            map[c.Key] = (ushort)t.U16(sub + 6 + 2 * c.Value);
                    }
                }
                foreach (ushort g in new List<ushort>(result.Keys))
                {
                    ushort to;
                    if (map.TryGetValue(result[g], out to)) result[g] = to;
                }
                foreach (var m in map)
                    if (!result.ContainsKey(m.Key)) result[m.Key] = m.Value;
            }
            return result;
        }

        /// <summary>Placement and advance changes of the feature's single adjustment lookups (type 1, or type 9
        /// holding type 1); the lookups' values add up.</summary>
        private Dictionary<ushort, PositionInfo> ReadAdjustments(string feature)
        {
            var result = new Dictionary<ushort, PositionInfo>();
            if (gpos == null) return result;
            var t = new OpenTypeReader(gpos);
            foreach (int lookup in t.LookupsOfFeature(feature, PreferredScripts, JapaneseLangSys))
            {
                var done = new HashSet<ushort>();
                foreach (int sub in t.Subtables(lookup, 1, 9))
                {
                    int format = t.U16(sub);
                    int valueFormat = t.U16(sub + 4);
                    int recordSize = 2 * OpenTypeReader.BitCount(valueFormat);
                    foreach (var c in t.Coverage(sub + t.U16(sub + 2)))
                    {
                        int record;
                        if (format == 1) record = sub + 6;
                        else if (format == 2 && c.Value < t.U16(sub + 6)) record = sub + 8 + recordSize * c.Value;
                        else continue;
                        if (!done.Add(c.Key)) continue; // the first subtable that covers a glyph applies
                        PositionInfo p;
                        result.TryGetValue(c.Key, out p);
                        result[c.Key] = p.Add(t.ValueRecord(record, valueFormat));
                    }
                }
            }
            return result;
        }

        private static uint ReadUInt32(Stream stream)
        {
            return OpenTypeReader.UInt32(ReadBytes(stream, 4), 0);
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0, n;
            while (read < count && (n = stream.Read(buffer, read, count - read)) > 0) read += n;
            if (read < count) throw new EndOfStreamException();
            return buffer;
        }
    }
}
