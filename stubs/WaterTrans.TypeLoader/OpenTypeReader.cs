// Stand-in for the OpenType table reading inside WaterTrans.TypeLoader: the common layout of GSUB and
// GPOS (script list, feature list, lookup list, coverage tables, value records), big-endian.
using System.Collections.Generic;
using System.Text;

namespace WaterTrans.TypeLoader
{
    internal class OpenTypeReader
    {
        private readonly byte[] data;

        public OpenTypeReader(byte[] table)
        {
            data = table;
        }

        public int U16(int offset)
        {
            return data[offset] << 8 | data[offset + 1];
        }

        public short S16(int offset)
        {
            return (short)U16(offset);
        }

        public static uint UInt32(byte[] b, int offset)
        {
            return (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]);
        }

        public static string Tag(byte[] b, int offset)
        {
            return Encoding.ASCII.GetString(b, offset, 4);
        }

        public static int BitCount(int valueFormat)
        {
            int n = 0;
            for (int bits = valueFormat & 0xFF; bits != 0; bits >>= 1) n += bits & 1;
            return n;
        }

        /// <summary>Indexes of the lookups of the feature with this tag, in lookup-list order. The feature is taken
        /// from the language system (langSysTag, else the default) of the first of the scripts that has it;
        /// failing that, every feature record with the tag counts.</summary>
        public IEnumerable<int> LookupsOfFeature(string featureTag, string[] scripts, string langSysTag)
        {
            int scriptList = U16(4), featureList = U16(6);
            var features = new List<int>();
            foreach (string script in scripts)
            {
                int langSys = FindLangSys(scriptList, script, langSysTag);
                if (langSys == 0) continue;
                int required = U16(langSys + 2);
                if (required != 0xFFFF && FeatureTag(featureList, required) == featureTag) features.Add(required);
                for (int i = 0, n = U16(langSys + 4); i < n; i++)
                {
                    int f = U16(langSys + 6 + 2 * i);
                    if (FeatureTag(featureList, f) == featureTag) features.Add(f);
                }
                if (features.Count > 0) break;
            }
            if (features.Count == 0)
            {
                for (int f = 0, n = U16(featureList); f < n; f++)
                    if (FeatureTag(featureList, f) == featureTag) features.Add(f);
            }
            var lookups = new SortedSet<int>();
            foreach (int f in features)
            {
                int feature = featureList + U16(featureList + 2 + 6 * f + 4);
                for (int i = 0, n = U16(feature + 2); i < n; i++) lookups.Add(U16(feature + 4 + 2 * i));
            }
            return lookups;
        }

        private int FindLangSys(int scriptList, string scriptTag, string langSysTag)
        {
            for (int i = 0, n = U16(scriptList); i < n; i++)
            {
                int record = scriptList + 2 + 6 * i;
                if (Tag(data, record) != scriptTag) continue;
                int script = scriptList + U16(record + 4);
                for (int j = 0, m = U16(script + 2); j < m; j++)
                {
                    int langRecord = script + 4 + 6 * j;
                    if (Tag(data, langRecord) == langSysTag) return script + U16(langRecord + 4);
                }
                return U16(script) == 0 ? 0 : script + U16(script);
            }
            return 0;
        }

        private string FeatureTag(int featureList, int featureIndex)
        {
            return featureIndex < U16(featureList) ? Tag(data, featureList + 2 + 6 * featureIndex) : null;
        }

        /// <summary>Offsets of the lookup's subtables of lookupType, including those wrapped in an extension
        /// lookup (extensionType: 7 in GSUB, 9 in GPOS).</summary>
        public IEnumerable<int> Subtables(int lookupIndex, int lookupType, int extensionType)
        {
            int lookupList = U16(8);
            if (lookupIndex >= U16(lookupList)) yield break;
            int lookup = lookupList + U16(lookupList + 2 + 2 * lookupIndex);
            int type = U16(lookup);
            for (int i = 0, n = U16(lookup + 4); i < n; i++)
            {
                int sub = lookup + U16(lookup + 6 + 2 * i);
                if (type == lookupType)
                    yield return sub;
                else if (type == extensionType && U16(sub + 2) == lookupType)
                    yield return sub + (int)UInt32(data, sub + 4);
            }
        }

        /// <summary>The glyphs of a coverage table (format 1 or 2), each with its coverage index.</summary>
        public IEnumerable<KeyValuePair<ushort, int>> Coverage(int offset)
        {
            int format = U16(offset), count = U16(offset + 2);
            for (int i = 0; i < count; i++)
            {
                if (format == 1)
                {
                    yield return new KeyValuePair<ushort, int>((ushort)U16(offset + 4 + 2 * i), i);
                }
                else if (format == 2)
                {
                    int range = offset + 4 + 6 * i;
                    int start = U16(range), end = U16(range + 2), index = U16(range + 4);
                    for (int g = start; g <= end; g++) yield return new KeyValuePair<ushort, int>((ushort)g, index + g - start);
                }
            }
        }

        /// <summary>The placement and advance fields of a value record; its device-table offsets are skipped.</summary>
        public PositionInfo ValueRecord(int offset, int valueFormat)
        {
            var values = new int[4];
            for (int bit = 0; bit < 4; bit++)
            {
                if ((valueFormat & (1 << bit)) == 0) continue;
                values[bit] = S16(offset);
                offset += 2;
            }
            return new PositionInfo(values[0], values[1], values[2], values[3]);
        }
    }
}
