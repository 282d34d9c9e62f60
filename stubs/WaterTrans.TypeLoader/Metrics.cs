// Stand-in for WaterTrans.TypeLoader's SingleGlyphConverter, SingleAdjustmentMetrics and PositionInfo:
// a font's single glyph substitutions and single position adjustments, looked up by glyph id.
using System.Collections.Generic;

namespace WaterTrans.TypeLoader
{
    /// <summary>Maps glyph ids to their substitutes (one GSUB feature).</summary>
    public class SingleGlyphConverter
    {
        private readonly Dictionary<ushort, ushort> map;

        internal SingleGlyphConverter(Dictionary<ushort, ushort> map)
        {
            this.map = map;
        }

        public bool CanConvert(ushort glyphIndex)
        {
            return map.ContainsKey(glyphIndex);
        }

        public ushort Convert(ushort glyphIndex)
        {
            ushort to;
            return map.TryGetValue(glyphIndex, out to) ? to : glyphIndex;
        }
    }

    /// <summary>Placement and advance adjustments of glyph ids (one GPOS feature).</summary>
    public class SingleAdjustmentMetrics
    {
        private readonly Dictionary<ushort, PositionInfo> adjustments;

        internal SingleAdjustmentMetrics(Dictionary<ushort, PositionInfo> adjustments)
        {
            this.adjustments = adjustments;
        }

        public bool HasAdjustment(ushort glyphIndex)
        {
            return adjustments.ContainsKey(glyphIndex);
        }

        public PositionInfo GetAdjustment(ushort glyphIndex)
        {
            PositionInfo p;
            adjustments.TryGetValue(glyphIndex, out p);
            return p;
        }
    }

    /// <summary>A glyph's placement and advance changes in font design units.</summary>
    public struct PositionInfo
    {
        public PositionInfo(int xPlacement, int yPlacement, int xAdvance, int yAdvance)
        {
            XPlacement = xPlacement;
            YPlacement = yPlacement;
            XAdvance = xAdvance;
            YAdvance = yAdvance;
        }

        public int XPlacement { get; private set; }
        public int YPlacement { get; private set; }
        public int XAdvance { get; private set; }
        public int YAdvance { get; private set; }

        internal PositionInfo Add(PositionInfo other)
        {
            return new PositionInfo(XPlacement + other.XPlacement, YPlacement + other.YPlacement, XAdvance + other.XAdvance, YAdvance + other.YAdvance);
        }
    }
}
